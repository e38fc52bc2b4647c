using MathNet.Spatial.Euclidean;
using System;
using System.Collections.Generic;

namespace BL
{
  /// <summary>
  /// Compares the image planes of two coordinate systems that map the unit square of an image
  /// onto its plane in patient coordinates: 0 when they lie in the same plane, otherwise the sign
  /// of the distance between the planes along the first one's normal.
  /// </summary>
  public class ImagePlanesComparer : IComparer<object>
  {
    public const double Tolerance = 0.01;

    public int Compare(object _x, object _y)
    {
      var x = _x as CoordinateSystem;
      var y = _y as CoordinateSystem;
      if (x == null || y == null)
      {
        return x == y ? 0 : (x == null ? -1 : 1);
      }
      UnitVector3D x_normal = GetNormal(x);
      UnitVector3D y_normal = GetNormal(y);
      if (Math.Abs(Math.Abs(x_normal.DotProduct(y_normal)) - 1) > 1e-6)
      {
        return 1;
      }
      double distance = (y.Transform(Point3D.Origin) - x.Transform(Point3D.Origin)).DotProduct(x_normal);
      return Math.Abs(distance) <= Tolerance ? 0 : Math.Sign(distance);
    }

    /// <summary>
    /// Normal of the plane onto which the unit square is mapped.
    /// </summary>
    public static UnitVector3D GetNormal(CoordinateSystem _cs)
    {
      var u = new Vector3D(_cs[0, 0], _cs[1, 0], _cs[2, 0]);
      var v = new Vector3D(_cs[0, 1], _cs[1, 1], _cs[2, 1]);
      return u.CrossProduct(v).Normalize();
    }
  }
}
