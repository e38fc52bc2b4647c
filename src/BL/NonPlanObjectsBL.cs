/*
 * Keeps, for one patient, the set of structure sets and series that no plan of that patient uses,
 * and tells listeners when that set changes. The set is computed on construction and again after
 * each of five data-model events, which stay subscribed until Release. A structure set counts as
 * used when a plan of the patient points to it, and a series when one of its images carries a
 * contour of such a structure set.
 */
using DM;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BL
{
  public class BLClassFactory : IBLClassFactory
  {
    public INonPlanObjectsBL CreateNonPlanObjectsBL(IPatient _patient, IDataModel _data_model)
    {
      return new NonPlanObjectsBL(_patient, (DataModel)_data_model);
    }
  }

  /// <summary>
  /// A patient's series and structure sets that no plan references: structure sets no plan uses
  /// and series none of whose images a plan's structure set was drawn on.
  /// </summary>
  public class NonPlanObjectsBL : INonPlanObjectsBL
  {
    public NonPlanObjectsBL(IPatient _patient, DataModel _data_model)
    {
      mPatient = _patient;
      mDataModel = _data_model;
      mDataModel.DataChanged += DataModel_Changed;
      mDataModel.PlanAdded += DataModel_Changed;
      mDataModel.SeriesAdded += DataModel_Changed;
      mDataModel.StructureSetAdded += DataModel_Changed;
      mDataModel.StructureSetRemoved += DataModel_Changed;
      Objects = Evaluate();
    }

    public event EventHandler NonPlanObjectsUpdated;

    public HashSet<IDataCommon> Objects { get; private set; }

    public DateTime? GetNewestDateTime(IDatedBL _dated_bl)
    {
      // Every object that is not a series is treated as a structure set; Max skips null dates and
      // gives null for an empty set.
      return Objects.Select(data_object => data_object is ISeries series ? _dated_bl.GetNewestDateTime(series)
        : _dated_bl.GetNewestDateTime((IStructureSet)data_object)).Max();
    }

    public void Release()
    {
      mDataModel.DataChanged -= DataModel_Changed;
      mDataModel.PlanAdded -= DataModel_Changed;
      mDataModel.SeriesAdded -= DataModel_Changed;
      mDataModel.StructureSetAdded -= DataModel_Changed;
      mDataModel.StructureSetRemoved -= DataModel_Changed;
    }

    private void DataModel_Changed(object _sender, EventArgs _e)
    {
      var objects = Evaluate();
      // Comparing the sets first keeps NonPlanObjectsUpdated from firing when an event changed
      // nothing for this patient.
      if (!objects.SetEquals(Objects))
      {
        Objects = objects;
        NonPlanObjectsUpdated?.Invoke(this, EventArgs.Empty);
      }
    }

    private HashSet<IDataCommon> Evaluate()
    {
      var plan_structure_sets = mDataModel.Plans.Where(plan => plan.Patient == mPatient).Select(plan => plan.StructureSet).Where(ss => ss != null).ToList();
      // Referenced images that are not Image, or that have no series, are skipped.
      var plan_series = new HashSet<ISeries>(plan_structure_sets.SelectMany(ss => ss.ReferencedContourImages)
        .Select(pair => (pair.Item2 as Image)?.Series).Where(series => series != null));
      var objects = new HashSet<IDataCommon>();
      objects.UnionWith(mDataModel.StructureSets.Where(ss => ss.Patient == mPatient && !plan_structure_sets.Contains(ss)));
      objects.UnionWith(mDataModel.SeriesList.Where(series => series.Patient == mPatient && !plan_series.Contains(series)));
      return objects;
    }

    private readonly IPatient mPatient;
    private readonly DataModel mDataModel;
  }
}
