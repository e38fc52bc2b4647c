/*
 * Code-behind that only loads the splash window's XAML; OnStartup sets its data context and closes
 * it.
 */
using System.Windows;

namespace DicomViewer
{
  public partial class SplashWindow : Window
  {
    public SplashWindow()
    {
      InitializeComponent();
    }
  }
}
