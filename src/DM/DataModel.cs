/*
 * Keeps an in-memory model of DICOM RT objects (patients, plans, series and images, structure
 * sets, doses and RT images) read from files and folders, and keeps it in step with the disk
 * through FileSystemWatchers. Every public request and every watcher event becomes a work item
 * chained onto one task queue, so AddFile, RemoveFile and the object methods run one at a time on
 * the thread pool. The dictionaries are shared with query callers and guarded by mLock; mFiles
 * maps each read file to the object it produced, and that object's Sources decide when it leaves.
 * Objects referred to before their own file is read (the plan of a dose or RT image, the images of
 * a structure set) are created as STUB and filled in place later, keeping their DbID, and removing
 * such an object may turn it back into a stub instead.
 */
using BLCommon;
using MathNet.Spatial.Euclidean;
using NewBL;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static Usuals.EventTools;

namespace DM
{
  /// <summary>
  /// The loaded patients and their objects, filled from the DICOM files of the watched folders.
  /// Objects are linked by UIDs; each keeps the files it came from and leaves the model, with its
  /// removal event, when its last file goes. Population runs one request after the other on a
  /// worker; the events are raised there. A folder that is read is watched until it is no longer
  /// wanted, and its changed files go through the same queue.
  /// </summary>
  public class DataModel : IDataModel
  {
    /// <summary>
    /// The setup may be null; every use below is null-conditional, and UpdateDomainDM then reads
    /// nothing.
    /// </summary>
    public DataModel(SetupDM _setup_dm)
    {
      SetupDM = _setup_dm;
    }

    /// <summary>
    /// Added and removed events are raised on the queue's worker thread while mLock is held; a plan
    /// referred to by a dose or RT image is announced once, as a STUB, and not again when its own
    /// file completes it.
    /// </summary>
    public event EventHandler<AddedEventArgs<IPlan>> PlanAdded;
    public event EventHandler<RemovedEventArgs<IPlan>> PlanRemoved;
    /// <summary>
    /// Raised once per new series, after its first image has been added to it; a series that
    /// empties out leaves without an event.
    /// </summary>
    public event EventHandler<AddedEventArgs<ISeries>> SeriesAdded;
    /// <summary>
    /// Raised only for a structure set whose UID was new; a second file with the same UID only
    /// becomes another source.
    /// </summary>
    public event EventHandler<AddedEventArgs<IStructureSet>> StructureSetAdded;
    public event EventHandler<RemovedEventArgs<IStructureSet>> StructureSetRemoved;

    /// <summary>
    /// Raised after each population request, when patients may have come or gone.
    /// </summary>
    public event EventHandler DataChanged;

    /// <summary>
    /// Raised for a file that was DICOM but could not be loaded.
    /// </summary>
    public event EventHandler<AddedEventArgs<string>> LoadingError;

    public SetupDM SetupDM { get; }

    /// <summary>
    /// Progress of the population (InitializingAction, LoadingAction).
    /// </summary>
    public IAction ProgressAction { get; set; }

    #region Queries
    /// <summary>
    /// Each query copies the values under mLock, so callers get a snapshot they can enumerate while
    /// the worker keeps changing the model.
    /// </summary>
    public IReadOnlyList<Patient> Patients { get { lock (mLock) { return mPatients.Values.ToList(); } } }
    public IReadOnlyList<Plan> Plans { get { lock (mLock) { return mPlans.Values.ToList(); } } }
    public IReadOnlyList<Series> SeriesList { get { lock (mLock) { return mSeries.Values.ToList(); } } }
    public IReadOnlyList<StructureSet> StructureSets { get { lock (mLock) { return mStructureSets.Values.ToList(); } } }

    /// <summary>
    /// The object with that id, or null.
    /// </summary>
    public DataObject GetObject(long _db_id)
    {
      lock (mLock)
      {
        // Covers every registered kind, including STUB plans and images, patients and series; an
        // object read again after it left gets its old id back through Register.
        return mObjectsByID.TryGetValue(_db_id, out DataObject data_object) ? data_object : null;
      }
    }

    /// <summary>
    /// The files that objects of the model were read from.
    /// </summary>
    public IReadOnlyList<string> Files { get { lock (mLock) { return mFiles.Keys.ToList(); } } }
    #endregion Queries

    #region Population
    /// <summary>
    /// Reads every file below the paths and adds or updates the objects.
    /// </summary>
    public Task AddToDomainDM(IEnumerable<string> _paths)
    {
      // The paths are copied now, on the caller's thread, so a lazy or later-modified sequence is
      // not read on the worker.
      var paths = _paths.ToList();
      return Enqueue(token =>
      {
        // Watching starts before the scan, so files that change during a long scan are queued as
        // read-again requests behind it.
        Watch(paths);
        AddFiles(paths, token);
      });
    }

    /// <summary>
    /// Stops watching the paths and drops the files below them as sources; the folders there
    /// that were being locked are locked then.
    /// </summary>
    public Task DoNotWatchFolders(IEnumerable<string> _paths)
    {
      var paths = _paths.ToList();
      return Enqueue(token =>
      {
        // Disposes the watchers of these folders and of any watched folders below them, then drops
        // every file under them; objects whose last source goes are removed.
        RemoveFiles(paths);
        var roots = paths.Select(Root).ToList();
        // Roots are compared with the trailing separator that Root adds, so a path given with or
        // without it selects the same folder.
        SetupDM?.CompleteLocks(path => roots.Contains(Root(path)));
      });
    }

    /// <summary>
    /// Builds the model again from the unlocked watched folders and the predefined folder.
    /// </summary>
    public Task UpdateDomainDM()
    {
      return Enqueue(token =>
      {
        // Null drops every watcher and every file, so the model is emptied, with its removal
        // events, before it is filled again.
        RemoveFiles(null);
        var folders = SetupDM?.FoldersToWatch?.Folders ?? Enumerable.Empty<IFolder>();
        // The unlocked folders are picked before CompleteLocks runs below, which is given a
        // predicate selecting every folder.
        var paths = folders.Where(folder => folder.LockedState == LockedState.IS_UNLOCKED).Select(folder => folder.Path).ToList();
        if (!string.IsNullOrEmpty(SetupDM?.PredefinedFolderToWatch))
        {
          paths.Add(SetupDM.PredefinedFolderToWatch);
        }
        SetupDM?.CompleteLocks(path => true);
        Watch(paths);
        AddFiles(paths, token);
      });
    }

    /// <summary>
    /// Ends a running scan; the task completes when the queued requests have stopped.
    /// </summary>
    public Task StopPopulation()
    {
      // Cancelling the current source reaches every request queued so far, since each captured its
      // token in Enqueue; requests queued after this get the new, uncancelled source.
      lock (mQueueLock)
      {
        mCancellation.Cancel();
        mCancellation = new CancellationTokenSource();
        // The returned tail completes after all earlier requests have run; they still run, but
        // AddFiles leaves its loop at the first file after cancellation, and DataChanged is still
        // raised for each.
        return mQueue;
      }
    }

    /// <summary>
    /// Chains the work after the current tail, so requests run strictly in order on the thread
    /// pool; with TaskContinuationOptions.None a faulted predecessor does not stop the next one.
    /// </summary>
    private Task Enqueue(Action<CancellationToken> _work)
    {
      lock (mQueueLock)
      {
        // The token is taken now, not when the work runs, so StopPopulation cancels exactly the
        // requests queued before it.
        var token = mCancellation.Token;
        mQueue = mQueue.ContinueWith(_ =>
        {
          _work(token);
          // DataChanged is raised outside mLock; it is skipped when the work throws, and that
          // request's task is then faulted.
          DataChanged?.Invoke(this, EventArgs.Empty);
        }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        return mQueue;
      }
    }

    private void AddFiles(List<string> _paths, CancellationToken _token)
    {
      // A path that is neither an existing folder nor an existing file adds nothing, which is how
      // a deleted path passed by ReadAgain ends up only removed.
      var files = new List<string>();
      foreach (var path in _paths)
      {
        if (Directory.Exists(path))
        {
          // The whole tree is listed before reading starts, so the progress maximum below is known
          // up front.
          files.AddRange(Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories));
        }
        else if (File.Exists(path))
        {
          files.Add(path);
        }
      }
      // Read once, so a ProgressAction replaced during the scan does not receive steps for a
      // maximum it was never given.
      var action = ProgressAction;
      if (action != null)
      {
        action.TaskInProgress = true;
        action.IncreaseMaxBy(files.Count);
      }
      foreach (var file in files)
      {
        // Checked per file; a cancelled scan still resets TaskInProgress, but its maximum keeps
        // the count of the unread files.
        if (_token.IsCancellationRequested)
        {
          break;
        }
        // Full paths make the mFiles keys match the roots that RemoveFiles compares with
        // StartsWith.
        AddFile(Path.GetFullPath(file));
        action?.Step();
      }
      if (action != null)
      {
        action.TaskInProgress = false;
      }
    }

    /// <summary>
    /// Stops watching the paths (all for null) and removes the files below them as sources.
    /// </summary>
    private void RemoveFiles(List<string> _paths)
    {
      // Root ends each path with a separator, so the root of a folder A matches files below A but
      // not those of a sibling folder A2.
      var roots = _paths?.Select(Root).ToList();
      List<string> files;
      lock (mLock)
      {
        // Watchers are keyed by Root too; one at or below a removed root is disposed, so no
        // further events arrive for it.
        foreach (var root in mWatchers.Keys.Where(watched => roots == null || roots.Any(root => watched.StartsWith(root, StringComparison.Ordinal))).ToList())
        {
          mWatchers[root].Dispose();
          mWatchers.Remove(root);
        }
        // The files are collected under the lock and removed one by one afterwards; RemoveFile
        // takes the lock itself for each.
        files = mFiles.Keys.Where(file => roots == null || roots.Any(root => file.StartsWith(root, StringComparison.Ordinal))).ToList();
      }
      foreach (var file in files)
      {
        RemoveFile(file);
      }
    }

    /// <summary>
    /// Example: a folder given as scans or as scans with a trailing separator both become its full
    /// path followed by exactly one separator.
    /// </summary>
    private static string Root(string _path)
    {
      return Path.GetFullPath(_path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// Watches the folders among the paths, with their subfolders.
    /// </summary>
    private void Watch(List<string> _paths)
    {
      lock (mLock)
      {
        // Only folders that exist and whose root is not watched yet get a watcher; a file path in
        // the list is read but not watched.
        foreach (var path in _paths.Where(Directory.Exists).Where(path => !mWatchers.ContainsKey(Root(path))))
        {
          // IncludeSubdirectories makes one watcher cover the whole tree, so subfolders created
          // later need no watcher of their own.
          var watcher = new FileSystemWatcher(path) { IncludeSubdirectories = true };
          // The handlers run on the watcher's threads and only queue work, so the model is still
          // changed only by the queue.
          watcher.Created += (s, e) => ReadAgain(e.FullPath);
          // A folder changes with its files; only the files are read again.
          watcher.Changed += (s, e) => { if (!Directory.Exists(e.FullPath)) ReadAgain(e.FullPath); };
          watcher.Deleted += (s, e) => ReadAgain(e.FullPath);
          // A rename is a removal of the old path and a read of the new one, as two queued
          // requests.
          watcher.Renamed += (s, e) => { ReadAgain(e.OldFullPath); ReadAgain(e.FullPath); };
          watcher.EnableRaisingEvents = true;
          mWatchers[Root(path)] = watcher;
        }
      }
    }

    /// <summary>
    /// A file (or folder) that came, changed or went below a watched folder is read again.
    /// </summary>
    private void ReadAgain(string _path)
    {
      // Normalized here so the key matches the ones AddFiles stores.
      string path = Path.GetFullPath(_path);
      Enqueue(token =>
      {
        // The three steps cover every case: RemoveFile drops the path if it was a read file,
        // RemoveFiles drops the files and watchers below it if it was a folder, and AddFiles reads
        // whatever exists there now. Example: a changed plan file is removed, so its plan turns
        // into a STUB or leaves, and is then read as new.
        RemoveFile(path);
        RemoveFiles(new List<string> { path });
        AddFiles(new List<string> { path }, token);
      });
    }

    private void RemoveFile(string _file)
    {
      lock (mLock)
      {
        if (!mFiles.TryGetValue(_file, out DataObject data_object))
        {
          return;
        }
        mFiles.Remove(_file);
        // RemoveSource reports true when the object loses its last file; only then does it leave
        // the model.
        if (data_object.Sources.RemoveSource(_file))
        {
          RemoveObject(data_object);
        }
        // Run after every file, so a patient leaves as soon as no plan, series or structure set
        // refers to it.
        RemoveEmptyPatients();
      }
    }

    private void AddFile(string _file)
    {
      lock (mLock)
      {
        // Files already recorded are skipped, so reading the same folder twice adds nothing; a
        // changed file must first be removed, as ReadAgain does.
        if (mFiles.ContainsKey(_file))
        {
          return;
        }
      }
      // The file is read outside mLock so queries are not held up by disk access; the check above
      // and the update below are separate lock sections, with the queue running one AddFile at a
      // time between them.
      DicomFile dicom_file = DicomReader.Read(_file);
      if (dicom_file == null)
      {
        // Null is taken as not DICOM: no error event is raised and the file is not recorded.
        return;
      }
      try
      {
        lock (mLock)
        {
          DicomDataset dataset = dicom_file.Dataset;
          Patient patient = GetPatient(dataset);
          DataObject data_object;
          // Modality selects the reader; any other modality counts as an image only with an image
          // position, and anything else yields null and is not recorded.
          switch (dataset.GetString(DicomTags.Modality))
          {
            case "RTPLAN":
              data_object = AddPlan(dataset, patient);
              break;
            case "RTSTRUCT":
              data_object = AddStructureSet(dataset, patient);
              break;
            case "RTDOSE":
              data_object = AddDose(dicom_file, patient);
              break;
            case "RTIMAGE":
              data_object = AddRTImage(dataset, patient);
              break;
            default:
              data_object = dataset.Contains(DicomTags.ImagePositionPatient) ? AddImage(dicom_file, patient) : null;
              break;
          }
          if (data_object != null)
          {
            // An object returned for a UID it already had gains this file as another source, so it
            // stays until each of its files has gone.
            mFiles[_file] = data_object;
            data_object.Sources.AddSource(_file);
          }
        }
      }
      catch (Exception)
      {
        // A file whose content cannot be taken in is reported, and the scan goes on.
        LoadingError?.Invoke(this, new AddedEventArgs<string>(_file));
      }
    }
    #endregion Population

    #region Objects
    /// <summary>
    /// Sets UID and DbID and enters the object in its map and in mObjectsByID. Ids are kept per
    /// type name and UID: the first Plan with UID 1.2 gets key Plan|1.2 and, with mLastID at 0, id
    /// 1; if that plan leaves and is read again it gets 1 again, while a Series with the same UID
    /// string gets its own id.
    /// </summary>
    private T Register<T>(Dictionary<string, T> _map, T _object, string _uid) where T : DataObject
    {
      _object.UID = _uid;
      // An object read again keeps its id.
      string key = typeof(T).Name + "|" + _uid;
      // The assignment inside the parentheses both stores the new id and yields it.
      _object.DbID = mIDs.TryGetValue(key, out long id) ? id : (mIDs[key] = ++mLastID);
      _map[_uid] = _object;
      mObjectsByID[_object.DbID] = _object;
      return _object;
    }

    private Patient GetPatient(DicomDataset _dataset)
    {
      // Files without a PatientID share the patient with the empty ID.
      string id = _dataset.GetString(DicomTags.PatientID) ?? "";
      if (!mPatients.TryGetValue(id, out Patient patient))
      {
        patient = Register(mPatients, new Patient { ID = id }, id);
      }
      // Each file may update name and birth date, but only with values it has; a missing tag keeps
      // the earlier one.
      patient.Name = _dataset.GetString(DicomTags.PatientName) ?? patient.Name;
      patient.BirthDate = _dataset.GetDateTime(DicomTags.PatientBirthDate, 0) ?? patient.BirthDate;
      return patient;
    }

    private FrameOfReference GetFrameOfReference(string _uid)
    {
      // Null UID means no frame; each UID gets one shared instance, which is never removed here
      // and has no DbID.
      if (_uid == null)
      {
        return null;
      }
      if (!mFramesOfReference.TryGetValue(_uid, out FrameOfReference frame_of_reference))
      {
        frame_of_reference = new FrameOfReference(_uid);
        mFramesOfReference.Add(_uid, frame_of_reference);
      }
      return frame_of_reference;
    }

    private static DateTime? GetCreationDateTime(DicomDataset _dataset)
    {
      // Instance creation date and time first, content date and time otherwise; null when neither
      // is present.
      return _dataset.GetDateTime(DicomTags.InstanceCreationDate, DicomTags.InstanceCreationTime)
        ?? _dataset.GetDateTime(DicomTags.ContentDate, DicomTags.ContentTime);
    }

    /// <summary>
    /// The plan with that UID; a plan not read yet is created as a STUB.
    /// </summary>
    private Plan GetPlan(string _uid, Patient _patient, out bool _created)
    {
      // The caller decides whether to announce a created plan: GetReferencedPlan does at once,
      // AddPlan only after filling it.
      _created = !mPlans.TryGetValue(_uid, out Plan plan);
      if (_created)
      {
        plan = Register(mPlans, new Plan { Patient = _patient }, _uid);
        plan.Completeness.CompletenessState = CompletenessStateType.STUB;
      }
      return plan;
    }

    /// <summary>
    /// The plan that a dose or an RT image refers to, created as a STUB (and announced) when it
    /// has not been read yet; null without a reference.
    /// </summary>
    private Plan GetReferencedPlan(string _uid, Patient _patient)
    {
      if (_uid == null)
      {
        return null;
      }
      Plan plan = GetPlan(_uid, _patient, out bool created);
      if (created)
      {
        PlanAdded?.Invoke(this, new AddedEventArgs<IPlan>(plan));
      }
      return plan;
    }

    private Plan AddPlan(DicomDataset _dataset, Patient _patient)
    {
      string uid = _dataset.GetString(DicomTags.SOPInstanceUID);
      Plan plan = GetPlan(uid, _patient, out bool created);
      // A second file with the UID of a complete plan does not change it; a STUB, whether made for
      // a dose, an RT image or left by a plan that lost its file, is filled in place.
      if (plan.Completeness.CompletenessState == CompletenessStateType.COMPLETE)
      {
        return plan;
      }
      // Set again because a stub carries the patient of the file that referred to it.
      plan.Patient = _patient;
      plan.Label = _dataset.GetString(DicomTags.RTPlanLabel);
      plan.Name = _dataset.GetString(DicomTags.RTPlanName);
      plan.Description = _dataset.GetString(DicomTags.RTPlanDescription);
      plan.PlanIntent = _dataset.GetString(DicomTags.PlanIntent);
      plan.PlanDateTime = _dataset.GetDateTime(DicomTags.RTPlanDate, DicomTags.RTPlanTime);
      plan.CreationDateTime = GetCreationDateTime(_dataset);
      string approval = _dataset.GetString(DicomTags.ApprovalStatus);
      if (approval != null)
      {
        // An unknown status text becomes UNKNOWN; without the tag the earlier ApprovalModule
        // stays.
        plan.ApprovalModule = new ApprovalModule
        {
          ApprovalStatus = Enum.TryParse(approval, out NewBL_ApprovalStatus status) ? status : NewBL_ApprovalStatus.UNKNOWN,
          ReviewerName = _dataset.GetString(DicomTags.ReviewerName),
          ReviewDateTime = _dataset.GetDateTime(DicomTags.ReviewDate, DicomTags.ReviewTime)
        };
      }
      var beams = _dataset.GetSequence(DicomTags.BeamSequence);
      // BeamTechniqueType is stored as the integer of the view-model enum, which Beam_VM casts
      // back.
      plan.Beams = beams.Select(beam => new Beam
      {
        Name = beam.GetString(DicomTags.BeamName),
        Number = beam.GetInt(DicomTags.BeamNumber),
        Description = beam.GetString(DicomTags.BeamDescription),
        BeamTechniqueType = (int)GetBeamTechnique(beam)
      }).ToList();
      plan.ApplicationSetups = _dataset.GetSequence(DicomTags.ApplicationSetupSequence).Select(setup => new ApplicationSetup
      {
        ApplicationSetupName = setup.GetString(DicomTags.ApplicationSetupName),
        ApplicationSetupNumber = setup.GetInt(DicomTags.ApplicationSetupNumber),
        ApplicationSetupType = setup.GetString(DicomTags.ApplicationSetupType)
      }).ToList();
      string brachy_type = _dataset.GetString(DicomTags.BrachyTreatmentType);
      // A treatment type or any application setup makes the plan BRACHY; unparsable or missing
      // type text gives UNKNOWN.
      if (brachy_type != null || plan.ApplicationSetups.Any())
      {
        plan.BrachyTreatmentType = Enum.TryParse(brachy_type, out BrachyTreatmentType brachy) ? brachy : BrachyTreatmentType.UNKNOWN;
        plan.PlanType = PlanType.BRACHY;
      }
      else if (beams.Count > 0)
      {
        // Example: beams of types ELECTRON, PHOTON, PHOTON give the sorted distinct list ELECTRON,
        // PHOTON; the stable descending order on the PHOTON test moves PHOTON first, so the text
        // is PHOTON_ELECTRON, parsed as ExternalSubtype or else UNKNOWN. A single type gives just
        // its name.
        var radiation_types = beams.Select(beam => beam.GetString(DicomTags.RadiationType)).Distinct().OrderBy(type => type).ToList();
        string radiation = string.Join("_", radiation_types.OrderByDescending(type => type == "PHOTON"));
        plan.ExternalSubtype = Enum.TryParse(radiation, out ExternalSubtype subtype) ? subtype : ExternalSubtype.UNKNOWN;
        plan.PlanType = PlanType.EXTERNAL;
      }
      else
      {
        // Neither brachy data nor beams.
        plan.PlanType = PlanType.UNKNOWN;
      }
      // Only the first referenced structure set is kept.
      plan.ReferencedStructureSetUID = _dataset.GetSequence(DicomTags.ReferencedStructureSetSequence)
        .Select(reference => reference.GetString(DicomTags.ReferencedSOPInstanceUID)).FirstOrDefault();
      // A structure set read later is linked by AddStructureSet, which looks for plans with its
      // UID.
      if (plan.ReferencedStructureSetUID != null && mStructureSets.TryGetValue(plan.ReferencedStructureSetUID, out StructureSet structure_set))
      {
        plan.StructureSet = structure_set;
      }
      // COMPLETE is set before PlanAdded, so a new plan is announced complete; a filled stub
      // raises no event here.
      plan.Completeness.CompletenessState = CompletenessStateType.COMPLETE;
      if (created)
      {
        PlanAdded?.Invoke(this, new AddedEventArgs<IPlan>(plan));
      }
      return plan;
    }

    private static VM.BeamTechniqueType_VM GetBeamTechnique(DicomDataset _beam)
    {
      // Only the first control point's rotation direction counts; CW and CC mean the gantry turns,
      // NONE or a missing value do not.
      string rotation = _beam.GetSequence(DicomTags.ControlPointSequence).Select(point => point.GetString(DicomTags.GantryRotationDirection)).FirstOrDefault();
      bool rotating = rotation == "CW" || rotation == "CC";
      // STATIC with rotation is ARC, without it STATIC; DYNAMIC with rotation is VMAT, without it
      // IMRT; any other beam type is UNKNOWN.
      switch (_beam.GetString(DicomTags.BeamType))
      {
        case "STATIC":
          return rotating ? VM.BeamTechniqueType_VM.ARC : VM.BeamTechniqueType_VM.STATIC;
        case "DYNAMIC":
          return rotating ? VM.BeamTechniqueType_VM.VMAT : VM.BeamTechniqueType_VM.IMRT;
        default:
          return VM.BeamTechniqueType_VM.UNKNOWN;
      }
    }

    private StructureSet AddStructureSet(DicomDataset _dataset, Patient _patient)
    {
      string uid = _dataset.GetString(DicomTags.SOPInstanceUID);
      // A structure set is read only once per UID; unlike plans and images it is never a stub.
      if (mStructureSets.TryGetValue(uid, out StructureSet existing))
      {
        return existing;
      }
      var structure_set = Register(mStructureSets, new StructureSet(), uid);
      structure_set.Patient = _patient;
      structure_set.Name = _dataset.GetString(DicomTags.StructureSetLabel) ?? _dataset.GetString(DicomTags.StructureSetName);
      structure_set.Description = _dataset.GetString(DicomTags.StructureSetDescription);
      structure_set.StructureSetDateTime = _dataset.GetDateTime(DicomTags.StructureSetDate, DicomTags.StructureSetTime);
      // Without creation tags the structure set's own date and time stand in.
      structure_set.CreationDateTime = GetCreationDateTime(_dataset) ?? structure_set.StructureSetDateTime;

      var referenced_uids = new List<string>();
      foreach (var frame in _dataset.GetSequence(DicomTags.ReferencedFrameOfReferenceSequence))
      {
        // The first referenced frame with a known UID becomes the frame of reference.
        structure_set.FOR = structure_set.FOR ?? GetFrameOfReference(frame.GetString(DicomTags.FrameOfReferenceUID));
        foreach (var study in frame.GetSequence(DicomTags.RTReferencedStudySequence))
          foreach (var series in study.GetSequence(DicomTags.RTReferencedSeriesSequence))
            foreach (var image in series.GetSequence(DicomTags.ContourImageSequence))
              referenced_uids.Add(image.GetString(DicomTags.ReferencedSOPInstanceUID));
      }
      structure_set.ReferencedImageUIDs = referenced_uids;
      // mStructureSetsByImage is the reverse index from image UID to the structure sets contouring
      // it, used when an image or the structure set leaves.
      foreach (var referenced_uid in referenced_uids)
      {
        if (!mStructureSetsByImage.TryGetValue(referenced_uid, out List<StructureSet> list))
        {
          mStructureSetsByImage[referenced_uid] = list = new List<StructureSet>();
        }
        list.Add(structure_set);
      }
      // Runs before the ROIs are built, so the structure set already holds its images, stubs
      // included.
      ApplyReferencedImages(structure_set);

      // Observations and contours are matched to ROIs by ROI number; with several items for one
      // number the first wins, and items without a number are kept under -1.
      var types = _dataset.GetSequence(DicomTags.RTROIObservationsSequence)
        .GroupBy(observation => observation.GetInt(DicomTags.ReferencedROINumber))
        .ToDictionary(group => group.Key ?? -1, group => group.First().GetString(DicomTags.RTROIInterpretedType));
      var contours = _dataset.GetSequence(DicomTags.ROIContourSequence)
        .GroupBy(roi_contour => roi_contour.GetInt(DicomTags.ReferencedROINumber))
        .ToDictionary(group => group.Key ?? -1, group => group.First());
      var rois = new List<IROI>();
      foreach (var roi_item in _dataset.GetSequence(DicomTags.StructureSetROISequence))
      {
        // An ROI without a number gets 0 and is then matched as 0.
        int number = roi_item.GetInt(DicomTags.ROINumber) ?? 0;
        var roi = new ROI
        {
          StructureSet = structure_set,
          Number = number,
          Name = roi_item.GetString(DicomTags.ROIName),
          InterpretedType = types.TryGetValue(number, out string type) ? type : null
        };
        if (contours.TryGetValue(number, out DicomDataset roi_contour))
        {
          double[] color = roi_contour.GetDoubles(DicomTags.ROIDisplayColor);
          // The color is used only with exactly three components; each is truncated to int.
          if (color.Length == 3)
          {
            roi.DisplayColor = Color.FromArgb((int)color[0], (int)color[1], (int)color[2]);
          }
          foreach (var contour in roi_contour.GetSequence(DicomTags.ContourSequence))
          {
            double[] data = contour.GetDoubles(DicomTags.ContourData);
            var points = new List<Point3D>();
            // Contour data are x, y, z triples and a remainder is ignored. Example: 7 values give
            // i = 0 and 3, so 2 points, and the seventh value is dropped.
            for (int i = 0; i + 2 < data.Length; i += 3)
            {
              points.Add(new Point3D(data[i], data[i + 1], data[i + 2]));
            }
            // Only the first referenced image of a contour is kept; null without one.
            string image_uid = contour.GetSequence(DicomTags.ContourImageSequence).Select(image => image.GetString(DicomTags.ReferencedSOPInstanceUID)).FirstOrDefault();
            roi.Contours.Add(new Contour(points, contour.GetString(DicomTags.ContourGeometricType), image_uid));
          }
        }
        // Set even for an ROI with no contour item, so it counts as loaded with no contours.
        roi.ContoursInitialized = true;
        rois.Add(roi);
      }
      structure_set.ROIs = rois;

      // Plans read before this structure set are linked now.
      foreach (var plan in mPlans.Values.Where(plan => plan.ReferencedStructureSetUID == uid))
      {
        plan.StructureSet = structure_set;
      }
      StructureSetAdded?.Invoke(this, new AddedEventArgs<IStructureSet>(structure_set));
      return structure_set;
    }

    /// <summary>
    /// Gives the structure set its contoured images; an image not read yet is a STUB image that
    /// becomes COMPLETE when its file is read.
    /// </summary>
    private void ApplyReferencedImages(StructureSet _structure_set)
    {
      // Each UID is resolved to the image with that UID, or to a new STUB registered in mImages,
      // and so with a DbID, but without a series; RemoveObject calls this again when an image
      // leaves, so the structure set then gets a fresh stub in its place.
      var referenced_images = _structure_set.ReferencedImageUIDs.Select(uid =>
      {
        if (!mImages.TryGetValue(uid, out Image image))
        {
          image = Register(mImages, new Image(), uid);
          image.Completeness.CompletenessState = CompletenessStateType.STUB;
        }
        return Tuple.Create(uid, (IImage)image);
      }).ToList();
      _structure_set.ApplyReferencedImages(referenced_images);
    }

    private Dose AddDose(DicomFile _file, Patient _patient)
    {
      DicomDataset dataset = _file.Dataset;
      string uid = dataset.GetString(DicomTags.SOPInstanceUID);
      if (mDoses.TryGetValue(uid, out Dose existing))
      {
        return existing;
      }
      var dose = Register(mDoses, new Dose(), uid);
      dose.FOR = GetFrameOfReference(dataset.GetString(DicomTags.FrameOfReferenceUID));
      dose.DoseType = dataset.GetString(DicomTags.DoseType);
      dose.DoseComment = dataset.GetString(DicomTags.DoseComment);
      // An unknown summation type counts as PLAN, unknown units as none.
      dose.DoseSummationType = Enum.TryParse(dataset.GetString(DicomTags.DoseSummationType), out SummationType summation) ? summation : SummationType.PLAN;
      dose.DoseUnits = Enum.TryParse(dataset.GetString(DicomTags.DoseUnits), out DoseUnits units) ? units : DoseUnits.none;
      dose.CreationDateTime = GetCreationDateTime(dataset);
      dose.ReadGeometry(dataset);
      int frames = dataset.GetInt(DicomTags.NumberOfFrames) ?? 1;
      dose.FrameOffsets = dataset.GetDoubles(DicomTags.GridFrameOffsetVector);
      // Offsets that do not give one per frame are replaced by zeros, one per frame. Example:
      // NumberOfFrames 3 with 2 offsets gives 0, 0, 0.
      if (dose.FrameOffsets.Length != frames)
      {
        dose.FrameOffsets = new double[frames];
      }
      byte[] pixels = dataset.GetBytes(DicomTags.PixelData);
      // Frames are decoded only when the reader supports the pixel data and it is present;
      // otherwise Frames is not set here.
      if (_file.PixelDataSupported && pixels != null)
      {
        dose.Frames = ReadDoseFrames(pixels, frames, dose.Rows * dose.Columns, dataset.GetInt(DicomTags.BitsAllocated) ?? 16,
          dataset.GetInt(DicomTags.PixelRepresentation) ?? 0, dataset.GetDouble(DicomTags.DoseGridScaling) ?? 1);
      }
      var plan_reference = dataset.GetSequence(DicomTags.ReferencedRTPlanSequence).FirstOrDefault();
      // The referenced beam is the first beam of the first plan reference's fraction groups; null
      // without any.
      dose.ReferencedBeamNumber = plan_reference?.GetSequence(DicomTags.ReferencedFractionGroupSequence)
        .SelectMany(group => group.GetSequence(DicomTags.ReferencedBeamSequence))
        .Select(beam => beam.GetInt(DicomTags.ReferencedBeamNumber)).FirstOrDefault();
      string plan_uid = plan_reference?.GetString(DicomTags.ReferencedSOPInstanceUID);
      // A dose whose plan has not been read creates a STUB plan, so the plan exists and holds the
      // dose either way.
      dose.Plan = GetReferencedPlan(plan_uid, _patient);
      dose.Plan?.AddDose(dose);
      return dose;
    }

    /// <summary>
    /// Frames lie one after another, each _frame_size values of _bits / 8 bytes; 32 bits are read
    /// as 4-byte integers, every other value as 2-byte, and representation 1 means signed. Example:
    /// 2-byte values, frame size 100, frame 2, i 5 give offset (2 · 100 + 5) · 2 = 410.
    /// </summary>
    private static float[][] ReadDoseFrames(byte[] _pixels, int _frames, int _frame_size, int _bits, int _representation, double _scaling)
    {
      var frames = new float[_frames][];
      int bytes = _bits / 8;
      for (int frame = 0; frame < _frames; frame++)
      {
        frames[frame] = new float[_frame_size];
        for (int i = 0; i < _frame_size; i++)
        {
          int offset = (frame * _frame_size + i) * bytes;
          // BitConverter reads in the machine's byte order; a buffer shorter than frames × size ×
          // bytes makes it throw, which AddFile reports as a loading error.
          double stored = bytes == 4
            ? (_representation == 1 ? BitConverter.ToInt32(_pixels, offset) : BitConverter.ToUInt32(_pixels, offset))
            : (_representation == 1 ? BitConverter.ToInt16(_pixels, offset) : BitConverter.ToUInt16(_pixels, offset));
          // Stored value times scaling: 1500 with scaling 0.001 gives 1.5 in the dose units.
          frames[frame][i] = (float)(stored * _scaling);
        }
      }
      return frames;
    }

    private RTImage AddRTImage(DicomDataset _dataset, Patient _patient)
    {
      string uid = _dataset.GetString(DicomTags.SOPInstanceUID);
      if (mRTImages.TryGetValue(uid, out RTImage existing))
      {
        return existing;
      }
      var rt_image = Register(mRTImages, new RTImage(), uid);
      rt_image.Label = _dataset.GetString(DicomTags.RTImageLabel);
      rt_image.Description = _dataset.GetString(DicomTags.RTImageDescription);
      rt_image.ImageType = _dataset.GetString(DicomTags.ImageType);
      rt_image.CreationDateTime = GetCreationDateTime(_dataset);
      // The beam number is read from the top level of the dataset, not from the plan reference.
      rt_image.ReferencedBeamNumber = _dataset.GetInt(DicomTags.ReferencedBeamNumber);
      // Only the first referenced plan counts; like a dose, an RT image creates a STUB plan when
      // its plan has not been read yet.
      string plan_uid = _dataset.GetSequence(DicomTags.ReferencedRTPlanSequence).Select(reference => reference.GetString(DicomTags.ReferencedSOPInstanceUID)).FirstOrDefault();
      rt_image.Plan = GetReferencedPlan(plan_uid, _patient);
      rt_image.Plan?.AddRTImage(rt_image);
      return rt_image;
    }

    private Image AddImage(DicomFile _file, Patient _patient)
    {
      DicomDataset dataset = _file.Dataset;
      string uid = dataset.GetString(DicomTags.SOPInstanceUID);
      mImages.TryGetValue(uid, out Image image);
      // A complete image is not read again; a STUB made for a structure set is filled in place, so
      // the structure set keeps the same object and its DbID.
      if (image != null && image.Completeness.CompletenessState == CompletenessStateType.COMPLETE)
      {
        return image;
      }
      // Images without a series UID share the series with the empty UID; modality, description,
      // number and frame of reference come from the first image of a series.
      string series_uid = dataset.GetString(DicomTags.SeriesInstanceUID) ?? "";
      bool new_series = !mSeries.TryGetValue(series_uid, out Series series);
      if (new_series)
      {
        series = Register(mSeries, new Series(), series_uid);
        series.Patient = _patient;
        series.Modality = dataset.GetString(DicomTags.Modality);
        series.Description = dataset.GetString(DicomTags.SeriesDescription);
        series.SeriesNumber = dataset.GetInt(DicomTags.SeriesNumber);
        series.FOR = GetFrameOfReference(dataset.GetString(DicomTags.FrameOfReferenceUID));
      }
      image = image ?? Register(mImages, new Image(), uid);
      image.Series = series;
      image.CreationDateTime = GetCreationDateTime(dataset);
      image.ReadGeometry(dataset);
      image.BitsAllocated = dataset.GetInt(DicomTags.BitsAllocated) ?? 16;
      image.PixelRepresentation = dataset.GetInt(DicomTags.PixelRepresentation) ?? 0;
      image.RescaleSlope = dataset.GetDouble(DicomTags.RescaleSlope) ?? 1;
      image.RescaleIntercept = dataset.GetDouble(DicomTags.RescaleIntercept) ?? 0;
      image.PixelData = dataset.GetBytes(DicomTags.PixelData);
      image.PixelDataSupported = _file.PixelDataSupported;
      image.Completeness.CompletenessState = CompletenessStateType.COMPLETE;
      series.AddImage(image);
      if (new_series)
      {
        // SeriesAdded comes after the first image is in the series.
        SeriesAdded?.Invoke(this, new AddedEventArgs<ISeries>(series));
      }
      return image;
    }

    /// <summary>
    /// Removes the object from its maps and undoes its links; it runs under mLock, reached from
    /// RemoveFile or RemoveStubPlan.
    /// </summary>
    private void RemoveObject(DataObject _object)
    {
      // Dropped first for every kind; the plan case puts a plan back when it turns into a stub.
      mObjectsByID.Remove(_object.DbID);
      switch (_object)
      {
        case Image image:
          mImages.Remove(image.UID);
          image.Series.RemoveImage(image);
          // An empty series leaves the model and mObjectsByID without an event.
          if (image.Series.ObjectsCount == 0)
          {
            mSeries.Remove(image.Series.UID);
            mObjectsByID.Remove(image.Series.DbID);
          }
          // Structure sets contouring this image get a new STUB for its UID, with the same DbID
          // through Register's id map.
          if (mStructureSetsByImage.TryGetValue(image.UID, out List<StructureSet> structure_sets) && structure_sets.Count > 0)
          {
            structure_sets.ForEach(ApplyReferencedImages);
          }
          break;
        case Plan plan:
          // Dose and RT image counts decide whether the plan leaves or stays as a stub holding its
          // last data.
          if (plan.NumberOfDoses > 0 || plan.RTImages.Count > 0)
          {
            // Objects still refer to the plan: it goes back to a stub.
            mObjectsByID[plan.DbID] = plan;
            plan.Completeness.CompletenessState = CompletenessStateType.STUB;
            break;
          }
          mPlans.Remove(plan.UID);
          PlanRemoved?.Invoke(this, new RemovedEventArgs<IPlan>(plan));
          break;
        case StructureSet structure_set:
          mStructureSets.Remove(structure_set.UID);
          // Stub images of this structure set with no series and no other structure set leave too;
          // images that were read stay.
          foreach (var uid in structure_set.ReferencedImageUIDs)
          {
            mStructureSetsByImage[uid].Remove(structure_set);
            if (mStructureSetsByImage[uid].Count == 0 && mImages.TryGetValue(uid, out Image stub) && stub.Series == null)
            {
              mImages.Remove(uid);
              mObjectsByID.Remove(stub.DbID);
            }
          }
          // Plans keep ReferencedStructureSetUID, so a structure set with that UID read later is
          // linked again.
          foreach (var plan in mPlans.Values.Where(plan => plan.StructureSet == structure_set))
          {
            plan.StructureSet = null;
          }
          StructureSetRemoved?.Invoke(this, new RemovedEventArgs<IStructureSet>(structure_set));
          break;
        case Dose dose:
          mDoses.Remove(dose.UID);
          // After the dose leaves its plan, a STUB plan with nothing else referring to it is
          // removed as well.
          dose.Plan?.RemoveDose(dose);
          RemoveStubPlan(dose.Plan);
          break;
        case RTImage rt_image:
          mRTImages.Remove(rt_image.UID);
          rt_image.Plan?.RemoveRTImage(rt_image);
          RemoveStubPlan(rt_image.Plan);
          break;
      }
    }

    private void RemoveStubPlan(Plan _plan)
    {
      // A complete plan is not removed here; it stays until its own file goes.
      if (_plan != null && _plan.Completeness.CompletenessState == CompletenessStateType.STUB && _plan.NumberOfDoses == 0 && _plan.RTImages.Count == 0)
      {
        RemoveObject(_plan);
      }
    }

    private void RemoveEmptyPatients()
    {
      // A patient stays while any plan, series or structure set refers to it; doses and RT images
      // count only through their plans.
      var used = new HashSet<IPatient>(mPlans.Values.Select(plan => plan.Patient)
        .Concat(mSeries.Values.Select(series => series.Patient))
        .Concat(mStructureSets.Values.Select(structure_set => structure_set.Patient)));
      foreach (var patient in mPatients.Values.Where(patient => !used.Contains(patient)).ToList())
      {
        mPatients.Remove(patient.UID);
        mObjectsByID.Remove(patient.DbID);
      }
    }
    #endregion Objects

    /// <summary>
    /// Guards every dictionary below and the id counter; events raised under it run with it held.
    /// </summary>
    private readonly object mLock = new object();
    /// <summary>
    /// Guards only mQueue and mCancellation, so queuing never waits for a running scan.
    /// </summary>
    private readonly object mQueueLock = new object();
    /// <summary>
    /// Tail of the request chain; it starts completed so the first request runs at once.
    /// </summary>
    private Task mQueue = Task.CompletedTask;
    private CancellationTokenSource mCancellation = new CancellationTokenSource();
    /// <summary>
    /// Last id handed out; ids start at 1.
    /// </summary>
    private long mLastID;
    /// <summary>
    /// Type-and-UID keys stay after their objects leave, so ids are stable across removal and
    /// re-reading.
    /// </summary>
    private readonly Dictionary<string, long> mIDs = new Dictionary<string, long>();
    /// <summary>
    /// Keyed by Root of the watched folder.
    /// </summary>
    private readonly Dictionary<string, FileSystemWatcher> mWatchers = new Dictionary<string, FileSystemWatcher>();
    /// <summary>
    /// Full file path to the object it produced; a file that produced nothing is not here and is
    /// read again by each scan.
    /// </summary>
    private readonly Dictionary<string, DataObject> mFiles = new Dictionary<string, DataObject>();
    private readonly Dictionary<long, DataObject> mObjectsByID = new Dictionary<long, DataObject>();
    private readonly Dictionary<string, Patient> mPatients = new Dictionary<string, Patient>();
    private readonly Dictionary<string, Plan> mPlans = new Dictionary<string, Plan>();
    private readonly Dictionary<string, Series> mSeries = new Dictionary<string, Series>();
    private readonly Dictionary<string, Image> mImages = new Dictionary<string, Image>();
    private readonly Dictionary<string, StructureSet> mStructureSets = new Dictionary<string, StructureSet>();
    private readonly Dictionary<string, Dose> mDoses = new Dictionary<string, Dose>();
    private readonly Dictionary<string, RTImage> mRTImages = new Dictionary<string, RTImage>();
    private readonly Dictionary<string, FrameOfReference> mFramesOfReference = new Dictionary<string, FrameOfReference>();
    /// <summary>
    /// Image UID to the structure sets whose referenced images include it.
    /// </summary>
    private readonly Dictionary<string, List<StructureSet>> mStructureSetsByImage = new Dictionary<string, List<StructureSet>>();
  }
}
