/*
 * Converts image points to patient 3D coordinates and raises an event when its coordinate system
 * is updated.
 */
using System;
using System.Windows;
using MathNet.Spatial.Euclidean;
using static Usuals.EventTools;

namespace VM.ViewerViewModel
{
    public interface ICoordinateSystemServices
    {
        event EventHandler<AddedEventArgs<CoordinateSystem>> CoordinateSystemChanged;

        Point3D TransformImagePointToPatientCS(Point _point);

        /// <summary>
        /// The argument is the transform from 3D to pixel coordinates.
        /// </summary>
        void UpdateServices(CoordinateSystem _3D_to_pixel);
    }
}
