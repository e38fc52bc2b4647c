/*
 * Declares the services the viewer calls for plans, isodose lines, series, images, structure sets,
 * dose statistics, person names, watched folders, licences and export. IDataFramework gathers the
 * ones the viewer works with. IBLClassFactory builds one INonPlanObjectsBL per patient, and that
 * object listens to the data model until Release is called. PlanDBL implements both IPlanDBL and
 * IIsolineBL, so the DataUpdated and DoseInitialized events of both interfaces come from the same
 * object.
 */
using BLCommon;
using DM;
using Isolines.Algo;
using MathNet.Spatial.Euclidean;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Media;

namespace BL
{
  public interface IBLClassFactory
  {
    /// <summary>
    /// The data model passed in must be the concrete DataModel, because the factory casts it.
    /// </summary>
    INonPlanObjectsBL CreateNonPlanObjectsBL(IPatient _patient, IDataModel _data_model);
  }

  /// <summary>
  /// A patient's series and structure sets that no plan references.
  /// </summary>
  public interface INonPlanObjectsBL
  {
    /// <summary>
    /// Raised only when the re-evaluated set differs from Objects.
    /// </summary>
    event EventHandler NonPlanObjectsUpdated;

    HashSet<IDataCommon> Objects { get; }

    DateTime? GetNewestDateTime(IDatedBL _dated_bl);

    /// <summary>
    /// Unsubscribes from the data model; after this call Objects is no longer kept current.
    /// </summary>
    void Release();
  }

  public interface IDatedBL
  {
    DateTime? GetNewestDateTime(ISeries _series);

    DateTime? GetNewestDateTime(IStructureSet _structure_set);

    DateTime? GetNewestDateTime(IEnumerable<IRTImage> _rt_images);
  }

  public interface IPatientDBL
  {
    /// <summary>
    /// Splits the value at '^', keeping only the part before the first '='; missing components come
    /// back empty.
    /// </summary>
    void GetPatientNameParts(string _name, out PersonName _name_parts);

    string ComposeFullNaturalPatientName(PersonName _name_parts);

    string ComposeFullDICOMPatientName(PersonName _name_parts);
  }

  public interface IPlanDBL
  {
    event EventHandler<PlanDataUpdatedEventArgs> DataUpdated;

    /// <summary>
    /// Raised when a dose is added to or removed from a plan.
    /// </summary>
    event EventHandler<PlanDataUpdatedEventArgs> DoseInitialized;

    /// <summary>
    /// A true result also queues the replacement and calculation of the plan's DVHs.
    /// </summary>
    bool IsDvhAvailable(IPlan _plan);

    /// <summary>
    /// Null when the plan has no dose or the given frame of reference is not the dose's; a null
    /// frame matches any frame.
    /// </summary>
    double? GetPlanDoseValue(Point3D _position, IFrameOfReference _for, IPlan _plan);

    DoseUnits? GetPlanDoseUnits(IPlan _plan);

    /// <summary>
    /// Null also when the viewed plane is not parallel to the dose frames.
    /// </summary>
    double? GetDistanceToClosestFrame(CoordinateSystem _combined_transformation, IFrameOfReference _for, IPlan _plan);

    bool HasDoseFromPlanDose(IPlan _plan);

    bool HasDoseFromBeamDoses(IPlan _plan);

    ISeries GetReferencedSeries(IPlan _plan);

    void GetDoseFromPlan(IPlan _plan);

    Task<ImageSource> GetPlanDoseImageAsync(CoordinateSystem _combined_transformation, IFrameOfReference _for, double _viewport_width, double _viewport_height, IPlan _plan, bool _try_again);

    ReferencedImagesState EvaluateReferencedImagesStates(IPlan _plan);

    CanOpenPlanState_BL EvaluateCanOpenPlanState(IPlan _plan);
  }

  public interface IIsolineBL
  {
    event EventHandler<PlanDataUpdatedEventArgs> DataUpdated;

    event EventHandler<PlanDataUpdatedEventArgs> DoseInitialized;

    Task<System.Drawing.Color?> GetColorAsync(IPlan _plan, double _value, ColorPalette _palette);

    /// <summary>
    /// Null when either argument is null; otherwise each isobar becomes one point collection in the
    /// given coordinate system.
    /// </summary>
    PointCollection[] TransformIsobars(CoordinateSystem _coordinate_system, Isobar[] _isobars_in_patient_cs);

    /// <summary>
    /// Levels are in the units of the isodose setup, and relative levels are percent of the maximum
    /// dose.
    /// </summary>
    Task<Isobar[]> GetIsobarsInPatientCSAsync(IPlan _plan, CoordinateSystem _coordinate_system, IFrameOfReference _for, List<double> _values, bool _try_again);
  }

  public interface ISeriesDBL
  {
    event EventHandler<ImageLoadedEventArgs> ImageLoaded;

    Task<ImageSourceInfo> GetImageAsync(CoordinateSystem _combined_transformation, double _viewport_width, double _viewport_height, double _window_width, double _window_center, ISeries _series, bool _try_populate);

    int GetMinIndex(ISeries _series);

    int GetMaxIndex(ISeries _series);

    int GetFrameIndex(ISeries _series, CoordinateSystem _position);

    double? GetSliceLocation(ISeries _series, int _frame_index);

    CoordinateSystem GetInitialPosition(ISeries _series);

    CoordinateSystem GetFramePosition(ISeries _series, int _frame_index);

    CanOpenSeriesState_BL EvaluateCanOpenSeriesState(ISeries _series);
  }

  public interface IImageDBL
  {
    CoordinateSystem GetCoordinateSystemFromImage(IImage _image);
  }

  public interface IDoseDBL
  {
  }

  public interface IStructuresetDBL
  {
    /// <summary>
    /// Null when not known; DoseStatisticsBL then uses the DVH's sampled volume for absolute curves
    /// and returns null from the conversions.
    /// </summary>
    double? GetVolume(IROI _roi);

    bool IsVolumeCalculated(IROI _roi);

    bool IsVolumeValid(IROI _roi);

    IEnumerable<IContour> GetContours(IROI _roi, CoordinateSystem _coordinate_system);

    PointCollection[] TransformContours(CoordinateSystem _coordinate_system, IEnumerable<IContour> _contours);

    ROITypeGroup GetROIType(IROI _roi);
  }

  public interface IDoseStatisticsBL
  {
    IEnumerable<Point2D> GenerateRelativeHistorgamPoints(IDVH _dvh);

    IEnumerable<Point2D> GenerateAbsoluteHistorgamPoints(IDVH _dvh);

    /// <summary>
    /// The highest dose whose relative volume is at least 0.01 %, or null when there is none.
    /// </summary>
    double? CalculateSignificantMaxDose(IEnumerable<Point2D> _relative_points);

    double? GetAbsoluteVolume(double _relative_volume, IROI _roi);

    double? GetRelativeValue(double _absolute_volume, IROI _roi);

    bool AnyDvhAvailable(IPlan _plan);

    bool AllDvhAreCalculated(IPlan _plan);

    /// <summary>
    /// Returns null rather than an empty list when every ROI lies inside the dose.
    /// </summary>
    IEnumerable<IROI> GetRoisNotCoveredByDose(IPlan _plan);
  }

  public interface ISetupBL
  {
    ISetupDM SetupDM { get; }

    bool GetROIsVisible();

    int GetDoseDrawing();

    bool UseAdditionalAbsoluteYAxis();

    bool IsPredefinedFolderToWatch();

    int LicenseExpiresIn { get; }

    bool IsLicensePermanent { get; }

    bool IsLicenseTrial { get; }
  }

  public interface IFoldersBL
  {
    ISetupDM GetSetupDM();

    bool CanBeFoldersApplied(List<FolderInfo> _folders);

    /// <summary>
    /// The out lists split the edit by folder, and the result rates the strongest change, with
    /// removal first.
    /// </summary>
    FoldersState CheckFoldersToWatch(List<FolderInfo> _folders, out List<FolderInfo> _added_folders, out List<FolderInfo> _modified_folders, out List<FolderInfo> _removed_folders, out List<FolderInfo> _unlocked_folders);

    List<FolderInfo> UpdateLockedSince(List<FolderInfo> _folders);

    void FormatPaths(List<FolderInfo> _folders);

    void ApplyFoldersToWatch(List<FolderInfo> _folders, List<FolderInfo> _added_folders, List<FolderInfo> _modified_folders, List<FolderInfo> _removed_folders);
  }

  public interface ILicenseBL
  {
    string GetRegistrationFormURL();

    /// <summary>
    /// True only for a valid or permanent licence, and only then is the key stored.
    /// </summary>
    bool SetLicenseKey(string _license_key, ISetupDM _setup_dm);

    void SetAndValidateLicense(string _activation_key, string _computer_key, ISetupDM _setup_dm);
  }

  public interface IExportDBL
  {
    void Export(IList<IPlan> _plans, Dictionary<IPatient, HashSet<IDataCommon>> _data_common, string _out_path, string _name_not_available, IAction _action);
  }

  /// <summary>
  /// The services the viewer works with.
  /// </summary>
  public interface IDataFramework
  {
    IDoseStatisticsBL DoseStatiscticsBL { get; }

    IPlanDBL PlanDBL { get; }

    ISeriesDBL SeriesDBL { get; }

    IImageDBL ImageDBL { get; }

    IDoseDBL DoseDBL { get; }

    IPatientDBL PatientDBL { get; }

    IStructuresetDBL StructuresetDBL { get; }

    ISetupBL SetupBL { get; }

    IIsolineSetupDM IsolineSetupDM { get; }

    IAction AdditionalDataPopulatorAction { get; }
  }
}
