using DM;
using System;
using System.Security.Cryptography;
using System.Text;

namespace BL
{
  /// <summary>
  /// Licence activation: asks the licence server and writes its answer into the settings.
  /// </summary>
  public class LicenseBL : ILicenseBL
  {
    public LicenseBL(SetupDM _setup_dm, LicenseServer _license_server)
    {
      mSetupDM = _setup_dm;
      mLicenseServer = _license_server;
      if (string.IsNullOrEmpty(mSetupDM.ComputerID))
      {
        mSetupDM.ComputerID = GetComputerID();
      }
    }

    public string GetRegistrationFormURL()
    {
      return mSetupDM.RegistrationFormURL;
    }

    public bool SetLicenseKey(string _license_key, ISetupDM _setup_dm)
    {
      var answer = mLicenseServer.ValidateLicenseKey(_license_key ?? "", _setup_dm.ComputerID);
      return Store(answer, _license_key, _setup_dm);
    }

    public void SetAndValidateLicense(string _activation_key, string _computer_key, ISetupDM _setup_dm)
    {
      var answer = mLicenseServer.ValidateActivation(_activation_key ?? "", _computer_key ?? "");
      Store(answer, _activation_key, _setup_dm);
    }

    /// <summary>
    /// Writes the answer; the key and the licence terms are stored only when the licence is valid.
    /// </summary>
    private bool Store(LicenseServerAnswer _answer, string _key, ISetupDM _setup_dm)
    {
      var setup_dm = (SetupDM)_setup_dm;
      bool valid = _answer.Response == LicenseManagerResponse.LICENSE_IS_VALID || _answer.Response == LicenseManagerResponse.PERMANENT_LICENSE;
      if (valid)
      {
        setup_dm.ActivationKey = _key;
        setup_dm.LicenseExpiresIn = _answer.ExpiresIn;
        setup_dm.IsLicenseTrial = _answer.IsTrial;
        setup_dm.IsLicensePermanent = _answer.IsPermanent;
      }
      setup_dm.LastRespond = _answer.Response;
      return valid;
    }

    /// <summary>
    /// An id of this machine: a hash of its name and operating system.
    /// </summary>
    private static string GetComputerID()
    {
      byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.OSVersion.VersionString));
      return Convert.ToHexString(hash, 0, 8);
    }

    private readonly SetupDM mSetupDM;
    private readonly LicenseServer mLicenseServer;
  }
}
