/*
 * Properties that describe what an image view shows: coordinate system, dose palette, frame of
 * reference and plan.
 */
using System.ComponentModel;
using DM;
using MathNet.Spatial.Euclidean;

namespace VM.ViewerViewModel
{
    public interface IImageViewProperties_VM : INotifyPropertyChanged
    {
        CoordinateSystem CoordinateSystem { get; set; }
        ColorPalette DoseColorPalette { get; set; }
        IFrameOfReference FrameOfReference { get; set; }
        IPlan Plan { get; set; }
    }
}
