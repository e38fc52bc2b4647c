/*
 * Holds export progress and status for the view as an IAction with change notification. Export
 * writes StatusInformation and TaskInProgress when a background export fails. Each setter raises
 * PropertyChanged, naming the property explicitly, only when the value actually changes. The
 * progress counters start at zero and the status list starts empty.
 */
namespace VM
{
   public class ExportAction : BLCommon.IAction, System.ComponentModel.INotifyPropertyChanged
   {
      // Constructors
      public ExportAction()
      {
      }

      // Public properties
      public int ProgressState
      {
         get
         {
            return mProgressState;
         }

         set
         {
            if( value != mProgressState )
            {
               mProgressState = value;
               NotifyPropertyChanged( "ProgressState" );
            }
         }
      }

      public int ProgressMax
      {
         get
         {
            return mProgressMax;
         }

         set
         {
            if( value != mProgressMax )
            {
               mProgressMax = value;
               NotifyPropertyChanged( "ProgressMax" );
            }
         }
      }

      public System.Collections.ObjectModel.ObservableCollection<string> StatusInformation
      {
         get
         {
            return mStatusInformation;
         }

         // Replacing the collection raises a notification for the new instance; edits inside the
         // existing collection are reported by the collection itself, not by this property.
         set
         {
            if( value != mStatusInformation )
            {
               mStatusInformation = value;
               NotifyPropertyChanged( "StatusInformation" );
            }
         }
      }

      public bool TaskInProgress
      {
         get
         {
            return mTaskInProgress;
         }
         set
         {
            // Assigning the same value again raises no second event, so views see changes of state
            // rather than each assignment.
            if( value != mTaskInProgress)
            {
               mTaskInProgress = value;
               NotifyPropertyChanged( "TaskInProgress" );
            }
         }
      }


      public void Step()
      {
         throw new System.NotSupportedException();
      }

      public void IncreaseMaxBy( int _i )
      {
         throw new System.NotSupportedException();
      }

      public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

      // Utility
      private void NotifyPropertyChanged( [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "" )
      {
         PropertyChanged?.Invoke( this, new System.ComponentModel.PropertyChangedEventArgs( propertyName ) );
      }

      private bool mTaskInProgress = false;
      private int mProgressMax = 0;
      private int mProgressState = 0;

      /// <summary>
      /// Starts non-null, so views can bind to the status list before any export runs.
      /// </summary>
      private System.Collections.ObjectModel.ObservableCollection<string> mStatusInformation = new System.Collections.ObjectModel.ObservableCollection<string>();
   }
}
