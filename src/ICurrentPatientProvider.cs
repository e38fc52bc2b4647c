/*
 * Exposes the current patient and whether it is opened, and takes the opened patient or plan as
 * untyped objects.
 */
using System.ComponentModel;
using VM.NewViewModel;

namespace VM
{
    public interface ICurrentPatientProvider : INotifyPropertyChanged
    {
        PatientVM CurrentPatient { get; }
        /// <summary>
        /// This is nullable, so a third value besides opened and not opened can be reported.
        /// </summary>
        bool? IsCurrentPatientOpened { get; }

        void SetOpenedPatient(object _opened_patient);        
        void SetOpenedPlan(object _opened_plan);
    }    
}
