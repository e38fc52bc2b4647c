using DM;
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace BL
{
  public enum CanOpenPlanState_BL
  {
    PLAN_NOT_AVAILABLE,
    PLAN_TO_OPEN,
    PLAN_MISSING_STRUCTURESET,
    PLAN_MISSING_IMAGES
  }

  public enum CanOpenSeriesState_BL
  {
    SERIES_TO_OPEN,
    SERIES_MISSING_IMAGES,
    SERIES_NO_IMAGES
  }

  public enum ReferencedImagesState
  {
    ALL_REFERENCED_IMAGES_LOADED,
    NO_REFERENCED_IMAGES,
    SOME_REFERENCED_IMAGES_LOADED,
    MISSING_REFERENCED_IMAGES
  }

  /// <summary>
  /// Result of an image request.
  /// </summary>
  public enum ErrorCode
  {
    OK,
    AllocationPool,
    NO_IMAGE_AT_POSITION,
    UNAVAILABLE_IMAGE_DATA,
    UNSUPPROTED_IMAGE_DATA
  }

  public enum ROITypeGroup
  {
    TARGET,
    AVOIDANCE
  }

  /// <summary>
  /// Result of IFoldersBL.CheckFoldersToWatch. The first part says whether folders were added,
  /// the second whether lock states changed; REBUILD means a folder was removed or its path
  /// changed, so the whole domain is built again.
  /// </summary>
  public enum FoldersState
  {
    YES_YES,
    NO_YES,
    YES_NO,
    YES_NO_DL_PROBLEM,
    REBUILD
  }

  /// <summary>
  /// A watched folder as exchanged with IFoldersBL; LockedState holds a (int)DM.LockedState.
  /// </summary>
  public class FolderInfo
  {
    public string Name { get; set; }

    public string Path { get; set; }

    public int LockedState { get; set; }

    public DateTime? LockedSince { get; set; }
  }

  /// <summary>
  /// The parts of a DICOM person name; none is null.
  /// </summary>
  public class PersonName
  {
    public string FamilyName { get; set; } = "";

    public string GivenName { get; set; } = "";

    public string MiddleName { get; set; } = "";

    public string NamePrefix { get; set; } = "";

    public string NameSuffix { get; set; } = "";
  }

  public class ImageSourceInfo
  {
    public ImageSourceInfo(ErrorCode _error_code, ImageSource _image_source)
    {
      ErrorCode = _error_code;
      ImageSource = _image_source;
    }

    public ErrorCode ErrorCode { get; }

    public ImageSource ImageSource { get; }
  }

  public class ImageLoadedEventArgs : EventArgs
  {
    public ImageLoadedEventArgs(ISeries _series, IImage _image)
    {
      Series = _series;
      Image = _image;
    }

    public ISeries Series { get; }

    public IImage Image { get; }
  }

  public class PlanDataUpdatedEventArgs : EventArgs
  {
    public PlanDataUpdatedEventArgs(IPlan _plan)
    {
      Plan = _plan;
    }

    public IPlan Plan { get; }
  }
}
