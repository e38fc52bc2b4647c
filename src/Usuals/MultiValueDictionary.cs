/*
 * Maps each key to a set of values, so a value is held at most once per key, and a lookup by value
 * has to scan every set.
 */
using System.Collections.Generic;

namespace Usuals
{
  /// <summary>
  /// One key to a set of values, searchable in both directions.
  /// </summary>
  public class MultiValueDictionary<TKey, TValue>
  {
    public void Add(TKey _key, TValue _value)
    {
      if (!mValues.TryGetValue(_key, out HashSet<TValue> values))
      {
        values = new HashSet<TValue>();
        mValues.Add(_key, values);
      }
      // Adding a value already in the key's set changes nothing.
      values.Add(_value);
    }

    /// <summary>
    /// Drops the key with all its values at once; single values cannot be removed.
    /// </summary>
    public bool Remove(TKey _key)
    {
      return mValues.Remove(_key);
    }

    public bool ContainsKey(TKey _key)
    {
      return mValues.ContainsKey(_key);
    }

    /// <summary>
    /// Hands out the stored set itself, so changes made to it show in later lookups.
    /// </summary>
    public bool TryGetValue(TKey _key, out HashSet<TValue> _values)
    {
      return mValues.TryGetValue(_key, out _values);
    }

    /// <summary>
    /// Walks all keys; where a value sits under several keys, the first met in the dictionary's
    /// enumeration is returned.
    /// </summary>
    public bool TryGetKey(TValue _value, out TKey _key)
    {
      foreach (var pair in mValues)
      {
        if (pair.Value.Contains(_value))
        {
          _key = pair.Key;
          return true;
        }
      }
      _key = default(TKey);
      return false;
    }

    private readonly Dictionary<TKey, HashSet<TValue>> mValues = new Dictionary<TKey, HashSet<TValue>>();
  }
}
