/*
 * Models an image series and its images. A series keeps its images in a list guarded by a lock on
 * that list. It raises ObjectAdded or ObjectRemoved after each change, and it hands out copies of
 * the list. Each image stores raw pixel bytes along with its bit depth, sign and rescale values.
 * GetValue turns one stored pixel into a rescaled value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Usuals.EventTools;

namespace DM
{
  /// <summary>
  /// An image series; its objects are the images read from its files.
  /// </summary>
  public class Series : DataObject, ISeries
  {
    public event EventHandler<AddedEventArgs<IDataCommon>> ObjectAdded;
    public event EventHandler<RemovedEventArgs<IDataCommon>> ObjectRemoved;

    public IPatient Patient { get; set; }

    public IFrameOfReference FOR { get; set; }

    public string Name
    {
      // A null Description falls back to Modality, but an empty Description is kept as it is.
      get { return Description ?? Modality; }
    }

    public string Modality { get; set; }

    public string Description { get; set; }

    public int? SeriesNumber { get; set; }

    public int ObjectsCount
    {
      get { lock (mImages) { return mImages.Count; } }
    }

    public IEnumerable<object> Objects
    {
      get { return Images; }
    }

    public IReadOnlyList<Image> Images
    {
      get { lock (mImages) { return mImages.ToList(); } }
    }

    public DateTime? CreationDateTime
    {
      // Max over nullable dates skips null values and gives null when there are no images or none
      // has a date.
      get { return Images.Max(image => image.CreationDateTime); }
    }

    public void AddImage(Image _image)
    {
      lock (mImages) { mImages.Add(_image); }
      ObjectAdded?.Invoke(this, new AddedEventArgs<IDataCommon>(_image));
    }

    public void RemoveImage(Image _image)
    {
      lock (mImages) { mImages.Remove(_image); }
      ObjectRemoved?.Invoke(this, new RemovedEventArgs<IDataCommon>(_image));
    }

    private readonly List<Image> mImages = new List<Image>();
  }

  /// <summary>
  /// One image of a series: its geometry and its stored pixels.
  /// </summary>
  public class Image : PixelGrid, IImage
  {
    public Series Series { get; set; }

    public DateTime? CreationDateTime { get; set; }

    public int BitsAllocated { get; set; }

    public int PixelRepresentation { get; set; }

    /// <summary>
    /// Defaulting the slope to 1, with the intercept at 0, makes an image that never sets them
    /// return its stored values unchanged.
    /// </summary>
    public double RescaleSlope { get; set; } = 1;

    public double RescaleIntercept { get; set; }

    public byte[] PixelData { get; set; }

    /// <summary>
    /// The transfer syntax of the file lets its pixels be read.
    /// </summary>
    public bool PixelDataSupported { get; set; }

    /// <summary>
    /// Rescaled value of a stored pixel.
    /// </summary>
    public double GetValue(int _row, int _column)
    {
      // Pixels are in row-major order. For example, with 512 columns, row 2 and column 3 give
      // index 1027, which is byte offset 2054 for 16-bit data.
      int index = _row * Columns + _column;
      double stored;
      if (BitsAllocated == 8)
      {
        stored = PixelData[index];
      }
      else if (PixelRepresentation == 1)
      {
        // Any BitsAllocated other than 8 is read as two bytes per pixel, in the machine's byte
        // order. PixelRepresentation 1 selects a signed value.
        stored = BitConverter.ToInt16(PixelData, index * 2);
      }
      else
      {
        stored = BitConverter.ToUInt16(PixelData, index * 2);
      }
      // For example, a stored value of 1000 with slope 1 and intercept -1024 gives -24.
      return stored * RescaleSlope + RescaleIntercept;
    }
  }
}
