/*
 * Reads the viewer options and licence state straight from one SetupDM, so every getter reflects
 * that object's current values.
 */
using DM;

namespace BL
{
  /// <summary>
  /// The viewer options and licence state of the settings.
  /// </summary>
  public class SetupBL : ISetupBL
  {
    public SetupBL(SetupDM _setup_dm)
    {
      mSetupDM = _setup_dm;
    }

    public ISetupDM SetupDM
    {
      get { return mSetupDM; }
    }

    public bool GetROIsVisible()
    {
      return mSetupDM.ROIsVisible;
    }

    public int GetDoseDrawing()
    {
      return mSetupDM.DoseDrawing;
    }

    public bool UseAdditionalAbsoluteYAxis()
    {
      return mSetupDM.UseAdditionalAbsoluteYAxis;
    }

    public bool IsPredefinedFolderToWatch()
    {
      // A folder counts as predefined only when its path is neither null nor empty.
      return !string.IsNullOrEmpty(mSetupDM.PredefinedFolderToWatch);
    }

    public int LicenseExpiresIn => mSetupDM.LicenseExpiresIn;

    public bool IsLicensePermanent => mSetupDM.IsLicensePermanent;

    public bool IsLicenseTrial => mSetupDM.IsLicenseTrial;

    private readonly SetupDM mSetupDM;
  }
}
