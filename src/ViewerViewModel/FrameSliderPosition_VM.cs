/*
 * Holds the minimum, maximum and current positions of a frame slider as integers, and raises
 * PropertyChanged with the property's name whenever one of them is set to a different value.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace VM.ViewerViewModel
{
	public class FrameSliderPosition_VM : INotifyPropertyChanged
	{
		#region Private Datas
		private int mMinPosition;
		private int mMaxPosition;
		private int mCurrentPosition;

		public event PropertyChangedEventHandler PropertyChanged;
		#endregion

		#region Constructors
		public FrameSliderPosition_VM()
		{
		}
		#endregion

		#region Public Properties
		public int CurrentPosition
		{
			get { return mCurrentPosition; }
			set
			{
				// Values are stored as given: nothing keeps CurrentPosition between MinPosition
				// and MaxPosition, and setting an equal value raises no event.
				if (value != mCurrentPosition)
				{
					mCurrentPosition = value;
					NotifyPropertyChanged();
				}
			}
		}

		public int MaxPosition
		{
			get { return mMaxPosition; }
			set
			{
				if (value != mMaxPosition)
				{
					mMaxPosition = value;
					NotifyPropertyChanged();
				}
			}
		}

		public int MinPosition
		{
			get { return mMinPosition; }
			set
			{
				if (value != mMinPosition)
				{
					mMinPosition = value;
					NotifyPropertyChanged();
				}
			}
		}
		#endregion
		private void NotifyPropertyChanged([CallerMemberName]string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
