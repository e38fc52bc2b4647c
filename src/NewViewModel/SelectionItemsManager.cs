/*
 * Keeps the set of selected tree items and spreads selection through the node hierarchy, which it
 * reads from INewBL_Node. Selecting an item adds it, then recursively its children, fetched
 * asynchronously, and then updates its ancestors; unselecting mirrors these steps. Each per-item
 * change raises SelectionStateChanged, and item view models listen to it to set their own Selected
 * flag. The HashSet is the only record of what is selected, so lookups depend on how
 * ISelectionItem instances compare as equal. After every successful add or remove, the summary
 * properties are recomputed and raise PropertyChanged when they change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace VM.NewViewModel
{
  public class SelectionItemsManager : ISelectionManager, INotifyPropertyChanged
  {
    public SelectionItemsManager(NewBL.INewBL_Node _node_bl)
    {
      NodeBL = _node_bl;
    }

    #region INotifyPropertyChanged Members

    public event PropertyChangedEventHandler PropertyChanged;

    #endregion INotifyPropertyChanged Members

    #region ISelectionManager Members

    public event EventHandler<SelectionStateChangedEventArgs> SelectionStateChanged;

    /// <summary>
    /// UpdateSelectionStates sets this to null while anything is selected and to false when nothing
    /// is. The setter is public, so a caller can set true, and SelectParentItem checks for that
    /// value.
    /// </summary>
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

    /// <summary>
    /// The property returns a fresh copy, so callers can keep enumerating it while the set changes;
    /// SelectAll relies on this when it removes items during its loop.
    /// </summary>
    public IList<object> SelectedList
    {
      get
      {
        return new List<object>(SelectionItems);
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

    public int SelectedOtherObjectsCount
    {
      get { return mSelectedOtherObjectsCount; }
      set
      {
        if (value != mSelectedOtherObjectsCount)
        {
          mSelectedOtherObjectsCount = value;
          NotifyPropertyChanged();
        }
      }
    }

    public bool IsSelected(object _selectable_item)
    {
      var selection_item = _selectable_item as ISelectionItem;

      if (selection_item == null)
        return false;

      return mSelectionItems.Contains(selection_item);
    }

    /// <summary>
    /// An item in the set is SELECTED. Otherwise only Patient or Study items with selected
    /// descendants, matched by RootID, are PARTIALLY_SELECTED; everything else is UNSELECTED.
    /// </summary>
    public SelectionStates_VM GetSelectionState(object _selectable_item)
    {
      var selection_state = SelectionStates_VM.UNSELECTED;

      if (IsSelected(_selectable_item))
        selection_state = SelectionStates_VM.SELECTED;
      else
      {
        var selection_item = _selectable_item as ISelectionItem;

        if (IsPartiallySelected(selection_item))
          selection_state = SelectionStates_VM.PARTIALLY_SELECTED;
      }

      return selection_state;
    }

    public void SelectAll(bool _value, IEnumerable<object> _selectable_items)
    {
      if (_value)
        return;

      // The query runs over one copied list, so the removals below do not disturb the later
      // enumerations.
      var selection_items = SelectedList
        .Select(item => new { selected_item = item as ISelectionItem })
        .Where(d => d.selected_item != null)
        .Select(d => d.selected_item);

      // ToList runs the parent lookup once, before any removal, and Distinct collapses siblings
      // that share a parent.
      var parents_to_deselect = selection_items
        .Select(item => new { parent = GetSelectParent(item) })
        .Where(d => d.parent != null)
        .Select(d => d.parent)
        .Distinct()
        .ToList();

      foreach (var selection_item in selection_items)
        UnselectItself(selection_item);

      // Parents need not be in the set: UnselectItself still raises UNSELECTED for them, and the
      // removal is simply a no-op.
      foreach (var selection_item in parents_to_deselect)
        UnselectItself(selection_item);
    }

    /// <summary>
    /// The async helpers are async void, so this method returns before the recursive walk over the
    /// children has finished.
    /// </summary>
    public void SelectionToggle(object _selectable_item)
    {
      var selection_item = _selectable_item as ISelectionItem;

      if (selection_item == null)
        return;

      if (IsSelected(_selectable_item))
      {
        UnselectItemAsync(selection_item);
      }
      else
      {
        SelectItemAsync(selection_item);
      }
    }

    #endregion ISelectionManager Members

    private NewBL.INewBL_Node NodeBL { get; }

    private IEnumerable<ISelectionItem> SelectionItems { get { return mSelectionItems; } }

    private void NotifyPropertyChanged([CallerMemberName]string propertyName = "")
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void UpdateSelectionStates(IEnumerable<ISelectionItem> _list)
    {
      IsAnySelection = _list.Any();
      SelectedPlansCount = GetNumberOfSelectedPlans(_list);
      SelectedOtherObjectsCount = GetNumberOfOtherObjects(_list);

      // Nonzero selections give null (mixed) rather than true; only an empty set gives a definite
      // false.
      if (IsAnySelection)
        AllSelected = null;
      else
        AllSelected = false;
    }

    private int GetNumberOfSelectedPlans(IEnumerable<ISelectionItem> _list)
    {
      // Plans are counted by distinct ID, so two entries with plan ID 7 but different RootIDs
      // count as 1.
      return _list.Where(item => item.Type == NewBL.NodeType.Plan).Select(item => item.ID).Distinct().Count();
    }

    private int GetNumberOfOtherObjects(IEnumerable<ISelectionItem> _list)
    {
      // Only StructureSet, Dose, Image, DoseVolumeHistogram and Series entries are counted;
      // Patient, Study and Plan entries are excluded.
      return _list.Where(item =>
        item.Type == NewBL.NodeType.StructureSet ||
        item.Type == NewBL.NodeType.Dose ||
        item.Type == NewBL.NodeType.Image ||
        item.Type == NewBL.NodeType.DoseVolumeHistogram ||
        item.Type == NewBL.NodeType.Series)
        .Distinct().Count();
    }

    /// <summary>
    /// The item comes first, then its whole subtree depth-first, and the ancestors last, so the
    /// parent update sees the finished subtree in the set.
    /// </summary>
    private async void SelectItemAsync(ISelectionItem _selectable_item)
    {
      SelectItself(_selectable_item);
      await SelectChildrenAsync(_selectable_item);
      SelectParentItem(_selectable_item);
    }

    private void SelectItself(ISelectionItem _selectable_item)
    {
      SetSelectionState(_selectable_item, SelectionStates_VM.SELECTED);
      AddSelectedItem(_selectable_item);
    }

    private void AddSelectedItem(ISelectionItem _selectable_item)
    {
      mSelectionItems.Add(_selectable_item);
      UpdateSelectionStates(mSelectionItems);
    }

    private void RemoveSelectedItem(ISelectionItem _selectable_item)
    {
      // Remove returns false for an absent item, and in that case no recompute and no property
      // notifications happen.
      if (mSelectionItems.Remove(_selectable_item))
        UpdateSelectionStates(mSelectionItems);
    }

    private async Task SelectChildrenAsync(ISelectionItem _selectable_item)
    {
      var children = await GetSelectChildrenAsync(_selectable_item);

      foreach (var child in children)
      {
        SelectItself(child);
        await SelectChildrenAsync(child);
      }
    }

    /// <summary>
    /// The walk goes up one level at a time and stops at the root or at the first ancestor already
    /// in the set. An ancestor is added as SELECTED only when AllSelected is true; otherwise it is
    /// only reported as PARTIALLY_SELECTED.
    /// </summary>
    private void SelectParentItem(ISelectionItem _selectable_item)
    {
      var parentputm = GetSelectParent(_selectable_item);

      if (parentputm == null)
        return;

      if (!IsSelected(parentputm))
      {
        if (AllSelected == true)
        {
          AddSelectedItem(parentputm);
          SetSelectionState(parentputm, SelectionStates_VM.SELECTED);
        }
        else
        {
          SetSelectionState(parentputm, SelectionStates_VM.PARTIALLY_SELECTED);
        }

        SelectParentItem(parentputm);
      }
    }

    private async void UnselectItemAsync(ISelectionItem _selectable_item)
    {
      UnselectItself(_selectable_item);
      await UnselectChildrenAsync(_selectable_item);
      UnselectParentItem(_selectable_item);
    }

    private void UnselectItself(ISelectionItem _selectable_item)
    {
      SetSelectionState(_selectable_item, SelectionStates_VM.UNSELECTED);
      RemoveSelectedItem(_selectable_item);
    }

    private async Task UnselectChildrenAsync(ISelectionItem _selectable_item)
    {
      var children = await GetSelectChildrenAsync(_selectable_item);

      foreach (var child in children)
      {
        UnselectItself(child);
        await UnselectChildrenAsync(child);
      }
    }

    private void UnselectParentItem(ISelectionItem _selectable_item)
    {
      var parentputm = GetSelectParent(_selectable_item);

      if (parentputm == null)
        return;

      // The parent is removed because one of its children is no longer selected. For example, a
      // parent with children A and B both selected, after A is unselected, is reported
      // PARTIALLY_SELECTED because B remains; with neither selected it is reported UNSELECTED.
      RemoveSelectedItem(parentputm);

      var child_state = SelectionStates_VM.UNSELECTED;

      // GetSelectChildren waits on the async fetch, because this method is synchronous.
      foreach (var child in GetSelectChildren(parentputm))
      {
        if (IsSelected(child))
        {
          child_state = SelectionStates_VM.PARTIALLY_SELECTED;
          break;
        }
      }

      SetSelectionState(parentputm, child_state);
      UnselectParentItem(parentputm);
    }

    /// <summary>
    /// The state is only announced here, not stored; the subscribed view models keep it.
    /// </summary>
    private void SetSelectionState(ISelectionItem _item, SelectionStates_VM _state)
    {
      NotifySelectionChanged(_item, _state);
    }

    private void NotifySelectionChanged(ISelectionItem _item, SelectionStates_VM _state)
    {
      SelectionStateChanged?.Invoke(this, new SelectionStateChangedEventArgs() { State = _state, Item = _item });
    }

    private IList<ISelectionItem> GetSelectChildren(ISelectionItem _item)
    {
      return Task.Run(async () => await GetSelectChildrenAsync(_item)).Result.ToList();
    }

    private async Task<IList<ISelectionItem>> GetSelectChildrenAsync(ISelectionItem _item)
    {
      var children = await NodeBL.GetChildrenAsync(_item.ID, _item.Type);

      return children.Select(child => (ISelectionItem)new SelectionItem(child.Item1, child.Item2, child.Item3)).ToList();
    }

    private ISelectionItem GetSelectParent(ISelectionItem _item)
    {
      // A null result from NodeBL means the item has no parent, and this ends both upward walks.
      var parent = NodeBL.GetParentSimple(_item.ID, _item.Type, _item.RootID);

      if (parent != null)
        return new SelectionItem(parent.Item1, parent.Item2, parent.Item3);

      return null;
    }

    /// <summary>
    /// A Patient counts as partial when any selected non-Plan item has a RootID equal to the
    /// patient's ID, and a Study when any selected item has a RootID equal to the study's ID. For
    /// example, a selected Dose with RootID 5 makes Patient 5 partial. No other type is ever
    /// partial.
    /// </summary>
    private bool IsPartiallySelected(ISelectionItem _selectable_item)
    {
      var is_partially_selected = false;

      if (_selectable_item.Type == NewBL.NodeType.Patient)
      {
        is_partially_selected = mSelectionItems
          .Where(item => item.Type != NewBL.NodeType.Plan && item.RootID == _selectable_item.ID)
          .Any();
      }
      else if (_selectable_item.Type == NewBL.NodeType.Study)
      {
        is_partially_selected = mSelectionItems
          .Where(item => item.RootID == _selectable_item.ID)
          .Any();
      }

      return is_partially_selected;
    }

    /// <summary>
    /// The field starts at false, which matches the empty set.
    /// </summary>
    private bool? mAllSelected = false;

    private bool mIsAnySelection;

    private int mSelectedOtherObjectsCount;

    private int mSelectedPlansCount;

    private HashSet<ISelectionItem> mSelectionItems = new HashSet<ISelectionItem>();
  }
}
