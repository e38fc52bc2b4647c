/*
 * Presents one ROI data object to a WPF view. It copies the ROI's name, number, color, type group
 * and volume state into bindable properties, and turns its contours into PointCollection polylines
 * for the current view coordinate system. The constructor subscribes to change events from the
 * ROI, the image view properties and the ROI services, and those handlers decide which derived
 * values to recompute. Contours are fetched through StructuresetDBL.GetContours for the current
 * coordinate system and then projected by TransformContours, so a fetch must come before a
 * projection. Every setter raises PropertyChanged only when the value actually changes.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using DM;
using BL;
using BaseMath;
using Usuals;
using MathNet.Spatial.Euclidean;

namespace VM.ViewerViewModel
{
  public class ROI_VM : IROI_VM, IPolyLines_VM, IElement_VM, INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged;

    public ROI_VM(IROI _data_object, IImageViewProperties_VM _image_view_properties, IStructuresetDBL _structureset_dbl,
                                     IROIServices _roi_services)
    {
      DataObject = _data_object;

      // DataObject_PropertyChanged is wrapped by Usuals.EventTools before subscribing; the wrapped
      // delegate is the one attached to the ROI, and it is kept in mRoiDM_event_handler.
      mRoiDM_event_handler = Usuals.EventTools.PropertyChangedEventHandlerDispatched(DataObject_PropertyChanged);
      ((INotifyPropertyChanged)DataObject).PropertyChanged += mRoiDM_event_handler;

      ImageViewProperties = _image_view_properties;
      ImageViewProperties.PropertyChanged += ImageViewProperties_PropertyChanged;

      StructuresetDBL = _structureset_dbl;

      ROIServices = _roi_services;
      ROIServices.PropertyChanged += ROIServices_PropertyChanged;

      // IsAtPosition hands hit testing to this element, which gets a reference to this view model.
      PolyLinesElement = new PolyLinesElement_VM(this);

      LineThickness = 1;
      // Contours are fetched before Update runs because Update projects CurrentContoursDM. If the
      // ROI's contours are not yet initialized, the field stays null and PolyLines ends up null
      // until the ContoursInitialized event arrives.
      UpdateCurrentContourDM();
      Update(DataObject);
    }

    public double? Volume
    {
      get
      {
        return mVolume;
      }
      set
      {
        if (value != mVolume)
        {
          mVolume = value;
          NotifyPropertyChanged();
        }
      }
    }

    public bool VolumeValid
    {
      get
      {
        return mVolumeValid;
      }
      set
      {
        if (value != mVolumeValid)
        {
          mVolumeValid = value;
          NotifyPropertyChanged();
        }
      }
    }

    public bool VolumeCalculated
    {
      get
      {
        return mVolumeCalculated;
      }
      set
      {
        if (value != mVolumeCalculated)
        {
          mVolumeCalculated = value;
          NotifyPropertyChanged();
        }
      }
    }

    public String Info
    {
      get
      {
        return "ROI: " + Name;
      }
    }

    public Boolean Highlighted
    {
      get
      {
        return mHighlighted;
      }
      set
      {
        if (value != mHighlighted)
        {
          mHighlighted = value;

          NotifyPropertyChanged();
        }
      }
    }

    public Boolean Selected
    {
      get
      {
        return mSelected;
      }

      set
      {
        if (value != mSelected)
        {
          mSelected = value;
          NotifyPropertyChanged();
          // Visibility depends on Selected, so it is recomputed on every change. For example,
          // deselecting collapses the ROI even while ROIs are globally visible.
          UpdateVisibility();
        }
      }
    }

    public Brush Brush
    {
      get
      {
        return mBrush;
      }

      private set
      {
        if (mBrush != value)
        {
          mBrush = value;
          NotifyPropertyChanged();
        }
      }
    }

    public IROI DataObject { get; }

    public PointCollection[] PolyLines
    {
      get
      {
        return mPolyLines;
      }

      set
      {
        if (value != mPolyLines)
        {
          mPolyLines = value;
          NotifyPropertyChanged();
        }
      }
    }

    public Double LineThickness
    {
      get
      {
        return mLineThickness;
      }

      set
      {
        if (mLineThickness != value)
        {
          mLineThickness = value;
          NotifyPropertyChanged();
        }
      }
    }
    
    public string Name
    {
      get
      {
        return mName;
      }

      private set
      {
        if (mName != value)
        {
          mName = value;
          NotifyPropertyChanged();
        }
      }
    }

    public int Number
    {
      get
      {
        return mNumber;
      }

      private set
      {
        if (mNumber != value)
        {
          mNumber = value;
          NotifyPropertyChanged();
        }
      }
    }

    public ROITypeGroup ROITypeGroup
    {
      get
      {
        return mROITypeGroup;
      }
      set
      {
        if (mROITypeGroup != value)
        {
          mROITypeGroup = value;
          NotifyPropertyChanged();
        }
      }
    }

    public Visibility Visibility
    {
      get
      {
        return mVisible;
      }

      set
      {
        if (mVisible != value)
        {
          mVisible = value;
          NotifyPropertyChanged();
        }
      }
    }

    public void Highlight(Boolean _value)
    {
      Highlighted = _value;
    }

    public bool IsAtPosition(Point _position, double _tolerance)
    {
      return PolyLinesElement.IsAtPosition(_position, _tolerance);
    }
    
    private PolyLinesElement_VM PolyLinesElement { get; }

    private System.Collections.Generic.IEnumerable<IContour> CurrentContoursDM
    {
      get
      {
        return mCurrentContoursDM;
      }

      // The comparison is by reference: assigning a new enumerable re-projects the polylines,
      // while reassigning the same instance does nothing.
      set
      {
        if (mCurrentContoursDM != value)
        {
          mCurrentContoursDM = value;

          UpdatePoints(mCurrentContoursDM);
        }
      }
    }

    private IImageViewProperties_VM ImageViewProperties { get; set; }
    private IROIServices ROIServices { get; set; }
    private IStructuresetDBL StructuresetDBL { get; }

    private void DataObject_PropertyChanged(object _sender, System.ComponentModel.PropertyChangedEventArgs _e)
    {
      if (_sender == DataObject)
      {
        switch (_e.PropertyName)
        {
          // The ROI has just received its contours, so they are fetched for the current coordinate
          // system and the brush is rebuilt from the display color.
          case "ContoursInitialized":
            UpdateCurrentContourDM();
            UpdateBrush(DataObject);
            break;
          case "Volume":
            IROI _roi = _sender as IROI;
            // Volume, validity and the calculated flag are all read back from StructuresetDBL, not
            // taken from the event arguments.
            UpdateVolume(_roi);
            UpdateVolumeValid(_roi);
            UpdateVolumeCalculated(_roi);
            break;
          default:
            break;
        }
      }
    }

    private void ImageViewProperties_PropertyChanged(object _sender, System.ComponentModel.PropertyChangedEventArgs _e)
    {
      if (_sender == ImageViewProperties)
      {
        switch (_e.PropertyName)
        {
          case "CoordinateSystem":
            // Only extended args carry the old and new systems; a plain PropertyChangedEventArgs
            // with this name is ignored.
            PropertyChangedExtendedEventArgs<CoordinateSystem> _e_extended = _e as PropertyChangedExtendedEventArgs<CoordinateSystem>;

            if (_e_extended != null)
            {
              UpdateCurrentCS(_e_extended.OldValue, _e_extended.NewValue);
            }
            break;

          case "FrameOfReference":
            // A new frame of reference needs the contours fetched again and every derived value
            // refreshed.
            UpdateCurrentContourDM();
            Update(DataObject);
            break;

          default:
            break;
        }
      }
    }

    private void ROIServices_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
    {
      if (_sender != ROIServices)
        return;

      switch (_e.PropertyName)
      {
        // The global ROI visibility switch only affects Visibility, which UpdateVisibility
        // combines with Selected.
        case "AreROIsVisible":
          UpdateVisibility();
          break;

        default:
          break;
      }
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so each setter raises the event for
    /// itself.
    /// </summary>
    private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void Update(IROI _roi)
    {
      UpdateBrush(_roi);
      UpdatePoints(CurrentContoursDM);
      UpdateName(_roi);
      UpdateNumber(_roi);
      UpdateROITypeGroup(_roi);
      UpdateVisibility();
      UpdateVolume(_roi);
      UpdateVolumeValid(_roi);
      UpdateVolumeCalculated(_roi);
    }

    private void UpdateVolume(IROI _roi)
    {
      Volume = StructuresetDBL.GetVolume(_roi);
    }

    private void UpdateVolumeCalculated(IROI _roi)
    {
      VolumeCalculated = StructuresetDBL.IsVolumeCalculated(_roi);
    }

    private void UpdateVolumeValid(IROI _roi)
    {
      VolumeValid = StructuresetDBL.IsVolumeValid(_roi);
    }

    private void UpdateBrush(IROI _roi)
    {
      // Without a display color the previous Brush is kept, which is null until a color has been
      // seen.
      if (!_roi.DisplayColor.HasValue)
        return;
      
      Byte _r = _roi.DisplayColor.Value.R;
      Byte _g = _roi.DisplayColor.Value.G;
      Byte _b = _roi.DisplayColor.Value.B;
      
      // FromRgb produces an opaque color, so any alpha in the display color is dropped; R=255,
      // G=0, B=0 gives an opaque red brush. A new brush instance is created on each call, so Brush
      // raises PropertyChanged every time.
      System.Windows.Media.Color _ros_media_color = System.Windows.Media.Color.FromRgb(_r, _g, _b);
      Brush = new SolidColorBrush(_ros_media_color);
    }

    private void UpdateCurrentContourDM()
    {
      // Until the ROI reports its contours as initialized, CurrentContoursDM keeps its prior
      // value.
      if(DataObject.ContoursInitialized)
        CurrentContoursDM = StructuresetDBL.GetContours(DataObject, ImageViewProperties.CoordinateSystem);
    }

    private void UpdateCurrentCS(CoordinateSystem _old_cs, CoordinateSystem _new_cs)
    {
      // If the new system is rotated or moved relative to the old one, contours are fetched again
      // for it; otherwise the existing contours are only re-projected into the new system.
      if (_old_cs.IsRotatedOrMovedCS(_new_cs))
      {
        UpdateCurrentContourDM();
      }
      else
      {
        UpdatePoints(CurrentContoursDM);
      }
    }

    private void UpdatePoints(System.Collections.Generic.IEnumerable<IContour> _contours)
    {
      // If the plan, coordinate system, frame of reference or contours is missing, the ROI draws
      // nothing: PolyLines is cleared rather than left at its last value.
      if (ImageViewProperties.Plan == null ||
          ImageViewProperties.CoordinateSystem == null ||
          ImageViewProperties.FrameOfReference == null ||
          CurrentContoursDM == null)
      {
        PolyLines = null;
        return;
      }

      PolyLines = StructuresetDBL.TransformContours(ImageViewProperties.CoordinateSystem, CurrentContoursDM);
    }
    
    private void UpdateName(IROI _roi)
    {
      Name = _roi.Name;
    }

    private void UpdateNumber(IROI _roi)
    {
      Number = _roi.Number;
    }

    private void UpdateROITypeGroup(IROI _roi)
    {
      ROITypeGroup = StructuresetDBL.GetROIType(_roi);
    }

    private void UpdateVisibility()
    {
      // The ROI is visible only when it is selected and ROIs are globally shown; every other
      // combination collapses it.
      if (Selected && ROIServices.AreROIsVisible)
      {
        Visibility = Visibility.Visible;
      }
      else
      {
        Visibility = Visibility.Collapsed;
      }
    }

    private Brush mBrush;
    private System.Collections.Generic.IEnumerable<IContour> mCurrentContoursDM;
    private PointCollection[] mPolyLines;
    private Double mLineThickness;
    private String mName;
    private int mNumber;
    private ROITypeGroup mROITypeGroup;
    /// <summary>
    /// The ROI starts collapsed, and the constructor's Update call sets the real visibility.
    /// </summary>
    private Visibility mVisible = Visibility.Collapsed;
    private Boolean mHighlighted;
    /// <summary>
    /// ROIs start selected, so a new ROI shows as soon as ROIs are globally visible.
    /// </summary>
    private Boolean mSelected = true;
    private Double? mVolume;
    private Boolean mVolumeValid;
    private Boolean mVolumeCalculated;
    private PropertyChangedEventHandler mRoiDM_event_handler;
  }
}
