/*
 * Drives a 2D slice view of an image series with a dose overlay, isolines, ROI outlines and a DVH
 * graph, and exposes all of it as change-notifying properties for WPF binding. Setting Plan or
 * CurrentSeries rebuilds the patient name fields, the services and the polyline lists.
 * SetPosition, SetZoomAndPan, SetWindowCenterAndWidth, SetViewPort and ChangeDoseDrawing end in
 * Update, which requests the base and dose images for one composed world-to-pixel transform. An
 * image not ready at request time leaves the view loading until the series or plan data layer
 * raises its event and a handler redraws. Nothing is drawn until SetViewPort supplies a nonzero
 * size.
 */
using BL;
using BLCommon;
using DM;
using Log;
using MathNet.Spatial.Euclidean;
using OxyPlot;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Threading.Tasks;
using BaseMath;
using Usuals;

namespace VM.ViewerViewModel {
  /// <summary>
  /// Implements IWindowCenterWidth_VM through WindowCenter, WindowWidth and the two window flags;
  /// most setters below raise PropertyChanged only when the value actually changes.
  /// </summary>
  public class ImageView_VM : INotifyPropertyChanged, IWindowCenterWidth_VM {
    public IElementsManager_VM ElementManager { get; set; } = new ElementManager_VM();
    public IToolTip_VM ToolTip { get; } = new ToolTip_VM();

    /// <summary>
    /// Replaced by UpdateDVHPlotModel on every plan change, and null while no plan is set.
    /// </summary>
    public OxyPlotModelWrapper OxyPlotModel {
      get {
        return mOxyPlotModel;
      }
      set {
        if(value != mOxyPlotModel) {
          mOxyPlotModel = value;
          NotifyPropertyChanged();
        }
      }
    }

    public OxyPlot.IPlotController OxyPlotController {
      get {
        return mOxyPlotController;
      }
      set {
        if(value != mOxyPlotController) {
          mOxyPlotController = value;
          NotifyPropertyChanged();
        }
      }
    }

    /// <summary>
    /// Null only when the parameterless constructor was used; Update and
    /// UpdateCurrentPatientNaturalName then return early.
    /// </summary>
    private BL.IDataFramework mDataFramework;
    private ObservableCollection<LayerDisplayInfo_VM> mLayersToDisplay = new ObservableCollection<LayerDisplayInfo_VM>();
    /// <summary>
    /// Default view of zoom 1 and pan (0.5, 0.5), the same values ResetZoomPan restores; with
    /// these, slice-plane point (0.5, 0.5) lands at the viewport center.
    /// </summary>
    private double mZoom = 1.0;
    private Point2D mPan = new Point2D(0.5, 0.5);
    /// <summary>
    /// Slice position set by SetPosition; its inverse is the first step of GetComposedTransform,
    /// and SeriesDBL_ImageLoaded compares loaded image planes against it.
    /// </summary>
    private CoordinateSystem mProjTrafo = new CoordinateSystem();
    /// <summary>
    /// Maps centered, unit-scaled view coordinates to viewport pixels; recomputed only through
    /// UpdateMappingTransform in SetViewPort.
    /// </summary>
    private CoordinateSystem mMapTrafo = new CoordinateSystem();
    private ZoomPanDisplayInfo_VM mZoomPanDisplayInfo = new ZoomPanDisplayInfo_VM();
    private bool mLoadingInProgress;
    private ObservableCollection<object> mTools_VM = new ObservableCollection<object>();
    private OxyPlotModelWrapper mOxyPlotModel;
    private DVHGraph_VM mDVHGraph_VM;
    private OxyPlot.IPlotController mOxyPlotController;
    /// <summary>
    /// One instance handed to every Isolines_VM and ROIs_VM built here;
    /// UpdateImageViewSpaceProperties rewrites its frame of reference and coordinate system in
    /// place.
    /// </summary>
    private IImageViewProperties_VM ImageViewProperties { get; set; } = new ImageViewProperties_VM();
    /// <summary>
    /// Bounds on the total zoom, enforced only by CalculateZoom; SetZoomAndPan and the Zoom setter
    /// do not clamp.
    /// </summary>
    private double MinZoom { get; set; } = 0.5;
    private double MaxZoom { get; set; } = 8;
    /// <summary>
    /// The dispatched wrapper delegates are kept in fields so they stay reachable as long as this
    /// view model, since WeakEventManager references handlers weakly.
    /// </summary>
    private EventHandler<ImageLoadedEventArgs> mEventHandler_SeriesDBL_ImageLoaded;
    private EventHandler<PlanDataUpdatedEventArgs> mEventHandler_PlanDBL_PlanDataUpdated;
    private EventHandler<PropertyChangedEventArgs> mAdditionalDataPopulatorAction_PropertyChanged;

    /// <summary>
    /// Normally recomputed by UpdateLoadingInProgress from the three loading flags;
    /// SetInitializingState sets it directly until the next recomputation.
    /// </summary>
    public bool LoadingInProgress {
      get {
        return mLoadingInProgress;
      }
      set {
        if(value != mLoadingInProgress) {
          mLoadingInProgress = value;
          NotifyPropertyChanged();
        }
      }
    }

    bool? mIsCurrentPatientOpened;
    /// <summary>
    /// Mirrors CurrentPatientProvider.IsCurrentPatientOpened; null when no provider was given.
    /// </summary>
    public bool? IsCurrentPatientOpened {
      get {
        return mIsCurrentPatientOpened;
      }
      set {
        if(value != mIsCurrentPatientOpened) {
          mIsCurrentPatientOpened = value;
          NotifyPropertyChanged();
        }
      }
    }

    public ObservableCollection<object> Tool_VMList {
      get {
        return mTools_VM;
      }
      set {
        if(mTools_VM != value) {
          mTools_VM = value;
        }
      }
    }

    public ICoordinateSystemServices CoordinateSystemServices {
      get;
      private set;
    }

    public IDoseServices DoseServices {
      get;
      private set;
    }

    public IROIServices ROIServices {
      get;
      private set;
    }

    public IDVHServices DVHServices {
      get;
      private set;
    }

    /// <summary>
    /// Passed to each new Isolines_VM; it is assigned in the constructor after UpdatePolyLineLists,
    /// which with no plan builds no isolines.
    /// </summary>
    public IUnitsConverter_VM UnitsConverter { get; set; }

    private IIsolines_VM mIsolines;
    public IIsolines_VM Isolines {
      get {
        return mIsolines;
      }
      set {
        if(mIsolines != value) {
          mIsolines = value;
          NotifyPropertyChanged();
        }
      }
    }

    private IROIs_VM mROIs;
    public IROIs_VM ROIs {
      get {
        return mROIs;
      }
      set {
        if(mROIs != value) {
          mROIs = value;
          NotifyPropertyChanged();
        }
      }
    }

    /// <summary>
    /// Given to each new ROIs_VM and asked to refresh the selection group flags for it.
    /// </summary>
    public IROIs_VM_BL ROIs_VM_BL { get; }

    private bool mIsWindowCenterWidthInfoVisible;
    public bool IsWindowCenterWidthInfoVisible {
      get {
        return mIsWindowCenterWidthInfoVisible;
      }
      set {
        if(value != mIsWindowCenterWidthInfoVisible) {
          mIsWindowCenterWidthInfoVisible = value;
          NotifyPropertyChanged();
        }
      }
    }

    private bool mIsWindowCenterWidthAdjustmentEnabled;
    public bool IsWindowCenterWidthAdjustmentEnabled {
      get {
        return mIsWindowCenterWidthAdjustmentEnabled;
      }
      set {
        if(value != mIsWindowCenterWidthAdjustmentEnabled) {
          mIsWindowCenterWidthAdjustmentEnabled = value;
          NotifyPropertyChanged();
        }
      }
    }

    private double mWidowWidth;
    /// <summary>
    /// Only SetWindowCenterAndWidth writes this and WindowCenter, as whole numbers with the width
    /// at least 1.
    /// </summary>
    public double WindowWidth {
      get {
        return mWidowWidth;
      }
      private set {
        if(value != mWidowWidth) {
          mWidowWidth = value;
          NotifyPropertyChanged();
        }
      }
    }

    private double mWindowCenter;
    public double WindowCenter {
      get {
        return mWindowCenter;
      }
      private set {
        if(value != mWindowCenter) {
          mWindowCenter = value;
          NotifyPropertyChanged();
        }
      }
    }

    public ZoomPanDisplayInfo_VM ZoomPanDisplayInfo {
      get {
        return mZoomPanDisplayInfo;
      }
      set {
        if(value != mZoomPanDisplayInfo) {
          mZoomPanDisplayInfo = value;
          NotifyPropertyChanged();
        }
      }
    }

    private IPlan mPlan;
    /// <summary>
    /// Order matters: the series comes first because its setter refreshes the slider range, and
    /// dose services read its frame of reference; UpdateCurrentPatient runs again because the
    /// series setter only calls it when the series really changes; ROI and DVH services are
    /// refreshed before the ROI list and DVH graph built from them. Changing the plan does not call
    /// Update, so images are re-requested only by the next position, zoom, pan, window, viewport or
    /// dose-drawing change.
    /// </summary>
    public IPlan Plan {
      get {
        return mPlan;
      }
      set {
        if(value != mPlan) {
          mPlan = value;
          UpdateCurrentSeries(Plan);
          UpdateCurrentPatient();
          UpdateImageViewProperties();
          UpdateROIServices(Plan?.StructureSet);
          UpdateDVHServices(Plan);
          UpdateDVHPlotModel(Plan);
          UpdatePolyLineLists();
          UpdateDoseServices(Plan);
          UpdateCoordinateSystemServices();
          NotifyPropertyChanged();
        }
      }
    }

    private IPatient mPatient;
    /// <summary>
    /// Taken from the plan when one is set, otherwise from the current series.
    /// </summary>
    public IPatient CurrentPatient {
      get {
        return mPatient;
      }
      private set {
        if(value != mPatient) {
          mPatient = value;
          NotifyPropertyChanged();
        }
      }
    }

    private string mCurrentPatientDICOMName;
    /// <summary>
    /// Composed by the patient data layer from the parsed name parts; set together with the five
    /// part properties below.
    /// </summary>
    public string CurrentPatientDICOMName {
      get {
        return mCurrentPatientDICOMName;
      }
      private set {
        if(value != mCurrentPatientDICOMName) {
          mCurrentPatientDICOMName = value;
          NotifyPropertyChanged();
        }
      }
    }
    private string mCurrentPatientFamilyName;
    public string FamilyName {
      get {
        return mCurrentPatientFamilyName;
      }
      private set {
        if(value != mCurrentPatientFamilyName) {
          mCurrentPatientFamilyName = value;
          NotifyPropertyChanged();
        }
      }
    }
    private string mCurrentPatientGivenName;
    public string GivenName {
      get {
        return mCurrentPatientGivenName;
      }
      private set {
        if(value != mCurrentPatientGivenName) {
          mCurrentPatientGivenName = value;
          NotifyPropertyChanged();
        }
      }
    }
    private string mCurrentPatientMiddleName;
    public string MiddleName {
      get {
        return mCurrentPatientMiddleName;
      }
      private set {
        if(value != mCurrentPatientMiddleName) {
          mCurrentPatientMiddleName = value;
          NotifyPropertyChanged();
        }
      }
    }
    private string mCurrentPatientNamePrefix;
    public string NamePrefix {
      get {
        return mCurrentPatientNamePrefix;
      }
      private set {
        if(value != mCurrentPatientNamePrefix) {
          mCurrentPatientNamePrefix = value;
          NotifyPropertyChanged();
        }
      }
    }
    private string mCurrentPatientNameSuffix;
    public string NameSuffix {
      get {
        return mCurrentPatientNameSuffix;
      }
      private set {
        if(value != mCurrentPatientNameSuffix) {
          mCurrentPatientNameSuffix = value;
          NotifyPropertyChanged();
        }
      }
    }

    private ISeries mCurrentSeries;
    /// <summary>
    /// A new series refreshes the patient, the name fields and the slider's index range, but
    /// neither repositions nor redraws the view.
    /// </summary>
    public ISeries CurrentSeries {
      get {
        return mCurrentSeries;
      }
      set {
        if(value != mCurrentSeries) {
          mCurrentSeries = value;
          UpdateCurrentPatient();
          UpdateSeriesInfo();
          NotifyPropertyChanged();
        }
      }
    }

    private FrameSliderPosition_VM mFrameSliderPosition;
    public FrameSliderPosition_VM FrameSliderPosition {
      get {
        return mFrameSliderPosition;
      }
      set {
        if(value != mFrameSliderPosition) {
          mFrameSliderPosition = value;
          NotifyPropertyChanged();
        }
      }
    }

    public ObservableCollection<LayerDisplayInfo_VM> LayersToDisplay {
      get {
        return mLayersToDisplay;
      }
      set {
        if(value != mLayersToDisplay) {
          mLayersToDisplay = value;
          NotifyPropertyChanged();
        }
      }
    }

    private LayerDisplayInfo_VM mDoseImageDisplayInfo;
    /// <summary>
    /// Second entry of LayersToDisplay; its visibility and image are driven by UpdateDoseImage.
    /// </summary>
    public LayerDisplayInfo_VM DoseImageDisplayInfo {
      get {
        return mDoseImageDisplayInfo;
      }
      private set {
        if(value != mDoseImageDisplayInfo) {
          mDoseImageDisplayInfo = value;
          NotifyPropertyChanged();
        }
      }
    }
    private LayerDisplayInfo_VM mBaseImageDisplayInfo;
    public LayerDisplayInfo_VM BaseImageDisplayInfo {
      get {
        return mBaseImageDisplayInfo;
      }
      private set {
        if(value != mBaseImageDisplayInfo) {
          mBaseImageDisplayInfo = value;
          NotifyPropertyChanged();
        }
      }
    }

    private DataSourceInfoContainer_VM mDataSources;
    public DataSourceInfoContainer_VM DataSources {
      get {
        return mDataSources;
      }
      set {
        if(value != mDataSources) {
          mDataSources = value;
          NotifyPropertyChanged();
        }
      }
    }

    /// <summary>
    /// Setting Zoom or Pan directly only notifies; SetZoomAndPan also redraws.
    /// </summary>
    public double Zoom {
      get {
        return mZoom;
      }
      set {
        if(value != mZoom) {
          mZoom = value;
          NotifyPropertyChanged();
        }
      }
    }
    public Point2D Pan {
      get {
        return mPan;
      }
      set {
        if(value != mPan) {
          mPan = value;
          NotifyPropertyChanged();
        }
      }
    }
    private ImageViewStatus mStatus;
    public ImageViewStatus Status {
      get {
        return mStatus;
      }
      set {
        if(value != mStatus) {
          mStatus = value;
          NotifyPropertyChanged();
        }
      }
    }

    public DVHGraph_VM DVHGraph_VM {
      get {
        return mDVHGraph_VM;
      }
      set {
        if(value != mDVHGraph_VM) {
          mDVHGraph_VM = value;
          NotifyPropertyChanged();
        }
      }
    }

    public IDVHVisibilityProvider DVHVisibilityProvider { get; set; }

    private CoordinateSystem ProjectionTransformation {
      get {
        return mProjTrafo;
      }
      set {
        if(value != mProjTrafo) {
          mProjTrafo = value;
          NotifyPropertyChanged();
        }
      }
    }

    internal CoordinateSystem MappingTransformation {
      get {
        return mMapTrafo;
      }
      set {
        if(value != mMapTrafo) {
          mMapTrafo = value;
          NotifyPropertyChanged();
        }
      }
    }

    /// <summary>
    /// Leaves the data framework, services and layer list empty; Update returns at once for such an
    /// instance.
    /// </summary>
    public ImageView_VM() { }

    /// <summary>
    /// Wires the data layers, builds the two display layers and the services, and then subscribes
    /// to image, dose and populator events. The framework argument is dereferenced immediately, so
    /// it cannot be null here.
    /// </summary>
    public ImageView_VM(BL.IDataFramework _data_framework, IROIs_VM_BL _rois_vm_bl, IUnitsConverter_VM _units_converter, ICurrentPatientProvider _current_patient_provider) {
      mDataFramework = _data_framework;
      DoseStatisticsBL = mDataFramework.DoseStatiscticsBL;
      PlanBL = mDataFramework.PlanDBL;
      SeriesBL = mDataFramework.SeriesDBL;
      ImageBL = mDataFramework.ImageDBL;
      CurrentPatientProvider = _current_patient_provider;
      if(CurrentPatientProvider != null) {
        // An ordinary strong subscription, unlike the weak ones used for the data-layer events.
        CurrentPatientProvider.PropertyChanged += CurrentPatientProvider_PropertyChanged;
      }
      mAdditionalDataPopulatorAction_PropertyChanged = Usuals.EventTools.EventHandlerDispatched<PropertyChangedEventArgs>(AdditionalDataPopulatorAction_PropertyChanged);

      // Register to event to track additional data populating starts and ends.
      WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler((INotifyPropertyChanged)mDataFramework.AdditionalDataPopulatorAction, nameof(PropertyChanged), mAdditionalDataPopulatorAction_PropertyChanged);
      ROIs_VM_BL = _rois_vm_bl;

      // The base layer is added first and is fully opaque; the dose layer follows at 0.3 opacity
      // so the image stays visible beneath it.
      BaseImageDisplayInfo = new LayerDisplayInfo_VM();
      BaseImageDisplayInfo.Opacity = 1.0;
      LayersToDisplay.Add(BaseImageDisplayInfo);
      DoseImageDisplayInfo = new LayerDisplayInfo_VM();
      DoseImageDisplayInfo.Opacity = 0.3;
      LayersToDisplay.Add(DoseImageDisplayInfo);

      // Initialize window center and width to stated values
      ResetWindowCenterWidth();

      UpdateImageViewProperties();
      UpdatePolyLineLists();

      UnitsConverter = _units_converter;
      UpdateCoordinateSystemServices();
      // Passing the stored dose drawing makes UpdateDoseServices call ChangeDoseDrawing and so
      // Update; the viewport is still zero here, so Update returns without drawing.
      UpdateDoseServices(Plan, (DoseDrawing)mDataFramework.SetupBL.GetDoseDrawing());
      UpdateROIServices(Plan?.StructureSet);
      UpdateDVHServices(Plan);
      UpdateDVHPlotModel(Plan);

      if(SeriesBL != null) {
        mEventHandler_SeriesDBL_ImageLoaded =
          Usuals.EventTools.EventHandlerDispatched<ImageLoadedEventArgs>(SeriesDBL_ImageLoaded);
        // Images for requests that did not complete synchronously arrive through this event.
        WeakEventManager<ISeriesDBL, ImageLoadedEventArgs>.AddHandler(
          SeriesBL, nameof(SeriesBL.ImageLoaded), mEventHandler_SeriesDBL_ImageLoaded);
      }

      if(PlanBL != null) {
        mEventHandler_PlanDBL_PlanDataUpdated =
          Usuals.EventTools.EventHandlerDispatched<PlanDataUpdatedEventArgs>(PlanDBL_PlanDataUpdated);
        // DataUpdated and DoseInitialized share one handler, because both only need the dose layer
        // redrawn.
        WeakEventManager<IPlanDBL, PlanDataUpdatedEventArgs>.AddHandler(
          PlanBL, nameof(PlanBL.DataUpdated), mEventHandler_PlanDBL_PlanDataUpdated);
        WeakEventManager<IPlanDBL, PlanDataUpdatedEventArgs>.AddHandler(
          PlanBL, nameof(PlanBL.DoseInitialized), mEventHandler_PlanDBL_PlanDataUpdated);
      }

      // Picks up the provider's current value; later changes arrive through
      // CurrentPatientProvider_PropertyChanged.
      UpdateIsCurrentPatientOpened();
    }

    private void NotifyPropertyChanged(
      [CallerMemberName] string propertyName = "") {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    /// <summary>
    /// Builds the world-to-pixel transform for image requests: a point is taken into slice-plane
    /// coordinates by the inverse projection, shifted by minus Pan, scaled by Zoom, and then mapped
    /// to pixels. Example with an 800x600 viewport, zoom 1 and pan (0.5, 0.5): plane point (0.5,
    /// 0.5) becomes (0, 0), stays (0, 0) after scaling, and the mapping puts it at pixel (400,
    /// 300).
    /// </summary>
    private CoordinateSystem GetComposedTransform() {
      CoordinateSystem diplay_transformation =
        GetScalingTransform(Zoom);
      CoordinateSystem pan_translation =
        GetTranslationTransform(new Vector3D(Pan.X, Pan.Y, 0));
      return MappingTransformation.Transform(
        diplay_transformation.Transform(
          pan_translation.Transform(
            ProjectionTransformation.Invert())));
    }

    /// <summary>
    /// Fills the overview with a 30-unit square for the whole image, the part of it now inside the
    /// viewport, and a strip for the 40 pixels just above the viewport's top edge, all in the same
    /// overview units.
    /// </summary>
    private void UpdatePanZoomDispayInfo() {
      int size = 30;
      Point position = new Point(0, 0);
      Rect base_image_rectangle = GetImageRectangle(position, size);
      Rect view_rect = GetViewRectangle(
        position,
        size,
        new Point3D(0, 0, 0),
        new Point3D(ViewportWidth, ViewportHeight, 0));
      Rect window_bar_rect = GetViewRectangle(
        position,
        size,
        new Point3D(0, -40, 0),
        new Point3D(ViewportWidth, 0, 0));
      ZoomPanDisplayInfo.BaseImageRectangle = base_image_rectangle;
      ZoomPanDisplayInfo.ViewRectangle = view_rect;
      ZoomPanDisplayInfo.WindowBarRectangle = window_bar_rect;
    }
    /// <summary>
    /// Treats the image as the unit square in slice-plane units, scales it by _size, then shifts it
    /// by 0.5 and by _position; with _size 30 and _position (0, 0) it spans (0.5, 0.5) to (30.5,
    /// 30.5).
    /// </summary>
    private Rect GetImageRectangle(Point _position, int _size) {
      // With zoom = 1.0 and pan = Point2D(0.5,0.5)
      Point3D top_left = new Point3D(0, 0, 0);
      Point3D bottom_right = new Point3D(1, 1, 0);

      CoordinateSystem projection_to_view_transform =
        CoordinateSystem.Translation(new Vector3D(0.5, 0.5, 0)).Transform(
        CoordinateSystemExtensions.Scaling(_size));
      CoordinateSystem displacement_transform = new CoordinateSystem(
        new Point3D(_position.X, _position.Y, 0),
        new Vector3D(1, 0, 0),
        new Vector3D(0, 1, 0),
        new Vector3D(0, 0, 1));
      top_left = displacement_transform.Transform(
        projection_to_view_transform.Transform(top_left));
      bottom_right = displacement_transform.Transform(
        projection_to_view_transform.Transform(bottom_right));

      return new Rect(new Point(top_left.X, top_left.Y), new Point(bottom_right.X, bottom_right.Y));
    }

    /// <summary>
    /// Takes two viewport pixel corners back through the inverse mapping, inverse zoom and inverse
    /// pan into slice-plane units, then scales them by _size and offsets them by the resulting
    /// rectangle's center. It computes its own mapping rather than reading MappingTransformation.
    /// Example with a 600x600 viewport, zoom 1 and pan (0.5, 0.5): pixels (0, 0) and (600, 600)
    /// become (0, 0) and (1, 1), and the result equals GetImageRectangle's.
    /// </summary>
    private Rect GetViewRectangle(Point _position, int _size, Point3D _top_left, Point3D _bottom_right) {
      CoordinateSystem mapping_transformation = GetMappingTransform().Invert();
      CoordinateSystem scaling_transformation = GetScalingTransform(Zoom).Invert();
      CoordinateSystem translation_transformation = GetTranslationTransform(
        new Vector3D(Pan.X, Pan.Y, 0)).Invert();
      _top_left = translation_transformation.Transform(
        scaling_transformation.Transform(
          mapping_transformation.Transform(
            _top_left)));
      _bottom_right = translation_transformation.Transform(
        scaling_transformation.Transform(
          mapping_transformation.Transform(
            _bottom_right)));
      Vector3D diagonal_vector = _bottom_right - _top_left;

      CoordinateSystem projection_to_view_transform = new CoordinateSystem(
        _top_left + 0.5 * diagonal_vector,
        new Vector3D(_size, 0, 0),
        new Vector3D(0, _size, 0),
        new Vector3D(0, 0, 1));

      CoordinateSystem displacement_transform = new CoordinateSystem(
        new Point3D(_position.X, _position.Y, 0),
        new Vector3D(1, 0, 0),
        new Vector3D(0, 1, 0),
        new Vector3D(0, 0, 1));

      _top_left = displacement_transform.Transform(projection_to_view_transform.Transform(_top_left));
      _bottom_right = displacement_transform.Transform(projection_to_view_transform.Transform(_bottom_right));
      Rect display_rect = new Rect(new Point(_top_left.X, _top_left.Y), new Point(_bottom_right.X, _bottom_right.Y));

      return display_rect;
    }
    private IDoseStatisticsBL DoseStatisticsBL { get; set; }
    /// <summary>
    /// Zero until SetViewPort is called; Update does nothing while either one is zero.
    /// </summary>
    internal double ViewportWidth { get; set; }
    internal double ViewportHeight { get; set; }
    /// <summary>
    /// Combined into LoadingInProgress: dose from UpdateDoseImage, series from Update, and
    /// structure set from the populator's TaskInProgress.
    /// </summary>
    private bool DoseLoadingInProgress { get; set; }
    private bool SeriesLoadingInProgress { get; set; }
    private bool StructureSetLoadingInProgress { get; set; }
    private ICurrentPatientProvider CurrentPatientProvider { get; }
    private IPlanDBL PlanBL { get; }
    private ISeriesDBL SeriesBL { get; }
    private IImageDBL ImageBL { get; }

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Full redraw path. _try_populate is forwarded to the series image request; the ImageLoaded
    /// handler calls this with false.
    /// </summary>
    private void Update(bool _try_populate = true) {
      if(mDataFramework == null || ViewportWidth == 0 || ViewportHeight == 0) {
        return;
      }

      IDoseDBL dose_dbl = mDataFramework.DoseDBL;
      CoordinateSystem combined_tranformation = GetComposedTransform();
      ErrorCode error_code = ErrorCode.OK;
      if(SeriesBL != null) {
        Task<ImageSourceInfo> image_source_info_task =
          SeriesBL.GetImageAsync(
            combined_tranformation, ViewportWidth, ViewportHeight, WindowWidth, WindowCenter, CurrentSeries, _try_populate);
        // A request that has already completed is used at once, and any non-OK code is logged and
        // becomes the view status.
        if(image_source_info_task.IsCompleted) {
          ImageSourceInfo image_source_info = image_source_info_task.Result;
          if(image_source_info.ErrorCode != ErrorCode.OK) {
            Log.LogManager.GetLogger()?.Error(image_source_info.ErrorCode.ToString());
          }
          BaseImageDisplayInfo.ImageSource = image_source_info.ImageSource;
          SeriesLoadingInProgress = false;
          error_code = image_source_info.ErrorCode;
        } else // Image will be updated when SeriesDBL raises ImageLoaded event
        {
          // Clearing the source leaves the base layer empty instead of showing the image for the
          // previous transform.
          BaseImageDisplayInfo.ImageSource = null;
          SeriesLoadingInProgress = true;
          // This error code is set temporarily just to raise state to not OK - therefore in "loading" state
          error_code = ErrorCode.AllocationPool;
        }
        UpdateLoadingInProgress();
      }

      // The dose layer is refreshed even while the base image is still pending.
      UpdateDoseImage(combined_tranformation);
      // The isolines are drawn only in the modes that include them.
      foreach(var isoline in Isolines?.IsolineList ?? Enumerable.Empty<IIsoline_VM>()) {
        isoline.Visibility = DoseServices.DoseDrawing == DoseDrawing.ISOLINES || DoseServices.DoseDrawing == DoseDrawing.ISOLINES_ISOSHADES ? Visibility.Visible : Visibility.Collapsed;
      }
      // DoseServices exists here because the constructor's UpdateDoseServices call creates it.
      DoseServices.UpdateDistanceToDoseFrame(combined_tranformation);

      // Status, shared view properties, coordinate services and overview rectangles are all
      // refreshed from the same composed transform.
      UpdateImageViewStatus(error_code);
      UpdateImageViewSpaceProperties();
      UpdateCoordinateSystemServices();
      UpdatePanZoomDispayInfo();
    }

    private void UpdateCurrentSeries(IPlan _plan) {
      if(PlanBL != null) {
        CurrentSeries = PlanBL.GetReferencedSeries(_plan);
      }
    }

    /// <summary>
    /// Also refreshes the name fields, so they follow the plan's patient or, without a plan, the
    /// series' patient.
    /// </summary>
    private void UpdateCurrentPatient() {
      if(Plan != null) {
        CurrentPatient = Plan.Patient;
      } else {
        CurrentPatient = CurrentSeries?.Patient;
      }
      UpdateCurrentPatientNaturalName();
    }

    /// <summary>
    /// Splits the patient's name through the patient data layer, recomposes the full DICOM-style
    /// name from the parts, and copies each part into its own property; with no patient, the name
    /// passed in is null.
    /// </summary>
    private void UpdateCurrentPatientNaturalName() {
      if(mDataFramework == null) {
        return;
      }

      PersonName patient_name_parts = null;
      mDataFramework.PatientDBL.GetPatientNameParts(CurrentPatient?.Name, out patient_name_parts);
      CurrentPatientDICOMName = mDataFramework.PatientDBL.ComposeFullDICOMPatientName(patient_name_parts);
      FamilyName = patient_name_parts.FamilyName;
      GivenName = patient_name_parts.GivenName;
      MiddleName = patient_name_parts.MiddleName;
      NamePrefix = patient_name_parts.NamePrefix;
      NameSuffix = patient_name_parts.NameSuffix;
    }

    /// <summary>
    /// Shows the overlay only when the drawing mode includes isoshades and a dose image is
    /// available; isolines-only modes collapse it. _try_again is forwarded to the plan data layer's
    /// image request, and the dose event handler passes false.
    /// </summary>
    private void UpdateDoseImage(CoordinateSystem _combined_tranformation, bool _try_again = true) {
      // Both the dose and the plan data layers are needed, because PlanBL is dereferenced inside.
      if(mDataFramework.DoseDBL != null && PlanBL != null) {
        if(DoseServices.DoseDrawing == DoseDrawing.ISOLINES_ISOSHADES
          || DoseServices.DoseDrawing == DoseDrawing.ISOSHADES) {
          // Called before the image request; its return value is not used here.
          PlanBL.GetDoseFromPlan(Plan);
          Task<System.Windows.Media.ImageSource> dose_grid_task = PlanBL.GetPlanDoseImageAsync(
              _combined_tranformation, CurrentSeries?.FOR, ViewportWidth, ViewportHeight, Plan,
              _try_again);
          // An incomplete task marks dose loading and leaves the overlay empty; the DataUpdated
          // and DoseInitialized handler redraws it for the current plan.
          DoseLoadingInProgress = !dose_grid_task.IsCompleted;
          UpdateLoadingInProgress();
          if(DoseLoadingInProgress) {
            DoseImageDisplayInfo.ImageSource = null;
          } else {
            DoseImageDisplayInfo.ImageSource = dose_grid_task.Result;
          }
          if(DoseImageDisplayInfo.ImageSource == null) {
            DoseImageDisplayInfo.IsVisible = Visibility.Collapsed;
          } else {
            DoseImageDisplayInfo.IsVisible = Visibility.Visible;
          }
        } else {
          DoseImageDisplayInfo.IsVisible = Visibility.Collapsed;
        }
      } else {
        DoseImageDisplayInfo.IsVisible = Visibility.Collapsed;
      }
    }

    /// <summary>
    /// Writes into the instance that was handed to Isolines_VM and ROIs_VM.
    /// </summary>
    private void UpdateImageViewSpaceProperties() {
      ImageViewProperties.FrameOfReference = CurrentSeries?.FOR;
      ImageViewProperties.CoordinateSystem = GetComposedTransform();
    }

    /// <summary>
    /// Creates the slider on first use, even without a series data layer, and then sets its range
    /// from the series' minimum and maximum frame indices.
    /// </summary>
    private void UpdateSeriesInfo() {
      if(FrameSliderPosition == null) {
        FrameSliderPosition = new FrameSliderPosition_VM();
      }

      if(SeriesBL == null) {
        return;
      }

      FrameSliderPosition.MinPosition = SeriesBL.GetMinIndex(CurrentSeries);
      FrameSliderPosition.MaxPosition = SeriesBL.GetMaxIndex(CurrentSeries);
    }
    /// <summary>
    /// -1 from GetFrameIndex means the position lies on no frame of the series; the slider then
    /// keeps its previous position.
    /// </summary>
    private void UpdateFrameIndex(CoordinateSystem _cs) {
      if(FrameSliderPosition == null) {
        UpdateSeriesInfo();
      }

      if(SeriesBL == null) {
        return;
      }

      int frame_index = SeriesBL.GetFrameIndex(CurrentSeries, _cs);
      if(frame_index != -1) {
        FrameSliderPosition.CurrentPosition = frame_index;
      }
    }

    public double? SliceLocation {
      get {
        return mSliceLocation;
      }
      set {
        if(value != mSliceLocation) {
          mSliceLocation = value;
          NotifyPropertyChanged();
        }
      }
    }

    private double? mSliceLocation;
    /// <summary>
    /// Same frame lookup as UpdateFrameIndex; a position on no frame sets SliceLocation to null.
    /// </summary>
    private void UpdateSliceLocation(CoordinateSystem _cs) {
      if(SeriesBL == null) {
        return;
      }

      int frame_index = SeriesBL.GetFrameIndex(CurrentSeries, _cs);
      if(frame_index != -1) {
        SliceLocation = SeriesBL.GetSliceLocation(CurrentSeries, frame_index);
      } else {
        SliceLocation = null;
      }
    }

    /// <summary>
    /// Only ErrorCode.OK enables window center/width adjustment; AllocationPool, which Update sets
    /// while the series image is pending, maps to LOADING, and any code not listed maps to
    /// UNDEFINED.
    /// </summary>
    private void UpdateImageViewStatus(ErrorCode error_code) {
      bool is_window_center_width_enabled = false;
      switch(error_code) {
        case ErrorCode.OK:
        Status = ImageViewStatus.NORMAL;
        is_window_center_width_enabled = true;
        break;
        case ErrorCode.NO_IMAGE_AT_POSITION:
        Status = ImageViewStatus.NO_IMAGE_AT_POSITION;
        break;
        case ErrorCode.UNAVAILABLE_IMAGE_DATA:
        Status = ImageViewStatus.UNAVAILABLE_IMAGE_DATA;
        break;
        case ErrorCode.UNSUPPROTED_IMAGE_DATA:
        Status = ImageViewStatus.UNSUPPROTED_IMAGE_DATA;
        break;
        case ErrorCode.AllocationPool:
        Status = ImageViewStatus.LOADING;
        break;
        default:
        Status = ImageViewStatus.UNDEFINED;
        break;
      }

      IsWindowCenterWidthAdjustmentEnabled = is_window_center_width_enabled;
    }
    /// <summary>
    /// Builds isolines only when a plan is set; with no plan, the previous Isolines object is kept.
    /// </summary>
    private void InitializeIsolines(IImageViewProperties_VM _view_properties) {
      if(Plan != null) {
        Isolines = new Isolines_VM(
          mDataFramework.IsolineSetupDM, PlanBL as IIsolineBL, _view_properties, UnitsConverter);
      }
    }
    /// <summary>
    /// Needs a plan with a structure set and ROIServices already built, which the Plan setter
    /// ensures by calling UpdateROIServices first.
    /// </summary>
    private void InitializeROIs(IImageViewProperties_VM _view_properties) {
      if(Plan?.StructureSet != null) {
        ROIs = new ROIs_VM(Plan.StructureSet, _view_properties, ROIs_VM_BL, ROIServices, mDataFramework.StructuresetDBL);
        ROIs_VM_BL.UpdateSelectionGroupFlags(ROIs);
      }
    }
    /// <summary>
    /// Dose colors use the Linear16 palette; the space properties are then refreshed from the
    /// current transform.
    /// </summary>
    private void UpdateImageViewProperties() {
      ImageViewProperties.Plan = Plan;
      ImageViewProperties.DoseColorPalette = ColorPalette.Linear16;
      UpdateImageViewSpaceProperties();
    }
    /// <summary>
    /// Created once and afterwards updated in place; the property raises no change notification, so
    /// consumers keep holding this one instance.
    /// </summary>
    private void UpdateCoordinateSystemServices() {
      if(CoordinateSystemServices == null) {
        CoordinateSystemServices = new CoordinateSystemServices(GetComposedTransform());
      } else {
        CoordinateSystemServices.UpdateServices(GetComposedTransform());
      }
    }
    /// <summary>
    /// Created once and then updated in place, from the Plan property and the current series' frame
    /// of reference. A non-null _dose_drawing goes through ChangeDoseDrawing, which also runs
    /// Update.
    /// </summary>
    private void UpdateDoseServices(IPlan _plan, DoseDrawing? _dose_drawing = null) {
      if(DoseServices == null) {
        DoseServices = new DoseServices(Plan, CurrentSeries?.FOR, PlanBL);
      } else {
        DoseServices.UpdateServices(Plan, CurrentSeries?.FOR, PlanBL);
      }
      if(_dose_drawing != null) {
        ChangeDoseDrawing(_dose_drawing.Value);
      }
    }
    /// <summary>
    /// Any one of the three loading sources keeps the view in the loading state.
    /// </summary>
    private void UpdateLoadingInProgress() {
      LoadingInProgress = DoseLoadingInProgress || SeriesLoadingInProgress || StructureSetLoadingInProgress;
    }
    /// <summary>
    /// Recreates the isoline and ROI view models, then refills the element manager from scratch,
    /// isolines before ROIs.
    /// </summary>
    private void UpdatePolyLineLists() {
      InitializeIsolines(ImageViewProperties);
      InitializeROIs(ImageViewProperties);
      ElementManager.ClearAllElements();
      ElementManager.AddElements(Isolines?.IsolineList?.ToArray());
      ElementManager.AddElements(ROIs?.ROIList?.ToArray());
    }
    /// <summary>
    /// Created once with the setup data layer; later calls only swap the structure set.
    /// </summary>
    private void UpdateROIServices(IStructureSet _structure_set) {
      if(ROIServices == null) {
        ROIServices = new ROIServices(_structure_set, mDataFramework.SetupBL);
      } else {
        ROIServices.UpdateServices(_structure_set);
      }
    }
    /// <summary>
    /// The DVH mode button is hidden when the setup asks for an additional absolute Y axis, and
    /// this is decided only when the services are first created.
    /// </summary>
    private void UpdateDVHServices(IPlan _plan) {
      if(DVHServices == null) {
        DVHServices = new DVHServices(_plan, mDataFramework.PlanDBL);
        DVHServices.DvhModeButtonVisibility = mDataFramework.SetupBL.UseAdditionalAbsoluteYAxis() ? Visibility.Collapsed : Visibility.Visible;
      } else {
        DVHServices.UpdateServices(_plan);
      }
    }
    /// <summary>
    /// Without a plan, the graph, plot model and controller are set to null; otherwise each is
    /// rebuilt, with a new visibility provider bound to this view model.
    /// </summary>
    private void UpdateDVHPlotModel(IPlan _plan) {
      if(_plan == null) {
        DVHGraph_VM = null;
        OxyPlotModel = null;
        OxyPlotController = null;
      } else {
        DVHVisibilityProvider = new DVHVisibilityProvider(this);
        DVHGraph_VM = new DVHGraph_VM(_plan, PlanBL, DVHServices, DVHVisibilityProvider, DoseStatisticsBL);
        OxyPlotController = new OxyPlotController();
        OxyPlotModel = new OxyPlotModelWrapper(DVHGraph_VM, DoseStatisticsBL, mDataFramework.SetupBL.UseAdditionalAbsoluteYAxis());
      }
    }

    #region Event Handlers
    /// <summary>
    /// Ignores images of other series and, through ImagePlanesComparer, images whose plane differs
    /// from the current position, so an image for an earlier slice does not trigger a redraw.
    /// </summary>
    private void SeriesDBL_ImageLoaded(object _sender, ImageLoadedEventArgs _e) {
      if(_e.Series == CurrentSeries) {
        CoordinateSystem image_coordinate_system = ImageBL.GetCoordinateSystemFromImage(_e.Image);
        if(((IComparer<object>)new BL.ImagePlanesComparer()).Compare(image_coordinate_system, ProjectionTransformation) == 0) {
          Update(false);
        }
      }
    }
    /// <summary>
    /// Redraws only the dose layer, and only for the plan currently shown.
    /// </summary>
    private void PlanDBL_PlanDataUpdated(object _sender, PlanDataUpdatedEventArgs _e) {
      if(_e.Plan == Plan) {
        UpdateDoseImage(GetComposedTransform(),false);
      }
    }
    #endregion Event Handlers

    #region Plan view control functions
    /// <summary>
    /// Must run after each viewport size change, because CalculateZoom and CalculatePan read
    /// MappingTransformation.
    /// </summary>
    internal void UpdateMappingTransform() {
      MappingTransformation = GetMappingTransform();
    }

    /// <summary>
    /// Sets the status and loading flag directly; the next Update or loading recomputation replaces
    /// both.
    /// </summary>
    public void SetInitializingState() {
      Status = ImageViewStatus.INITIALIZING;
      LoadingInProgress = true;
    }

    /// <summary>
    /// A null position is ignored. The slider position and slice location are derived from the new
    /// projection before Update redraws.
    /// </summary>
    public void SetPosition(CoordinateSystem _cs) {
      if(_cs == null) {
        return;
      }
      ProjectionTransformation = _cs;
      UpdateFrameIndex(ProjectionTransformation);
      UpdateSliceLocation(ProjectionTransformation);
      Update();
    }

    public void SetZoomAndPan(double _zoom, Point2D _pan) {
      Zoom = _zoom;
      Pan = _pan;
      Update();
    }

    /// <summary>
    /// Both values are truncated toward zero, and the width is raised to at least 1; for example
    /// (40.7, 0.6) gives center 40 and width 1, and (-3.9, 350.2) gives -3 and 350.
    /// </summary>
    public void SetWindowCenterAndWidth(double _center, double _width) {
      WindowCenter = (int)_center;
      if((int)_width >= 1) {
        WindowWidth = (int)_width;
      } else {
        WindowWidth = 1;
      }
      Update();
    }

    /// <summary>
    /// Returns to the series' initial position; without a current series it does nothing.
    /// </summary>
    public void Reset() {
      if(CurrentSeries != null) {
        SetPosition(SeriesBL.GetInitialPosition(CurrentSeries));
      }
    }

    /// <summary>
    /// Steps one frame up from the frame at the current position, clamped to the series maximum; at
    /// the last frame the clamped index equals the slider position, so SetFrame does nothing.
    /// </summary>
    public void ScrollSliceUp() {
      ISeriesDBL BL = mDataFramework?.SeriesDBL;
      if(BL == null) {
        return;
      }

      int max_index = BL.GetMaxIndex(CurrentSeries);
      int frame_index = BL.GetFrameIndex(CurrentSeries, ProjectionTransformation);
      frame_index++;
      // clip the position if necessary
      if(frame_index > max_index) {
        frame_index = max_index;
      }

      SetFrame(frame_index);
    }

    /// <summary>
    /// Mirror of ScrollSliceUp, clamped to the series minimum.
    /// </summary>
    public void ScrollSliceDown() {
      ISeriesDBL BL = mDataFramework?.SeriesDBL;
      if(BL == null) {
        return;
      }

      int min_index = BL.GetMinIndex(CurrentSeries);
      int frame_index = BL.GetFrameIndex(CurrentSeries, ProjectionTransformation);
      frame_index--;
      // clip the position if necessary
      if(frame_index < min_index) {
        frame_index = min_index;
      }

      SetFrame(frame_index);
    }

    /// <summary>
    /// Asks the series data layer for that frame's position and passes it to SetPosition; a frame
    /// equal to the slider's position, or one with a null position, is ignored.
    /// </summary>
    public void SetFrame(int _frame) {
      if(FrameSliderPosition == null || _frame == FrameSliderPosition.CurrentPosition) {
        return;
      }

      ISeriesDBL series_dbl = mDataFramework?.SeriesDBL;
      if(series_dbl == null) {
        return;
      }

      CoordinateSystem frame_position = series_dbl.GetFramePosition(CurrentSeries, _frame);
      if(frame_position != null) {
        SetPosition(frame_position);
      }
    }

    /// <summary>
    /// Zooms by a factor around a viewport pixel and keeps the plane point under that pixel fixed;
    /// see CalculateZoom.
    /// </summary>
    public void ApplyZoom(double _zoom_coef, System.Windows.Point _zoom_center) {
      double from_zoom = 0;
      Point2D from_pan_to_zoom_pan = new Point2D();
      CalculateZoom(_zoom_coef, _zoom_center, Pan, out from_zoom, out from_pan_to_zoom_pan);
      SetZoomAndPan(from_zoom, from_pan_to_zoom_pan);
    }

    /// <summary>
    /// Adds a pixel drag, converted to slice-plane units, to Pan; the zoom is unchanged.
    /// </summary>
    public void ApplyPan(Vector _translation) {
      Point2D translated_pan = CalculatePan(_translation);
      SetZoomAndPan(Zoom, translated_pan);
    }

    /// <summary>
    /// Pans first, then takes only the clamped zoom from CalculateZoom evaluated with the new pan;
    /// the pan it returns is discarded and the translated pan is kept.
    /// </summary>
    public void ApplyZoomPan(double _zoom_coef, System.Windows.Point _zoom_center, Vector _translation) {
      Point2D translated_pan = CalculatePan(_translation);
      double translated_zoom = 0.0;
      Point2D ignored_pan = new Point2D();
      CalculateZoom(_zoom_coef, _zoom_center, translated_pan, out translated_zoom, out ignored_pan);
      SetZoomAndPan(translated_zoom, translated_pan);
    }

    public void ResetZoomPan() {
      SetZoomAndPan(1, new Point2D(0.5, 0.5));
    }

    /// <summary>
    /// Center 0 and width 500, followed by a redraw.
    /// </summary>
    public void ResetWindowCenterWidth() {
      SetWindowCenterAndWidth(0, 500);
    }

    /// <summary>
    /// Stores the new size, recomputes the mapping and redraws; the first call with a nonzero size
    /// is what lets Update draw.
    /// </summary>
    public void SetViewPort(double _width, double _height) {
      ViewportWidth = _width;
      ViewportHeight = _height;
      UpdateMappingTransform();
      Update();
    }

    public void ReleaseIsolines() {
      Isolines?.Release();
    }

    /// <summary>
    /// Runs Update so the dose layer and isoline visibility follow the new mode; DoseServices must
    /// already exist.
    /// </summary>
    public void ChangeDoseDrawing(DoseDrawing _dose_drawing) {
      DoseServices.DoseDrawing = _dose_drawing;
      Update();
    }
    #endregion Plan view control functions

    #region Helper functions
    /// <summary>
    /// Maps view coordinates to pixels by shifting by (0.5, 0.5), scaling by the shorter viewport
    /// side, and centering along the longer side. Example with 800x600: the side is 600 and the
    /// offset is (100, 0), so (0, 0) goes to (400, 300) and (-0.5, -0.5) goes to (100, 0).
    /// </summary>
    private CoordinateSystem GetMappingTransform() {
      double help_var = Math.Min(ViewportWidth, ViewportHeight);
      CoordinateSystem center_translation = GetTranslationTransform(new Vector3D(0.5, 0.5, 0));
      return GetTranslationTransform(new Vector3D(-0.5 * (ViewportWidth - help_var), -0.5 * (ViewportHeight - help_var), 0))
        .Transform(GetScalingTransform(help_var))
        .Transform(center_translation.Invert());
    }

    CoordinateSystem GetScalingTransform(double _scale_coef) {
      return _scale_coef.Scaling();
    }

    /// <summary>
    /// Translates by the negated vector, so GetTranslationTransform(Pan) subtracts Pan from a
    /// point.
    /// </summary>
    CoordinateSystem GetTranslationTransform(Vector3D _translate_vector) {
      return CoordinateSystem.Translation(-1.0 * _translate_vector);
    }

    #endregion Helper functions

    #region Aggregate internal events
    /// <summary>
    /// Only the TaskInProgress property of an IAction sender is tracked; it drives the
    /// structure-set loading flag.
    /// </summary>
    private void AdditionalDataPopulatorAction_PropertyChanged(object sender, PropertyChangedEventArgs _e) {
      if(sender is BLCommon.IAction status) {
        switch(_e.PropertyName) {
          case nameof(status.TaskInProgress):
          StructureSetLoadingInProgress = status.TaskInProgress;
          UpdateLoadingInProgress();
          break;
          default:
          break;
        }
      }
    }
    #endregion Aggregate internal events

    /// <summary>
    /// The mouse pixel is first taken back to view coordinates. The step factor is clamped so that
    /// Zoom times the factor stays within MinZoom..MaxZoom: Zoom 4 with factor 3 becomes 2 (total
    /// 8), and Zoom 1 with factor 0.25 becomes 0.5. The composed matrix's X axis length gives the
    /// new total zoom; dividing that scale out leaves a pure translation whose negated offset is
    /// the new pan.
    /// </summary>
    private void CalculateZoom(double _zoom_coef, System.Windows.Point _zoom_center, Point2D _in_pan, out double _out_zoom, out Point2D _out_pan) {
      // Get point that will be upon the zoom center mouse position
      Point3D zoom_center_point = new Point3D(_zoom_center.X, _zoom_center.Y, 0);
      zoom_center_point = MappingTransformation.Invert().Transform(zoom_center_point);

      // Limit zoom properly
      double in_zoom = _zoom_coef;
      if(in_zoom * Zoom > MaxZoom) {
        in_zoom = MaxZoom / Zoom;
      } else if(in_zoom * Zoom < MinZoom) {
        in_zoom = MinZoom / Zoom;
      }

      CoordinateSystem zoom_trasform = GetScalingTransform(in_zoom);
      CoordinateSystem zoom_center_point_translation = GetTranslationTransform(zoom_center_point.ToVector3D());

      CoordinateSystem pan_zoom_trasform = GetScalingTransform(Zoom);
      CoordinateSystem pan_translation = GetTranslationTransform(new Vector3D(_in_pan.X, _in_pan.Y, 0));

      // M1 = translation(Pan)         (Move zoom center to the origin)
      // M2 = scaling(Zoom)            (Zoom)
      // M3 = translation(-Pan)        (Move zoom center away from the origin)
      // M4 = translation(-Pan)^-1     (Move zoom center to the origin)
      // M5 = scaling(Zoom)^-1         (Unzoom)
      // M6 = translation(Pan)^-1      (Move zoom center to initial position)

      //       M1.M2.M3.M4.M5.M6    (Resulting matrix)
      //       M6^-1.M5^-1.M4^-1.M3^-1.M2^-1.M1^-1
      //       M6^-1.M4^-1.M5^-1.M3^-1.M2^-1.M1^-1
      //       M6^-1.M4^-1.M5^-1.M1.M2^-1.M3^-1
      //       M6^-1.M4^-1.M5^-1.M1.(M1.M2.M1^-1)^-1.M3^-1
      //       M6^-1.M4^-1.M5^-1.Mc.Md^-1.M3^-1
      //       M6^-1.M4^-1.M5^-1.Mc.Md^-1.M3^-1
      CoordinateSystem tmp = zoom_center_point_translation.Invert()
        .Transform(zoom_trasform.Transform(zoom_center_point_translation))
        .Transform(pan_zoom_trasform.Transform(pan_translation));

      // Worked case: Zoom 1, pan (0.5, 0.5), factor 2 and center (0.25, 0) give zoom 2 and pan
      // (0.625, 0.5); plane x 0.75, which sat at view x 0.25, is still at 2 × (0.75 − 0.625) =
      // 0.25.
      double abs_zoom = tmp.XAxis.Length;
      _out_zoom = tmp.XAxis.Length;

      pan_zoom_trasform = GetScalingTransform(_out_zoom);
      pan_translation = pan_zoom_trasform.Invert().Transform(tmp);

      _out_pan = new Point2D(-pan_translation.OffsetToBase.X, -pan_translation.OffsetToBase.Y);
    }

    /// <summary>
    /// Turns a pixel drag into slice-plane units by undoing the mapping scale and the zoom;
    /// transforming a vector ignores the mapping's offset. Example with an 800x600 viewport at zoom
    /// 2: a drag of (60, 0) pixels adds 60 / 600 / 2 = 0.05 to Pan.X.
    /// </summary>
    protected Point2D CalculatePan(Vector _translation) {
      CoordinateSystem pan_zoom_trasform = GetScalingTransform(Zoom);
      Vector3D current_position_vector =
        new Vector3D(_translation.X, _translation.Y, 0);
      Vector3D out_pan_vector_in_3D = pan_zoom_trasform.Invert()
        .Transform(MappingTransformation.Invert()
      .Transform(current_position_vector));
      Vector2D out_pan_vector = new Vector2D(
        out_pan_vector_in_3D.X,
        out_pan_vector_in_3D.Y);

      return Pan + out_pan_vector;
    }

    /// <summary>
    /// Ignores events from any other sender and every property except IsCurrentPatientOpened.
    /// </summary>
    private void CurrentPatientProvider_PropertyChanged(object _sender, PropertyChangedEventArgs _e) {
      if(_sender != CurrentPatientProvider) {
        return;
      }

      switch(_e.PropertyName) {
        case nameof(CurrentPatientProvider.IsCurrentPatientOpened):
        UpdateIsCurrentPatientOpened();
        break;
        default:
        break;
      }
    }

    private void UpdateIsCurrentPatientOpened() {
      IsCurrentPatientOpened = CurrentPatientProvider?.IsCurrentPatientOpened;
    }
  }
}
