using BL;
using BLCommon;
using DM;
using System.Collections.Generic;
using System.Linq;

namespace NewBL
{
  /// <summary>
  /// Export of the selection of the patient tree: the source DICOM files of the selected objects
  /// (a series with the files of its images), one subfolder per patient.
  /// </summary>
  public class NewBL_Export : NewBL_Base, INewBL_Export
  {
    public NewBL_Export(DataModel _data_model) : base(_data_model, null)
    {
    }

    public void Export(Dictionary<long, HashSet<IItemIdentification>> _items, string _out_path, string _name_not_available, IAction _action)
    {
      var files = _items.Select(entry => new KeyValuePair<string, IEnumerable<string>>(
        GetPatient(entry.Key)?.Name,
        entry.Value.OfType<ItemIdentification>().SelectMany(item => GetFiles(DataModel.GetObject(new NewBL_PlanID().GetDbID(item.ID)))).ToList()));
      ExportDBL.CopyFiles(files.ToList(), _out_path, _name_not_available, _action);
    }

    private static IEnumerable<string> GetFiles(DataObject _object)
    {
      var objects = _object is DM.Series series ? series.Images.Cast<DataObject>() : new[] { _object }.Where(o => o != null);
      return objects.SelectMany(o => o.Sources.Sources.Select(source => source.Source));
    }
  }
}
