/*
 * Checks the edited list of watched folders against the list the setup holds, then writes it back.
 * Paths are compared in a normalized form (FormatPath) under a comparer that ignores case only on
 * Windows, so edited and stored folders match by location rather than by spelling.
 * CheckFoldersToWatch sorts the edits into changes, UpdateLockedSince sets lock times, and
 * ApplyFoldersToWatch stores the edited list.
 */
using DM;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BL
{
  /// <summary>
  /// Rules of the watched folders: duplicates, lock times, path form and the comparison of an
  /// edited list with the stored one.
  /// </summary>
  public class FoldersBL : IFoldersBL
  {
    public FoldersBL(SetupDM _setup_dm)
    {
      mSetupDM = _setup_dm;
    }

    public ISetupDM GetSetupDM()
    {
      return mSetupDM;
    }

    public bool CanBeFoldersApplied(List<FolderInfo> _folders)
    {
      // False when two entries normalize to the same folder: on Windows "C:\Data\" and "c:\data"
      // compare equal, so 2 entries give 1 distinct path.
      return _folders.Select(folder => FormatPath(folder.Path)).Distinct(PathComparer).Count() == _folders.Count;
    }

    /// <summary>
    /// A folder that turns locked (or being locked) gets the current UTC time, an unlocked one
    /// none; the others keep their time.
    /// </summary>
    public List<FolderInfo> UpdateLockedSince(List<FolderInfo> _folders)
    {
      var stored = StoredFolders();
      return _folders.Select(folder =>
      {
        // Builds copies, so the caller's list keeps its values; the stored folder is found by
        // normalized path and stays null for a new folder.
        var updated = new FolderInfo { Name = folder.Name, Path = folder.Path, LockedState = folder.LockedState, LockedSince = folder.LockedSince };
        stored.TryGetValue(FormatPath(folder.Path), out IFolder old);
        if (folder.LockedState == (int)LockedState.IS_UNLOCKED)
        {
          updated.LockedSince = null;
        }
        else if (old == null || old.LockedState == LockedState.IS_UNLOCKED || updated.LockedSince == null)
        {
          updated.LockedSince = DateTime.UtcNow;
        }
        return updated;
      }).ToList();
    }

    public void FormatPaths(List<FolderInfo> _folders)
    {
      foreach (var folder in _folders)
      {
        // Changes the given objects in place.
        folder.Path = FormatPath(folder.Path);
      }
    }

    public FoldersState CheckFoldersToWatch(List<FolderInfo> _folders, out List<FolderInfo> _added_folders, out List<FolderInfo> _modified_folders, out List<FolderInfo> _removed_folders, out List<FolderInfo> _unlocked_folders)
    {
      var stored = StoredFolders();
      var edited = new HashSet<string>(_folders.Select(folder => FormatPath(folder.Path)), PathComparer);
      _added_folders = new List<FolderInfo>();
      _modified_folders = new List<FolderInfo>();
      _unlocked_folders = new List<FolderInfo>();
      // A stored folder counts as removed when its path is not in the edited set.
      _removed_folders = stored.Values.Where(folder => !edited.Contains(folder.Path)).Select(ToFolderInfo).ToList();
      foreach (var folder in _folders)
      {
        if (!stored.TryGetValue(FormatPath(folder.Path), out IFolder old))
        {
          _added_folders.Add(folder);
        }
        else if (old.Name != folder.Name || (int)old.LockedState != folder.LockedState)
        {
          // A folder is modified when its path matches but its name or lock state differs; a
          // change from a locked state to unlocked also lists it as unlocked.
          _modified_folders.Add(folder);
          if (folder.LockedState == (int)LockedState.IS_UNLOCKED && old.LockedState != LockedState.IS_UNLOCKED)
          {
            _unlocked_folders.Add(folder);
          }
        }
      }
      // A removal outranks an addition, an addition outranks a modification, and a list with none
      // of these gives YES_NO_DL_PROBLEM.
      if (_removed_folders.Count > 0)
      {
        return FoldersState.REBUILD;
      }
      if (_added_folders.Count > 0)
      {
        return FoldersState.YES_YES;
      }
      return _modified_folders.Count > 0 ? FoldersState.YES_NO : FoldersState.YES_NO_DL_PROBLEM;
    }

    public void ApplyFoldersToWatch(List<FolderInfo> _folders, List<FolderInfo> _added_folders, List<FolderInfo> _modified_folders, List<FolderInfo> _removed_folders)
    {
      // The whole edited list replaces the stored one, with normalized paths and the lock times as
      // given.
      mSetupDM.SetFoldersToWatch(_folders.Select(folder => new Folder
      {
        Name = folder.Name,
        Path = FormatPath(folder.Path),
        LockedState = (LockedState)folder.LockedState,
        LockedSince = folder.LockedSince
      }));
    }

    private Dictionary<string, IFolder> StoredFolders()
    {
      var stored = new Dictionary<string, IFolder>(PathComparer);
      foreach (var folder in mSetupDM.FoldersToWatch.Folders)
      {
        // A later folder whose path normalizes the same overwrites the earlier one.
        stored[FormatPath(folder.Path)] = folder;
      }
      return stored;
    }

    private static FolderInfo ToFolderInfo(IFolder _folder)
    {
      return new FolderInfo { Name = _folder.Name, Path = _folder.Path, LockedState = (int)_folder.LockedState, LockedSince = _folder.LockedSince };
    }

    private static string FormatPath(string _path)
    {
      // GetFullPath resolves a relative path against the current directory. Trailing separators
      // are trimmed except on a root, so "C:\Data\" gives "C:\Data" while "C:\" stays as it is.
      string full = Path.GetFullPath(_path);
      string root = Path.GetPathRoot(full);
      return full.Length > root.Length ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : full;
    }

    private static StringComparer PathComparer
    {
      get { return OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal; }
    }

    private readonly SetupDM mSetupDM;
  }
}
