/*
 * Presents one patient to the view layer. It mirrors the patient's name and ID, collects plans,
 * standalone structure sets and non-plan objects, and derives the plan count, newest plan date,
 * display date, whether any data remains and whether a plan can be opened. AddPlan and RemovePlan
 * update the maps and then rerun the same Update* recomputations that handlers on the patient, the
 * plans and the non-plan objects trigger. Dispatched handler wrappers are stored per observed
 * object so they can be detached later. Once no data remains, the patient's subscriptions are
 * dropped and the non-plan business object is released.
 */
using System.Collections.Generic;

using System.Linq;

using System.Collections.ObjectModel;

using System.ComponentModel;

using System;

using Usuals;

using System.Runtime.CompilerServices;

using DM;

using BL;

using static Usuals.EventTools;

namespace VM
{
    /// <summary>
    /// Acts as a root ISelectable: it reports no parent, and its children are the plan view models
    /// plus the non-plan objects while those hold anything.
    /// </summary>
    public class Patient_VM : INotifyPropertyChanged, ISelectable
    {
        /// <summary>
        /// Order matters here: NonPlanObjects must exist before Update runs, because
        /// UpdateDisplayDateTime and UpdateHasData read it. NonPlanObjects always goes into
        /// Objects, but it enters the selection children only when it is not empty; the Objects
        /// IsEmpty handler keeps that in step afterwards.
        /// </summary>
        public Patient_VM(IPatient _patient, IPatientDBL _patientDBL, IDatedBL _datedBL, IBLClassFactory _class_factoryBL, IDataModel _data_model, BL.ISeriesDBL _seriesDBL)
        {
            DatedBL = _datedBL;
            PatientDBL = _patientDBL;
            DataObject = _patient;
            PropertyChangedEventHandler property_changed_handler =
                PropertyChangedEventHandlerDispatched(Patient_PropertyChanged);
            ((INotifyPropertyChanged)DataObject).PropertyChanged += property_changed_handler;
            mPropertyChangedEventHandlers.Add((object)DataObject, property_changed_handler);

            NonPlanObjectsBL = _class_factoryBL.CreateNonPlanObjectsBL(_patient, _data_model);
            NonPlanObjects = new NonPlanObjects_VM(this, DatedBL, NonPlanObjectsBL, _seriesDBL);
            NonPlanObjects.PropertyChanged += NonPlanObjects_PropertyChanged;
            Objects.Add(NonPlanObjects);
            NonPlanObjects.Objects.PropertyChanged += NonPlanObjects_Objects_PropertyChanged;
            if (!NonPlanObjects.IsEmpty)
            {
                mChildrenList.Add(NonPlanObjects);
            }

            Update(DataObject);
        }

        /// <summary>
        /// Live map from plan data object to its view model. AddPlan and RemovePlan are the only
        /// members of this class that change it, and every derived plan value below iterates it.
        /// </summary>
        public Dictionary<IPlan, Plan_VM> Plans
        {
            get
            {
                return mPlanMap;
            }
        }

        public IPatient DataObject
        {
            get
            {
                return mDataObject;
            }
            private set
            {
                if (value != mDataObject)
                {
                    mDataObject = value;

                    NotifyPropertyChanged();
                }
            }
        }

        public CanOpenPatientPlanState_VM CanOpenPlanState
        {
            get
            {
                return mCanOpenPlanState;
            }
            set
            {
                if (value != mCanOpenPlanState)
                {
                    mCanOpenPlanState = value;

                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Setting a new Name splits it once through PatientDBL and pushes the pieces into the
        /// read-only name properties, each raising its own notification, before Name itself is
        /// announced. A value equal to the current one skips the split entirely.
        /// </summary>
        public string Name
        {
            get
            {
                return mName;
            }
            set
            {
                if (value != mName)
                {
                    mName = value;

                    PersonName name;
                    string full_natural_patient_name;
                    string full_DICOM_patient_name;

                    PatientDBL.GetPatientNameParts(mName, out name);
                    full_natural_patient_name = PatientDBL.ComposeFullNaturalPatientName(name);
                    full_DICOM_patient_name = PatientDBL.ComposeFullDICOMPatientName(name);
                    FullNaturalPatientName = full_natural_patient_name;
                    FullDICOMPatientName = full_DICOM_patient_name;
                    FamilyName = name.FamilyName;
                    GivenName = name.GivenName;
                    MiddleName = name.MiddleName;
                    NamePrefix = name.NamePrefix;
                    NameSuffix = name.NameSuffix;

                    NotifyPropertyChanged();
                }
            }
        }

        public string FamilyName
        {
            get
            {
                return mFamilyName;
            }
            private set
            {
                if (value != mFamilyName)
                {
                    mFamilyName = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public string GivenName
        {
            get
            {
                return mGivenName;
            }
            private set
            {
                if (value != mGivenName)
                {
                    mGivenName = value;

                    NotifyPropertyChanged();
                }
            }
        }

        public string MiddleName
        {
            get
            {
                return mMiddleName;
            }
            private set
            {
                if (value != mMiddleName)
                {
                    mMiddleName = value;

                    NotifyPropertyChanged();
                }
            }
        }

        public string NameSuffix
        {
            get
            {
                return mNameSuffix;
            }
            private set
            {
                if (value != mNameSuffix)
                {
                    mNameSuffix = value;

                    NotifyPropertyChanged();
                }
            }
        }

        public string NamePrefix
        {
            get
            {
                return mNamePrefix;
            }
            private set
            {
                if (value != mNamePrefix)
                {
                    mNamePrefix = value;

                    NotifyPropertyChanged();
                }
            }
        }

        public string FullNaturalPatientName
        {
            get
            {
                return mFullNaturalPatientName;
            }
            private set
            {
                if (value != mFullNaturalPatientName)
                {
                    mFullNaturalPatientName = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public string FullDICOMPatientName
        {
            get
            {
                return mFullDICOMPatientName;
            }
            private set
            {
                if (value != mFullDICOMPatientName)
                {
                    mFullDICOMPatientName = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public string ID
        {
            get
            {
                return mID;
            }
            set
            {
                if (value != mID)
                {
                    mID = value;

                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Holds everything shown under the patient: the non-plan objects view model, added once in
        /// the constructor and never removed here, followed by plan view models in the order
        /// AddPlan received them.
        /// </summary>
        public ObservableCollection<object> Objects
        {
            get
            {
                return mObjects;
            }
        }

        public NonPlanObjects_VM NonPlanObjects { get; set; }

        /// <summary>
        /// Tri-state selection, as mapped by SetSelectionState: true is selected, false is
        /// unselected and null is partially selected. It starts as false.
        /// </summary>
        public bool? Selected
        {
            get
            {
                return mSelected;
            }
            set
            {
                bool? _old_value = mSelected;
                bool? _value = value;

                if (_value != _old_value)
                {
                    mSelected = value;

                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// AddPlan increments it and RemovePlan decrements it, so it tracks the plan map's count
        /// unless a caller sets it directly.
        /// </summary>
        public int PlansCount
        {
            get
            {
                return mPlansCount;
            }
            set
            {
                if (value != mPlansCount)
                {
                    mPlansCount = value;

                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Starts as default(DateTime), so the first plan that carries a date replaces it.
        /// </summary>
        public DateTime NewestPlanDate
        {
            get
            {
                return mNewestPlanDate;
            }
            private set
            {
                if (value != mNewestPlanDate)
                {
                    mNewestPlanDate = value;

                    NotifyPropertyChanged();
                }
            }
        }

        public DateTime? DisplayDateTime
        {
            get
            {
                return mDisplayDateTime;
            }
            set
            {
                DateTime? _old_value = mDisplayDateTime;
                DateTime? _value = value;

                if (_value != _old_value)
                {
                    mDisplayDateTime = value;

                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// RemovePlan and the non-plan IsEmpty handler both check this right after recomputing it.
        /// </summary>
        public bool HasData
        {
            get
            {
                return mHasData;
            }
            set
            {
                if (mHasData != value)
                {
                    mHasData = value;

                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// A null view model, or a plan data object already in the map, is ignored, so adding the
        /// same plan twice neither double-counts PlansCount nor subscribes twice. The newest plan
        /// date is recomputed only for plans whose completeness state is COMPLETE. The display
        /// date, data flag and open-plan state are recomputed for every new plan.
        /// </summary>
        public void AddPlan(Plan_VM _plan_vm)
        {
            if (_plan_vm == null)
            {
                return;
            }

            IPlan plan_dm = _plan_vm.DataObject;

            if (!mPlanMap.ContainsKey(plan_dm))
            {
                Objects.Add(_plan_vm);

                PropertyChangedEventHandler property_changed_handler =
                    PropertyChangedEventHandlerDispatched(Plan_DM_PropertyChanged);
                ((INotifyPropertyChanged)plan_dm).PropertyChanged += property_changed_handler;
                mPropertyChangedEventHandlers.Add((object)plan_dm, property_changed_handler);

                mPlanMap.Add(plan_dm, _plan_vm);
                mChildrenList.Add(_plan_vm);

                PlansCount++;

                if (plan_dm.CompletenessStateInterface.CompletenessState == CompletenessStateType.COMPLETE)
                {
                    UpdateNewestPlanDate();
                }

                UpdateDisplayDateTime();
                _plan_vm.PropertyChanged += Plan_PropertyChanged;

                // A plan that brings a structure set is recorded under that set; several plans may
                // share one set, hence the multi-value map.
                if (plan_dm.StructureSet != null)
                {
                    mStructureSetToPlanMap.Add(plan_dm.StructureSet, _plan_vm);
                }

                UpdateHasData();
                UpdateCanOpenPlanState();
            }
        }

        /// <summary>
        /// Undoes AddPlan: detaches both handlers, drops the plan from every map and list,
        /// recomputes the dates, the data flag and the open-plan state, and detaches the patient
        /// itself once nothing is left.
        /// </summary>
        public void RemovePlan(IPlan _plan_dm)
        {
            if (_plan_dm == null)
            {
                return;
            }

            Plan_VM value;
            if (!mPlanMap.TryGetValue(_plan_dm, out value))
            {
                return;
            }

            PropertyChangedEventHandler handler = null;
            if (mPropertyChangedEventHandlers.TryGetValue(_plan_dm, out handler))
            {
                ((INotifyPropertyChanged)_plan_dm).PropertyChanged -= handler;
                mPropertyChangedEventHandlers.Remove((object)_plan_dm);
            }

            mPlanMap.Remove(_plan_dm);
            value.PropertyChanged -= Plan_PropertyChanged;

            mChildrenList.Remove(value);
            Objects.Remove(value);
            IStructureSet structure_set;
            if (
                mStructureSetToPlanMap.TryGetKey(value, out structure_set))
            {
                mStructureSetToPlanMap.Remove(structure_set);
            }

            PlansCount--;

            if (_plan_dm.CompletenessStateInterface.CompletenessState == CompletenessStateType.COMPLETE)
            {
                UpdateNewestPlanDate();
            }

            UpdateDisplayDateTime();
            UpdateHasData();
            UpdateCanOpenPlanState();
            // HasData being false implies the plan map is empty, so UnregisterPatient has no plan
            // handlers left to detach.
            if (!HasData)
            {
                UnregisterPatient();
            }
        }

        /// <summary>
        /// Registers a structure set as a standalone item only when no current plan references it
        /// and it is not registered yet. A set used by a plan is left to the set-to-plan mapping
        /// instead.
        /// </summary>
        public void AddStructureSet(IStructureSet _structure_set)
        {
            foreach (KeyValuePair<IPlan, VM.Plan_VM> pair in mPlanMap)
            {
                if (pair.Key.StructureSet == _structure_set)
                {
                    return;
                }
            }

            StructureSet_VM structureset_vm;
            if (mStructuresetMap.ContainsKey(_structure_set)) return;
            structureset_vm = new StructureSet_VM(_structure_set, DatedBL);
            mStructuresetMap.Add(_structure_set, structureset_vm);

            foreach (KeyValuePair<IPlan, VM.Plan_VM> pair in mPlanMap)
            {
                if (pair.Key.StructureSet == _structure_set)
                {
                    mStructureSetToPlanMap.Add(_structure_set, pair.Value);
                }
            }
        }

        /// <summary>
        /// Missing keys in either map are skipped, so removing an unknown set does nothing.
        /// </summary>
        public void RemoveStructureSet(IStructureSet _structure_set)
        {
            StructureSet_VM structureset_vm = null;
            if (mStructuresetMap.TryGetValue(_structure_set, out structureset_vm)) mStructuresetMap.Remove(_structure_set);
            if (mStructureSetToPlanMap.ContainsKey(_structure_set))
            {
                mStructureSetToPlanMap.Remove(_structure_set);
            }
        }

        /// <summary>
        /// Any value outside the three listed leaves Selected unchanged.
        /// </summary>
        public void SetSelectionState(SelectionStates_VM _selection_state)
        {
            switch (_selection_state)
            {
                case SelectionStates_VM.UNSELECTED:
                    Selected = false;
                    return;
                case SelectionStates_VM.PARTIALLY_SELECTED:
                    Selected = null;
                    return;
                case SelectionStates_VM.SELECTED:
                    Selected = true;
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// The patient is a top-level selectable, so it has no parent.
        /// </summary>
        public object GetSelectParent()
        {
            return null;
        }

        /// <summary>
        /// Returns the live list, so later changes from AddPlan, RemovePlan and non-plan emptiness
        /// are visible to whoever holds the result.
        /// </summary>
        public IReadOnlyList<object> GetSelectChildren()
        {
            return mChildrenList;
        }

        /// <summary>
        /// Counts the openable plans across all plans, so with two openable plans it returns null.
        /// Count and FirstOrDefault each enumerate the deferred query, reading the plans' current
        /// states.
        /// </summary>
        public Plan_VM GetSinglePlanToOpen()
        {
            IEnumerable<VM.Plan_VM> openable_plan_vms = GetOpenablePlans();
            if (openable_plan_vms.Count() == 1)
            {
                return openable_plan_vms.FirstOrDefault<VM.Plan_VM>();
            }
            return null;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        IDatedBL DatedBL { get; }

        IPatientDBL PatientDBL { get; }

        INonPlanObjectsBL NonPlanObjectsBL { get; set; }

        /// <summary>
        /// A new structure set updates the set-to-plan mapping, date changes redo the display date,
        /// and open-state changes redo the patient's open-plan state. A null result from
        /// SenderEvaluate ends the handler.
        /// </summary>
        private void Plan_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
        {    
            VM.Plan_VM plan_vm = Usuals.EventTools.SenderEvaluate<VM.Plan_VM>(_sender);
            if (plan_vm == null)
            {
                return;
            }

            switch (_e.PropertyName)
            {
                case "StructureSet":
                    UpdateStructureSet(plan_vm);
                    break;
                case "DisplayDateTime":
                case "PlanDateTimeDefined":
                    UpdateDisplayDateTime();
                    break;
                case "CanOpenPlanState":
                    UpdateCanOpenPlanState();
                    break;
            }
        }

        /// <summary>
        /// Subscribed on each plan data object in AddPlan. Only PlanDateTime matters here, and
        /// SenderEvaluate is asked for the concrete Plan type rather than IPlan.
        /// </summary>
        private void Plan_DM_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
        {
            Plan plan_dm = Usuals.EventTools.SenderEvaluate<Plan>(_sender);
            if (plan_dm == null)
            {
                return;
            }

            switch (_e.PropertyName)
            {
                case "PlanDateTime":
                    UpdateNewestPlanDate();
                    break;
            }
        }

        /// <summary>
        /// If the plan no longer has a structure set, the set it was recorded under is looked up by
        /// plan. When other plans still hold that set, nothing more happens; otherwise
        /// AddStructureSet is asked to keep the set as a standalone entry. If the plan does have a
        /// set, the plan is recorded under it.
        /// </summary>
        private void UpdateStructureSet(VM.Plan_VM _plan_vm)
        {
            if (_plan_vm == null)
            {
                return;
            }

            IPlan plan_dm = _plan_vm.DataObject;
            if (plan_dm == null)
            {
                return;
            }

            if (plan_dm.StructureSet == null)
            {
                IStructureSet key;
                if (mStructureSetToPlanMap.TryGetKey(_plan_vm, out key))
                {
                    HashSet<VM.Plan_VM> values;
                    if (
                        mStructureSetToPlanMap.TryGetValue(key, out values))
                    {
                        values.Remove(_plan_vm);
                        if (values.Count > 0)
                        {
                            return;
                        }
                    }
                    AddStructureSet(key);
                }
                return;
            }
            mStructureSetToPlanMap.Add(plan_dm.StructureSet, _plan_vm);
        }

        /// <summary>
        /// Called only from the constructor, when the plan map is still empty. CanOpenPlanState is
        /// not set here and keeps its default until the first plan is added.
        /// </summary>
        private void Update(IPatient _dataobject)
        {
            UpdateName(_dataobject);
            UpdateID(_dataobject);

            UpdateNewestPlanDate();
            UpdateDisplayDateTime();
            UpdateHasData();
        }

        private void UpdateName(IPatient _dataobject)
        {
            Name = _dataobject.Name;
        }

        private void UpdateID(IPatient _dataobject)
        {
            ID = _dataobject.ID;
        }

        /// <summary>
        /// DataObject is passed to SenderEvaluate alongside the sender. Only Name and ID changes
        /// are mirrored, and Name goes through the setter that re-splits the name parts.
        /// </summary>
        private void Patient_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
        {
            IPatient patient = EventTools.SenderEvaluate<IPatient>(_sender, DataObject);
            if (patient == null)
            {
                return;
            }

            switch (_e.PropertyName)
            {
                case "Name":
                    UpdateName(patient);
                    break;
                case "ID":
                    UpdateID(patient);
                    break;
            }
        }

        /// <summary>
        /// Keeps mChildrenList in step with whether the non-plan collection has content:
        /// NonPlanObjects is removed when the collection is empty and added back only if absent, so
        /// it never appears twice.
        /// </summary>
        private void NonPlanObjects_Objects_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
        {
            if (NonPlanObjects.Objects != _sender)
            {
                return;
            }

            switch (_e.PropertyName)
            {
                case "IsEmpty":
                    {
                        if (NonPlanObjects.Objects.IsEmpty)
                        {
                            mChildrenList.Remove(NonPlanObjects);
                            break;
                        }
                        if (
                            !mChildrenList.Contains(NonPlanObjects))
                        {
                            mChildrenList.Add(NonPlanObjects);
                            break;
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Listens on the NonPlanObjects view model itself, separately from its Objects collection;
        /// an IsEmpty change here drives HasData rather than the selection children.
        /// </summary>
        private void NonPlanObjects_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
        {
            if (_sender != NonPlanObjects)
            {
                return;
            }

            switch (_e.PropertyName)
            {
                case "DisplayDateTime":
                    UpdateDisplayDateTime();
                    break;
                case "IsEmpty":
                    UpdateHasData();
                    if (!HasData)
                    {
                        // deregister patient when everything is deleted
                        UnregisterPatient();
                    }
                    break;
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the setters call this without
        /// arguments.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Starts from the current NewestPlanDate and adopts any plan date later than it, so the
        /// value never moves backwards; plans without a date are skipped. For a current value T1
        /// and plan dates T0 and T2, with T0 &lt; T1 &lt; T2, the result is T2; with only T0 it
        /// stays T1.
        /// </summary>
        private void UpdateNewestPlanDate()
        {
            DateTime? nullable = NewestPlanDate;
            foreach (KeyValuePair<IPlan, Plan_VM> pair in Plans)
            {
                DateTime? nullable2 = nullable;
                DateTime? planDateTime = pair.Key.PlanDateTime;
                if (((nullable2.GetValueOrDefault() < planDateTime.GetValueOrDefault()) && nullable2.HasValue) && planDateTime.HasValue)
                {
                    nullable = pair.Key.PlanDateTime;
                }
            }
            if (nullable.HasValue)
            {
                NewestPlanDate = nullable.Value;
            }
        }
        /// <summary>
        /// Plans whose PlanDateTimeDefined is set take priority: if any of them has a plan date,
        /// the newest such date is used and all display dates are ignored. Otherwise the newest of
        /// the other plans' DisplayDateTime and the non-plan objects' DisplayDateTime wins, or null
        /// if none has one. Example: plan A, defined with T1, and plan B, undefined with a later
        /// display date T3, give T1.
        /// </summary>
        private void UpdateDisplayDateTime()
        {
            bool is_planar_type = false;
            DateTime? newest_display_date_time = null;
            DateTime? newest_plan_date_time = null;
            foreach (KeyValuePair<IPlan, Plan_VM> pair in Plans)
            {
                if (pair.Value.PlanDateTimeDefined)
                {
                    DateTime? plan_date_time = pair.Value.PlanDateTime;
                    if (plan_date_time.HasValue &&
                        (!newest_plan_date_time.HasValue || newest_plan_date_time.Value < plan_date_time.Value))
                    {
                        newest_plan_date_time = plan_date_time;
                        is_planar_type = true;
                    }
                    // A defined plan never contributes its DisplayDateTime, even when its plan
                    // date is null.
                    continue;
                }

                DateTime? display_date_time = pair.Value.DisplayDateTime;
                if (display_date_time.HasValue &&
                    (!newest_display_date_time.HasValue || newest_display_date_time.Value < display_date_time.Value))
                {
                    newest_display_date_time = display_date_time;
                }
            }
            if (is_planar_type)
            {
                DisplayDateTime = newest_plan_date_time;
                return;
            }

            DateTime? non_plan_date_time = NonPlanObjects.DisplayDateTime;
            if (non_plan_date_time.HasValue &&
                (!newest_display_date_time.HasValue || newest_display_date_time.Value < non_plan_date_time.Value))
            {
                DisplayDateTime = non_plan_date_time;
                return;
            }

            DisplayDateTime = newest_display_date_time;
        }
        /// <summary>
        /// True when any plan, any non-plan object or any standalone structure set exists. When all
        /// three are empty it becomes false, which triggers unregistering.
        /// </summary>
        private void UpdateHasData()
        {
            bool planar_objects_present = false;
            planar_objects_present |= mPlanMap.Count != 0;
            planar_objects_present |= !NonPlanObjects.IsEmpty;
            planar_objects_present |= mStructuresetMap.Count != 0;
            HasData = planar_objects_present;
        }
        /// <summary>
        /// The checks run in sequence, and later ones overwrite earlier ones, so the result depends
        /// on the plan count. No plans gives PLAN_NOT_AVAILABLE, and more than one gives
        /// MORE_PLANS_AVAILABLE whatever their states. Exactly one plan copies that plan's own
        /// state; if it is PLAN_TO_OPEN, the second check already set that value and the switch
        /// keeps it.
        /// </summary>
        private void UpdateCanOpenPlanState()
        {
            if (Plans.Count == 0)
            {
                CanOpenPlanState = CanOpenPatientPlanState_VM.PLAN_NOT_AVAILABLE;
            }
            if (GetOpenablePlans().Count() == 1)
            {
                CanOpenPlanState = CanOpenPatientPlanState_VM.PLAN_TO_OPEN;
            }
            if (Plans.Count > 1)
            {
                CanOpenPlanState = CanOpenPatientPlanState_VM.MORE_PLANS_AVAILABLE;
            }
            else if (Plans.Count == 1)
            {
                // A state not listed in the switch leaves whatever value earlier calls set.
                switch (Plans.FirstOrDefault<KeyValuePair<IPlan, Plan_VM>>().Value.CanOpenPlanState)
                {
                    case CanOpenPlanState_VM.PLAN_TO_OPEN:
                        break;
                    case CanOpenPlanState_VM.PLAN_NOT_AVAILABLE:
                        CanOpenPlanState = CanOpenPatientPlanState_VM.PLAN_NOT_AVAILABLE;
                        break;
                    case CanOpenPlanState_VM.PLAN_MISSING_STRUCTURESET:
                        CanOpenPlanState = CanOpenPatientPlanState_VM.PLAN_MISSING_STRUCTURESET;
                        break;
                    case CanOpenPlanState_VM.PLAN_MISSING_IMAGES:
                        CanOpenPlanState = CanOpenPatientPlanState_VM.PLAN_MISSING_IMAGES;
                        break;
                }
            }
        }

        /// <summary>
        /// Deferred query: each enumeration reads the plans' current CanOpenPlanState.
        /// </summary>
        private IEnumerable<Plan_VM> GetOpenablePlans()
        {
            return
                from item in Plans
                where item.Value.CanOpenPlanState == CanOpenPlanState_VM.PLAN_TO_OPEN
                select item.Value;
        }

        /// <summary>
        /// Detaches the patient handler stored by the constructor and both non-plan handlers, then
        /// releases the non-plan business object. The dictionary lookup means the patient
        /// detachment happens at most once. Plan handlers are not touched, because both callers run
        /// this only after HasData was recomputed as false, which means no plans remain.
        /// </summary>
        private void UnregisterPatient()
        {
            PropertyChangedEventHandler property_changed_handler = null;
            if (mPropertyChangedEventHandlers.TryGetValue(DataObject, out property_changed_handler))
            {
                ((INotifyPropertyChanged)DataObject).PropertyChanged -= property_changed_handler;
                mPropertyChangedEventHandlers.Remove((object)DataObject);
            }

            NonPlanObjects.PropertyChanged -= NonPlanObjects_PropertyChanged;
            NonPlanObjects.Objects.PropertyChanged -= NonPlanObjects_Objects_PropertyChanged;

            NonPlanObjectsBL.Release();
        }

        IPatient mDataObject;
        string mName;
        string mFamilyName;
        string mGivenName;
        string mMiddleName;
        string mNameSuffix;
        string mNamePrefix;
        string mFullNaturalPatientName;
        string mFullDICOMPatientName;
        string mID;
        int mPlansCount;
        DateTime mNewestPlanDate;
        DateTime? mDisplayDateTime;
        bool mHasData;

        CanOpenPatientPlanState_VM mCanOpenPlanState;

        ObservableCollection<object> mObjects = new ObservableCollection<object>();
        Dictionary<IPlan, Plan_VM> mPlanMap = new Dictionary<IPlan, Plan_VM>();
        /// <summary>
        /// Structure sets that no plan referenced at registration time, each with its own view
        /// model; their presence alone keeps HasData true.
        /// </summary>
        Dictionary<IStructureSet, StructureSet_VM> mStructuresetMap = new Dictionary<IStructureSet, StructureSet_VM>();
        /// <summary>
        /// Maps a structure set to the plan view models that use it; one set may map to several
        /// plans.
        /// </summary>
        Usuals.MultiValueDictionary<IStructureSet, Plan_VM> mStructureSetToPlanMap = new Usuals.MultiValueDictionary<IStructureSet, Plan_VM>();
        /// <summary>
        /// Selection children: plan view models, plus NonPlanObjects while it holds anything.
        /// </summary>
        List<object> mChildrenList = new List<object>();
        /// <summary>
        /// Keyed by the observed object, either the patient or a plan data object. Unsubscribing
        /// needs the exact delegate that was subscribed, which is the wrapper returned by
        /// PropertyChangedEventHandlerDispatched.
        /// </summary>
        Dictionary<object, PropertyChangedEventHandler> mPropertyChangedEventHandlers = new Dictionary<object, PropertyChangedEventHandler>();

        bool? mSelected = false;
    }
}
