/*
 * Dose display contract for the viewer: drawing modes, live dose and the distance to the dose
 * frame. It returns a dose value and units at a 3D point and is updated from a plan, frame of
 * reference and plan logic.
 */
using System.ComponentModel;
using System.Windows;
using DM;
using MathNet.Spatial.Euclidean;
using BL;

namespace VM.ViewerViewModel
{
    public enum DoseDrawing
    {
        /// <summary>
        /// The modes are off, isolines, isoshades, or both combined.
        /// </summary>
        OFF,
        ISOLINES,
        ISOLINES_ISOSHADES,
        ISOSHADES
    }

    public interface IDoseServices : INotifyPropertyChanged
    {
        bool IsDoseToDisplay { get; }
        bool ShowDoseToFrameDistance { get; set; }
        bool LiveDoseActive { get; set; }
        DoseDrawing DoseDrawing { get; set; }
        double? DistanceToDoseFrame { get; set; }

        /// <summary>
        /// The position and both results are nullable, so a missing position or a point without
        /// dose can be expressed.
        /// </summary>
        void GetDoseValue(Point3D? _position, out double? _dose_value, out DoseUnits? _units);
        void UpdateServices(IPlan _plan, IFrameOfReference _for, IPlanDBL _planBL);
        /// <summary>
        /// The argument is a combined coordinate transform used to recompute DistanceToDoseFrame.
        /// </summary>
        void UpdateDistanceToDoseFrame(CoordinateSystem _combined_tranformation);
    }
}
