/*
 * Isolines for display plus one live isoline, in shared dose units. Release frees them.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using DM;

namespace VM.ViewerViewModel
{
    public interface IIsolines_VM : INotifyPropertyChanged
    {
        ReadOnlyObservableCollection<IIsoline_VM> IsolineList { get; }
        IIsoline_VM LiveIsoline { get; }
        DoseUnits Units { get; }
        void Release();
    }
}
