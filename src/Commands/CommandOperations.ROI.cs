/*
 * Commands that change ROI selection in an image viewer. Two of them pass the viewer's ROI
 * collection and ROI logic to the inherited SelectAllROIs with a target or avoidance group. The
 * third toggles one ROI and then recomputes the group selection flags.
 */
using VM.ViewerViewModel;
using VM.Commands;
using BL;

namespace VM.Commands
{
    public class SelectAllTargetROIsCommand : SelectROIsCommand
    {
        public override void Execute(object _parameter)
        {
            // If the parameter is not an ImageView_VM, both collections are passed on as null.
            var imageview = _parameter as ImageView_VM;
            SelectAllROIs(imageview?.ROIs, imageview?.ROIs_VM_BL, ROITypeGroup.TARGET);
        }
    }

    public class SelectAllAvoidanceROIsCommand : SelectROIsCommand
    {
        public override void Execute(object _parameter)
        {
            var imageview = _parameter as ImageView_VM;
            SelectAllROIs(imageview?.ROIs, imageview?.ROIs_VM_BL, ROITypeGroup.AVOIDANCE);
        }
    }

    public class SelectSingleROICommand : SelectROIsCommand
    {
        public override void Execute(object parameter)
        {
            // The parameter is expected to be a two-element array with the ROI first and the
            // viewer second.
            var param = (object[])parameter;
            if (param == null)
                return;

            var roi = param[0] as IROI_VM;
            var viewer = param[1] as ImageView_VM;
            var roi_collection = viewer?.ROIs;

            if (roi == null || roi_collection == null)
                return;

            // The ROI is toggled first so that the group flags recomputed next include its new
            // state.
            viewer?.ROIs_VM_BL?.ToogleRoiVisibility(roi);
            viewer?.ROIs_VM_BL?.UpdateSelectionGroupFlags(roi_collection);
        }
    }
}
