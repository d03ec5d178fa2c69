/*
 * Wraps an array behind the non-generic and generic list interfaces without copying it, so callers
 * see later changes made to the array. Every member is an explicit interface implementation and
 * can only be reached through an interface reference. Reads forward to the array, and each
 * mutating member throws NotSupportedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// In-place, no-copy adapter allowing arrays to be treated as <see cref="IList{T}"/> and <see cref="IReadOnlyList{T}"/>.
/// </summary>
internal sealed class ReadOnlyArrayList<T> : IList, IList<T>, IReadOnlyList<T>
{
    private readonly T[] _items;

    /// <summary>
    /// The array is held as given; a null array is accepted here and fails only on first use.
    /// </summary>
    public ReadOnlyArrayList(T[] items)
    {
        _items = items;
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return _items.GetEnumerator();
    }

    int ICollection.Count => _items.Length;
    bool ICollection.IsSynchronized => false;
    /// <summary>
    /// There is no separate lock object, so the wrapper itself is returned.
    /// </summary>
    object ICollection.SyncRoot => this;

    void ICollection.CopyTo(Array array, int index)
    {
        ((ICollection)_items).CopyTo(array, index);
    }

    object IList.this[int index]
    {
        // An index outside 0 to Length minus 1 throws the array's IndexOutOfRangeException.
        get => _items[index];
        set => throw new NotSupportedException();
    }

    /// <summary>
    /// Fixed size and read-only are reported together, since neither the length nor the items can
    /// change through this wrapper.
    /// </summary>
    bool IList.IsFixedSize => true;
    bool IList.IsReadOnly => true;

    int IList.Add(object value)
    {
        throw new NotSupportedException();
    }

    void IList.Clear()
    {
        throw new NotSupportedException();
    }

    bool IList.Contains(object value)
    {
        // Contains and IndexOf use the array's own search, which compares with default equality.
        return ((IList)_items).Contains(value);
    }

    int IList.IndexOf(object value)
    {
        return ((IList)_items).IndexOf(value);
    }

    void IList.Insert(int index, object value)
    {
        throw new NotSupportedException();
    }

    void IList.Remove(object value)
    {
        throw new NotSupportedException();
    }

    void IList.RemoveAt(int index)
    {
        throw new NotSupportedException();
    }

    IEnumerator<T> IEnumerable<T>.GetEnumerator()
    {
        return ((IEnumerable<T>)_items).GetEnumerator();
    }

    int IReadOnlyCollection<T>.Count => _items.Length;
    T IReadOnlyList<T>.this[int index] => _items[index];

    int ICollection<T>.Count => _items.Length;
    bool ICollection<T>.IsReadOnly => true;

    void ICollection<T>.Add(T item)
    {
        throw new NotSupportedException();
    }

    void ICollection<T>.Clear()
    {
        throw new NotSupportedException();
    }

    bool ICollection<T>.Contains(T item)
    {
        return ((ICollection<T>)_items).Contains(item);
    }

    void ICollection<T>.CopyTo(T[] array, int arrayIndex)
    {
        ((ICollection<T>)_items).CopyTo(array, arrayIndex);
    }

    bool ICollection<T>.Remove(T item)
    {
        throw new NotSupportedException();
    }

    T IList<T>.this[int index]
    {
        get => _items[index];
        set => throw new NotSupportedException();
    }

    int IList<T>.IndexOf(T item)
    {
        return ((IList<T>)_items).IndexOf(item);
    }

    void IList<T>.Insert(int index, T item)
    {
        throw new NotSupportedException();
    }

    void IList<T>.RemoveAt(int index)
    {
        throw new NotSupportedException();
    }
}
