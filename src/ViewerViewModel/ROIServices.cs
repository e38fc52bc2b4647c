/*
 * Keeps the ROI display state of the viewer: whether any ROIs exist to show, whether ROIs are
 * drawn on the images, and whether the ROI list is visible. Each flag raises PropertyChanged only
 * when its value actually changes. The constructor first stores the structure set through
 * UpdateServices, which derives AreROIsToDisplay. It then sets visibility from the setup BL.
 * UpdateServices can be called again later to switch to another structure set.
 */
using BL;
using DM;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace VM.ViewerViewModel
{
    public class ROIServices : IROIServices, INotifyPropertyChanged
    {
        #region Events
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
        #region Public Properties
  

        private bool mAreROIsToDisplay;
        /// <summary>
        /// Value indicating if any ROIs are be displayed. 
        /// </summary>
        public bool AreROIsToDisplay
        {
            get { return mAreROIsToDisplay; }
            set
            {
                // Assigning the value the flag already holds raises no event, so repeated updates
                // with the same value stay silent.
                if (value != mAreROIsToDisplay)
                {
                    mAreROIsToDisplay = value;
                    NotifyPropertyChanged("AreROIsToDisplay");
                }
            }
        }

        /// <summary>
        /// Starts true, so a constructor that finds no setup BL flips it to false.
        /// </summary>
        private bool mAreROIsVisible = true;
        /// <summary>
        /// Value indicating if ROIs are visible.
        /// </summary>
        public bool AreROIsVisible
        {
            get { return mAreROIsVisible; }
            // Outside code can change this only through ChangeROIsVisibility.
            private set
            {
                if (value != mAreROIsVisible)
                {
                    mAreROIsVisible = value;
                    NotifyPropertyChanged("AreROIsVisible");
                }
            }
        }

        private Visibility mROIListVisibility = Visibility.Collapsed;
        /// <summary>
        /// Gets or sets the visibility of the ROI list.
        /// </summary>
        public Visibility ROIListVisibility
        {
            get { return mROIListVisibility; }
            set
            {
                if (value != mROIListVisibility)
                {
                    mROIListVisibility = value;
                    NotifyPropertyChanged("ROIListVisibility");
                }
            }
        }

        #endregion
        #region
        public ROIServices(IStructureSet _structure_set, ISetupBL _setup_bl)
        {
            UpdateServices(_structure_set);
            // With no setup BL, the ROIs start hidden.
            ChangeROIsVisibility(_setup_bl?.GetROIsVisible() ?? false);
        }
        /// <summary>
        /// Changes the visibility of ROIs on the images.
        /// </summary>
        public void ChangeROIsVisibility(bool _visibility)
        {
            AreROIsVisible = _visibility;
        }


        #endregion // Methods

        #region Property_Changed_Functions
        /// <summary>
        /// Raises PropertyChanged event of the View Model.
        /// </summary>
        /// <param name="propertyName">The property that has changed.</param>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion //PropChanged
        #region Private

        private void UpdateAreROIsToDisplay()
        {
            // The lifted comparison yields false when the structure set or its ROI list is null,
            // so only a count of one or more gives true.
            AreROIsToDisplay = (StructureSet?.ROIs?.Count > 0) ? true : false;
        }

        private IStructureSet StructureSet { get; set; }

        public void UpdateServices(IStructureSet _structure_set)
        {
            StructureSet = _structure_set;
            // Only AreROIsToDisplay is recomputed here; ROI visibility and list visibility keep
            // their current values.
            UpdateAreROIsToDisplay();
        }
        #endregion // Private       
    }    
}
