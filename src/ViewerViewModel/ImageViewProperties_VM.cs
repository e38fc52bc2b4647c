/*
 * Holds view-wide settings shared by an image view and its child views: the coordinate system,
 * dose colour palette, frame of reference and plan. Each setter raises PropertyChanged only when
 * the value differs. CoordinateSystem also reports its previous value.
 */
using DM;
using MathNet.Spatial.Euclidean;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Usuals;

namespace VM.ViewerViewModel
{
    /// <summary>
    /// Contains general data that applies for image view,
    /// and its child view.
    /// </summary>
    public class ImageViewProperties_VM : IImageViewProperties_VM, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public CoordinateSystem CoordinateSystem
        {
            get
            {
                return mCoordinateSystem;
            }
            set
            {
                if (mCoordinateSystem != value)
                {
                    // The old value stays null when no coordinate system was set before, so
                    // listeners receive null as the old value on the first assignment.
                    CoordinateSystem old_value = null;
                    if (mCoordinateSystem != null)
                    {
                        // A new CoordinateSystem is built from the current one before
                        // mCoordinateSystem is overwritten, so the event carries a separate old
                        // object rather than the field reference.
                        old_value = new CoordinateSystem(mCoordinateSystem);
                    }
                    mCoordinateSystem = value;

                    // Listeners that only read PropertyName still work, since the extended
                    // arguments are raised through the same PropertyChanged event.
                    NotifyPropertyChangedTwoParams("CoordinateSystem", old_value, value);
                }
            }
        }
        public ColorPalette DoseColorPalette
        {
            get
            {
                return mDoseColorPalette;
            }
            set
            {
                if(mDoseColorPalette!=value)
                {
                    mDoseColorPalette = value;
                    NotifyPropertyChanged("DoseColorPalette");
                }
            }
        }
        public IFrameOfReference FrameOfReference
        {
            get
            {
                return mFrameOfReference;
            }
            set
            {
                if (mFrameOfReference != value)
                {
                    mFrameOfReference = value;
                    NotifyPropertyChanged("FrameOfReference");
                }
            }
        }
        public IPlan Plan
        {
            get
            {
                return mPlan;
            }
            set
            {
                if(mPlan!= value)
                {
                    mPlan = value;
                    NotifyPropertyChanged("Plan");
                }
            }
        }

        private void NotifyPropertyChanged([CallerMemberName]string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Generic, so the old and new values keep their static type in the event arguments.
        /// </summary>
        private void NotifyPropertyChangedTwoParams<T>(string _propertyName,T _oldvalue, T _newvalue)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedExtendedEventArgs<T>(_propertyName,_oldvalue, _newvalue));
        }
        private CoordinateSystem mCoordinateSystem;
        private ColorPalette mDoseColorPalette;
        private IFrameOfReference mFrameOfReference;
        private IPlan mPlan;
    }
}
