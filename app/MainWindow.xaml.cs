/*
 * Code-behind of the gallery window. It binds to the app's GalleryViewModel and filters the
 * gallery lists through the visibility manager. Clicks go to the selection manager, to the app's
 * open and dialog methods, to export and to sorting. Filtering works on the default collection
 * views, so every change of filter text or visibility has to be followed by RefreshLists. Export
 * and loading progress are shown through their action objects.
 */
using BL;
using BLCommon;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using VM;
using VM.NewViewModel;

namespace DicomViewer
{
  public partial class MainWindow : Window
  {
    public MainWindow(IAction _loading)
    {
      InitializeComponent();
      // Needs App.Current.Gallery to be set before the window is built, as OnStartup does.
      DataContext = Gallery;
      ExportProgress.DataContext = mExportAction;
      ExportStatus.DataContext = mExportAction;
      LoadingProgress.DataContext = _loading;
      // The gallery lists show what the visibility manager lets through.
      foreach (var list in GalleryLists)
      {
        // A view re-runs its filter only when it is refreshed.
        CollectionViewSource.GetDefaultView(list).Filter = item => Gallery.VisibilityManager.IsVisible(item);
      }
      // Visibility changes refresh the lists through the dispatcher, so the views are touched only
      // on the UI thread.
      Gallery.VisibilityManager.VisibilityChanged += (s, e) => Dispatcher.BeginInvoke(new System.Action(RefreshLists));
      SortRules.ItemsSource = SortRule_VM.GetSortRulesList();
      SortRules.DisplayMemberPath = nameof(SortRule_VM.Rule);
      SortDirections.ItemsSource = System.Enum.GetValues(typeof(SortDirection));
    }

    private GalleryViewModel Gallery => App.Current.Gallery;

    /// <summary>
    /// Builds a new array on every read, always of the same five lists.
    /// </summary>
    private System.Collections.IEnumerable[] GalleryLists => new System.Collections.IEnumerable[] { Gallery.PatientList, Gallery.PlanList, Gallery.ObjectList, Gallery.SeriesObjectList, Gallery.StructureSetObjectList };

    private void RefreshLists()
    {
      foreach (var list in GalleryLists)
      {
        CollectionViewSource.GetDefaultView(list).Refresh();
      }
    }

    private void Filter_TextChanged(object _sender, TextChangedEventArgs _e)
    {
      Gallery.VisibilityManager.SetFilterText(FilterBox.Text);
      RefreshLists();
    }

    /// <summary>
    /// A check box of the patient tree toggles its node in the selection.
    /// </summary>
    private void Select_Click(object _sender, RoutedEventArgs _e)
    {
      ISelectionItem item = null;
      // Each node becomes a selection item of its id, node type and owning patient id. Patients
      // and the all-data node use their own id as the patient id, and nodes without a patient id
      // use 0. Any other data context selects nothing.
      switch (((FrameworkElement)_sender).DataContext)
      {
        case PatientVM patient: item = new SelectionItem(patient.DbID, patient.NodeType, patient.DbID); break;
        case AllDataVM all_data: item = new SelectionItem(all_data.DbID, all_data.NodeType, all_data.DbID); break;
        case PlanVM plan: item = new SelectionItem(plan.DbID, plan.NodeType, plan.Patient.DbID); break;
        case StructureSetVM structure_set: item = new SelectionItem(structure_set.DbID, structure_set.NodeType, structure_set.PatientID ?? 0); break;
        case SeriesVM series: item = new SelectionItem(series.DbID, series.NodeType, series.PatientID ?? 0); break;
        case DoseVM dose: item = new SelectionItem(dose.DbID, dose.NodeType, dose.PatientID ?? 0); break;
        case RTImageVM rt_image: item = new SelectionItem(rt_image.DbID, rt_image.NodeType, rt_image.PatientID ?? 0); break;
      }
      if (item != null)
      {
        Gallery.SelectionManager.SelectionToggle(item);
      }
    }

    private void OpenPlan_Click(object _sender, RoutedEventArgs _e)
    {
      if (((FrameworkElement)_sender).DataContext is PlanVM plan)
      {
        App.Current.OpenPlan(plan);
      }
    }

    private void OpenSeries_Click(object _sender, RoutedEventArgs _e)
    {
      switch (((FrameworkElement)_sender).DataContext)
      {
        case SeriesVM series: App.Current.OpenSeries(series.DbID, series.Patient); break;
        // A series from the old view-model list passes no patient, so the gallery's opened patient
        // is left unchanged.
        case Series_VM series: App.Current.OpenSeries(((DM.DataObject)series.DataObject).DbID, null); break;
      }
    }

    private void Export_Click(object _sender, RoutedEventArgs _e)
    {
      // The out string is discarded; progress and status appear through mExportAction, which backs
      // the two export controls.
      new Export(Gallery.SelectionManager).Execute(App.Current.SelectFolder, null, "Unknown", out string _, new ExportDBL(), App.Current.ExportBL, mExportAction);
    }

    /// <summary>
    /// The chosen rule and its direction order the paged patient list.
    /// </summary>
    private void Sort_Changed(object _sender, SelectionChangedEventArgs _e)
    {
      if (SortRules.SelectedItem is SortRule_VM rule)
      {
        // Both values are set before the list is rebuilt, so it is fetched again in the new order.
        App.Current.PatientBL.SortRule = rule.Rule;
        App.Current.PatientBL.SortDirection = rule.SortDirection;
        Gallery.UpdatePatientsVirtualList();
      }
    }

    private void ClearSelection_Click(object _sender, RoutedEventArgs _e)
    {
      // Deselects everything.
      Gallery.SelectionManager.SelectAll(false, null);
    }

    private void Window_Closed(object _sender, System.EventArgs _e)
    {
      // The gallery is released when the window closes.
      Gallery.Release();
    }

    private void Folders_Click(object _sender, RoutedEventArgs _e)
    {
      App.Current.ShowFoldersWindow();
    }

    private void Licence_Click(object _sender, RoutedEventArgs _e)
    {
      App.Current.ShowLicenseWizard();
    }

    private readonly ExportAction mExportAction = new ExportAction();
  }
}
