/*
 * Holds the splash screen's display state: license flags copied from a setup data model, and a
 * cursor over a list of pages for forward and backward navigation. The constructor subscribes to
 * the setup model and then copies its current license values, so later changes arrive through
 * LicenseBL_PropertyChanged. ApplyPages must run before NextPage or PreviousPage can return a
 * page. Each move of the cursor recomputes the neighbour flags that a view binds to.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BL;
using Usuals;

namespace VM
{
  #region SplashScreen_VM
  
  //  For page navigation the existing Page has to implement the interface INavigate.
  public class SplashScreen_VM : INavigate, INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged;
    
    #region Construction

    /// <summary>
    /// The subscription is made before the initial values are read, so no change can fall between
    /// reading and listening. UpdateIsLicenseTrial also derives IsNotForClinicalUse, so the
    /// constructor leaves that flag consistent as well.
    /// </summary>
    public SplashScreen_VM(DM.ISetupDM _setup_dm)
    {
      SetupDM = _setup_dm;
      SetupDM.PropertyChanged += EventTools.PropertyChangedEventHandlerDispatched(LicenseBL_PropertyChanged);
      UpdateLicenseExpiresIn(SetupDM.LicenseExpiresIn);
      UpdateIsLicensePermanent();
      UpdateIsLicenseTrial();
    }

    #endregion // Construction

    #region Properties

    public string AssemblyVersion
    {
      get { return mAssemblyVersion; }
      set
      {
        if (value != mAssemblyVersion)
        {
          mAssemblyVersion = value;
          NotifyPropertyChanged();
        }
      }
    }

    public string Title
    {
      get { return mTitle; }
      set
      {
        if (value != mTitle)
        {
          mTitle = value;
          NotifyPropertyChanged();
        }
      }
    }

    #region Visibility

    /// <summary>
    /// Unlike most setters here, this one raises PropertyChanged on every assignment, even when the
    /// value is unchanged, so each call of UpdateHasNeighbouringPages notifies it.
    /// </summary>
    public bool HasNextPage
    {
      get { return mHasNextPage; }
      set
      {
        if (value != mHasNextPage)
        {
          mHasNextPage = value;
        }
        NotifyPropertyChanged();
      }
    }

    public bool HasPreviousPage
    {
      get { return mHasPrevPage; }
      set
      {
        if (value != mHasPrevPage)
        {
          mHasPrevPage = value;
        }
        NotifyPropertyChanged();
      }
    }

    /// <summary>
    /// The getter reads the inverse of mHasPrevPage, which HasPreviousPage maintains. The setter
    /// stores nothing; it only decides whether to raise PropertyChanged.
    /// </summary>
    public bool IsFirstPage
    {
      get { return !mHasPrevPage; }
      set
      {
        if (value != mHasPrevPage)
        {
          NotifyPropertyChanged();
        }
      }
    }

    /// <summary>
    /// Starts at -1 (see mLicenseExpiresIn) until the constructor copies the value from SetupDM.
    /// </summary>
    public int LicenseExpiresIn
    {
      get { return mLicenseExpiresIn; }
      set
      {
        if (value != mLicenseExpiresIn)
        {
          mLicenseExpiresIn = value;
          NotifyPropertyChanged();
        }
      }
    }

    /// <summary>
    /// Only UpdateIsNotForClinicalUse assigns this, after each trial-flag update.
    /// </summary>
    public bool IsNotForClinicalUse
    {
      get { return mIsNotForClinicalUse; }
      set
      {
        if (value != mIsNotForClinicalUse)
        {
          mIsNotForClinicalUse = value;
          NotifyPropertyChanged();
        }
      }
    }

    public bool IsLicensePermanent
    {
      get { return mIsLicensePermanent; }
      set
      {
        if (value != mIsLicensePermanent)
        {
          mIsLicensePermanent = value;
          NotifyPropertyChanged();
        }
      }
    }

    public bool IsLicenseTrial
    {
      get { return mIsLicenseTrial; }
      set
      {
        if (value != mIsLicenseTrial)
        {
          mIsLicenseTrial = value;
          NotifyPropertyChanged();
        }
      }
    }

    #endregion // Visibility

    /// <summary>
    /// The index is reset to 0 for a non-empty list and to -1 for an empty one. With three pages
    /// the index becomes 0, HasNextPage becomes true and HasPreviousPage becomes false.
    /// </summary>
    public void ApplyPages(IList<object> _pages)
    {
      mPages.Clear();
      mPages = _pages.ToList();
      if (mPages.Count > 0)
      {
        mCurrentPageIndex = 0;
      }
      else
      {
        mCurrentPageIndex = -1;
      }
      // With an empty list the index is -1 and both neighbour flags end up false.
      UpdateHasNeighbouringPages();
    }
    #endregion // Properties

    #region INavigate implementation

    /// <summary>
    /// Returns null on the last page and on an empty list, where the index is -1 and 0 &lt; 0
    /// fails. With three pages at index 0, it moves to index 1, returns the second page and sets
    /// both neighbour flags to true.
    /// </summary>
    public object NextPage()
    {
      if (mCurrentPageIndex + 1 < mPages.Count)
      {
        mCurrentPageIndex++;
        UpdateHasNeighbouringPages();
        return mPages.ElementAt(mCurrentPageIndex);
      }
      return null;
    }

    /// <summary>
    /// Returns null at index 0 and when no pages are applied (index -1).
    /// </summary>
    public object PreviousPage()
    {
      if (mCurrentPageIndex > 0)
      {
        mCurrentPageIndex--;
        UpdateHasNeighbouringPages();
        return mPages.ElementAt(mCurrentPageIndex);
      }
      return null;
    }
    #endregion // INavigate implementation

    #region private

    // Let the calling property's name be automatically inserted
    private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
    {
      if (PropertyChanged != null)
      {
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
      }
    }

    /// <summary>
    /// HasPreviousPage is assigned before IsFirstPage, because the IsFirstPage getter reads
    /// mHasPrevPage.
    /// </summary>
    private void UpdateHasNeighbouringPages()
    {
      HasNextPage = mCurrentPageIndex + 1 < mPages.Count;
      HasPreviousPage = (mCurrentPageIndex > 0);
      IsFirstPage = (mCurrentPageIndex == 0);
    }

    /// <summary>
    /// Events from any sender other than SetupDM are ignored. The cases match property names taken
    /// with nameof from BL.ISetupBL, so those names must equal the names that SetupDM raises.
    /// </summary>
    void LicenseBL_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
    {
      if (_sender != SetupDM)
      {
        return;
      }
      if (SetupDM != null)
      {
        switch (_e.PropertyName)
        {
          case nameof(BL.ISetupBL.LicenseExpiresIn):
            UpdateLicenseExpiresIn(SetupDM.LicenseExpiresIn);
            break;
          case nameof(BL.ISetupBL.IsLicensePermanent):
            UpdateIsLicensePermanent();
            break;
          case nameof(BL.ISetupBL.IsLicenseTrial):
            UpdateIsLicenseTrial();
            break;
        }
      }
    }

    private void UpdateLicenseExpiresIn(int _expires_in)
    {
      LicenseExpiresIn = _expires_in;
    }

    private void UpdateIsLicensePermanent()
    {
      IsLicensePermanent = SetupDM.IsLicensePermanent;
    }

    private void UpdateIsLicenseTrial()
    {
      IsLicenseTrial = SetupDM.IsLicenseTrial;
      UpdateIsNotForClinicalUse();
    }

    /// <summary>
    /// IsReleasedVersion defaults to true, so this flag equals IsLicenseTrial unless that property
    /// is set to false.
    /// </summary>
    private void UpdateIsNotForClinicalUse()
    {
      IsNotForClinicalUse = IsLicenseTrial || !IsReleasedVersion;
    }

    private DM.ISetupDM SetupDM { get; }
    
    private bool IsReleasedVersion { get; set; } = true;
    
    private List<object> mPages = new List<object>();

    /// <summary>
    /// -1 means no current page. ApplyPages sets it to 0 or -1, and the navigation methods keep it
    /// inside the list.
    /// </summary>
    private int mCurrentPageIndex = -1;

    private string mTitle;

    private string mAssemblyVersion;

    private bool mHasNextPage;

    private bool mHasPrevPage;

    private int mLicenseExpiresIn = -1;

    /// <summary>
    /// These defaults apply only until the constructor copies the real license state from SetupDM.
    /// </summary>
    private bool mIsNotForClinicalUse = true;

    private bool mIsLicensePermanent;

    private bool mIsLicenseTrial = true;

    #endregion // private
  }
  #endregion // SplashScreen_VM
}
