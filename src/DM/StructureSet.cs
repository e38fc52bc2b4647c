using MathNet.Spatial.Euclidean;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using static Usuals.EventTools;

namespace DM
{
  /// <summary>
  /// An RT Structure Set with its ROIs and the images its contours were drawn on.
  /// </summary>
  public class StructureSet : DataObject, IStructureSet
  {
    public event EventHandler<AddedEventArgs<IReadOnlyCollection<Tuple<string, IImage>>>> NewReferencedImagesApplied;

    public IPatient Patient { get; set; }

    public IFrameOfReference FOR { get; set; }

    public IReadOnlyCollection<IROI> ROIs
    {
      get { return mROIs; }
      set { Set(ref mROIs, value); }
    }

    public IReadOnlyCollection<Tuple<string, IImage>> ReferencedContourImages
    {
      get { return mReferencedContourImages; }
    }

    public string Name
    {
      get { return mName; }
      set { Set(ref mName, value); }
    }

    public string Description { get; set; }

    public DateTime? StructureSetDateTime
    {
      get { return mStructureSetDateTime; }
      set { Set(ref mStructureSetDateTime, value); }
    }

    public DateTime? CreationDateTime { get; set; }

    /// <summary>
    /// UIDs of the contoured images.
    /// </summary>
    public List<string> ReferencedImageUIDs { get; set; } = new List<string>();

    /// <summary>
    /// Replaces the list of (UID, image) pairs of the contoured images; an image not read yet is
    /// null.
    /// </summary>
    public void ApplyReferencedImages(IReadOnlyCollection<Tuple<string, IImage>> _referenced_images)
    {
      mReferencedContourImages = _referenced_images;
      NewReferencedImagesApplied?.Invoke(this, new AddedEventArgs<IReadOnlyCollection<Tuple<string, IImage>>>(_referenced_images));
    }

    private IReadOnlyCollection<IROI> mROIs = new List<IROI>();
    private IReadOnlyCollection<Tuple<string, IImage>> mReferencedContourImages = new List<Tuple<string, IImage>>();
    private string mName;
    private DateTime? mStructureSetDateTime;
  }

  public class ROI : IROI, INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged;

    public StructureSet StructureSet { get; set; }

    public string Name { get; set; }

    public int Number { get; set; }

    public Color? DisplayColor { get; set; }

    /// <summary>
    /// RT ROI Interpreted Type (PTV, CTV, GTV, ORGAN, EXTERNAL ...).
    /// </summary>
    public string InterpretedType { get; set; }

    public List<Contour> Contours { get; } = new List<Contour>();

    /// <summary>
    /// The contours are read with the structure set, before the ROI is handed out.
    /// </summary>
    public bool ContoursInitialized { get; set; }

    /// <summary>
    /// Volume in cm³, null until it is calculated.
    /// </summary>
    public double? Volume
    {
      get { return mVolume; }
      set
      {
        if (value != mVolume)
        {
          mVolume = value;
          PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Volume)));
        }
      }
    }

    public bool IsVolumeCalculated { get; set; }

    private double? mVolume;
  }

  /// <summary>
  /// One contour of an ROI, in patient coordinates.
  /// </summary>
  public class Contour : IContour
  {
    public Contour(IList<Point3D> _points, string _geometric_type, string _referenced_image_uid)
    {
      Points = _points;
      GeometricType = _geometric_type;
      ReferencedImageUID = _referenced_image_uid;
    }

    public IList<Point3D> Points { get; }

    public string GeometricType { get; }

    public string ReferencedImageUID { get; }
  }
}
