using DM;
using MathNet.Spatial.Euclidean;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace BL
{
  /// <summary>
  /// ROIs in the viewer: contours of the viewed plane, ROI groups and volumes.
  /// </summary>
  public class StructuresetDBL : IStructuresetDBL
  {
    public const double PlaneTolerance = 0.1;

    public IEnumerable<IContour> GetContours(IROI _roi, CoordinateSystem _coordinate_system)
    {
      if (_coordinate_system == null)
      {
        return Enumerable.Empty<IContour>();
      }
      Geometry.GetViewPlane(_coordinate_system, out Point3D point, out Vector3D normal);
      return ((ROI)_roi).Contours.Where(contour => contour.Points.Count > 0
        && contour.Points.All(p => Math.Abs((p - point).DotProduct(normal)) <= PlaneTolerance)).ToList();
    }

    public PointCollection[] TransformContours(CoordinateSystem _coordinate_system, IEnumerable<IContour> _contours)
    {
      return _contours.Cast<Contour>().Select(contour => ToPointCollection(_coordinate_system, contour.Points, contour.GeometricType == "CLOSED_PLANAR")).ToArray();
    }

    /// <summary>
    /// Screen points of patient points; a closed line gets its first point again at the end.
    /// </summary>
    public static PointCollection ToPointCollection(CoordinateSystem _coordinate_system, IList<Point3D> _points, bool _closed)
    {
      var collection = new PointCollection();
      foreach (var point in _closed && _points.Count > 0 ? _points.Append(_points[0]) : _points)
      {
        Point3D screen = _coordinate_system.Transform(point);
        collection.Add(new System.Windows.Point(screen.X, screen.Y));
      }
      collection.Freeze();
      return collection;
    }

    /// <summary>
    /// Targets are the PTV, CTV and GTV interpreted types; every other ROI is an avoidance
    /// structure.
    /// </summary>
    public ROITypeGroup GetROIType(IROI _roi)
    {
      switch (((ROI)_roi).InterpretedType)
      {
        case "PTV":
        case "CTV":
        case "GTV":
          return ROITypeGroup.TARGET;
        default:
          return ROITypeGroup.AVOIDANCE;
      }
    }

    public double? GetVolume(IROI _roi)
    {
      Calculate((ROI)_roi);
      return ((ROI)_roi).Volume;
    }

    public bool IsVolumeCalculated(IROI _roi)
    {
      return ((ROI)_roi).IsVolumeCalculated;
    }

    public bool IsVolumeValid(IROI _roi)
    {
      Calculate((ROI)_roi);
      return ((ROI)_roi).Volume > 0;
    }

    /// <summary>
    /// The contours grouped by slice along their normal, with the slice thickness (the median
    /// distance between neighbouring slices); null for fewer than two slices.
    /// </summary>
    public static List<List<Contour>> GetSlices(ROI _roi, out Vector3D _normal, out double? _thickness)
    {
      var closed = _roi.Contours.Where(contour => contour.Points.Count >= 3).ToList();
      _normal = new Vector3D(0, 0, 1);
      _thickness = null;
      if (closed.Count == 0)
      {
        return new List<List<Contour>>();
      }
      Vector3D sum = Geometry.AreaVector(closed[0].Points);
      Vector3D normal = sum.Length > 0 ? sum.Normalize().ToVector3D() : _normal;
      _normal = normal;
      var slices = closed.GroupBy(contour => Math.Round(contour.Points[0].ToVector3D().DotProduct(normal), 2)).OrderBy(group => group.Key).ToList();
      var gaps = slices.Zip(slices.Skip(1), (a, b) => b.Key - a.Key).OrderBy(gap => gap).ToList();
      if (gaps.Count > 0)
      {
        _thickness = gaps[gaps.Count / 2];
      }
      return slices.Select(group => group.ToList()).ToList();
    }

    /// <summary>
    /// Volume in cm³: the contour areas of each slice times the slice thickness.
    /// </summary>
    private static void Calculate(ROI _roi)
    {
      if (_roi.IsVolumeCalculated)
      {
        return;
      }
      var slices = GetSlices(_roi, out Vector3D normal, out double? thickness);
      _roi.IsVolumeCalculated = true;
      _roi.Volume = thickness == null ? (double?)null
        : slices.Sum(slice => slice.Sum(contour => Geometry.PolygonArea(contour.Points, normal))) * thickness.Value / 1000;
    }
  }
}
