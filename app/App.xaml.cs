/*
 * Starts the program and connects its layers. Settings are loaded first. A splash window then
 * shows initializing progress while the data model, its framework, the NewBL services and the
 * gallery view model are built over that one data model and the data model is first populated.
 * Afterwards the patient list is paged from the patient service and the main window replaces the
 * splash. The license wizard opens unless the stored license response is valid or permanent. The
 * other methods open dialogs and viewer windows when the main window asks for them.
 */
using BL;
using DataVirtualization;
using DM;
using NewBL;
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using VM;
using VM.NewViewModel;
using VM.ViewerViewModel;

namespace DicomViewer
{
  /// <summary>
  /// The program start: creates the settings, the data model and its population, the BL and NewBL
  /// services and the view models, and connects them.
  /// </summary>
  public partial class App : Application
  {
    /// <summary>
    /// Set during OnStartup and read by the windows through App.Current, so each stays null until
    /// its step of startup has run.
    /// </summary>
    public SetupDM SetupDM { get; private set; }
    public DataModel DataModel { get; private set; }
    public DataFramework Framework { get; private set; }
    public NewBL_Patient PatientBL { get; private set; }
    public NewBL.NewBL_Plan PlanBL { get; private set; }
    public NewBL_Series SeriesBL { get; private set; }
    public NewBL_Node NodeBL { get; private set; }
    public NewBL_Export ExportBL { get; private set; }
    public LicenseBL LicenseBL { get; private set; }
    public GalleryViewModel Gallery { get; private set; }
    public SelectFolderService SelectFolder { get; } = new SelectFolderService();

    /// <summary>
    /// Hides Application.Current with a typed cast, which throws if the running application is not
    /// this class.
    /// </summary>
    public static new App Current => (App)Application.Current;

    /// <summary>
    /// Runs as async void, so the window stays responsive during the awaited population and the
    /// code after the await resumes on the UI thread.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs _e)
    {
      base.OnStartup(_e);
      // Settings and the log live in a DicomViewer folder under the roaming application data.
      string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DicomViewer");
      bool no_database = false;
      try
      {
        Directory.CreateDirectory(folder);
        SetupDM = new SetupDM(Path.Combine(folder, "settings.json"));
      }
      catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Text.Json.JsonException)
      {
        // The settings cannot be opened: the program runs on fresh settings and says so.
        folder = Path.Combine(Path.GetTempPath(), "DicomViewer");
        Directory.CreateDirectory(folder);
        // A new file with a unique name in the temp folder, so nothing from an earlier failed
        // start is read back.
        SetupDM = new SetupDM(Path.Combine(folder, "settings-" + Guid.NewGuid().ToString("N") + ".json"));
        no_database = true;
      }
      // The log follows the settings folder, so after a fallback it is written to the temp folder.
      Log.LogManager.LogFilePath = Path.Combine(folder, "DicomViewer.log");
      LicenseBL = new LicenseBL(SetupDM, new LicenseServer());

      var initializing = new InitializingAction();
      var loading = new LoadingAction();
      var assembly = Assembly.GetExecutingAssembly();
      var splash = new SplashScreen_VM(SetupDM)
      {
        Title = assembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title,
        AssemblyVersion = assembly.GetName().Version?.ToString()
      };
      // The splash binds to an anonymous object that holds both the splash view model and the
      // initializing progress.
      var splash_window = new SplashWindow { DataContext = new { Splash = splash, Progress = initializing } };
      splash_window.Show();

      // Progress of the first population goes to the initializing action shown on the splash;
      // after the await it is switched to the loading action shown in the main window.
      DataModel = new DataModel(SetupDM) { ProgressAction = initializing };
      Framework = new DataFramework(DataModel, SetupDM, loading);
      PatientBL = new NewBL_Patient(DataModel, Framework.PlanDBL);
      PlanBL = new NewBL.NewBL_Plan(DataModel, Framework.PlanDBL);
      SeriesBL = new NewBL_Series(DataModel, Framework.SeriesDBL);
      NodeBL = new NewBL_Node(DataModel);
      ExportBL = new NewBL_Export(DataModel);
      Gallery = new GalleryViewModel(Framework.SetupBL, DataModel, Framework.BLClassFactory, Framework.PatientDBL,
        Framework.DatedBL, Framework.PlanDBL, Framework.SeriesDBL, NodeBL);
      if (no_database)
      {
        Gallery.DisplayNoDatabase();
      }
      // The error is queued on the dispatcher, so the gallery is changed only on the UI thread.
      DataModel.LoadingError += (s, e) => Dispatcher.BeginInvoke(new Action(() => Gallery.DisplayDatabaseError(ErrorWarning_VM.UNEXPECTED_LOADING_ERROR)));

      // The main window is created only after this first population finishes.
      await DataModel.UpdateDomainDM();

      DataModel.ProgressAction = loading;
      // The patient list is paged: the collection asks the patient service for the count and for
      // ranges of patients, and the provider turns them into PatientVM rows.
      Gallery.PatientsVirtualList = new VirtualizingCollection<PatientVM>(new PatientItemsProvider(Framework.PatientDBL, PatientBL, PlanBL, SeriesBL, Gallery.SelectionManager)
      {
        GetCount = PatientBL.GetCount,
        GetFetchRange = PatientBL.GetFetchRange
      });
      // Each data change rebuilds the paged list on the UI thread.
      DataModel.DataChanged += (s, e) => Dispatcher.BeginInvoke(new Action(Gallery.UpdatePatientsVirtualList));

      MainWindow = new MainWindow(loading);
      MainWindow.Show();
      splash_window.Close();
      // Any last license response other than valid or permanent, including none yet, opens the
      // wizard over the main window.
      if (SetupDM.LastRespond != LicenseManagerResponse.LICENSE_IS_VALID && SetupDM.LastRespond != LicenseManagerResponse.PERMANENT_LICENSE)
      {
        ShowLicenseWizard();
      }
    }

    /// <summary>
    /// Modal dialog owned by the main window; it is also opened from the main window's licence
    /// button.
    /// </summary>
    public void ShowLicenseWizard()
    {
      new LicenseWindow { Owner = MainWindow, DataContext = new LicenseWizard_VM(SetupDM, LicenseBL) }.ShowDialog();
    }

    /// <summary>
    /// The folders window; its apply reaches the population of the data model.
    /// </summary>
    public void ShowFoldersWindow()
    {
      var window = new FoldersWindow { Owner = MainWindow };
      // The lambdas read the DataModel property at call time; the callbacks let the folder view
      // model close the window and start, extend or stop the data model's population.
      var folders = new VM.FoldersSetup.Folders_VM(new FoldersBL(SetupDM), SelectFolder, true)
      {
        Close = window.Close,
        UpdateDomainDM = () => DataModel.UpdateDomainDM(),
        AddToDomainDM = paths => DataModel.AddToDomainDM(paths),
        DoNotWatchFolders = paths => DataModel.DoNotWatchFolders(paths),
        StopPopulation = DataModel.StopPopulation
      };
      window.DataContext = folders;
      window.ShowDialog();
    }

    /// <summary>
    /// Opens a plan of the patient tree in the viewer: the plan's id leads to the data model's
    /// plan.
    /// </summary>
    public void OpenPlan(PlanVM _plan)
    {
      // The tree's plan id is converted by NewBL_PlanID before the lookup; an id that does not
      // resolve to an IPlan opens nothing.
      var plan = DataModel.GetObject(new NewBL_PlanID().GetDbID(_plan.DbID)) as IPlan;
      if (plan == null)
      {
        return;
      }
      // Each call builds its own viewer model and a non-modal window, so several viewers can be
      // open at once.
      var viewer = new ImageView_VM(Framework, new ROIs_VM_BL(), new UnitsConverter_VM(), Gallery);
      viewer.Plan = plan;
      Gallery.SetOpenedPatient(_plan.Patient);
      Gallery.SetOpenedPlan(_plan);
      new ViewerWindow(viewer) { Owner = MainWindow }.Show();
    }

    /// <summary>
    /// Opens a series in the viewer without a plan; a series of the patient tree marks its
    /// patient as opened.
    /// </summary>
    public void OpenSeries(long _db_id, PatientVM _patient)
    {
      // An id that does not resolve to a series opens nothing.
      if (!(DataModel.GetObject(_db_id) is ISeries series))
      {
        return;
      }
      var viewer = new ImageView_VM(Framework, new ROIs_VM_BL(), new UnitsConverter_VM(), Gallery);
      viewer.CurrentSeries = series;
      // With no patient, as for series from the old view-model list, the gallery's opened patient
      // and plan stay as they were.
      if (_patient != null)
      {
        Gallery.SetOpenedPatient(_patient);
        Gallery.SetOpenedPlan(null);
      }
      new ViewerWindow(viewer) { Owner = MainWindow }.Show();
    }
  }
}
