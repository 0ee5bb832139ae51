/*
 * Exposes an array through the read-only and list interfaces without copying it. Every member is
 * implemented explicitly, so the view can only be used through an interface cast. Reads and
 * searches go straight to the wrapped array. Every member that would add, remove, insert or
 * replace an element throws NotSupportedException.
 */
using System.Collections;

namespace FormulaFilters;

/// <summary>Schreibgeschützte Listenansicht auf ein Array; alle ändernden Zugriffe werfen <see cref="NotSupportedException"/>.</summary>
internal sealed class ArrayReadOnlyView<T> : IEnumerable, ICollection, IList, IEnumerable<T>, IReadOnlyCollection<T>, IReadOnlyList<T>, ICollection<T>, IList<T>
{
    /// <summary>
    /// Only the reference is stored, so element changes made through the array itself show up in
    /// the view. The length cannot change, which matches IsFixedSize.
    /// </summary>
    private readonly T[] elemente;

    public ArrayReadOnlyView(T[] elemente)
    {
        this.elemente = elemente;
    }

    IEnumerator IEnumerable.GetEnumerator()
        => elemente.GetEnumerator();

    int ICollection.Count => elemente.Length;

    bool ICollection.IsSynchronized => false;

    /// <summary>
    /// The view itself is returned as SyncRoot; nothing in this class locks on it.
    /// </summary>
    object ICollection.SyncRoot => this;

    void ICollection.CopyTo(Array array, int index)
        => elemente.CopyTo(array, index);

    object? IList.this[int index]
    {
        // Index checks come from the array, so an out-of-range index throws
        // IndexOutOfRangeException.
        get => elemente[index];
        set => throw new NotSupportedException();
    }

    bool IList.IsFixedSize => true;

    bool IList.IsReadOnly => true;

    int IList.Add(object? value)
        => throw new NotSupportedException();

    void IList.Clear()
        => throw new NotSupportedException();

    /// <summary>
    /// Searching uses the array's own IList, ICollection&lt;T&gt; and IList&lt;T&gt;
    /// implementations, which compare with default equality.
    /// </summary>
    bool IList.Contains(object? value)
        => ((IList)elemente).Contains(value);

    int IList.IndexOf(object? value)
        => ((IList)elemente).IndexOf(value);

    void IList.Insert(int index, object? value)
        => throw new NotSupportedException();

    void IList.Remove(object? value)
        => throw new NotSupportedException();

    void IList.RemoveAt(int index)
        => throw new NotSupportedException();

    IEnumerator<T> IEnumerable<T>.GetEnumerator()
        => ((IEnumerable<T>)elemente).GetEnumerator();

    int IReadOnlyCollection<T>.Count => elemente.Length;

    T IReadOnlyList<T>.this[int index] => elemente[index];

    int ICollection<T>.Count => elemente.Length;

    bool ICollection<T>.IsReadOnly => true;

    void ICollection<T>.Add(T item)
        => throw new NotSupportedException();

    void ICollection<T>.Clear()
        => throw new NotSupportedException();

    bool ICollection<T>.Contains(T item)
        => ((ICollection<T>)elemente).Contains(item);

    void ICollection<T>.CopyTo(T[] array, int arrayIndex)
        => ((ICollection<T>)elemente).CopyTo(array, arrayIndex);

    bool ICollection<T>.Remove(T item)
        => throw new NotSupportedException();

    T IList<T>.this[int index]
    {
        get => elemente[index];
        set => throw new NotSupportedException();
    }

    int IList<T>.IndexOf(T item)
        => ((IList<T>)elemente).IndexOf(item);

    void IList<T>.Insert(int index, T item)
        => throw new NotSupportedException();

    void IList<T>.RemoveAt(int index)
        => throw new NotSupportedException();
}
