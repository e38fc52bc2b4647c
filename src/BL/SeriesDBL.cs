/*
 * Answers a viewer's questions about an in-memory image series: how many frames it has, where each
 * frame lies, whether the series can be opened, and what grey image a given view produces. Frame
 * lookups go through Geometry.GetFrames, and positions go through Geometry.GetProjection.
 * GetImageAsync calls RenderSlice, and RenderSlice uses FindImage to pick the one frame that lies
 * in the viewed plane. Each call recomputes from the series, and no state is kept between calls.
 */
using DM;
using MathNet.Spatial.Euclidean;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BL
{
  /// <summary>
  /// Image series in the viewer: frame navigation along the slice normal and the CT slice with
  /// window centre and width. Every image is in memory, so results are ready at once and
  /// ImageLoaded is not needed.
  /// </summary>
  public class SeriesDBL : ISeriesDBL, IImageDBL
  {
    public event EventHandler<ImageLoadedEventArgs> ImageLoaded;

    public int GetMinIndex(ISeries _series)
    {
      return 0;
    }

    public int GetMaxIndex(ISeries _series)
    {
      // An empty series gives 0, the same value as GetMinIndex.
      return Math.Max(0, Geometry.GetFrames(_series).Count - 1);
    }

    public int GetFrameIndex(ISeries _series, CoordinateSystem _position)
    {
      var frames = Geometry.GetFrames(_series);
      var comparer = new ImagePlanesComparer();
      for (int i = 0; i < frames.Count; i++)
      {
        // Returns the first frame whose projection the comparer treats as equal to the position,
        // or -1 if no frame matches.
        if (comparer.Compare(Geometry.GetProjection(frames[i]), _position) == 0)
        {
          return i;
        }
      }
      return -1;
    }

    public double? GetSliceLocation(ISeries _series, int _frame_index)
    {
      var frames = Geometry.GetFrames(_series);
      if (_frame_index < 0 || _frame_index >= frames.Count)
      {
        return null;
      }
      // Gives the signed distance of the frame plane from the patient origin, measured along the
      // frame normal.
      return Geometry.ToPoint(frames[_frame_index].Position).ToVector3D().DotProduct(Geometry.Normal(frames[_frame_index].Orientation));
    }

    public CoordinateSystem GetInitialPosition(ISeries _series)
    {
      var frames = Geometry.GetFrames(_series);
      // Starts at the middle frame: 5 frames give index 2, and 4 frames also give index 2.
      return frames.Count == 0 ? null : Geometry.GetProjection(frames[frames.Count / 2]);
    }

    public CoordinateSystem GetFramePosition(ISeries _series, int _frame_index)
    {
      var frames = Geometry.GetFrames(_series);
      return _frame_index < 0 || _frame_index >= frames.Count ? null : Geometry.GetProjection(frames[_frame_index]);
    }

    public CoordinateSystem GetCoordinateSystemFromImage(IImage _image)
    {
      // The direct cast throws InvalidCastException for anything that is not an Image.
      return Geometry.GetProjection((Image)_image);
    }

    public CanOpenSeriesState_BL EvaluateCanOpenSeriesState(ISeries _series)
    {
      // Anything that is not a DM.Series is reported as having no images.
      var images = (_series as DM.Series)?.Images;
      if (images == null || images.Count == 0)
      {
        return CanOpenSeriesState_BL.SERIES_NO_IMAGES;
      }
      return images.All(image => image.PixelDataSupported && image.PixelData != null) ? CanOpenSeriesState_BL.SERIES_TO_OPEN : CanOpenSeriesState_BL.SERIES_MISSING_IMAGES;
    }

    public Task<ImageSourceInfo> GetImageAsync(CoordinateSystem _combined_transformation, double _viewport_width, double _viewport_height, double _window_width, double _window_center, ISeries _series, bool _try_populate)
    {
      int width = (int)Math.Ceiling(_viewport_width);
      // Rounds up so a fractional viewport is fully covered; 100.2 becomes 101.
      int height = (int)Math.Ceiling(_viewport_height);
      ErrorCode error_code = RenderSlice(_combined_transformation, width, height, _window_width, _window_center, _series, out byte[] pixels);
      ImageSource image_source = null;
      if (error_code == ErrorCode.OK)
      {
        // Gray8 uses one byte per pixel, so the stride equals the width.
        var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Gray8, null, pixels, width);
        // A frozen bitmap can be used from threads other than the one that created it.
        bitmap.Freeze();
        image_source = bitmap;
      }
      // The task is already complete when it is returned.
      return Task.FromResult(new ImageSourceInfo(error_code, image_source));
    }

    /// <summary>
    /// Samples the slice of the series that lies in the viewed plane into a width x height grey
    /// image (nearest pixel, rescaled values mapped from [centre - width/2, centre + width/2] to
    /// 0..255; black outside the image).
    /// </summary>
    public ErrorCode RenderSlice(CoordinateSystem _combined_transformation, int _width, int _height, double _window_width, double _window_center, ISeries _series, out byte[] _pixels)
    {
      _pixels = null;
      Image image = FindImage(_combined_transformation, _series);
      if (image == null)
      {
        return ErrorCode.NO_IMAGE_AT_POSITION;
      }
      if (!image.PixelDataSupported)
      {
        return ErrorCode.UNSUPPROTED_IMAGE_DATA;
      }
      if (image.PixelData == null)
      {
        return ErrorCode.UNAVAILABLE_IMAGE_DATA;
      }
      _pixels = new byte[_width * _height];
      CoordinateSystem inverse = _combined_transformation.Invert();
      Point3D origin = Geometry.ToPoint(image.Position);
      Vector3D row = Geometry.RowDirection(image.Orientation);
      Vector3D column = Geometry.ColumnDirection(image.Orientation);
      double low = _window_center - _window_width / 2;
      for (int y = 0; y < _height; y++)
      {
        for (int x = 0; x < _width; x++)
        {
          // Maps the screen pixel centre back to a patient point, then takes its offset from the
          // image origin.
          Vector3D offset = inverse.Transform(new Point3D(x + 0.5, y + 0.5, 0)) - origin;
          // The row-direction offset divided by PixelSpacing[1] gives the column, and the
          // column-direction offset divided by PixelSpacing[0] gives the row.
          int c = (int)Math.Round(offset.DotProduct(row) / image.PixelSpacing[1]);
          int r = (int)Math.Round(offset.DotProduct(column) / image.PixelSpacing[0]);
          // Pixels that fall outside the image keep the array's default of 0 (black).
          if (r >= 0 && r < image.Rows && c >= 0 && c < image.Columns)
          {
            // With centre 40 and width 400, low is -160, so a value of 40 gives 127.5, which the
            // byte cast truncates to 127.
            double grey = (image.GetValue(r, c) - low) / _window_width * 255;
            _pixels[y * _width + x] = (byte)Math.Max(0, Math.Min(255, grey));
          }
        }
      }
      return ErrorCode.OK;
    }

    private static Image FindImage(CoordinateSystem _combined_transformation, ISeries _series)
    {
      if (_combined_transformation == null)
      {
        // A null transform therefore yields NO_IMAGE_AT_POSITION.
        return null;
      }
      Geometry.GetViewPlane(_combined_transformation, out Point3D point, out Vector3D normal);
      // Picks the first frame whose normal is parallel or antiparallel to the view normal and
      // whose origin lies within ImagePlanesComparer.Tolerance of the view plane.
      return Geometry.GetFrames(_series).FirstOrDefault(image =>
        Math.Abs(Math.Abs(Geometry.Normal(image.Orientation).DotProduct(normal)) - 1) < 1e-6
        && Math.Abs((Geometry.ToPoint(image.Position) - point).DotProduct(normal)) <= ImagePlanesComparer.Tolerance);
    }
  }
}
