using BL;
using OxyPlot;
using OxyPlot.Series;
using System.Linq;

namespace VM.ViewerViewModel
{
    /// <summary>
    /// Wraps OxyPlot LineSeries concrete implementation of series. Provides Series oriented methods. 
    /// </summary>
    public class OxyPlotSeriesWrapper : LineSeries
    {
        /// <summary>
        /// One dashed line per DVH series; it listens to its own view model for visibility and
        /// highlight changes.
        /// </summary>
        public OxyPlotSeriesWrapper(DVHSeries_VM _series_vm, IDoseStatisticsBL _dose_statistics_bl, DvhMode _mode)
        {
            DoseStatisticsBL = _dose_statistics_bl;
            DVHSeries = _series_vm;
            Title = DVHSeries.Name;
            DvhMode = _mode;
            // The tracker text comes from GetNearestPoint, so the format string is left empty.
            TrackerFormatString = string.Empty;
            StrokeThickness = 1.0;
            InterpolationAlgorithm = null;            
            LineStyle = LineStyle.Dash;
            // tracked plot allow interpolation so that mouse movement reports also some point inbetween the data points
            CanTrackerInterpolatePoints = true;
            // The locals are named b and g but hold G and B; they are passed back in the same
            // order, so the colour is kept.
            var r = DVHSeries.DisplayColor.Value.R;
            var b = DVHSeries.DisplayColor.Value.G;
            var g = DVHSeries.DisplayColor.Value.B;
            Color = OxyColor.FromRgb(r, b, g);
            // breaking line representation of the DVH while smaller than this length. 
            MinimumSegmentLength = 0.5;
            // The points must be loaded after DvhMode is set, because UpdatePoints reads it.
            UpdatePoints();     
            DVHSeries.PropertyChanged += DVH_Series_PropertyChanged;
        }
        public DvhMode DvhMode { get; set; }
        public DVHSeries_VM DVHSeries { get; }
        public double? SignificantMaxDose
        {
            // This is computed again on every read from the relative data and is null when no
            // statistics BL was given.
            get { return DoseStatisticsBL?.CalculateSignificantMaxDose(DVHSeries.SeriesRelativeData); }
        }       

        /// <summary>
        /// Updates the highlight of the series according to the underlying view model state.
        /// </summary>
        public void UpdateHighlight()
        {
            if (DVHSeries.Highlighted)
            {
                StrokeThickness = 2.0;
            }
            else
            {
                StrokeThickness = 1.0;
            }
        }

        /// <summary>
        /// Specifies tracker data.
        /// </summary>
        /// <param name="point">Screen point of the mouse in the OxyPlot diagram</param>
        /// <param name="interpolate"></param>
        /// <returns></returns>
        public override TrackerHitResult GetNearestPoint(ScreenPoint point, bool interpolate)
        {
            // Only the text changes; the position and interpolation come from LineSeries.
            TrackerHitResult hitResult = base.GetNearestPoint(point, interpolate);
            if (hitResult != null)
                hitResult.Text = GetStringForTracker(hitResult.DataPoint);                
            return hitResult;
        }

        /// <summary>
        /// Updates the points to correspond to the current DvhMode.
        /// </summary>
        public void UpdatePoints()
        {
            var points_data = DvhMode switch
            {
                DvhMode.DVH_RELATIVE => DVHSeries?.SeriesRelativeData?.Select(item => new DataPoint(item.X, item.Y)),
                DvhMode.DVH_ABSOLUTE => DVHSeries?.SeriesAbsoluteData?.Select(item => new DataPoint(item.X, item.Y)),
                _ => null,
            };
            // If the data for the current mode is missing, the old points stay in place instead of
            // being cleared.
            if (points_data != null) { Points.Clear(); Points.AddRange(points_data); }
            UpdateData();
        }
        private IDoseStatisticsBL DoseStatisticsBL { get; set; }

        private void DVH_Series_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender == DVHSeries)
            {
                if (e.PropertyName == nameof(DVHSeries_VM.Visible))
                {
                    IsVisible = DVHSeries.Visible;
                    // PlotModel is null until the series has been added to a model; a property
                    // change before that would throw.
                    PlotModel.InvalidatePlot(true);
                }
                if (e.PropertyName == nameof(DVHSeries_VM.Highlighted))
                {
                    UpdateHighlight();
                    PlotModel.InvalidatePlot(true);
                }
            }            
        }

        /// <summary>
        /// Gets the text for the Tracker for a specified point.
        /// </summary>
        /// <param name="_p"></param>
        /// <returns></returns>
        private string GetStringForTracker(DataPoint _p)
        {
            var title = string.Empty;
            var dose_point = _p.X;
            // The value the chart does not plot is converted by the BL from the plotted one;
            // either value can end up null, also without a BL, and then prints as empty.
            double? volume_relative_point = 0.0;
            double? volume_absolute_point = 0.0;

            switch (DvhMode)
            {
                case DvhMode.DVH_RELATIVE:
                    volume_relative_point = _p.Y;
                    volume_absolute_point = DoseStatisticsBL?.GetAbsoluteVolume(volume_relative_point.Value, DVHSeries.DVH.Roi);
                    break;
                case DvhMode.DVH_ABSOLUTE:
                    volume_absolute_point = _p.Y;
                    volume_relative_point = DoseStatisticsBL?.GetRelativeValue(volume_absolute_point.Value, DVHSeries.DVH.Roi);
                    break;
                default:
                    break;
            }
            // Sample output: Dose 12.3456 prints as 12.346, Volume percent 45.67 prints as 45.7,
            // and Volume ccm 3.1 prints as 3.10.
            return string.Format("{0}\nDose [Gy]: {1:0.###}\nVolume [%] : {2:0.#} \nVolume[ccm] : {3:0.00}", Title, dose_point, volume_relative_point, volume_absolute_point);
        }
    }
}
