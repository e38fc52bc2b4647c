using BL;
using DM;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Usuals;

namespace VM.ViewerViewModel
{
    /// <summary>
    /// ROIs of the Viewer
    /// </summary>
    public class ROIs_VM : IROIs_VM, INotifyPropertyChanged
    {
        #region Events
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
        #region Constructor

        /// <summary>
        /// Builds one ROI_VM per non-null ROI of the structure set and rebuilds the whole list
        /// whenever the set's ROIs property changes.
        /// </summary>
        public ROIs_VM(IStructureSet _data_object, IImageViewProperties_VM _image_view_properties, IROIs_VM_BL _rois_vm_bl, IROIServices _roi_services, IStructuresetDBL _structureset_dbl)
        {
            DataObject = _data_object;
            // The handler is wrapped by EventTools, so ROI changes are handled through that
            // dispatcher wrapper and not directly on the raising thread.
            DataObject.PropertyChanged += EventTools.PropertyChangedEventHandlerDispatched(new EventHandler<PropertyChangedEventArgs>(DataObject_PropertyChanged));

            ImageViewProperties = _image_view_properties;
            StructuresetDBL = _structureset_dbl;
            ROIs_VM_BL = _rois_vm_bl;
            ROIServices = _roi_services;

            // ROIs_VM_BL and ROIServices must be set before this call, because every ROI_VM and
            // UpdateDisplayStates use them.
            InitializeROIs(DataObject);
        }


        #endregion

        #region Properties
        #region Appearance-Properties


        private IList<IROI_VM> mROIList = new List<IROI_VM>();
        /// <summary>
        /// Holds all ROI_VMs.
        /// </summary>
        public ReadOnlyCollection<IROI_VM> ROIList
        {
            get
            {
                // The backing field is declared as IList, so this cast returns null until
                // InitializeROIs has stored a ReadOnlyCollection.
                return mROIList as ReadOnlyCollection<IROI_VM>;
            }
            private set
            {
                if (mROIList != value)
                {
                    mROIList = value;
                    NotifyPropertyChanged("ROIList");
                }
            }
        }

        /// <summary>
        /// null is the third state, when only some ROIs are selected.
        /// </summary>
        private bool? mAllSelected;
        /// <summary>
        /// Gets or sets value indicating are all ROIs selected.
        /// True if all are selected, false otherwise.
        /// </summary>
        public bool? AllSelected
        {
            get
            {
                return mAllSelected;
            }

            set
            {
                var old_value = mAllSelected;
                var new_value = value;
                if (old_value != new_value)
                {
                    mAllSelected = value;
                    NotifyPropertyChanged("AllSelected");
                }
            }
        }


        private bool mTargetROIsToDisplay;

        /// <summary>
        /// Determines if there are any target ROIs that could be displayed.
        /// </summary>
        public bool TargetROIsToDisplay
        {
            get { return mTargetROIsToDisplay; }
            set
            {
                if (value != mTargetROIsToDisplay)
                {
                    mTargetROIsToDisplay = value;
                    NotifyPropertyChanged("TargetROIsToDisplay");
                }
            }
        }


        private bool mAvoidanceROIsToDisplay;
        /// <summary>
        /// Determines if there are any avoidance ROIs that could be displayed.
        /// </summary>
        public bool AvoidanceROIsToDisplay
        {
            get
            {
                return mAvoidanceROIsToDisplay;
            }
            set
            {
                if (value != mAvoidanceROIsToDisplay)
                {
                    mAvoidanceROIsToDisplay = value;
                    NotifyPropertyChanged("AvoidanceROIsToDisplay");
                }
            }
        }


        private bool? mAvoidanceSelected;
        /// <summary>
        /// Gets or sets value indicating are all avoidance ROIs selected.
        /// True if all are selected, false otherwise.
        /// </summary>
        public bool? AvoidanceSelected
        {
            get
            {
                return mAvoidanceSelected;
            }
            set
            {
                var old_value = mAvoidanceSelected;
                var new_value = value;
                if (old_value != new_value)
                {
                    mAvoidanceSelected = value;
                    NotifyPropertyChanged("AvoidanceSelected");
                }
            }
        }

        private bool? mTargetsSelected;
        /// <summary>
        /// Gets or sets value indicating are all target ROIs selected.
        /// True if all are selected, false otherwise.
        /// </summary>
        public bool? TargetsSelected
        {
            get
            {
                return mTargetsSelected;
            }
            set
            {
                var old_value = mTargetsSelected;
                var new_value = value;
                if (old_value != new_value)
                {
                    mTargetsSelected = value;
                    NotifyPropertyChanged("TargetsSelected");
                }
            }
        }


        #endregion
        #endregion //Properties

        #region Private
        private IStructureSet DataObject { get; }
        private IImageViewProperties_VM ImageViewProperties { get; set; }
        private IStructuresetDBL StructuresetDBL { get; }

        private void InitializeROIs(IStructureSet _structure_set)
        {
            IList<IROI_VM> rois = new List<IROI_VM>();
            if (_structure_set.ROIs != null)
            {
                foreach (IROI _roi in _structure_set.ROIs)
                {
                    if (_roi != null)
                    {
                        // create a ROI_VM layer above the ROI
                        IROI_VM _roi_vm = new ROI_VM(_roi, ImageViewProperties, StructuresetDBL, ROIServices);

                        // add the ROI_VM to the list of view models
                        rois.Add(_roi_vm);
                    }
                }
            }
            // The set is replaced as a new read-only list, so its reference changes and
            // PropertyChanged fires every time.
            ROIList = new ReadOnlyCollection<IROI_VM>(rois);
            // This must follow the list update, because the BL is given this object and reads its
            // ROIs.
            UpdateDisplayStates();
        }

        #endregion

        #region Property_Changed_Functions
        /// <summary>
        /// Handles property changes of the underlying structure set.
        /// </summary>
        /// <param name="_sender">Sender of event.</param>
        /// <param name="_e">Event arguments.</param>
        private void DataObject_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
        {
            if (_sender == DataObject)
                switch (_e.PropertyName)
                {
                    // Rebuilding creates new ROI_VM objects, so selection state kept in the old
                    // ones is not carried over.
                    case nameof(DataObject.ROIs):
                        InitializeROIs(DataObject);
                        break;
                    default:
                        break;
                }
        }

        /// <summary>
        /// Raises PropertyChanged event of the View Model.
        /// </summary>
        /// <param name="propertyName">The property that has changed.</param>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion // PropertyChanged

        #region ROIServices
        /// <summary>
        /// Gets or sets the ROIServices containing state values.
        /// </summary>
        private IROIServices ROIServices { get; set;}
        #endregion // ROIServices

        #region ROI-Management
        private IROIs_VM_BL ROIs_VM_BL { get; set; }

        private void UpdateDisplayStates()
        {
            // Display flags report whether the BL finds any ROI in each group; the selection
            // tri-states are recomputed from the current ROIs.
            ROIs_VM_BL.UpdateSelectionGroupFlags(this);
            AvoidanceROIsToDisplay = ROIs_VM_BL.GetROIs(this, BL.ROITypeGroup.AVOIDANCE).Any();
            TargetROIsToDisplay = ROIs_VM_BL.GetROIs(this, BL.ROITypeGroup.TARGET).Any();
        }
        #endregion // ROI-Management
    }
}
