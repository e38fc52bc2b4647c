/*
 * Tests the licence wizard, the computer ID display and the splash screen view models against a
 * settings file in a temporary folder. Each test builds its own SetupDM, so no settings are shared
 * between tests. The wizard gets the settings both directly and through LicenseBL, so a refused
 * key is checked on the view model's response and on the stored settings.
 */
using System.Collections.Generic;
using BL;
using DM;
using Xunit;

namespace VM.Tests
{
  public class LicenseTests
  {
    [Fact]
    public void TheLicenceServerStandInRefusesEveryKey()
    {
      using var temp = new TempFolder();
      var setup_dm = new SetupDM(temp.Sub("setup.json"));
      var wizard = new LicenseWizard_VM(setup_dm, new LicenseBL(setup_dm, new LicenseServer()));

      // A refused key shows up twice: ValidateLicense returns false and LicenseRespond holds
      // INVALID_LICENSE.
      Assert.False(wizard.ValidateLicense("ABCD-1234-EFGH"));
      Assert.Equal(LicenseResponse_VM.INVALID_LICENSE, wizard.LicenseRespond);
      Assert.False(wizard.ValidateLicense(""));
      // Setting and validating in one call records the answer in the settings but stores no
      // activation key, so the licence stays a trial and is not permanent.
      wizard.SetAndValidateLicense("activation", "computer");
      Assert.Equal(LicenseManagerResponse.INVALID_LICENSE, setup_dm.LastRespond);
      Assert.Null(setup_dm.ActivationKey);
      Assert.True(setup_dm.IsLicenseTrial);
      Assert.False(setup_dm.IsLicensePermanent);
    }

    [Fact]
    public void TheComputerIdIsShownInGroupsOfFour()
    {
      using var temp = new TempFolder();
      var setup_dm = new SetupDM(temp.Sub("setup.json"));
      var wizard = new LicenseWizard_VM(setup_dm, new LicenseBL(setup_dm, new LicenseServer()));

      // The raw ID is 16 characters. The wizard shows it as four upper-case hexadecimal groups of
      // four, joined by hyphens. A second SetupDM on the same file gives the same ID.
      Assert.Equal(16, setup_dm.ComputerID.Length);
      Assert.Matches("^([0-9A-F]{4}-){3}[0-9A-F]{4}$", wizard.ComputerID);
      Assert.Equal(setup_dm.ComputerID, new SetupDM(temp.Sub("setup.json")).ComputerID);
    }

    [Fact]
    public void TheSplashScreenShowsATrialAndFollowsTheSettingsAndPages()
    {
      using var temp = new TempFolder();
      var setup_dm = new SetupDM(temp.Sub("setup.json"));
      var splash = new SplashScreen_VM(setup_dm);
      Assert.True(splash.IsLicenseTrial);
      Assert.True(splash.IsNotForClinicalUse);

      // The splash view model picks up a change made to the settings after it was built.
      setup_dm.LicenseExpiresIn = 12;
      Assert.Equal(12, splash.LicenseExpiresIn);

      // With two pages the view starts on the first. PreviousPage gives null there. One NextPage
      // reaches "two", and a further one gives null without leaving the last page, as the later
      // PreviousPage returning "one" shows.
      splash.ApplyPages(new List<object> { "one", "two" });
      Assert.Null(splash.PreviousPage());
      Assert.Equal("two", splash.NextPage());
      Assert.Null(splash.NextPage());
      Assert.False(splash.HasNextPage);
      Assert.Equal("one", splash.PreviousPage());
      Assert.True(splash.IsFirstPage);

      splash.NextPage();
      // An empty page list resets the position even after a move forward, leaving nothing before
      // it.
      splash.ApplyPages(new List<object>());
      Assert.False(splash.HasPreviousPage);
      Assert.Null(splash.PreviousPage());
    }
  }
}
