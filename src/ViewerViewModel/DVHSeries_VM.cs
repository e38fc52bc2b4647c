/*
 * Wraps one histogram for charting. The name and colour are read through from its ROI on each
 * access, and the point lists are regenerated by DoseStatisticsBL on every get. Visible and
 * Highlighted are the only stored, change-notifying state.
 */
using DM;
using MathNet.Spatial.Euclidean;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace VM.ViewerViewModel
{
    public class DVHSeries_VM : INotifyPropertyChanged
    {
        public DVHSeries_VM(IDVH _dvh, bool _is_visible, bool _is_highlighted, BL.IDoseStatisticsBL _dose_statistics_bl)
        {
            DVH = _dvh;
            // No listener can be attached yet, so setting these here raises no visible event; both
            // start out false.
            Visible = _is_visible;
            Highlighted = _is_highlighted;
            DoseStatisticsBL = _dose_statistics_bl;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Set from outside when the matching ROI's selection changes; equal values are ignored and
        /// raise no event.
        /// </summary>
        public bool Visible
        {
            get
            {
                return mVisible;
            }
            set
            {
                if (value != mVisible)
                {
                    mVisible = value;
                    NotifyPropertyChanged("Visible");
                }
            }
        }
        public bool Highlighted
        {
            get
            {
                return mHighlighted;
            }
            set
            {
                if (value != mHighlighted)
                {
                    mHighlighted = value;
                    NotifyPropertyChanged("Highlighted");
                }
            }
        }
        public string Name
        {
            get
            {
                // Reads through DVH.Roi each time, so a null Roi throws here rather than at
                // construction.
                return DVH.Roi.Name;
            }
        }
        public Color? DisplayColor
        {
            get
            {
                return DVH.Roi.DisplayColor;
            }
        }
        public IDVH DVH { get;}
        /// <summary>
        /// Nothing raises PropertyChanged for the two data properties, so a bound chart sees new
        /// points only when it reads them again.
        /// </summary>
        public IEnumerable<Point2D> SeriesRelativeData
        {
            get
            {
                return DoseStatisticsBL.GenerateRelativeHistorgamPoints(DVH);
            }
        }
        public IEnumerable<Point2D> SeriesAbsoluteData
        {
            get
            {
                return DoseStatisticsBL.GenerateAbsoluteHistorgamPoints(DVH);
            }
        }

        private void NotifyPropertyChanged([CallerMemberName]string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private BL.IDoseStatisticsBL DoseStatisticsBL { get; }
        private bool mVisible = false;
        private bool mHighlighted = false;
    }
}
