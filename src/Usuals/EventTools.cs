using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;

namespace Usuals
{
  /// <summary>
  /// Event helpers. The *Dispatched wrappers capture the SynchronizationContext of the thread that
  /// creates them (on the UI thread that is WPF's dispatcher context); a call raised on another
  /// thread is posted there, a call on the creating thread runs inline.
  /// </summary>
  public static class EventTools
  {
    public class AddedEventArgs<T> : EventArgs
    {
      public AddedEventArgs(T _object_added)
      {
        ObjectAdded = _object_added;
      }

      public T ObjectAdded { get; }
    }

    public class RemovedEventArgs<T> : EventArgs
    {
      public RemovedEventArgs(T _object_removed)
      {
        ObjectRemoved = _object_removed;
      }

      public T ObjectRemoved { get; }
    }

    public static EventHandler<T> EventHandlerDispatched<T>(EventHandler<T> _handler)
    {
      var context = SynchronizationContext.Current;
      int thread = Environment.CurrentManagedThreadId;
      return (s, e) => Dispatch(context, thread, () => _handler(s, e));
    }

    public static EventHandler EventHandlerDispatched(EventHandler _handler)
    {
      var context = SynchronizationContext.Current;
      int thread = Environment.CurrentManagedThreadId;
      return (s, e) => Dispatch(context, thread, () => _handler(s, e));
    }

    public static PropertyChangedEventHandler PropertyChangedEventHandlerDispatched(EventHandler<PropertyChangedEventArgs> _handler)
    {
      var context = SynchronizationContext.Current;
      int thread = Environment.CurrentManagedThreadId;
      return (s, e) => Dispatch(context, thread, () => _handler(s, e));
    }

    public static NotifyCollectionChangedEventHandler NotifyCollectionChangedEventHandlerDispatched(EventHandler<NotifyCollectionChangedEventArgs> _handler)
    {
      var context = SynchronizationContext.Current;
      int thread = Environment.CurrentManagedThreadId;
      return (s, e) => Dispatch(context, thread, () => _handler(s, e));
    }

    /// <summary>
    /// The sender as a T, or null when it is not one.
    /// </summary>
    public static T SenderEvaluate<T>(object _sender) where T : class
    {
      return _sender as T;
    }

    /// <summary>
    /// The sender when it is the expected object; the expected object when the sender is no T;
    /// null when the sender is another T (events of other objects are ignored).
    /// </summary>
    public static T SenderEvaluate<T>(object _sender, T _expected) where T : class
    {
      T sender = _sender as T;
      if (sender == null)
      {
        return _expected;
      }
      return ReferenceEquals(sender, _expected) ? sender : null;
    }

    private static void Dispatch(SynchronizationContext _context, int _thread, Action _action)
    {
      if (_context == null || _thread == Environment.CurrentManagedThreadId)
      {
        _action();
      }
      else
      {
        _context.Post(_ => _action(), null);
      }
    }
  }

  /// <summary>
  /// Extension forms of the EventTools helpers (using static does not import extension methods).
  /// </summary>
  public static class EventToolsExtensions
  {
    public static EventHandler<T> EventHandlerDispatched<T>(this EventHandler<T> _handler)
    {
      return EventTools.EventHandlerDispatched(_handler);
    }

    public static PropertyChangedEventHandler PropertyChangedEventHandlerDispatched(this EventHandler<PropertyChangedEventArgs> _handler)
    {
      return EventTools.PropertyChangedEventHandlerDispatched(_handler);
    }

    public static NotifyCollectionChangedEventHandler NotifyCollectionChangedEventHandlerDispatched(this EventHandler<NotifyCollectionChangedEventArgs> _handler)
    {
      return EventTools.NotifyCollectionChangedEventHandlerDispatched(_handler);
    }

    public static T SenderEvaluate<T>(this object _sender, T _expected) where T : class
    {
      return EventTools.SenderEvaluate(_sender, _expected);
    }
  }
}
