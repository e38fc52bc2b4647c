/*
 * Mirrors the license state held by an ISetupDM into bindable properties for a license wizard. The
 * constructor copies activation key, computer ID, expiry and last response once, then listens to
 * the setup object's PropertyChanged and refreshes only the property that event names. License
 * keys are handed to ILicenseBL together with the same setup object, which presumably raises the
 * change events that bring the results back here. The computer ID is regrouped into blocks of four
 * characters separated by dashes, and the BL response enum is translated into the view-model enum.
 */
using System;
using DM;
using BL;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Usuals;
using System.Text.RegularExpressions;

namespace VM
{
  public class LicenseWizard_VM : ILicenseWizard_VM, INotifyPropertyChanged
  {
    public LicenseWizard_VM(ISetupDM _setup_dm, ILicenseBL _license_bl)
    {
      SetupDM = _setup_dm;
      LicenseBL = _license_bl;
      // Runs before subscribing, so the properties hold the setup's current values even if it
      // never raises a change.
      Update(SetupDM);
      ActivationKeyGenerationInProgress = false;
      (SetupDM as INotifyPropertyChanged).PropertyChanged += EventTools.PropertyChangedEventHandlerDispatched(LicenseBLPropertyChanged);
    }

    public int LicenseExpiresIn
    {
      get
      {
        return mLicenseExpiresIn;
      }
      set
      {
        if (value != mLicenseExpiresIn)
        {
          mLicenseExpiresIn = value;
          NotifyPropertyChanged("LicenseExpiresIn");
        }
      }
    }


    public bool ActivationKeyGenerationInProgress
    {
      get
      {
        return mActivationKeyGenerationInProgress;
      }
      set
      {
        if (value != mActivationKeyGenerationInProgress)
        {
          mActivationKeyGenerationInProgress = value;
          NotifyPropertyChanged("ActivationKeyGenerationInProgress");
        }
      }
    }

    public String ComputerID
    {
      get
      {
        return mComputerID;
      }
      private set
      {
        if (value != mComputerID)
        {
          mComputerID = value;
          NotifyPropertyChanged("ComputerID");
        } 
      }
    }

    public LicenseResponse_VM LicenseRespond
    {
      get
      {
        return mLicenseRespond;
      }
      private set
      {
        if (value != mLicenseRespond)
        {
          mLicenseRespond = value;
          NotifyPropertyChanged("LicenseRespond");
        }
      } 
    }

    public string ActivationKey
    {
      get
      {
        return mActivationKey;
      }
      private set
      {
        if (value != mActivationKey)
        {
          mActivationKey = value;
          NotifyPropertyChanged("ActivationKey");
        }  
      }
    }

    public string RegistrationFormURL
    {
      get
      {
        // Without a license BL the form address is an empty string, not null.
        if (LicenseBL == null)
          return string.Empty;
        else
          return LicenseBL.GetRegistrationFormURL();
      }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public bool ValidateLicense(String _license_key)
    {
      // Without a license BL every key counts as invalid; otherwise the result is whatever
      // SetLicenseKey reports for this setup object.
      if (LicenseBL == null)
        return false;
      return LicenseBL.SetLicenseKey(_license_key, SetupDM);
    }  

    public void SetAndValidateLicense(String _activation_key, String _computer_key)
    {
      // Unlike ValidateLicense there is no null check here, so LicenseBL must be set before
      // calling.
      LicenseBL.SetAndValidateLicense(_activation_key, _computer_key, SetupDM);
    }
    
    #region private members

    private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
    {
      if (PropertyChanged != null)
      {
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
      }
    }


    private void LicenseBLPropertyChanged(Object _sender, PropertyChangedEventArgs _e)
    {
      // When EventTools.SenderEvaluate yields no ISetupDM the event is ignored, as are property
      // names outside the four handled below.
      ISetupDM setup_dm = EventTools.SenderEvaluate<ISetupDM>(_sender, SetupDM);

      if (setup_dm != null)
      {
        switch (_e.PropertyName)
        {
          case "ActivationKey":
            { UpdateActivationKey(setup_dm); break; } 
          case "ComputerID":
            { UpdateComputerID(setup_dm); break;  }
          case "LastRespond":
            { UpdateLicenseRespond(setup_dm); break; } 
          case "LicenseExpiresIn":
            { UpdateLicenseExpiresIn(setup_dm); break; }  
        }
      }
    }

    /// <summary>
    /// Maps each BL response to the view-model value of the same meaning;
    /// LICENSE_CONNECTION_PROBLEM and the time-synchronisation case take differently named members,
    /// and NOTHING or any unlisted value becomes NOTHING.
    /// </summary>
    private LicenseResponse_VM GetLicenseRespond_VM(LicenseManagerResponse _respond)
    {
      switch (_respond)
      {
        case LicenseManagerResponse.INVALID_LICENSE:
          { return LicenseResponse_VM.INVALID_LICENSE; }
        case LicenseManagerResponse.LICENSE_IS_VALID:
          { return LicenseResponse_VM.LICENSE_IS_VALID; }
        case LicenseManagerResponse.LICENSE_EXPIRED:
          { return LicenseResponse_VM.LICENSE_EXPIRED; }
        case LicenseManagerResponse.PERMANENT_LICENSE:
          { return LicenseResponse_VM.PERMANENT_LICENSE; }
        case LicenseManagerResponse.LICENSE_REVOKED:
          { return LicenseResponse_VM.LICENSE_REVOKED; }
        case LicenseManagerResponse.LICENSE_ALREADY_ACTIVATED:
          { return LicenseResponse_VM.LICENSE_ALREADY_ACTIVATED; }
        case LicenseManagerResponse.LICENSE_CONNECTION_PROBLEM:
          { return LicenseResponse_VM.SERVER_CONNECTION_PROBLEM; }
        case LicenseManagerResponse.UNEXPECTED_ACTIVATION_ERROR:
          { return LicenseResponse_VM.UNEXPECTED_ACTIVATION_ERROR; }
        case LicenseManagerResponse.LICENSE_NOT_CORRESPONDING_VERSION:
          { return LicenseResponse_VM.LICENSE_NOT_CORRESPONDING_VERSION; }
        case LicenseManagerResponse.LICENSE_SERVER_AND_CLIENT_TIME_NOT_SYNCHRONIZED:
          { return LicenseResponse_VM.SERVER_AND_CLIENT_TIME_NOT_SYNCHRONIZED; }
        case LicenseManagerResponse.NOTHING:
        default:
          { return LicenseResponse_VM.NOTHING; }
      }
    }


    private void Update(ISetupDM _setup_dm)
    {
      UpdateActivationKey(_setup_dm);
      UpdateComputerID(_setup_dm);
      UpdateLicenseExpiresIn(_setup_dm);
      UpdateLicenseRespond(_setup_dm);
    }

    private void UpdateComputerID(ISetupDM _setup_dm)
    {
        // For "ABCDEFGHIJ" the replace gives "ABCD-EFGH-IJ"; for "ABCDEFGH" it gives "ABCD-EFGH-",
        // which TrimEnd turns into "ABCD-EFGH". TrimEnd also strips dashes that were already at
        // the end of the ID, and Regex.Replace throws on a null ID.
        ComputerID = Regex.Replace(_setup_dm.ComputerID, ".{4}", "$0-").TrimEnd('-'); //regexp puts a dash after each 4 letters and removes the trailing one
    }
    private void UpdateActivationKey(ISetupDM _setup_dm)
    {
        ActivationKey = _setup_dm.ActivationKey;
    }
    private void UpdateLicenseRespond(ISetupDM _setup_dm)
    {
        LicenseRespond = GetLicenseRespond_VM(_setup_dm.LastRespond);
    }
    private void UpdateLicenseExpiresIn(ISetupDM _setup_dm)
    {
      LicenseExpiresIn = _setup_dm.LicenseExpiresIn;
    }
    #endregion
    #region private fields
    ISetupDM SetupDM { get; set; }
    String mActivationKey;
    String mComputerID;
    /// <summary>
    /// Stays NOTHING until Update reads the setup's last response.
    /// </summary>
    LicenseResponse_VM mLicenseRespond = LicenseResponse_VM.NOTHING;
    ILicenseBL LicenseBL;
    /// <summary>
    /// Holds -1 only until the constructor's Update copies the setup's value.
    /// </summary>
    int mLicenseExpiresIn = -1;
    bool mActivationKeyGenerationInProgress;
    #endregion
  }
}
