using BLCommon;
using DM;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace BL
{
  /// <summary>
  /// Export of the old view-model selection: the source DICOM files of the selected plans, series
  /// and structure sets, copied into one folder per patient.
  /// </summary>
  public class ExportDBL : IExportDBL
  {
    public void Export(IList<IPlan> _plans, Dictionary<IPatient, HashSet<IDataCommon>> _data_common, string _out_path, string _name_not_available, IAction _action)
    {
      var files = new Dictionary<IPatient, List<string>>();
      void Add(IPatient _patient, IDataSourceInfoContainer _sources)
      {
        if (!files.TryGetValue(_patient, out var list))
        {
          files[_patient] = list = new List<string>();
        }
        list.AddRange(_sources?.Sources.Select(source => source.Source) ?? Enumerable.Empty<string>());
      }
      foreach (var plan in _plans)
      {
        Add(plan.Patient, plan.DataSourceInfoInterface);
      }
      foreach (var entry in _data_common)
      {
        foreach (var data_common in entry.Value.OfType<DataObject>())
        {
          Add(entry.Key, data_common.DataSourceInfoInterface);
        }
      }
      CopyFiles(files.ToDictionary(entry => entry.Key.Name, entry => (IEnumerable<string>)entry.Value), _out_path, _name_not_available, _action);
    }

    /// <summary>
    /// Copies the files of each patient (keyed by the DICOM name) into a subfolder named after
    /// the patient, or _name_not_available when the patient has no name. The action only gets
    /// values set: the count, the progress, the task state and the status lines at the end.
    /// </summary>
    public static void CopyFiles(IEnumerable<KeyValuePair<string, IEnumerable<string>>> _files, string _out_path, string _name_not_available, IAction _action)
    {
      var work = _files.Select(entry => new { Folder = Path.Combine(_out_path, FolderName(entry.Key, _name_not_available)), Files = entry.Value.Distinct().ToList() }).ToList();
      var status = new List<string>();
      if (_action != null)
      {
        _action.TaskInProgress = true;
        _action.ProgressMax = work.Sum(entry => entry.Files.Count);
        _action.ProgressState = 0;
      }
      int done = 0;
      foreach (var entry in work)
      {
        Directory.CreateDirectory(entry.Folder);
        foreach (var file in entry.Files)
        {
          try
          {
            File.Copy(file, UniquePath(Path.Combine(entry.Folder, Path.GetFileName(file))));
          }
          catch (IOException ex)
          {
            status.Add(ex.Message);
          }
          if (_action != null)
          {
            _action.ProgressState = ++done;
          }
        }
      }
      if (_action != null)
      {
        status.Add($"{done} files exported to {_out_path}");
        _action.StatusInformation = new ObservableCollection<string>(status);
        _action.TaskInProgress = false;
      }
    }

    private static string FolderName(string _patient_name, string _name_not_available)
    {
      string name = string.IsNullOrWhiteSpace(_patient_name) ? _name_not_available : _patient_name;
      return string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == '^' ? '_' : c)).Trim('_', ' ');
    }

    private static string UniquePath(string _path)
    {
      string path = _path;
      for (int i = 1; File.Exists(path); i++)
      {
        path = Path.Combine(Path.GetDirectoryName(_path), Path.GetFileNameWithoutExtension(_path) + "_" + i + Path.GetExtension(_path));
      }
      return path;
    }
  }
}
