/*
 * Drives the NewBL services and the new view model's selection, export and patient list against
 * DICOM files that TestPatient writes into a temporary folder and loads into a DataModel. Load
 * builds the folder, the model and the PlanDBL that each test starts from. Ask turns the
 * callback-style async methods into awaitable tasks. Selection is driven on a UiThread and polled
 * with Wait.Until, because its work finishes through continuations posted back to that thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BL;
using DM;
using NewBL;
using VM.NewViewModel;
using Xunit;

namespace VM.Tests
{
  public class NewBLTests
  {
    /// <summary>
    /// Completes the task with the first value the callback receives.
    /// TaskCompletionSource.SetResult accepts only one result, so a second callback call would
    /// throw.
    /// </summary>
    private static Task<T> Ask<T>(Action<Action<T>> _query)
    {
      var answer = new TaskCompletionSource<T>();
      _query(value => answer.SetResult(value));
      return answer.Task;
    }

    /// <summary>
    /// The writer fills the "data" subfolder before the model scans it, so the domain holds only
    /// what it wrote. The caller owns the returned TempFolder and disposes it, as each test does
    /// with using.
    /// </summary>
    private static async Task<(TempFolder, DataModel, PlanDBL)> Load(Action<string> _write)
    {
      var temp = new TempFolder();
      _write(temp.Sub("data"));
      var data_model = new DataModel(null);
      await data_model.AddToDomainDM(new[] { temp.Sub("data") });
      return (temp, data_model, new PlanDBL(data_model, null));
    }

    [Fact]
    public async Task SelectingAPatientSelectsItsTreeAndExportCopiesTheSelectedFiles()
    {
      // The patient gets the full set of files plus a separate extra CT series, which is later
      // deselected on its own.
      var (temp, data_model, plan_dbl) = await Load(folder => { var files = new TestPatient(folder); files.WriteAll(); files.WriteCT(_series: 1); });
      using var _ = temp;
      var manager = new SelectionItemsManager(new NewBL_Node(data_model));
      long patient_id = data_model.Patients.Single().DbID;
      var patient = new SelectionItem(patient_id, NodeType.Patient, patient_id);
      // The lone series is picked by its series number so it can be toggled apart from the rest of
      // the patient's tree.
      var lone_series = new SelectionItem(data_model.SeriesList.Single(s => s.SeriesNumber == 4).DbID, NodeType.Series, patient_id);

      // Selection runs on a UI-like thread, where its async continuations come back in turn.
      using var ui = new UiThread();
      ui.Run(() => { manager.SelectionToggle(patient); return 0; });
      // Toggling the patient selects its whole tree: 9 items, of which 1 plan and 5 other objects
      // are counted separately.
      Wait.Until(() => ui.Run(() => manager.SelectedList.Count) == 9);
      Assert.Equal((1, 5, true), ui.Run(() => (manager.SelectedPlansCount, manager.SelectedOtherObjectsCount, manager.IsAnySelection)));

      ui.Run(() => { manager.SelectionToggle(lone_series); return 0; });
      // Deselecting one series takes the patient out of the full selection. It becomes partially
      // selected, and the other-object count drops from 5 to 4.
      Wait.Until(() => ui.Run(() => !manager.IsSelected(patient)));
      Assert.Equal((SelectionStates_VM.PARTIALLY_SELECTED, 4), ui.Run(() => (manager.GetSelectionState(patient), manager.SelectedOtherObjectsCount)));

      var export = new Export(manager);
      var action = new ExportAction();
      // With no folder chosen, Execute still returns true but gives no output path, so nothing is
      // written. The second call targets the "out" subfolder.
      Assert.True(export.Execute(new FolderChoice(null), null, "Unknown", out string no_path, new ExportDBL(), new NewBL_Export(data_model), action));
      Assert.Null(no_path);
      Assert.True(export.Execute(new FolderChoice(temp.Sub("out")), null, "Unknown", out string out_path, new ExportDBL(), new NewBL_Export(data_model), action));
      // Export runs in the background, so the test waits for a status message and for the task to
      // stop.
      Wait.Until(() => action.StatusInformation.Count > 0 && !action.TaskInProgress);
      // Only the still-selected files are copied into a per-patient folder, so the deselected
      // series is absent. Progress ends at 7 of 7, one step per file.
      Assert.Equal(new[] { "CT00.dcm", "CT01.dcm", "CT02.dcm", "RD.dcm", "RI.dcm", "RP.dcm", "RS.dcm" },
        Directory.GetFiles(Path.Combine(out_path, "Doe_John")).Select(Path.GetFileName).OrderBy(name => name));
      Assert.Equal((7, 7), (action.ProgressState, action.ProgressMax));

      // SelectAll with false clears the selection entirely.
      ui.Run(() => { manager.SelectAll(false, null); return 0; });
      Assert.Equal((false, 0), ui.Run(() => (manager.IsAnySelection, manager.SelectedList.Count)));
    }

    [Fact]
    public async Task TheFetchFunctionsPageAndOrderThePatients()
    {
      // The patients are written in an order that is neither by name nor by ID, so any ordering
      // seen comes from the sort rules.
      var (temp, data_model, plan_dbl) = await Load(folder =>
      {
        new TestPatient(Path.Combine(folder, "1"), "B7", "Beta^Bo").WriteCT();
        new TestPatient(Path.Combine(folder, "2"), "A9", "Alpha^Al").WriteCT();
        new TestPatient(Path.Combine(folder, "3"), "C1", "Gamma^Gu").WriteCT();
      });
      using var _ = temp;
      var patients = new NewBL_Patient(data_model, plan_dbl) { SortRule = PatientSortRule.PatientName, SortDirection = SortDirection.Ascending };
      // The provider takes its count and page functions from the patient service, so the virtual
      // list sees exactly what GetCount and GetFetchRange return.
      var provider = new PatientItemsProvider(new PatientDBL(), patients, null, null, null) { GetCount = patients.GetCount, GetFetchRange = patients.GetFetchRange };

      Assert.Equal(3, provider.FetchCount());
      Assert.Equal(new[] { "Alpha^Al", "Beta^Bo" }, patients.GetFetchRange(0, 2).Select(p => p.Name));
      // A page that runs past the end returns only what remains: start 2 with size 2 gives just
      // the third patient.
      Assert.Equal(new[] { "Gamma^Gu" }, patients.GetFetchRange(2, 2).Select(p => p.Name));
      var virtual_list = new DataVirtualization.VirtualizingCollection<PatientVM>(provider);
      int resets = 0;
      virtual_list.CollectionChanged += (s, e) => resets++;
      Assert.Equal(3, virtual_list.Count);
      new TestPatient(temp.Sub("more"), "D4", "Delta^Di").WriteCT();
      await data_model.AddToDomainDM(new[] { temp.Sub("more") });
      // After a fourth patient is loaded, UpdateCollection raises the count to 4 and raises
      // CollectionChanged once.
      virtual_list.UpdateCollection();
      Assert.Equal((4, 1), (virtual_list.Count, resets));
      patients.SortRule = PatientSortRule.PatientID;
      patients.SortDirection = SortDirection.Descending;
      // Descending by ID, D4, C1 and B7 come first, so A9 falls outside the first three.
      Assert.Equal(new[] { "D4", "C1", "B7" }, patients.GetFetchRange(0, 3).Select(p => p.PersonID));
      // The rule offered for the name starts descending.
      var by_name = SortRule_VM.GetSortRulesList().Single(rule => rule.Rule == PatientSortRule.PatientName);
      (patients.SortRule, patients.SortDirection) = (by_name.Rule, by_name.SortDirection);
      // Descending by name puts Gamma and Delta ahead of Beta and Alpha.
      Assert.Equal(new[] { "Gamma^Gu", "Delta^Di" }, patients.GetFetchRange(0, 2).Select(p => p.Name));
    }

    [Fact]
    public async Task APlanReadOnlyThroughItsDoseHasAStubIdThatRoundTrips()
    {
      // Only a dose file is written, so the plan is known to the model only through that dose.
      var (temp, data_model, plan_dbl) = await Load(folder => new TestPatient(folder).WriteDose());
      using var _ = temp;
      long patient_id = data_model.Patients.Single().DbID;
      var plan_bl = new NewBL.NewBL_Plan(data_model, plan_dbl);

      var plan = (await Ask<System.Collections.Generic.IEnumerable<NewBL.Plan>>(callback => new NewBL_Patient(data_model, plan_dbl).GetPlansAsync(patient_id, callback))).Single();

      var plan_id = new NewBL_PlanID();
      // Such a plan gets a stub ID. GetDbID recovers from it the database ID of the model's single
      // plan.
      Assert.True(plan_id.IsStub(plan.ID));
      Assert.Equal(data_model.Plans.Single().DbID, plan_id.GetDbID(plan.ID));
      // A stub plan counts as incomplete and cannot be opened, yet HasAnyDoseAsync still reports
      // its dose.
      Assert.False(plan_bl.IsPlanCompleted(plan.ID));
      Assert.Equal(NewBL_CanOpenPlanState.NOT_AVAILABLE, await Ask<NewBL_CanOpenPlanState>(callback => plan_bl.CanOpenPlanStateAsync(plan.ID, callback)));
      Assert.True(await Ask<bool?>(callback => plan_bl.HasAnyDoseAsync(plan.ID, callback)));
      // The patient's All_Data children hold no CalcSum node for this plan.
      var all_data = await new NewBL_Node(data_model).GetChildrenAsync(patient_id, NodeType.All_Data);
      Assert.DoesNotContain(all_data, child => child.Item2 == NodeType.CalcSum);
    }

    [Fact]
    public async Task PatientAndPlanQueriesAnswerThroughTheirCallbacks()
    {
      var (temp, data_model, plan_dbl) = await Load(folder => new TestPatient(folder).WriteAll());
      using var _ = temp;
      long patient_id = data_model.Patients.Single().DbID;
      var patient_bl = new NewBL_Patient(data_model, plan_dbl);
      var plan_bl = new NewBL.NewBL_Plan(data_model, plan_dbl);
      // GetPlanID turns the model plan into the ID that the plan service methods take.
      long plan_id = NewBL_Base.GetPlanID(data_model.Plans.Single());

      Assert.Equal(1, await Ask<int?>(callback => patient_bl.GetPlanCountAsync(patient_id, callback)));
      Assert.Equal(new DateTime(2024, 1, 4, 12, 0, 0), await Ask<DateTime?>(callback => patient_bl.GetPatientNewestPlanDateTimeAsync(patient_id, callback)));
      Assert.Equal(new DateTime(1970, 1, 1), await Ask<DateTime?>(callback => patient_bl.GetPatientBornDateAsync(patient_id, callback)));
      // With a full plan present, the patient's state is PLAN_TO_OPEN, unlike the stub plan, which
      // gives NOT_AVAILABLE.
      Assert.Equal(CanOpenPatientPlanState.PLAN_TO_OPEN, await Ask<CanOpenPatientPlanState>(callback => patient_bl.CanOpenPatientPlanStateAsync(patient_id, callback)));
      Assert.Equal("PHYSICAL", (await Ask<System.Collections.Generic.IEnumerable<NewBL.Dose>>(callback => patient_bl.GetDosesAsync(patient_id, callback))).Single().DoseType);
      Assert.Equal("SS1", (await Ask<NewBL.StructureSet>(callback => plan_bl.GetStructureSetAsync(plan_id, callback))).Name);
      Assert.Equal(NewBL_ReferencedImagesState.ALL_IMAGES_LOADED, await Ask<NewBL_ReferencedImagesState>(callback => plan_bl.GetReferencedImagesStateAsync(plan_id, callback)));
      var beams = await Ask<System.Collections.Generic.IList<Beam>>(callback => plan_bl.GetBeamsForPlanAsync(plan_id, callback));
      // Beams come back in number order, and none has a dose of its own.
      Assert.Equal(new[] { ("AP", 1, false), ("Arc", 2, false) }, beams.Select(b => (b.Name, b.Number.Value, b.HasDose)));
      // GetPlanType maps the integer DM plan type and external subtype to the view model's plan
      // type.
      Assert.Equal(PlanType_VM.EXTERNAL_PHOTON, plan_bl.GetPlanType((int)DM.PlanType.EXTERNAL, (int)ExternalSubtype.PHOTON, 0));
    }
  }
}
