/*
 * Event data carrying a selection item and its new selection state.
 */
using System;

namespace VM
{
  public class SelectionStateChangedEventArgs : EventArgs
  {
    public NewViewModel.ISelectionItem Item;
    public SelectionStates_VM State;
  }
}
