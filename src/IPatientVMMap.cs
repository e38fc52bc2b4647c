/*
 * Registry of patient view models, looked up by patient or by plan. Removal reports success as a
 * bool.
 */
using System.Collections.ObjectModel;
using DM;

namespace VM
{
    public interface IPatientVMMap
    {
        ReadOnlyObservableCollection<Patient_VM> Patients { get; }
        Patient_VM GetPatient(IPatient _patient);
        Patient_VM GetPatient(IPlan _plan);
        bool RemovePatient(Patient_VM _patient);
    }
}
