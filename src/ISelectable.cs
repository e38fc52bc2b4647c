/*
 * Lets an item take a selection state and expose its parent and children for tree selection.
 */
using System.Collections.Generic;

namespace VM
{
    public interface ISelectable
    {
        void SetSelectionState(SelectionStates_VM _selection_state);
        object GetSelectParent();        
        IReadOnlyList<object> GetSelectChildren();        
    }
}
