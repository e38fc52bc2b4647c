/*
 * View model for one image series in the tree. It copies its fields from an NewBL.Series, mirrors
 * its selection through the shared ISelectionManager, and asks lazily whether the series can be
 * opened. At construction it reads its current state from the manager, only when that manager is a
 * SelectionItemsManager. It then subscribes weakly to SelectionStateChanged and reacts only to
 * events whose item type and ID match its own. CanOpenSeriesState stays null until the first read
 * starts an async query; the callback caches the result and raises PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using Usuals;

namespace VM.NewViewModel
{
  public class SeriesVM : INotifyPropertyChanged
  {
    public SeriesVM(PatientVM _patient, NewBL.INewBL_Series _series_bl, ISelectionManager _selection_manager, NewBL.Series _series = null)
    {
      Patient = _patient;
      SeriesBL = _series_bl;

      // Without a series, DbID stays 0 and NodeType keeps its default, and the selection lookups
      // use those values.
      if (_series != null)
      {
        DbID = _series.ID;
        NodeType = NewBL.NodeType.Series;
        Name = _series.Name;
        Modality = _series.Modalilty;
        Description = _series.Description;
        SeriesNumber = _series.SeriesNumber;
        NumberOfObjects = _series.NumberOfObjects;
        DisplayDateTime = _series.NewestDateTime;
      }

      SelectionManager = _selection_manager;
      // The current state is read before subscribing, so an item that is already selected shows as
      // selected without waiting for an event.
      UpdateSelectionState();
      SubscribeNotification(SelectionManager);
    }

    #region INotifyPropertyChanged Members

    public event PropertyChangedEventHandler PropertyChanged;

    #endregion INotifyPropertyChanged Members

    #region Public properties

    public CanOpenSeriesState_VM? CanOpenSeriesState
    {
      get
      {
        // The in-progress flag stops repeated reads, such as rebinding, from starting duplicate
        // queries. Once the callback has stored a value it is non-null and no query starts again;
        // until then the getter returns null.
        if (mCanOpenSeriesState == null && mCanOpenSeriesStateInProgress == false)
        {
          mCanOpenSeriesStateInProgress = true;

          SeriesBL.CanOpenSeriesStateAsync(Patient.DbID, DbID, (NewBL.CanOpenImageSeriesState value) =>
          {
            UpdateCanOpenSeriesState(value);
            // The flag is cleared only after the value is set, so a read caused by that
            // PropertyChanged finds a cached value and starts no new query.
            mCanOpenSeriesStateInProgress = false;
          });
        }

        return mCanOpenSeriesState;
      }
      private set
      {
        if (value != mCanOpenSeriesState)
        {
          mCanOpenSeriesState = value;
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

    public string Modality
    {
      get { return mModality; }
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

    public NewBL.INewBL_Series SeriesBL { get; }

    public long? SeriesNumber
    {
      get { return mSeriesNumber; }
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
      get { return mNumberOfObjects; }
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

    public DateTime? DisplayDateTime
    {
      get { return mDisplayDateTime; }
      set
      {
        if (value != mDisplayDateTime)
        {
          mDisplayDateTime = value;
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

    public PatientVM Patient { get; private set; }

    /// <summary>
    /// PARTIALLY_SELECTED leaves Selected as it was, since a bool cannot express it.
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

    #endregion Public properties

    #region Private methods

    private ISelectionManager SelectionManager { get; }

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

      System.Windows.WeakEventManager<ISelectionManager, SelectionStateChangedEventArgs>.AddHandler(SelectionManager, "SelectionStateChanged", mEventHandler_SelectionStateChanged);
    }

    private void UpdateSelectionState()
    {
      // Only a SelectionItemsManager is asked; with any other ISelectionManager, Selected stays
      // false until an event arrives.
      var selection_item_manager = SelectionManager as SelectionItemsManager;

      if (selection_item_manager != null)
      {
        // The patient's DbID is passed as the item's third argument, and GetSelectionState then
        // checks whether the item is in the selection.
        ISelectionItem item = new SelectionItem(DbID, NodeType, Patient.DbID);
        var selection_state = SelectionManager.GetSelectionState(item);
        SetSelectionState(selection_state);
      }
    }

    private void UpdateCanOpenSeriesState(NewBL.CanOpenImageSeriesState _state)
    {
      CanOpenSeriesState_VM state;

      // Every state other than SERIES_TO_OPEN maps to SERIES_NO_IMAGES.
      switch (_state)
      {
        case NewBL.CanOpenImageSeriesState.SERIES_TO_OPEN:
          state = CanOpenSeriesState_VM.SERIES_TO_OPEN;
          break;
        default:
          state = CanOpenSeriesState_VM.SERIES_NO_IMAGES;
          break;
      }

      CanOpenSeriesState = state;
    }

    #endregion Private methods

    #region Private data members

    private string mName;

    private string mModality;

    private string mDescription;

    private long? mSeriesNumber;

    private int mNumberOfObjects;

    private bool mSelected;

    private DateTime? mDisplayDateTime;

    private CanOpenSeriesState_VM? mCanOpenSeriesState;

    private bool mCanOpenSeriesStateInProgress = false;

    private EventHandler<SelectionStateChangedEventArgs> mEventHandler_SelectionStateChanged;

    private List<object> mEmptyChildrenList = new List<object>();

    #endregion Private data members
  }
}
