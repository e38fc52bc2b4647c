/*
 * A drawable, pickable ROI with a name, a number, a type group and a selection flag.
 */
using System.ComponentModel;
using BL;

namespace VM.ViewerViewModel
{
    public interface IROI_VM : IPolyLines_VM, IElement_VM, INotifyPropertyChanged
    {        
        string Name { get; }
        int Number { get; }
        ROITypeGroup ROITypeGroup { get; }
        bool Selected { get; set; }
    }
}
