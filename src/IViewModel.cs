/*
 * The main view model contract: UI enablement flags, information messages, the displayed object
 * list, the current and opened patient or plan, and a forced refresh.
 */
using System.Collections.ObjectModel;

namespace VM
{
    public interface IViewModel
    {
        bool DisplaySetupFolderHelp { get; }
        bool AnyControlEnabled { get; }
        bool CanCommandExecute { get; }

        IInformationContainer InformationContainer { get; set; }
        bool HasNotFolderToWatch { get; set; }
        ReadOnlyObservableCollection<object> ObjectList { get; }
        NewViewModel.PatientVM CurrentPatient { get; }
        NewViewModel.PatientVM OpenedPatient { get; }
        NewViewModel.PlanVM OpenedPlan { get; }        
        /// <summary>
        /// This is nullable, matching ICurrentPatientProvider.
        /// </summary>
        bool? IsCurrentPatientOpened { get; }

        /// <summary>
        /// The name indicates it refreshes the current patient on demand, outside the normal change
        /// notifications.
        /// </summary>
        void ForceCurrentPatientRefresh();
    }
}
