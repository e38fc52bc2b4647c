/*
 * Presents one plan to bound UI. The constructor copies the plan's name, label, description,
 * intent, date, type and approval data. Completeness, dose, RT image, referenced-image, structure
 * set, beam, setup and can-open data are fetched through INewBL_Plan on the first read of their
 * property. Each asynchronous getter returns its cached field, which is null until loaded, and
 * starts one request guarded by an in-progress flag. The callback stores the converted result
 * through the private setter, whose PropertyChanged makes bindings read again. Selected mirrors an
 * ISelectionManager: it is queried once at construction, then updated by a weak subscription
 * filtered to this plan's id, node type and patient.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

using BL;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Windows;
using System.Collections;

using Usuals;

using MathNet.Spatial.Euclidean;
using OxyPlot.Series;
using VM.NewViewModel;
using NewBL;
using NBL = NewBL;

namespace VM.NewViewModel
{
    public class PlanVM : INotifyPropertyChanged
    {

        #region Properties mutated upon initialization
        PatientVM mPatient;

        public PatientVM Patient
        {
            get { return mPatient; }
            private set { if (value != mPatient) { mPatient = value; NotifyPropertyChanged(nameof(Patient)); } }
        }
        string mName;
        string mLabel;
        string mDescription;
        string mPlanIntent;
        DateTime? mPlanDateTime;
        bool    mPlanDateTimeDefined;
        /// <summary>
        /// Each nullable cache here and below that has an InProgress partner is filled lazily: null
        /// means not yet known, and the flag is true while a request is outstanding, so reads
        /// during that time do not start another one.
        /// </summary>
        bool? mHasFullDose;
        bool mHasFullDoseInProgress;
        bool? mHasAnyDose;
        bool mHasAnyDoseInProgress;
        PlanType_VM mPlanType;
        bool? mHasRTImage;
        bool mHasRTImageInProgress;
        ReferencedImagesState_VM? mReferencedImagesState;
        ApprovalModuleVM mApprovalModule;

        #endregion

        #region Properties mutated after initialization
        StructureSetVM mStructureSet;
        bool mApplicationSetupsInProgress;
        bool mBeamsInProgress;
        bool mStructureSetInProgress;
        bool mReferencedImagesStateInProgress;

        ISelectionManager SelectionManager { get; }
        bool mSelected;
        DateTime? mDisplayDateTime;

        CanOpenPlanState_VM? mCanOpenPlanState;
        bool mCanOpenPlanStateInProgress;

        ObservableCollection<object> mApplicationSetups;
        ObservableCollection<object> mBeams;

        bool mLoaded;
        DataSourceInfoContainer_VM mDataSources;
        #endregion

        public PlanVM(NewBL.Plan _plan, INewBL_Plan _plan_bl, PatientVM _patient, ISelectionManager _selection_manager, NBL.NodeType _node_type)
        {
            // Patient, PlanBL, DbID, NodeType and SelectionManager must be assigned before
            // UpdateSelectionState and the PlanType lookup below, because both read them; calling
            // those earlier would use a null PlanBL or build the selection key with a zero id.
            Patient = _patient;
            PlanBL = _plan_bl;
            DbID = _plan.ID;
            NodeType = _node_type;
            Name = _plan.Name;
            Label = _plan.Label;
            SelectionManager = _selection_manager;

            // The current selection is read before subscribing; later changes arrive only through
            // the handler that SubscribeNotification registers.
            UpdateSelectionState();
            SubscribeNotification(SelectionManager);

            // description
            Description = _plan.Description;


            // Date/time
            if (_plan.PlanDateTime != null)
            {
                // Without a plan date, PlanDateTimeDefined stays false and both PlanDateTime and
                // DisplayDateTime stay null.
                PlanDateTime = _plan.PlanDateTime;
                PlanDateTimeDefined = true;
                DisplayDateTime = PlanDateTime;
            }

            // Intent
            PlanIntent = _plan.Intent;

            // PlanBL resolves the plan type from the plan type, external subtype and brachy
            // treatment type taken together.
            PlanType = PlanBL.GetPlanType(_plan.PlanType, _plan.ExternalSubtype, _plan.BrachyTreatmentType);

            // The cast goes by underlying value, so the business-layer status and ApprovalStatusVM
            // must keep matching values; a plan with no status maps to UNDEFINED, whose info
            // string is null.
            var approval_status = _plan.ApprovalStatus.HasValue ? (ApprovalStatusVM)_plan.ApprovalStatus.Value : ApprovalStatusVM.UNDEFINED;


            // The info string is computed once here from the same reviewer, review time and status
            // that the module receives.
            ApprovalModule = new ApprovalModuleVM()
            {
                ReviewerName = _plan.ReviewerName,
                ReviewDateTime = _plan.ReviewDateTime,
                ApprovalStatus = approval_status,
                InfoString = CreateApprovalInfoString(approval_status, _plan.ReviewerName, _plan.ReviewDateTime)
            };
        }

        /// <summary>
        /// Unlike the other lazy properties, this one calls PlanBL.IsPlanCompleted synchronously on
        /// the first read. It assigns through the setter, so PropertyChanged fires inside the
        /// getter, and then keeps the answer: COMPLETE when the plan is completed, otherwise STUB.
        /// Setting null makes the next read ask again.
        /// </summary>
        public CompletenessState_VM? CompletenessState
        {
            get
            {
                if (mCompletenessState == null)
                {
                    if (PlanBL.IsPlanCompleted(DbID))
                        CompletenessState = CompletenessState_VM.COMPLETE;

                    else
                        CompletenessState = CompletenessState_VM.STUB;
                }
                return mCompletenessState;
            }
            set
            {
                if(value != mCompletenessState)
                {
                    mCompletenessState = value;
                    NotifyPropertyChanged(nameof(CompletenessState));
                }
            }
        }
        CompletenessState_VM? mCompletenessState;

        public INewBL_Plan PlanBL { get; private set; }

        public DataSourceInfoContainer_VM DataSources
        {
            get { return mDataSources; }
            set { if(value != mDataSources) { mDataSources = value; NotifyPropertyChanged(nameof(DataSources)); } }
        }

        public bool LoadedFromSource
        {
            get { return mLoaded; }
            set { if (value != mLoaded) { mLoaded = value; NotifyPropertyChanged(nameof(LoadedFromSource)); } }
        }
        public long? PatientID
        {
            get { return Patient.DbID; }
        }

        /// <summary>
        /// Returns null on the first read and starts GetStructureSetAsync; when the callback
        /// delivers a structure set, UpdateStructureSet wraps it and the change notification brings
        /// bindings back. If the callback delivers null, the field stays null and the next read
        /// starts a fresh request.
        /// </summary>
        public StructureSetVM StructureSet
        {
            get
            {
                if (mStructureSet == null && !mStructureSetInProgress)
                {
                    mStructureSetInProgress = true;
                    PlanBL.GetStructureSetAsync(DbID, (value) =>
                    {
                        UpdateStructureSet(value);
                        mStructureSetInProgress = false;
                    });
                }
                return mStructureSet;
            }
            private set
            {
                if(value != mStructureSet)
                {
                    mStructureSet = value;
                    NotifyPropertyChanged(nameof(StructureSet));
                }
            }
        }

        public long DbID
        {
            get;
            set;
        }
        public NBL.NodeType NodeType { get; }
        /// <summary>
        /// UpdateCanOpenPlanState always stores a non-null value, so once the first callback has
        /// run, no further request is made.
        /// </summary>
        public CanOpenPlanState_VM? CanOpenPlanState
        {
            get
            {
                if (mCanOpenPlanState == null && mCanOpenPlanStateInProgress == false)
                {
                    mCanOpenPlanStateInProgress = true;
                    PlanBL.CanOpenPlanStateAsync(DbID, (value) =>
                    {
                        UpdateCanOpenPlanState(value);
                        mCanOpenPlanStateInProgress = false;
                    });
                }
                return mCanOpenPlanState;
            }
            private set
            {
                if(value != mCanOpenPlanState)
                {
                    mCanOpenPlanState = value;
                    NotifyPropertyChanged(nameof(CanOpenPlanState));
                }
            }
        }
        public ApprovalModuleVM ApprovalModule
        {
            get { return mApprovalModule; }
            set { if(value != mApprovalModule) { mApprovalModule = value; NotifyPropertyChanged(nameof(ApprovalModule)); } }
        }

        /// <summary>
        /// UpdateReferencedImagesState always stores a non-null value, including UNDEFINED for
        /// unlisted states, so one completed request ends loading.
        /// </summary>
        public ReferencedImagesState_VM? ReferencedImagesState
        {
            get
            {
                if (mReferencedImagesState == null && mReferencedImagesStateInProgress == false)
                {
                    mReferencedImagesStateInProgress = true;
                    PlanBL.GetReferencedImagesStateAsync(DbID, (value) =>
                    {
                        UpdateReferencedImagesState(value);
                        mReferencedImagesStateInProgress = false;
                    });
                }
                return mReferencedImagesState;
            }
            private set
            {
                if(value != mReferencedImagesState)
                {
                    mReferencedImagesState = value;
                    NotifyPropertyChanged(nameof(ReferencedImagesState));
                }
            }
        }

        /// <summary>
        /// Normally driven by SetSelectionState from selection events; setting it directly only
        /// changes this view model and raises PropertyChanged.
        /// </summary>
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
        public string Name
        {
            get { return mName; }
            set { if (value != mName) { mName = value; NotifyPropertyChanged(nameof(Name)); } }
        }
        public string Label
        {
            get { return mLabel; }
            set { if(value != mLabel) { mLabel = value; NotifyPropertyChanged(nameof(Label)); } }
        }

        public string Description
        {
            get { return mDescription; }
            set { if (value != mDescription) { mDescription = value; NotifyPropertyChanged(nameof(Description)); } }
        }

        public string PlanIntent
        {
            get { return mPlanIntent; }
            set { if (value != mPlanIntent) { mPlanIntent = value; NotifyPropertyChanged(nameof(PlanIntent)); } }
        }



        public DateTime? PlanDateTime
        {
            get { return mPlanDateTime; }
            set
            {
                if (value != mPlanDateTime)
                {
                    mPlanDateTime = value;
                    NotifyPropertyChanged(nameof(PlanDateTime));
                }
            }
        }

        public bool PlanDateTimeDefined
        {
            get { return mPlanDateTimeDefined; }
            set { if (value != mPlanDateTimeDefined) { mPlanDateTimeDefined = value; NotifyPropertyChanged(nameof(PlanDateTimeDefined)); } }
        }

        /// <summary>
        /// The callback stores the business-layer result directly: true or false stays cached,
        /// while a null result leaves the cache empty, so the next read requests again.
        /// </summary>
        public bool? HasAnyDose
        {
            get
            {
                if (mHasAnyDose == null && mHasAnyDoseInProgress == false)
                {
                    mHasAnyDoseInProgress = true;
                    PlanBL.HasAnyDoseAsync(DbID, (value) =>
                    {
                        HasAnyDose = value;
                        mHasAnyDoseInProgress = false;
                    });
                }
                return mHasAnyDose;
            }
            private set
            {
                if (value != mHasAnyDose)
                {
                    mHasAnyDose = value;
                    NotifyPropertyChanged(nameof(HasAnyDose));
                }
            }
        }

        /// <summary>
        /// Same lazy pattern as HasAnyDose, with its own flag, so both requests can be outstanding
        /// at once.
        /// </summary>
        public bool? HasFullDose
        {
            get
            {
                if (mHasFullDose == null && mHasFullDoseInProgress == false)
                {
                    mHasFullDoseInProgress = true;
                    PlanBL.HasFullDoseAsync(DbID, (value) =>
                    {
                        HasFullDose = value;
                        mHasFullDoseInProgress = false;
                    });
                }
                return mHasFullDose;
            }
            private set
            {
                if (value != mHasFullDose)
                {
                    mHasFullDose = value;
                    NotifyPropertyChanged(nameof(HasFullDose));
                }
            }
        }

        public PlanType_VM PlanType
        {
            get { return mPlanType; }
            set { if (value != mPlanType) { mPlanType = value; NotifyPropertyChanged(nameof(PlanType)); } }
        }






        public bool? HasRTImage
        {
            get
            {
                if (mHasRTImage == null && mHasRTImageInProgress == false)
                {
                    mHasRTImageInProgress = true;
                    PlanBL.HasRTImageAsync(DbID, (value) =>
                    {
                        HasRTImage = value;
                        mHasRTImageInProgress = false;
                    });
                }
                return mHasRTImage;
            }
            private set
            {
                if (value != mHasRTImage)
                {
                    mHasRTImage = value;
                    NotifyPropertyChanged(nameof(HasRTImage));
                }
            }
        }




        public DateTime? DisplayDateTime
        {
            get { return mDisplayDateTime; }
            set { if(value != mDisplayDateTime) { mDisplayDateTime = value; NotifyPropertyChanged(nameof(DisplayDateTime)); } }
        }

        /// <summary>
        /// The callback replaces the whole collection rather than filling the old one, so bindings
        /// see one Beams change instead of item-by-item adds; a null list from PlanBL leaves the
        /// cache null, and a later read asks again.
        /// </summary>
        public ObservableCollection<object> Beams
        {
            get
            {
                if (mBeams == null && !mBeamsInProgress)
                {
                    mBeamsInProgress = true;
                    PlanBL.GetBeamsForPlanAsync(DbID, (value) =>
                    {
                        UpdateBeams(value);
                        mBeamsInProgress = false;
                    });
                }
                return mBeams;
            }
            private set
            {
                if(value != mBeams)
                {
                    mBeams = value;
                    NotifyPropertyChanged(nameof(Beams));
                }
            }
        }

        public ObservableCollection<object> ApplicationSetups
        {
            get {
                if (mApplicationSetups == null && !mApplicationSetupsInProgress)
                {
                    mApplicationSetupsInProgress = true;
                    PlanBL.GetApplicationSetupsForPlanAsync(DbID, (value) =>
                    {
                        UpdateApplicationSetups(value);
                        mApplicationSetupsInProgress = false;
                    });
                }
                return mApplicationSetups;
            }
            private set
            {
                if (value != mApplicationSetups) {
                    mApplicationSetups = value; NotifyPropertyChanged(nameof(ApplicationSetups));
                }
            }
        }

        /// <summary>
        /// Every caller passes nameof explicitly, so the CallerMemberName default is not relied on;
        /// with no subscribers the event is null and nothing is raised.
        /// </summary>
        void NotifyPropertyChanged([CallerMemberName]String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }

        }



        /// <summary>
        /// Wraps the business structure set in a StructureSetVM that shares this plan's patient and
        /// selection manager; null input clears the property, which raises nothing if it was
        /// already null.
        /// </summary>
        void UpdateStructureSet(NewBL.StructureSet _structureset)
        {
            if (_structureset != null)
            {
                var ss_vm = new StructureSetVM(Patient, true, SelectionManager, _structureset);
                StructureSet = ss_vm;
            }
            else
            {
                StructureSet = null;
            }
        }

        /// <summary>
        /// An empty list yields an empty, non-null collection, which ends lazy loading; only a null
        /// list leaves ApplicationSetups null and open to another request. Each setup is wrapped in
        /// its own ApplicationSetupVM, keeping the input order.
        /// </summary>
        void UpdateApplicationSetups(IList<NewBL.ApplicationSetup> _application_setups)
        {
            if(_application_setups != null)
            {
                var application_setups_vm = new ObservableCollection<object>();
                foreach(var setup in _application_setups)
                {
                    var setup_vm = new ApplicationSetupVM(setup);
                    application_setups_vm.Add(setup_vm);
                }
                ApplicationSetups = application_setups_vm;
            }
            else
            {
                ApplicationSetups = null;
            }
        }

        /// <summary>
        /// Same conversion as UpdateApplicationSetups, wrapping each beam in a BeamVM in input
        /// order.
        /// </summary>
        void UpdateBeams(IList<NewBL.Beam> _beams)
        {
            if (_beams != null)
            {
                var beams_vm = new ObservableCollection<object>();
                foreach (var beam in _beams)
                {
                    var beam_vm = new BeamVM(beam);
                    beams_vm.Add(beam_vm);
                }
                Beams = beams_vm;
            }
            else
            {
                Beams = null;
            }
        }

        /// <summary>
        /// Translates the business-layer state into the view-model enum case by case; any value not
        /// listed becomes UNDEFINED rather than null, so the lazy getter will not request again.
        /// </summary>
        void UpdateReferencedImagesState(NewBL.NewBL_ReferencedImagesState _state)
        {
            switch (_state)
            {
                case NewBL.NewBL_ReferencedImagesState.ALL_IMAGES_LOADED:
                    ReferencedImagesState = ReferencedImagesState_VM.ALL_REFERENCED_IMAGES_LOADED;
                    break;
                case NewBL.NewBL_ReferencedImagesState.MISSING_REFERENCED_IMAGES:
                    ReferencedImagesState = ReferencedImagesState_VM.NOT_REFERENCED_IMAGES;
                    break;
                case NewBL.NewBL_ReferencedImagesState.NOT_ALL_IMAGES_LOADED:
                    ReferencedImagesState = ReferencedImagesState_VM.ANY_REFERENCED_IMAGE_LOADED;
                    break;
                case NewBL.NewBL_ReferencedImagesState.REFERENCED_IMAGES_NOT_LOADED:
                    ReferencedImagesState = ReferencedImagesState_VM.NOT_ALL_REFERENCED_IMAGES_LOADED;
                    break;
                default:
                    ReferencedImagesState = ReferencedImagesState_VM.UNDEFINED;
                    break;
            }
        }

        /// <summary>
        /// Builds the text shown with the approval module. UNDEFINED gives null, and UNKNOWN and
        /// UNAPPROVED give fixed phrases. APPROVED and REJECTED name the reviewer and, when
        /// present, the review time. Any value outside these cases returns the empty string set at
        /// the start.
        /// </summary>
        internal string CreateApprovalInfoString(ApprovalStatusVM _approval_status, string _reviewer_name, DateTime? _review_datetime)
        {
            var approval_status_string = string.Empty;
            switch (_approval_status)
            {
                case ApprovalStatusVM.UNDEFINED:
                    approval_status_string = null;
                    break;
                case ApprovalStatusVM.UNKNOWN:
                    approval_status_string = "Unknown approval state";
                    break;
                case ApprovalStatusVM.UNAPPROVED:
                    approval_status_string = "Not approved";
                    break;
                case ApprovalStatusVM.APPROVED:
                case ApprovalStatusVM.REJECTED:
                    string str = _approval_status.ToString();
                    // Turns the enum member name into sentence case, e.g. REJECTED becomes
                    // Rejected, so the text depends on the member names themselves.
                    str = str[0].ToString().ToUpper() + str.Substring(1).ToLower();
                    // With a review time, the result reads Approved by, then the reviewer name,
                    // then on and the date in the current culture's general short format given by
                    // g; without one, it ends after the name. A null reviewer name formats as
                    // empty text.
                    if (_review_datetime != null)
                        approval_status_string = string.Format("{0} by {1} on {2:g}", str, _reviewer_name, _review_datetime);
                    else
                        approval_status_string = string.Format("{0} by {1}", str, _reviewer_name);
                    break;
                default:
                    break;
            }
            return approval_status_string;
        }

        /// <summary>
        /// Unlisted values fall back to PLAN_NOT_AVAILABLE, the same as NOT_AVAILABLE, so the
        /// stored state is never null.
        /// </summary>
        void UpdateCanOpenPlanState(NewBL.NewBL_CanOpenPlanState _state)
        {
            CanOpenPlanState_VM can_open_plan_state;
            switch (_state)
            {
                case NewBL.NewBL_CanOpenPlanState.NOT_AVAILABLE:
                    can_open_plan_state = CanOpenPlanState_VM.PLAN_NOT_AVAILABLE;
                    break;
                case NewBL.NewBL_CanOpenPlanState.TO_OPEN:
                    can_open_plan_state = CanOpenPlanState_VM.PLAN_TO_OPEN;
                    break;
                case NewBL.NewBL_CanOpenPlanState.WITHOUT_STRUCTURESET:
                    can_open_plan_state = CanOpenPlanState_VM.PLAN_MISSING_STRUCTURESET;
                    break;
                case NewBL.NewBL_CanOpenPlanState.WITHOUT_REFERENCED_IMAGESETS:
                    can_open_plan_state = CanOpenPlanState_VM.PLAN_MISSING_IMAGES;
                    break;
                default:
                    can_open_plan_state = CanOpenPlanState_VM.PLAN_NOT_AVAILABLE;
                    break;
            }
            CanOpenPlanState = can_open_plan_state;
        }


        /// <summary>
        /// Queries the initial state only when the manager is the concrete SelectionItemsManager;
        /// with any other ISelectionManager, Selected stays false until a change event arrives.
        /// </summary>
        void UpdateSelectionState()
        {
            if (SelectionManager is SelectionItemsManager)
            {
                // The key uses the same id, node type and patient id that
                // SelectionManager_SelectionStateChanged compares, so the initial lookup and later
                // events address the same item.
                var selection_item = new SelectionItem(DbID, NodeType, Patient.DbID);
                var curr_selection_state = SelectionManager.GetSelectionState(selection_item);
                SetSelectionState(curr_selection_state);
            }
        }

        void SubscribeNotification(ISelectionManager _selection_manager)
        {
            // Wraps the handler through EventTools and registers it with WPF's WeakEventManager,
            // so the manager's event does not by itself keep this view model alive.
            mEventHandler_SelectionStateChanged = EventTools.EventHandlerDispatched<SelectionStateChangedEventArgs>(SelectionManager_SelectionStateChanged);
            WeakEventManager<ISelectionManager, SelectionStateChangedEventArgs>.AddHandler(SelectionManager, "SelectionStateChanged", mEventHandler_SelectionStateChanged);
        }
        /// <summary>
        /// Holding the wrapped delegate in a field ties its lifetime to this view model, since the
        /// weak registration alone does not keep it reachable.
        /// </summary>
        EventHandler<SelectionStateChangedEventArgs> mEventHandler_SelectionStateChanged;


        /// <summary>
        /// Ignores events from any other sender and any item whose node type, id or root id differ,
        /// so only this plan's own entry changes Selected.
        /// </summary>
        void SelectionManager_SelectionStateChanged(object sender, SelectionStateChangedEventArgs e)
        {
            if(sender == SelectionManager)
            {
                var item = e.Item;
                if(item.Type == NodeType && item.ID == DbID)
                {
                    // The root check stops a plan with the same id under another patient from
                    // reacting.
                    if(item.RootID == PatientID)
                    {
                        SetSelectionState(e.State);
                    }
                }
            }
        }

        /// <summary>
        /// PARTIALLY_SELECTED clears Selected like UNSELECTED; any other value leaves it unchanged.
        /// </summary>
        void SetSelectionState(SelectionStates_VM _selection_state)
        {
            switch (_selection_state)
            {
                case SelectionStates_VM.UNSELECTED:
                    Selected = false;
                    break;
                case SelectionStates_VM.PARTIALLY_SELECTED:
                    // A plan cannot be in a partially selected state.
                    Selected = false;
                    break;
                case SelectionStates_VM.SELECTED:
                    Selected = true;
                    break;
                default:
                    break;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

}
