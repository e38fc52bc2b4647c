/*
 * Wraps one dose record as a bindable view-model row that keeps its own selection state. The
 * constructor copies the record's fields into change-notifying properties, reads the current
 * selection state from the selection manager, then subscribes weakly to that manager's
 * SelectionStateChanged event. Later events for the same node type and database ID set Selected
 * through SetSelectionState.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Usuals;
using DataVirtualization;
using BL;

namespace VM.NewViewModel
{
    public class DoseVM : INotifyPropertyChanged
    {
        /// <summary>
        /// When _dose is null, DbID stays 0 and NodeType keeps its default value, and the selection
        /// lookup and event filter match against those values. PatientID reads Patient.DbID, so
        /// _patient must not be null.
        /// </summary>
        public DoseVM(PatientVM _patient, ISelectionManager _selection_manager, NewBL.Dose _dose = null)
        {
            Patient = _patient;

            if (_dose != null)
            {
                DbID = _dose.ID;
                NodeType = NewBL.NodeType.Dose;
                UpdateInfoString(_dose);
                DoseType = _dose.DoseType;
                DoseComment = _dose.DoseComment;
                UpdateDoseSummationType(_dose);
                DisplayDateTime = _dose.CreationDateTime;
            }
            // The initial selection read comes after DbID and NodeType are set, because its lookup
            // key is built from them.
            SelectionManager = _selection_manager;
            UpdateSelectionState();
            SubscribeNotification(SelectionManager);
        }

        #region Properties

        public string InfoString
        {
            get { return mInfoString; }
            set { if (value != mInfoString) { mInfoString = value; this.NotifyPropertyChanged("InfoString"); } }
        }

        public string DoseType
        {
            get { return mDoseType; }
            // string != compares by value, so assigning equal text raises no notification. A
            // non-null value is stored through string.Copy.
            set { if (mDoseType != value) { mDoseType = value != null ? string.Copy(value) : null; this.NotifyPropertyChanged("DoseType"); } }
        }

        public string DoseComment
        {
            get { return mDoseComment; }
            set { if (mDoseComment != value) { mDoseComment = value != null ? string.Copy(value) : null; this.NotifyPropertyChanged("DoseComment"); } }
        }

        public string DoseSummationType
        {
            get { return mDoseSummationType; }
            set { if (mDoseSummationType != value) { mDoseSummationType = value != null ? string.Copy(value) : null; this.NotifyPropertyChanged("DoseSummationType"); } }
        }

        /// <summary>
        /// Returns true whatever the object's state.
        /// </summary>
        public bool LoadedFromSource
        {
            get { return true; }
        }

        public DateTime? DisplayDateTime
        {
            get
            {
                return mDisplayDateTime;
            }
            set
            {
                if (value != mDisplayDateTime)
                {
                    mDisplayDateTime = value;
                    this.NotifyPropertyChanged("DisplayDateTime");
                }
            }
        }

        /// <summary>
        /// Read from the owning patient on every access rather than stored here.
        /// </summary>
        public long? PatientID
        {
            get { return Patient.DbID; }
        }

        public bool Selected 
        {
            get
            {
                return mSelected;
            }
            set 
            { 
                if(value != mSelected)
                {
                    mSelected = value;
                    this.NotifyPropertyChanged("Selected");
                }
            }
        }

        #endregion // Properties

        #region IDataItem

        public long DbID { get; }
        public NewBL.NodeType NodeType { get; }

        #endregion

        /// <summary>
        /// PARTIALLY_SELECTED and any unlisted state leave Selected as it is. Only SELECTED and
        /// UNSELECTED change it.
        /// </summary>
        public void SetSelectionState(SelectionStates_VM _selection_state)
        {
            switch (_selection_state)
            {
                case SelectionStates_VM.UNSELECTED:
                    { Selected = false; break; }
                case SelectionStates_VM.SELECTED:
                    { Selected = true; break; }
                case SelectionStates_VM.PARTIALLY_SELECTED:
                    { break; }
                default: { break; }
            }
        }

        #region PriaveMembers

        PatientVM Patient { get; set; }
        List<Object> mEmptyChildrenList = new List<Object>();

        string mDoseComment;
        string mDoseSummationType;
        string mDoseType;
        string mInfoString;
        bool mSelected;
        DateTime? mDisplayDateTime;

        #endregion // PrivateMembers

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;
        void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion // INotifyPropertyChanged

        #region SelectionManager

        ISelectionManager SelectionManager { get; }

        /// <summary>
        /// Holds the dispatched wrapper that is registered with the weak event manager. This keeps
        /// a reference to that wrapper from this view model.
        /// </summary>
        EventHandler<SelectionStateChangedEventArgs> mEventHandler_SelectionStateChanged;
        void SelectionManager_SelectionStateChanged(object sender, SelectionStateChangedEventArgs e)
        {
            // Events from any other source are ignored. Both node type and ID must match, so a
            // node of another type with the same ID is unaffected.
            if (sender == SelectionManager)
            {
                var item = e.Item;
                if (item.Type == this.NodeType && item.ID == this.DbID)
                {
                    SetSelectionState(e.State);
                }
            }
        }
        void SubscribeNotification(ISelectionManager _selection_manager)
        {
            // The handler is registered through WeakEventManager. This means the subscription
            // alone does not make the manager hold this view model strongly.
            mEventHandler_SelectionStateChanged = Usuals.EventTools.EventHandlerDispatched<SelectionStateChangedEventArgs>(this.SelectionManager_SelectionStateChanged);
            WeakEventManager<ISelectionManager, SelectionStateChangedEventArgs>.AddHandler(SelectionManager, "SelectionStateChanged", mEventHandler_SelectionStateChanged);
        }

		void UpdateSelectionState()
		{
			// The initial state is read only when the manager is a SelectionItemsManager. With any
			// other implementation, Selected starts false until a matching event arrives.
			if (SelectionManager is SelectionItemsManager)
			{
                // The lookup key carries the patient's DbID along with this dose's ID and node
                // type.
                SelectionItem item = new SelectionItem(DbID, NodeType, Patient.DbID);
                SelectionStates_VM state = SelectionManager.GetSelectionState(item);
                this.SetSelectionState(state);
			}
		}

		#endregion // SelectionManager

		void UpdateDoseSummationType(NewBL.Dose _dose)
        {
            // This uses the same Dose_VM.SumationTypeConverter conversion as UpdateInfoString, so
            // both properties show the same summation text.
            this.DoseSummationType = Dose_VM.SumationTypeConverter(_dose.DoseSummationType);
        }

        void UpdateInfoString(NewBL.Dose _dose)
        {
            // The parts are joined with single spaces, and a null part becomes empty. For example,
            // type "A", comment null and converted summation "S" give "A  S".
            this.InfoString = _dose.DoseType + " " + _dose.DoseComment + " " + Dose_VM.SumationTypeConverter(_dose.DoseSummationType);
        }
    }
}
