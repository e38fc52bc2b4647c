/*
 * Answers the view models' patient, plan, series and tree queries from the in-memory data model,
 * turning DM objects into the flat NewBL types. Each async method wraps its work in Query, which
 * runs it on the thread pool and hands the result to the callback on the caller's synchronization
 * context; the tree's GetChildrenAsync returns a Task instead. Objects are found by their DbID,
 * except plans, whose ids also carry the stub flag of NewBL_PlanID: GetPlanID adds the flag and
 * GetPlan strips it before the lookup. The plan DBL and the series DBL judge openability and dose
 * presence.
 */
using BL;
using DM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VM;

namespace NewBL
{
  /// <summary>
  /// Queries of NewBL over the data model, by the id each object gets when it enters the model.
  /// A query runs on a worker; its callback is posted to the caller's context (the UI thread),
  /// or runs on the worker where the caller has none.
  /// </summary>
  public abstract class NewBL_Base
  {
    protected NewBL_Base(DataModel _data_model, IPlanDBL _plan_dbl)
    {
      DataModel = _data_model;
      PlanDBL = _plan_dbl;
    }

    protected DataModel DataModel { get; }

    protected IPlanDBL PlanDBL { get; }

    /// <summary>
    /// The context is read on the calling thread before Task.Run, because on the worker
    /// SynchronizationContext.Current is no longer the caller's. A query that faults or is
    /// cancelled gives the callback default(T), so a reference or nullable result arrives as null
    /// and the exception is not passed on.
    /// </summary>
    protected void Query<T>(Func<T> _query, Action<T> _callback)
    {
      var context = SynchronizationContext.Current;
      // TaskScheduler.Default runs the continuation on a pool thread whatever the query's outcome,
      // so the callback is reached even after a fault.
      Task.Run(_query).ContinueWith(task =>
      {
        T result = task.Status == TaskStatus.RanToCompletion ? task.Result : default(T);
        if (context == null)
        {
          _callback(result);
        }
        else
        {
          // With a context, as on the UI thread, the callback is posted and runs later on that
          // thread, not inline on the worker.
          context.Post(_ => _callback(result), null);
        }
      }, TaskScheduler.Default);
    }

    protected DM.Patient GetPatient(long _patient_id)
    {
      return DataModel.GetObject(_patient_id) as DM.Patient;
    }

    /// <summary>
    /// Plan ids from GetPlanID may carry the stub flag; stripping it finds the DataObject under its
    /// DbID, so both forms of a plan's id reach the same plan. An object that is no DM.Plan gives
    /// null.
    /// </summary>
    protected DM.Plan GetPlan(long _plan_id)
    {
      return DataModel.GetObject(new NewBL_PlanID().GetDbID(_plan_id)) as DM.Plan;
    }

    protected IEnumerable<DM.Plan> PlansOf(long _patient_id)
    {
      var patient = GetPatient(_patient_id);
      return DataModel.Plans.Where(plan => plan.Patient == patient);
    }

    /// <summary>
    /// The flag follows the state at the call: a plan read first as a stub and completed later
    /// gives a flagged id before and its bare DbID after. Example: DbID 42 as a stub gives 42 |
    /// 2^62 = 4611686018427387946.
    /// </summary>
    public static long GetPlanID(DM.Plan _plan)
    {
      return new NewBL_PlanID().GetPlanID(_plan.DbID, _plan.CompletenessStateInterface.CompletenessState == CompletenessStateType.STUB);
    }

    /// <summary>
    /// Approval fields stay null when the plan has no approval module; the plan-type fields are the
    /// DM enums' ints, for NewBL_Plan.GetPlanType to map.
    /// </summary>
    public static Plan ToPlan(DM.Plan _plan)
    {
      var approval = _plan.ApprovalModule;
      return new Plan
      {
        ID = GetPlanID(_plan),
        Name = _plan.Name,
        Label = _plan.Label,
        Description = _plan.Description,
        PlanDateTime = _plan.PlanDateTime,
        Intent = _plan.PlanIntent,
        PlanType = (int)_plan.PlanType,
        ExternalSubtype = (int)_plan.ExternalSubtype,
        BrachyTreatmentType = (int)_plan.BrachyTreatmentType,
        ApprovalStatus = approval?.ApprovalStatus,
        ReviewerName = approval?.ReviewerName,
        ReviewDateTime = approval?.ReviewDateTime
      };
    }

    /// <summary>
    /// Null in gives null out, so a plan without a structure set passes straight through. The id is
    /// the DbID of the object behind the interface, and the date falls back to CreationDateTime
    /// when the structure set has no date of its own.
    /// </summary>
    public static StructureSet ToStructureSet(IStructureSet _structure_set)
    {
      return _structure_set == null ? null : new StructureSet
      {
        ID = ((DataObject)_structure_set).DbID,
        Name = _structure_set.Name,
        Description = _structure_set.Description,
        StructureSetCreationDateTime = _structure_set.StructureSetDateTime ?? _structure_set.CreationDateTime
      };
    }
  }

  public class NewBL_Patient : NewBL_Base, INewBL_Patient
  {
    public NewBL_Patient(DataModel _data_model, IPlanDBL _plan_dbl) : base(_data_model, _plan_dbl)
    {
    }

    /// <summary>
    /// Order of the pages that GetFetchRange gives.
    /// </summary>
    public PatientSortRule SortRule { get; set; } = PatientSortRule.NewestDate;

    /// <summary>
    /// Applied in GetFetchRange together with SortRule; ties are broken by ascending DbID in both
    /// directions.
    /// </summary>
    public SortDirection SortDirection { get; set; } = SortDirection.Descending;

    /// <summary>
    /// Number of patients (PatientItemsProvider.GetCount).
    /// </summary>
    public int? GetCount()
    {
      return DataModel.Patients.Count;
    }

    /// <summary>
    /// One page of patients in the chosen order (PatientItemsProvider.GetFetchRange).
    /// </summary>
    public IEnumerable<Patient> GetFetchRange(int _start_index, int _count)
    {
      var plans = DataModel.Plans;
      IEnumerable<DM.Patient> patients = DataModel.Patients;
      Func<DM.Patient, object> key;
      switch (SortRule)
      {
        case PatientSortRule.PatientName:
          key = patient => patient.Name ?? "";
          break;
        case PatientSortRule.PatientID:
          key = patient => patient.ID ?? "";
          break;
        default:
          // NewestDate and any other rule not listed: the key is the patient's newest plan date.
          // Max over nullable dates gives null for a patient without dated plans, and the fallback
          // DateTime.MinValue puts such patients last when descending, first when ascending. Each
          // key scans all plans of the model.
          key = patient => plans.Where(plan => plan.Patient == patient).Max(plan => plan.PlanDateTime) ?? DateTime.MinValue;
          break;
      }
      // The ThenBy on DbID gives equal keys a fixed order, so successive pages taken with Skip and
      // Take neither repeat nor drop a patient while the data stay unchanged.
      patients = SortDirection == SortDirection.Ascending ? patients.OrderBy(key).ThenBy(p => p.DbID) : patients.OrderByDescending(key).ThenBy(p => p.DbID);
      // Example: _start_index 20 and _count 10 give the patients at sorted positions 20 to 29,
      // fewer near the end and none past it; ToList builds the page before it is returned.
      return patients.Skip(_start_index).Take(_count).Select(patient => new Patient { ObjectID = patient.DbID, Name = patient.Name, PersonID = patient.ID }).ToList();
    }

    /// <summary>
    /// No plan: not available; one plan: its state; several openable plans: more plans.
    /// </summary>
    public void CanOpenPatientPlanStateAsync(long _patient_id, Action<CanOpenPatientPlanState> _callback)
    {
      Query(() =>
      {
        var states = PlansOf(_patient_id).Select(plan => PlanDBL.EvaluateCanOpenPlanState(plan)).ToList();
        // Example: states TO_OPEN, MISSING_IMAGES, TO_OPEN hold two openable plans and give
        // MORE_PLANS_AVAILABLE.
        if (states.Count(state => state == CanOpenPlanState_BL.PLAN_TO_OPEN) > 1)
        {
          return CanOpenPatientPlanState.MORE_PLANS_AVAILABLE;
        }
        // Otherwise no plans give PLAN_NOT_AVAILABLE, one openable plan among others gives
        // PLAN_TO_OPEN, and with none openable the first plan's state stands for the patient.
        var best = states.Count == 0 ? CanOpenPlanState_BL.PLAN_NOT_AVAILABLE
          : states.Contains(CanOpenPlanState_BL.PLAN_TO_OPEN) ? CanOpenPlanState_BL.PLAN_TO_OPEN : states[0];
        // The cast goes through int, so it keeps the numeric value and relies on
        // CanOpenPlanState_BL and CanOpenPatientPlanState listing their shared states in the same
        // order.
        return (CanOpenPatientPlanState)(int)best;
      }, _callback);
    }

    public void GetPlanCountAsync(long _patient_id, Action<int?> _callback)
    {
      Query(() => (int?)PlansOf(_patient_id).Count(), _callback);
    }

    public void GetPatientNewestPlanDateTimeAsync(long _patient_id, Action<DateTime?> _callback)
    {
      // Max over nullable dates yields null when the patient has no dated plan, and the callback
      // receives that null as is.
      Query(() => PlansOf(_patient_id).Max(plan => plan.PlanDateTime), _callback);
    }

    public void GetPatientBornDateAsync(long _patient_id, Action<DateTime?> _callback)
    {
      Query(() => GetPatient(_patient_id)?.BirthDate, _callback);
    }

    public void GetDosesAsync(long _patient_id, Action<IEnumerable<Dose>> _callback)
    {
      // Only entries of the plans' Doses that are DM.Dose are kept; ToList runs the conversion on
      // the worker, so the callback gets a finished list.
      Query(() => (IEnumerable<Dose>)PlansOf(_patient_id).SelectMany(plan => plan.Doses).OfType<DM.Dose>().Select(dose => new Dose
      {
        ID = dose.DbID,
        DoseType = dose.DoseType,
        DoseComment = dose.DoseComment,
        DoseSummationType = (int)dose.DoseSummationType,
        CreationDateTime = dose.CreationDateTime
      }).ToList(), _callback);
    }

    public void GetPlansAsync(long _patient_id, Action<IEnumerable<Plan>> _callback)
    {
      Query(() => (IEnumerable<Plan>)PlansOf(_patient_id).Select(ToPlan).ToList(), _callback);
    }

    public void GetRTImagesAsync(long _patient_id, Action<IEnumerable<RTImage>> _callback)
    {
      // As for doses: only DM.RTImage entries of the patient's plans, converted on the worker.
      Query(() => (IEnumerable<RTImage>)PlansOf(_patient_id).SelectMany(plan => plan.RTImages).OfType<DM.RTImage>().Select(rt_image => new RTImage
      {
        ID = rt_image.DbID,
        RTImageLabel = rt_image.Label,
        RTImageDescription = rt_image.Description,
        RTImageType = rt_image.ImageType,
        CreationDateTime = rt_image.CreationDateTime
      }).ToList(), _callback);
    }

    public void GetSeriesAsync(long _patient_id, Action<IEnumerable<Series>> _callback)
    {
      Query(() =>
      {
        var patient = GetPatient(_patient_id);
        // Series and structure sets hang on the patient, not on a plan, so they are matched
        // against the patient object found for the id.
        return (IEnumerable<Series>)DataModel.SeriesList.Where(series => series.Patient == patient).Select(series => new Series
        {
          ID = series.DbID,
          Name = series.Name,
          Modalilty = series.Modality,
          Description = series.Description,
          SeriesNumber = series.SeriesNumber,
          NumberOfObjects = series.ObjectsCount,
          NewestDateTime = series.CreationDateTime
        }).ToList();
      }, _callback);
    }

    public void GetStructureSetsAsync(long _patient_id, Action<IEnumerable<StructureSet>> _callback)
    {
      Query(() =>
      {
        var patient = GetPatient(_patient_id);
        return (IEnumerable<StructureSet>)DataModel.StructureSets.Where(ss => ss.Patient == patient).Select(ToStructureSet).ToList();
      }, _callback);
    }
  }

  public partial class NewBL_Plan : NewBL_Base, INewBL_Plan
  {
    public NewBL_Plan(DataModel _data_model, IPlanDBL _plan_dbl) : base(_data_model, _plan_dbl)
    {
    }

    public bool IsPlanCompleted(long _plan_id)
    {
      // An unknown id makes the left side null, which does not equal COMPLETE, so the answer is
      // false.
      return GetPlan(_plan_id)?.CompletenessStateInterface.CompletenessState == CompletenessStateType.COMPLETE;
    }

    public void GetStructureSetAsync(long _plan_id, Action<StructureSet> _callback)
    {
      Query(() => ToStructureSet(GetPlan(_plan_id)?.StructureSet), _callback);
    }

    public void CanOpenPlanStateAsync(long _plan_id, Action<NewBL_CanOpenPlanState> _callback)
    {
      // The BL state is cast through int into NewBL_CanOpenPlanState, mapping by numeric position;
      // for an unknown id the DBL receives null.
      Query(() => (NewBL_CanOpenPlanState)(int)PlanDBL.EvaluateCanOpenPlanState(GetPlan(_plan_id)), _callback);
    }

    public void GetReferencedImagesStateAsync(long _plan_id, Action<NewBL_ReferencedImagesState> _callback)
    {
      Query(() =>
      {
        // The DBL's states are translated case by case; any value not listed falls to
        // MISSING_REFERENCED_IMAGES.
        switch (PlanDBL.EvaluateReferencedImagesStates(GetPlan(_plan_id)))
        {
          case ReferencedImagesState.ALL_REFERENCED_IMAGES_LOADED: return NewBL_ReferencedImagesState.ALL_IMAGES_LOADED;
          case ReferencedImagesState.SOME_REFERENCED_IMAGES_LOADED: return NewBL_ReferencedImagesState.NOT_ALL_IMAGES_LOADED;
          case ReferencedImagesState.MISSING_REFERENCED_IMAGES: return NewBL_ReferencedImagesState.REFERENCED_IMAGES_NOT_LOADED;
          default: return NewBL_ReferencedImagesState.MISSING_REFERENCED_IMAGES;
        }
      }, _callback);
    }

    public void HasAnyDoseAsync(long _plan_id, Action<bool?> _callback)
    {
      // Null in the callback means no such plan, which keeps it apart from a plan without any dose
      // (false).
      Query(() => GetPlan(_plan_id) is DM.Plan plan ? plan.NumberOfDoses > 0 : (bool?)null, _callback);
    }

    public void HasFullDoseAsync(long _plan_id, Action<bool?> _callback)
    {
      // A full dose is one the plan DBL finds either as a plan dose or built from beam doses.
      Query(() => GetPlan(_plan_id) is DM.Plan plan ? PlanDBL.HasDoseFromPlanDose(plan) || PlanDBL.HasDoseFromBeamDoses(plan) : (bool?)null, _callback);
    }

    public void HasRTImageAsync(long _plan_id, Action<bool?> _callback)
    {
      Query(() => GetPlan(_plan_id) is DM.Plan plan ? plan.RTImages.Count > 0 : (bool?)null, _callback);
    }

    /// <summary>
    /// The plan's beams, each marked when a beam dose or an RT image refers to it.
    /// </summary>
    public void GetBeamsForPlanAsync(long _plan_id, Action<IList<Beam>> _callback)
    {
      Query(() =>
      {
        var plan = GetPlan(_plan_id);
        // An unknown plan gives a null list. The null checks keep a dose or RT image without a
        // referenced beam number from matching, since with lifted int? equality two nulls compare
        // equal.
        return (IList<Beam>)plan?.Beams.Select(beam => new Beam
        {
          Name = beam.Name,
          Number = beam.Number,
          Description = beam.Description,
          BeamTechniqueType = beam.BeamTechniqueType,
          HasDose = plan.Doses.OfType<DM.Dose>().Any(dose => dose.ReferencedBeamNumber != null && dose.ReferencedBeamNumber == beam.Number),
          HasRTImage = plan.RTImages.OfType<DM.RTImage>().Any(rt_image => rt_image.ReferencedBeamNumber != null && rt_image.ReferencedBeamNumber == beam.Number)
        }).ToList();
      }, _callback);
    }

    public void GetApplicationSetupsForPlanAsync(long _plan_id, Action<IList<ApplicationSetup>> _callback)
    {
      // An unknown plan gives null; otherwise the setups go out unchanged in a new list.
      Query(() => (IList<ApplicationSetup>)GetPlan(_plan_id)?.ApplicationSetups.ToList(), _callback);
    }
  }

  public class NewBL_Series : NewBL_Base, INewBL_Series
  {
    public NewBL_Series(DataModel _data_model, ISeriesDBL _series_dbl) : base(_data_model, null)
    {
      mSeriesDBL = _series_dbl;
    }

    public void CanOpenSeriesStateAsync(long _patient_id, long _series_id, Action<CanOpenImageSeriesState> _callback)
    {
      // The series id is used as a DbID directly, with no stub flag; an object that is no ISeries
      // reaches the DBL as null, and the result is cast through int into CanOpenImageSeriesState.
      Query(() => (CanOpenImageSeriesState)(int)mSeriesDBL.EvaluateCanOpenSeriesState(DataModel.GetObject(_series_id) as ISeries), _callback);
    }

    private readonly ISeriesDBL mSeriesDBL;
  }

  /// <summary>
  /// The patient tree that the selection walks: patient → all data and plans; all data →
  /// plan sums, structure sets, doses, RT images and series. The root id is the patient's id.
  /// </summary>
  public class NewBL_Node : NewBL_Base, INewBL_Node
  {
    public NewBL_Node(DataModel _data_model) : base(_data_model, null)
    {
    }

    public Task<IEnumerable<Tuple<long, NodeType, long>>> GetChildrenAsync(long _id, NodeType _type)
    {
      // The list is built inside Task.Run, so the lazy GetChildren iterator runs on the pool
      // thread and not in the awaiting caller.
      return Task.Run(() => (IEnumerable<Tuple<long, NodeType, long>>)GetChildren(_id, _type).ToList());
    }

    /// <summary>
    /// Each tuple is child id, child type and the patient id, which the tree carries down as its
    /// root id. Types other than Patient and All_Data have no children.
    /// </summary>
    private IEnumerable<Tuple<long, NodeType, long>> GetChildren(long _id, NodeType _type)
    {
      switch (_type)
      {
        case NodeType.Patient:
          // All_Data reuses the patient's id; only the node type tells it from the patient.
          yield return Tuple.Create(_id, NodeType.All_Data, _id);
          foreach (var plan in PlansOf(_id))
            yield return Tuple.Create(GetPlanID(plan), NodeType.Plan, _id);
          break;
        case NodeType.All_Data:
          var patient = GetPatient(_id);
          var plans = PlansOf(_id).ToList();
          // Plan sums list only plans that are not stubs, while the Patient branch lists stubs too
          // under their flagged id.
          foreach (var plan in plans.Where(plan => plan.CompletenessStateInterface.CompletenessState != CompletenessStateType.STUB))
            yield return Tuple.Create(GetPlanID(plan), NodeType.CalcSum, _id);
          foreach (var structure_set in DataModel.StructureSets.Where(ss => ss.Patient == patient))
            yield return Tuple.Create(structure_set.DbID, NodeType.StructureSet, _id);
          // Doses and RT images are reached through the patient's plans and carry their DbID;
          // entries that are no DataObject are left out.
          foreach (var dose in plans.SelectMany(plan => plan.Doses).OfType<DataObject>())
            yield return Tuple.Create(dose.DbID, NodeType.Dose, _id);
          foreach (var rt_image in plans.SelectMany(plan => plan.RTImages).OfType<DataObject>())
            yield return Tuple.Create(rt_image.DbID, NodeType.Image, _id);
          foreach (var series in DataModel.SeriesList.Where(series => series.Patient == patient))
            yield return Tuple.Create(series.DbID, NodeType.Series, _id);
          break;
      }
    }

    /// <summary>
    /// The parent is chosen by type and rebuilt from the root id: a patient is the top and gets
    /// null, All_Data and plans hang under the patient, every other type under All_Data.
    /// </summary>
    public Tuple<long, NodeType, long> GetParentSimple(long _id, NodeType _type, long _root_id)
    {
      switch (_type)
      {
        case NodeType.Patient:
          return null;
        case NodeType.All_Data:
        case NodeType.Plan:
          return Tuple.Create(_root_id, NodeType.Patient, _root_id);
        default:
          return Tuple.Create(_root_id, NodeType.All_Data, _root_id);
      }
    }
  }
}
