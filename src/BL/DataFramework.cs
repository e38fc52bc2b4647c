using BLCommon;
using DM;

namespace BL
{
  /// <summary>
  /// The services of the old view-model stack and the viewer, built over one data model.
  /// </summary>
  public class DataFramework : IDataFramework
  {
    public DataFramework(DataModel _data_model, SetupDM _setup_dm, IAction _additional_data_populator_action)
    {
      SetupBL = new SetupBL(_setup_dm);
      IsolineSetupDM = _setup_dm.IsolineSetup;
      var series_dbl = new SeriesDBL();
      SeriesDBL = series_dbl;
      ImageDBL = series_dbl;
      var structureset_dbl = new StructuresetDBL();
      StructuresetDBL = structureset_dbl;
      var plan_dbl = new PlanDBL(_data_model, IsolineSetupDM);
      PlanDBL = plan_dbl;
      DoseDBL = new DoseDBL();
      DoseStatiscticsBL = new DoseStatisticsBL(structureset_dbl);
      PatientDBL = new PatientDBL();
      DatedBL = new DatedBL();
      BLClassFactory = new BLClassFactory();
      AdditionalDataPopulatorAction = _additional_data_populator_action;
    }

    public IDoseStatisticsBL DoseStatiscticsBL { get; }
    public IPlanDBL PlanDBL { get; }
    public ISeriesDBL SeriesDBL { get; }
    public IImageDBL ImageDBL { get; }
    public IDoseDBL DoseDBL { get; }
    public IPatientDBL PatientDBL { get; }
    public IStructuresetDBL StructuresetDBL { get; }
    public ISetupBL SetupBL { get; }
    public IIsolineSetupDM IsolineSetupDM { get; }
    public IAction AdditionalDataPopulatorAction { get; }
    public IDatedBL DatedBL { get; }
    public IBLClassFactory BLClassFactory { get; }
  }

  /// <summary>
  /// The dose layer: doses are read with their files and served through the plan services.
  /// </summary>
  public class DoseDBL : IDoseDBL
  {
  }
}
