/*
 * Read-only-style view model for an application setup. The constructor stores the business-layer
 * object and copies its name, number and type into bindable properties. Each setter raises
 * PropertyChanged only when the value actually differs.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace VM.NewViewModel
{
    public class ApplicationSetupVM : INotifyPropertyChanged
    {
        // PRIVATE DATA MEMBERS
        private string mApplicationSetupType;
        /// <summary>
        /// Stays 0 when the source number is null.
        /// </summary>
        private int mApplicationSetupNumber;
        private string mApplicationSetupName;

        // CTORS
        public ApplicationSetupVM(NewBL.ApplicationSetup _application_setup)
        {
            ApplicationSetup = _application_setup;
            // Runs inside the constructor, where no handler can be attached yet, so the copied
            // values raise no notifications.
            Update(ApplicationSetup);
        }

        // PUBLIC PROPERTIES
        public string ApplicationSetupName
        {
            get
            {
                return mApplicationSetupName;
            }
            set
            {
                if (value != mApplicationSetupName)
                {
                    mApplicationSetupName = value;
                    NotifyPropertyChanged("ApplicationSetupName");
                }
            }
        }
        public int ApplicationSetupNumber
        {
            get
            {
                return mApplicationSetupNumber;
            }
            set
            {
                if (value != mApplicationSetupNumber)
                {
                    mApplicationSetupNumber = value;
                    NotifyPropertyChanged("ApplicationSetupNumber");
                }
            }
        }
        public string ApplicationSetupType
        {
            get
            {
                return mApplicationSetupType;
            }
            set
            {
                if (value != mApplicationSetupType)
                {
                    mApplicationSetupType = value;
                    NotifyPropertyChanged("ApplicationSetupType");
                }
            }
        }

        // INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises nothing when no handler is attached; the setters pass the property name
        /// explicitly.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        // PRIVATE PROPERTIES
        private NewBL.ApplicationSetup ApplicationSetup { get; set; }

        // PRIVATE METHODS
        private void Update(NewBL.ApplicationSetup _application_setup)
        {
            ApplicationSetupName = _application_setup.ApplicationSetupName;
            // A null source number is skipped, so the property keeps its previous value, which is
            // 0 right after construction.
            if (_application_setup.ApplicationSetupNumber != null)
                ApplicationSetupNumber = _application_setup.ApplicationSetupNumber.Value;
            ApplicationSetupType = _application_setup.ApplicationSetupType;
        }
    }
}
