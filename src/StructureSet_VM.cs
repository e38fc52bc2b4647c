using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Usuals;


namespace VM
{
  /// <summary>
  /// Tree view entry for a contour set. It mirrors the data object's name, completeness, dates and
  /// description and raises PropertyChanged for binding.
  /// </summary>
  public class StructureSet_VM : INotifyPropertyChanged, ISelectable
  {
    #region Construction

    /// <summary>
    /// Only this constructor follows newly referenced images and their completion, so only here can
    /// DisplayDateTime grow later.
    /// </summary>
    public StructureSet_VM(DM.IStructureSet _strucutre_set, BL.IDatedBL _datedBL)
    {
      DataObject = _strucutre_set;
      DatedBL = _datedBL;
      DataObject.PropertyChanged += EventTools.PropertyChangedEventHandlerDispatched(StructureSet_PropertyChanged);
      if (DataObject.DataSourceInfoInterface!=null)
      {
        DataSources = new DataSourceInfoContainer_VM(DataObject.DataSourceInfoInterface);
      }
      if (DataObject.CompletenessStateInterface!=null)
      {
        DataObject.CompletenessStateInterface.PropertyChanged += EventTools.PropertyChangedEventHandlerDispatched(
          CompletenessState_PropertyChanged);
      }
      DataObject.NewReferencedImagesApplied += DataObject_NewReferencedImagesApplied;
      RegisterToStubImages(DataObject);
      // This runs after all subscriptions, so a change that arrives during setup is still picked
      // up.
      Update(DataObject);
    }

    /// <summary>
    /// This constructor neither registers for referenced images nor listens for new ones.
    /// DisplayDateTime is set once here and is not raised later when images complete.
    /// </summary>
    public StructureSet_VM(DM.IStructureSet _strucutre_set, NonPlanObjects_VM _NonPlanObject, BL.IDatedBL _datedBL)
    {
      NonPlanObject_VM = _NonPlanObject;
      DatedBL = _datedBL;
      DataObject = _strucutre_set;
      DataObject.PropertyChanged += EventTools.PropertyChangedEventHandlerDispatched(StructureSet_PropertyChanged);
      if (DataObject.DataSourceInfoInterface != null)
      {
        DataSources = new DataSourceInfoContainer_VM(DataObject.DataSourceInfoInterface);
      }
      if (DataObject.CompletenessStateInterface != null)
      {
        DataObject.CompletenessStateInterface.PropertyChanged += EventTools.PropertyChangedEventHandlerDispatched(
          CompletenessState_PropertyChanged);
      }
      Update(DataObject);
    }

    #endregion // Construction

    #region Properties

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

    /// <summary>
    /// Assignment raises no notification. It is set only in the constructors.
    /// </summary>
    public DM.IStructureSet DataObject
    {
      get { return mDataObject; }
      private set
      {
        if (value != mDataObject)
        {
          mDataObject = value;
        }
      }
    }

    public string InfoString
    {
      get { return mInfoString; }
      set
      {
        if (value != mInfoString)
        {
          mInfoString = value;
          NotifyPropertyChanged();
        }
      }
    }

    public DataSourceInfoContainer_VM DataSources
    {
      get { return mDataSources; }
      set
      {
        if (value != mDataSources)
        {
          mDataSources = value;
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

    public NonPlanObjects_VM NonPlanObject_VM { get; private set; }
    #endregion // Properties

    #region Selection
    /// <summary>
    /// If this property is set from within a tree view, it denotes if the item is currently selected.
    /// It allows to set the status from outside. However, there is no meaning to set the status from outside!
    /// Since the tree view automatically sets and clears the status by user interactivity.
    /// The property will always follow the changing status of the tree view in one direction only!
    /// i.e. in the direction from the tree view item to this property!
    /// Setting this code property, has no relation with the tree item being physically selected.
    /// </summary>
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
      }
    }

    /// <summary>
    /// Method to return a visual parent in the tree view.
    /// This parent is not to be confused with the B.L.Tools.ITreeHierarchy parent.
    /// It allows to shortcut from views that can have an underlying special class inside the VM's realm, so that tight
    /// hierarchical wise dependencies as the one between a NonPlanObjects_VM and its StructureSets_VM can be resolved
    /// directly without maintaining a separate list.
    /// </summary>
    /// <returns>A parent object as seen by a tree view.</returns>
    public object GetSelectParent() => NonPlanObject_VM;

    /// <summary>
    /// Returns an empty list
    /// ItemSets or a B.L.Tools.ITreeFilter fller TreeView_VM takes care of the hierarchy.
    /// </summary>
    /// <returns></returns>
    public IReadOnlyList<object> GetSelectChildren() => mEmptyChildrenList;
    
    private List<object> mEmptyChildrenList = new List<object>();
    
    #endregion // Selection

    #region private

    /// <summary>
    /// UpdateName and UpdateCompletness dereference CompletenessStateInterface without a null
    /// check, so the data object must provide one.
    /// </summary>
    private void Update(DM.IStructureSet _data_object)
    {
      UpdateName(_data_object);
      UpdateInfoString(_data_object);
      UpdateCompletness(_data_object);
      UpdateStructureSetDateTime(_data_object);
      UpdateDescription(_data_object);
      UpdateDisplayDateTime(_data_object);
    }

    private void UpdateInfoString(DM.IStructureSet _dataobject)
    {
      InfoString = "Structure Set";
    }

    private void UpdateName(DM.IStructureSet _dataobject)
    {
      if (_dataobject.CompletenessStateInterface.CompletenessState == DM.CompletenessStateType.COMPLETE)
      {
        Name = _dataobject.Name;
      }
      else
      {
        // Shown in place of the name whenever the set is not COMPLETE.
        Name = "<<< Structure set not available >>>";
      }
    }

    private void UpdateCompletness(DM.IStructureSet _dataobject)
    {
      if (_dataobject.CompletenessStateInterface.CompletenessState == DM.CompletenessStateType.COMPLETE)
      {
        LoadedFromSource = true;
      }
      else
      {
        LoadedFromSource = false;
      }
    }

    /// <summary>
    /// A null date leaves the previously shown value in place.
    /// </summary>
    private void UpdateStructureSetDateTime(DM.IStructureSet _structure_set)
    {
      if (_structure_set.StructureSetDateTime != null)
      {
        StructureSetDateTime = (DateTime)_structure_set.StructureSetDateTime;
      }
    }

    private void UpdateDescription(DM.IStructureSet _data_object)
    {
      Description = _data_object.Description;
    }

    private BL.IDatedBL DatedBL { get; }

    /// <summary>
    /// This yields null when no IDatedBL was supplied.
    /// </summary>
    private void UpdateDisplayDateTime(DM.IStructureSet _data_object)
    {
      DisplayDateTime = DatedBL?.GetNewestDateTime(_data_object);
    }

    /// <summary>
    /// This only ever moves DisplayDateTime forward. A creation time later than the current value
    /// replaces it, an earlier one is ignored, and a null creation time changes nothing.
    /// </summary>
    private void UpdateDisplayDateTime(DM.IDataCommon _data_common)
    {
      if (_data_common.CreationDateTime!=null)
      {
        if ((DisplayDateTime==null) || ((DateTime)DisplayDateTime< (DateTime)_data_common.CreationDateTime))
          DisplayDateTime = (DateTime)_data_common.CreationDateTime;
      }
    }

    /// <summary>
    /// Only Name and StructureSetDateTime are refreshed here. Changes to other properties are not
    /// mirrored.
    /// </summary>
    private void StructureSet_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
    {
      var dataObject = EventTools.SenderEvaluate<DM.IStructureSet>(_sender, DataObject);
      if (dataObject != null)
      {
        switch (_e.PropertyName)
        {
          case "Name":
            {
              UpdateName(dataObject);
              break;
            }
          case "StructureSetDateTime":
            {
              UpdateStructureSetDateTime(dataObject);
              break;
            }
        }
      }
    }

    /// <summary>
    /// Only images that are not yet COMPLETE are watched. They are keyed by their completeness
    /// state object, so an image already registered is not subscribed twice.
    /// </summary>
    private void RegisterToStubImages(DM.IStructureSet _data_object)
    {
      if (_data_object==null || _data_object.ReferencedContourImages.Count==0)
        return;

      foreach (var contoured_image in _data_object.ReferencedContourImages.Select(x=>x.Item2))
      {
        if ((contoured_image.CompletenessStateInterface.CompletenessState!= DM.CompletenessStateType.COMPLETE)
            && (!mRegisteredImages.ContainsKey(contoured_image.CompletenessStateInterface)))
        {
          contoured_image.CompletenessStateInterface.PropertyChanged += CompletenessStateInterface_PropertyChanged;
          mRegisteredImages.Add(contoured_image.CompletenessStateInterface, contoured_image);
        }
      }
    }

    private void UnregisterFromStubImages()
    {
      foreach (var registered_image in mRegisteredImages.Keys)
      {
        registered_image.PropertyChanged -= CompletenessStateInterface_PropertyChanged;
      }

      mRegisteredImages.Clear();
    }

    /// <summary>
    /// When a watched image becomes COMPLETE, this handler unsubscribes from it and folds its
    /// creation time into DisplayDateTime.
    /// </summary>
    private void CompletenessStateInterface_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      var contoured_image_completeness_state = sender as DM.ICompletenessState;
      if ((contoured_image_completeness_state != null) &&
          (contoured_image_completeness_state.CompletenessState == DM.CompletenessStateType.COMPLETE))
      {
        contoured_image_completeness_state.PropertyChanged -= CompletenessStateInterface_PropertyChanged;
        if (mRegisteredImages.TryGetValue(contoured_image_completeness_state,out var contoured_image))
        {
          mRegisteredImages.Remove(contoured_image_completeness_state);
          UpdateDisplayDateTime(contoured_image);
        }
      }
    }

    private void DataObject_NewReferencedImagesApplied(object _sender, EventTools.AddedEventArgs<IReadOnlyCollection<Tuple<string, DM.IImage>>> _e)
    {
      var dataObject = EventTools.SenderEvaluate<DM.IStructureSet>(_sender, DataObject);
      if (dataObject == null)
        return;
      // Clear the old subscriptions before registering again, so the map holds only images of the
      // current reference list. The date is recomputed for the images that are already complete.
      UnregisterFromStubImages();
      RegisterToStubImages(dataObject);
      UpdateDisplayDateTime(dataObject);
    }

    // This will automatically insert the calling property's name
    private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
    {
      if (PropertyChanged != null)
      {
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
      }
    }

    /// <summary>
    /// This reacts only to this set's own completeness, and refreshes the name and load flag
    /// together.
    /// </summary>
    private void CompletenessState_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      var completenessState = sender as DM.ICompletenessState;

      if ((completenessState != null) && (completenessState == DataObject.CompletenessStateInterface))
      {
        if (e.PropertyName == "CompletenessState")
        {
          UpdateName(DataObject);
          UpdateCompletness(DataObject);
        }
      }
    }

    private string mName;
    private DM.IStructureSet mDataObject;
    private string mInfoString;
    private DataSourceInfoContainer_VM mDataSources;
    private bool mLoaded;
    private DateTime mStructureSetDateTime;
    private string mDescription;
    private bool mSelected;
    private DateTime? mDisplayDateTime;
    private IDictionary<DM.ICompletenessState, DM.IImage> mRegisteredImages = new Dictionary<DM.ICompletenessState, DM.IImage>();

    #endregion // private
    
    public event PropertyChangedEventHandler PropertyChanged;
  }
}
