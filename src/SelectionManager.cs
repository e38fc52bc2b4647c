/*
 * Keeps a flat list of selected ISelectable items over a parent/child tree and pushes each change
 * down to visible children and up through parents. Selecting marks the item, recurses into its
 * children, recounts, then walks up through the parents. Unselecting clears the item, its
 * children, then its parents. Every path ends by refreshing IsAnySelection and the plan, series
 * and structure set counts from mSelectedList. That list, together with the tri-state AllSelected,
 * is the state all paths share. Events from the visibility manager feed the same paths when items
 * are shown, hidden or removed.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using Usuals;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace VM
{
    public class SelectionManager : ISelectionManager, INotifyPropertyChanged
    {
        bool mIsAnySelection;
        Plan_VM mLastSelectedPlan;

        int mSelectedPlansCount;
        int mSelectedOtherDataCount;
        int mSelectedStructuresetsCount;

        /// <summary>
        /// Membership here is what IsSelected tests and what the counts are taken from. A parent
        /// enters it only when selected directly, or through SelectParentItem while AllSelected is
        /// true.
        /// </summary>
        IList<ISelectable> mSelectedList = new List<ISelectable>();
        /// <summary>
        /// True after SelectAll(true), false when nothing is selected, and null for a mixed
        /// selection produced by SelectionToggle.
        /// </summary>
        bool? mAllSelected = false;

        #region Interface for the view
        public SelectionManager(IVisibilityManager _visibility_manager)
        {
            VisibilityManager = _visibility_manager;
            // Newly hidden items are unselected. Newly shown items are selected when everything is
            // selected or their parent is in the list. Items removed and no longer visible go
            // through RemoveItem.
            VisibilityManager.VisibilityChanged += EventTools.EventHandlerDispatched<EventTools.AddedEventArgs<object>>(VisibilityManager_VisibilityChanged);
            VisibilityManager.VisibilityObjectRemoved += EventTools.EventHandlerDispatched<EventTools.AddedEventArgs<object>>(VisibilityManager_VisibilityObjectRemoved);
        }

        public bool IsAnySelection
        {
            get { return mIsAnySelection; }
            private set
            {
                if (value != mIsAnySelection)
                {
                    mIsAnySelection = value;
                    NotifyPropertyChanged();
                }
            }
        }
        public int SelectedPlansCount
        {
            get { return mSelectedPlansCount; }
            private set
            {
                if (value != mSelectedPlansCount)
                {
                    mSelectedPlansCount = value;
                    NotifyPropertyChanged();
                }
            }
        }
        public int SelectedStructuresetsCount
        {
            get { return mSelectedStructuresetsCount; }
            set
            {
                if (value != mSelectedStructuresetsCount)
                {
                    mSelectedStructuresetsCount = value;
                    NotifyPropertyChanged();
                }
            }
        }
        public int SelectedOtherObjectsCount
        {
            get { return mSelectedOtherDataCount; }
            set
            {
                if (value != mSelectedOtherDataCount)
                {
                    mSelectedOtherDataCount = value;
                    NotifyPropertyChanged();
                }
            }
        }
        /// <summary>
        /// Returns a fresh copy, so callers can hold or iterate it while the manager keeps changing
        /// mSelectedList, and edits to it change nothing here.
        /// </summary>
        public IList<object> SelectedList { get { return new List<object>(mSelectedList); } }
        public bool? AllSelected
        {
            get { return mAllSelected; }
            set
            {
                if (value != mAllSelected)
                {
                    mAllSelected = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Tests list membership only, so a parent that is merely PARTIALLY_SELECTED returns false.
        /// </summary>
        public bool IsSelected(object _selectable_item)
        {
            // Something that is not an item cannot be selected
            if (_selectable_item == null)
                return false;
            return mSelectedList.Contains(_selectable_item);
        }

        /// <summary>
        /// SELECTED when the item is in the list, PARTIALLY_SELECTED when a visible descendant
        /// is, otherwise UNSELECTED.
        /// </summary>
        public SelectionStates_VM GetSelectionState(object _selectable_item)
        {
            // Recurses through visible descendants only. For a parent P not in the list, with a
            // visible child C that is in it, C reports SELECTED and P gets PARTIALLY_SELECTED. If
            // C is hidden, P is UNSELECTED.
            if (IsSelected(_selectable_item))
                return SelectionStates_VM.SELECTED;
            ISelectable selectable_item = _selectable_item as ISelectable;
            if (selectable_item != null)
            {
                foreach (object child in selectable_item.GetSelectChildren())
                {
                    if (VisibilityManager.IsVisible(child) && GetSelectionState(child) != SelectionStates_VM.UNSELECTED)
                        return SelectionStates_VM.PARTIALLY_SELECTED;
                }
            }
            return SelectionStates_VM.UNSELECTED;
        }

        // You should only pass values returned from the PlanCollection (i.e. IStructureSet_VM, IRadiationSet_VM, IImageSet_VM etc.)
        // to avoid unwanted behaviour
        public void SelectionToggle(object _selectable_item)
        {
            // Typecast
            ISelectable selectable_item = _selectable_item as ISelectable;
            if (selectable_item == null)
                return;

            // After unselecting, an empty list means AllSelected is false. Anything left over
            // makes it null, a mixed state.
            if (IsSelected(_selectable_item) == true)
            {
                UnselectItem(selectable_item);
                if (!mSelectedList.Any())
                    AllSelected = false;
                else
                    AllSelected = null;
            }
            else
            {
                // Setting null before the first selection makes SelectParentItem mark ancestors
                // PARTIALLY_SELECTED instead of adding them to the list.
                if (!mSelectedList.Any())
                    AllSelected = null;
                SelectItem(selectable_item);
            }
        }

        public void SelectAll(bool _value, IEnumerable<object> _selectable_items)
        {
            if (_value == true)
            {
                // The foreach casts each element to ISelectable, so an element that does not
                // implement it throws InvalidCastException.
                foreach (ISelectable item in _selectable_items)
                    SelectItem(item);
            }
            else
            {
                foreach (ISelectable item in _selectable_items)
                    UnselectItem(item);
            }

            // No need to update lists more than once, update after recursion is done
            AllSelected = _value;
            IsAnySelection = mSelectedList.Any();
            UpdateSelectionStates(SelectedList);
        }
        #endregion Interface for the view

        #region Private variables and properties
        IVisibilityManager VisibilityManager { get; set; }
        #endregion Private variables and properties

        #region Methods
        #region Selection/Unselecting
        /// <summary>
        /// Order matters: the item leaves the list first, its whole subtree next, and only then are
        /// the ancestors re-evaluated against what is still selected.
        /// </summary>
        void UnselectItem(ISelectable _selectable_item)
        {
            // Unselect the item
            UnselectItself(_selectable_item);

            // Unselect children
            UnselectChildrens(_selectable_item);

            // Unselect parent
            UnselectParentItem(_selectable_item);
        }

        void UnselectItself(ISelectable _selectable_item)
        {
            // Sets UNSELECTED even when the item was never in the list, so stale
            // PARTIALLY_SELECTED marks are cleared too.
            _selectable_item.SetSelectionState(SelectionStates_VM.UNSELECTED);
            if (IsSelected(_selectable_item) == true)
                mSelectedList.Remove(_selectable_item);
        }

        void UnselectChildrens(ISelectable _selectable_item)
        {
            foreach (object child_object in _selectable_item.GetSelectChildren())
            {
                ISelectable child = child_object as ISelectable;
                if(child != null)
                    UnselectItem(child);
            }
        }

        /// <summary>
        /// Differs from UnselectItem in parent handling. The direct parent is dropped only when
        /// none of its children is both selected and visible, and nothing above that parent is
        /// touched. The removed item has already left the list, so it never keeps its parent. For
        /// example, with siblings A (selected, visible) and B being removed, A keeps the parent.
        /// </summary>
        internal void RemoveItem(ISelectable _selectable_item)
        {
            UnselectItself(_selectable_item);
            UnselectChildrens(_selectable_item);

            // Unselect parent
            ISelectable parent = _selectable_item.GetSelectParent() as ISelectable;
            if (parent == null)
            {
                IsAnySelection = mSelectedList.Any();
                UpdateSelectionStates(SelectedList);
                return;
            }

            bool unselect_parent = true;
            bool child_is_visible = false;

            foreach (object child_object in parent.GetSelectChildren())
            {
                ISelectable child = child_object as ISelectable;
                if (child != null)
                {
                    bool child_is_selected = IsSelected(child);
                    child_is_visible = this.VisibilityManager.IsVisible(child);
                    if (child_is_selected && child_is_visible)
                    {
                        // We found one child that is selected => the parent should not be unselected
                        unselect_parent = false;
                        break;
                    }
                }
            }

            if (unselect_parent == true)
            {
                parent.SetSelectionState(SelectionStates_VM.UNSELECTED);
                mSelectedList.Remove(parent);
            }

            IsAnySelection = mSelectedList.Any();
            UpdateSelectionStates(SelectedList);
        }

        /// <summary>
        /// Walks up to the root. At each level a parent leaves the list once a visible child is
        /// unselected, because it is no longer fully selected. Its state is then recomputed from
        /// the children still selected. Counts are refreshed at every level, and also at the root.
        /// </summary>
        void UnselectParentItem(ISelectable _selectable_item)
        {
            ISelectable parent = _selectable_item.GetSelectParent() as ISelectable;
            if (parent == null) // If there is no parent, we are done
            {
                // Gives the same result as the Any() checks used elsewhere.
                IsAnySelection = mSelectedList.Count() != 0;
                UpdateSelectionStates(SelectedList);
                return;
            }

            if (VisibilityManager.IsVisible(_selectable_item) && IsSelected(parent))
                mSelectedList.Remove(parent);

            IsAnySelection = mSelectedList.Any();
            UpdateSelectionStates(SelectedList);
            // A parent still in the list stays SELECTED. Otherwise it stays PARTIALLY_SELECTED
            // while at least one visible child remains selected or partially selected; otherwise
            // it becomes UNSELECTED.
            parent.SetSelectionState(GetSelectionState(parent));

            UnselectParentItem(parent);
        }

        /// <summary>
        /// Hidden items and their whole subtree are skipped. The item is added to the list before
        /// recursing into its children, so each child's SelectParentItem stops at this item instead
        /// of walking further up.
        /// </summary>
        void SelectItem(ISelectable _selectable_item)
        {
            if (this.VisibilityManager.IsVisible(_selectable_item))
            {
                // Select the item
                _selectable_item.SetSelectionState(SelectionStates_VM.SELECTED);
                if (IsSelected(_selectable_item) == false)
                    mSelectedList.Add(_selectable_item);

                // Select children
                foreach (object child in _selectable_item.GetSelectChildren())
                {
                    ISelectable selectable_child = child as ISelectable;
                    if (selectable_child != null)
                        SelectItem(selectable_child);
                }
                IsAnySelection = mSelectedList.Any();
                UpdateSelectionStates(SelectedList);
                // Select parent
                SelectParentItem(_selectable_item);
            }
        }

        /// <summary>
        /// Climbs until it meets an ancestor already in the list or the root. With AllSelected
        /// true, each ancestor is added and marked SELECTED. Otherwise it only gets
        /// PARTIALLY_SELECTED and stays out of the list, so it is not counted.
        /// </summary>
        void SelectParentItem(ISelectable _selectable_item)
        {
            ISelectable parent = _selectable_item.GetSelectParent() as ISelectable;
            if (parent == null) // If there is no parent, we are done
                return;

            if (IsSelected(parent) == false && this.VisibilityManager.IsVisible(_selectable_item))
            {
                if (AllSelected == true)
                {
                    mSelectedList.Add(parent);
                    parent.SetSelectionState(SelectionStates_VM.SELECTED);
                }
                else
                {
                    parent.SetSelectionState(SelectionStates_VM.PARTIALLY_SELECTED);
                }
                SelectParentItem(parent);
            }
        }

        /// <summary>
        /// CallerMemberName fills in the name of the property whose setter called this.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion Selection/Unselecting

        private void VisibilityManager_VisibilityChanged(object sender, EventTools.AddedEventArgs<object> _e)
        {
            // The args class is named for additions, but ObjectAdded here carries the item whose
            // visibility changed.
            ISelectable selectable_item = _e.ObjectAdded as ISelectable;
            if (selectable_item == null)
                return;

            if (!VisibilityManager.IsVisible(selectable_item))
            {
                UnselectItem(selectable_item);
                return;
            }
            else if (AllSelected == true || IsSelected(selectable_item.GetSelectParent() as ISelectable))
            {
                SelectItem(selectable_item);
                return;
            }
        }

        private void VisibilityManager_VisibilityObjectRemoved(object sender, EventTools.AddedEventArgs<object> _e)
        {
            ISelectable selectable_item = _e.ObjectAdded as ISelectable;
            if (selectable_item == null)
                return;

            // Removal is processed only once the item is no longer visible; a removal that leaves
            // it visible is ignored.
            if (!VisibilityManager.IsVisible(selectable_item))
            {
                RemoveItem(selectable_item);
                return;
            }
        }

        /// <summary>
        /// Recounts from scratch by runtime type. For example, a list of one Plan_VM and two
        /// Series_VM gives plans 1, other objects 2 and structure sets 0.
        /// </summary>
        void UpdateSelectionStates(IList<object> _list)
        {
            SelectedPlansCount = GetNumberOfSelectedPlans(_list);
            SelectedOtherObjectsCount = GetNumberOfSelectedSeries(_list);
            SelectedStructuresetsCount = GetNumberOfSelectedStructuresets(_list);
        }

        int GetNumberOfSelectedStructuresets(IList<object> _list)
        {
            // The is check also matches subclasses, and the following Select does not change the
            // count.
            return _list
                .Where((item) => item is StructureSet_VM)
                .Select((item) => item as StructureSet_VM)
                .Count();
        }

        int GetNumberOfSelectedPlans(IList<object> _list) 
        {
            return _list
                .Where((item) => item is Plan_VM)
                .Select((item) => item as Plan_VM)
                .Count();
        }

        int GetNumberOfSelectedSeries(IList<object> _list)
        {
            return _list
                .Where((item) => item is Series_VM)
                .Select((item) => item as Series_VM)
                .Count();
        }
        #endregion Methods

        #region UpdateReferencedImagesStates

        // Update the selection counts when ReferencedImagesState changes.
        private void LastSelectedPlan_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
        {
            // Ignores a plan that is no longer the tracked one, so only the current plan can
            // trigger a recount.
            if (_sender != LastSelectedPlan) return;

            if (_e.PropertyName == "ReferencedImagesState")
            {
                UpdateSelectionStates(SelectedList);
            }
        }

        Plan_VM LastSelectedPlan
        {
            set
            {
                // Detaching the old plan before attaching the new one keeps exactly one
                // subscription active. Assigning the same plan again does nothing, so it is never
                // subscribed twice.
                if (value != mLastSelectedPlan)
                {
                    if (mLastSelectedPlan != null)
                    {
                        mLastSelectedPlan.PropertyChanged -= LastSelectedPlan_PropertyChanged;
                    }
                    mLastSelectedPlan = value;
                    if (mLastSelectedPlan != null)
                    {
                        mLastSelectedPlan.PropertyChanged += LastSelectedPlan_PropertyChanged;
                    }
                }
            }
            get
            {
                return mLastSelectedPlan;
            }
        }

        #endregion UpdateReferencedImagesStates

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<SelectionStateChangedEventArgs> SelectionStateChanged
        {
            add { }
            remove { }
        }
    }
}
