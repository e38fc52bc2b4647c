/*
 * Builds view models for the doses of a plan. Doses_VM subscribes to the plan's DoseAdded and
 * DoseRemoved events, seeds itself from the plan's current Doses, and keeps an observable list of
 * Dose_VM objects paired with a model-to-view-model dictionary; after each event it recomputes a
 * count text and the latest dose time. Each Dose_VM mirrors one DM.IDose into notifying string and
 * time properties, wraps the dose's data source container when there is one, and refreshes the
 * affected properties when the model reports a change. Summation types are shown as fixed
 * upper-case names.
 */
using System.Linq;

namespace VM
{
   public class Doses_VM : System.ComponentModel.INotifyPropertyChanged
   {
      public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

      // Constructors
      public Doses_VM( DM.IPlan _plan )
      {
         // Handlers are wrapped by EventTools before subscribing; the plan itself is not stored
         // and is only read here and in Update.
         _plan.DoseAdded += Usuals.EventTools.EventHandlerDispatched<Usuals.EventTools.AddedEventArgs<DM.IDose>>( PlanDoseAdded );
         _plan.DoseRemoved += Usuals.EventTools.EventHandlerDispatched<Usuals.EventTools.RemovedEventArgs<DM.IDose>>( PlanDoseRemoved );
         Update( _plan );
      }

      // Public properties
      public System.Collections.ObjectModel.ObservableCollection<Dose_VM> Doses
      {
         get {return mDoses;}
      }

      public string InfoString
      {
         get
         {
            return mInfoString;
         }

         set
         {
            if( value != mInfoString )
            {
               mInfoString = value;
               NotifyPropertyChanged( "InfoString" );
            }
         }
      }

      public System.Nullable<System.DateTime> DisplayDateTime
      {
         get
         {
            return mDisplayDateTime;
         }
         set
         {
            if( value != mDisplayDateTime )
            {
               mDisplayDateTime = value;
               NotifyPropertyChanged( "DisplayDateTime" );
            }
         }
      }

      // Public methods
      public void AddDose( DM.IDose _dose_dm )
      {
         // mDoseMap guards against duplicates, so a dose already present is ignored. The list and
         // the map are updated together so that RemoveDose can find the view model by its model.
         // Calling this method directly leaves InfoString and DisplayDateTime unchanged;
         // PlanDoseAdded refreshes them afterwards.
         if( !mDoseMap.ContainsKey( _dose_dm ) )
         {
            Dose_VM doseVM = new Dose_VM( _dose_dm );
            mDoses.Add( doseVM );
            mDoseMap.Add( _dose_dm, doseVM );
         }
      }

      // Private methods
      // Update
      private void Update( DM.IPlan _plan )
      {
         UpdateDoses( _plan );
         UpdateInfoString();
      }

      private void UpdateInfoString()
      {
         // Example: 0 doses gives "0 Doses", 1 gives "1 Dose" and 3 gives "3 Doses"; only a count
         // of exactly one drops the plural s.
         int dose_count = mDoses.Count();
         InfoString = dose_count.ToString() + " Dose" + (dose_count > 1 || dose_count == 0 ? "s" : "");
      }

      private void PlanDoseAdded( object sender, Usuals.EventTools.AddedEventArgs<DM.IDose> e )
      {
         AddDose( e.ObjectAdded );
         UpdateDisplayDateTime();
         UpdateInfoString();
      }

      private void PlanDoseRemoved( object sender, Usuals.EventTools.RemovedEventArgs<DM.IDose> e )
      {
         // A dose that is not in mDoseMap is ignored, but the count text and the time are still
         // recomputed.
         RemoveDose( e.ObjectRemoved );
         UpdateInfoString();
         UpdateDisplayDateTime();
      }

      private void RemoveDose( DM.IDose _dose_dm )
      {
         Dose_VM doseVM = null;
         if( mDoseMap.TryGetValue( _dose_dm, out doseVM ) )
         {
            mDoses.Remove( doseVM );
            mDoseMap.Remove( _dose_dm );
         }
      }

      private void UpdateDoses( DM.IPlan _plan_dm )
      {
         // With no dose collection nothing is added and DisplayDateTime keeps its current value;
         // Update still sets InfoString afterwards.
         if( _plan_dm.Doses == null )
         {
            return;
         }

         foreach( var dose in _plan_dm.Doses )
         {
            AddDose( dose );
         }

         UpdateDisplayDateTime();
      }

      private void UpdateDisplayDateTime()
      {
         // Picks the latest non-null DisplayDateTime across all doses. Example: times t1, null and
         // t2 with t1 < t2 give t2; an empty list or all-null times give null.
         System.Nullable<System.DateTime> displayDate = null;
         foreach( var dose in mDoses )
         {
            if( dose.DisplayDateTime != null )
            {
               if( displayDate == null || displayDate < dose.DisplayDateTime )
               {
                  displayDate = dose.DisplayDateTime;
               }
            }
         }

         DisplayDateTime = displayDate;
      }


      // Utility
      private void NotifyPropertyChanged( [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "" )
      {
         PropertyChanged?.Invoke( this, new System.ComponentModel.PropertyChangedEventArgs( propertyName ) );
      }

      // Private data members
      private System.Collections.ObjectModel.ObservableCollection<Dose_VM> mDoses = new System.Collections.ObjectModel.ObservableCollection<Dose_VM>();
      /// <summary>
      /// Keyed by model instance so RemoveDose can find the matching Dose_VM; it holds the same
      /// view models as mDoses.
      /// </summary>
      private System.Collections.Generic.Dictionary<DM.IDose, Dose_VM> mDoseMap = new System.Collections.Generic.Dictionary<DM.IDose, Dose_VM>();
      private string mInfoString = null;
      private System.Nullable<System.DateTime> mDisplayDateTime;
   }

   // -------------- Dose----------------- //

   public class Dose_VM : System.ComponentModel.INotifyPropertyChanged
   {
      public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

      // Constructors
      public Dose_VM( DM.IDose _dose )
      {
         DataObject = _dose;
         DataObject.PropertyChanged += Usuals.EventTools.PropertyChangedEventHandlerDispatched( DosePropertyChanged );
         
         // DataSources stays null for a dose without a data source container, so bindings to it
         // must allow null.
         if( DataObject.DataSourceInfoInterface != null )
         {
            DataSources = new DataSourceInfoContainer_VM( DataObject.DataSourceInfoInterface );
         }

         // Update goes through the properties, so a later change of the model is announced.
         Update( DataObject );
      }

      // Public properties
      public DataSourceInfoContainer_VM DataSources
      {
         get
         {
            return mDataSources;
         }

         set
         {
            if( value != mDataSources )
            {
               mDataSources = value;
               NotifyPropertyChanged( "DataSources" );
            }
         }
      }


      public DM.IDose DataObject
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
               NotifyPropertyChanged( "DataObject" );
            }
         }
      }

      public string InfoString
      {
         get
         {
            return mInfoString;
         }

         set
         {
            if( value != mInfoString )
            {
               mInfoString = value;
               NotifyPropertyChanged( "InfoString" );
            }
         }
      }

      public string DoseType
      {
         get
         {
            return mDoseType;
         }

         set
         {
            if( mDoseType != value )
            {
               if( value != null )
               {
                  // string.Copy stores a separate string instance. Null is kept as null, because
                  // string.Copy does not accept null.
                  mDoseType = string.Copy( value );
               }
               else
               {
                  mDoseType = null;
               }

               NotifyPropertyChanged( "DoseType" );
            }
         }
      }

      public string DoseComment
      {
         get
         {
            return mDoseComment;
         }

         set
         {
            if( mDoseComment != value )
            {
               if( value != null )
               {
                  mDoseComment = string.Copy( value );
               }
               else
               {
                  mDoseComment = null;
               }

               NotifyPropertyChanged( "DoseComment" );
            }
         }
      }

      public string DoseSummationType
      {
         get
         {
            return mDoseSummationType;
         }

         set
         {
            if( mDoseSummationType != value )
            {
               if( value != null )
               {
                  mDoseSummationType = string.Copy( value );
               }
               else
               {
                  mDoseSummationType = null;
               }

               NotifyPropertyChanged( "DoseSummationType" );
            }
         }
      }

      public bool LoadedFromSource
      {
         get
         {
            // Always true; it does not consult the model.
            return true;
         }
      }

      public System.Nullable<System.DateTime> DisplayDateTime
      {
         get
         {
            return mDisplayDateTime;
         }
         set
         {
            if( value != mDisplayDateTime )
            {
               mDisplayDateTime = value;
               NotifyPropertyChanged( "DisplayDateTime" );
            }
         }
      }      

      /// <summary>
      /// Casts the integer to DM.SummationType and reuses the enum overload, so any value that
      /// matches no listed member yields "UNKNOWN".
      /// </summary>
      public static string SumationTypeConverter( int _sumation_type )
      {
         return SumationTypeConverter( (DM.SummationType)_sumation_type );
      }

      // Private methods

      // Update
      private void Update( DM.IDose _dose )
      {
         // Each step writes through a property setter, so values equal to the current ones raise
         // no event.
         UpdateDoseType( _dose );
         UpdateDoseComment( _dose );
         UpdateDoseSummationType( _dose );
         UpdateInfoString( _dose );
         UpdateDisplayDateTime( _dose );
      }

      private void UpdateDoseType( DM.IDose _dose )
      {
         DoseType = _dose.DoseType;
      }

      private void UpdateDoseComment( DM.IDose _dose )
      {
         DoseComment = _dose.DoseComment;
      }

      private void UpdateDoseSummationType( DM.IDose _dose )
      {
         // DoseSummationType holds the converted name, not the model's raw value.
         DoseSummationType = SumationTypeConverter( _dose.DoseSummationType );
      }

      private void UpdateInfoString( DM.IDose _dose )
      {
         // Built straight from the model rather than from the cached properties, with single
         // spaces between type, comment and summation name. A null type or comment adds an empty
         // piece, and both spaces remain.
         InfoString = _dose.DoseType + " "  + _dose.DoseComment + " " + SumationTypeConverter(_dose.DoseSummationType);
      }

      private void UpdateDisplayDateTime( DM.IDose _dose )
      {
         // DisplayDateTime is the dose's creation time; Doses_VM takes the latest of these across
         // its doses.
         DisplayDateTime = _dose.CreationDateTime;
      }


      // Utility
      private static string SumationTypeConverter( DM.SummationType _sumation_type )
      {
         // Each listed enum member maps to its own name; any other value becomes "UNKNOWN".
         switch( _sumation_type )
         {
            case DM.SummationType.PLAN:
               return "PLAN";
            case DM.SummationType.MULTI_PLAN:
               return "MULTI_PLAN";
            case DM.SummationType.FRACTION:
               return "FRACTION";
            case DM.SummationType.BEAM:
               return "BEAM";
            case DM.SummationType.BRACHY:
               return "BRACHY";
            case DM.SummationType.FRACTION_SESSION:
               return "FRACTION_SESSION";
            case DM.SummationType.BEAM_SESSION:
               return "BEAM_SESSION";
            case DM.SummationType.BRACHY_SESSION:
               return "BRACHY_SESSION";
            case DM.SummationType.CONTROL_POINT:
               return "CONTROL_POINT";
            case DM.SummationType.RECORD:
               return "RECORD";
            default:
               return "UNKNOWN";
         }
      }

      private void NotifyPropertyChanged( [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "" )
      {
         PropertyChanged?.Invoke( this, new System.ComponentModel.PropertyChangedEventArgs( propertyName ) );
      }

      /// <summary>
      /// These changes refresh the properties, which notify bound text.
      /// </summary>
      private void DosePropertyChanged( object _sender, System.ComponentModel.PropertyChangedEventArgs _e )
      {
         // Continues only when SenderEvaluate returns a dose for this sender and DataObject, and
         // the update methods read that returned dose.
         DM.IDose dose = Usuals.EventTools.SenderEvaluate<DM.IDose>( _sender, DataObject );
         if( dose != null )
         {
            switch( _e.PropertyName )
            {
               // Each case refreshes its own property and then InfoString, which combines all
               // three. Changes to other model properties, the creation time included, are not
               // picked up here.
               case "DoseType":
               {
                  UpdateDoseType( dose );
                  UpdateInfoString( dose );
                  break;
               }
               case "DoseComment":
               {
                  UpdateDoseComment( dose );
                  UpdateInfoString( dose );
                  break;
               }
               case "DoseSummationType":
               {
                  UpdateDoseSummationType( dose );
                  UpdateInfoString( dose );
                  break;
               }
            }
         }
      }

      // Private data members
      private DM.IDose mDataObject = null;
      private string mDoseType = null;
      private string mDoseComment = null;
      private string mDoseSummationType = null;
      private string mInfoString = null;

      private DataSourceInfoContainer_VM mDataSources = null;
      private System.Nullable<System.DateTime> mDisplayDateTime;
   }
}
