using DM;
using MathNet.Spatial.Euclidean;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BL
{
  /// <summary>
  /// Geometry of images and dose grids in patient coordinates (mm). A slice position is a
  /// coordinate system that maps the unit square (u, v, 0) of the view onto a square field of
  /// view in the slice plane; its z axis is the unit normal of the plane.
  /// </summary>
  public static class Geometry
  {
    public static Vector3D RowDirection(double[] _orientation) => new Vector3D(_orientation[0], _orientation[1], _orientation[2]);

    public static Vector3D ColumnDirection(double[] _orientation) => new Vector3D(_orientation[3], _orientation[4], _orientation[5]);

    public static Vector3D Normal(double[] _orientation) => RowDirection(_orientation).CrossProduct(ColumnDirection(_orientation)).Normalize().ToVector3D();

    public static Point3D ToPoint(double[] _position) => new Point3D(_position[0], _position[1], _position[2]);

    /// <summary>
    /// The square field of view centred on the image.
    /// </summary>
    public static CoordinateSystem GetProjection(Image _image)
    {
      Vector3D row = RowDirection(_image.Orientation);
      Vector3D column = ColumnDirection(_image.Orientation);
      double width = _image.Columns * _image.PixelSpacing[1];
      double height = _image.Rows * _image.PixelSpacing[0];
      double side = Math.Max(width, height);
      Point3D centre = ToPoint(_image.Position) + ((_image.Columns - 1) * _image.PixelSpacing[1] / 2) * row + ((_image.Rows - 1) * _image.PixelSpacing[0] / 2) * column;
      Point3D corner = centre - (side / 2) * row - (side / 2) * column;
      return new CoordinateSystem(corner, side * row, side * column, Normal(_image.Orientation));
    }

    /// <summary>
    /// The images of a series with pixel geometry, ordered along their normal.
    /// </summary>
    public static IReadOnlyList<Image> GetFrames(ISeries _series)
    {
      var images = (_series as DM.Series)?.Images.Where(image => image.Position?.Length == 3 && image.Orientation?.Length == 6 && image.PixelSpacing?.Length == 2).ToList();
      if (images == null || images.Count == 0)
      {
        return new List<Image>();
      }
      Vector3D normal = Normal(images[0].Orientation);
      return images.OrderBy(image => ToPoint(image.Position).ToVector3D().DotProduct(normal)).ToList();
    }

    /// <summary>
    /// A point of the plane that the composed transform maps to z = 0, and the plane's unit
    /// normal.
    /// </summary>
    public static void GetViewPlane(CoordinateSystem _combined_transformation, out Point3D _point, out Vector3D _normal)
    {
      CoordinateSystem inverse = _combined_transformation.Invert();
      _point = inverse.Transform(new Point3D(0, 0, 0));
      Point3D x = inverse.Transform(new Point3D(1, 0, 0));
      Point3D y = inverse.Transform(new Point3D(0, 1, 0));
      _normal = (x - _point).CrossProduct(y - _point).Normalize().ToVector3D();
    }

    /// <summary>
    /// Twice the vector area of a planar polygon: along its normal, as long as twice its area.
    /// </summary>
    public static Vector3D AreaVector(IList<Point3D> _points)
    {
      var sum = new Vector3D(0, 0, 0);
      for (int i = 0; i < _points.Count; i++)
      {
        sum += _points[i].ToVector3D().CrossProduct(_points[(i + 1) % _points.Count].ToVector3D());
      }
      return sum;
    }

    /// <summary>
    /// Area of a planar polygon (shoelace formula on the projection along the normal).
    /// </summary>
    public static double PolygonArea(IList<Point3D> _points, Vector3D _normal)
    {
      return Math.Abs(AreaVector(_points).DotProduct(_normal)) / 2;
    }
  }
}
