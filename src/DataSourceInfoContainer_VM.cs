/*
 * Keeps an observable list of DataSourceInfo_VM wrappers in step with the sources of one
 * DM.IDataSourceInfoContainer. The constructor subscribes to the container's change, add and both
 * removal events through EventTools wrappers, then seeds the list from the container's current
 * Sources. Added and removed sources reach SourceAdded and SourceRemoved, which pass them to
 * AddSource and RemoveSource, the only writers of mDataSources. Views read the list through the
 * read-only DataSources wrapper, so they see every change but cannot edit it.
 */
using System.Linq;

namespace VM
{
   public class DataSourceInfoContainer_VM : System.ComponentModel.INotifyPropertyChanged
   {
      public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

      // Public
      public DataSourceInfoContainer_VM( DM.IDataSourceInfoContainer _data_source_info_container )
      {
         // DataObject is set once here through its private setter, and every handler compares the
         // event sender against it.
         DataObject = _data_source_info_container;
         DataObject.PropertyChanged += Usuals.EventTools.PropertyChangedEventHandlerDispatched( ContainerPropertyChanged );
         DataObject.SourceAdded += Usuals.EventTools.EventHandlerDispatched<Usuals.EventTools.AddedEventArgs<DM.IDataSourceInfo>>( SourceAdded );
         DataObject.NotLastSourceRemoved += Usuals.EventTools.EventHandlerDispatched<Usuals.EventTools.RemovedEventArgs<DM.IDataSourceInfo>>( SourceRemoved );
         // Both removal events go to the same handler, so a source leaves the list whether or not
         // it was the container's last one.
         DataObject.LastSourceRemoved += Usuals.EventTools.EventHandlerDispatched<Usuals.EventTools.RemovedEventArgs<DM.IDataSourceInfo>>( SourceRemoved );

         // Runs after the subscriptions, and AddSource skips sources already wrapped, so a source
         // that is both present here and reported by an event is listed once.
         UpdateSources();
      }

      // Public properties
      public System.Collections.ObjectModel.ReadOnlyObservableCollection<DataSourceInfo_VM> DataSources
      {
         get
         {
            // Created on first read and then reused; the wrapper reflects later changes to
            // mDataSources, so one instance serves for the object's lifetime.
            if( mRODataSources == null )
            {
               mRODataSources = new System.Collections.ObjectModel.ReadOnlyObservableCollection<DataSourceInfo_VM>( mDataSources );
            }

            return mRODataSources;
         }
      }

      public DM.IDataSourceInfoContainer DataObject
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

      // Private
      // Event handlers
      private void ContainerPropertyChanged( object _sender, System.ComponentModel.PropertyChangedEventArgs e )
      {
         if( Usuals.EventTools.SenderEvaluate<DM.IDataSourceInfoContainer>( _sender, DataObject ) != null )
         {
            string property_name = e.PropertyName;
         }
      }

      private void SourceAdded( object sender, Usuals.EventTools.AddedEventArgs<DM.IDataSourceInfo> e )
      {
         // Events for which SenderEvaluate returns null for this container are ignored, and so are
         // events with a null payload.
         if( ( Usuals.EventTools.SenderEvaluate<DM.IDataSourceInfoContainer>( sender, DataObject ) != null ) &&
             ( e.ObjectAdded != null ) )
         {
            AddSource( e.ObjectAdded );
         }
      }

      private void SourceRemoved( object sender, Usuals.EventTools.RemovedEventArgs<DM.IDataSourceInfo> e )
      {
         if( ( Usuals.EventTools.SenderEvaluate<DM.IDataSourceInfoContainer>( sender, DataObject ) != null ) &&
             ( e.ObjectRemoved != null ) )
         {
            RemoveSource( e.ObjectRemoved );
         }
      }

      // Utility
      private void NotifyPropertyChanged( [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "" )
      {
         PropertyChanged?.Invoke( this, new System.ComponentModel.PropertyChangedEventArgs( propertyName ) );
      }

      private void UpdateSources()
      {
         if( DataObject == null )
         {
            return;
         }

         foreach( var source_info in DataObject.Sources )
         {
            if( source_info != null )
            {
               AddSource( source_info );
            }
         }
      }

      private void AddSource( DM.IDataSourceInfo _source_info )
      {
         if( _source_info == null )
         {
            return;
         }

         // Matching is by reference on the wrapped model object, so adding the same
         // IDataSourceInfo again creates no second view model.
         if( DataSources.Where( data_source => data_source.DataObject == _source_info ).FirstOrDefault() == null )
         {
            mDataSources.Add( new DataSourceInfo_VM( _source_info ) );
         }
      }

      private void RemoveSource( DM.IDataSourceInfo _source_info )
      {
         if( _source_info == null )
         {
            return;
         }

         // Removes only the first wrapper whose DataObject is this exact instance; an unknown
         // source leaves the list unchanged.
         DataSourceInfo_VM info_to_remove = DataSources.Where( data_source => data_source.DataObject == _source_info ).FirstOrDefault();
         if( info_to_remove != null )
         {
            mDataSources.Remove( info_to_remove );
         }
      }

      private DM.IDataSourceInfoContainer mDataObject = null;
      private System.Collections.ObjectModel.ObservableCollection<DataSourceInfo_VM> mDataSources = new System.Collections.ObjectModel.ObservableCollection<DataSourceInfo_VM>();
      private System.Collections.ObjectModel.ReadOnlyObservableCollection<DataSourceInfo_VM> mRODataSources = null;
   }
}
