/*
 * Holds the list of folders shown in the folders setup window and passes accepted edits to the
 * business layer. The constructor loads the folders from the setup data model. When editing is not
 * allowed, it also listens weakly for FoldersToWatchUpdated and reloads the read-only list each
 * time that fires. Every Folder_VM in the list is subscribed to FolderVMChanged, which recomputes
 * IsChanged through FoldersBL.CheckFoldersToWatch, and IsChanged decides whether the apply command
 * is enabled. Applying validates the list, closes the window, and then lets SetFoldersToWatch pick
 * which host callbacks to invoke based on the resulting FoldersState.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using BL;
using BLCommon;
using DM;
using VM.Commands;
using VM.Services_UI;
using static Usuals.EventTools;
using Log;

namespace VM.FoldersSetup
{
  public class Folders_VM : INotifyPropertyChanged
  {
    /// <summary>
    /// These callbacks are invoked without null checks, so the host must assign each one before the
    /// action that uses it runs.
    /// </summary>
    public Action Close { private get; set; }
    public Action UpdateDomainDM { private get; set; }
    public ProcessPathsDelegate AddToDomainDM { private get; set; }
    public ProcessPathsDelegate DoNotWatchFolders { private get; set; }
    public Func<Task> StopPopulation { private get; set; }

    public void CloseWindow()
    {
      LogManager.GetLogger()?.Info("User action: Close folders setup window");
      Close();
    }

    public void Add(IFolder _folder)
    {
      // Each wrapped folder takes on the window's CanBeChanged.
      Add(new Folder_VM(_folder, FolderServices){CanBeChanged = CanBeChanged});
    }

		public void Add()
    {
      string path = FolderServices.GetFolderPath(null);

      if (path == null)
        return; // Add folder dialog window was canceled

      // The folder has no data object, and Name and Path are set before Add subscribes to it, so
      // those two changes never reach FolderVMChanged. Add sets IsChanged directly instead.
      var folder = new Folder_VM(FolderServices){CanBeChanged = CanBeChanged};

      folder.Name = "New Folder";
      folder.Path = path;

      string user_action = $"User action: Add folder '{folder.Name}' '{folder.Path}' ";
      LogManager.GetLogger()?.Info(user_action);

      Add(folder);
      // Selecting the new folder also enables the remove command when the list is editable.
      SelectedItem = folder;
    }

    public void Remove(Folder_VM _selected_item)
    {
      if (RemoveFolder(_selected_item))
        IsChanged = true;
    }

    public void Remove()
    {
      string user_action = $"User action: Remove folder '{SelectedItem.Name}' '{SelectedItem.Path}' ";
      LogManager.GetLogger()?.Info(user_action);

		  Remove(SelectedItem);
    }

		public async Task ApplyChangedFolders()
    {
      var folders = GetFolderInfos(this);

      // When the check fails, the problem is reported through FoldersAreDuplicated, the window
      // stays open and IsChanged keeps its value.
      if ( !FoldersBL.CanBeFoldersApplied(folders))
			{
			  FolderServices.FoldersAreDuplicated();
			  return;
      }

      // IsChanged is reset and the window is closed before the await, so the apply work continues
      // after the window is gone.
      IsChanged = false;

      LogManager.GetLogger()?.Info("User action: Apply folders changes");

      CloseWindow();    
      await SetFoldersToWatch(folders);
    }

    public ReadOnlyObservableCollection<Folder_VM> Folders
    {
      // Each read returns a new read-only wrapper over the same collection, so later additions and
      // removals show through it.
      get { return new ReadOnlyObservableCollection<Folder_VM>(mFolders); }
    }

    public Folders_VM(IFoldersBL _folders_bl, ISelectFolder _folder_services, bool _can_be_changed)
    {
      FolderServices = _folder_services;
      RemoveSelectedItemCmd = new SimpleCommand(Remove);
      AddFolderCmd = new SimpleCommand(Add);
      AddFolderCmd.CanExecuteCommand = _can_be_changed;
      CloseWindowCmd = new SimpleCommand(CloseWindow);
      // A read-only window can be closed too.
      CloseWindowCmd.CanExecuteCommand = true;
      ApplyChangedFoldersCmd = new SimpleAsyncCommand(ApplyChangedFolders);
      ApplyChangedFoldersCmd.CanExecuteCommand = _can_be_changed;
      CanBeChanged = _can_be_changed;
      FoldersBL = _folders_bl;

      // When there is no setup data, DataObject stays null and Update leaves the list empty.
      if (FoldersBL.GetSetupDM() != null)
      {
        DataObject = FoldersBL.GetSetupDM().FoldersToWatch;

        if (!CanBeChanged)
        {
          // Only read-only windows subscribe to reload events. The handler is also stored in a
          // field, so it lives as long as this view model.
          mEventHandler_FoldersToWatchUpdated = EventHandlerDispatched<EventArgs>(Folders_VM_FoldersToWatchUpdated);
          WeakEventManager<ISetupDM, EventArgs>.AddHandler(FoldersBL.GetSetupDM(), "FoldersToWatchUpdated", mEventHandler_FoldersToWatchUpdated);
        }
      }

      Update(DataObject);
      // Update goes through Add, which sets IsChanged to true; resetting it here means a freshly
      // loaded list starts out unchanged.
      IsChanged = false;
    }
    
    void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
    {
      if (PropertyChanged != null)
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }

    void Update(IFolders _folders)
    {
      // RemoveFolder also detaches FolderVMChanged, so discarded entries stop reporting changes.
      foreach (var folder in mFolders.ToList()) // We need a copy of the collection because it can be changed during the loop
        RemoveFolder(folder);

      // Without setup data the list stays empty.
      if (_folders == null)
        return;
      foreach (var folder in _folders.Folders)
        Add(folder);
    }

    ISelectFolder FolderServices { get; set; }
    private bool CanBeChanged { get; }

    void Add(Folder_VM _folder)
    {
      // The handler is attached before the folder enters the list, so any later change to it
      // recomputes IsChanged.
      _folder.PropertyChanged += FolderVMChanged;
      mFolders.Add(_folder);
      IsChanged = true;
    }

    void FolderVMChanged(object _sender, PropertyChangedEventArgs _e)
    {
      var folder_vm = _sender as Folder_VM;

      if (folder_vm != null)
      {
        string user_action = $"User action: {_e.PropertyName} of folder '{folder_vm.Name}' '{folder_vm.Path}'  changes";
        LogManager.GetLogger()?.Info(user_action);
      }

      var folders = GetFolderInfos(this);
      // Only the returned state matters here; the out lists are left unused.
      FoldersState state = FoldersBL.CheckFoldersToWatch(
        folders,
        out var added_folders,
        out var modified_folders,
        out var removed_folders,
        out var unlocked_folders);

      // Only YES_NO_DL_PROBLEM counts as unchanged; every other state marks the list as changed.
      if (state != FoldersState.YES_NO_DL_PROBLEM)
        IsChanged = true;
      else
        IsChanged = false;
    }

    bool RemoveFolder(Folder_VM _selected_item)
    {
      // A null item or one not in the list returns false, so Remove(Folder_VM) then leaves
      // IsChanged as it is.
      if ((_selected_item == null) || ( !mFolders.Contains(_selected_item)))
        return false;

      mFolders.Remove(_selected_item);
      _selected_item.PropertyChanged -= FolderVMChanged;
      return true;
    }

    public IFolders DataObject
    {
      get { return mDataObject; }
      // Unlike the other setters, this one raises no PropertyChanged.
      private set
      {
        if (value != mDataObject)
        {
          mDataObject = value;
        }
      }
    }

    public IFoldersBL FoldersBL { get; set; }

    public bool IsChanged
    {
      get { return mIsChanged; }
      set
      {
        if (value != mIsChanged)
        {
          mIsChanged = value;
          // Apply is enabled only for an editable list that has changed. A read-only window
          // reloading through the event sets IsChanged via Add, but its apply command stays
          // disabled.
          ApplyChangedFoldersCmd.CanExecuteCommand = value && CanBeChanged;
          NotifyPropertyChanged();
        }
      }
    }

    public SimpleCommand RemoveSelectedItemCmd { get; set; }
    public SimpleCommand AddFolderCmd { get; set; }
    public SimpleCommand CloseWindowCmd { get; set; }
    public SimpleAsyncCommand ApplyChangedFoldersCmd { get; set; }

    public Folder_VM SelectedItem
    {
      get { return mSelectedItem; }
      set
      {
        if (value != mSelectedItem)
        {
          mSelectedItem = value;
          NotifyPropertyChanged();
          RemoveSelectedItemCmd.CanExecuteCommand = (mSelectedItem != null) && CanBeChanged;
        }
      }
    }

    async Task SetFoldersToWatch(List<FolderInfo> _folders)
    {
			// FormatPaths works on the list returned by UpdateLockedSince, so the state check
			// below sees stamped and formatted entries.
			var updated_folders = FoldersBL?.UpdateLockedSince(_folders);
      FoldersBL.FormatPaths(updated_folders);

			var new_state = FoldersBL.CheckFoldersToWatch(
        updated_folders,
        out var added_folders,
        out var modified_folders,
        out var removed_folders,
        out var unlocked_folders);

      // YES_YES and NO_YES add the paths of both added and unlocked folders, YES_NO adds only the
      // unlocked ones, and YES_NO_DL_PROBLEM does nothing. Any other state first awaits
      // StopPopulation and then rebuilds through UpdateDomainDM. ApplyFoldersToWatch runs as a
      // separate task, and the callbacks run only after it finishes.
      switch (new_state)
      {
        case FoldersState.YES_YES:
        case FoldersState.NO_YES:
          await Task.Factory.StartNew(() => FoldersBL.ApplyFoldersToWatch(updated_folders, added_folders, modified_folders, removed_folders));
          AddToDomainDM(GetRoots(added_folders));
          AddToDomainDM(GetRoots(unlocked_folders));
          DoNotWatchNotUnlockedFolders(updated_folders);
          break;

        case FoldersState.YES_NO:
          await Task.Factory.StartNew(() => FoldersBL.ApplyFoldersToWatch(updated_folders, added_folders, modified_folders, removed_folders));
          AddToDomainDM(GetRoots(unlocked_folders));
          DoNotWatchNotUnlockedFolders(updated_folders);
          break;

        case FoldersState.YES_NO_DL_PROBLEM:
				  break;

        default:
          await StopPopulation();
          await Task.Factory.StartNew(() => FoldersBL.ApplyFoldersToWatch(updated_folders, added_folders, modified_folders, removed_folders));
          UpdateDomainDM();
          break;
      }
    }

    List<FolderInfo> GetFolderInfos(Folders_VM _folders_vm)
    {
      var folders = new List<FolderInfo>();

      foreach (var folder_info_vm in _folders_vm.Folders)
      {
        FolderInfo folder = new FolderInfo();

        folder.Name = folder_info_vm.Name;
        folder.Path = folder_info_vm.Path;
        // The locked state is stored as the integer of the data-model enum. LockedSince is
        // converted back to UTC because the Folder_VM getter returns local time.
        folder.LockedState = (int)Folder_VM.ConvertLockedStateFromVmToDm(folder_info_vm.LockedState);
        folder.LockedSince = folder_info_vm.LockedSince?.ToUniversalTime();
       
        folders.Add(folder);
      }

      return folders;
    }

    private IEnumerable<string> GetRoots(IEnumerable<FolderInfo> _folders)
    {
      // Paths are produced lazily, only when the callback enumerates them.
      foreach (var folder in _folders)
        yield return folder.Path;
    }

    void DoNotWatchNotUnlockedFolders(IEnumerable<FolderInfo> _folders)
    {
      // Every folder that is not IS_UNLOCKED, meaning locked or being locked, has its path passed
      // on. The query runs when DoNotWatchFolders enumerates it.
      var paths = from folder in _folders where folder.LockedState != (int)LockedState.IS_UNLOCKED select folder.Path;
      DoNotWatchFolders(paths);
    }

    void Folders_VM_FoldersToWatchUpdated(object sender, EventArgs e)
    {
      // When the setup data is gone, DataObject becomes null and Update empties the list.
      DataObject = FoldersBL.GetSetupDM()?.FoldersToWatch;
      Update(DataObject);
    }

    IFolders mDataObject;
    private Folder_VM mSelectedItem;
    private readonly ObservableCollection<Folder_VM> mFolders = new ObservableCollection<Folder_VM>();
    public event PropertyChangedEventHandler PropertyChanged;

    private bool mIsChanged;
    private EventHandler<EventArgs> mEventHandler_FoldersToWatchUpdated;

    public delegate void ProcessPathsDelegate(IEnumerable<string> __root_paths);
  }
}
