/*
 * Supplies an inert IViewModel. Every flag reads false; the selection manager, the patient list
 * and the patient and plan slots read null; the object list is always empty; and the refresh
 * request does nothing. Only InformationContainer and the auto-property HasNotFolderToWatch hold
 * real state. InformationContainer starts as a new InformationContainer and raises a change
 * notification when replaced.
 */
using System.Collections.ObjectModel;

using System.ComponentModel;

using System.Runtime.CompilerServices;


using DataVirtualization;

namespace VM
{
    public class PlainViewModel : INotifyPropertyChanged, IViewModel
    {
        public bool DisplaySetupFolderHelp
        {
            get { return false; }
        }

        public bool AnyControlEnabled
        {
            get { return false; }
        }

        public bool CanCommandExecute
        {
            get { return false; }
        }


        public IInformationContainer InformationContainer
        {
            get
            {
                return mInformationContainer;
            }
            set
            {
                if (value != mInformationContainer)
                {
                    mInformationContainer = value;

                    NotifyPropertyChanged();
                }
            }
        }

        public ReadOnlyObservableCollection<object> ObjectList
        {
            get
            {
                return read_only_collection;
            }
        }

        public ISelectionManager SelectionManager
        {
            get
            {
                return null;
            }
        }
        public VirtualizingCollection<NewViewModel.PatientVM> PatientsVirtualList
        {
            get
            {
                return null;
            }
        }

        public bool HasNotFolderToWatch
        {
            get;set;
        }

        public NewViewModel.PatientVM CurrentPatient
        {
            get
            {
                return null;
            }
        }

        public NewViewModel.PatientVM OpenedPatient
        {
            get
            {
                return null;
            }
        }

        public NewViewModel.PlanVM OpenedPlan
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Reports null, neither true nor false.
        /// </summary>
        public bool? IsCurrentPatientOpened
        {
            get
            {
                return null;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Does nothing; CurrentPatient is always null, so there is nothing to refresh.
        /// </summary>
        public void ForceCurrentPatientRefresh()
        {
        }

        /// <summary>
        /// Raises PropertyChanged with the caller's name; only the InformationContainer setter uses
        /// it.
        /// </summary>
        void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        IInformationContainer mInformationContainer = new InformationContainer();
        /// <summary>
        /// Wraps a fresh collection that no other code holds, so the list can never gain items or
        /// raise change events.
        /// </summary>
        ReadOnlyObservableCollection<object> read_only_collection = 
            new ReadOnlyObservableCollection<object>(new ObservableCollection<object>());
    }
}
