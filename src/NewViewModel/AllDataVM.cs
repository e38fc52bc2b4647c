/*
 * View model for a patient's "all data" node. It holds a bindable list of child objects, tracks
 * whether that list is still empty, and mirrors the node's three-state selection held by the
 * selection manager. The constructor copies the patient's DbID, starts a background query for the
 * initial selection state without waiting for it, and then subscribes to selection changes through
 * a weak event. Both paths end in SetSelectionState, which turns the manager's state into the
 * nullable Selected flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using Usuals;


namespace VM.NewViewModel
{
    public class AllDataVM : INotifyPropertyChanged
    {
        // PRIVAE DATA MEMBERS
        private EventHandler<SelectionStateChangedEventArgs> mEventHandler_SelectionStateChanged;

        /// <summary>
        /// Starts as an empty collection, so Objects never returns null unless a caller assigns
        /// null.
        /// </summary>
        private ObservableCollection<object> mObjectsVM = new ObservableCollection<object>();
        /// <summary>
        /// Three-valued: false is unselected, true is selected and null is partially selected, as
        /// mapped in SetSelectionState.
        /// </summary>
        private bool? mSelected = false;
        /// <summary>
        /// Starts true and is cleared by AddObjects once the first object arrives.
        /// </summary>
        private bool mAllDataEmpty = true;   

        // CTORS
        public AllDataVM(PatientVM _patient, 
                         ISelectionManager _selection_manager)
        {
            Patient = _patient;
            DbID = Patient.DbID;
            NodeType = NewBL.NodeType.All_Data;
            SelectionManager = _selection_manager;

            // Not awaited, so the constructor returns before the initial state is known, and the
            // subscription below is made right away.
            UpdateSelectionStateAsync();
            SubscribeNotification(SelectionManager);
        }

        // PUBLIC PROPERTIES
        public ObservableCollection<object> Objects
        {
            get
            {
                return mObjectsVM;
            }
            set
            {
                // Reference comparison: assigning the same collection instance raises no
                // notification.
                if (mObjectsVM != value)
                {
                    mObjectsVM = value;
                    NotifyPropertyChanged("Objects");
                }
            }
        }
        public long DbID { get; }
        public NewBL.NodeType NodeType { get;  }
        public long? PatientID => Patient.DbID;
        public bool? Selected
        {
            get
            {
                return mSelected;
            }
            set
            {
                if (value != mSelected)
                {
                    mSelected = value;
                    NotifyPropertyChanged("Selected");
                }
            }
        }
        public bool AllDataEmpty
        {
            get
            {
                return mAllDataEmpty;
            }
            set
            {
                if (value != mAllDataEmpty)
                {
                    mAllDataEmpty = value;
                    NotifyPropertyChanged("AllDataEmpty");
                }
            }
        }

        // PUBLIC METHODS
        public void AddObjects(IEnumerable<object> _new_objects)
        {
            if (_new_objects == null)
                return;

            // Adding happens under a lock on the collection instance, so other code that locks the
            // same instance cannot interleave with these adds.
            lock (Objects)
            {
                foreach (object obj in _new_objects)
                    Objects.Add(obj);
            }

            // Update: if objects were empty, then change AllDataEmpty to false
            if(AllDataEmpty && Objects.Count > 0)
                AllDataEmpty = false;

            // At this point we need no further updates of selection state,
            // because this is AllData and AllPlans and it does not directly
            // contains traditional selectable objects
        }
        public void SetSelectionState(SelectionStates_VM _selection_state)
        {
            switch (_selection_state)
            {
                case SelectionStates_VM.UNSELECTED:
                    Selected = false;
                    break;
                case SelectionStates_VM.PARTIALLY_SELECTED:
                    Selected = null;
                    break;
                case SelectionStates_VM.SELECTED:
                    Selected = true;
                    break;
                // Any other state leaves Selected unchanged.
                default:
                    break;
            }
        }

        // INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Callers pass the property name explicitly, so the CallerMemberName default is only used
        /// when the argument is omitted.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        // PRIVATE PROPERTIES
        private PatientVM Patient { get; set; }
        private ISelectionManager SelectionManager { get; }

        // PRIVATE METHODS
        private async void UpdateSelectionStateAsync()
        {
            // The initial state is only queried when the manager is a SelectionItemsManager;
            // otherwise Selected keeps its initial false until an event arrives.
            if (SelectionManager is SelectionItemsManager)
            {
                await Task.Run(() =>
                {
                    SelectionItemsManager tmp_selection_manager = SelectionManager as SelectionItemsManager;
                    // The query item is built from this node's DbID and NodeType, the same pair
                    // the change handler matches on.
                    ISelectionItem tmp_item = new SelectionItem(DbID, NodeType, DbID);
                    SelectionStates_VM tmp_state = tmp_selection_manager.GetSelectionState(tmp_item);

                    SetSelectionState(tmp_state);
                });
            }
        }
        private void SubscribeNotification(ISelectionManager _selection_manager)
        {
            mEventHandler_SelectionStateChanged = EventTools.EventHandlerDispatched<SelectionStateChangedEventArgs>(SelectionManager_SelectionStateChanged);
            // WeakEventManager holds the listener weakly, so the manager's event does not by
            // itself keep this view model alive. The wrapped handler is kept in a field so the
            // delegate lasts as long as this object.
            WeakEventManager<ISelectionManager, SelectionStateChangedEventArgs>.AddHandler(SelectionManager,
                                                                                           "SelectionStateChanged",
                                                                                           mEventHandler_SelectionStateChanged);
        }
        private void SelectionManager_SelectionStateChanged(object sender, SelectionStateChangedEventArgs e)
        {
            // Events from any other sender are ignored, as are items whose type or ID differ from
            // this node's.
            if (sender == this.SelectionManager)
            {
                ISelectionItem tmp_item = e.Item;
                if (tmp_item.Type == NodeType && tmp_item.ID == DbID)
                {
                    SetSelectionState(e.State);
                }
            }
        }
    }
}
