/*
 * Keeps one Patient_VM per patient data object, matched by reference and created the first time it
 * is looked up. Lookups by plan first search the patients already built and otherwise go through
 * the plan's patient. Patients is a read-only wrapper over the same collection, so additions and
 * removals show up in it at once.
 */
using BL;
using DM;
using Usuals;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

namespace VM
{
  public class PatientVMMap : IPatientVMMap
  {
    public PatientVMMap(IPatientDBL _patientDBL, IDatedBL _datedBL, IBLClassFactory _class_factoryBL, IDataModel _data_model, ISeriesDBL _seriesDBL)
    {
      mReadOnlyPatients = new ReadOnlyObservableCollection<Patient_VM>(mPatients);
      DatedBL = _datedBL;
      PatientDBL = _patientDBL;
      SeriesDBL = _seriesDBL; 
      ClassFactoryBL = _class_factoryBL;
      DataModel = _data_model;
    }

    public ReadOnlyObservableCollection<Patient_VM> Patients
    {
      get
      {
        return mReadOnlyPatients;
      }
    }

    public Patient_VM GetPatient(IPatient _patient)
    {
      // Matching is by reference, not Equals, and is a linear scan; a patient not yet present is
      // built and appended.
      Patient_VM patient = mPatients.Where(p => object.ReferenceEquals(p.DataObject, _patient)).FirstOrDefault();
      if (patient == null)
        patient = AddPatient(_patient);
      return patient;

    }
    public Patient_VM GetPatient(IPlan _plan)
    {
      Plan_VM plan_vm;
      // Finds the patient whose plans already contain this plan; if none does, the view model of
      // the plan's patient, made when it has none.
      Patient_VM patient = mPatients.Where(p => p.Plans.TryGetValue(_plan, out plan_vm)).FirstOrDefault();
      if (patient == null)
        patient = GetPatient(((IObjectCommon)_plan).Patient);
      return patient;
    }

    public bool RemovePatient(Patient_VM _patient)
    {
      // Returns false when the view model is not in the map; after removal, a later GetPatient for
      // the same patient builds a new view model.
      return mPatients.Remove(_patient); 
    }


    #region private members
    private Patient_VM AddPatient(IPatient _patient)
    {
      Patient_VM patient = new Patient_VM(_patient, PatientDBL, DatedBL, ClassFactoryBL, DataModel, SeriesDBL);
      mPatients.Add(patient);
      return patient;
    }
    private ISeriesDBL SeriesDBL { get; }
    private IDatedBL DatedBL { get; }
    private IPatientDBL PatientDBL { get; }
    private IBLClassFactory ClassFactoryBL { get; }
    private IDataModel DataModel { get; }
    #endregion

    #region private fields
    ReadOnlyObservableCollection<Patient_VM> mReadOnlyPatients;
    ObservableCollection<Patient_VM> mPatients = new ObservableCollection<Patient_VM>();
    #endregion
  }
}
