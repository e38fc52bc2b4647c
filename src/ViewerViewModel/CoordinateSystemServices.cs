/*
 * Keeps the current transformation from 3D coordinates to image pixels and maps image points back
 * into the patient coordinate system by inverting it. UpdateServices replaces the transformation
 * and raises CoordinateSystemChanged only when the new value differs from the stored one.
 */
using System;
using MathNet.Spatial.Euclidean;
using Usuals;
using static Usuals.EventTools;

namespace VM.ViewerViewModel
{
  internal class CoordinateSystemServices : ICoordinateSystemServices
  {
		public event EventHandler<AddedEventArgs<CoordinateSystem>> CoordinateSystemChanged;

    public CoordinateSystemServices(CoordinateSystem _3D_to_pixel)
    {
      UpdateServices(_3D_to_pixel);
    }

    public Point3D TransformImagePointToPatientCS(System.Windows.Point _point)
    {
      // The image point is placed at z = 0, and the inverse is recomputed on every call.
      var point_3d = new Point3D(_point.X, _point.Y, 0);
      return Transformation_3D_to_pixel.Invert().Transform(point_3d);
    }

    public void UpdateServices(CoordinateSystem _3D_to_pixel)
    {
      // Passing the same value again raises nothing. On first construction the stored value starts
      // out null, so the new one is stored and the event fires with no subscribers yet.
      if (Transformation_3D_to_pixel != _3D_to_pixel)
      {
        Transformation_3D_to_pixel = _3D_to_pixel;
        NotifyCoordinateSystemChanged(_3D_to_pixel);
      }
    }

		CoordinateSystem Transformation_3D_to_pixel { get; set; }

		void NotifyCoordinateSystemChanged(CoordinateSystem _3D_to_pixel)
		{
			CoordinateSystemChanged?.Invoke(this, new AddedEventArgs<CoordinateSystem>(_3D_to_pixel));
		}
	}
}
