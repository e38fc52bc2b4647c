/*
 * Presents one patient record to a WPF view as a bindable object whose data loads lazily. Reading
 * Plans, Doses, RTImages, Series, StructureSets, PlansCount, the display dates or CanOpenPlanState
 * starts an asynchronous business-layer request keyed by DbID. The getter returns the current
 * value, which stays null until the callback stores the result and raises PropertyChanged so
 * bindings read again. Each lazy value pairs a backing field with an in-progress flag, so repeated
 * reads while a request is pending start no second one. Loaded item lists are also fed into a
 * shared AllDataVM. The selection state is read once at construction and then kept current through
 * a weak event subscription.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using BL;
using NewBL;

namespace VM.NewViewModel
{
   /// <summary>
   /// Equality and hashing rest on DbID alone, so two instances built for the same patient compare
   /// equal and land in the same hash bucket.
   /// </summary>
   public class PatientVM : INotifyPropertyChanged
   {
      #region Construction

      public PatientVM(long _id, IPatientDBL _patientDBL,
                       INewBL_Patient _patient_bl,
                       INewBL_Plan _plan_bl,
                       INewBL_Series _series_bl,
                       ISelectionManager _selection_manager)
      {
         // Identity fields are set first because UpdateSelectionStateAsync below builds its
         // selection item from DbID and NodeType.
         DbID = _id;
         NodeType = NodeType.Patient;

         PatientDBL = _patientDBL;
         PatientBL = _patient_bl;
         PlanBL = _plan_bl;
         SeriesBL = _series_bl;
         // SelectionManager must be assigned before the two calls below, since both read it.
         SelectionManager = _selection_manager;
         // Not awaited: the constructor returns at once and Selected keeps its initial false until
         // the background lookup finishes.
         UpdateSelectionStateAsync();
         SubscribeNotification(SelectionManager);
      }

      #endregion

      #region Events

      public event PropertyChangedEventHandler PropertyChanged;

      #endregion

      #region Fields

      private string mName;
      private string mFamilyName;
      private string mGivenName;
      private string mMiddleName;
      private string mNameSuffix;
      private string mNamePrefix;
      private string mFullNaturalPatientName;
      private string mFullDICOMPatientName;
      private string mID;
      /// <summary>
      /// Each InProgres/InProgress flag is true only between starting a request and the running of
      /// its callback; the lazy getters test it to avoid duplicate requests.
      /// </summary>
      private int? mPlansCount;
      private bool mPlansCountInProgres;
      private DateTime? mDisplayDateTime;
      private bool mDisplayDateTimeInProgres;
      /// <summary>
      /// The Initialized flags become true once an answer has arrived, even if that answer is null,
      /// letting the view tell "no date" from "not loaded yet".
      /// </summary>
      private bool mDisplayDateTimeInitialized;
      private DateTime? mDisplayBornDate;
      private bool mDisplayBornDateInProgres;
      private bool mDisplayBornDateInitialized;
      private CanOpenPatientPlanState_VM? mCanOpenPlanState;
      private bool mCanOpenPlanStateInProgress;
      private AllDataVM mAllData;
      private ObservableCollection<DoseVM> mDoses;
      private ObservableCollection<PlanVM> mPlans;
      private ObservableCollection<RTImageVM> mRTImages;
      private ObservableCollection<SeriesVM> mSeries;
      private ObservableCollection<StructureSetVM> mStructureSets;
      private bool mDosesInProgress;
      private bool mPlansInProgress;
      private bool mRTImagesInProgress;
      private bool mSeriesInProgress;
      private bool mStructureSetsInProgress;
      /// <summary>
      /// Held in a field so the wrapped handler stays reachable for as long as this view model
      /// does; the weak event manager below does not keep it alive on its own.
      /// </summary>
      private EventHandler<SelectionStateChangedEventArgs> mEventHandler_SelectionStateChanged;
      /// <summary>
      /// Three states for a tri-state check box: true selected, false unselected, null partially
      /// selected.
      /// </summary>
      private bool? mSelected = false;

      #endregion

      #region Properties

      public INewBL_Patient PatientBL { get; }
      public INewBL_Plan PlanBL { get; }
      public INewBL_Series SeriesBL { get; }
      public long DbID { get; }
      public NodeType NodeType { get; }

      public string Name
      {
         get { return mName; }
         set
         {
            // Splitting and composing only run when the raw name really changes; assigning the
            // same string does nothing.
            if (value != mName)
            {
               mName = value;
               PersonName name;
               // PatientDBL splits the raw name into parts, and both full-name forms are then
               // composed from those same parts.
               PatientDBL.GetPatientNameParts(mName, out name);
               FullNaturalPatientName = PatientDBL.ComposeFullNaturalPatientName(name);
               FullDICOMPatientName = PatientDBL.ComposeFullDICOMPatientName(name);
               // Each private setter raises its own change notification, and only when that part
               // differs from before.
               FamilyName = name.FamilyName;
               GivenName = name.GivenName;
               MiddleName = name.MiddleName;
               NamePrefix = name.NamePrefix;
               NameSuffix = name.NameSuffix;

               // Raised last, so a listener reacting to Name already sees the parts and full names
               // that match it.
               NotifyPropertyChanged(nameof(Name));
            }
         }
      }
      
      public CanOpenPatientPlanState_VM? CanOpenPlanState
      {
         get
         {
            // The request starts only when no state is stored and none is pending, so a burst of
            // binding reads sends one query.
            if (mCanOpenPlanState == null && mCanOpenPlanStateInProgress == false)
            {
               mCanOpenPlanStateInProgress = true;
               
               PatientBL.CanOpenPatientPlanStateAsync(DbID, (value) =>
               {
                  // The raw business-layer state is translated into the view-model enum before it
                  // is stored, which raises the notification.
                  UpdateCanOpenPatientPlanState(value);
                  mCanOpenPlanStateInProgress = false;
               });
            }
            return mCanOpenPlanState;
         }

         // Private: the state only comes from the business layer through the mapping in
         // UpdateCanOpenPatientPlanState.
         private set
         {
            if (value != mCanOpenPlanState)
            {
               mCanOpenPlanState = value;
               NotifyPropertyChanged(nameof(CanOpenPlanState));
            }
         }
      }

      public string FamilyName
      {
         get { return mFamilyName; }
         private set
         {
            if (value != mFamilyName)
            {
               mFamilyName = value;
               NotifyPropertyChanged(nameof(FamilyName));
            }
         }
      }

      public string GivenName
      {
         get { return mGivenName; }
         private set
         {
            if (value != mGivenName)
            {
               mGivenName = value;
               NotifyPropertyChanged(nameof(GivenName));
            }
         }
      }

      public string MiddleName
      {
         get { return mMiddleName; }
         private set
         {
            if (value != mMiddleName)
            {
               mMiddleName = value;
               NotifyPropertyChanged(nameof(MiddleName));
            }
         }
      }

      public string NameSuffix
      {
         get { return mNameSuffix; }
         private set
         {
            if (value != mNameSuffix)
            {
               mNameSuffix = value;
               NotifyPropertyChanged(nameof(NameSuffix));
            }
         }
      }

      public string NamePrefix
      {
         get { return mNamePrefix; }
         private set
         {
            if (value != mNamePrefix)
            {
               mNamePrefix = value;
               NotifyPropertyChanged(nameof(NamePrefix));
            }
         }
      }

      /// <summary>
      /// Gets the full patient name. E.g. "Family Given M. Prefix Suffix"
      /// </summary>
      public string FullNaturalPatientName
      {
         get { return mFullNaturalPatientName; }
         private set
         {
            if (value != mFullNaturalPatientName)
            {
               mFullNaturalPatientName = value;
               NotifyPropertyChanged(nameof(FullNaturalPatientName));
            }
         }
      }

      public string FullDICOMPatientName
      {
         get { return mFullDICOMPatientName; }
         private set
         {
            if (value != mFullDICOMPatientName)
            {
               mFullDICOMPatientName = value;
               NotifyPropertyChanged(nameof(FullDICOMPatientName));
            }
         }
      }
      
      public string ID
      {
         get { return mID; }
         set
         {
            if (value != mID)
            {
               mID = value;
               NotifyPropertyChanged(nameof(ID));
            }
         }
      }
      
      public int? PlansCount
      {
         get
         {
            // Same lazy pattern as CanOpenPlanState: the first read returns null and starts
            // GetPlanCountAsync, and the callback stores the count through the public setter,
            // which notifies bindings.
            if (mPlansCount == null && mPlansCountInProgres == false)
            {
               mPlansCountInProgres = true;
               PatientBL.GetPlanCountAsync(DbID, value =>
               {
                  // Setting through the property, not the field, is what raises PropertyChanged so
                  // the view rereads the count.
                  PlansCount = value;
                  mPlansCountInProgres = false;
               });
            }
            return mPlansCount;
         }
         set
         {
            if (value != mPlansCount)
            {
               mPlansCount = value;
               NotifyPropertyChanged(nameof(PlansCount));
            }
         }
      }
      
      public DateTime? DisplayDateTime
      {
         get
         {
            if (mDisplayDateTime == null && mDisplayDateTimeInProgres == false)
            {
               mDisplayDateTimeInProgres = true;
               PatientBL.GetPatientNewestPlanDateTimeAsync(DbID, newValue =>
               {
                  // The setter also marks DisplayDateTimeInitialized, so a patient whose newest
                  // plan date comes back as null still counts as loaded.
                  DisplayDateTime = newValue;
                  mDisplayDateTimeInProgres = false;
               });
            }
            return mDisplayDateTime;
         }
         set
         {
            if (value != mDisplayDateTime)
            {
               mDisplayDateTime = value;
               NotifyPropertyChanged(nameof(DisplayDateTime));
            }
            // Set on every assignment, even when the value is unchanged, because the answer itself
            // is what marks the value as initialized.
            DisplayDateTimeInitialized = true;
         }
      }
      
      public bool DisplayDateTimeInitialized
      {
         set
         {
            if (value != mDisplayDateTimeInitialized)
            {
               mDisplayDateTimeInitialized = value;
               NotifyPropertyChanged(nameof(DisplayDateTimeInitialized));
            }
         }
         get { return mDisplayDateTimeInitialized; }
      }
      
      public DateTime? DisplayBornDate
      {
         get
         {
            if (mDisplayBornDate == null && mDisplayBornDateInProgres == false)
            {
               mDisplayBornDateInProgres = true;
               PatientBL.GetPatientBornDateAsync(DbID, newValue =>
               {
                  // Mirrors DisplayDateTime: the born date is fetched once per null field and the
                  // Initialized flag follows the first answer.
                  DisplayBornDate = newValue;
                  mDisplayBornDateInProgres = false;
               });
            }
            return mDisplayBornDate;
         }
         set
         {
            if (value != mDisplayBornDate)
            {
               mDisplayBornDate = value;
               NotifyPropertyChanged(nameof(DisplayBornDate));
            }
            DisplayBornDateInitialized = true;
         }
      }
      
      public bool DisplayBornDateInitialized
      {
         set
         {
            if (value != mDisplayBornDateInitialized)
            {
               mDisplayBornDateInitialized = value;
               NotifyPropertyChanged(nameof(DisplayBornDateInitialized));
            }
         }
         get { return mDisplayBornDateInitialized; }
      }

      public bool? Selected
      {
         set
         {
            // The comparison is on bool?, so a change between null and false or true also
            // notifies.
            if (value != mSelected)
            {
               mSelected = value;
               NotifyPropertyChanged(nameof(Selected));
            }
         }

         get { return mSelected; }
      }
      
      public AllDataVM AllData
      {
         get
         {
            // Built on first read with this patient as its owner; later Set* callbacks add their
            // items into this same instance.
            if (mAllData == null)
            {
                mAllData = new AllDataVM(this, SelectionManager);
            }
            // Every read also makes sure all five item kinds are loaded or loading; each Update
            // call does nothing once its list exists or its request is pending.
            UpdatePlans();
            UpdateStructureSets();
            UpdateDoses();
            UpdateRTImages();
            UpdateSeries();
            return mAllData;
         }
         // Comparison is by reference, so assigning the same AllDataVM raises no notification.
         set
         {
            if (value != mAllData)
            {
               mAllData = value;
               NotifyPropertyChanged(nameof(AllData));
            }
         }
      }
      
      public ObservableCollection<DoseVM> Doses
      {
         get
         {
            // Starts loading on the first read; until SetDoses runs, the getter returns null.
            UpdateDoses();
            return mDoses;
         }
         set
         {
            // Collection setters compare by reference, so only a new collection instance notifies
            // the view.
            if (value != mDoses)
            {
               mDoses = value;
               NotifyPropertyChanged(nameof(Doses));
            }
         }
      }
      
      public ObservableCollection<RTImageVM> RTImages
      {
         get
         {
            UpdateRTImages();
            return mRTImages;
         }
         set
         {
            if (value != mRTImages)
            {
               mRTImages = value;
               NotifyPropertyChanged(nameof(RTImages));
            }
         }
      }
      
      public ObservableCollection<SeriesVM> Series
      {
         get
         {
            UpdateSeries();
            return mSeries;
         }
         set
         {
            if (value != mSeries)
            {
               mSeries = value;
               NotifyPropertyChanged(nameof(Series));
            }
         }
      }
      
      public ObservableCollection<StructureSetVM> StructureSets
      {
         get
         {
            UpdateStructureSets();
            return mStructureSets;
         }
         set
         {
            if (value != mStructureSets)
            {
               mStructureSets = value;
               NotifyPropertyChanged(nameof(StructureSets));
            }
         }
      }

      
      /// <summary>
      /// Holds plan view models of NodeType.Plan; the CalcSum-typed copies made in SetPlans go only
      /// into AllData.
      /// </summary>
      public ObservableCollection<PlanVM> Plans
      {
         get
         {
            UpdatePlans();
            return mPlans;
         }
         set
         {
            if (value != mPlans)
            {
               mPlans = value;
               NotifyPropertyChanged(nameof(Plans));
            }
         }
      }

      #endregion

      private IPatientDBL PatientDBL { get; }
      private ISelectionManager SelectionManager { get; }

      /// <summary>
      /// All callers pass the name explicitly with nameof; the CallerMemberName default only
      /// applies when it is omitted.
      /// </summary>
      private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
      {
         PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
      }

      /// <summary>
      /// Callback for GetDosesAsync: wraps each loaded dose in a view model, publishes the list and
      /// adds it to AllData.
      /// </summary>
      private void SetDoses(System.Collections.Generic.IEnumerable<Dose> _doses)
      {
         var doses = new ObservableCollection<DoseVM>();
         {
            foreach (var dose in _doses)
            {
               AddDose(dose, doses);
            }
         }
         // Assigned before AddToAllData on purpose: reading AllData calls UpdateDoses, which sees
         // mDoses set and starts no second request.
         Doses = doses;
         AddToAllData(Doses);
         // Cleared last; mDoses is already non-null by now, so later reads do not start another
         // load.
         mDosesInProgress = false;
      }

      /// <summary>
      /// Wraps the same plans twice: once as NodeType.Plan for the Plans collection and once as
      /// NodeType.CalcSum for AllData.
      /// </summary>
      private void SetPlans(System.Collections.Generic.IEnumerable<Plan> _plans)
      {
         var plans = new ObservableCollection<PlanVM>();
         {
            foreach (var plan in _plans)
            {
               AddPlan(plan, plans, NodeType.Plan);
            }
         }
         // Set before AddToAllData reads AllData, so UpdatePlans inside that getter finds mPlans
         // filled and does not query again.
         Plans = plans;
         

         var calcsums = new ObservableCollection<PlanVM>();
         {
            foreach (var plan in _plans)
            {
               AddPlan(plan, calcsums, NodeType.CalcSum);
            }
         }
         NewBL_PlanID plan_id_bl = new NewBL_PlanID();
         // Only CalcSum entries whose DbID is not a stub reach AllData; for example, from three
         // plans of which one has a stub ID, two are added.
         var valid_calcsums = calcsums.Where(plan => plan_id_bl.IsStub(plan.DbID) == false).ToList();
         AddToAllData(valid_calcsums);
         mPlansInProgress = false;
      }

      /// <summary>
      /// Callback for GetRTImagesAsync; same steps and ordering as SetDoses.
      /// </summary>
      private void SetRTImages(System.Collections.Generic.IEnumerable<RTImage> _rtimages)
      {
         var rtimages = new ObservableCollection<RTImageVM>();
         {
            foreach (var rtimage in _rtimages)
            {
               AddRTImage(rtimage, rtimages);
            }
         }
         RTImages = rtimages;
         AddToAllData(RTImages);
         mRTImagesInProgress = false;
      }

      /// <summary>
      /// Callback for GetSeriesAsync; each SeriesVM also gets SeriesBL so it can load its own data.
      /// </summary>
      private void SetSeries(System.Collections.Generic.IEnumerable<Series> _series)
      {
         var series_list = new ObservableCollection<SeriesVM>();
         {
            foreach (var series in _series)
            {
               AddSeries(series, series_list);
            }
         }
         Series = series_list;
         AddToAllData(Series);
         mSeriesInProgress = false;
      }

      /// <summary>
      /// Callback for GetStructureSetsAsync; same steps and ordering as SetDoses.
      /// </summary>
      private void SetStructureSets(System.Collections.Generic.IEnumerable<StructureSet> _structuresets)
      {
         var structuresets = new ObservableCollection<StructureSetVM>();
         {
            foreach (var structureset in _structuresets)
           {
              AddStructureSet(structureset, structuresets);
           }
         }
         StructureSets = structuresets;
         AddToAllData(StructureSets);
         mStructureSetsInProgress = false;
      }

      private void AddDose(Dose _dose, ObservableCollection<DoseVM> _doses)
      {
         // Each child view model gets this patient as its parent and shares the same selection
         // manager, so selection changes flow through one manager.
         var dose_vm = new DoseVM(this, SelectionManager, _dose);

         _doses.Add(dose_vm);
      }

      private void AddPlan(Plan _plan, ObservableCollection<PlanVM> _plans, NodeType _node_type)
      {
         // The node type passed in decides whether the view model stands for a plan or for a
         // calculated sum of the same plan.
         var plan_vm = new PlanVM(_plan, PlanBL, this, SelectionManager, _node_type);

         _plans.Add(plan_vm);
      }

      private void AddRTImage(RTImage _rtimage, ObservableCollection<RTImageVM> _rtimages)
      {
         var rtimage_vm = new RTImageVM(this, SelectionManager, _rtimage);

         _rtimages.Add(rtimage_vm);
      }

      private void AddSeries(Series _series, ObservableCollection<SeriesVM> _series_collection)
      {
         var series_vm = new SeriesVM(this, SeriesBL, SelectionManager, _series);

         _series_collection.Add(series_vm);
      }

      private void AddStructureSet(StructureSet _structureset, ObservableCollection<StructureSetVM> _structuresets)
      {
         // The true flag is passed for every structure set created from this patient.
         var structureset_vm = new StructureSetVM(this, true, SelectionManager, _structureset);

         _structuresets.Add(structureset_vm);
      }

      private void AddToAllData(System.Collections.Generic.IEnumerable<object> _objects)
      {
         // Goes through the AllData getter, so the first call creates AllDataVM and also starts
         // loading every kind not yet requested.
         AllData.AddObjects(_objects);
      }

      /// <summary>
      /// The Update methods share one pattern: start a request only if the list is null and none is
      /// pending, then hand the matching Set method in as the callback.
      /// </summary>
      private void UpdateDoses()
      {
         if (mDoses == null && mDosesInProgress == false)
         {
            mDosesInProgress = true;
            PatientBL.GetDosesAsync(DbID, SetDoses);
         }
      }

      private void UpdatePlans()
      {
         if (mPlans == null && mPlansInProgress == false)
         {
            mPlansInProgress = true;
            PatientBL.GetPlansAsync(DbID, SetPlans);
         }
      }

      private void UpdateRTImages()
      {
         if (mRTImages == null && mRTImagesInProgress == false)
         {
            mRTImagesInProgress = true;
            PatientBL.GetRTImagesAsync(DbID, SetRTImages);
         }
      }

      private void UpdateSeries()
      {
         if (mSeries == null && mSeriesInProgress == false)
         {
            mSeriesInProgress = true;
            PatientBL.GetSeriesAsync(DbID, SetSeries);
         }
      }

      private void UpdateStructureSets()
      {
         if (mStructureSets == null && mStructureSetsInProgress == false)
         {
            mStructureSetsInProgress = true;
            PatientBL.GetStructureSetsAsync(DbID, SetStructureSets);
         }
      }

      private void UpdateCanOpenPatientPlanState(CanOpenPatientPlanState _state)
      {
         CanOpenPatientPlanState_VM state_vm;
         // Maps the business-layer enum one-to-one onto the view-model enum; any unlisted value
         // falls back to PLAN_NOT_AVAILABLE.
         switch (_state)
         {
            case CanOpenPatientPlanState.PLAN_NOT_AVAILABLE:
               state_vm = CanOpenPatientPlanState_VM.PLAN_NOT_AVAILABLE;
               break;
            case CanOpenPatientPlanState.PLAN_TO_OPEN:
               state_vm = CanOpenPatientPlanState_VM.PLAN_TO_OPEN;
               break;
            case CanOpenPatientPlanState.PLAN_MISSING_STRUCTURESET:
               state_vm = CanOpenPatientPlanState_VM.PLAN_MISSING_STRUCTURESET;
               break;
            case CanOpenPatientPlanState.PLAN_MISSING_IMAGES:
               state_vm = CanOpenPatientPlanState_VM.PLAN_MISSING_IMAGES;
               break;
            case CanOpenPatientPlanState.MORE_PLANS_AVAILABLE:
               state_vm = CanOpenPatientPlanState_VM.MORE_PLANS_AVAILABLE;
               break;
            default:
               state_vm = CanOpenPatientPlanState_VM.PLAN_NOT_AVAILABLE;
               break;
         }
         // Goes through the private setter, which notifies only if the state differs from the
         // stored one.
         CanOpenPlanState = state_vm;
      }

      private async void UpdateSelectionStateAsync()
      {
         // The initial lookup runs only for a SelectionItemsManager; with any other manager,
         // Selected keeps false until an event arrives.
         if (SelectionManager is SelectionItemsManager)
         {
            await Task.Run(() =>
            {
               SelectionItemsManager selection_manager = SelectionManager as SelectionItemsManager;
               // The patient's own DbID fills both ID positions of the selection item.
               var item = new SelectionItem(DbID, NodeType, DbID);
               // Runs on a thread-pool thread through Task.Run, so the lookup does not block the
               // caller.
               var state = selection_manager.GetSelectionState(item);
               SetSelectionState(state);
            });
         }
      }

      private void SubscribeNotification(ISelectionManager _selection_manager)
      {
         // The handler is wrapped by EventHandlerDispatched before it is registered.
         mEventHandler_SelectionStateChanged = Usuals.EventTools.EventHandlerDispatched<SelectionStateChangedEventArgs>(SelectionManager_SelectionStateChanged);
         // Registered through WeakEventManager, so the selection manager's event does not keep
         // this view model alive.
         WeakEventManager<ISelectionManager, SelectionStateChangedEventArgs>.AddHandler(SelectionManager,
                                                                                     "SelectionStateChanged",
                                                                                     mEventHandler_SelectionStateChanged);
      }

      private void SelectionManager_SelectionStateChanged(object sender, SelectionStateChangedEventArgs e)
      {
         // Ignores events from any source other than this instance's own selection manager.
         if (sender == SelectionManager)
         {
            ISelectionItem item = e.Item;
            // Only reacts to items of the patient node type whose ID is this patient's DbID;
            // changes to child items arrive as their own items.
            if (item.Type == NodeType && item.ID == DbID)
            {
               SetSelectionState(e.State);
            }
         }
      }

      private void SetSelectionState(SelectionStates_VM _selection_state)
      {
         // States other than the three listed leave Selected unchanged.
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
         }
      }
      
      public override bool Equals(object obj)
      {
         PatientVM patientVM = obj as PatientVM;
         // Anything that is not a PatientVM, including null, is unequal.
         if (patientVM == null)
         {
            return false;
         }
         return DbID == patientVM.DbID;
      }

      public override int GetHashCode()
      {
         // Hashes the same key Equals compares, keeping both consistent for dictionaries and sets.
         return DbID.GetHashCode();
      }

      /// <summary>
      /// Drops the loaded collections and AllData; the next read of each lazy property starts a new
      /// request, and AllData is rebuilt on its next read.
      /// </summary>
      public void ResetProperties()
      {
         Plans = null;
         AllData = null;
         Plans = null;
         StructureSets = null;
         Doses = null;
         RTImages = null;
         Series = null;
      }
   }
}
