/*
 * Wraps one folder entry as bindable properties for a view. A caller either builds it empty and
 * fills Name and Path, or builds it around an IFolder, whose values are copied in by Update and
 * refreshed whenever the data object reports a change. Each setter raises PropertyChanged only
 * when the value actually differs. ChangePathCmd asks the folder service for a new path and keeps
 * the current one when no path comes back. The two static converters map locked states between the
 * data-model and view enums.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using DM;
using Log;
using VM.Commands;
using VM.Services_UI;
using static Usuals.EventTools;

namespace VM.FoldersSetup
{
  public class Folder_VM : INotifyPropertyChanged
  {
    public Folder_VM(ISelectFolder _folder_services)
    {
      FolderServices = _folder_services;
      ChangePathCmd = new SimpleCommand(ChangePath);
      ChangePathCmd.CanExecuteCommand = true;
    }

    public Folder_VM(IFolder _folder, ISelectFolder _folder_services)
    {
      DataObject = _folder;
      // The handler is attached before the first Update, so changes the data object reports from
      // now on reach the view values.
      DataObject.PropertyChanged += PropertyChangedEventHandlerDispatched(DataObject_PropertyChanged);
      Update(DataObject);
      FolderServices = _folder_services;
      ChangePathCmd = new SimpleCommand(ChangePath);
      ChangePathCmd.CanExecuteCommand = true;
    }

    void DataObject_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
    {
      // Only a non-null result from SenderEvaluate triggers a refresh; a null result leaves every
      // view value as it was.
      IFolder folder = SenderEvaluate(_sender, DataObject);
      if (folder != null)
        Update(folder);
    }

    public bool CanBeChanged
    {
      get { return mCanBeChanged; }
      set
      {
        if (value != mCanBeChanged)
        {
          mCanBeChanged = value;
          NotifyPropertyChanged();
        }
      }
    }

    public DateTime? LockedSince
    {
      // The getter returns local time, but the setter stores whatever it is given, and the
      // equality check compares against that stored value. GetFolderInfos turns the value back
      // into UTC. A null stored value stays null.
      get { return mLockedSince?.ToLocalTime() ; }
      set
      {
        if (value != mLockedSince)
        {
          mLockedSince = value;
          NotifyPropertyChanged();
        }
      }
    }

    public LockedState_VM LockedState
    {
      get { return mLockedState; }
      set
      {
        if (value != mLockedState)
        {
          mLockedState = value;
          NotifyPropertyChanged();
        }
      }
    }

    public string Name
    {
      get { return mName; }
      set
      {
        if (value != mName)
        {
          mName = value;
          NotifyPropertyChanged();
        }
      }
    }

    public string Path
    {
      get { return mPath; }
      set
      {
        if (value != mPath)
        {
          mPath = value;
          NotifyPropertyChanged();
        }
      }
    }

		public IFolder DataObject
    {
      get { return mDataObject; }
      private set
      {
        if (value != mDataObject)
        {
          mDataObject = value;
          NotifyPropertyChanged();
        }
      }
    }

    public SimpleCommand ChangePathCmd { get; set; }

    void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
    {
      if (PropertyChanged != null)
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Each assignment raises its own PropertyChanged, so a listener such as
    /// Folders_VM.FolderVMChanged can run up to four times for one refresh.
    /// </summary>
    void Update(IFolder _folder)
    {
      LockedSince = _folder.LockedSince;
      LockedState = ConvertLockedStateFromDmToVm(_folder.LockedState);
      Name = _folder.Name;
      Path = _folder.Path;
    }

		void SetLockedSince()
    {
      LockedSince = DateTime.UtcNow;
    }

    void ChangePath()
    {
      // The current path is handed to the service as its starting point.
      string path = FolderServices.GetFolderPath(Path);

      if (path == null)
        return; // Add folder dialog window was canceled

      Path = path;
    }

    ISelectFolder FolderServices { get; set; }
    /// <summary>
    /// This direction has no case for the view-only states WILL_BE_LOCKED and WILL_BE_UNLOCKED. Any
    /// value that is not listed throws ArgumentException.
    /// </summary>
    internal static LockedState_VM ConvertLockedStateFromDmToVm(LockedState _locked_state_dm)
    {
      switch (_locked_state_dm)
      {
        case DM.LockedState.IS_LOCKED:
          return LockedState_VM.IS_LOCKED;

        case DM.LockedState.IS_UNLOCKED:
          return LockedState_VM.IS_UNLOCEKED;

        case DM.LockedState.IS_BEEING_LOCKED:
          return LockedState_VM.IS_BEEING_LOCKED;

        default:
          throw new ArgumentException();
      }
    }

    /// <summary>
    /// Pending view states collapse into data-model states: WILL_BE_UNLOCKED becomes IS_UNLOCKED
    /// and WILL_BE_LOCKED becomes IS_BEEING_LOCKED. A WILL_BE_LOCKED value that goes to the data
    /// model and back therefore returns as IS_BEEING_LOCKED.
    /// </summary>
    internal static LockedState ConvertLockedStateFromVmToDm(LockedState_VM _locked_state_)
    {
      switch (_locked_state_)
      {
        case LockedState_VM.IS_LOCKED:
          return DM.LockedState.IS_LOCKED;

        case LockedState_VM.IS_UNLOCEKED:
        case LockedState_VM.WILL_BE_UNLOCKED:
          return DM.LockedState.IS_UNLOCKED;

        case LockedState_VM.WILL_BE_LOCKED:
        case LockedState_VM.IS_BEEING_LOCKED:
          return DM.LockedState.IS_BEEING_LOCKED;

        default:
          throw new ArgumentException();
      }
    }
    DateTime? mLockedSince;
    LockedState_VM mLockedState;
    string mName;
    string mPath;
    private bool mCanBeChanged;
    IFolder mDataObject;

    public event PropertyChangedEventHandler PropertyChanged;
  }
}
