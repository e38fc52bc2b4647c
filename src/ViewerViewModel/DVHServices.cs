/*
 * Holds plan-level display state for the DVH panel. UpdateServices swaps the plan and recomputes
 * IsDvhToDisplay through PlanBL. Setting DVHViewVisibility also recomputes DvhModeAvailable. Each
 * setter raises PropertyChanged only when its value changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace VM.ViewerViewModel
{
    internal class DVHServices : IDVHServices, INotifyPropertyChanged
    {
        public DVHServices(DM.IPlan _plan, BL.IPlanDBL _plan_Bl)
        {
            PlanBL = _plan_Bl;
            // Called from the constructor after PlanBL is set, so the first IsDvhToDisplay value
            // already comes from the plan business logic.
            UpdateServices(_plan);
        }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Its backing field starts at default(Visibility), which is Visibility.Visible in WPF.
        /// DVHViewVisibility, by contrast, starts Collapsed.
        /// </summary>
        public Visibility DvhModeButtonVisibility
        {
            get
            {
                return mDvhModeButtonVisibility;
            }
            set
            {
                if (value != mDvhModeButtonVisibility)
                {
                    mDvhModeButtonVisibility = value;
                    NotifyPropertyChanged("DvhModeButtonVisibility");
                }
            }
        }
        public bool DvhModeAvailable
        {
            get
            {
                return mDvhModeAvailable;
            }
            set
            {
                if (value != mDvhModeAvailable)
                {
                    mDvhModeAvailable = value;
                    NotifyPropertyChanged("DvhModeAvailable");
                }
            }
        }
        public Visibility DVHViewVisibility
        {
            get
            {
                return mDVHViewVisibility;
            }
            set
            {
                if (value != mDVHViewVisibility)
                {
                    mDVHViewVisibility = value;
                    NotifyPropertyChanged("DVHViewVisibility");
                    // Runs only when the visibility really changes, and after the
                    // DVHViewVisibility notification, so listeners see that change before any
                    // DvhModeAvailable change.
                    UpdateDvhMode();
                }
            }
        }
        public bool IsDvhToDisplay
        {
            get
            {
                return mIsDVHAvailable;
            }
            set
            {
                if (value != mIsDVHAvailable)
                {
                    mIsDVHAvailable = value;
                    NotifyPropertyChanged("IsDvhToDisplay");
                }
            }
        }
        private DM.IPlan Plan { get; set; }
        private BL.IPlanDBL PlanBL { get; set; }
        public void UpdateServices(DM.IPlan _plan)
        {
            Plan = _plan;
            // A null PlanBL makes the null-conditional call yield null, which becomes false.
            IsDvhToDisplay = PlanBL?.IsDvhAvailable(Plan) ?? false;
        }

        private void NotifyPropertyChanged([CallerMemberName]string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        private void UpdateDvhMode()
        {
            // Only Visible enables the mode; Hidden and Collapsed both disable it, which matches
            // the false start value for the initially Collapsed view.
            if (mDVHViewVisibility == Visibility.Visible)
            {
                DvhModeAvailable = true;
            }
            else
            {
                DvhModeAvailable = false;
            }
        }
        private bool mIsDVHAvailable = false;
        private bool mDvhModeAvailable = false;
        private Visibility mDvhModeButtonVisibility;
        private Visibility mDVHViewVisibility = Visibility.Collapsed;
    }
}
