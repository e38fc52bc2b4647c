/*
 * Mirrors an ISeries for display: name, modality, description, number, object count, newest date
 * and whether the series can be opened. The constructor sets DataObject, subscribes to it, takes
 * the BL helpers from the NonPlanObjects_VM, and only then runs Update, which needs all of these.
 * Later, data events refresh the name, count, date and open state. Added objects that are not yet
 * complete are watched in mRegisteredDataCommon until they report COMPLETE or are removed. As an
 * ISelectable it is a leaf whose parent is the NonPlanObjects_VM. Unregister detaches all
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Usuals;
using DM;
using BL;

namespace VM
{
    public class Series_VM : INotifyPropertyChanged, ISelectable
    {
        // According to specification, no children can be selected, like images etc.
        // Therefore, the child list is always empty
        List<object> mEmptyChildrenList = new List<object>();
        /// <summary>
        /// Stays SERIES_NO_IMAGES until UpdateCanOpenSeriesState runs at the end of construction.
        /// </summary>
        private CanOpenSeriesState_VM mCanOpenSeriesState = CanOpenSeriesState_VM.SERIES_NO_IMAGES;

        public event PropertyChangedEventHandler PropertyChanged;

        DM.ISeries mDataObject;        
        string mName;
        string mModality;
        string mDescription;
        int? mSeriesNumber;
        int mNumberOfObjects;
        bool mSelected;
        DateTime? mDisplayDateTime;

        /// <summary>
        /// The wrapped delegates are kept in fields because removing a handler needs the same
        /// delegate instances that were added.
        /// </summary>
        PropertyChangedEventHandler mPropertyChangedEventHandler;
        PropertyChangedEventHandler mCompletenessStatePropertyChanged;

        /// <summary>
        /// Maps each completeness interface currently subscribed to its owning object. An entry
        /// leaves when that object turns COMPLETE or is removed from the series.
        /// </summary>
        IDictionary<ICompletenessState, IDataCommon> mRegisteredDataCommon = new Dictionary<ICompletenessState, IDataCommon>();

        EventHandler<EventTools.AddedEventArgs<IDataCommon>> mObjectAddedEventHandler;
        EventHandler<EventTools.RemovedEventArgs<IDataCommon>> mObjectRemovedEventHandler;

        public Series_VM(ISeries _series, NonPlanObjects_VM _NonPlanObject)
        {
            // Assigned first because the subscriptions below and Update both read DataObject.
            DataObject = _series;

            mPropertyChangedEventHandler = EventTools.PropertyChangedEventHandlerDispatched(Series_PropertyChanged);
            mCompletenessStatePropertyChanged = EventTools.PropertyChangedEventHandlerDispatched(CompletenessStateInterface_PropertyChanged);

            mObjectAddedEventHandler = EventTools.EventHandlerDispatched<EventTools.AddedEventArgs<IDataCommon>>(Objects_ObjectAdded);
            mObjectRemovedEventHandler = EventTools.EventHandlerDispatched<EventTools.RemovedEventArgs<IDataCommon>>(Objects_ObjectRemoved);

            DataObject.PropertyChanged += mPropertyChangedEventHandler;
            DataObject.ObjectAdded += mObjectAddedEventHandler;
            DataObject.ObjectRemoved += mObjectRemovedEventHandler;

            NonPlanObject_VM = _NonPlanObject;
            // With a null NonPlanObjects_VM, both BL helpers are null. DisplayDateTime then stays
            // null, the state stays SERIES_NO_IMAGES, and GetSelectParent returns null, so the
            // selection manager treats this series as a root.
            DatedBL = NonPlanObject_VM?.DatedBL;
            SeriesDBL = NonPlanObject_VM?.SeriesDBL;

            Update(DataObject);
        }

        #region Updates Status

        /// <summary>
        /// See if the series can be open or not.
        /// </summary>
        private void UpdateCanOpenSeriesState()
        {   

            // Without a BL helper or data there is nothing to evaluate, so the series counts as
            // having no images.
            if(SeriesDBL == null || DataObject == null)
            {
                CanOpenSeriesState = CanOpenSeriesState_VM.SERIES_NO_IMAGES;
                return;
            }

            // Maps the BL values one to one onto the VM values; any other value falls back to
            // SERIES_NO_IMAGES.
            switch (SeriesDBL.EvaluateCanOpenSeriesState(DataObject))
            {
                case CanOpenSeriesState_BL.SERIES_TO_OPEN :
                    CanOpenSeriesState = CanOpenSeriesState_VM.SERIES_TO_OPEN;
                    break;
                case CanOpenSeriesState_BL.SERIES_MISSING_IMAGES:
                    CanOpenSeriesState = CanOpenSeriesState_VM.SERIES_MISSING_IMAGES;
                    break;
                case CanOpenSeriesState_BL.SERIES_NO_IMAGES:
                    CanOpenSeriesState = CanOpenSeriesState_VM.SERIES_NO_IMAGES;
                    break;
                default :
                    CanOpenSeriesState = CanOpenSeriesState_VM.SERIES_NO_IMAGES;
                    break;
            }
        }

        // BL interface to evaluate whether the series can be opened
        private ISeriesDBL SeriesDBL { get; }

        #endregion Updates Status

        #region Getters

        public CanOpenSeriesState_VM CanOpenSeriesState
        {
            get => mCanOpenSeriesState;
            set
            {
                if(value != mCanOpenSeriesState)
                {
                    mCanOpenSeriesState = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public NonPlanObjects_VM NonPlanObject_VM { get; private set; } // To give access to the NonPlanCollectionVM.

        #endregion Getter

        #region View Properties

        // The DataCommon of the series
        public ISeries DataObject
        {
            get { return mDataObject; }
            // Set only by the constructor, and raises no PropertyChanged.
            private set
            {
                if (value != mDataObject)
                {
                    mDataObject = value;
                }
            }
        }
        
        public string Name
        {
            get => mName;
            set
            {
                if (mName != value)
                {
                    mName = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public string Modality
        {
            get => mModality;
            set
            {
                if (mModality != value)
                {
                    mModality = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public string Description
        {
            get => mDescription;
            set
            {
                if (mDescription != value)
                {
                    mDescription = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public int? SeriesNumber
        {
            get => mSeriesNumber;
            set
            {
                if (mSeriesNumber != value)
                {
                    mSeriesNumber = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public int NumberOfObjects
        {
            get => mNumberOfObjects;
            set
            {
                if (mNumberOfObjects != value)
                {
                    mNumberOfObjects = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool Selected
        {
            get => mSelected;
            set
            {
                if (value != mSelected)
                {
                    mSelected = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Determines which time that is shown i GUI.
        /// </summary>
        public DateTime? DisplayDateTime
        {
            get => mDisplayDateTime;
            set
            {
                if (value != mDisplayDateTime)
                {
                    mDisplayDateTime = value;
                    NotifyPropertyChanged();
                }
            }
        }

        #endregion View Properties

        #region ISelectable implementation

        /// <summary>
        /// PARTIALLY_SELECTED leaves Selected as it was, because the bool has no partial value.
        /// </summary>
        public void SetSelectionState(SelectionStates_VM _selection_state)
        {
            switch (_selection_state)
            {
                case SelectionStates_VM.SELECTED:
                    Selected = true;
                    break;
                case SelectionStates_VM.PARTIALLY_SELECTED:
                    break;
                case SelectionStates_VM.UNSELECTED:
                    Selected = false;
                    break;
            }
        }

        /// <summary>
        /// The selection manager walks up through this parent when the series is selected or
        /// unselected.
        /// </summary>
        public object GetSelectParent()
        {
            return NonPlanObject_VM;
        }

        // Empty list - no children is selectable
        public IReadOnlyList<object> GetSelectChildren()
        {
            return mEmptyChildrenList;
        }

        #endregion ISelectable implementation

        /// <summary>
        /// Must run before the view model is discarded. Otherwise the series and the pending
        /// completeness interfaces keep holding these handlers and keep updating this object.
        /// </summary>
        public void Unregister()
        {
            // Subscriptions on completeness interfaces still listed in mRegisteredDataCommon are
            // removed too.
            foreach (ICompletenessState completeness_state in mRegisteredDataCommon.Keys)
                completeness_state.PropertyChanged -= mCompletenessStatePropertyChanged;
            mRegisteredDataCommon.Clear();
            DataObject.PropertyChanged -= mPropertyChangedEventHandler;
            DataObject.ObjectAdded -= mObjectAddedEventHandler;
            DataObject.ObjectRemoved -= mObjectRemovedEventHandler;
        }

        #region Private helpers

        // BL interface to get dateime
        private IDatedBL DatedBL { get; }

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Only Name follows later data changes. The other copied fields change only through the
        /// add and remove handlers or a new view model.
        /// </summary>
        private void Series_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
        {
            ISeries series = _sender as ISeries;
            if (series == null)
                return;

            switch (_e.PropertyName)
            {
                case "Name":
                    Name = series.Name;
                    break;
            }
        }

        /// <summary>
        /// The first five calls copy fields from the parameter. The last two work from DataObject
        /// through the BL helpers instead.
        /// </summary>
        private void Update(ISeries _data_object)
        {
            UpdateName(_data_object);
            UpdateModality(_data_object);
            UpdateDescription(_data_object);
            UpdateSeriesNumber(_data_object);
            UpdateNumberOfObjects(_data_object);
            UpdateDisplayDateTime();
            UpdateCanOpenSeriesState();
        }

        // UpdateField methods
        private void UpdateName(ISeries _data_object)
        {
            Name = _data_object.Name;
        }

        private void UpdateModality(ISeries _data_object)
        {
            Modality = _data_object.Modality;
        }

        private void UpdateDescription(ISeries _data_object)
        {
            Description = _data_object.Description;
        }

        private void UpdateSeriesNumber(ISeries _data_object)
        {
            SeriesNumber = _data_object.SeriesNumber;
        }

        private void UpdateNumberOfObjects(ISeries _data_object)
        {
            NumberOfObjects = _data_object.ObjectsCount;
        }

        /// <summary>
        /// Update the DisplayDateTime so that we see the newest dated object.
        /// If the object has no creation time, or it is not newer than the DisplayDateTime,
        /// the DisplayDateTime is kept.
        /// </summary>
        private void UpdateDisplayDateTime(IDataCommon _data_object)
        {
            // Only moves the date forward. For example, a creation time later than the shown one
            // replaces it, while an earlier or missing one leaves it as it was.
            if(_data_object.CreationDateTime != null && (DisplayDateTime == null || DisplayDateTime < _data_object.CreationDateTime))
                DisplayDateTime = _data_object.CreationDateTime;
        }

        private void UpdateDisplayDateTime()
        {
            // A full recompute through the BL helper. It yields null when DatedBL is null.
            DisplayDateTime = DatedBL?.GetNewestDateTime(DataObject);
        }
        #endregion Private helpers

        #region Event Handling

        private void Objects_ObjectAdded(object _sender, EventTools.AddedEventArgs<IDataCommon> _e)
        {
            // The count is re-read from DataObject rather than incremented, so it cannot drift
            // from the data.
            UpdateNumberOfObjects(DataObject);
            UpdateDisplayDateTime(_e.ObjectAdded);

            // Is our element not complete? Then we need to register it.
            if (_e.ObjectAdded.CompletenessStateInterface.CompletenessState != CompletenessStateType.COMPLETE)
            {
                // Dictionary.Add throws ArgumentException if this completeness interface is
                // already a key.
                _e.ObjectAdded.CompletenessStateInterface.PropertyChanged += mCompletenessStatePropertyChanged;
                mRegisteredDataCommon.Add(_e.ObjectAdded.CompletenessStateInterface ,_e.ObjectAdded);
            }

            // Update the canOpenSeriesState.
            UpdateCanOpenSeriesState();
        }

        private void Objects_ObjectRemoved(object _sender, EventTools.RemovedEventArgs<IDataCommon> _e)
        {
            // Have we already registered the element? Then we need to unregister.
            if(mRegisteredDataCommon.ContainsKey(_e.ObjectRemoved.CompletenessStateInterface))
            {
                // Unsubscribes with the stored delegate, then drops the entry, so the handler
                // cannot find the removed object again.
                _e.ObjectRemoved.CompletenessStateInterface.PropertyChanged -= mCompletenessStatePropertyChanged;
                mRegisteredDataCommon.Remove(_e.ObjectRemoved.CompletenessStateInterface);
            }

            UpdateNumberOfObjects(DataObject);

            UpdateCanOpenSeriesState();
        }

        /// <summary>
        /// Reacts only to COMPLETE. It always unsubscribes, but it updates the date and open state
        /// only when a registered, non-null object is found for the sender.
        /// </summary>
        private void CompletenessStateInterface_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ICompletenessState completeness_state = sender as ICompletenessState;

            // Valid completeness state?
            if (completeness_state != null && completeness_state.CompletenessState == CompletenessStateType.COMPLETE)
            {
                // We don't need to listen to this one any more.
                completeness_state.PropertyChanged -= mCompletenessStatePropertyChanged;

                // Get the registered data common and update the date and CanOpenSeriesState.

                IDataCommon dataCommon;
                if (mRegisteredDataCommon.TryGetValue(completeness_state, out dataCommon))
                {
                    // Remove the registry
                    mRegisteredDataCommon.Remove(completeness_state);

                    if (dataCommon != null)
                    {
                        // Update the date.
                        UpdateDisplayDateTime(dataCommon);

                        // Update the canOpenSeriesState. 
                        UpdateCanOpenSeriesState();
                    }
                }
            }
        }

        #endregion Event Handling
    }
}
