using DM;
using MathNet.Spatial.Euclidean;
using System.Collections.Generic;
using System.Linq;

namespace BL
{
  /// <summary>
  /// Curves and figures of the dose-volume histograms.
  /// </summary>
  public class DoseStatisticsBL : IDoseStatisticsBL
  {
    /// <summary>
    /// Relative volume (%) below which a curve counts as ended.
    /// </summary>
    public const double SignificantVolume = 0.01;

    public DoseStatisticsBL(IStructuresetDBL _structureset_dbl)
    {
      mStructuresetDBL = _structureset_dbl;
    }

    /// <summary>
    /// Dose (Gy) against the percentage of the ROI volume that gets at least that dose.
    /// </summary>
    public IEnumerable<Point2D> GenerateRelativeHistorgamPoints(IDVH _dvh)
    {
      var dvh = (DVH)_dvh;
      var histogram = dvh.CumulativeHistogram as double[];
      return histogram?.Select((fraction, bin) => new Point2D(bin * dvh.BinWidth, fraction * 100)).ToList() ?? new List<Point2D>();
    }

    /// <summary>
    /// Dose (Gy) against the volume (cm³) that gets at least that dose.
    /// </summary>
    public IEnumerable<Point2D> GenerateAbsoluteHistorgamPoints(IDVH _dvh)
    {
      double volume = mStructuresetDBL.GetVolume(_dvh.Roi) ?? ((DVH)_dvh).SampledVolume;
      return GenerateRelativeHistorgamPoints(_dvh).Select(point => new Point2D(point.X, point.Y / 100 * volume)).ToList();
    }

    /// <summary>
    /// The highest dose at which the curve still holds a significant volume.
    /// </summary>
    public double? CalculateSignificantMaxDose(IEnumerable<Point2D> _relative_points)
    {
      var significant = _relative_points.Where(point => point.Y >= SignificantVolume).ToList();
      return significant.Count == 0 ? (double?)null : significant.Max(point => point.X);
    }

    public double? GetAbsoluteVolume(double _relative_volume, IROI _roi)
    {
      double? volume = mStructuresetDBL.GetVolume(_roi);
      return volume == null ? null : _relative_volume / 100 * volume;
    }

    public double? GetRelativeValue(double _absolute_volume, IROI _roi)
    {
      double? volume = mStructuresetDBL.GetVolume(_roi);
      return volume == null || volume <= 0 ? null : _absolute_volume / volume * 100;
    }

    public bool AnyDvhAvailable(IPlan _plan)
    {
      return (_plan as Plan)?.DVHs.Any() ?? false;
    }

    public bool AllDvhAreCalculated(IPlan _plan)
    {
      return (_plan as Plan)?.DVHs.All(dvh => dvh.CalculationState != DVH_CALCULATION_STATE.NOT_CALCULATED) ?? false;
    }

    /// <summary>
    /// The ROIs that reach outside the dose grid; null when there are none.
    /// </summary>
    public IEnumerable<IROI> GetRoisNotCoveredByDose(IPlan _plan)
    {
      var rois = (_plan as Plan)?.DVHs.OfType<DVH>().Where(dvh => dvh.NotCoveredByDose).Select(dvh => dvh.Roi).ToList();
      return rois == null || rois.Count == 0 ? null : rois;
    }

    private readonly IStructuresetDBL mStructuresetDBL;
  }
}
