/*
 * Tests how FoldersBL classifies edits of the watched-folder list and stores them, and how
 * DataModel follows them. Apply runs UpdateLockedSince, FormatPaths, CheckFoldersToWatch and
 * ApplyFoldersToWatch on one list; this persists the folders to setup.json and raises
 * FoldersToWatchUpdated. DataModel builds patients and plans from the unlocked folders and drops a
 * folder's objects through DoNotWatchFolders. AddToDomainDM reads folders again. Files in watched
 * and predefined folders are followed until those folders are no longer watched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BL;
using DM;
using VM.Commands;
using VM.FoldersSetup;
using Xunit;

namespace VM.Tests
{
  public class FoldersTests
  {
    /// <summary>
    /// Builds a folder entry whose locked state is stored as the enum's int value; the defaults
    /// give an unlocked folder named F.
    /// </summary>
    private static FolderInfo Info(string _path, LockedState _state = LockedState.IS_UNLOCKED, string _name = "F")
    {
      return new FolderInfo { Name = _name, Path = _path, LockedState = (int)_state };
    }

    private static FoldersBL Apply(SetupDM _setup_dm, params FolderInfo[] _folders)
    {
      var folders_bl = new FoldersBL(_setup_dm);
      // The list returned by UpdateLockedSince, not the input, is the one formatted, checked and
      // applied; the unlocked folders are not used.
      var list = folders_bl.UpdateLockedSince(_folders.ToList());
      folders_bl.FormatPaths(list);
      folders_bl.CheckFoldersToWatch(list, out var added, out var modified, out var removed, out var unlocked);
      folders_bl.ApplyFoldersToWatch(list, added, modified, removed);
      return folders_bl;
    }

    [Fact]
    public void CheckFoldersToWatchSendsEachEditDownItsBranch()
    {
      using var temp = new TempFolder();
      var setup_dm = new SetupDM(temp.Sub("setup.json"));
      string a = temp.Sub("a"), b = temp.Sub("b");
      var folders_bl = Apply(setup_dm, Info(a), Info(b, LockedState.IS_LOCKED));

      // A path and the same path with a trailing separator count as one folder, so the pair cannot
      // be applied.
      Assert.False(folders_bl.CanBeFoldersApplied(new List<FolderInfo> { Info(a), Info(a + Path.DirectorySeparatorChar) }));
      Assert.True(folders_bl.CanBeFoldersApplied(new List<FolderInfo> { Info(a), Info(b) }));

      // Checks only compare against the applied a/b configuration and store nothing, so every
      // later check below is measured against it. Repeating the applied list unchanged yields
      // YES_NO_DL_PROBLEM.
      Assert.Equal(FoldersState.YES_NO_DL_PROBLEM, folders_bl.CheckFoldersToWatch(new List<FolderInfo> { Info(a), Info(b, LockedState.IS_LOCKED) }, out var added, out var modified, out var removed, out var unlocked));

      string c = temp.Sub("c");
      // Adding c alone gives YES_YES with c as the single added folder.
      Assert.Equal(FoldersState.YES_YES, folders_bl.CheckFoldersToWatch(new List<FolderInfo> { Info(a), Info(b, LockedState.IS_LOCKED), Info(c) }, out added, out modified, out removed, out unlocked));
      Assert.Equal(c, Assert.Single(added).Path);

      // Changing the lock state of both folders (a being locked, b unlocked) gives YES_NO: both
      // are modified, b is also listed as unlocked, and nothing is added.
      Assert.Equal(FoldersState.YES_NO, folders_bl.CheckFoldersToWatch(new List<FolderInfo> { Info(a, LockedState.IS_BEEING_LOCKED), Info(b) }, out added, out modified, out removed, out unlocked));
      Assert.Equal(new[] { a, b }, modified.Select(f => f.Path));
      Assert.Equal(b, Assert.Single(unlocked).Path);
      Assert.Empty(added);

      // Dropping a folder forces REBUILD, with b reported as removed.
      Assert.Equal(FoldersState.REBUILD, folders_bl.CheckFoldersToWatch(new List<FolderInfo> { Info(a) }, out added, out modified, out removed, out unlocked));
      Assert.Equal(b, Assert.Single(removed).Path);

      // Replacing a by c also forces REBUILD, with c added and a removed.
      Assert.Equal(FoldersState.REBUILD, folders_bl.CheckFoldersToWatch(new List<FolderInfo> { Info(c), Info(b, LockedState.IS_LOCKED) }, out added, out modified, out removed, out unlocked));
      Assert.Equal((c, a), (Assert.Single(added).Path, Assert.Single(removed).Path));
    }

    [Fact]
    public async Task AppliedFoldersAreStoredInUtcAndRebuildTheDomainFromTheUnlockedOnes()
    {
      using var temp = new TempFolder();
      new TestPatient(temp.Sub("open"), "P1").WriteCT();
      new TestPatient(temp.Sub("locked"), "P2").WriteCT();
      var setup_dm = new SetupDM(temp.Sub("setup.json"));
      int updates = 0;
      // Counts the notifications raised by the single apply below.
      setup_dm.FoldersToWatchUpdated += (s, e) => updates++;
      var before = DateTime.UtcNow;

      Apply(setup_dm, Info(temp.Sub("open"), _name: "Open"), Info(temp.Sub("locked"), LockedState.IS_LOCKED, "Locked"));

      Assert.Equal(1, updates);
      // A fresh SetupDM reads the file the apply wrote, showing that the folders were persisted in
      // their given order.
      var read_back = new SetupDM(temp.Sub("setup.json")).FoldersToWatch.Folders.ToList();
      Assert.Equal(new[] { "Open", "Locked" }, read_back.Select(f => f.Name));
      Assert.Null(read_back[0].LockedSince);
      // Only the locked folder gets LockedSince, set during the apply; the window allows one
      // second on each side.
      Assert.InRange(read_back[1].LockedSince.Value.ToUniversalTime(), before.AddSeconds(-1), DateTime.UtcNow.AddSeconds(1));

      var data_model = new DataModel(setup_dm);
      // The domain is built from the unlocked folder only, so the locked folder's patient P2 is
      // absent.
      await data_model.UpdateDomainDM();
      Assert.Equal("P1", Assert.Single(data_model.Patients).ID);
    }

    [Fact]
    public void SetLockedStateCommandTogglesBetweenSettledAndPendingStates()
    {
      // The cast gives the null argument a type so the ISelectFolder constructor is chosen; no
      // dialog is needed here.
      var folder = new Folder_VM((VM.Services_UI.ISelectFolder)null) { LockedState = LockedState_VM.IS_UNLOCEKED };
      var command = new SetLockedStateCommand();

      // Executing on a settled state moves it to the matching pending state, and executing on a
      // pending state returns it to the settled one.
      command.Execute(folder);
      Assert.Equal(LockedState_VM.WILL_BE_LOCKED, folder.LockedState);
      command.Execute(folder);
      Assert.Equal(LockedState_VM.IS_UNLOCEKED, folder.LockedState);

      folder.LockedState = LockedState_VM.IS_LOCKED;
      command.Execute(folder);
      Assert.Equal(LockedState_VM.WILL_BE_UNLOCKED, folder.LockedState);
      // A pending unlock already maps to the unlocked state in the data model.
      Assert.Equal(DM.LockedState.IS_UNLOCKED, Folder_VM.ConvertLockedStateFromVmToDm(folder.LockedState));
    }

    [Fact]
    public async Task ALockCompletesAndCanBeUndoneWhichReadsTheFolderAgain()
    {
      using var temp = new TempFolder();
      new TestPatient(temp.Sub("data")).WritePlan();
      var setup_dm = new SetupDM(temp.Sub("setup.json"));
      Apply(setup_dm, Info(temp.Sub("data")));
      var data_model = new DataModel(setup_dm);
      await data_model.UpdateDomainDM();
      // The database ID is kept so the reload can be checked to return the same plan.
      long plan_id = Assert.Single(data_model.Plans).DbID;

      // The apply of a folder that will be locked, as Folders_VM makes it.
      Apply(setup_dm, Info(temp.Sub("data"), LockedState.IS_BEEING_LOCKED));
      // Completing the lock persists IS_LOCKED and drops the folder's plan from the model.
      await data_model.DoNotWatchFolders(new[] { temp.Sub("data") });
      Assert.Equal(LockedState.IS_LOCKED, new SetupDM(temp.Sub("setup.json")).FoldersToWatch.Folders.Single().LockedState);
      Assert.Empty(data_model.Plans);

      var folders_bl = new FoldersBL(setup_dm);
      // Checking the unlocked entry against the stored locked one reports the folder as unlocked.
      // Adding those paths reads the folder again, and the plan returns with its former DbID.
      folders_bl.CheckFoldersToWatch(new List<FolderInfo> { Info(temp.Sub("data")) }, out _, out _, out _, out var unlocked);
      await data_model.AddToDomainDM(unlocked.Select(folder => folder.Path));
      Assert.Equal(plan_id, Assert.Single(data_model.Plans).DbID);
    }

    [Fact]
    public async Task WatchedAndPredefinedFoldersFollowTheirFilesUntilTheyAreNoLongerWatched()
    {
      using var temp = new TempFolder();
      // The predefined folder comes from setup.json alone, not from an apply; backslashes in the
      // path are doubled for JSON.
      File.WriteAllText(temp.Sub("setup.json"), "{\"PredefinedFolderToWatch\": \"" + temp.Sub("predefined").Replace("\\", "\\\\") + "\"}");
      new TestPatient(temp.Sub("predefined"), "P0").WriteCT();
      Directory.CreateDirectory(temp.Sub("watched"));
      var setup_dm = new SetupDM(temp.Sub("setup.json"));
      // The watched folder starts empty, so the only patient at first is P0 from the predefined
      // folder.
      Apply(setup_dm, Info(temp.Sub("watched")));
      var data_model = new DataModel(setup_dm);
      await data_model.UpdateDomainDM();
      Assert.Equal("P0", Assert.Single(data_model.Patients).ID);

      new TestPatient(temp.Sub("outside")).WritePlan();
      string file = Directory.GetFiles(temp.Sub("outside")).Single();
      File.Copy(file, Path.Combine(temp.Sub("watched"), "plan.dcm"));
      // The file watcher works on another thread, so the test polls for the plan to appear and
      // then to disappear.
      Wait.Until(() => data_model.Plans.Count == 1);
      File.Delete(Path.Combine(temp.Sub("watched"), "plan.dcm"));
      Wait.Until(() => data_model.Plans.Count == 0);

      await data_model.DoNotWatchFolders(new[] { temp.Sub("watched") });
      File.Copy(file, Path.Combine(temp.Sub("watched"), "plan.dcm"));
      // After the folder is no longer watched, the copy is given time to be noticed.
      // StopPopulation is awaited before checking that the plan stayed out.
      System.Threading.Thread.Sleep(300);
      await data_model.StopPopulation();
      Assert.Empty(data_model.Plans);
    }
  }
}
