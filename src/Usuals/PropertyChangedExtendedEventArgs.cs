using System.ComponentModel;

namespace Usuals
{
  /// <summary>
  /// PropertyChangedEventArgs that carries the old and the new value.
  /// </summary>
  public class PropertyChangedExtendedEventArgs<T> : PropertyChangedEventArgs
  {
    public PropertyChangedExtendedEventArgs(string _property_name, T _old_value, T _new_value) : base(_property_name)
    {
      OldValue = _old_value;
      NewValue = _new_value;
    }

    public T OldValue { get; }

    public T NewValue { get; }
  }
}
