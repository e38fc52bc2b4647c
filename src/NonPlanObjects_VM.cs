/*
 * Holds view models for a patient's non-plan objects, the structure sets and series reported by an
 * INonPlanObjectsBL. At construction and on every NonPlanObjectsUpdated event, all child view
 * models are unhooked and discarded, new ones are built from the BL's current object set,
 * DisplayDateTime is taken from the BL's newest date and IsEmpty is recomputed. Between rebuilds,
 * a child raising DisplayDateTime can only move this object's date later. NonPlanObjectsContainer
 * exposes the same child collection read-only, so its contents follow every rebuild, and the
 * ISelectable members put this node between the patient and its children in a selection tree.
 */
using BL;
using DM;
using Usuals;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace VM
{
  public class NonPlanObjects_VM : INotifyPropertyChanged, ISelectable, IPatientObjects_VM
  {
    public NonPlanObjects_VM(Patient_VM _parent_patient, IDatedBL _datedBL, INonPlanObjectsBL _non_plan_objectBL, ISeriesDBL _seriesDBL)
    {
      Patient = _parent_patient;
      // The container must exist before IsEmpty can change, because the IsEmpty setter writes
      // through to Objects.IsEmpty.
      Objects = new NonPlanObjectsContainer(this, mObjectsVM);
      IsEmpty = true;
      DatedBL = _datedBL;
      SeriesDBL = _seriesDBL;
      NonPlanObjectBL = _non_plan_objectBL;
      // Subscribing before the first update; the handler is passed through
      // EventTools.EventHandlerDispatched rather than attached directly.
      NonPlanObjectBL.NonPlanObjectsUpdated += EventTools.EventHandlerDispatched(NonPlanObjectBL_NonPlanObjectsUpdated);
      UpdateNonPlanObjects();
    }

    public Patient_VM Patient { get; set; }

    public IDatedBL DatedBL { get; }

    public ISeriesDBL SeriesDBL { get; }

    public NonPlanObjectsContainer Objects { get; private set; }

    public bool? Selected
    {
      get { return mSelected; }
      set
      {
        if (value != mSelected)
        {
          mSelected = value;
          NotifyPropertyChanged("Selected");
        }
      }
    }

    public bool IsEmpty
    {
      get { return mIsEmpty; }
      set
      {
        if (value != mIsEmpty)
        {
          mIsEmpty = value;
          NotifyPropertyChanged();
          // Keeps the container's IsEmpty equal to this one, so views bound to either see the same
          // value.
          Objects.IsEmpty = IsEmpty;
        }
      }
    }

    public DateTime? DisplayDateTime
    {
      get { return mDisplayDateTime; }
      set
      {
        if (value != mDisplayDateTime)
        {
          mDisplayDateTime = value;
          NotifyPropertyChanged();
        }
      }
    }

    #region ISelectable

    public void SetSelectionState(SelectionStates_VM _selection_state)
    {
      // SELECTED maps to true, PARTIALLY_SELECTED to null and UNSELECTED to false; any other value
      // leaves Selected unchanged.
      switch(_selection_state)
      {
        case SelectionStates_VM.SELECTED:
          { Selected = true; break; }
        case SelectionStates_VM.PARTIALLY_SELECTED:
          { Selected = null; break;  }
        case SelectionStates_VM.UNSELECTED:
          { Selected = false; break; }
      }
    }

    public object GetSelectParent()
    {
      return Patient;
    }

    public IReadOnlyList<object> GetSelectChildren()
    {
      // The live collection, so the returned list reflects later rebuilds.
      return mObjectsVM;
    }

    #endregion

    public event PropertyChangedEventHandler PropertyChanged;
    private void NotifyPropertyChanged([CallerMemberName]String propertyName = "")
    {
      if (PropertyChanged != null)
      {
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
      }
    }

    #region private members
    private INonPlanObjectsBL NonPlanObjectBL { get; set; }
    #endregion

    #region private event handling
    private void NonPlanObjectBL_NonPlanObjectsUpdated(object sender, EventArgs e)
    {
        UpdateNonPlanObjects();
    }

    private void UpdateNonPlanObjects()
    {
      HashSet<IDataCommon> non_plan_objects = NonPlanObjectBL.Objects;
      UpdateObjects(non_plan_objects);
      UpdateDisplayDateTime();
      // Counted after the rebuild, so only structure sets and series count: a BL set holding only
      // other object types still leaves IsEmpty true.
      IsEmpty = mObjectsVM.Count == 0;
    }

    private void UpdateDisplayDateTime()
    {
      // Replaces the date outright, null included, so a date raised earlier by a child is
      // overwritten by the BL's answer.
      DisplayDateTime = NonPlanObjectBL.GetNewestDateTime(DatedBL);
    }

    private void UpdateDisplayDateTime(DateTime? _date_time)
    {
      // A null date is ignored and a date only replaces a later or missing one: with the display
      // at 3 March, a child reporting 5 March moves it to 5 March, while 1 March leaves it as is.
      if (_date_time != null && (DisplayDateTime == null || _date_time > DisplayDateTime))
      {
        DisplayDateTime = _date_time;
      }
    }

    private void UpdateObjects(HashSet<IDataCommon> non_plan_objects)
    {
      // Unhooking each old view model stops discarded children from moving DisplayDateTime; series
      // view models are also unregistered. Removing from the front one at a time raises a
      // collection-changed event per item.
      while (mObjectsVM.Count > 0)
      {
        StructureSet_VM structure_set = mObjectsVM[0] as StructureSet_VM;
        if (structure_set == null)
        {
          Series_VM series_vm = mObjectsVM[0] as Series_VM;
          if (series_vm != null)
          {
            series_vm.PropertyChanged -= Series_VM_PropertyChanged;
            series_vm.Unregister();
          }
        }
        else
        {
          structure_set.PropertyChanged -= StructureSet_VM_PropertyChanged;
        }
        mObjectsVM.Remove(mObjectsVM[0]);
      }

      foreach (IDataCommon co in non_plan_objects)
      {
        // IStructureSet is tested first, so an object implementing both interfaces becomes a
        // StructureSet_VM; objects of neither type get no view model. Child order follows the
        // HashSet's enumeration order.
        if (co is IStructureSet)
        {
          StructureSet_VM ss_vm = new StructureSet_VM(co as IStructureSet, this, DatedBL);
          ss_vm.PropertyChanged += StructureSet_VM_PropertyChanged;
          mObjectsVM.Add(ss_vm);
        } else if (co is ISeries)
        {
          Series_VM series_vm = new Series_VM(co as ISeries, this);
          series_vm.PropertyChanged += Series_VM_PropertyChanged;
          mObjectsVM.Add(series_vm);
        }
      }
    }

    private void Series_VM_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
    {
      Series_VM series_vm = _sender as Series_VM;
      if (series_vm == null)
      {
        return;
      }
      // Only DisplayDateTime changes of a series affect this object; other property changes are
      // ignored.
      switch(_e.PropertyName)
      {
        case "DisplayDateTime":
          {
            UpdateDisplayDateTime(series_vm.DisplayDateTime);
            break;
          }        
      }
    }

    private void StructureSet_VM_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
    {
      StructureSet_VM ss_vm = _sender as StructureSet_VM;
      if (ss_vm == null)
      {
        return;
      }
      // Same rule as for series: only DisplayDateTime from a structure set is passed on.
      switch (_e.PropertyName)
      {
        case "DisplayDateTime":
          {
            UpdateDisplayDateTime(ss_vm.DisplayDateTime);
            break;
          }
      }
    }
    #endregion

    #region private fields
    /// <summary>
    /// Starts unselected; null is reserved for the partial state.
    /// </summary>
    private bool? mSelected = false;
    private DateTime? mDisplayDateTime = null;
    private bool mIsEmpty = true;
    ObservableCollection<object> mObjectsVM = new ObservableCollection<object>();
    #endregion
  }

  /// <summary>
  /// Bindable wrapper presenting the non-plan children read-only together with an empty flag;
  /// IsPlanObject is fixed to false.
  /// </summary>
  public class NonPlanObjectsContainer : INotifyPropertyChanged
  {
    private ReadOnlyObservableCollection<object> mObjects;

    public NonPlanObjectsContainer(IPatientObjects_VM _patient_objs, ObservableCollection<object> _mObjectsVM)
    {
      PatientObjects = _patient_objs;
      // The read-only wrapper views the owner's collection rather than a copy, so adds and removes
      // there show through immediately.
      mObjects = new ReadOnlyObservableCollection<object>(_mObjectsVM);
    }

    public IPatientObjects_VM PatientObjects { get; }
    public bool IsPlanObject { get { return false; } }
    public ReadOnlyObservableCollection<Object> Objects
    {
      get
      {
        return mObjects;
      }
      private set
      {
        if (value != mObjects)
        {
          mObjects = value;
          NotifyPropertyChanged("Objects");
        }
      }
    }

    public bool IsEmpty
    {
      get { return mIsEmpty; }
      set
      {
        if (mIsEmpty != value)
        {
          mIsEmpty = value;
          NotifyPropertyChanged("IsEmpty");
        }
      }
    }

    #region INotifyPropertyChanged
    public event PropertyChangedEventHandler PropertyChanged;
    private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
    {
      if (PropertyChanged!=null)
      {
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
      }
    }
    #endregion

    #region private members

    private bool mIsEmpty = true;

    #endregion
  }

}
