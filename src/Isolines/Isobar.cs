using MathNet.Spatial.Euclidean;
using System.Collections.Generic;

namespace Isolines.Algo
{
  /// <summary>
  /// One isodose contour in patient coordinates.
  /// </summary>
  public class Isobar
  {
    public Isobar(double _level, IList<Point3D> _points)
    {
      Level = _level;
      Points = _points;
    }

    public double Level { get; }

    public IList<Point3D> Points { get; }
  }
}
