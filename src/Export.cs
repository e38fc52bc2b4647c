/*
 * Starts an export of the current selection to a folder the user picks. Execute asks for the
 * folder, then chooses one of two business-layer paths by the runtime type of the selection
 * manager. A SelectionItemsManager selection becomes item identifications grouped by root ID for
 * INewBL_Export. Any other selection becomes a plan list plus patient-grouped data objects for
 * IExportDBL. The chosen export runs on a background task, and a failure is written into the
 * supplied action; the helper methods only read SelectionManager.SelectedList and build new
 * collections.
 */
namespace VM
{
   public class Export
   {
      // Public

      // Constructors
      public Export(ISelectionManager _selection_manager)
      {
         SelectionManager = _selection_manager;
         // One token source per Export instance; its token is passed to each task that Execute
         // creates.
         ExportCancellationTokenSource = new System.Threading.CancellationTokenSource();
      }

      // Methods
      public bool Execute( VM.Services_UI.ISelectFolder _select_folder,
                           string _initial_path,
                           string _name_not_available,
                           out string _out_path,
                           BL.IExportDBL _export_dbl,
                           NewBL.INewBL_Export _export_bl,
                           BLCommon.IAction _action )
      {
         // Get path from user
         _out_path = _select_folder.GetFolderPath( _initial_path );
         // A null path from the folder dialog means the user cancelled; no task is started and the
         // out path stays null.
         if( _out_path == null )
         {
            // Treat this as a success because user chose to cancel
            return true;
         }

         System.Threading.CancellationToken token = ExportCancellationTokenSource.Token;
         // A lambda cannot capture an out parameter, so the path is copied into a local before the
         // task lambdas use it.
         string out_path_final = _out_path;
         System.Threading.Tasks.Task task = null;

         if( SelectionManager is NewViewModel.SelectionItemsManager )
         {
            // The selection is gathered here on the calling thread, before the task exists, so the
            // task works from these collections and not from the live selection.
            System.Collections.Generic.Dictionary<long, System.Collections.Generic.HashSet<NewBL.IItemIdentification>> export_items = GetItemsToExport();
            task = new System.Threading.Tasks.Task( () => { _export_bl.Export( export_items, out_path_final, _name_not_available, _action ); }, token );
         }
         else
         {
            System.Collections.Generic.IList<DM.IPlan> plan_list = GetPlansToExport();
            // The plan list and the patient-grouped data are built separately, and IExportDBL
            // receives both.
            System.Collections.Generic.Dictionary<DM.IPatient, System.Collections.Generic.HashSet<DM.IDataCommon>> data_common_dict = GetDataCommonToExport();
            task = new System.Threading.Tasks.Task( () => { _export_dbl.Export( plan_list, data_common_dict, out_path_final, _name_not_available, _action ); }, token );
         }

         // Execute returns without waiting for the task. An export that fails reports its error
         // through the action's status lines.
         task.Start();
         task.ContinueWith( failed_task =>
         {
            if( _action != null )
            {
               // Replaces the whole status collection with one line holding the innermost
               // exception's message, then clears TaskInProgress; with a null action nothing is
               // reported here.
               _action.StatusInformation = new System.Collections.ObjectModel.ObservableCollection<string> { failed_task.Exception.GetBaseException().Message };
               _action.TaskInProgress = false;
            }
         }, System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted );
         // Execute returns true on every path, so the result does not tell whether the export
         // succeeded.
         return true;
      }

      // Private
      private ISelectionManager SelectionManager { get; set; }
      private System.Threading.CancellationTokenSource ExportCancellationTokenSource { get; set; }

      // Methods
      private System.Collections.Generic.IList<DM.IPlan> GetPlansToExport()
      {
         System.Collections.Generic.IList<DM.IPlan> plan_list = new System.Collections.Generic.List<DM.IPlan>();
         // Only Plan_VM entries contribute; other selected objects are skipped, and selection
         // order is kept.
         foreach( object selectableObject in SelectionManager.SelectedList )
         {
            Plan_VM plan = selectableObject as Plan_VM;
            if( plan != null )
            {
               plan_list.Add( plan.DataObject );
            }
         }

         return plan_list;
      }

      private NewBL.IItemIdentification GetItemIdentification( NewViewModel.ISelectionItem _selection_item )
      {
         // Starts from the item's own ID; only Plan and StructureSet nodes translate it with
         // GetDbID.
         NewBL.ItemType itemType = NewBL.ItemType.None;
         long idToUse = _selection_item.ID;
         NewBL.NewBL_PlanID planId = new NewBL.NewBL_PlanID();
         switch( _selection_item.Type )
         {
            case NewBL.NodeType.None :
            {
               itemType = NewBL.ItemType.None;
               break;
            }

            case NewBL.NodeType.Plan :
            {
               idToUse = planId.GetDbID( idToUse );
               // The stub test uses the original selection ID, not the translated database ID.
               if( planId.IsStub( _selection_item.ID ) )
               {
                  itemType = NewBL.ItemType.PlanStub;
               }
               else
               {
                  itemType = NewBL.ItemType.Plan;
               }

               break;
            }

            case NewBL.NodeType.Record :
            {
               itemType = NewBL.ItemType.Record;
               break;
            }

            case NewBL.NodeType.StructureSet :
            {
               itemType = NewBL.ItemType.StructureSet;
               idToUse = planId.GetDbID( idToUse );
               break;
            }

            case NewBL.NodeType.Dose :
            {
               itemType = NewBL.ItemType.Dose;
               break;
            }

            case NewBL.NodeType.Image :
            {
               itemType = NewBL.ItemType.Image;
               break;
            }

            case NewBL.NodeType.Beam :
            {
               itemType = NewBL.ItemType.Beam;
               break;
            }

            // Node types without a case, such as Folder or RootPatient, become Unknown;
            // GetItemsToExport filters those out before calling.
            default :
            {
               itemType = NewBL.ItemType.Unknown;
               break;
            }
         }

         return new NewBL.ItemIdentification( idToUse, itemType );
      }

      private System.Collections.Generic.Dictionary<long, System.Collections.Generic.HashSet<NewBL.IItemIdentification>> GetItemsToExport()
      {
         System.Collections.Generic.Dictionary<long, System.Collections.Generic.HashSet<NewBL.IItemIdentification>> retVal = new System.Collections.Generic.Dictionary<long, System.Collections.Generic.HashSet<NewBL.IItemIdentification>>();
         // The foreach casts each entry to ISelectionItem, so this runs only in the
         // SelectionItemsManager branch of Execute.
         foreach( NewViewModel.ISelectionItem selectable_object in SelectionManager.SelectedList )
         {
            if( (selectable_object.Type != NewBL.NodeType.None) &&
                (selectable_object.Type != NewBL.NodeType.Folder) &&
                (selectable_object.Type != NewBL.NodeType.RootPatient ) )
            {
               // Items are grouped by RootID, and the first item of a root creates its set.
               if( !retVal.ContainsKey( selectable_object.RootID ) )
               {
                  retVal.Add( selectable_object.RootID, new System.Collections.Generic.HashSet<NewBL.IItemIdentification>() );
               }

               System.Collections.Generic.HashSet<NewBL.IItemIdentification> itemSet = retVal[selectable_object.RootID];
               NewBL.IItemIdentification item = GetItemIdentification( selectable_object );
               itemSet.Add( item );
            }
         }

         return retVal;
      }

      private System.Collections.Generic.Dictionary<DM.IPatient, System.Collections.Generic.HashSet<DM.IDataCommon>> GetDataCommonToExport()
      {
         System.Collections.Generic.Dictionary<DM.IPatient, System.Collections.Generic.HashSet<DM.IDataCommon>> dataCommonDict =
            new System.Collections.Generic.Dictionary<DM.IPatient, System.Collections.Generic.HashSet<DM.IDataCommon>>();
         // Entries are grouped by patient, and only series and structure set view models
         // contribute.
         foreach( ISelectable selectableObject in SelectionManager.SelectedList )
         {
            Series_VM seriesVM = (object)selectableObject as Series_VM;
            StructureSet_VM ssVM = (object)selectableObject as StructureSet_VM;
            if( seriesVM != null || ssVM != null )
            {
               DM.IPatient patient;
               if( seriesVM != null )
               {
                  patient = seriesVM.DataObject.Patient;
               }
               else
               {
                  // The structure set's patient is read through DM.IObjectCommon, and the same
                  // object is added below as DM.IDataCommon.
                  patient = ( (DM.IObjectCommon)ssVM.DataObject ).Patient;
               }

               if( !dataCommonDict.ContainsKey( patient ) )
               {
                  dataCommonDict.Add( patient, new System.Collections.Generic.HashSet<DM.IDataCommon>() );
               }

               System.Collections.Generic.HashSet<DM.IDataCommon> dataCommonHashSet = dataCommonDict[patient];
               if( ssVM != null )
               {
                  dataCommonHashSet.Add( (DM.IDataCommon)ssVM.DataObject );
               }
               else if( seriesVM != null )
               {
                  // For a series, each object in it that is a DM.IDataCommon is added and the rest
                  // are skipped.
                  foreach( var obj in seriesVM.DataObject.Objects )
                  {
                     if( obj is DM.IDataCommon )
                     {
                        dataCommonHashSet.Add( ( obj as DM.IDataCommon ) );
                     }
                  }
               }
            }
         }

         return dataCommonDict;
      }
   }
}
