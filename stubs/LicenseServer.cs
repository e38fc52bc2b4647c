// STAND-IN: the vendor's licence server cannot be had here. This class stands in for it with just
// the calls that BL.LicenseBL makes, and it always refuses: every key, for every computer, is
// answered with LicenseManagerResponse.INVALID_LICENSE. It makes no network call.
using DM;

namespace BL
{
  /// <summary>
  /// Answer of the licence server.
  /// </summary>
  public class LicenseServerAnswer
  {
    public LicenseManagerResponse Response { get; set; }

    public int ExpiresIn { get; set; } = -1;

    public bool IsTrial { get; set; }

    public bool IsPermanent { get; set; }
  }

  /// <summary>
  /// Stand-in for the licence server: always refuses.
  /// </summary>
  public class LicenseServer
  {
    public LicenseServerAnswer ValidateLicenseKey(string _license_key, string _computer_id)
    {
      return new LicenseServerAnswer { Response = LicenseManagerResponse.INVALID_LICENSE };
    }

    public LicenseServerAnswer ValidateActivation(string _activation_key, string _computer_key)
    {
      return new LicenseServerAnswer { Response = LicenseManagerResponse.INVALID_LICENSE };
    }
  }
}
