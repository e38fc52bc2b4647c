/*
 * Decides whether view-model objects may be shown, based on a patient filter and on which
 * observable lists have been registered. AddVisibleList subscribes to a list's collection changes
 * and to property changes of its NonPlanObjects_VM and Patient_VM items, and turns them into
 * VisibilityChanged and VisibilityObjectRemoved events. SetFilterText splits the user's text into
 * words, which PatientFilter matches against each patient's name and ID. An object counts as
 * visible only if it passes the filter rules for its type and is also found by reference in one of
 * the registered lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using Usuals;


namespace VM
{
  public class VisibilityManager : IVisibilityManager
  {
    #region Construction
    public VisibilityManager()
    {
    }
    #endregion // Construction
    
    public event EventHandler<EventTools.AddedEventArgs<object>> VisibilityChanged;

    public event EventHandler<EventTools.AddedEventArgs<object>> VisibilityObjectRemoved;

    /// <summary>
    /// The argument carries mParsedWords itself, the same list that the next SetFilterText call
    /// clears and refills.
    /// </summary>
    public event EventHandler<EventTools.AddedEventArgs<object>> FilterTextChanged;

    public IReadOnlyList<string> ParsedFilterWords => mParsedWords;

    /// <summary>
    /// The filter check runs first, so a filtered-out object returns false without any search.
    /// Otherwise each registered list is scanned for the same reference.
    /// </summary>
    public bool IsVisible(object _object)
    {
      if (!IsObjectPresentable(_object))
        return false;
      foreach (var visible_list in mVisibleItems)
      {
        foreach (var visible_object in visible_list)
        {
          if (visible_object == _object)
            return true;
        }
      }
      return false;
    }

    #region Add / Remove

    /// <summary>
    /// A list that is already registered is ignored. Items already in a new list are treated as
    /// added, so they get their subscriptions and a VisibilityChanged event.
    /// </summary>
    public void AddVisibleList<T>(T _visible_objects) where T :IEnumerable<object>,
      INotifyCollectionChanged
    {
      if (mVisibleItems.Contains(_visible_objects))
        return;

      _visible_objects.CollectionChanged += EventTools.NotifyCollectionChangedEventHandlerDispatched(CollectionChanged);
      mVisibleItems.Add(_visible_objects);
      if (_visible_objects.Count() != 0)
      {
        AddNewItems(_visible_objects.ToList());
      }
    }

    /// <summary>
    /// Each call removes entry 0 from mVisibleItems, so the loop ends when the list is empty. This
    /// depends on every entry implementing INotifyCollectionChanged, which the constraint on
    /// AddVisibleList ensures.
    /// </summary>
    public void ClearAllVisibleItems()
    {
      while (mVisibleItems.Count>0)
      {
        RemoveVisibleList(mVisibleItems[0]);
      }
    }

    #endregion // Add / Remove

    #region Filter
    /// <summary>
    /// With no filter words every patient passes. Otherwise every word must occur in the name or
    /// the ID.
    /// </summary>
    public bool PatientFilter(Patient_VM _patient)
    {
      if (ParsedFilterWords.Count==0)
        return true;
      return NameOrIDContains(_patient.FullDICOMPatientName,_patient.ID,mParsedWords);
    }

    public bool SetFilterText(string _text)
    {
      mParsedWords.Clear();
      // Each match is either a quoted phrase or a run of non-space, non-quote characters. For
      // smith "john a" 123 the words become smith, john a and 123. An empty pair of quotes leaves
      // a blank word, which is skipped.
      var reg_exp = new Regex("(\".*?\")|(\\s*[^\"\\s]+\\s*)"); // Searching for quoted words including spaces
      reg_exp.Matches(_text);
      foreach (Match match_word in reg_exp.Matches(_text))
      {
        var word = match_word.Value;
        word = word.Trim();
        word = word.Trim('"');
        if (string.IsNullOrWhiteSpace(word))
          continue;
        mParsedWords.Add(word.Trim());
      }

      NotifyFilterTextChanged(mParsedWords);
      return true;
    }

    /// <summary>
    /// The query is deferred, so filtering happens when the caller enumerates it and uses the
    /// filter words current at that time. A plan that sits in two lists is yielded twice.
    /// </summary>
    public IEnumerable<Plan_VM> GetVisiblePlans()
    {
      var visible_list = mVisibleItems.SelectMany(visible_items => visible_items, (visible_items, obj) => new {visible_items, obj})
        .Where(d => (d.obj is Plan_VM) && IsObjectPresentable(d.obj)).Select(d => d.obj as Plan_VM);
      return visible_list;
    }

    public IEnumerable<Patient_VM> GetVisiblePatients()
    {
      var visible_list = mVisibleItems.SelectMany(visible_items => visible_items, (visible_items, obj) => new {visible_items, obj})
        .Where(d => (d.obj is Patient_VM) && IsObjectPresentable(d.obj)).Select(d => d.obj as Patient_VM);
      return visible_list;
    }
    #endregion // Filter

    #region private
    private void NotifyVisibilityChanged(object _object)
    {
      VisibilityChanged?.Invoke(this,new EventTools.AddedEventArgs<object>(_object));
    }

    private void NotifyFilterTextChanged(IList<string> _new_list)
    {
      FilterTextChanged?.Invoke(this,new EventTools.AddedEventArgs<object>(_new_list));
    }

    private void NotifyVisibilityObjectRemoved(object _object)
    {
      VisibilityObjectRemoved?.Invoke(this,new EventTools.AddedEventArgs<object>(_object));
    }

    /// <summary>
    /// Only Add and Remove are handled, and Replace, Move and Reset actions are ignored. Removed
    /// items lose the handlers that AddNewItems attached.
    /// </summary>
    private void CollectionChanged(object _sender,NotifyCollectionChangedEventArgs _e)
    {
      switch (_e.Action)
      {
        case NotifyCollectionChangedAction.Add:
          AddNewItems(_e.NewItems);
          break;
        case NotifyCollectionChangedAction.Remove:
          foreach (var removed_item in _e.OldItems)
          {
            if (removed_item is NonPlanObjects_VM non_plan_objects)
              non_plan_objects.PropertyChanged -= Objects_PropertyChanged;
            if (removed_item is Patient_VM patient)
              patient.PropertyChanged -= Patient_vm_PropertyChanged;
            NotifyVisibilityObjectRemoved(removed_item);
          }
          break;
      }
    }

    private void AddNewItems(IList _new_items)
    {
      foreach (var new_item in _new_items)
      {
        if (new_item is NonPlanObjects_VM non_plan_objects)
        {
          non_plan_objects.PropertyChanged += Objects_PropertyChanged;
        }

        if (new_item is Patient_VM patient)
        {
          patient.PropertyChanged += Patient_vm_PropertyChanged;
        }
        NotifyVisibilityChanged(new_item);
      }
    }

    /// <summary>
    /// A change in PlansCount re-announces the patient, so listeners can reassess whether it should
    /// be shown.
    /// </summary>
    void Patient_vm_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
    {
      var senderParsed = EventTools.SenderEvaluate<Patient_VM>(_sender);
      if (senderParsed == null)
        return;

      switch (_e.PropertyName)
      {
        case nameof(Patient_VM.PlansCount):
          NotifyVisibilityChanged(senderParsed);
          break;
      }
    }

    /// <summary>
    /// A group that becomes empty is reported as removed, and one that becomes non-empty as
    /// changed, matching IsNonPlanObjectsPresentable.
    /// </summary>
    void Objects_PropertyChanged(object _sender,PropertyChangedEventArgs _e)
    {
      var senderParsed = EventTools.SenderEvaluate<NonPlanObjects_VM>(_sender);
      if (senderParsed == null)
        return;
      switch (_e.PropertyName)
      {
        case nameof(NonPlanObjects_VM.IsEmpty):
          if (senderParsed.IsEmpty)
            NotifyVisibilityObjectRemoved(senderParsed);
          else
            NotifyVisibilityChanged(senderParsed);
          break;
      }
    }

    /// <summary>
    /// Plans, series, structure sets and non-plan groups are judged by their patient. Row objects
    /// defer to their PatientObjects, and any other type is never presentable.
    /// </summary>
    private bool IsObjectPresentable(object _object)
    {
      if (_object is Plan_VM)
        return IsPlanPresentable(_object as Plan_VM);
      else if (_object is NonPlanObjects_VM)
        return IsNonPlanObjectsPresentable(_object as NonPlanObjects_VM);
      else if (_object is Patient_VM)
        return IsPatientPresentable(_object as Patient_VM);
      else if (_object is Series_VM)
        return IsSeriesPresentable(_object as Series_VM);
      else if (_object is StructureSet_VM)
        return IsStructureSetPresentable(_object as StructureSet_VM);
      // The rows of the object list are presentable with the plan or patient objects they belong to.
      else if (_object is Beam_VM)
        return IsObjectPresentable((_object as Beam_VM).PatientObjects);
      else if (_object is ApplicationSetup_VM)
        return IsObjectPresentable((_object as ApplicationSetup_VM).PatientObjects);
      else if (_object is ArtificialPlanChild_VM)
        return IsObjectPresentable((_object as ArtificialPlanChild_VM).PatientObjects);
      else if (_object is NonPlanObjectsContainer)
        return IsObjectPresentable((_object as NonPlanObjectsContainer).PatientObjects);
      else 
        return false;
    }

    private bool IsPlanPresentable(Plan_VM _plan)
    {
      return PatientFilter(_plan.Patient);
    }

    private bool IsSeriesPresentable(Series_VM _series)
    {
      return PatientFilter(_series.NonPlanObject_VM.Patient);
    }

    private bool IsStructureSetPresentable(StructureSet_VM _structure_set)
    {
      return PatientFilter(_structure_set.NonPlanObject_VM.Patient);
    }

    /// <summary>
    /// A patient is shown when at least one of its plans or non-empty non-plan groups passes the
    /// filter. A patient with neither is hidden even when the filter is empty.
    /// </summary>
    private bool IsPatientPresentable(Patient_VM _patient)
    {
      var objects = _patient.Objects;

      foreach (var object_ in objects)
      {
        if (object_ is Plan_VM)
        {
          if (IsPlanPresentable(object_ as Plan_VM))
            return true;
        }
        else if (object_ is NonPlanObjects_VM)
        {
          if (IsNonPlanObjectsPresentable(object_ as NonPlanObjects_VM))
            return true;
        }
      }
      return false;
    }

    /// <summary>
    /// An empty group stays hidden whatever the filter says.
    /// </summary>
    private bool IsNonPlanObjectsPresentable(NonPlanObjects_VM _non_plan_objects)
    {
      if (_non_plan_objects.IsEmpty)
        return false;
      return PatientFilter(_non_plan_objects.Patient);
    }

    private void RemoveVisibleList(IEnumerable<object> _visible_objects)
    {
      var visible_objects_changed = _visible_objects as INotifyCollectionChanged;

      if (visible_objects_changed==null || !mVisibleItems.Contains(_visible_objects))
        return;
      
      mVisibleItems.Remove(_visible_objects);
      visible_objects_changed.CollectionChanged -= EventTools.NotifyCollectionChangedEventHandlerDispatched(CollectionChanged);
    }

    /// <summary>
    /// Words combine with AND, while name and ID combine with OR, matched case-insensitively as
    /// substrings. For the words smi and 12, name Smith and ID A123, smi is found in the name and
    /// 12 in the ID, so the result is true. An empty word list yields true.
    /// </summary>
    private bool NameOrIDContains(string _name,string _id,List<string> _words)
    {
      bool ret = true;
      var contains = false;
      foreach (var word in _words)
      {
        contains = false;
        if (_name != null)
        {
          contains = _name.IndexOf(word, 0, StringComparison.OrdinalIgnoreCase) != -1;
        }

        if (_id!=null)
        {
          // ReSharper disable once SimplifyConditionalOperatorToBitwiseOr
          contains = contains || (_id.IndexOf(word, 0, StringComparison.OrdinalIgnoreCase) != -1);
        }
        ret = ret && contains;
      }

      return ret;
    }

    /// <summary>
    /// The registered lists, in the order they were added. IsVisible and the GetVisible methods
    /// search all of them.
    /// </summary>
    private List<IEnumerable<object>> mVisibleItems = new List<IEnumerable<object>>();
    
    private List<string> mParsedWords = new List<string>();

    #endregion // private
  }
}
