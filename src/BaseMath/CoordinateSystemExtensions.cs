using MathNet.Spatial.Euclidean;
using System;

namespace BaseMath
{
  /// <summary>
  /// Helpers for MathNet coordinate systems that the viewer composes.
  /// </summary>
  public static class CoordinateSystemExtensions
  {
    /// <summary>
    /// Uniform scaling by the factor, without offset.
    /// </summary>
    public static CoordinateSystem Scaling(this double _scale)
    {
      return new CoordinateSystem(new Point3D(0, 0, 0), new Vector3D(_scale, 0, 0), new Vector3D(0, _scale, 0), new Vector3D(0, 0, _scale));
    }

    /// <summary>
    /// True when the slice plane of the new transform differs from the old one (the plane moved or
    /// turned); false when only zoom and pan changed. The plane is the set of points that the
    /// transform maps to z = 0.
    /// </summary>
    public static bool IsRotatedOrMovedCS(this CoordinateSystem _old_cs, CoordinateSystem _new_cs)
    {
      if (_old_cs == null || _new_cs == null)
      {
        return !ReferenceEquals(_old_cs, _new_cs);
      }
      double[] old_plane = GetPlane(_old_cs);
      double[] new_plane = GetPlane(_new_cs);
      for (int i = 0; i < 4; i++)
      {
        if (Math.Abs(old_plane[i] - new_plane[i]) > 1e-6)
        {
          return true;
        }
      }
      return false;
    }

    private static double[] GetPlane(CoordinateSystem _cs)
    {
      double norm = Math.Sqrt(_cs[2, 0] * _cs[2, 0] + _cs[2, 1] * _cs[2, 1] + _cs[2, 2] * _cs[2, 2]);
      return new[] { _cs[2, 0] / norm, _cs[2, 1] / norm, _cs[2, 2] / norm, _cs[2, 3] / norm };
    }
  }
}
