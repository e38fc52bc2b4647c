/*
 * Holds one rendered layer's image, opacity and visibility for binding, raising PropertyChanged
 * with the property's name when a value actually changes.
 */
using System;
using System.Windows.Media;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace VM.ViewerViewModel
{
	/// <summary>
	/// Result of the rendering e.g. image, opacity etc.
	/// </summary>
	public class LayerDisplayInfo_VM : INotifyPropertyChanged
	{
		#region Private Datas
		private ImageSource mImageSource;
		private Double mOpacity;
        private Visibility mIsVisible;
        #endregion

        #region Constructors
        public LayerDisplayInfo_VM()
		{
		}
		#endregion

		#region Public Properties
		public ImageSource ImageSource
		{
			get { return mImageSource; }
			set
			{
				// The image is compared by reference, so assigning a different object with equal
				// content still raises a notification.
				if (!ReferenceEquals(value, mImageSource))
				{
					mImageSource = value;
					NotifyPropertyChanged();
				}
			}
		}
		public Double Opacity
		{
			get { return mOpacity; }
			set
			{
				// Opacity starts at zero, so a new layer is fully transparent until a value is
				// set.
				if (value != mOpacity)
				{
					mOpacity = value;
					NotifyPropertyChanged();
				}
			}
		}

        public Visibility IsVisible
        {
            get
            {
                return mIsVisible;
            }

            // IsVisible starts at Visible, the default Visibility value, because the field is
            // never initialized.
            set
            {
                if(value != mIsVisible)
                {
                    mIsVisible = value;
                    NotifyPropertyChanged();
                }
            }
        }

		#endregion

		private void NotifyPropertyChanged([CallerMemberName]string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		public event PropertyChangedEventHandler PropertyChanged;
	}
}
