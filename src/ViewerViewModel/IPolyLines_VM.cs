/*
 * Drawing data for a set of polylines: point collections, thickness, brush, visibility and
 * highlight.
 */
using System.Windows;
using System.Windows.Media;

namespace VM.ViewerViewModel
{
    public interface IPolyLines_VM
    {
        bool Highlighted { get; set; }
        /// <summary>
        /// This is an array, so one object can draw several separate contours.
        /// </summary>
        PointCollection[] PolyLines { get; }
        double LineThickness { get; }
        Visibility Visibility { get; set; }
        Brush Brush { get; }
    }    
}
