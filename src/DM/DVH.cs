using System.ComponentModel;

namespace DM
{
  /// <summary>
  /// Dose-volume histogram of one ROI of a plan. The cumulative histogram holds, per dose bin of
  /// BinWidth, the fraction of the ROI volume that gets at least that dose.
  /// </summary>
  public class DVH : IDVH
  {
    public DVH(IROI _roi)
    {
      Roi = _roi;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public IROI Roi { get; }

    public DVH_CALCULATION_STATE CalculationState { get; private set; }

    public object CumulativeHistogram { get; private set; }

    public double BinWidth { get; private set; }

    /// <summary>
    /// Volume of the sampled ROI (cm³).
    /// </summary>
    public double SampledVolume { get; private set; }

    /// <summary>
    /// Part of the ROI lies outside the dose grid.
    /// </summary>
    public bool NotCoveredByDose { get; private set; }

    /// <summary>
    /// Sets the result and announces the state change.
    /// </summary>
    public void SetResult(DVH_CALCULATION_STATE _state, double[] _cumulative_histogram, double _bin_width, double _sampled_volume, bool _not_covered_by_dose)
    {
      CumulativeHistogram = _cumulative_histogram;
      BinWidth = _bin_width;
      SampledVolume = _sampled_volume;
      NotCoveredByDose = _not_covered_by_dose;
      CalculationState = _state;
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CalculationState)));
    }
  }
}
