/*
 * Decides which patients, plans and other objects are visible. It tracks observable collections,
 * applies a filter text split into words, and raises events when visibility, items or the filter
 * change.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using static Usuals.EventTools;

namespace VM
{
    public interface IVisibilityManager
    {
        event EventHandler<AddedEventArgs<object>> VisibilityChanged;
        event EventHandler<AddedEventArgs<object>> VisibilityObjectRemoved;
        event EventHandler<AddedEventArgs<object>> FilterTextChanged;

        /// <summary>
        /// This holds the filter text after it has been split into words.
        /// </summary>
        IReadOnlyList<string> ParsedFilterWords { get; }

        /// <summary>
        /// The constraint requires both enumeration and collection-change notification, so later
        /// additions to the list can be followed.
        /// </summary>
        void AddVisibleList<T>(T _visible_objects) where T : IEnumerable<object>, INotifyCollectionChanged;
        bool IsVisible(object _object);        
        void ClearAllVisibleItems();
        /// <summary>
        /// This returns a bool, which reports the outcome of setting the text.
        /// </summary>
        bool SetFilterText(string _text);
        bool PatientFilter(Patient_VM _patient);

        IEnumerable<Plan_VM> GetVisiblePlans();
        IEnumerable<Patient_VM> GetVisiblePatients();
    }
}
