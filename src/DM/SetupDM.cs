/*
 * Holds the application settings and the small models built from them. SetupDM reads its Settings
 * from one JSON file at construction, or keeps the defaults when the file is absent. It then
 * builds the isodose list from the stored levels. Each settings setter compares the new value with
 * the stored one, stores it and rewrites the whole file under a lock on the settings, then raises
 * PropertyChanged outside the lock. The watched folders are replaced by SetFoldersToWatch, and
 * their lock states are advanced by CompleteLocks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace DM
{
  /// <summary>
  /// One watched folder.
  /// </summary>
  public class Folder : IFolder
  {
    public event PropertyChangedEventHandler PropertyChanged;

    public string Name { get; set; }

    public string Path { get; set; }

    public LockedState LockedState
    {
      get { return mLockedState; }
      set
      {
        mLockedState = value;
        // The event fires on every assignment, even when the state is unchanged. Name, Path and
        // LockedSince raise nothing.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LockedState)));
      }
    }

    /// <summary>
    /// UTC time the folder was locked, or null.
    /// </summary>
    public DateTime? LockedSince { get; set; }

    private LockedState mLockedState;
  }

  public class Folders : IFolders
  {
    public Folders(IEnumerable<IFolder> _folders)
    {
      // The folders are copied into a new list, so later changes to the source sequence do not
      // show here; the Folder objects themselves are shared.
      mFolders = _folders.ToList();
    }

    public int Count
    {
      get { return mFolders.Count; }
    }

    IEnumerable<IFolder> IFolders.Folders
    {
      get { return mFolders; }
    }

    private readonly List<IFolder> mFolders;
  }

  /// <summary>
  /// One isodose level.
  /// </summary>
  public class IsolineDM : IIsolineDM
  {
    public event PropertyChangedEventHandler PropertyChanged;

    public Color Color { get; set; }

    public double? Value
    {
      get { return mValue; }
      set
      {
        mValue = value;
        // Only Value raises PropertyChanged on this type, and it does so on every assignment;
        // Color and Units change silently.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
      }
    }

    public DoseUnits Units { get; set; }

    private double? mValue;
  }

  /// <summary>
  /// The isodose levels of the settings and the live level that follows the mouse.
  /// </summary>
  public class IsolineSetupDM : IIsolineSetupDM
  {
    public ObservableCollection<IsolineDM> Isolines { get; } = new ObservableCollection<IsolineDM>();

    public IEnumerable<IIsolineDM> IsolinesList
    {
      get { return Isolines; }
    }

    public int Count
    {
      get { return Isolines.Count; }
    }

    /// <summary>
    /// The live level is kept apart from Isolines, so Count and IsolinesList never include it.
    /// </summary>
    public IIsolineDM LiveIsoline { get; } = new IsolineDM { Color = Color.White, Units = DoseUnits.RELATIVE };
  }

  /// <summary>
  /// The settings, kept in one JSON file: the watched folders, the licence fields, the viewer
  /// options and the isodose levels.
  /// </summary>
  public class SetupDM : ISetupDM
  {
    /// <summary>
    /// What the settings file holds.
    /// </summary>
    public class Settings
    {
      public List<Folder> Folders { get; set; } = new List<Folder>();
      public string ComputerID { get; set; }
      public string ActivationKey { get; set; }
      public LicenseManagerResponse LastRespond { get; set; }
      /// <summary>
      /// A file that omits a property keeps these initial values, since the serializer sets only
      /// the properties found in the JSON.
      /// </summary>
      public int LicenseExpiresIn { get; set; } = -1;
      public bool IsLicensePermanent { get; set; }
      public bool IsLicenseTrial { get; set; } = true;
      public int DoseDrawing { get; set; } = 1;
      public bool ROIsVisible { get; set; } = true;
      public bool UseAdditionalAbsoluteYAxis { get; set; }
      public string PredefinedFolderToWatch { get; set; }
      public string RegistrationFormURL { get; set; } = "";
      /// <summary>
      /// These four levels, in relative units, apply when there is no file or the file has no
      /// levels.
      /// </summary>
      public List<double> IsolineLevels { get; set; } = new List<double> { 95, 80, 50, 30 };
      public DoseUnits IsolineUnits { get; set; } = DoseUnits.RELATIVE;
    }

    public SetupDM(string _path)
    {
      mPath = _path;
      // Without a file, the defaults stay in memory and nothing is written until the first change
      // saves. A file holding JSON null also gives defaults, while malformed JSON makes the
      // constructor throw.
      if (File.Exists(_path))
      {
        mSettings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(_path)) ?? new Settings();
      }
      // The isodose entries are built once from the loaded levels. Later edits to
      // IsolineSetup.Isolines are not written back to the file by this class.
      foreach (double level in mSettings.IsolineLevels)
      {
        IsolineSetup.Isolines.Add(new IsolineDM { Value = level, Units = mSettings.IsolineUnits });
      }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public event EventHandler FoldersToWatchUpdated;

    public IFolders FoldersToWatch
    {
      // Each read builds a new Folders wrapper, which copies the folder list as it stands at that
      // moment.
      get { return new Folders(mSettings.Folders); }
    }

    public IsolineSetupDM IsolineSetup { get; } = new IsolineSetupDM();

    public int DoseDrawing => mSettings.DoseDrawing;

    public bool ROIsVisible => mSettings.ROIsVisible;

    public bool UseAdditionalAbsoluteYAxis => mSettings.UseAdditionalAbsoluteYAxis;

    public string PredefinedFolderToWatch => mSettings.PredefinedFolderToWatch;

    public string RegistrationFormURL => mSettings.RegistrationFormURL;

    public string ComputerID
    {
      get { return mSettings.ComputerID; }
      set { Set(value, mSettings.ComputerID, v => mSettings.ComputerID = v); }
    }

    public string ActivationKey
    {
      get { return mSettings.ActivationKey; }
      set { Set(value, mSettings.ActivationKey, v => mSettings.ActivationKey = v); }
    }

    public LicenseManagerResponse LastRespond
    {
      get { return mSettings.LastRespond; }
      set { Set(value, mSettings.LastRespond, v => mSettings.LastRespond = v); }
    }

    public int LicenseExpiresIn
    {
      get { return mSettings.LicenseExpiresIn; }
      set { Set(value, mSettings.LicenseExpiresIn, v => mSettings.LicenseExpiresIn = v); }
    }

    public bool IsLicensePermanent
    {
      get { return mSettings.IsLicensePermanent; }
      set { Set(value, mSettings.IsLicensePermanent, v => mSettings.IsLicensePermanent = v); }
    }

    public bool IsLicenseTrial
    {
      get { return mSettings.IsLicenseTrial; }
      set { Set(value, mSettings.IsLicenseTrial, v => mSettings.IsLicenseTrial = v); }
    }

    /// <summary>
    /// Stores the folders and announces the change.
    /// </summary>
    public void SetFoldersToWatch(IEnumerable<Folder> _folders)
    {
      // Saving inside the lock keeps concurrent writers from interleaving file writes. The events
      // are raised only after the lock is released.
      lock (mSettings)
      {
        mSettings.Folders = _folders.ToList();
        Save();
      }
      FoldersToWatchUpdated?.Invoke(this, EventArgs.Empty);
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FoldersToWatch)));
    }

    /// <summary>
    /// Called when the data model has taken the folders in: the folders being locked that it no
    /// longer watches are locked now, and the folders are announced.
    /// </summary>
    public void CompleteLocks(Func<string, bool> _not_watched)
    {
      lock (mSettings)
      {
        // Only folders that are in the being-locked state and whose path the callback reports as
        // not watched become locked; all other folders keep their state.
        var locked = mSettings.Folders.Where(folder => folder.LockedState == LockedState.IS_BEEING_LOCKED && _not_watched(folder.Path)).ToList();
        locked.ForEach(folder => folder.LockedState = LockedState.IS_LOCKED);
        // The file is rewritten only when at least one folder changed, but PropertyChanged is
        // raised on every call.
        if (locked.Count > 0)
        {
          Save();
        }
      }
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FoldersToWatch)));
    }

    /// <summary>
    /// An equal value, as judged by the type's default equality comparer, causes no write and no
    /// event. CallerMemberName supplies the calling property's name, for example ActivationKey. The
    /// current value is read before the lock is taken.
    /// </summary>
    private void Set<T>(T _value, T _current, Action<T> _store, [CallerMemberName] string _property_name = "")
    {
      if (!EqualityComparer<T>.Default.Equals(_value, _current))
      {
        lock (mSettings)
        {
          _store(_value);
          Save();
        }
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(_property_name));
      }
    }

    private void Save()
    {
      // GetFullPath comes first so that a bare file name resolves against the working directory.
      // Without it, GetDirectoryName would return an empty string and CreateDirectory would throw.
      Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(mPath)));
      // Every save rewrites the entire file as indented JSON.
      File.WriteAllText(mPath, JsonSerializer.Serialize(mSettings, new JsonSerializerOptions { WriteIndented = true }));
    }

    private readonly string mPath;
    /// <summary>
    /// The constructor may replace this instance with the deserialized one, which happens before
    /// any lock is taken on it.
    /// </summary>
    private readonly Settings mSettings = new Settings();
  }
}
