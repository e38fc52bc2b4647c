/*
 * Exercises GalleryViewModel against a real DataModel fed with TestPatient files. GalleryFixture
 * wires a data model, the DataFramework BL services and the gallery over a temporary setup.json.
 * Each test loads folders with AddToDomainDM or removes them with DoNotWatchFolders. It then
 * checks the gallery's lists, open and image states, filtering through VisibilityManager,
 * selection through SelectionManager, export, information entries, Release and plan reassignment.
 * Assertions follow the awaited data-model calls directly, except for export, which is polled.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BL;
using DM;
using Xunit;

namespace VM.Tests
{
  /// <summary>
  /// The gallery as the start builds it: data model, settings and the BL services.
  /// </summary>
  public class GalleryFixture : System.IDisposable
  {
    public GalleryFixture()
    {
      // Temp is created by its property initializer, which runs before this constructor body. The
      // folder therefore exists, and the synchronization context is cleared, before the setup and
      // data model are built.
      SetupDM = new SetupDM(Temp.Sub("setup.json"));
      DataModel = new DataModel(SetupDM);
      Framework = new DataFramework(DataModel, SetupDM, new InitializingAction());
      // The gallery gets the same data model and the BL services the framework built; the last
      // argument is left null.
      Gallery = new GalleryViewModel(Framework.SetupBL, DataModel, Framework.BLClassFactory, Framework.PatientDBL,
        Framework.DatedBL, Framework.PlanDBL, Framework.SeriesDBL, null);
    }

    public TempFolder Temp { get; } = new TempFolder();
    public SetupDM SetupDM { get; }
    public DataModel DataModel { get; }
    public DataFramework Framework { get; }
    public GalleryViewModel Gallery { get; }

    public void Dispose()
    {
      // Only the temporary folder is removed; the data model, framework and gallery are not
      // disposed here.
      Temp.Dispose();
    }
  }

  public class GalleryTests
  {

    [Fact]
    public async Task APopulatedPatientFillsTheGalleryLists()
    {
      using var fixture = new GalleryFixture();
      var files = new TestPatient(fixture.Temp.Sub("data"));
      files.WriteAll();
      // A second CT series (number 4, files CT10 to CT12) sits beside series 0, whose images the
      // structure set references.
      files.WriteCT(_series: 1);

      await fixture.DataModel.AddToDomainDM(new[] { fixture.Temp.Sub("data") });

      var gallery = fixture.Gallery;
      var patient = Assert.Single(gallery.PatientList);
      // The name's ^ separator shows as a space, and the patient counts its one plan.
      Assert.Equal(("Doe John", "P1", 1), (patient.FullNaturalPatientName, patient.ID, patient.PlansCount));
      var plan = Assert.Single(gallery.PlanList);
      Assert.Equal(("Prostate", PlanType_VM.EXTERNAL_PHOTON), (plan.Name, plan.PlanType));
      Assert.Equal(NewViewModel.ApprovalStatusVM.APPROVED, plan.ApprovalModule.ApprovalStatus);
      Assert.Equal((CanOpenPlanState_VM.PLAN_TO_OPEN, ReferencedImagesState_VM.ALL_REFERENCED_IMAGES_LOADED), (plan.CanOpenPlanState, plan.ReferencedImagesState));
      Assert.True(plan.HasFullDose && plan.HasRTImage);
      var dose = plan.Doses.Doses.Single();
      var changed = new System.Collections.Generic.List<string>();
      // Records property-change notifications to check that a change of the dose comment is
      // forwarded together with the InfoString that depends on it.
      dose.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
      ((Dose)dose.DataObject).DoseComment = "boost";
      ((Dose)dose.DataObject).NotifyPropertyChanged("DoseComment");
      Assert.Equal(new[] { "DoseComment", "InfoString" }, changed);
      // InfoString joins dose type, comment and summation type with spaces, here with the new
      // comment.
      Assert.Equal("PHYSICAL boost PLAN", dose.InfoString);
      Assert.Equal("SS1", plan.StructureSet.Name);
      Assert.Equal(new[] { "AP", "Arc" }, gallery.ObjectList.OfType<Beam_VM>().Select(beam => beam.Name));
      // With no filter every row is visible; a filter matching no patient hides all of them.
      Assert.All(gallery.ObjectList, row => Assert.True(gallery.VisibilityManager.IsVisible(row)));
      gallery.VisibilityManager.SetFilterText("nobody");
      Assert.DoesNotContain(gallery.ObjectList, gallery.VisibilityManager.IsVisible);
      // Only series 1 appears in the series list: number 3 + 1 = 4, with its three slices.
      var lone_series = Assert.Single(gallery.SeriesObjectList);
      Assert.Equal((4, 3, CanOpenSeriesState_VM.SERIES_TO_OPEN), (lone_series.SeriesNumber, lone_series.NumberOfObjects, lone_series.CanOpenSeriesState));
      Assert.Empty(gallery.StructureSetObjectList);
      Assert.Equal(CanOpenPatientPlanState_VM.PLAN_TO_OPEN, patient.CanOpenPlanState);
    }

    [Fact]
    public async Task APlanWithoutBeamsGetsThePlaceholderRowAndRemovedFilesRemoveTheRows()
    {
      using var fixture = new GalleryFixture();
      var files = new TestPatient(fixture.Temp.Sub("data"));
      files.WritePlan(_with_beams: false);
      files.WriteStructureSet();
      // P2 and P3 sit in subfolders of data, so the single load below reads them too.
      new TestPatient(fixture.Temp.Sub("data/2"), "P2").WritePlan();
      var brachy = new TestPatient(fixture.Temp.Sub("data/3"), "P3");
      // P3's plan has an application setup sequence instead of beams and otherwise only the common
      // elements.
      brachy.Common("RTPLAN", brachy.PlanUID).Seq(DicomTags.ApplicationSetupSequence, new DicomBuilder().Str(DicomTags.ApplicationSetupNumber, "1", "IS"))
        .Save(Path.Combine(brachy.Folder, "RP.dcm"));

      await fixture.DataModel.AddToDomainDM(new[] { fixture.Temp.Sub("data") });

      var gallery = fixture.Gallery;
      var plan = gallery.PlanList.Single(p => p.Patient.ID == "P1");
      // P1's beamless plan gets a placeholder child row; P2 contributes two beam rows and P3 one
      // application-setup row.
      Assert.Contains(gallery.ObjectList, row => row is ArtificialPlanChild_VM);
      Assert.Equal(2, gallery.ObjectList.OfType<Beam_VM>().Count());
      Assert.Single(gallery.ObjectList.OfType<ApplicationSetup_VM>());
      // No CT was written for P1, so its plan cannot open for lack of referenced images.
      Assert.Equal((CanOpenPlanState_VM.PLAN_MISSING_IMAGES, ReferencedImagesState_VM.NOT_ALL_REFERENCED_IMAGES_LOADED), (plan.CanOpenPlanState, plan.ReferencedImagesState));

      // Dropping the parent folder also removes the subfolders' objects, leaving every list empty.
      await fixture.DataModel.DoNotWatchFolders(new[] { fixture.Temp.Sub("data") });

      Assert.Empty(gallery.PlanList);
      Assert.Empty(gallery.PatientList);
      Assert.Empty(gallery.ObjectList);
    }

    [Fact]
    public async Task TheFilterNarrowsTheVisiblePatients()
    {
      using var fixture = new GalleryFixture();
      new TestPatient(fixture.Temp.Sub("a"), "P1", "Doe^John").WriteCT();
      new TestPatient(fixture.Temp.Sub("b"), "Q2", "Roe^Jane^Ann").WriteCT();
      // Loading the temporary root reads both patient subfolders.
      await fixture.DataModel.AddToDomainDM(new[] { fixture.Temp.Path });
      var gallery = fixture.Gallery;
      var doe = gallery.PatientList.Single(p => p.ID == "P1");
      var roe = gallery.PatientList.Single(p => p.ID == "Q2");

      // Space-separated terms both match P1's name or ID, but not Roe's.
      gallery.VisibilityManager.SetFilterText("doe p1");
      Assert.True(gallery.VisibilityManager.IsVisible(doe));
      Assert.False(gallery.VisibilityManager.IsVisible(roe));

      // A quoted term keeps the ^ and, case aside, matches only the name containing jane^ann.
      gallery.VisibilityManager.SetFilterText("\"jane^ann\"");
      Assert.Equal(new[] { roe }, gallery.VisibilityManager.GetVisiblePatients());

      // An empty filter shows every patient again.
      gallery.VisibilityManager.SetFilterText("");
      Assert.Equal(2, gallery.VisibilityManager.GetVisiblePatients().Count());
    }

    [Fact]
    public async Task TheFolderHintAndTheInformationPanelFollowTheSettings()
    {
      using var fixture = new GalleryFixture();
      var gallery = fixture.Gallery;
      var folders_bl = new FoldersBL(fixture.SetupDM);

      // The start reads the watched folders: none yet.
      await fixture.DataModel.UpdateDomainDM();
      // With no watched folder after the start, the gallery shows the hint to set one up. Applying
      // a folder directly through FoldersBL, with null change lists, clears both flags.
      Assert.True(gallery.HasNotFolderToWatch && gallery.DisplaySetupFolderHelp);
      folders_bl.ApplyFoldersToWatch(new System.Collections.Generic.List<FolderInfo> { new FolderInfo { Name = "F", Path = fixture.Temp.Path } }, null, null, null);
      Assert.False(gallery.HasNotFolderToWatch || gallery.DisplaySetupFolderHelp);

      gallery.DisplayDatabaseError(ErrorWarning_VM.UNEXPECTED_LOADING_ERROR);
      // A repeated error of the same kind adds no second entry, so three calls with two kinds give
      // two database-error entries beside one no-database entry.
      gallery.DisplayDatabaseError(ErrorWarning_VM.UNEXPECTED_LOADING_ERROR);
      gallery.DisplayDatabaseError(ErrorWarning_VM.CLIENT_DATABASE_CONNECTION_ERROR);
      gallery.DisplayNoDatabase();
      Assert.Equal(2, gallery.InformationContainer.Information.OfType<InformationDatabaseError_VM>().Count());
      Assert.Single(gallery.InformationContainer.Information.OfType<InformationNoDatabase_VM>());
    }

    [Fact]
    public async Task TheLegacySelectionSelectsAPatientsTreeExportsItAndReportsPartialStates()
    {
      using var fixture = new GalleryFixture();
      var files = new TestPatient(fixture.Temp.Sub("data"));
      files.WriteAll();
      files.WriteCT(_series: 1);
      await fixture.DataModel.AddToDomainDM(new[] { fixture.Temp.Sub("data") });
      var manager = new SelectionManager(fixture.Gallery.VisibilityManager);
      var patient = fixture.Gallery.PatientList.Single();
      var plan = fixture.Gallery.PlanList.Single();

      // Selecting a patient also selects its plan.
      manager.SelectionToggle(patient);
      Assert.Equal((SelectionStates_VM.SELECTED, SelectionStates_VM.SELECTED), (manager.GetSelectionState(patient), manager.GetSelectionState(plan)));
      Assert.Equal(1, manager.SelectedPlansCount);

      var action = new ExportAction();
      // Exports the selection to the chosen folder; out_path returns the folder used, and
      // completion is polled through the action's status.
      new Export(manager).Execute(new FolderChoice(fixture.Temp.Sub("out")), null, "Unknown", out string out_path, new ExportDBL(), null, action);
      Wait.Until(() => action.StatusInformation.Count > 0);
      // Only the plan and the second CT series end up in the patient's folder; the names are
      // sorted for a stable order.
      Assert.Equal(new[] { "CT10.dcm", "CT11.dcm", "CT12.dcm", "RP.dcm" },
        Directory.GetFiles(Path.Combine(out_path, "Doe_John")).Select(Path.GetFileName).OrderBy(name => name));
      // A folder that cannot be made is reported.
      var failed = new ExportAction();
      // The chosen folder lies under an existing file, so creating it fails; the wait covers both
      // the report and the end of the task.
      new Export(manager).Execute(new FolderChoice(Path.Combine(out_path, "Doe_John", "RP.dcm")), null, "Unknown", out string _, new ExportDBL(), null, failed);
      Wait.Until(() => failed.StatusInformation.Count > 0 && !failed.TaskInProgress);

      // Unselecting the plan leaves the patient partly selected.
      manager.SelectionToggle(plan);
      Assert.Equal((SelectionStates_VM.PARTIALLY_SELECTED, SelectionStates_VM.UNSELECTED), (manager.GetSelectionState(patient), manager.GetSelectionState(plan)));

      // Deselecting all patients clears every selection.
      manager.SelectAll(false, fixture.Gallery.PatientList);
      Assert.Equal(SelectionStates_VM.UNSELECTED, manager.GetSelectionState(patient));
      Assert.False(manager.IsAnySelection);
    }

    [Fact]
    public async Task ReleaseDetachesTheGalleryFromTheDataModel()
    {
      using var fixture = new GalleryFixture();
      // Released before any data arrive, so nothing loaded afterwards reaches the gallery lists.
      fixture.Gallery.Release();
      new TestPatient(fixture.Temp.Sub("data")).WriteAll();

      await fixture.DataModel.AddToDomainDM(new[] { fixture.Temp.Sub("data") });

      Assert.Empty(fixture.Gallery.PlanList);
    }

    [Fact]
    public async Task APlanMovedToAnotherPatientKeepsItsRowsAndOneViewModelAPatient()
    {
      using var fixture = new GalleryFixture();
      new TestPatient(fixture.Temp.Sub("a")).WritePlan();
      new TestPatient(fixture.Temp.Sub("b"), "P2").WriteCT();
      await fixture.DataModel.AddToDomainDM(new[] { fixture.Temp.Path });
      var plan = fixture.DataModel.Plans.Single();
      var map = new PatientVMMap(fixture.Framework.PatientDBL, fixture.Framework.DatedBL, fixture.Framework.BLClassFactory, fixture.DataModel, fixture.Framework.SeriesDBL);
      // Looking up by patient or by its plan resolves to the same view model and a single map
      // entry.
      Assert.Same(map.GetPatient(plan.Patient), map.GetPatient(plan));
      Assert.Single(map.Patients);

      // Reassigning the plan to P2 must leave no null rows and list the plan under P2.
      plan.Patient = fixture.DataModel.Patients.Single(patient => patient.ID == "P2");

      Assert.DoesNotContain(null, fixture.Gallery.ObjectList);
      Assert.Equal("P2", fixture.Gallery.PlanList.Single().Patient.ID);
    }

    [Fact]
    public async Task RemovingOneOfTwoPlansRecomputesThePatientsOpenPlanState()
    {
      using var fixture = new GalleryFixture();
      var files = new TestPatient(fixture.Temp.Sub("a"));
      files.WriteAll();
      // Adds a second plan of P1 with only the common elements and the UID 1.2.3.P1.101, in folder
      // b.
      files.Common("RTPLAN", files.PlanUID + "1").Save(fixture.Temp.Sub("b/RP.dcm"));
      await fixture.DataModel.AddToDomainDM(new[] { fixture.Temp.Sub("a"), fixture.Temp.Sub("b") });
      var patient = fixture.Gallery.PatientList.Single();
      // Two plans give MORE_PLANS_AVAILABLE; removing folder b leaves one, and the state returns
      // to PLAN_TO_OPEN.
      Assert.Equal(CanOpenPatientPlanState_VM.MORE_PLANS_AVAILABLE, patient.CanOpenPlanState);

      await fixture.DataModel.DoNotWatchFolders(new[] { fixture.Temp.Sub("b") });

      Assert.Equal(CanOpenPatientPlanState_VM.PLAN_TO_OPEN, patient.CanOpenPlanState);
    }

    [Fact]
    public async Task APatientStaysPartlySelectedThroughItsGroupAndSelectedWhenANewRowIsHidden()
    {
      using var fixture = new GalleryFixture();
      var files = new TestPatient(fixture.Temp.Sub("data"));
      files.WriteCT();
      files.WriteCT(_series: 1);
      await fixture.DataModel.AddToDomainDM(new[] { fixture.Temp.Sub("data") });
      var manager = new SelectionManager(fixture.Gallery.VisibilityManager);
      var patient = fixture.Gallery.PatientList.Single();
      var series = fixture.Gallery.SeriesObjectList.ToList();

      // Selecting series 0 and toggling series 1 on and off leaves the patient partly selected,
      // which Selected shows as null.
      manager.SelectionToggle(series[0]);
      manager.SelectionToggle(series[1]);
      manager.SelectionToggle(series[1]);
      Assert.Null(patient.Selected);

      manager.SelectionToggle(patient);
      // The filter hides everything, then a third series arrives as a new hidden row; the selected
      // patient stays selected rather than becoming partial.
      fixture.Gallery.VisibilityManager.SetFilterText("nobody");
      files.WriteCT(_series: 2);
      await fixture.DataModel.AddToDomainDM(new[] { fixture.Temp.Sub("data") });
      Assert.True(manager.IsSelected(patient));
      Assert.True(patient.Selected);
    }
  }
}
