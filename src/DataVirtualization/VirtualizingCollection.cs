/*
 * Presents a large list to list views without loading it all. The count is asked of the provider
 * once and cached. Items are fetched one page at a time on first access and kept in a dictionary
 * keyed by page number. UpdateCollection drops the cache and the count and raises a Reset, so the
 * views read everything afresh. Every mutating member throws NotSupportedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace DataVirtualization
{
  /// <summary>
  /// Source of the pages of a VirtualizingCollection.
  /// </summary>
  public interface IItemsProvider<T>
  {
    int FetchCount();

    /// <summary>
    /// A page may come back shorter than asked; the indexer then returns default for the missing
    /// positions.
    /// </summary>
    IEnumerable<T> FetchRange(int _start_index, int _count);
  }

  /// <summary>
  /// Read-only list whose count comes from the provider and whose items are fetched a page at a
  /// time when they are first read.
  /// </summary>
  public class VirtualizingCollection<T> : IList<T>, IList, INotifyCollectionChanged
  {
    public VirtualizingCollection(IItemsProvider<T> _items_provider, int _page_size = 100)
    {
      ItemsProvider = _items_provider;
      PageSize = _page_size;
    }

    public IItemsProvider<T> ItemsProvider { get; }

    public int PageSize { get; }

    public event NotifyCollectionChangedEventHandler CollectionChanged;

    /// <summary>
    /// Drops the fetched pages, asks the provider for the count again and resets the views.
    /// </summary>
    public void UpdateCollection()
    {
      // Clearing the pages and setting the count back to -1 makes the next Count call ask the
      // provider again.
      mPages.Clear();
      mCount = -1;
      CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    public int Count
    {
      get
      {
        // A count of -1 marks that the provider has not been asked yet since construction or the
        // last update.
        if (mCount < 0)
        {
          mCount = ItemsProvider.FetchCount();
        }
        return mCount;
      }
    }

    public T this[int _index]
    {
      get
      {
        // This check reads Count, so even a first index access may fetch the count from the
        // provider.
        if (_index < 0 || _index >= Count)
        {
          throw new ArgumentOutOfRangeException(nameof(_index));
        }
        // For example, with a page size of 100, index 250 falls on page 2: the fetch asks for 100
        // items starting at 200, and offset 50 is returned.
        int page_index = _index / PageSize;
        if (!mPages.TryGetValue(page_index, out IList<T> page))
        {
          page = new List<T>(ItemsProvider.FetchRange(page_index * PageSize, PageSize));
          mPages[page_index] = page;
        }
        int offset = _index % PageSize;
        return offset < page.Count ? page[offset] : default(T);
      }
      set { throw new NotSupportedException(); }
    }

    object IList.this[int _index]
    {
      get { return this[_index]; }
      set { throw new NotSupportedException(); }
    }

    /// <summary>
    /// Enumeration reads every index, so it fetches and caches every page.
    /// </summary>
    public IEnumerator<T> GetEnumerator()
    {
      for (int i = 0; i < Count; i++)
      {
        yield return this[i];
      }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    /// <summary>
    /// Only pages already fetched are searched, so an item on a page that has not been loaded yet
    /// gives -1.
    /// </summary>
    public int IndexOf(T _item)
    {
      foreach (var page in mPages)
      {
        int offset = page.Value.IndexOf(_item);
        if (offset >= 0)
        {
          return page.Key * PageSize + offset;
        }
      }
      return -1;
    }

    int IList.IndexOf(object _value)
    {
      return _value is T item ? IndexOf(item) : -1;
    }

    public bool Contains(T _item)
    {
      return IndexOf(_item) >= 0;
    }

    bool IList.Contains(object _value)
    {
      return ((IList)this).IndexOf(_value) >= 0;
    }

    /// <summary>
    /// Copying reads every index, so it fetches every page not yet cached.
    /// </summary>
    public void CopyTo(T[] _array, int _array_index)
    {
      for (int i = 0; i < Count; i++)
      {
        _array[_array_index + i] = this[i];
      }
    }

    void ICollection.CopyTo(Array _array, int _index)
    {
      for (int i = 0; i < Count; i++)
      {
        _array.SetValue(this[i], _index + i);
      }
    }

    public bool IsReadOnly => true;

    bool IList.IsFixedSize => false;

    object ICollection.SyncRoot => this;

    bool ICollection.IsSynchronized => false;

    public void Add(T _item) { throw new NotSupportedException(); }
    int IList.Add(object _value) { throw new NotSupportedException(); }
    public void Insert(int _index, T _item) { throw new NotSupportedException(); }
    void IList.Insert(int _index, object _value) { throw new NotSupportedException(); }
    public bool Remove(T _item) { throw new NotSupportedException(); }
    void IList.Remove(object _value) { throw new NotSupportedException(); }
    public void RemoveAt(int _index) { throw new NotSupportedException(); }
    public void Clear() { throw new NotSupportedException(); }

    /// <summary>
    /// Fetched pages stay cached until UpdateCollection clears them.
    /// </summary>
    private readonly Dictionary<int, IList<T>> mPages = new Dictionary<int, IList<T>>();
    private int mCount = -1;
  }
}
