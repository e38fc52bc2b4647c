/*
 * Provides a second linear axis whose visible range follows a pivot axis read as percentages of
 * AxisMaxValue. Whenever the pivot's transform or range changes, this axis zooms to the same share
 * of its own maximum. Ticks always include AxisMaxValue itself, and AbsoluteMaximum stays 10%
 * above it. ReleasePivotAxis detaches the pivot's events.
 */
using System;
using OxyPlot.Axes;
using System.Collections.Generic;
using OxyPlot.Series;
using System.Linq;

namespace VM.ViewerViewModel
{
	class OxyPlotAdditionaAxis : LinearAxis
	{
		private double mAxisMaxValue = 1;

		public OxyPlotAdditionaAxis(Axis _pivot_axis, double _maximum, Series _series)
		{
			PivotAxis = _pivot_axis;

			if (PivotAxis != null)
			{
				PivotAxis.TransformChanged += PivotAxis_TransformChanged;
				PivotAxis.AxisChanged += PivotAxis_AxisChanged;
			}

			LabelFormatter = TrackerFormatter;
			Series = _series;

			AbsoluteMinimum = 0;
			AxisMaxValue = _maximum;
			// Set here as well because the setter skips equal values, so a maximum of 1 would
			// otherwise never reach AbsoluteMaximum.
			AbsoluteMaximum = AxisMaxValue * 1.1;
			UpdateZoom();
		}

		public Series Series { get; }

		public double AxisMaxValue
		{
			get { return mAxisMaxValue; }
			set
			{
				if (mAxisMaxValue != value)
				{
					mAxisMaxValue = value;
					AbsoluteMaximum = 1.1 * mAxisMaxValue;
					UpdateZoom();
				}
			}
		}

		public void ReleasePivotAxis()
		{
			if (PivotAxis != null)
			{
				PivotAxis.TransformChanged -= PivotAxis_TransformChanged;
				PivotAxis.AxisChanged -= PivotAxis_AxisChanged;
			}
		}

		#region Private Properties
		private Axis PivotAxis { get; }
		#endregion

		#region Events
		private void PivotAxis_TransformChanged(object sender, EventArgs e)
		{
			if (sender == PivotAxis)
			{
				UpdateZoom();
			}
		}

		private void PivotAxis_AxisChanged(object sender, AxisChangedEventArgs e)
		{
			if (sender == PivotAxis)
			{
				UpdateZoom();
			}
		}
		#endregion

		private void UpdateZoom()
		{
			if (PivotAxis != null)
			{
				// Example: a pivot range of 0 to 110 with AxisMaxValue 50 zooms this axis to 0 to
				// 55.
				this.Zoom(PivotAxis.ActualMinimum * 0.01 * AxisMaxValue, PivotAxis.ActualMaximum * 0.01 * AxisMaxValue);
			}
			else
			{
				this.Zoom(0, AbsoluteMaximum);
			}
		}

		protected override IList<double> CreateTickValues(double from, double to, double step, int maxTicks = 1000)
		{
			var tickList = base.CreateTickValues(from, to, step, maxTicks);

			// Remove the ticks close to the maximum, which is added as a tick of its own.
			double incl_step = (0.5 * step);
			double uppder_bound = AxisMaxValue + incl_step;
			double lowwer_bound = AxisMaxValue - incl_step;

			// Example: step 10 and AxisMaxValue 47 give bounds 42 to 52, so 50 is removed and 47
			// added, leaving 0, 10, 20, 30, 40, 47.
			var ticks_to_be_removed = tickList.Where(val => (val >= lowwer_bound) && (val <= uppder_bound)).ToList();
			if (ticks_to_be_removed.Any())
			{
				foreach (double rem_val in ticks_to_be_removed)
				{
					tickList.Remove(rem_val);
				}
			}

			tickList.Add(AxisMaxValue);

			return tickList.Distinct().OrderBy(v => v).ToList();
		}

		#region Private Methods

		private static string TrackerFormatter(double d)
		{
			return $"{d:0.00}";
		}
		#endregion
	}
}
