/*
 * Selection contract for patients, plans and other objects: three-level item states, counts, an
 * event when states change, and toggling and select-all operations.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace VM
{
    public enum SelectionStates_VM
    {
        /// <summary>
        /// PARTIALLY_SELECTED lets a parent report that only some of its children are selected.
        /// </summary>
        UNSELECTED,
        PARTIALLY_SELECTED,
        SELECTED
    }

    public interface ISelectionManager : INotifyPropertyChanged
    {
        event EventHandler<SelectionStateChangedEventArgs> SelectionStateChanged;

        int SelectedOtherObjectsCount { get; }
        int SelectedPlansCount { get; }
        bool IsAnySelection { get; }

        IList<object> SelectedList { get; }
        /// <summary>
        /// This is nullable, so besides all and none a mixed selection can be represented.
        /// </summary>
        bool? AllSelected { get; set; }
        
        void SelectionToggle(object _selectable_item);        
        bool IsSelected(object _selectable_item);
        SelectionStates_VM GetSelectionState(object _selectable_item);

        /// <summary>
        /// This applies the given value to each of the supplied items.
        /// </summary>
        void SelectAll(bool _value, IEnumerable<object> _selectable_items);
    }
}
