/*
 * Code-behind of the license dialog: its buttons pass the typed license, activation and computer
 * keys to the LicenseWizard_VM that App.ShowLicenseWizard sets as data context.
 */
using System.Windows;
using VM;

namespace DicomViewer
{
  public partial class LicenseWindow : Window
  {
    public LicenseWindow()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Throws if the data context is not a LicenseWizard_VM.
    /// </summary>
    private LicenseWizard_VM Wizard => (LicenseWizard_VM)DataContext;

    private void Validate_Click(object _sender, RoutedEventArgs _e)
    {
      Wizard.ValidateLicense(LicenseKey.Text);
    }

    private void Activate_Click(object _sender, RoutedEventArgs _e)
    {
      Wizard.SetAndValidateLicense(ActivationKey.Text, ComputerKey.Text);
    }

    private void Close_Click(object _sender, RoutedEventArgs _e)
    {
      Close();
    }
  }
}
