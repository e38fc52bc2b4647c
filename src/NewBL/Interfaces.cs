/*
 * Declares the business-layer contracts for tree nodes, patients, plans, series and export. Most
 * methods of the patient, plan and series contracts use callbacks: the call returns at once and
 * the result is handed to the given Action, and nullable result types allow null to come back.
 * Only GetChildrenAsync returns a Task, while GetParentSimple, GetPlanType and IsPlanCompleted
 * answer directly.
 */
using BLCommon;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VM;

namespace NewBL
{
  public interface INewBL_Node
  {
    Task<IEnumerable<Tuple<long, NodeType, long>>> GetChildrenAsync(long _id, NodeType _type);

    /// <summary>
    /// Unlike GetChildrenAsync, this lookup is synchronous, and it takes a root id besides the node
    /// itself.
    /// </summary>
    Tuple<long, NodeType, long> GetParentSimple(long _id, NodeType _type, long _root_id);
  }

  public interface INewBL_Patient
  {
    void CanOpenPatientPlanStateAsync(long _patient_id, Action<CanOpenPatientPlanState> _callback);

    void GetPlanCountAsync(long _patient_id, Action<int?> _callback);

    void GetPatientNewestPlanDateTimeAsync(long _patient_id, Action<DateTime?> _callback);

    void GetPatientBornDateAsync(long _patient_id, Action<DateTime?> _callback);

    void GetDosesAsync(long _patient_id, Action<IEnumerable<Dose>> _callback);

    void GetPlansAsync(long _patient_id, Action<IEnumerable<Plan>> _callback);

    void GetRTImagesAsync(long _patient_id, Action<IEnumerable<RTImage>> _callback);

    void GetSeriesAsync(long _patient_id, Action<IEnumerable<Series>> _callback);

    void GetStructureSetsAsync(long _patient_id, Action<IEnumerable<StructureSet>> _callback);
  }

  public interface INewBL_Plan
  {
    /// <summary>
    /// This call maps three integer codes to a view-model plan type directly, without a callback.
    /// </summary>
    PlanType_VM GetPlanType(int _plan_type, int _external_subtype, int _brachy_treatment_type);

    bool IsPlanCompleted(long _plan_id);

    void GetStructureSetAsync(long _plan_id, Action<StructureSet> _callback);

    void CanOpenPlanStateAsync(long _plan_id, Action<NewBL_CanOpenPlanState> _callback);

    void GetReferencedImagesStateAsync(long _plan_id, Action<NewBL_ReferencedImagesState> _callback);

    void HasAnyDoseAsync(long _plan_id, Action<bool?> _callback);

    void HasFullDoseAsync(long _plan_id, Action<bool?> _callback);

    void HasRTImageAsync(long _plan_id, Action<bool?> _callback);

    void GetBeamsForPlanAsync(long _plan_id, Action<IList<Beam>> _callback);

    void GetApplicationSetupsForPlanAsync(long _plan_id, Action<IList<ApplicationSetup>> _callback);
  }

  public interface INewBL_Series
  {
    void CanOpenSeriesStateAsync(long _patient_id, long _series_id, Action<CanOpenImageSeriesState> _callback);
  }

  public interface INewBL_Export
  {
    /// <summary>
    /// Items come as sets of identifications grouped by a long key, so duplicates within a group
    /// collapse according to their equality.
    /// </summary>
    void Export(Dictionary<long, HashSet<IItemIdentification>> _items, string _out_path, string _name_not_available, IAction _action);
  }
}
