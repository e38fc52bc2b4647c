/*
 * Presents one DM.IDataSourceInfo to the view as two notifying properties: the source path string
 * and whether the source is available. The constructor subscribes to the model's PropertyChanged
 * through an EventTools wrapper and then copies both values once; afterwards the handler re-copies
 * only the value whose model property changed. Data flows one way: the public setters change only
 * this view model, and nothing here writes back to DataObject.
 */
namespace VM
{
   public class DataSourceInfo_VM : System.ComponentModel.INotifyPropertyChanged
   {

      public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

      // Public

      // Constructors
      public DataSourceInfo_VM( DM.IDataSourceInfo _data_source_info )
      {
         DataObject = _data_source_info;
         DataObject.PropertyChanged += Usuals.EventTools.PropertyChangedEventHandlerDispatched( SourceInfo_PropertyChanged );

         UpdateInfo( );
         UpdateSourceAvailable( );
      }

      // Public properties
      public string SourcePathString
      {
         get
         {
            return mSourcePathString;
         }

         set
         {
            // Equal values raise no notification, so re-copying an unchanged model value stays
            // silent.
            if( value != mSourcePathString )
            {
               mSourcePathString = value;
               NotifyPropertyChanged( "SourcePathString" );
            }
         }
      }

      public DM.IDataSourceInfo DataObject
      {
         get
         {
            return mDataObject;
         }

         private set
         {
            if( value != mDataObject )
            {
               mDataObject = value;
            }
         }
      }

      public bool DataSourceAvailable
      {
         get
         {
            return mDataSourceAvailable;
         }

         set
         {
            if( value != mDataSourceAvailable )
            {
               mDataSourceAvailable = value;
               NotifyPropertyChanged( "DataSourceAvailable" );
            }
         }
      }

      // Private
      // Event handlers
      private void SourceInfo_PropertyChanged( object _sender, System.ComponentModel.PropertyChangedEventArgs e )
      {
         if( Usuals.EventTools.SenderEvaluate<DM.IDataSourceInfo>( _sender, DataObject ) != null )
         {
            // Only the model names Source and SourceAvailable trigger a refresh; any other
            // property name reaches the default case and is ignored.
            switch( e.PropertyName )
            {
               case "Source":
               {
                  UpdateInfo();
                  break;
               }

               case "SourceAvailable":
               {
                  UpdateSourceAvailable();
                  break;
               }

               default:
               {
                  break;
               }
            }
         }
      }

      // Utility
      private void NotifyPropertyChanged( [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "" )
      {
         PropertyChanged?.Invoke( this, new System.ComponentModel.PropertyChangedEventArgs( propertyName ) );
      }

      private void UpdateInfo()
      {
         // Reads DataObject directly, so it relies on the constructor having set it before the
         // first call.
         SourcePathString = DataObject.Source;
      }

      private void UpdateSourceAvailable()
      {
         DataSourceAvailable = DataObject.SourceAvailable;
      }

      private DM.IDataSourceInfo mDataObject = null;
      private string mSourcePathString = null;
      private bool mDataSourceAvailable = false;
   }
}
