/*
 * Keeps a chart-ready list of dose-volume histogram series in step with one plan, plus flags about
 * how complete the plan's histograms are. The constructor hooks the plan's DVHAdded and DVHRemoved
 * events. An added histogram is only watched at first; its DVHSeries_VM is created later, when its
 * CalculationState changes to SUCCESS and a cumulative histogram is present. Removal drops both
 * the series and the watcher. After each state change or removal, the three availability
 * properties are recomputed from DoseStatisticsBL, and each property setter raises PropertyChanged
 * only when the value actually changes.
 */
using DM;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace VM.ViewerViewModel
{
    public class DVHGraph_VM : INotifyPropertyChanged
    {
        public DVHGraph_VM(DM.IPlan _plan, BL.IPlanDBL _plan_Bl, IDVHServices _dvh_services,IDVHVisibilityProvider _visibility_provider, BL.IDoseStatisticsBL _dose_statistics_bl)
        {
            Plan = _plan;
            PlanBL = _plan_Bl;
            DVHServices = _dvh_services;
            DVHVisibilityProvider = _visibility_provider;
            DoseStatisticsBL = _dose_statistics_bl;

            // The wrapped handlers are kept in fields, so the delegate instances attached here are
            // the same ones available for detaching later.
            mDVHAddedEventHandler = Usuals.EventTools.EventHandlerDispatched<Usuals.EventTools.AddedEventArgs<IDVH>>(Plan_DVHAdded);
            mDVHRemovedEventHandler = Usuals.EventTools.EventHandlerDispatched<Usuals.EventTools.RemovedEventArgs<IDVH>>(Plan_DVHRemoved);

            Plan.DVHAdded += mDVHAddedEventHandler;
            Plan.DVHRemoved += mDVHRemovedEventHandler;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Holds at most one series per IDVH instance, since AddDVH checks FindDVH first. Items are
        /// added only from UpdateDVH and removed only in Plan_DVHRemoved.
        /// </summary>
        public ObservableCollection<DVHSeries_VM> DVHSeries { get; set; } = new ObservableCollection<DVHSeries_VM>();
        public IEnumerable<String> RoisNotCoveredByDoseList
        {
            get
            {
                return mRoisNotCoveredByDoseList;
            }
            set
            {
                if (value != mRoisNotCoveredByDoseList)
                {
                    mRoisNotCoveredByDoseList = value;
                    NotifyPropertyChanged("RoisNotCoveredByDoseList");
                }
            }
        }
        public bool RoisNotCoveredByDose
        {
            get
            {
                return mRoisNotCoveredByDose;
            }
            set
            {
                if (value != mRoisNotCoveredByDose)
                {
                    mRoisNotCoveredByDose = value;
                    NotifyPropertyChanged("RoisNotCoveredByDose");
                }
            }
        }
        public bool AnyDvhAvailable
        {
            get
            {
                return mAnyDvhAvailable;
            }
            set
            {
                if (value != mAnyDvhAvailable)
                {
                    mAnyDvhAvailable = value;
                    NotifyPropertyChanged("AnyDvhAvailable");
                }
            }
        }
        public bool AllDvhsAvailable
        {
            get
            {
                return mAllDvhsAvailable;
            }
            set
            {
                if (value != mAllDvhsAvailable)
                {
                    mAllDvhsAvailable = value;
                    NotifyPropertyChanged("AllDvhsAvailable");
                }
            }
        }
        public DvhMode DvhMode
        {
            get
            {
                return mDvhMode;
            }
            set
            {
                if (value != mDvhMode)
                {
                    mDvhMode = value;
                    NotifyPropertyChanged("DvhMode");
                }
            }
        }
        /// <summary>
        /// Maps each watched histogram to the wrapped handler attached to it, because removing a
        /// handler needs the same delegate that was attached.
        /// </summary>
        private IDictionary<IDVH, PropertyChangedEventHandler> DictionaryDVH_PropertieChangedEventHandlers = new Dictionary<IDVH, PropertyChangedEventHandler>();

        private IPlan Plan { get; set; }
        private BL.IPlanDBL PlanBL { get; set; }
        private IDVHServices DVHServices { get; set; }

        private void Plan_DVHRemoved(object sender, Usuals.EventTools.RemovedEventArgs<IDVH> e)
        {
            // Events from any other plan are ignored; the as-cast yields null for a sender that is
            // not a plan, and that never equals the non-null Plan.
            if (Plan == sender as IPlan)
            {
                var dvh_vm = FindDVH(e.ObjectRemoved);
                if (dvh_vm != null)
                {
                    DVHSeries.Remove(dvh_vm);
                }
                // Unhooking happens even when no series existed, for example when a histogram is
                // removed before its calculation succeeded.
                UnRegisterToDVHEvents(e.ObjectRemoved);

                UpdateAnyDvhAvailable(Plan);
                UpdateAllDvhsAvailable(Plan);
                UpdateRoiNotCoveredByDose(Plan);
            }
        }
        private void Plan_DVHAdded(object sender, Usuals.EventTools.AddedEventArgs<IDVH> e)
        {
            if (Plan == sender as IPlan)
            {
                // No series is created here; one appears only once the histogram reports a
                // successful CalculationState.
                RegisterToDVHEvents(e.ObjectAdded);
            }
        }

        private void RegisterToDVHEvents(IDVH _dvh)
        {
            var dvh_property_changed_handler = Usuals.EventTools.PropertyChangedEventHandlerDispatched(Dvh_PropertyChanged);
            _dvh.PropertyChanged += dvh_property_changed_handler;
            // Dictionary.Add throws if the same histogram is added twice while still registered;
            // UnRegisterToDVHEvents removes its entry.
            DictionaryDVH_PropertieChangedEventHandlers.Add(_dvh, dvh_property_changed_handler);
        }
        private void UnRegisterToDVHEvents(IDVH _dvh)
        {
            PropertyChangedEventHandler dvh_property_changed_handler = null;
            if (DictionaryDVH_PropertieChangedEventHandlers.TryGetValue(_dvh, out dvh_property_changed_handler))
            {
                _dvh.PropertyChanged -= dvh_property_changed_handler;
                DictionaryDVH_PropertieChangedEventHandlers.Remove(_dvh);
            }
        }
        private void Dvh_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var dvh = sender as IDVH;
            if (dvh != null)
            {
                // Only CalculationState changes are acted on; notifications for other properties
                // leave the series untouched.
                switch (e.PropertyName)
                {
                    case "CalculationState":
                        {
                            UpdateDVH(dvh);
                        }
                        break;
                }
            }
        }

        private void UpdateDVH(IDVH _dvh)
        {
            // A failed or pending calculation creates no series but still falls through to refresh
            // the flags, so AllDvhsAvailable and the uncovered-ROI list reflect the new state. A
            // second SUCCESS notification for a histogram that is already shown builds a
            // DVHSeries_VM that AddDVH then discards.
            if (_dvh.CalculationState == DVH_CALCULATION_STATE.SUCCESS && _dvh.CumulativeHistogram != null)
            {
                // The initial visibility and highlight are read once, when the series is built,
                // from the provider's answer at that moment.
                var is_visible = DVHVisibilityProvider.IsVisible(_dvh);
                var is_highlighted = DVHVisibilityProvider.IsHighlighted(_dvh);
                var dvh_vm = new DVHSeries_VM(_dvh, is_visible, is_highlighted, DoseStatisticsBL);
                AddDVH(dvh_vm);
            }
            UpdateAnyDvhAvailable(Plan);
            UpdateAllDvhsAvailable(Plan);
            UpdateRoiNotCoveredByDose(Plan);
        }
        private void UpdateAnyDvhAvailable(IPlan _plan)
        {
            AnyDvhAvailable = DoseStatisticsBL.AnyDvhAvailable(_plan);
        }
        private void UpdateAllDvhsAvailable(IPlan _plan)
        {
            AllDvhsAvailable = DoseStatisticsBL.AllDvhAreCalculated(_plan);
        }
        private void UpdateRoiNotCoveredByDose(IPlan _plan)
        {
            // A null result sets RoisNotCoveredByDose to false and the list to null. Otherwise the
            // list is a new lazy Select on each call, so the reference-comparing setter raises a
            // change every time, and the names are read only when the list is enumerated.
            var rois_not_covered_by_dose = DoseStatisticsBL.GetRoisNotCoveredByDose(Plan);
            RoisNotCoveredByDose = rois_not_covered_by_dose?.Any() ?? false;
            RoisNotCoveredByDoseList = rois_not_covered_by_dose?.Select(r => r.Name);
        }

        private void AddDVH(DVHSeries_VM _dvh_vm)
        {
            // Series are matched by histogram reference, so an IDVH that is already in the list
            // keeps its existing view model and visibility state.
            if (FindDVH(_dvh_vm.DVH) == null)
            {
                DVHSeries.Add(_dvh_vm);
            }
        }
        private DVHSeries_VM FindDVH(IDVH _dvh_dm)
        {
            // Linear scan that returns null when no series wraps the given histogram.
            return
                DVHSeries.Where(dvh_vm => dvh_vm.DVH == _dvh_dm)
                .FirstOrDefault();
        }
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName]string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private IDVHVisibilityProvider DVHVisibilityProvider { get; }
        private BL.IDoseStatisticsBL DoseStatisticsBL { get; }

        private bool mAnyDvhAvailable = false;
        private bool mAllDvhsAvailable = false;
        private DvhMode mDvhMode;
        private System.EventHandler<Usuals.EventTools.AddedEventArgs<IDVH>> mDVHAddedEventHandler;
        private System.EventHandler<Usuals.EventTools.RemovedEventArgs<IDVH>> mDVHRemovedEventHandler;
        private bool mRoisNotCoveredByDose;
        private IEnumerable<String> mRoisNotCoveredByDoseList;
    }
}
