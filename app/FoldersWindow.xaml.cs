/*
 * Code-behind that only loads the folders dialog's XAML; App.ShowFoldersWindow sets its data
 * context.
 */
using System.Windows;

namespace DicomViewer
{
  public partial class FoldersWindow : Window
  {
    public FoldersWindow()
    {
      InitializeComponent();
    }
  }
}
