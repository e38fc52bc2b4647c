/*
 * ROI display contract: whether there are ROIs to show and whether they are visible, the
 * visibility of the ROI list, and updates from a structure set.
 */
using DM;
using System.ComponentModel;
using System.Windows;

namespace VM.ViewerViewModel
{
    public interface IROIServices : INotifyPropertyChanged
    {
        bool AreROIsToDisplay { get; set; }
        bool AreROIsVisible { get; }
        Visibility ROIListVisibility { get; set; }

        void ChangeROIsVisibility(bool _visibility);
        void UpdateServices(IStructureSet _structure_set);
    }
}
