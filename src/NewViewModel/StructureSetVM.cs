/*
 * View model for one structure set, a leaf under its patient in the selection tree. It copies its
 * fields from an NewBL.StructureSet and records whether it was loaded from source. It keeps its
 * Selected flag in step with the shared ISelectionManager: it reads the current state at
 * construction, then follows SelectionStateChanged events that match its type and ID.
 * GetSelectParent gives the owning patient and GetSelectChildren an empty list, which places it at
 * the bottom of the hierarchy.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Usuals;

namespace VM.NewViewModel
{
  public class StructureSetVM : INotifyPropertyChanged
  {
    public StructureSetVM(PatientVM _patient, bool _loaded_from_source, ISelectionManager _selection_manager, NewBL.StructureSet _structureset = null)
    {
      Patient = _patient;
      LoadedFromSource = _loaded_from_source;

      // Without a structure set, DbID stays 0 and NodeType keeps its default, and the selection
      // lookups use those values.
      if (_structureset != null)
      {
        DbID = _structureset.ID;
        NodeType = NewBL.NodeType.StructureSet;
        Name = _structureset.Name;
        Description = _structureset.Description;

        // A missing creation date leaves StructureSetDateTime at default(DateTime) and raises no
        // notification.
        if (_structureset.StructureSetCreationDateTime.HasValue)
          StructureSetDateTime = _structureset.StructureSetCreationDateTime.Value;
      }

      SelectionManager = _selection_manager;
      UpdateSelectionState();
      SubscribeNotification(SelectionManager);
    }

    #region INotifyPropertyChanged Members

    public event PropertyChangedEventHandler PropertyChanged;

    #endregion INotifyPropertyChanged Members

    #region Public properties

    public string Description
    {
      get { return mDescription; }
      set
      {
        if (mDescription != value)
        {
          mDescription = value;
          NotifyPropertyChanged();
        }
      }
    }

    public bool LoadedFromSource
    {
      get { return mLoaded; }
      set
      {
        if (value != mLoaded)
        {
          mLoaded = value;
          NotifyPropertyChanged();
        }
      }
    }

    public string Name
    {
      get { return mName; }
      set
      {
        if (mName != value)
        {
          mName = value;
          NotifyPropertyChanged();
        }
      }
    }

    public bool Selected
    {
      get { return mSelected; }
      set
      {
        if (value != mSelected)
        {
          mSelected = value;
          NotifyPropertyChanged();
        }
      }
    }

    public DateTime StructureSetDateTime
    {
      get { return mStructureSetDateTime; }
      set
      {
        if (value != mStructureSetDateTime)
        {
          mStructureSetDateTime = value;
          NotifyPropertyChanged();
        }
      }
    }

    public long DbID { get; }

    public NewBL.NodeType NodeType { get; }

    public long? PatientID
    {
      get { return Patient.DbID; }
    }

    #endregion Public properties

    #region Public methods

    /// <summary>
    /// PARTIALLY_SELECTED leaves Selected unchanged, since a bool cannot show it.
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
        case SelectionStates_VM.PARTIALLY_SELECTED:
          break;
        default:
          break;
      }
    }

    /// <summary>
    /// The parent is the PatientVM given at construction, which may be null.
    /// </summary>
    public object GetSelectParent()
    {
      return this.Patient;
    }

    /// <summary>
    /// The same empty list instance is returned on every call.
    /// </summary>
    public IReadOnlyList<object> GetSelectChildren()
    {
      return mEmptyChildrenList;
    }

    #endregion Public methods

    #region Private properties

    private PatientVM Patient { get; set; }

    private ISelectionManager SelectionManager { get; }

    #endregion Private properties

    #region Private methods

    private void NotifyPropertyChanged([CallerMemberName]string propertyName = "")
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void SelectionManager_SelectionStateChanged(object sender, SelectionStateChangedEventArgs e)
    {
      // The sender check ignores events from any manager other than the one given at construction.
      if (sender == SelectionManager)
      {
        var item = e.Item;

        if (item.Type == NodeType && item.ID == DbID)
          SetSelectionState(e.State);
      }
    }

    private void SubscribeNotification(ISelectionManager _selection_manager)
    {
      // The returned delegate is kept in a field so it stays reachable as long as this view model;
      // the weak event manager does not keep its handler alive by itself.
      mEventHandler_SelectionStateChanged = EventTools.EventHandlerDispatched<SelectionStateChangedEventArgs>(SelectionManager_SelectionStateChanged);

      // Because the subscription is weak, the manager's event does not keep this view model alive.
      System.Windows.WeakEventManager<ISelectionManager, SelectionStateChangedEventArgs>.AddHandler(SelectionManager, "SelectionStateChanged", mEventHandler_SelectionStateChanged);
    }

    private void UpdateSelectionState()
    {
      // Only a SelectionItemsManager is asked; with any other ISelectionManager, Selected stays
      // false until an event arrives.
      var selection_item_manager = SelectionManager as SelectionItemsManager;

      if (selection_item_manager != null)
      {
        // Patient.DbID is passed as the third argument, and the lookup checks the item's
        // membership in the manager's set.
        ISelectionItem item = new SelectionItem(DbID, NodeType, Patient.DbID);
        var selection_state = SelectionManager.GetSelectionState(item);
        SetSelectionState(selection_state);
      }
    }

    #endregion Private methods

    #region Private data members

    private string mDescription;

    private bool mSelected;

    private bool mLoaded;

    private string mName;

    private DateTime mStructureSetDateTime;

    private EventHandler<SelectionStateChangedEventArgs> mEventHandler_SelectionStateChanged;

    private List<object> mEmptyChildrenList = new List<object>();

    #endregion Private data members
  }
}
