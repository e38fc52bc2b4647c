/*
 * Links the ROI view models of an ImageView_VM to DVH series by ROI number. IsVisible and
 * IsHighlighted give a series its starting state from the first ROI whose Number matches, or false
 * when none does. After that, PropertyChanged handlers on each ROI push Selected and Highlighted
 * into the matching DVHSeries_VM. Handlers on the view model's ROIs and on the ROI collection's
 * ROIList rehook those rows when either is replaced. mRegisteredRois records each hooked row so
 * that all of them can be unhooked.
 */
using System.ComponentModel;
using System.Linq;

namespace VM.ViewerViewModel
{
    public class DVHVisibilityProvider : IDVHVisibilityProvider
    {
        public DVHVisibilityProvider(ImageView_VM _view_model)
        {
            ViewModel = _view_model;
            // A null view model leaves everything unhooked, and IsVisible and IsHighlighted then
            // return false.
            if(ViewModel!=null)
            {
                ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            }
            RoisVM = ViewModel?.ROIs;
            RegisterRoiPropertyChanges(ViewModel?.ROIs);
        }
        public bool IsVisible(DM.IDVH _dvh_dm)
        {
            var roi_vm = GetRelevantRoiVM(_dvh_dm.Roi);
            if(roi_vm==null)
            {
                return false;
            }
            return roi_vm.Selected;
        }
        public bool IsHighlighted(DM.IDVH _dvh_dm)
        {
            var roi_vm = GetRelevantRoiVM(_dvh_dm.Roi);
            if(roi_vm==null)
            {
                return false;
            }
            return roi_vm.Highlighted;
        }

        private IROI_VM GetRelevantRoiVM(DM.IROI _roi)
        {
            if(ViewModel?.ROIs==null)
            {
                return null;
            }
            // Matches by ROI number rather than by reference, so if numbers repeat, the first
            // view-model row with that number wins.
            return
                ViewModel.ROIs.ROIList
                .Where(roi_vm => roi_vm.Number == _roi.Number)
                .FirstOrDefault();
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if(sender==ViewModel && sender == ViewModel && e.PropertyName=="ROIs")
            {
                // When the replacement ROIs is null, nothing changes, and the rows and collection
                // listener from the previous ROIs stay hooked.
                if(ViewModel?.ROIs!=null)
                {
                    // Unhooks every row in mRegisteredRois before the new collection's rows are
                    // added to it, so no row ends up hooked twice.
                    UnRegisterRoiPropertyChanges();
                    if(RoisVM!=null)
                    {
                        RoisVM.PropertyChanged -= ROIs_PropertyChanged;
                    }
                    RoisVM = ViewModel?.ROIs;
                    RoisVM.PropertyChanged += ROIs_PropertyChanged;
                    RegisterRoiPropertyChanges(RoisVM);
                }
            }
        }
        private void ROIs_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a ROIList replacement on the current collection matters; notifications from a
            // collection that is no longer RoisVM are ignored.
            if (sender is IROIs_VM && sender == RoisVM && e.PropertyName == "ROIList")
            {
                UnRegisterRoiPropertyChanges();
                RegisterRoiPropertyChanges(sender as IROIs_VM);
            }
        }
        private void RegisterRoiPropertyChanges(IROIs_VM _rois_vm)
        {
            if(_rois_vm==null)
            {
                return;
            }
            foreach (var roi_vm in _rois_vm.ROIList)
            {
                roi_vm.PropertyChanged += Roi_PropertyChanged;
                mRegisteredRois.Add(roi_vm);
            }
        }
        private void UnRegisterRoiPropertyChanges()
        {
            if(RoisVM==null)
            {
                return;
            }
            // The rows that were hooked are unhooked, also when a replaced list no longer holds
            // them. The collection listener stays; ViewModel_PropertyChanged swaps it.
            foreach(var roi_vm in mRegisteredRois)
            {
                roi_vm.PropertyChanged -= Roi_PropertyChanged;
            }
            mRegisteredRois.Clear();
        }
        private void Roi_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var roi_vm = sender as IROI_VM;
            if (sender is IROI_VM)
            {
                if (e.PropertyName == "Selected")
                {
                    int roi_number = roi_vm.Number;
                    DVHSeries_VM dvh_vm = GetRelevantDVHseries(roi_number);
                    if(dvh_vm!=null)
                    {
                        // Selected and Highlighted are handled independently. A ROI that has no
                        // DVH series yet is skipped, and the series takes its state from IsVisible
                        // and IsHighlighted when it is created later.
                        dvh_vm.Visible = roi_vm.Selected;
                    }
                }
                if (e.PropertyName == "Highlighted")
                {
                    int roi_number = roi_vm.Number;
                    DVHSeries_VM dvh_vm = GetRelevantDVHseries(roi_number);
                    if (dvh_vm != null)
                    {
                        dvh_vm.Highlighted = roi_vm.Highlighted;
                    }
                }
            }
        }
        private DVHSeries_VM GetRelevantDVHseries(int _roi_number)
        {
            // Reads the series list through ViewModel.DVHGraph_VM on each call and returns the
            // first series whose ROI number matches, or null.
            return
                ViewModel.DVHGraph_VM.DVHSeries
                .Where(dvh_vm => dvh_vm.DVH.Roi.Number == _roi_number)
                .FirstOrDefault();
        }

        private ImageView_VM ViewModel { get; }
        private IROIs_VM RoisVM { get; set; }
        private System.Collections.Generic.List<IROI_VM> mRegisteredRois = new System.Collections.Generic.List<IROI_VM>();
    }
}
