/*
 * Builds and maintains the gallery's view-model lists from a data model. The constructor
 * subscribes dispatched handlers to the model's plan, series and structure-set events. Each added
 * object goes through UpdatePatient, which finds or creates a Patient_VM through the patient map.
 * Plans also go through UpdatePlan, which wraps them in Plan_VMs and feeds their beams,
 * application setups or an artificial child into one flat object list. Every handler attached to a
 * child object is recorded in one of two dictionaries, so that the removal paths and Release can
 * detach that exact delegate. Separate properties track the current and opened patient, the opened
 * plan, setup-folder help and information messages.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using BL;
using DM;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Usuals;
using VM.NewViewModel;
using System.Collections;
using Range = Usuals.Range;
using System.Windows;
using static Usuals.EventTools;
using System.Collections.Specialized;
using DataVirtualization;
using NewBL;

namespace VM
{
    public class GalleryViewModel : INotifyPropertyChanged, IViewModel, ICurrentPatientProvider
    {
        #region IViewModels Members
        /// <summary>
        /// Starts with its own VisibilityManager. The constructor registers the six read-only lists
        /// with it through UpdateVisibilityManager, and Release clears it.
        /// </summary>
        public IVisibilityManager VisibilityManager { get; set; } = new VisibilityManager();
        #endregion //IViewModels Members

        /// <summary>
        /// Changes only when a different reference is assigned, so assigning the same patient again
        /// raises no notification and leaves IsCurrentPatientOpened untouched.
        /// </summary>
        public NewViewModel.PatientVM CurrentPatient
        {
            get => mCurrentPatient;
            set
            {
                if (value != mCurrentPatient)
                {
                    mCurrentPatient = value;
                    NotifyPropertyChanged();
                    UpdateIsCurrentPatientOpened();
                }
            }
        }

        /// <summary>
        /// Set only through SetOpenedPatient. Like CurrentPatient, every real change recomputes
        /// IsCurrentPatientOpened.
        /// </summary>
        public NewViewModel.PatientVM OpenedPatient
        {
            get => mOpenedPatient;
            private set
            {
                if(value != mOpenedPatient)
                {
                    mOpenedPatient = value;
                    NotifyPropertyChanged();
                    UpdateIsCurrentPatientOpened();
                }
            }
        }

        public NewViewModel.PlanVM OpenedPlan
        {
            get => mOpenedPlan;
            private set
            {
                if(value != mOpenedPlan)
                {
                    mOpenedPlan = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Three states, derived in UpdateIsCurrentPatientOpened: null when either patient is
        /// missing, false when their DbIDs differ, true when they match. The field starts at false,
        /// not null, until the first recomputation.
        /// </summary>
        public bool? IsCurrentPatientOpened
        {
            get => mIsCurrentPatientOpened;
            private set
            {
                if(value != mIsCurrentPatientOpened)
                {
                    mIsCurrentPatientOpened = value;
                    NotifyPropertyChanged();
                }
            }
        }
        
        /// <summary>
        /// The argument is cast with "as", so null or any object that is not a PatientVM sets
        /// OpenedPatient to null, which in turn makes IsCurrentPatientOpened null.
        /// </summary>
        public void SetOpenedPatient(object _opened_patient)
        {
            OpenedPatient = _opened_patient as NewViewModel.PatientVM;
        }
        /// <summary>
        /// Uses the same "as" cast as SetOpenedPatient, so a non-PlanVM argument clears the opened
        /// plan. Unlike the patient setter, this does not touch IsCurrentPatientOpened.
        /// </summary>
        public void SetOpenedPlan(object _opened_plan)
        {
            OpenedPlan = _opened_plan as PlanVM;
        }
        /// <summary>
        /// Does nothing when no current patient is set.
        /// </summary>
        public void ForceCurrentPatientRefresh()
        {
            CurrentPatient?.ResetProperties();
        }

        /// <summary>
        /// Adds a new entry on every call with no duplicate check. The entry is dropped silently
        /// when there is no information container.
        /// </summary>
        public void DisplayNoDatabase()
        {
            IInformation information = new InformationNoDatabase_VM();
            InformationContainer?.AddInformation(information);
        }
        public void DisplayDatabaseError(ErrorWarning_VM _warning)
        {
            // Scans the existing information entries for a database-error entry whose Warning
            // equals the given one (compared with ==). Reporting the same warning twice therefore
            // yields only one entry.
            bool info_already_diplayed = InformationContainer.Information.Where(record => record is InformationDatabaseError_VM)
                .Select(record => record as InformationDatabaseError_VM)
                .Where(record => record.Warning == _warning).Any();

            if(!info_already_diplayed)
            {
                IInformation information = new InformationDatabaseError_VM(_warning);
                InformationContainer?.AddInformation(information);
            }
        }

        #region Collections
        public VirtualizingCollection<NewViewModel.PatientVM> PatientsVirtualList
        {
            get => mPatientsVirtualList;
            set
            {
                if (value != mPatientsVirtualList)
                {
                    mPatientsVirtualList = value;
                    NotifyPropertyChanged();
                }
            }
        }
        /// <summary>
        /// Refreshes the virtual list first and then resets the current patient's properties. Each
        /// step is skipped when its target is null.
        /// </summary>
        public void UpdatePatientsVirtualList()
        {
            PatientsVirtualList?.UpdateCollection();
            ForceCurrentPatientRefresh();
        }
        /// <summary>
        /// Creates the read-only wrapper lazily on first access and reuses it afterwards. The
        /// wrapper is a live view, so every later change to mObjectList shows through it.
        /// </summary>
        public ReadOnlyObservableCollection<object> ObjectList
        {
            get
            {
                if(mROObjectList == null)
                {
                    mROObjectList = new ReadOnlyObservableCollection<object>(mObjectList);
                }

                return mROObjectList;
            }
        }
        /// <summary>
        /// Lazily wraps mPlanList once, in the same way as ObjectList.
        /// </summary>
        public ReadOnlyObservableCollection<Plan_VM> PlanList
        {
            get
            {
                if(mROPlanList == null)
                {
                    mROPlanList = new ReadOnlyObservableCollection<Plan_VM>(mPlanList);
                }

                return mROPlanList;
            }
        }
        /// <summary>
        /// Holds no local collection; it reads straight from the patient map, so UpdatePatient and
        /// Release see exactly the patients the map holds.
        /// </summary>
        public ReadOnlyObservableCollection<Patient_VM> PatientList
        {
            get
            {
                return PatientsMap.Patients;
            }
        }
        public ReadOnlyObservableCollection<NonPlanObjects_VM> NonPlanObjectList
        {
            get
            {
                return mReadOnlyNonPlanObjList;
            }
        }
        /// <summary>
        /// Replaced in the constructor by a SelectionItemsManager built from the node business
        /// layer.
        /// </summary>
        public ISelectionManager SelectionManager { get; set; }
        public ReadOnlyObservableCollection<Series_VM> SeriesObjectList
        {
            get 
            {
                return mReadOnlySeriesList;
            }
        }
        public ReadOnlyObservableCollection<StructureSet_VM> StructureSetObjectList
        {
            get 
            {
                return mReadOnlyStructureSetList;
            }
        }
        #endregion //Collections
        #region DataObjects
        /// <summary>
        /// Assigned once in the constructor. Its setter raises no change notification.
        /// </summary>
        public IDataModel DataObject
        {
            get => mDataObject;
            private set
            {
                if(value != mDataObject)
                {
                    mDataObject = value;
                }
            }
        }
        #endregion //DataObjects

        #region PrintResult
        public IInformationContainer InformationContainer
        {
            get => mInformationContainer;
            set
            {
                if(value != mInformationContainer)
                {
                    mInformationContainer = value;
                    NotifyPropertyChanged();
                }
            }
        }
        #endregion

        #region Setup folder tooltip
        /// <summary>
        /// Starts true and is updated only by the setup-model events. The constructor makes no
        /// initial call, so it keeps this value until the first event arrives.
        /// </summary>
        public bool HasNotFolderToWatch
        {
            get => mHasNotFolderToWatch;
            set
            {
                if(value != mHasNotFolderToWatch)
                {
                    mHasNotFolderToWatch = value;
                    NotifyPropertyChanged();
                }
            }
        }
        /// <summary>
        /// Written only by UpdateSetupFolderTooltip.
        /// </summary>
        public bool DisplaySetupFolderHelp
        {
            get => mDisplaySetupFolderHelp;
            set
            {
                if(value != mDisplaySetupFolderHelp)
                {
                    mDisplaySetupFolderHelp = value;
                    NotifyPropertyChanged();
                }
            }
        }
        #endregion

        #region ControlsEnabled
        /// <summary>
        /// Returns true in every case; no state is consulted.
        /// </summary>
        public bool AnyControlEnabled
        {
            get
            {
                return true;
            }
        }
        /// <summary>
        /// Returns true in every case; no state is consulted.
        /// </summary>
        public bool CanCommandExecute
        {
            get
            {
                return true;
            }
        }
        #endregion

        /// <summary>
        /// Step order matters here. DataObject must be set before its events are subscribed, and
        /// PatientsMap must exist before PatientList is read. The three read-only wrappers must be
        /// built before UpdateVisibilityManager registers them.
        /// </summary>
        public GalleryViewModel(ISetupBL _setup_bl, IDataModel _data_model, IBLClassFactory _class_factoryBL, 
            IPatientDBL _patientDBL, IDatedBL _datedBL, IPlanDBL _planDBL, ISeriesDBL _seriesDBL, INewBL_Node _node_bl)
        {
            DataObject = _data_model;
            PlanDBL = _planDBL;
            DatedBL = _datedBL;
            PatientsMap = new PatientVMMap(_patientDBL, _datedBL, _class_factoryBL, _data_model, _seriesDBL);

            mReadOnlyNonPlanObjList = new ReadOnlyObservableCollection<NonPlanObjects_VM>(mNonPlanObjList);
            mReadOnlySeriesList = new ReadOnlyObservableCollection<Series_VM>(mSeriesList);
            mReadOnlyStructureSetList = new ReadOnlyObservableCollection<StructureSet_VM>(mStructureSetList);

            // init Events
            #region Events
            mPlanAddedEventHandler = new EventHandler<AddedEventArgs<IPlan>>(DataModel_PlanAdded).EventHandlerDispatched();
            // Each delegate returned by EventHandlerDispatched is kept in a field so that Release
            // can remove that same instance from the data model's events.
            mPlanRemovedEventHandler = new EventHandler<RemovedEventArgs<IPlan>>(DataModel_PlanRemoved).EventHandlerDispatched();
            mSeriesAddedEventHandler = new EventHandler<AddedEventArgs<ISeries>>(DataModel_SeriesAdded).EventHandlerDispatched();
            mStructureSetAddedEventHandler = new EventHandler<AddedEventArgs<IStructureSet>>(DataModel_StructureSetAdded).EventHandlerDispatched();
            mStructureSetRemovedEventHandler = new EventHandler<RemovedEventArgs<IStructureSet>>(DataModel_StructureSetRemoved).EventHandlerDispatched();
            // subscribe
            DataObject.PlanAdded += mPlanAddedEventHandler;
            DataObject.PlanRemoved += mPlanRemovedEventHandler;
            DataObject.SeriesAdded += mSeriesAddedEventHandler;
            DataObject.StructureSetAdded += mStructureSetAddedEventHandler;
            DataObject.StructureSetRemoved += mStructureSetRemovedEventHandler;
            #endregion

            SetupBL = _setup_bl;
            // Setup events are subscribed only when both the setup business layer and its model
            // exist. Otherwise the folder-help flags keep their initial values.
            if (SetupBL?.SetupDM != null)
            {
                SetupBL.SetupDM.PropertyChanged += SetupDM_PropertyChanged;
                SetupBL.SetupDM.FoldersToWatchUpdated += SetupDM_FoldersToWatchUpdated;
            }

            // Built from the node business layer passed in.
            SelectionManager = new NewViewModel.SelectionItemsManager(_node_bl);

            // Runs last, after the patient map and all list wrappers exist.
            UpdateVisibilityManager();
        }

        /// <summary>
        /// Undoes what the constructor and the add paths set up. It clears visibility, deselects
        /// every patient and detaches the data-model and setup events. It then detaches each
        /// recorded per-object handler and the patient handlers, and finally empties the flat
        /// object list.
        /// </summary>
        public void Release()
        {
            VisibilityManager.ClearAllVisibleItems();
            SelectionManager.SelectAll(false, this.PatientList);

            // unsubscribe
            if (mPlanAddedEventHandler != null) DataObject.PlanAdded -= mPlanAddedEventHandler;
            if (mPlanRemovedEventHandler != null) DataObject.PlanRemoved -= mPlanRemovedEventHandler;
            if (mStructureSetAddedEventHandler != null) DataObject.StructureSetAdded -= mStructureSetAddedEventHandler;
            if (mStructureSetRemovedEventHandler != null) DataObject.StructureSetRemoved -= mStructureSetRemovedEventHandler;
            if (mSeriesAddedEventHandler != null) DataObject.SeriesAdded -= mSeriesAddedEventHandler;
            if (SetupBL?.SetupDM != null)
            {
                SetupBL.SetupDM.PropertyChanged -= SetupDM_PropertyChanged;
                SetupBL.SetupDM.FoldersToWatchUpdated -= SetupDM_FoldersToWatchUpdated;
            }
            mPlanAddedEventHandler = null;
            mStructureSetAddedEventHandler = null;

            // Keys in this dictionary come only from DataModel_PlanAdded (plans) and
            // CreatePatient_VM (NonPlanObjectsContainer), so these two type tests cover every
            // entry. The dictionary is cleared after the loop, since removing entries while
            // enumerating it would throw.
            foreach (var element in mPropertyChangedEventHandlers)
            {
                if (element.Key is IPlan)
                {
                    ((IPlan)element.Key).PropertyChanged -= element.Value;
                    continue;
                }
                if (element.Key is NonPlanObjectsContainer)
                {
                    ((NonPlanObjectsContainer)element.Key).PropertyChanged -= element.Value;
                    continue;
                }
            }
            mPropertyChangedEventHandlers.Clear();

            // Keys here are each plan's beams collection and application-setup collection,
            // recorded in UpdatePlan.
            foreach (var element in mCollectionChangedEventHandlers)
            {
                (element.Key as INotifyCollectionChanged).CollectionChanged -= element.Value;
            }
            mCollectionChangedEventHandlers.Clear();
            // Patient handlers were attached as method groups and never recorded. Removing them
            // with the same method on the same instance yields an equal delegate, so -= still
            // detaches them.
            foreach (var patient_vm in PatientList)
            {
                patient_vm.PropertyChanged -= Patient_VM_PropertyChanged;
                ((INotifyCollectionChanged)patient_vm.NonPlanObjects.Objects.Objects).CollectionChanged -= ObjectsCollection_Changed;
            }
            mObjectList.Clear();
        }

        #region PRIVATES
        /// <summary>
        /// The flat list mixes beams, application setups, plans' artificial children and non-empty
        /// NonPlanObjectsContainer entries. The beam, setup, patient and plan handlers below keep
        /// it in step.
        /// </summary>
        private ObservableCollection<object> mObjectList = new ObservableCollection<object>();
        private ReadOnlyObservableCollection<object> mROObjectList = null;

        private ObservableCollection<Plan_VM> mPlanList = new ObservableCollection<Plan_VM>();
        private ReadOnlyObservableCollection<Plan_VM> mROPlanList = null;

        private ReadOnlyObservableCollection<NonPlanObjects_VM> mReadOnlyNonPlanObjList;
        private ObservableCollection<NonPlanObjects_VM> mNonPlanObjList = new ObservableCollection<NonPlanObjects_VM>();

        private ReadOnlyObservableCollection<Series_VM> mReadOnlySeriesList;
        private ObservableCollection<Series_VM> mSeriesList = new ObservableCollection<Series_VM>();

        private ReadOnlyObservableCollection<StructureSet_VM> mReadOnlyStructureSetList;
        private ObservableCollection<StructureSet_VM> mStructureSetList = new ObservableCollection<StructureSet_VM>();

        private NewViewModel.PatientVM mCurrentPatient;
        private NewViewModel.PatientVM mOpenedPatient;
        private NewViewModel.PlanVM mOpenedPlan;

        /// <summary>
        /// Starts at false rather than null.
        /// </summary>
        private bool? mIsCurrentPatientOpened = false;

        private VirtualizingCollection<NewViewModel.PatientVM> mPatientsVirtualList;

        private IDataModel mDataObject;

        private IInformationContainer mInformationContainer = new InformationContainer();

        private EventHandler<AddedEventArgs<IPlan>> mPlanAddedEventHandler;
        private EventHandler<RemovedEventArgs<IPlan>> mPlanRemovedEventHandler;
        private EventHandler<AddedEventArgs<ISeries>> mSeriesAddedEventHandler;
        private EventHandler<AddedEventArgs<IStructureSet>> mStructureSetAddedEventHandler;
        private EventHandler<RemovedEventArgs<IStructureSet>> mStructureSetRemovedEventHandler;

        /// <summary>
        /// Holds one handler per plan collection. Dictionary.Add throws if the same collection is
        /// added as a key twice, so each collection may be registered only once.
        /// </summary>
        private Dictionary<INotifyCollectionChanged, NotifyCollectionChangedEventHandler> mCollectionChangedEventHandlers = new Dictionary<INotifyCollectionChanged, NotifyCollectionChangedEventHandler>();
        /// <summary>
        /// Keys are IPlan instances and NonPlanObjectsContainer instances; Release relies on these
        /// being the only two kinds.
        /// </summary>
        private Dictionary<object, PropertyChangedEventHandler> mPropertyChangedEventHandlers = new Dictionary<object, PropertyChangedEventHandler>();

        private bool mHasNotFolderToWatch = true;
        private bool mDisplaySetupFolderHelp;

        #region Notify property changed
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setters call this with no
        /// argument.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion //Notify property changed

        /// <summary>
        /// May be null. The constructor, Release and UpdateSetupFolderTooltip all check it before
        /// use.
        /// </summary>
        private BL.ISetupBL SetupBL { get; set; }

        #region Data Model event handlers
        /// <summary>
        /// A null plan is ignored. Otherwise the plan's PropertyChanged handler is attached and
        /// recorded before UpdatePlan runs, so a later change of patient or a removal can find it.
        /// </summary>
        private void DataModel_PlanAdded(object sender, AddedEventArgs<IPlan> e)
        {
            IPlan added_plan = e.ObjectAdded;
            if (added_plan == null)
            {
                return;
            }

            // Subscribe to PropertyChanged event
            PropertyChangedEventHandler handler = new EventHandler<PropertyChangedEventArgs>(Plan_PropertyChanged).PropertyChangedEventHandlerDispatched();
            added_plan.PropertyChanged += handler;
            mPropertyChangedEventHandlers.Add(added_plan, handler);

            UpdatePlan(e.ObjectAdded);
        }
        /// <summary>
        /// Removes every Plan_VM that wraps the removed plan. For each one it releases its
        /// references, detaches and unrecords the beam and setup handlers, drops the plan from its
        /// patient, and takes its artificial child and setups out of the flat list.
        /// </summary>
        private void DataModel_PlanRemoved(object sender, RemovedEventArgs<IPlan> e)
        {
            var removed_plan = e.ObjectRemoved;
            // Materialised with ToList, because the loop below removes items from mPlanList and
            // could not do so while enumerating it directly.
            List<Plan_VM> plan_vms = mPlanList.Where(record => record.DataObject == removed_plan).ToList();

            PropertyChangedEventHandler handler;
            // The plan's handler is detached only if one was recorded, so a plan that never went
            // through DataModel_PlanAdded is handled without error.
            if (mPropertyChangedEventHandlers.TryGetValue(removed_plan, out handler))
            {
                removed_plan.PropertyChanged -= handler;
                mPropertyChangedEventHandlers.Remove(removed_plan);
            }

            foreach (var plan_vm in plan_vms)
            {
                plan_vm.ReleaseReferences();

                NotifyCollectionChangedEventHandler handler_Beams;
                if (mCollectionChangedEventHandlers.TryGetValue(plan_vm.Beams.Beams, out handler_Beams))
                {
                    plan_vm.Beams.Beams.CollectionChanged -= handler_Beams;
                    mCollectionChangedEventHandlers.Remove(plan_vm.Beams.Beams);
                }

                NotifyCollectionChangedEventHandler handler_AppSetups;
                if (mCollectionChangedEventHandlers.TryGetValue(plan_vm.ApplicationSetups, out handler_AppSetups))
                {
                    plan_vm.ApplicationSetups.CollectionChanged -= handler_AppSetups;
                    mCollectionChangedEventHandlers.Remove(plan_vm.ApplicationSetups);
                }

                plan_vm.Patient.RemovePlan(removed_plan);
                // The artificial child stands in for a plan that has no beams and no application
                // setups. It and the setups have to leave mObjectList along with the plan, or they
                // would remain as orphan entries.
                mObjectList.Remove(plan_vm.GetArtificialChild());
                foreach (var app_setup in plan_vm.ApplicationSetups) mObjectList.Remove(app_setup);
                mPlanList.Remove(plan_vm);
            }
        }
        /// <summary>
        /// Goes through UpdatePatient, which can create a Patient_VM if none exists yet. A
        /// structure set without a patient yields null, and nothing is removed.
        /// </summary>
        private void DataModel_StructureSetRemoved(object sender, RemovedEventArgs<IStructureSet> e)
        {
            IStructureSet removed_structure_set = e.ObjectRemoved;

            IPatient patient_dm = removed_structure_set.Patient;
            var patient_vm = UpdatePatient(patient_dm);
            patient_vm?.RemoveStructureSet(removed_structure_set);

        }
        #endregion //Data Model event handlers

        #region ObjectList
        /// <summary>
        /// Mirrors changes in a plan's beams collection into the flat list, and switches the plan's
        /// artificial child off or on.
        /// </summary>
        private void UpdateBeams(object sender, NotifyCollectionChangedEventArgs e)
        {
            Beam_VM first_added_beam = null;

            // On Add, each Beam_VM is appended and any other item type is skipped. Only the first
            // added beam's parent plan is checked. Example: a plan showing its artificial child
            // gets two beams; both are appended, then the child is removed once and
            // DoNotUseArtificialChild is called.
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                if (e.NewItems != null)
                {
                    bool new_beam = false;
                    foreach (object _new_obj in e.NewItems)
                    {
                        var newBeam = _new_obj as Beam_VM;
                        if (newBeam != null)
                        {
                            mObjectList.Add(newBeam);
                            if (!new_beam)
                            {
                                new_beam = true;
                                first_added_beam = newBeam;
                            }
                        }
                    }

                    if (new_beam)
                    {
                        if (first_added_beam.PatientObjects is Plan_VM parentPlan)
                        {
                            if (parentPlan.GetArtificialChild() != null)
                            {
                                mObjectList.Remove(parentPlan.GetArtificialChild());
                                parentPlan.DoNotUseArtificialChild();
                            }
                        }
                    }
                }
            }
            // On Remove, each beam leaves the flat list. If its plan has references to objects and
            // no beams or setups remain, the result of UseArtificialChild is appended. Example:
            // removing the only beam of a plan with zero setups brings both counts to 0, so the
            // child is added.
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (object _old_obj in e.OldItems)
                {
                    Beam_VM oldBeam = _old_obj as Beam_VM;
                    mObjectList.Remove(oldBeam);
                    if (oldBeam.PatientObjects is Plan_VM parentPlan)
                    {
                        if (parentPlan.DataObject.HasReferencesToObjects
                            && parentPlan.Beams.Beams.Count == 0
                            && parentPlan.ApplicationSetups.Count == 0)
                        {
                            mObjectList.Add(parentPlan.UseArtificialChild());
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Only makes sure a Patient_VM exists for the series' patient. mSeriesList is filled from
        /// that patient's object collection through AddObjectsToVMLists and
        /// ObjectsCollection_Changed.
        /// </summary>
        private void DataModel_SeriesAdded(object _sender, AddedEventArgs<ISeries> e)
        {
            UpdatePatient(e.ObjectAdded.Patient);
        }
        /// <summary>
        /// Returns null when the plan has no patient. Otherwise it reuses or creates the Plan_VM,
        /// and adds it to the patient and to mPlanList. It subscribes to its beams and setups,
        /// copies the current beams and setups into the flat list, and then decides on the
        /// artificial child.
        /// </summary>
        private Plan_VM UpdatePlan(IPlan _plan_dm)
        {
            IPatient patient_dm = _plan_dm.Patient;

            Patient_VM patient_vm = UpdatePatient(patient_dm);
            if (patient_vm != null)
            {
                // get already present model if exists
                Plan_VM plan_vm = GetPlanVM(_plan_dm);

                patient_vm.AddPlan(plan_vm);

                NotifyCollectionChangedEventHandler collection_handler = new EventHandler<NotifyCollectionChangedEventArgs>(UpdateBeams).NotifyCollectionChangedEventHandlerDispatched();
                plan_vm.Beams.Beams.CollectionChanged += collection_handler;
                // The handler is attached before the existing beams are copied, so beams added
                // after this point arrive through UpdateBeams.
                mCollectionChangedEventHandlers.Add(plan_vm.Beams.Beams, collection_handler);

                mPlanList.Add(plan_vm);
                foreach (var beam in plan_vm.Beams.Beams)
                {
                    mObjectList.Add(beam);
                }

                collection_handler = new EventHandler<NotifyCollectionChangedEventArgs>(ApplicationSetupCollectionChanged).NotifyCollectionChangedEventHandlerDispatched();
                plan_vm.ApplicationSetups.CollectionChanged += collection_handler;
                mCollectionChangedEventHandlers.Add(plan_vm.ApplicationSetups, collection_handler);

                foreach (var app_setup in plan_vm?.ApplicationSetups)
                {
                    mObjectList.Add(app_setup);
                }

                // The artificial child is added only when the plan has neither beams nor setups.
                // Otherwise it is switched off. Example: 0 beams and 2 setups puts the setups in
                // the flat list and calls DoNotUseArtificialChild.
                if (plan_vm.Beams.Beams.Count == 0 && plan_vm.ApplicationSetups.Count == 0)
                {
                    if (plan_vm.GetArtificialChild() != null)
                    {
                        mObjectList.Add(plan_vm.GetArtificialChild());
                    }
                }
                else
                {
                    plan_vm.DoNotUseArtificialChild();
                }

                return plan_vm;
            }
            else return null;
        }

        /// <summary>
        /// Mirrors changes in a plan's application-setup collection into the flat list. Only Add
        /// and Remove are handled; other actions change nothing.
        /// </summary>
        private void ApplicationSetupCollectionChanged(object _sender, NotifyCollectionChangedEventArgs _e)
        {
            switch (_e.Action)
            {
                // Each ApplicationSetup_VM is appended. The artificial-child check sits inside the
                // loop, so it runs on every item once a setup has been seen, but it acts only
                // while GetArtificialChild returns non-null.
                case NotifyCollectionChangedAction.Add:
                    ApplicationSetup_VM first_added_setup = null;

                    bool new_setup = false;
                    foreach (object _new_obj in _e.NewItems)
                    {
                        var newSetup = _new_obj as ApplicationSetup_VM;
                        if (newSetup != null)
                        {
                            mObjectList.Add(newSetup);
                            if (!new_setup)
                            {
                                new_setup = true;
                                first_added_setup = newSetup;
                            }
                        }

                        if (new_setup)
                        {
                            if (first_added_setup.PatientObjects is Plan_VM parentPlan)
                            {
                                if (parentPlan.GetArtificialChild() != null)
                                {
                                    mObjectList.Remove(parentPlan.GetArtificialChild());
                                    parentPlan.DoNotUseArtificialChild();
                                }
                            }
                        }
                    }
                    break;

                // The while loop removes every occurrence of a setup, because Remove returns false
                // once none is left. last_removed_setup holds the first setup actually removed.
                // When its plan then has no artificial child, no setups and no beams, the result
                // of UseArtificialChild is appended.
                case NotifyCollectionChangedAction.Remove:
                    ApplicationSetup_VM last_removed_setup = null;

                    bool removed_setup = false;
                    foreach (object _old_obj in _e.OldItems)
                    {
                        ApplicationSetup_VM oldApplicationSetup = _old_obj as ApplicationSetup_VM;
                        if (oldApplicationSetup != null)
                        {
                            while (mObjectList.Remove(oldApplicationSetup))
                            {
                                if (!removed_setup)
                                {
                                    last_removed_setup = oldApplicationSetup;
                                    removed_setup = true;
                                }
                            }

                            if (removed_setup)
                            {
                                if (last_removed_setup.PatientObjects is Plan_VM parentPlan)
                                {
                                    if (parentPlan.GetArtificialChild() == null
                                        && parentPlan.ApplicationSetups.Count == 0
                                        && parentPlan.Beams.Beams.Count == 0)
                                    {
                                        mObjectList.Add(parentPlan.UseArtificialChild());
                                    }
                                }
                            }
                        }
                    }
                    break;
            }
        }
        #endregion //ObjectList

        #region Patient
        /// <summary>
        /// A null patient returns null, which every caller treats as "nothing to do". Otherwise
        /// PatientList is searched linearly by DataObject reference, and a new Patient_VM is
        /// created only on a miss, so patients appear lazily as their objects arrive.
        /// </summary>
        private Patient_VM UpdatePatient(IPatient _patient_dm)
        {
            if (_patient_dm == null)
            {
                return null;
            }

            foreach (var patient_vm in PatientList)
            {
                if (patient_vm.DataObject == _patient_dm)
                {
                    return patient_vm;
                }
            }
            return CreatePatient_VM(_patient_dm);
        }
        /// <summary>
        /// Takes the Patient_VM from the patient map and attaches all its handlers. The HasData
        /// change triggers removal, the container's IsEmpty change toggles its place in the flat
        /// list, and the object collection feeds the series and structure-set lists.
        /// </summary>
        private Patient_VM CreatePatient_VM(IPatient _patient_dm)
        {
            Patient_VM patient_vm = PatientsMap.GetPatient(_patient_dm);
            patient_vm.PropertyChanged += Patient_VM_PropertyChanged;

            mNonPlanObjList.Add(patient_vm.NonPlanObjects);

            PropertyChangedEventHandler handler = new EventHandler<PropertyChangedEventArgs>(Objects_PropertyChanged).PropertyChangedEventHandlerDispatched();
            patient_vm.NonPlanObjects.Objects.PropertyChanged += handler;
            // Recorded so that RemovePatient and Release can detach this dispatched delegate
            // later.
            mPropertyChangedEventHandlers.Add(patient_vm.NonPlanObjects.Objects, handler);

            // A container enters the flat list only when it is non-empty. The Contains guard keeps
            // it from appearing twice.
            if (!patient_vm.NonPlanObjects.Objects.IsEmpty)
            {
                if (!mObjectList.Contains(patient_vm.NonPlanObjects.Objects)) mObjectList.Add(patient_vm.NonPlanObjects.Objects);
            }

            var objects_list = patient_vm.NonPlanObjects.Objects.Objects;
            // The existing series and structure sets are copied before the collection handler is
            // attached. Later additions then arrive through ObjectsCollection_Changed.
            AddObjectsToVMLists(patient_vm.NonPlanObjects.Objects.Objects);
            ((INotifyCollectionChanged)objects_list).CollectionChanged += ObjectsCollection_Changed;
            return patient_vm;
        }
        /// <summary>
        /// Only Add and Remove are forwarded. Replace, Move and Reset change nothing in the series
        /// and structure-set lists.
        /// </summary>
        private void ObjectsCollection_Changed(object _sender, NotifyCollectionChangedEventArgs _e)
        {
            switch (_e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    AddObjectsToVMLists(_e.NewItems);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    RemoveObjectsFromVMLists(_e.OldItems);
                    break;
            }
        }
        /// <summary>
        /// Sorts items by type into the series or structure-set list and ignores all other types.
        /// No duplicate check is made.
        /// </summary>
        private void AddObjectsToVMLists(IList _objects)
        {
            foreach (object obj in _objects)
            {
                if (obj is Series_VM)
                {
                    mSeriesList.Add(obj as Series_VM);
                    continue;
                }
                if (obj is StructureSet_VM)
                {
                    mStructureSetList.Add(obj as StructureSet_VM);
                    continue;
                }
            }
        }
        /// <summary>
        /// Each Remove call drops only the first matching occurrence from its list.
        /// </summary>
        private void RemoveObjectsFromVMLists(IList _objects)
        {
            foreach (object obj in _objects)
            {
                if (obj is Series_VM)
                {
                    mSeriesList.Remove(obj as Series_VM);
                    continue;
                }
                if (obj is StructureSet_VM)
                {
                    mStructureSetList.Remove(obj as StructureSet_VM);
                    continue;
                }
            }
        }
        /// <summary>
        /// Ignores senders that are not containers, and every property except IsEmpty. Example: a
        /// container going from empty to non-empty is appended to the flat list; when it becomes
        /// empty again it is removed.
        /// </summary>
        private void Objects_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
        {
            if (!(_sender is NonPlanObjectsContainer)) return;
            NonPlanObjectsContainer updated_list = _sender as NonPlanObjectsContainer;
            switch (_e.PropertyName)
            {
                case "IsEmpty":
                    if (!updated_list.IsEmpty) mObjectList.Add(updated_list);
                    else mObjectList.Remove(updated_list);
                    break;
            }
        }

        private void DataModel_StructureSetAdded(object _sender, AddedEventArgs<IStructureSet> e)
        {
            UpdateStructureSet(e.ObjectAdded);
        }
        /// <summary>
        /// A structure set without a patient is ignored, because UpdatePatient then returns null.
        /// </summary>
        private void UpdateStructureSet(IStructureSet _structure_set)
        {
            IPatient patient_dm = _structure_set.Patient;

            Patient_VM patient_vm = UpdatePatient(patient_dm);
            patient_vm?.AddStructureSet(_structure_set);
        }
        #endregion //Patient

        #region MAPS
        /// <summary>
        /// Owns the patient collection behind PatientList and supplies Patient_VMs for both plans
        /// and patients.
        /// </summary>
        private PatientVMMap PatientsMap { get; set; }
        #endregion //MAPS

        #region EventHandlers
        /// <summary>
        /// Only a change of the plan's "Patient" property is handled. The old patient is looked up
        /// by passing the plan itself to the map and the plan is removed from it; the new patient
        /// is looked up from model.Patient, assigned to the Plan_VM, and the plan is added to it.
        /// </summary>
        private void Plan_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
        {
            if (!(_sender is IPlan))
            {
                return;
            }
            IPlan model = _sender as IPlan;
            switch (_e.PropertyName)
            {
                case "Patient":
                    Patient_VM old_patient_vm = this.PatientsMap.GetPatient(model);
                    old_patient_vm.RemovePlan(model);

                    Plan_VM viewModel = this.GetPlanVM(model);

                    // The placeholder is removed and then added back around the patient change,
                    // when the plan uses an artificial child.
                    mObjectList.Remove(viewModel.GetArtificialChild());

                    Patient_VM new_patient_vm = this.PatientsMap.GetPatient(model.Patient);
                    viewModel.Patient = new_patient_vm;
                    if (viewModel.GetArtificialChild() != null) mObjectList.Add(viewModel.GetArtificialChild());

                    new_patient_vm.AddPlan(viewModel);
                    break;

                default:
                    break;
            }
        }
        #endregion

        #region VMs
        /// <summary>
        /// Searches PlanList by DataObject reference and builds a new Plan_VM on a miss. A new
        /// instance is not added to mPlanList here; UpdatePlan does that.
        /// </summary>
        private Plan_VM GetPlanVM(IPlan _plan_dm)
        {
            // find already existing plan_vm
            Plan_VM ret_plan_vm;
            ret_plan_vm = PlanList.Where(plan_item => plan_item.DataObject == _plan_dm).FirstOrDefault();

            // create if not present
            if (ret_plan_vm == null)
                ret_plan_vm = new Plan_VM(_plan_dm, DatedBL, PlanDBL, PatientsMap);

            return ret_plan_vm;
        }
        private IPlanDBL PlanDBL { get; }
        private IDatedBL DatedBL { get; }
        #endregion //VMs

        #region SetupHelp

        /// <summary>
        /// Ignores senders that are not an ISetupDM.
        /// </summary>
        private void SetupDM_FoldersToWatchUpdated(object _sender, EventArgs e)
        {
            ISetupDM setup_dm = _sender as ISetupDM;
            if (setup_dm == null)
            {
                return;
            }
            UpdateHasFolderToWatch(setup_dm);
        }

        /// <summary>
        /// Only the "FoldersToWatch" property triggers an update.
        /// </summary>
        private void SetupDM_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
        {
            ISetupDM setup_dm = _sender as ISetupDM;
            if (setup_dm == null)
            {
                return;
            }
            switch (_e.PropertyName)
            {
                case "FoldersToWatch":
                    UpdateHasFolderToWatch(setup_dm);
                    break;
            }
        }

        /// <summary>
        /// When FoldersToWatch is null, HasNotFolderToWatch keeps its previous value, but the
        /// tooltip flag is still recomputed. Example: a list with 0 entries sets it to true.
        /// </summary>
        private void UpdateHasFolderToWatch(ISetupDM _setup_dm)
        {
            // there is a problem if no folder defined because of no database
            if (_setup_dm?.FoldersToWatch != null)
                HasNotFolderToWatch = _setup_dm.FoldersToWatch.Count == 0;
            UpdateSetupFolderTooltip();
        }

        /// <summary>
        /// Help is shown only when no folder is watched and no predefined folder exists. Example:
        /// HasNotFolderToWatch true and IsPredefinedFolderToWatch false gives true. Without a setup
        /// business layer the flag keeps its current value.
        /// </summary>
        private void UpdateSetupFolderTooltip()
        {
            if (SetupBL == null)
                return;
            DisplaySetupFolderHelp = HasNotFolderToWatch && !SetupBL.IsPredefinedFolderToWatch();
        }
        #endregion //SetupHelp
        #region LocalPatientInteraction
        /// <summary>
        /// A patient is removed as soon as HasData turns false. Other properties are ignored.
        /// </summary>
        private void Patient_VM_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
        {
            Patient_VM senderPatient = _sender as Patient_VM;
            if (senderPatient == null)
                return;
            switch (_e.PropertyName)
            {
                case "HasData":
                    if (!senderPatient.HasData)
                        RemovePatient(senderPatient);
                    break;
            }
        }
        /// <summary>
        /// Removes the patient from the map and detaches its property and collection handlers. It
        /// takes the container and the non-plan view model out of their lists, and unrecords the
        /// container's dispatched handler if one was recorded.
        /// </summary>
        private void RemovePatient(Patient_VM _removed_patient_vm)
        {
            PatientsMap.RemovePatient(_removed_patient_vm);
            _removed_patient_vm.PropertyChanged -= Patient_VM_PropertyChanged;

            NonPlanObjectsContainer objects = _removed_patient_vm.NonPlanObjects.Objects;
            ((INotifyCollectionChanged)objects.Objects).CollectionChanged -= ObjectsCollection_Changed;
            if (mObjectList.Contains(objects)) mObjectList.Remove(objects);

            mNonPlanObjList.Remove(_removed_patient_vm.NonPlanObjects);

            PropertyChangedEventHandler handler;
            if (mPropertyChangedEventHandlers.TryGetValue(objects, out handler))
            {
                objects.PropertyChanged -= handler;
                mPropertyChangedEventHandlers.Remove(objects);
            }
        }
        #endregion //LocalPatientInteraction
        #region VisibilityManager
        /// <summary>
        /// Registering PlanList and ObjectList here creates their lazy read-only wrappers.
        /// </summary>
        private void UpdateVisibilityManager()
        {
            this.VisibilityManager.AddVisibleList(PatientList);
            this.VisibilityManager.AddVisibleList(PlanList);
            this.VisibilityManager.AddVisibleList(NonPlanObjectList);
            this.VisibilityManager.AddVisibleList(SeriesObjectList);
            this.VisibilityManager.AddVisibleList(StructureSetObjectList);
            this.VisibilityManager.AddVisibleList(ObjectList);
        }
        #endregion

        #region Update CurrentPatient IsOpened
        /// <summary>
        /// Compares patients by DbID, not by reference. Example: two distinct PatientVM instances
        /// that both have DbID 5 give true.
        /// </summary>
        private void UpdateIsCurrentPatientOpened()
        {
            if(CurrentPatient == null || OpenedPatient == null)
            {
                IsCurrentPatientOpened = null;
                return;
            }

            if(CurrentPatient.DbID != OpenedPatient.DbID)
            {
                IsCurrentPatientOpened = false;
                return;
            }

            IsCurrentPatientOpened = true;
        }
        #endregion
        #endregion //PRIVATES
    }
}
