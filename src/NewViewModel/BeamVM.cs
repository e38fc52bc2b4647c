/*
 * View model for a single beam. The constructor keeps the business-layer beam and copies its name,
 * number, description, dose and image flags, and technique into bindable properties. Every setter
 * raises PropertyChanged only when the value changes. The two string setters store a separate copy
 * of a non-null value.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace VM.NewViewModel
{
    public class BeamVM : INotifyPropertyChanged
    {
        // PRIVATE DATA MEMBERS
        private string mDescription;
        private string mName;
        /// <summary>
        /// Stays 0 when the source beam has no number.
        /// </summary>
        private int mNumber;
        private bool mHasDoses;
        private bool mHasRTImage;
        private BeamTechniqueType_VM mType;

        // CTORS
        public BeamVM(NewBL.Beam _beam)
        {
            Beam = _beam; // set private that is used to update VM
            Update(Beam);
        }

        // PUBLIC PROPERTIES
        public string Name
        {
            get
            {
                return mName;
            }
            set
            {
                if (mName != value)
                {
                    // Null is stored as null; any other value is stored as a new string instance
                    // with the same content.
                    if (value != null) 
                        mName = string.Copy(value);
                    else
                        mName = null;
                    NotifyPropertyChanged("Name");
                }
            }
        }
        public int Number
        {
            get
            {
                return mNumber;
            }
            set
            {
                if (mNumber != value)
                {
                    mNumber = value;
                    NotifyPropertyChanged("Number");
                }
            }
        }
        public string Description
        {
            get
            {
                return mDescription;
            }
            set
            {
                if (mDescription != value)
                {
                    if (value != null)
                        mDescription = string.Copy(value);
                    else
                        mDescription = null;
                    NotifyPropertyChanged("Description");
                }
            }
        }
        public BeamTechniqueType_VM Technique
        {
            get
            {
                return mType;
            }
            set
            {
                if (mType != value)
                {
                    mType = value;
                    NotifyPropertyChanged("Technique");
                }
            }
        }
        public bool HasDoses
        {
            get
            {
                return mHasDoses;
            }
            set
            {
                if (value != mHasDoses)
                {
                    mHasDoses = value;
                    NotifyPropertyChanged("HasDoses");
                }
            } 
        }
        public bool HasRTImage
        {
            get
            {
                return mHasRTImage;
            }
            set
            {
                if (value != mHasRTImage)
                {
                    mHasRTImage = value;
                    NotifyPropertyChanged("HasRTImage");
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
        private NewBL.Beam Beam { get; set; }

        // PRIVATE METHODS
        private void Update(NewBL.Beam _beam)
        {
            Name = _beam.Name;
            // A null number is skipped, so Number keeps its previous value, 0 after construction.
            if (_beam.Number != null)
                Number = _beam.Number.Value;
            Description = _beam.Description;
            // The source member is HasDose, while this view model exposes it as HasDoses.
            HasDoses = _beam.HasDose;
            HasRTImage = _beam.HasRTImage;
            // The technique is converted by a direct cast from the business-layer value, with no
            // mapping step in between.
            Technique = (BeamTechniqueType_VM)_beam.BeamTechniqueType;
        }
    }
}
