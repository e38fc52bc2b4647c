using BL;
using DM;
using OxyPlot;
using OxyPlot.Axes;
using System;
using System.Collections.Specialized;
using System.Linq;

namespace VM.ViewerViewModel
{
    /// <summary>
    /// Wrapper class for OxyPlot PlotModel.
    /// </summary>
    public class OxyPlotModelWrapper : PlotModel
    {
        /// <summary>
        /// Builds a dose-volume chart bound to the graph view model: one bottom dose axis in Gy, a
        /// left percent axis capped at 110, and an absolute volume axis that exists only in
        /// absolute mode or, if enabled, while the mouse hovers a curve.
        /// </summary>
        public OxyPlotModelWrapper(DVHGraph_VM _dvh_graph, IDoseStatisticsBL _dose_statistic_bl, bool mUseAditionalYAxis= false)
        {
            DoseStatisticsBL = _dose_statistic_bl;
            DVHGraph = _dvh_graph;
            UseAditionalYAxis = mUseAditionalYAxis;
            Legends.Add(new OxyPlot.Legends.Legend { LegendPlacement = OxyPlot.Legends.LegendPlacement.Outside });
            PlotMargins = new OxyThickness(40, 10, 40, 30);
            // The dose axis cannot pan below zero; its upper limit is set later by RescaleAxis
            // from the series data.
            Xaxis = new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Key = "x_linear",
                AbsoluteMinimum = 0,
                Title = "Dose",
                TitlePosition = 0.97,
                TitleFontSize = 10,
                AxisTitleDistance = 1,
                Unit = "Gy",
                AxisTickToLabelDistance = 0,
                FontSize = 11,
                MaximumPadding = 5,
            };
            Axes.Add(Xaxis);
            // The top of 110 leaves headroom above 100 percent so a curve that starts at full
            // volume is not drawn on the frame edge.
            Y_Relative = new LinearAxis
            {
                Position = AxisPosition.Left,
                // both left and right axis need to have a unique key
                Key = YRelative,
                AbsoluteMinimum = 0,
                AbsoluteMaximum = 110,
                Maximum = 110,
                Title = "Volume ",
                TitlePosition = 0.9,
                TitleFontSize = 10,
                AxisTitleDistance = 3,
                Unit = "%",
                AxisTickToLabelDistance = 1,
                FontSize = 11,
                Layer = AxisLayer.AboveSeries,
                TitleFont = "vertical"
            };
            Axes.Add(Y_Relative);
            // Existing series are added before the collection handler is attached, so nothing is
            // added twice; AddSeries also skips duplicates.
            PopulateModel(DVHGraph);
            // A graph already in absolute mode gets its absolute axis in place of the percent axis.
            UpdateYAxis();
            DVHGraph.DVHSeries.CollectionChanged += DVHSeries_CollectionChanged;
            DVHGraph.PropertyChanged += DVHGraph_PropertyChanged;
            // The tracker handler does its work only when the extra hover axis was requested in
            // the constructor, and only in relative mode, where no absolute axis is shown.
            TrackerChanged += OxyPlotModelWrapper_TrackerChanged;
        }

        private IDoseStatisticsBL DoseStatisticsBL { get; set; }
        private int SeriesCounter { get; set; }
        private DVHGraph_VM DVHGraph { get; set; }

        /// <summary>
        /// Handles DVH_Series_VM collection changes.
        /// </summary>
        /// <param name="sender">Sender of event.</param>
        /// <param name="e">Event arguments.</param>
        private void DVHSeries_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Add and Remove are handled; a Reset, Replace or Move leaves the plotted series
            // as they were, with the old ones still subscribed.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (var series in e.NewItems)
                    {
                        AddSeries((DVHSeries_VM)series);
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (var series in e.OldItems)
                    {
                        RemoveSeries((DVHSeries_VM)series);                        
                    }
                    break;
                case NotifyCollectionChangedAction.Replace:
                case NotifyCollectionChangedAction.Move:
                case NotifyCollectionChangedAction.Reset:
                default:
                    break;
            }
        }

        /// <summary>
        /// Populates the model with series defined by the Graph View Model.
        /// </summary>
        /// <param name="_graph">Graph View Model</param>
        private void PopulateModel(DVHGraph_VM _graph)
        {
            foreach (var _series in _graph.DVHSeries)
            {
                AddSeries(_series);
            }
        }

        /// <summary>
        /// Updates the model according to the new graph view configuration.
        /// </summary>
        private void UpdateModel()
        {
            // The mode is pushed to every wrapper before its points are rebuilt, because
            // UpdatePoints picks relative or absolute data from DvhMode.
            foreach (var _series in Series)
            {
                if (_series is OxyPlotSeriesWrapper series_wrapper)
                {
                    series_wrapper.DvhMode = DVHGraph.DvhMode;
                    series_wrapper.UpdatePoints();
                }
            }
        }

        /// <summary>
        /// Adds an OxyPlotSeriesWrapper of a given DVH_Series_VM to the model if it has not been added to it already.
        /// </summary>
        /// <param name="_series">New  DVH_Series_VM to be added to the model.</param>
        private void AddSeries(DVHSeries_VM _series)
        {
            // Add only non-existing series
            if (!Series.Where(series => ((series as OxyPlotSeriesWrapper)?.DVHSeries == _series)).Any())
            {
                // The wrapper subscribes separately to the same view model for Visible and
                // Highlighted; this handler only keeps the absolute axis maximum in step with
                // which curves are visible.
                _series.PropertyChanged += SeriesPropertyChanged;
                var new_plot_series = new OxyPlotSeriesWrapper(_series, DoseStatisticsBL, DVHGraph.DvhMode);
                Series.Add(new_plot_series);
                // RescaleAxis reads SignificantMaxDose from every series, so it must run after the
                // new wrapper has been added.
                RescaleAxis();
                UpdateAbsoluteAxisMaximum();
                InvalidatePlot(true);
                // Visibility and highlight are applied after the redraw request, so the first draw
                // may show the curve before it is hidden.
                new_plot_series.IsVisible = _series.Visible;
                new_plot_series.UpdateHighlight();
            }
            // Plot errors are logged here whether or not a series was added.
            Exception ex = GetLastPlotException();
            if (ex != null) { Log.LogManager.GetLogger().Error(ex);  };
        }

        private void SeriesPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DVHSeries_VM.Visible))
            {
                UpdateAbsoluteAxisMaximum();
                InvalidatePlot(true);
            }
        }

        private void UpdateAbsoluteAxisMaximum()
        {
            if (DVHGraph.DvhMode == DvhMode.DVH_ABSOLUTE && Y_Absolute != null)
            {
                Y_Absolute.AxisMaxValue = GetAbsoluteMaximum();
            }
        }

        private void OxyPlotModelWrapper_TrackerChanged(object sender, TrackerEventArgs e)
        {
            if (UseAditionalYAxis && DVHGraph.DvhMode == DvhMode.DVH_RELATIVE)
            {
                // The hit series is null when the mouse is not over a curve, which takes the else
                // branch and hides the hover axis.
                OxyPlotSeriesWrapper oxyplot_wrapper = e?.HitResult?.Series as OxyPlotSeriesWrapper;
                if (oxyplot_wrapper != null)
                {
                    // mouse is above a dvh ->             

                    // add a new axis and pivot it to the currently active dvh - if some isn't present in the pivot axis or the pivot axis is different from current            
                    OxyPlotSeriesWrapper y_absolute_series = Y_Absolute?.Series as OxyPlotSeriesWrapper;
                    // A new hover axis is built only when the hovered curve changes, so moving
                    // along one curve does not rebuild the axis.
                    if (y_absolute_series == null || y_absolute_series != oxyplot_wrapper)
                    {
                        // release current absolute axis
                        ReleaseAbsoluteAxis();
                        // The old axis must be released first: CreateAdditionalAxis returns null
                        // while Y_Absolute is still set.
                        var y_new_absolute = CreateAdditionalAxis(oxyplot_wrapper, Y_Relative);

                        AddAbsoluteAxis(y_new_absolute);
                        InvalidatePlot(true);
                    }
                }
                else 
                {
                    // mouse is not above a dvh
                    ReleaseAbsoluteAxis();
                    InvalidatePlot(true); 
                }
            }            
        }

        private void UpdateYAxis()
        {
            switch (DVHGraph.DvhMode)
            {
                // Relative mode removes any absolute axis and puts the percent axis back only if
                // it was hidden, so it is never added twice.
                case DvhMode.DVH_RELATIVE:
                    if (Y_Absolute?.IsAxisVisible ?? false)
                    {
                        ReleaseAbsoluteAxis();
                    }
                    if (!Y_Relative.IsAxisVisible)
                    {
                        Axes.Add(Y_Relative);
                        Y_Relative.IsAxisVisible = true;
                    }
                    break;
                // The percent axis is removed in absolute mode; if no absolute axis can be built,
                // the chart has no visible left axis.
                case DvhMode.DVH_ABSOLUTE:
                    if (Y_Relative.IsAxisVisible)
                    {
                        Y_Relative.IsAxisVisible = false;
                        Axes.Remove(Y_Relative);
                    }
                    // create a new axis that has no pivot
                    var y_new_absolute = CreateYAbsoluteAxis();
                    AddAbsoluteAxis(y_new_absolute);
                    break;
            }
        }

        private void DVHGraph_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender == DVHGraph)
                switch (e.PropertyName)
                {
                    case nameof(DVHGraph_VM.DvhMode):
                        UpdateYAxis();
                        UpdateModel();
                        InvalidatePlot(true);
                        break;

                }
        }

        private object mYAbsoluteLock = new object();

        /// <summary>
        /// Releases the absolute axis and hides it.
        /// </summary>
        private void ReleaseAbsoluteAxis()
        {
            // The axis is hidden, removed from the model and unpivoted before the field is
            // cleared, so the next Create call sees null and may build a replacement.
            if (Y_Absolute?.IsAxisVisible ?? false)
            {
                lock (mYAbsoluteLock)
                {
                    Y_Absolute.IsAxisVisible = false;
                    Axes.Remove(Y_Absolute);
                    Y_Absolute.ReleasePivotAxis();
                    Y_Absolute = null;
                }
            }
        }

        /// <summary>
        /// Adds a new absolute axis and makes it visible.
        /// </summary>
        /// <param name="_new_absolute"></param>
        private void AddAbsoluteAxis(OxyPlotAdditionaAxis _new_absolute)
        {
            // add the new axis and set it as new Absolote only when it were successfuly added
            if (_new_absolute != null)
            {
                lock (mYAbsoluteLock)
                {
                    Y_Absolute = _new_absolute;
                    Axes.Add(Y_Absolute);
                }
            }
        }

        /// <summary>
        /// Creates an absolute Y axis.
        /// </summary>
        /// <returns></returns>
        private OxyPlotAdditionaAxis CreateYAbsoluteAxis()
        {
            // GetAbsoluteMaximum never returns null; it returns at least 1.0, so only an existing
            // Y_Absolute stops the axis from being created.
            double? axis_max = GetAbsoluteMaximum();
            if (axis_max != null && Y_Absolute == null)
            {
                var result = new OxyPlotAdditionaAxis(null, axis_max.Value, null)
                {
                    Position = OxyPlot.Axes.AxisPosition.Left,
                    StartPosition = 0.0,
                    EndPosition = 1.0,
                    Key = YAbsolute,
                    Title = " Volume ",
                    TitlePosition = 0.9,
                    TitleFontSize = 10,
                    AxisTitleDistance = 3,
                    Unit = "ccm",
                    AxisTickToLabelDistance = 1,
                    FontSize = 11,
                    Layer = AxisLayer.BelowSeries,
                    TitleFont = "vertical",
                    IsAxisVisible = true,
                };
                return result;
            }
            return null;
        }

        /// <summary>
        /// Creates and additional Y axis that is pivoted to a passed axis and a series.
        /// </summary>
        /// <param name="_series"></param>
        /// <param name="pivot_axis"></param>
        /// <returns></returns>
        private OxyPlotAdditionaAxis CreateAdditionalAxis(OxyPlotSeriesWrapper _series, OxyPlot.Axes.Axis pivot_axis)
        {
            // The hover axis spans 0 to the structure's volume at 100 percent, so its ticks line
            // up with the percent axis it is pivoted to; the BL may return null, and then no axis
            // is shown.
            double? axis_max = DoseStatisticsBL.GetAbsoluteVolume(100.0, _series.DVHSeries.DVH.Roi);
            if (axis_max != null && Y_Absolute == null)
            {
                var result = new OxyPlotAdditionaAxis(pivot_axis, axis_max.Value, _series)
                {
                    Position = OxyPlot.Axes.AxisPosition.Right,
                    StartPosition = 0.0,
                    EndPosition = 1.0,
                    Key = YAbsolute,
                    Title = " Volume ",
                    TitlePosition = 0.9,
                    TitleFontSize = 10,
                    AxisTitleDistance = 3,
                    Unit = "ccm",
                    AxisTickToLabelDistance = 1,
                    FontSize = 11,
                    Layer = AxisLayer.BelowSeries,
                    TitleFont = "vertical",
                    IsAxisVisible = true,
                };
                return result;
            }
            return null;
        }
        
        /// <summary>
        /// Removes series from the collection of series.
        /// </summary>
        /// <param name="_series"></param>
        private void RemoveSeries(DVHSeries_VM _series)
        {
            _series.PropertyChanged -= SeriesPropertyChanged;
            // This assumes every plotted series is a wrapper; any other series type would throw
            // here.
            var oxyplot_series = Series.Where(series => (series as OxyPlotSeriesWrapper).DVHSeries == _series).FirstOrDefault();
            if (oxyplot_series != null)
            {
                Series.Remove(oxyplot_series);
                // The axes follow the remaining series.
                RescaleAxis();
                UpdateAbsoluteAxisMaximum();
                InvalidatePlot(true);
            }
        }

        /// <summary>
        /// Adjusts axes so that all data are visible.
        /// </summary>
        private void RescaleAxis()
        {
            // Both Y axes go back to their full range whenever a series is added or removed, which
            // discards any zoom the user made.
            Y_Relative.Zoom(0, 110);
            Y_Absolute?.Zoom(0, Y_Absolute.AbsoluteMaximum);
            double? independent_max = null; // xmax for volume data
            // Max over nullable values skips nulls and returns null when the model has no series
            // or no series has a value, which leads to the Reset branch.
            independent_max = Series.Select(s => (s as OxyPlotSeriesWrapper).SignificantMaxDose).Max();
            
            if (independent_max.HasValue)
            {
                // The pan limit is 10 percent past the largest significant dose, for example 66 Gy
                // gives 72.6, while the view opens at exactly 0 to 66.
                Xaxis.AbsoluteMaximum = independent_max.Value * 1.1;
                Xaxis.Zoom(0, independent_max.Value);
            }
            else Xaxis.Reset();
        }

        /// <summary>
        /// Returns the highest absolute volume among visible series that have data; it returns 1.0
        /// when none qualifies, so the axis never collapses to zero height.
        /// </summary>
        private double GetAbsoluteMaximum()
        {
            var y_max = 1.0;
            var visible_series = DVHGraph.DVHSeries.Where(series => series.Visible);
            if (visible_series != null && visible_series.Any())
            {
                var maxes = visible_series
                    .Where(series => series?.SeriesAbsoluteData?.Any() ?? false)
                    .Select(series => series.SeriesAbsoluteData.Max(p => p.Y));

                if (maxes != null && maxes.Any())
                {
                    y_max = maxes.Max();
                }
            }
            return y_max;
        }

        private OxyPlot.Axes.Axis Xaxis { get; set; }
        private OxyPlot.Axes.Axis Y_Relative { get; set; }
        private OxyPlotAdditionaAxis Y_Absolute { get; set; }
        private bool UseAditionalYAxis;
        private const string YRelative = "y_relative";
        private const string YAbsolute = "y_absolute";
    }
}
