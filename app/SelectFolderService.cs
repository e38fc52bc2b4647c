using Microsoft.Win32;
using System.Windows;
using VM.Services_UI;

namespace DicomViewer
{
  /// <summary>
  /// The folder dialog, and the message shown when folders are duplicated.
  /// </summary>
  public class SelectFolderService : ISelectFolder
  {
    public string GetFolderPath(string _initial_directory)
    {
      var dialog = new OpenFolderDialog { InitialDirectory = _initial_directory ?? "" };
      return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    public void FoldersAreDuplicated()
    {
      MessageBox.Show("A folder is listed twice. Remove the duplicate before applying.", "Folders", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
  }
}
