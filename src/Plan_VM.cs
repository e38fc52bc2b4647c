/*
 * Keeps a bindable view model of one plan in step with its IPlan data object. The constructor
 * subscribes to the plan's property, dose and RT image events, to the plan's completeness state
 * and to the Doses_VM child. It then builds the Beams and Doses children and runs Update once to
 * copy every value. After that, each event calls only the Update helpers it affects, and their
 * setters raise PropertyChanged only on real changes. Property-changed subscriptions, including
 * those added later for the structure set and its referenced images, are recorded in
 * mPropertyChangedList. ReleaseReferences detaches them together with the dose and RT image
 * handlers.
 */
using BL;
using DM;
using MathNet.Spatial.Euclidean;
using NewBL;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using Usuals;
using static Usuals.EventTools;
using System.Runtime.CompilerServices;
using PlanType = DM.PlanType;

namespace VM
{
    /// <summary>
    /// Implements ISelectable with Patient as the parent and no children. Every bindable value
    /// lives in a private field behind a setter that compares with the stored value before
    /// notifying.
    /// </summary>
    public class Plan_VM : INotifyPropertyChanged, ISelectable, IPatientObjects_VM
    {
        private Patient_VM mPatient;
        /// <summary>
        /// Handed out by GetSelectChildren and not filled anywhere in this class, so the plan
        /// behaves as a leaf when selection walks downward.
        /// </summary>
        private List<object> mEmptyChildrenList = new List<object>();
        private Beams_VM mBeams;
        private IPlan mDataObject;
        private StructureSet_VM mStructureSet;
        private string mName;
        private string mLabel;
        private string mDescription;
        /// <summary>
        /// Children shown under the plan. Beams and Doses are added by the constructor, and
        /// UpdateStructureSet appends a StructureSet_VM after them while the plan references a
        /// structure set.
        /// </summary>
        private ObservableCollection<object> mObjects = new ObservableCollection<object>();
        private DataSourceInfoContainer_VM mDataSources;
        /// <summary>
        /// Emptied and refilled by UpdateApplicationSetups on each call, so its items are not kept
        /// across updates.
        /// </summary>
        private ObservableCollection<ApplicationSetup_VM> mApplicationSetups = new ObservableCollection<ApplicationSetup_VM>();
        private bool mLoaded;

        private string mPlanIntent;
        private DateTime? mPlanDateTime;
        /// <summary>
        /// Tells whether mPlanDateTime is current. When the plan's date becomes null, mPlanDateTime
        /// keeps its last value and only this flag drops to false.
        /// </summary>
        private bool mPlanDateTimeDefined;
        private bool mHasAnyDose;
        private bool bHasFullDose;
        private PlanType_VM mPlanType;
        private bool mHasRTImage;
        private ReferencedImagesState_VM mReferencedImagesState;
        private bool mSelected;
        private ApprovalModule_VM mApprovalModule;
        private Doses_VM mDoses;
        /// <summary>
        /// Created lazily by GetArtificialChild. mCanUseArtificialChild gates that creation and
        /// starts as true, so the first request builds a child.
        /// </summary>
        private ArtificialPlanChild_VM mArtificialChild;
        private DateTime? mDisplayDateTime;
        private bool mCanUseArtificialChild = true;
        private CanOpenPlanState_VM mCanOpenPlanState;
        private CompletenessState_VM mCompletenessState;
        /// <summary>
        /// The four wrapped handlers are stored so that ReleaseReferences can remove exactly the
        /// delegates that were added to the plan's events.
        /// </summary>
        private EventHandler<AddedEventArgs<IDose>> mDoseAddedEventHandler;
        private EventHandler<RemovedEventArgs<IDose>> mDoseRemovedEventHandler;
        private EventHandler<AddedEventArgs<IRTImage>> mRTImageAddedEventHandler;
        private EventHandler<RemovedEventArgs<IRTImage>> mRTImageRemovedEventHandler;

        /// <summary>
        /// Maps each property-changed handler to the source it was attached to, and
        /// ReleaseReferences walks it to detach them all. Because Dictionary.Add throws on a
        /// duplicate key, adding the same delegate twice fails. The ContainsValue checks elsewhere
        /// stop one completeness source from being subscribed twice.
        /// </summary>
        private Dictionary<System.ComponentModel.PropertyChangedEventHandler, object> mPropertyChangedList = new Dictionary<PropertyChangedEventHandler, object>();

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// DataObject is set first because every subscription below goes through it. The patient
        /// view model is resolved from the plan's Patient through the map. Update runs last, after
        /// mDoses exists, because UpdateDisplayDateTime reads Doses.DisplayDateTime.
        /// </summary>
        public Plan_VM(IPlan _plan, IDatedBL _datedBL, IPlanDBL _planDBL, IPatientVMMap _patient_vm_map)
        {
            DataObject = _plan;
            Patient = _patient_vm_map.GetPatient(_plan.Patient);
            DatedBL = _datedBL;
            PlanDBL = _planDBL;
            PatientsMap = _patient_vm_map;
            mReferencedImagesState = ReferencedImagesState_VM.UNDEFINED;

            // Each handler is wrapped by EventHandlerDispatched before subscribing, and the
            // wrapped delegate is the one stored for later removal.
            mDoseAddedEventHandler = EventHandlerDispatched<AddedEventArgs<IDose>>(Plan_DoseAdded);
            mDoseRemovedEventHandler = EventHandlerDispatched<RemovedEventArgs<IDose>>(Plan_DoseRemoved);
            mRTImageAddedEventHandler = EventHandlerDispatched<AddedEventArgs<IRTImage>>(Plan_RTImageAdded);
            mRTImageRemovedEventHandler = EventHandlerDispatched<RemovedEventArgs<IRTImage>>(Plan_RTImageRemoved);
            DataObject.DoseAdded += mDoseAddedEventHandler;
            DataObject.DoseRemoved += mDoseRemovedEventHandler;
            DataObject.RTImageAdded += mRTImageAddedEventHandler;
            DataObject.RTImageRemoved += mRTImageRemovedEventHandler;

            var notify_changed = PropertyChangedEventHandlerDispatched(Plan_PropertyChanged);
            DataObject.PropertyChanged += notify_changed;
            mPropertyChangedList.Add(notify_changed, DataObject);
            // The plan's completeness interface is optional here. Without it, no completeness
            // events reach CompletenessState_PropertyChanged.
            if (DataObject.CompletenessStateInterface != null)
            {
                notify_changed = PropertyChangedEventHandlerDispatched(CompletenessState_PropertyChanged);
                DataObject.CompletenessStateInterface.PropertyChanged += notify_changed;
                mPropertyChangedList.Add(notify_changed, DataObject.CompletenessStateInterface);
            }

            if (DataObject.DataSourceInfoInterface != null)
            {
                DataSources = new DataSourceInfoContainer_VM(DataObject.DataSourceInfoInterface);
            }

            // Beams gets this view model and becomes the first entry in Objects.
            Beams = new Beams_VM(this);
            mObjects.Add(Beams);

            // Doses_VM is subscribed with the plain method-group handler rather than a dispatched
            // wrapper. The handler is still recorded, so release detaches it too.
            mDoses = new Doses_VM(DataObject);
            mDoses.PropertyChanged += Doses_PropertyChanged;
            mPropertyChangedList.Add(Doses_PropertyChanged, mDoses);
            mObjects.Add(mDoses);

            // Fills every bindable property from the plan once. From here on, events trigger only
            // the affected helpers.
            Update(DataObject);
        }


        /// <summary>
        /// Like the other settable properties here, the setter raises PropertyChanged only when the
        /// new value differs. This keeps repeated updates with unchanged data silent.
        /// </summary>
        public CompletenessState_VM CompletenessState
        {
            get { return mCompletenessState; }
            set
            {
                if(value != mCompletenessState)
                {
                    mCompletenessState = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public CanOpenPlanState_VM CanOpenPlanState
        {
            get { return mCanOpenPlanState; }
            set
            {
                if (value != mCanOpenPlanState)
                {
                    mCanOpenPlanState = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public ApprovalModule_VM ApprovalModule
        {
            get { return mApprovalModule; }
            set
            {
                if (value != mApprovalModule)
                {
                    mApprovalModule = value;
                    NotifyPropertyChanged();
                }
            }
        }


        /// <summary>
        /// Starts as UNDEFINED from the constructor. It is re-evaluated through PlanDBL when the
        /// plan's structure set changes or when the plan, the structure set or a referenced image
        /// changes completeness.
        /// </summary>
        public ReferencedImagesState_VM ReferencedImagesState
        {
            get { return mReferencedImagesState; }
            set
            {
                if (value != mReferencedImagesState)
                {
                    mReferencedImagesState = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Changed through SetSelectionState as part of ISelectable.
        /// </summary>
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

        public Patient_VM Patient
        {
            get { return mPatient; }
            set
            {
                if (value != mPatient)
                {
                    mPatient = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Assigned once in the constructor and never replaced afterwards.
        /// </summary>
        public Beams_VM Beams
        {
            get;private set;
        }


        public StructureSet_VM StructureSet
        {
            get { return mStructureSet; }
            set
            {
                if (value != mStructureSet)
                {
                    mStructureSet = value;
                    NotifyPropertyChanged();
                }
            }
        }


        /// <summary>
        /// The private setter raises no PropertyChanged. ReleaseReferences sets this to null.
        /// </summary>
        public IPlan DataObject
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

        /// <summary>
        /// Null while the plan is not COMPLETE; UpdateName decides this.
        /// </summary>
        public string Name
        {
            get { return mName; }
            set
            {
                if (value != mName)
                {
                    mName = value;
                    NotifyPropertyChanged();
                }
            }
        }
        public string Label
        {
            get { return mLabel; }
            set
            {
                if(value != mLabel)
                {
                    mLabel = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public string Description
        {
            get { return mDescription; }
            set
            {
                if (value != mDescription)
                {
                    mDescription = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public string PlanIntent
        {
            get { return mPlanIntent; }
            set
            {
                if (value != mPlanIntent)
                {
                    mPlanIntent = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Holds the last defined plan date, so read PlanDateTimeDefined before relying on it.
        /// </summary>
        public DateTime? PlanDateTime
        {
            get { return mPlanDateTime; }
            set
            {
                if (value != mPlanDateTime)
                {
                    mPlanDateTime = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool PlanDateTimeDefined
        {
            get { return mPlanDateTimeDefined; }
            set
            {
                if (value != mPlanDateTimeDefined)
                {
                    mPlanDateTimeDefined = value;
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

        /// <summary>
        /// The collection object itself is never replaced, so bindings to it stay attached and only
        /// its contents change.
        /// </summary>
        public ObservableCollection<object> Objects
        {
            get { return mObjects; }
        }

        public ObservableCollection<ApplicationSetup_VM> ApplicationSetups
        {
            get { return mApplicationSetups; }
        }

        public Doses_VM Doses
        {
            get { return mDoses; }
        }

        /// <summary>
        /// True only while the plan's completeness state is COMPLETE.
        /// </summary>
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

        public bool HasAnyDose
        {
            get { return mHasAnyDose; }
            set
            {
                if (value != mHasAnyDose)
                {
                    mHasAnyDose = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// True when PlanDBL reports dose from a plan dose or from beam doses. It is false when
        /// PlanDBL is null.
        /// </summary>
        public bool HasFullDose
        {
            get { return bHasFullDose; }
            set
            {
                if (value != bHasFullDose)
                {
                    bHasFullDose = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Derived by GetPlanType_VM from the plan type, the external subtype and the brachy
        /// treatment type.
        /// </summary>
        public PlanType_VM PlanType
        {
            get { return mPlanType; }
            set
            {
                if (value != mPlanType)
                {
                    mPlanType = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool HasRTImage
        {
            get { return mHasRTImage; }
            set
            {
                if (value != mHasRTImage)
                {
                    mHasRTImage = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Creates the child on the first request and returns the cached one afterwards. After
        /// DoNotUseArtificialChild it returns null until UseArtificialChild enables creation again.
        /// </summary>
        public ArtificialPlanChild_VM GetArtificialChild()
        {
            if (mArtificialChild == null && mCanUseArtificialChild)
            {
                mArtificialChild = new ArtificialPlanChild_VM(this);
            }
            return mArtificialChild;
        }

        /// <summary>
        /// Enables the artificial child again. If it had been dropped, a new instance is created,
        /// so callers get a different object than before.
        /// </summary>
        public ArtificialPlanChild_VM UseArtificialChild()
        {
            mCanUseArtificialChild = true;
            return GetArtificialChild();
        }

        /// <summary>
        /// Drops the cached child and blocks GetArtificialChild from recreating it.
        /// </summary>
        public void DoNotUseArtificialChild()
        {
            mArtificialChild = null;
            mCanUseArtificialChild = false;
        }

        /// <summary>
        /// Either the plan's own date or, when that is undefined, the newest of the structure set,
        /// RT image and dose dates. UpdateDisplayDateTime computes it.
        /// </summary>
        public DateTime? DisplayDateTime
        {
            get { return mDisplayDateTime; }
            set
            {
                if(value != mDisplayDateTime)
                {
                    mDisplayDateTime = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Undoes the subscriptions made by the constructor and later updates. Beams is released
        /// first, then every recorded property-changed handler, then the four dose and RT image
        /// handlers. DataObject is cleared last because the unsubscriptions above still need it.
        /// </summary>
        public void ReleaseReferences()
        {
            Beams.ReleaseReferences();
            foreach (KeyValuePair<PropertyChangedEventHandler, object> entry in mPropertyChangedList)
            {
                (entry.Value as INotifyPropertyChanged).PropertyChanged -= entry.Key;
            }
            mPropertyChangedList.Clear();
            DataObject.DoseAdded -= mDoseAddedEventHandler;
            DataObject.DoseRemoved -= mDoseRemovedEventHandler;
            DataObject.RTImageAdded -= mRTImageAddedEventHandler;
            DataObject.RTImageRemoved -= mRTImageRemovedEventHandler;
            DataObject = null;
        }

        /// <summary>
        /// Only UNSELECTED and SELECTED change Selected; any other state leaves it as it is.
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

        public object GetSelectParent()
        {
            return Patient;
        }

        public IReadOnlyList<object> GetSelectChildren()
        {
            return mEmptyChildrenList;
        }

        /// <summary>
        /// The name is exposed only for a COMPLETE plan, and STUB or METADATA plans show null.
        /// CompletenessState_PropertyChanged reruns this when the level changes.
        /// </summary>
        private void UpdateName(IPlan _plan)
        {
            if (_plan.CompletenessStateInterface.CompletenessState == CompletenessStateType.COMPLETE)
            {
                Name = _plan.Name;
            }
            else
            {
                Name = null;
            }
        }

        private void UpdateLabel(IPlan _plan)
        {
            Label = _plan.Label;
        }

        private void UpdateDescription(IPlan _plan)
        {
            Description = _plan.Description;
        }

        private void UpdatePlanIntent(IPlan _plan)
        {
            PlanIntent = _plan.PlanIntent;
        }

        /// <summary>
        /// When the plan has no date, only the flag is cleared and PlanDateTime keeps its old
        /// value. UpdateDisplayDateTime ignores that stale value because it checks the flag.
        /// </summary>
        private void UpdatePlanDateTime(IPlan _plan)
        {
            if (_plan.PlanDateTime.HasValue)
            {
                PlanDateTime = _plan.PlanDateTime.Value;
                PlanDateTimeDefined = true;
            }
            else
            {
                PlanDateTimeDefined = false;
            }
        }

        /// <summary>
        /// Keeps the latest date among the candidates and replaces it only with a strictly later
        /// value. Example: no plan date, structure set at time t3, newest RT image at t5, doses at
        /// t4. The RT image replaces t3, t4 is not later, so DisplayDateTime becomes t5. If no
        /// candidate has a value, the result is null.
        /// </summary>
        private void UpdateDisplayDateTime()
        {
            if (PlanDateTimeDefined)
            {
                DisplayDateTime = PlanDateTime;
            }
            else
            {
                DateTime? display_date_time = null;
                if(StructureSet != null)
                {
                    display_date_time = StructureSet.DisplayDateTime;
                }

                // When DatedBL is null, this is null and RT images contribute nothing.
                DateTime? rt_images_display_date_time = DatedBL?.GetNewestDateTime(DataObject.RTImages);
                if (rt_images_display_date_time.HasValue)
                {
                    if (!display_date_time.HasValue || (rt_images_display_date_time.Value > display_date_time.Value))
                    {
                        display_date_time = rt_images_display_date_time.Value;
                    }
                }

                // Doses is read here, which is why the constructor creates mDoses before it calls
                // Update.
                if (Doses.DisplayDateTime.HasValue)
                {
                    if (!display_date_time.HasValue || (Doses.DisplayDateTime.Value > display_date_time.Value))
                    {
                        display_date_time = Doses.DisplayDateTime;
                    }
                }
                DisplayDateTime = display_date_time;
            }
        }

        private void UpdatePlanType(IPlan _plan)
        {
            PlanType = GetPlanType_VM(_plan);
        }

        /// <summary>
        /// Keeps the existing ApprovalModule_VM while it wraps the same data object, so unrelated
        /// updates do not replace it. A different module gets a fresh wrapper, and a missing module
        /// clears the property.
        /// </summary>
        private void UpdateApprovalModule(IPlan _plan)
        {
            if(_plan.ApprovalModule == null)
            {
                ApprovalModule = null;
            }
            else
            {
                if(ApprovalModule == null || ApprovalModule.DataObject != _plan.ApprovalModule)
                {
                    ApprovalModule = new ApprovalModule_VM(_plan.ApprovalModule);
                }
            }
        }

        /// <summary>
        /// Resolves the patient view model through the map, using the plan itself as the key.
        /// </summary>
        private void UpdatePatient(IPlan _plan)
        {
            Patient = PatientsMap.GetPatient(_plan);
        }

        /// <summary>
        /// Returns UNDEFINED for a null plan or an UNDEFINED plan type without consulting
        /// NewBL_Plan. Otherwise it passes the three enums as their int values, and NewBL_Plan
        /// picks the view type.
        /// </summary>
        internal PlanType_VM GetPlanType_VM(IPlan _plan)
        {
            PlanType_VM plan_type = PlanType_VM.UNDEFINED;
            if(_plan != null && _plan.PlanType != DM.PlanType.UNDEFINED)
            {
                var new_bl_plan = new NewBL_Plan();
                plan_type = new_bl_plan.GetPlanType((int)_plan.PlanType, (int)_plan.ExternalSubtype, (int)_plan.BrachyTreatmentType);
            }
            return plan_type;
        }

        /// <summary>
        /// Keeps the StructureSet_VM in Objects and the StructureSet property matched to the plan's
        /// structure set. It finds the current view model by scanning Objects, then handles three
        /// cases. If the plan has none, the old one is removed and unsubscribed. If the plan
        /// references another one, the old one is replaced by a new one appended at the end. If it
        /// is unchanged, nothing is rebuilt.
        /// </summary>
        private void UpdateStructureSet(IPlan _plan)
        {
            IStructureSet structure_set = _plan.StructureSet;
            StructureSet_VM vm_structure_set = null;
            // Only the first StructureSet_VM found counts, and the code below never leaves more
            // than one in Objects.
            foreach (object entry in mObjects)
            {
                vm_structure_set = entry as StructureSet_VM;
                if (vm_structure_set != null)
                {
                    break;
                }
            }
            if (structure_set == null)
            {
                if (vm_structure_set != null)
                {
                    if(StructureSet != null)
                    {
                        StructureSet.PropertyChanged -= StructureSet_VM_PropertyChanged;
                        // Removing by method group matches the key added below, because delegates
                        // built from the same method and target compare equal.
                        mPropertyChangedList.Remove(StructureSet_VM_PropertyChanged);
                    }
                    Objects.Remove(vm_structure_set);
                    StructureSet = null;
                }
                return;
            }
            else
            {
                // Example: Objects holds Beams, Doses and a view of structure set A, but the plan
                // now points to B. The A view is removed here, and the next block appends a B
                // view, giving Beams, Doses, B view.
                if (vm_structure_set != null && vm_structure_set.DataObject != structure_set)
                {
                    Objects.Remove(vm_structure_set);
                    if (StructureSet != null)
                    {
                        StructureSet.PropertyChanged -= StructureSet_VM_PropertyChanged;
                        mPropertyChangedList.Remove(StructureSet_VM_PropertyChanged);
                    }
                    StructureSet = null;
                    vm_structure_set = null;
                }
                if (vm_structure_set == null || vm_structure_set.DataObject != structure_set)
                {
                    if (StructureSet != null)
                    {
                        StructureSet.PropertyChanged -= StructureSet_VM_PropertyChanged;
                        mPropertyChangedList.Remove(StructureSet_VM_PropertyChanged);
                    }
                    StructureSet = new StructureSet_VM(structure_set, DatedBL);
                    StructureSet.PropertyChanged += StructureSet_VM_PropertyChanged;
                    mPropertyChangedList.Add(StructureSet_VM_PropertyChanged, StructureSet);
                    // The new structure set's date counts at once.
                    UpdateDisplayDateTime();
                    // Inserting at Count appends, so the structure set stays after Beams and
                    // Doses.
                    Objects.Insert(Objects.Count, StructureSet);
                }
                // The structure set's completeness changes drive the referenced-image state and
                // the can-open state. That is why they are watched here, once.
                if(_plan?.StructureSet?.CompletenessStateInterface != null && !mPropertyChangedList.ContainsValue(_plan.StructureSet.CompletenessStateInterface))
                {
                    System.ComponentModel.PropertyChangedEventHandler notify_changed = PropertyChangedEventHandlerDispatched(CompletenessState_StructureSet_PropertyChanged);
                    _plan.StructureSet.CompletenessStateInterface.PropertyChanged += notify_changed;
                    mPropertyChangedList.Add(notify_changed, _plan.StructureSet.CompletenessStateInterface);
                }
                // This runs even when the view model was kept, so images that an unchanged
                // structure set now references are picked up too. Images already watched are
                // skipped.
                if (_plan?.StructureSet != null)
                {
                    RegisterToReferencedImagesCompletenessState(_plan.StructureSet);
                }
            }
        }



        /// <summary>
        /// Either may be null. The calls made on them here are guarded and fall back to null,
        /// false, UNDEFINED or PLAN_NOT_AVAILABLE.
        /// </summary>
        private IDatedBL DatedBL { get; }
        private IPlanDBL PlanDBL { get; }

        /// <summary>
        /// Only a DisplayDateTime change matters here, because the structure set's date feeds the
        /// plan's display date.
        /// </summary>
        private void StructureSet_VM_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
        {
            StructureSet_VM structure_set = _sender as StructureSet_VM;
            if (structure_set == null)
            {
                return;
            }

            if (_e.PropertyName == nameof(StructureSet_VM.DisplayDateTime))
            {
                UpdateDisplayDateTime();
            }
        }

        /// <summary>
        /// The same rule applies to the doses view model. The dose added and removed events update
        /// only the dose flags, so the display date follows doses through this handler.
        /// </summary>
        private void Doses_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
        {
            if(!(_sender is Doses_VM))
            {
                return;
            }
            if(_e.PropertyName == nameof(Doses_VM.DisplayDateTime))
            {
                UpdateDisplayDateTime();
            }
        }

        #region Data evaluation methods

        /// <summary>
        /// Sets LoadedFromSource the same way UpdateLoadedFromSource does, then maps the three
        /// known levels. Any other level leaves CompletenessState unchanged.
        /// </summary>
        private void UpdateCompletnessState(IPlan _plan)
        {
            var state = _plan.CompletenessStateInterface;
            if(state.CompletenessState == CompletenessStateType.COMPLETE)
            {
                LoadedFromSource = true;
            }
            else
            {
                LoadedFromSource = false;
            }

            switch (state.CompletenessState)
            {
                case CompletenessStateType.STUB:
                    CompletenessState = CompletenessState_VM.STUB;
                    break;
                case CompletenessStateType.METADATA:
                    CompletenessState = CompletenessState_VM.METADATA;
                    break;
                case CompletenessStateType.COMPLETE:
                    CompletenessState = CompletenessState_VM.COMPLETE;
                    break;
                default:
                    break;
            }
        }

        private void UpdateLoadedFromSource(IPlan _plan)
        {
            if (_plan.CompletenessStateInterface.CompletenessState == CompletenessStateType.COMPLETE)
            {
                LoadedFromSource = true;
            }
            else
            {
                LoadedFromSource = false;
            }
        }

        /// <summary>
        /// A full refresh, called only from the constructor. Each step reads the given plan except
        /// UpdateDisplayDateTime, which reads this view model's own properties. It therefore has to
        /// follow UpdatePlanDateTime.
        /// </summary>
        private void Update(IPlan _plan)
        {
            UpdateName(_plan);
            UpdateLabel(_plan);
            UpdateDescription(_plan);
            UpdatePlanIntent(_plan);
            UpdatePlanDateTime(_plan);
            // The display date is computed before UpdateStructureSet, so here StructureSet still
            // holds its previous view model (null during construction). UpdateStructureSet folds in
            // the date of a newly created structure set.
            UpdateDisplayDateTime();
            UpdateStructureSet(_plan);
            UpdateLoadedFromSource(_plan);
            UpdateCompletnessState(_plan);
            UpdateHasAnyDose(_plan);
            UpdateHasFullDose(_plan);
            UpdatePlanType(_plan);
            UpdateHasRTImage(_plan);
            UpdateApplicationSetups(_plan);
            UpdateReferencedImagesState(_plan);
            UpdateApprovalModule(_plan);
            UpdateCanOpenPlanState(_plan);
        }
        #endregion

        private void UpdateHasFullDose(IPlan _plan)
        {
            HasFullDose = (PlanDBL?.HasDoseFromPlanDose(_plan) ?? false) || (PlanDBL?.HasDoseFromBeamDoses(_plan) ?? false);
        }
        private void UpdateHasAnyDose(IPlan _plan)
        {
            // Counts every dose of any kind, whereas HasFullDose asks PlanDBL about plan and beam
            // doses.
            HasAnyDose = _plan.NumberOfDoses > 0;
        }
        private void UpdateHasRTImage(IPlan _plan)
        {
            HasRTImage = _plan.RTImages.Count > 0;
        }
        /// <summary>
        /// Maps the BL result onto the view enum, whose names differ: NO_REFERENCED_IMAGES becomes
        /// NOT_REFERENCED_IMAGES, SOME becomes ANY and MISSING becomes NOT_ALL. A null PlanDBL, a
        /// null plan or an unlisted result gives UNDEFINED.
        /// </summary>
        private void UpdateReferencedImagesState(IPlan _plan)
        {
            if(PlanDBL == null || _plan == null)
            {
                ReferencedImagesState = ReferencedImagesState_VM.UNDEFINED;
                return;
            }
            switch (PlanDBL.EvaluateReferencedImagesStates(_plan))
            {
                case BL.ReferencedImagesState.ALL_REFERENCED_IMAGES_LOADED:
                    ReferencedImagesState = ReferencedImagesState_VM.ALL_REFERENCED_IMAGES_LOADED;
                    break;
                case BL.ReferencedImagesState.NO_REFERENCED_IMAGES:
                    ReferencedImagesState = ReferencedImagesState_VM.NOT_REFERENCED_IMAGES;
                    break;
                case BL.ReferencedImagesState.SOME_REFERENCED_IMAGES_LOADED:
                    ReferencedImagesState = ReferencedImagesState_VM.ANY_REFERENCED_IMAGE_LOADED;
                    break;
                case BL.ReferencedImagesState.MISSING_REFERENCED_IMAGES:
                    ReferencedImagesState = ReferencedImagesState_VM.NOT_ALL_REFERENCED_IMAGES_LOADED;
                    break;
                default:
                    ReferencedImagesState = ReferencedImagesState_VM.UNDEFINED;
                    break;
            }
        }

        /// <summary>
        /// CallerMemberName supplies the name of the property whose setter calls this, so the
        /// setters pass no argument.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Every call discards the earlier ApplicationSetup_VM instances and builds new ones.
        /// Because the collection is emptied first, the Where check only stops a setup listed twice
        /// in the plan from getting two view models.
        /// </summary>
        private void UpdateApplicationSetups(IPlan _plan)
        {
            RemoveAll();

            foreach (ApplicationSetup application_setup in _plan.ApplicationSetups)
            {
                if (ApplicationSetups.Where(x => x.DataObject == application_setup).Count() == 0)
                {
                    ApplicationSetup_VM application_setup_vm = new ApplicationSetup_VM(application_setup, this);
                    ApplicationSetups.Add(application_setup_vm);
                }
            }
        }

        /// <summary>
        /// Removes items one at a time from the front, so observers get one Remove notification per
        /// item instead of the single Reset that Clear raises. The count is read once before the
        /// loop because each removal shrinks the collection.
        /// </summary>
        private void RemoveAll()
        {
            for (int i = 0, count = ApplicationSetups.Count; i < count; i++)
            {
                ApplicationSetups.Remove(ApplicationSetups.First());
            }
        }

        /// <summary>
        /// Uses DataObject rather than the sender. An added image may be newer than the current
        /// display date, so that date is recomputed.
        /// </summary>
        private void Plan_RTImageAdded(object _sender, AddedEventArgs<IRTImage> _e)
        {
            UpdateHasRTImage(DataObject);
            UpdateDisplayDateTime();
        }

        private void Plan_RTImageRemoved(object _sender, RemovedEventArgs<IRTImage> _e)
        {
            UpdateHasRTImage(DataObject);
            UpdateDisplayDateTime();
        }

        /// <summary>
        /// Sends each plan property change to only the helpers it affects, and ignores unlisted
        /// property names. SenderEvaluate supplies the plan to use, and a null result skips the
        /// update.
        /// </summary>
        private void Plan_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
        {
            IPlan plan = _sender.SenderEvaluate(DataObject);
            if (plan != null)
            {
                switch (_e.PropertyName)
                {
                    case nameof(DataObject.Name):
                        UpdateName(plan);
                        break;
                    case nameof(DataObject.Description):
                        UpdateDescription(plan);
                        break;
                    case nameof(DataObject.Label):
                        UpdateLabel(plan);
                        break;
                    // A different structure set changes which images are referenced and whether
                    // the plan can open, so both states are re-evaluated after the view model is
                    // swapped.
                    case nameof(DataObject.StructureSet):
                        UpdateStructureSet(plan);
                        UpdateReferencedImagesState(plan);
                        UpdateCanOpenPlanState(plan);
                        break;
                    case nameof(DataObject.PlanIntent):
                        UpdatePlanIntent(plan);
                        break;
                    // The display date depends on the plan date and its flag, so it is recomputed
                    // right after them.
                    case nameof(DataObject.PlanDateTime):
                        UpdatePlanDateTime(plan);
                        UpdateDisplayDateTime();
                        break;
                    // All three values feed GetPlanType_VM, so a change to any of them recomputes
                    // the type.
                    case nameof(DataObject.PlanType):
                    case nameof(DataObject.ExternalSubtype):
                    case nameof(DataObject.BrachyTreatmentType):
                        UpdatePlanType(plan);
                        break;
                    case nameof(DataObject.ApprovalModule):
                        UpdateApprovalModule(plan);
                        break;
                    case nameof(DataObject.Patient):
                        UpdatePatient(plan);
                        break;
                    case nameof(DataObject.ApplicationSetups):
                        UpdateApplicationSetups(plan);
                        break;
                }
            }
        }

        /// <summary>
        /// Only the dose flags change here; the display date follows doses through
        /// Doses_PropertyChanged.
        /// </summary>
        private void Plan_DoseAdded(object _sender, AddedEventArgs<IDose> _e)
        {
            IPlan plan = _sender.SenderEvaluate(DataObject);
            if (plan != null)
            {
                UpdateHasFullDose(plan);
                UpdateHasAnyDose(plan);
            }
        }

        private void Plan_DoseRemoved(object _sender, RemovedEventArgs<IDose> e)
        {
            IPlan plan = _sender.SenderEvaluate(DataObject);
            if (plan != null)
            {
                UpdateHasFullDose(plan);
                UpdateHasAnyDose(plan);
            }
        }

        /// <summary>
        /// Acts only for the plan's current completeness interface. A new level can reveal the name
        /// and change the loaded flag, the dose flags and whether the plan can open, so each of
        /// these is refreshed.
        /// </summary>
        private void CompletenessState_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var obj = sender as ICompletenessState;
            if (obj != null && obj == DataObject.CompletenessStateInterface)
            {
                switch (e.PropertyName)
                {
                    case nameof(ICompletenessState.CompletenessState):
                        UpdateName(DataObject);
                        UpdateCompletnessState(DataObject);
                        UpdateLoadedFromSource(DataObject);
                        UpdateHasAnyDose(DataObject);
                        UpdateHasFullDose(DataObject);
                        UpdateCanOpenPlanState(DataObject);
                        break;
                }
            }
        }

        /// <summary>
        /// Compares the sender with the current structure set's completeness interface, so events
        /// from a structure set the plan no longer references are ignored.
        /// </summary>
        private void CompletenessState_StructureSet_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var obj = sender as ICompletenessState;
            if (obj != null && obj == DataObject.StructureSet?.CompletenessStateInterface)
            {
                switch (e.PropertyName)
                {
                    case nameof(ICompletenessState.CompletenessState):
                        // The referenced images are registered again because their set is read
                        // from the structure set at its new completeness level; those already
                        // watched are skipped.
                        RegisterToReferencedImagesCompletenessState(DataObject.StructureSet);
                        UpdateReferencedImagesState(DataObject);
                        UpdateCanOpenPlanState(DataObject);
                        break;
                }
            }
        }

        /// <summary>
        /// Any watched image reaching a new completeness level can change how many referenced
        /// images are loaded. Both derived states are therefore re-evaluated for the whole plan;
        /// the sender is used only for the type check.
        /// </summary>
        private void ImageCompletenessState_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var obj = sender as ICompletenessState;
            if (obj != null)
            {
                switch (e.PropertyName)
                {
                    case nameof(ICompletenessState.CompletenessState):
                        UpdateReferencedImagesState(DataObject);
                        UpdateCanOpenPlanState(DataObject);
                        break;
                }
            }
        }

        /// <summary>
        /// Subscribes to the completeness state of each image that the structure set's contours
        /// reference, taking the image from the second tuple element. Each subscription is recorded
        /// so that ReleaseReferences detaches it.
        /// </summary>
        private void RegisterToReferencedImagesCompletenessState(IStructureSet _structure_set)
        {
            if (_structure_set == null)
            {
                return;
            }

            foreach (IImage image in _structure_set.ReferencedContourImages.Select(x => x.Item2))
            {
                // An image already watched is not subscribed again.
                if (mPropertyChangedList.ContainsValue(image.CompletenessStateInterface))
                    continue;
                System.ComponentModel.PropertyChangedEventHandler notify_changed = PropertyChangedEventHandlerDispatched(ImageCompletenessState_PropertyChanged);
                image.CompletenessStateInterface.PropertyChanged += notify_changed;
                mPropertyChangedList.Add(notify_changed, image.CompletenessStateInterface);
            }
        }

        /// <summary>
        /// Maps the BL verdict onto the view enum one to one. A null PlanDBL, a null plan or an
        /// unlisted verdict yields PLAN_NOT_AVAILABLE.
        /// </summary>
        private void UpdateCanOpenPlanState(IPlan _plan)
        {
            if (PlanDBL == null || _plan == null)
            {
                CanOpenPlanState = CanOpenPlanState_VM.PLAN_NOT_AVAILABLE;
                return;
            }
            switch (PlanDBL.EvaluateCanOpenPlanState(_plan))
            {
                case CanOpenPlanState_BL.PLAN_NOT_AVAILABLE:
                    CanOpenPlanState = CanOpenPlanState_VM.PLAN_NOT_AVAILABLE;
                    break;
                case CanOpenPlanState_BL.PLAN_TO_OPEN:
                    CanOpenPlanState = CanOpenPlanState_VM.PLAN_TO_OPEN;
                    break;
                case CanOpenPlanState_BL.PLAN_MISSING_STRUCTURESET:
                    CanOpenPlanState = CanOpenPlanState_VM.PLAN_MISSING_STRUCTURESET;
                    break;
                case CanOpenPlanState_BL.PLAN_MISSING_IMAGES:
                    CanOpenPlanState = CanOpenPlanState_VM.PLAN_MISSING_IMAGES;
                    break;
                default:
                    CanOpenPlanState = CanOpenPlanState_VM.PLAN_NOT_AVAILABLE;
                    break;
            }
        }

        /// <summary>
        /// The map passed to the constructor. UpdatePatient uses it to resolve the patient view
        /// model again when the plan's Patient changes.
        /// </summary>
        private IPatientVMMap PatientsMap { get; set; }
    }
}
