/*
 * A drawable isoline with a colour, its data object, units and an optional value. Unregister
 * detaches it.
 */
using DM;
using System.Drawing;
using System.ComponentModel;

namespace VM.ViewerViewModel
{
    public interface IIsoline_VM : IPolyLines_VM, IElement_VM, INotifyPropertyChanged
    {
        Color Color { get; }
        IIsolineDM DataObject { get; }
        DoseUnits Units { get; }
        double? Value { get; }
        void Unregister();        
    }
}
