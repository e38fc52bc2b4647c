using BL;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VM.ViewerViewModel
{
  /// <summary>
  /// Business logic that changes the state of a ROIs_VM
  /// </summary>
  public class ROIs_VM_BL : IROIs_VM_BL
  {

    /// <summary>
    /// Gets all ROIs that belong to a specific ROI group type
    /// </summary>
    /// <param name="_rois_vm">ROIs_VM</param>
    /// <param name="_type_group">Type Filter</param>
    /// <returns>List of ROIs</returns>
    public IEnumerable<IROI_VM> GetROIs(IROIs_VM _rois_vm, ROITypeGroup _type_group)
    {
      // A null view model yields an empty sequence rather than null, so callers can enumerate the
      // result without a check.
      if (_rois_vm == null)
        return new List<IROI_VM>();

      // The result is lazy: it reflects ROIList and the group of each ROI at the time it is
      // enumerated, not when this method was called.
      return _rois_vm?.ROIList.Where(roi_vm => roi_vm.ROITypeGroup == _type_group);
    }

    /// <summary>
    /// Returns whether all ROIs are selected.
    /// </summary>
    /// <param name="_rois_vm">ROIs_VM</param>
    /// <returns>true: all selected, false: none selected, null: selected and not selected ROIs</returns>
    public bool? AreAllROIsSelected(IROIs_VM _rois_vm)
    {
      // A null view model reports "none selected" (false), not the mixed state (null).
      if (_rois_vm == null)
        return false;

      return AreAllSelected(_rois_vm.ROIList);
    }

    /// <summary>
    /// Returns whether all Avoidance ROIs are selected.
    /// </summary>
    /// <param name="_rois_vm">ROIs_VM</param>
    /// <returns>true: all selected, false: none selected, null: selected and not selected ROIs</returns>
    public bool? AreAllAvoidanceROIsSelected(IROIs_VM _rois_vm)
    {
      if (_rois_vm == null)
        return false;

      var avoidances_list = _rois_vm.ROIList.Where(roi_vm => roi_vm.ROITypeGroup == ROITypeGroup.AVOIDANCE);
      return AreAllSelected(avoidances_list);
    }

    /// <summary>
    /// Returns whether all Target ROIs are selected.
    /// </summary>
    /// <param name="_rois_vm">ROIs_VM</param>
    /// <returns>true: all selected, false: none selected, null: selected and not selected ROIs</returns>
    public bool? AreAllTargetROIsSelected(IROIs_VM _rois_vm)
    {
      if (_rois_vm == null)
        return false;

      var target_list = _rois_vm.ROIList.Where(roi_vm => roi_vm.ROITypeGroup == ROITypeGroup.TARGET);
      return AreAllSelected(target_list);
    }

    /// <summary>
    /// Updates the selection flags for each group of ROIs: ROITypeGroup.AVOIDANCE, ROITypeGroup.TARGET, All.
    /// </summary>
    public void UpdateSelectionGroupFlags(IROIs_VM _rois)
    {
      if (_rois == null)
        return;

      // Each flag is recomputed from the current Selected values, so call this after any change to
      // ROI selection to keep the three group checkboxes in step.
      _rois.AllSelected = AreAllROIsSelected(_rois);
      _rois.AvoidanceSelected = AreAllAvoidanceROIsSelected(_rois);
      _rois.TargetsSelected = AreAllTargetROIsSelected(_rois);
    }

    /// <summary>
    /// Despite the name, this toggles Selected; Visibility follows through the Selected setter,
    /// which also honours the global AreROIsVisible switch.
    /// </summary>
    public void ToogleRoiVisibility(IROI_VM _roi_vm)
    {
      _roi_vm.Selected = !_roi_vm.Selected;
    }

    /// <summary>
    /// Returns true when no ROI is unselected, false when none is selected, and null for a mix. An
    /// empty list yields true, because the first test finds no unselected item.
    /// </summary>
    private bool? AreAllSelected(IEnumerable<IROI_VM> _poly_lines)
    {
      if (_poly_lines == null)
        return null;

      // An empty group ends here as true, so a group with no ROIs counts as fully selected.
      if (_poly_lines.Where(roi_vm => roi_vm.Selected == false).Any() == false)
        return true;

      if (_poly_lines.Where(roi_vm => roi_vm.Selected == true).Any() == false)
        return false;

      return null;
    }
  }
}
