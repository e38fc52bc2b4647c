/*
 * Shows one RT image for binding. It copies id, label, description, type and creation time once in
 * the constructor and tracks Selected from an ISelectionManager. Selection is read once at
 * construction, then updated through a weak subscription that matches events by node type and id
 * only. Setters raise PropertyChanged only when the value changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

using Usuals;

using VM.NewViewModel;

namespace VM.NewViewModel 
{
    public class RTImageVM : INotifyPropertyChanged
    {

        string mRTImageType;
        string mRTImageLabel;
        string mRTImageDescription;
        bool mSelected;
        DateTime? mDisplayDateTime;
        public RTImageVM(PatientVM _patient, ISelectionManager _selection_manager, NewBL.RTImage _rtimage = null)
        {
            Patient = _patient;

            // When no image is passed, DbID stays 0, NodeType keeps its default value and the
            // strings stay null; the selection lookup below then uses that id and type.
            if(_rtimage != null)
            {
                DbID = _rtimage.ID;
                NodeType = NewBL.NodeType.Image;
                RTImageDescription = _rtimage.RTImageDescription;
                RTImageLabel = _rtimage.RTImageLabel;
                DisplayDateTime = _rtimage.CreationDateTime;
                RTImageType = _rtimage.RTImageType;
            }
            // The manager must be assigned before UpdateSelectionState and SubscribeNotification,
            // which both read it.
            SelectionManager = _selection_manager;

            UpdateSelectionState();
            SubscribeNotification(SelectionManager);
        }

        public string RTImageDescription
        {
            get { return mRTImageDescription; }
            set
            {
                if (value != mRTImageDescription)
                {
                    mRTImageDescription = value;
                    NotifyPropertyChanged(nameof(RTImageDescription));
                }
            }
        }

        public string RTImageLabel
        {
            get { return mRTImageLabel; }
            set
            {
                // The != test compares content, so assigning equal text raises nothing; otherwise
                // a fresh copy of the string is stored.
                if (mRTImageLabel != value)
                {
                    if(value != null) {
                        mRTImageLabel = string.Copy(value);
                    }
                    else {
                        mRTImageLabel = null;
                    }
                    NotifyPropertyChanged(nameof(RTImageLabel));
                }
            }
        }

        public string RTImageType
        {
            get { return mRTImageType; }
            set
            {
                if (mRTImageType != value)
                {
                    if (value != null)
                    {
                        mRTImageType = string.Copy(value);
                    }
                    else
                    {
                        mRTImageType = null;
                    }
                    NotifyPropertyChanged(nameof(RTImageType));
                }
            }
        }

        /// <summary>
        /// Always true, since all data is copied from the business image at construction.
        /// </summary>
        public bool LoadedFromSource
        {
            get { return true; }
        }

        public DateTime? DisplayDateTime {
            get { return mDisplayDateTime; }
            set { if (value != mDisplayDateTime) { mDisplayDateTime = value; NotifyPropertyChanged(nameof(DisplayDateTime)); } }
        }

        public long? PatientID {
            get { return Patient.DbID; }
        }
        public bool Selected
        {
            get { return mSelected; }
            set
            {
                if (value != mSelected)
                {
                    mSelected = value;
                    NotifyPropertyChanged(nameof(Selected));
                }
            }
        }

        public long DbID
        {
            get;
        }
        public event PropertyChangedEventHandler PropertyChanged;
        PatientVM Patient { get; set; }
        List<object> mEmptyChildrenList = new List<object>();
        ISelectionManager SelectionManager { get; }

        void NotifyPropertyChanged([CallerMemberName]String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }

        }


        public NewBL.NodeType NodeType { get; }

        /// <summary>
        /// Only UNSELECTED and SELECTED change Selected; PARTIALLY_SELECTED and any other value
        /// leave it as it is.
        /// </summary>
        public void SetSelectionState(SelectionStates_VM _selection_state)
        {
            switch (_selection_state)
            {
                case SelectionStates_VM.UNSELECTED:
                    Selected = false;
                    break;
                case SelectionStates_VM.SELECTED:
                    Selected = true;
                    break;
                default:
                    break;
            }
        }


        /// <summary>
        /// Unlike the key built in UpdateSelectionState, this match ignores RootID, so an event for
        /// the same image id and node type under any root applies here.
        /// </summary>
        void SelectionManager_SelectionStateChanged(object sender, SelectionStateChangedEventArgs e)
        {
            if (sender == SelectionManager)
            {
                var item = e.Item;
                if (item.Type == NodeType && item.ID == DbID)
                {
                    SetSelectionState(e.State);
                }
            }
        }

        void SubscribeNotification(ISelectionManager _selection_manager)
        {
            // Registered weakly through WPF's WeakEventManager; the field below keeps the wrapped
            // delegate reachable while this view model lives.
            mEventHandler_SelectionStateChanged = EventTools.EventHandlerDispatched<SelectionStateChangedEventArgs>(SelectionManager_SelectionStateChanged);
            WeakEventManager<ISelectionManager, SelectionStateChangedEventArgs>.AddHandler(SelectionManager, "SelectionStateChanged", mEventHandler_SelectionStateChanged);
        }
        EventHandler<SelectionStateChangedEventArgs> mEventHandler_SelectionStateChanged;

        void UpdateSelectionState()
        {
            // Only the concrete SelectionItemsManager is queried; with any other manager, Selected
            // stays false until an event arrives.
            if (SelectionManager is SelectionItemsManager)
            {
                var selection_item = new SelectionItem(DbID, NodeType, Patient.DbID);
                var curr_selection_state = SelectionManager.GetSelectionState(selection_item);
                SetSelectionState(curr_selection_state);
            }
        }
    }
}
