/*
 * ROI collections with nullable selection flags for all ROIs, targets and avoidance. A separate
 * logic interface filters by type group, computes those flags, toggles one ROI and refreshes the
 * group flags.
 */
using BL;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;

namespace VM.ViewerViewModel
{
    public interface IROIs_VM : INotifyPropertyChanged
    {
        ReadOnlyCollection<IROI_VM> ROIList { get; }
        bool? AllSelected { get; set; }
        /// <summary>
        /// The flags are nullable, so a group where only some ROIs are selected can be represented.
        /// </summary>
        bool? TargetsSelected { get; set; }
        bool? AvoidanceSelected { get; set; }
        bool TargetROIsToDisplay { get; }
        bool AvoidanceROIsToDisplay { get; }
    }

    public interface IROIs_VM_BL
    {
        IEnumerable<IROI_VM> GetROIs(IROIs_VM _rois_vm, ROITypeGroup _type_group);
        bool? AreAllROIsSelected(IROIs_VM _rois_vm);
        bool? AreAllAvoidanceROIsSelected(IROIs_VM _rois_vm);
        bool? AreAllTargetROIsSelected(IROIs_VM _rois_vm);
        /// <summary>
        /// Callers toggle an ROI first and then call this so that the flags match the new
        /// selection.
        /// </summary>
        void UpdateSelectionGroupFlags(IROIs_VM _rois);
        void ToogleRoiVisibility(IROI_VM _roi_vm);        
    }
}
