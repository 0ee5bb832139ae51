/*
 * Exposes a List<T> through the read-only and list interfaces without copying it. All members are
 * explicit interface implementations, so callers reach them through an interface. Reads, counts
 * and searches delegate to the list, and every member that would change it throws
 * NotSupportedException.
 */
using System.Collections;

namespace FormulaFilters;

/// <summary>Schreibgeschützte Listenansicht auf eine <see cref="List{T}"/>; alle ändernden Zugriffe werfen <see cref="NotSupportedException"/>.</summary>
internal sealed class ReadOnlyListWrapper<T> : IEnumerable, ICollection, IList, IEnumerable<T>, IReadOnlyCollection<T>, IReadOnlyList<T>, ICollection<T>, IList<T>
{
    /// <summary>
    /// Only the reference is kept, so additions or removals made through the original list show up
    /// in Count, the indexers and enumeration. Changing the list while the wrapper is being
    /// enumerated makes List&lt;T&gt; throw InvalidOperationException.
    /// </summary>
    private readonly List<T> liste;

    public ReadOnlyListWrapper(List<T> liste)
    {
        this.liste = liste;
    }

    IEnumerator IEnumerable.GetEnumerator()
        => ((IEnumerable)liste).GetEnumerator();

    int ICollection.Count => liste.Count;

    bool ICollection.IsSynchronized => false;

    /// <summary>
    /// The wrapper itself is returned as SyncRoot; nothing here locks on it.
    /// </summary>
    object ICollection.SyncRoot => this;

    void ICollection.CopyTo(Array array, int index)
        => ((ICollection)liste).CopyTo(array, index);

    object? IList.this[int index]
    {
        // An out-of-range index throws ArgumentOutOfRangeException from List<T>.
        get => liste[index];
        set => throw new NotSupportedException();
    }

    bool IList.IsFixedSize => true;

    bool IList.IsReadOnly => true;

    int IList.Add(object? value)
        => throw new NotSupportedException();

    void IList.Clear()
        => throw new NotSupportedException();

    bool IList.Contains(object? value)
        => ((IList)liste).Contains(value);

    int IList.IndexOf(object? value)
        => ((IList)liste).IndexOf(value);

    void IList.Insert(int index, object? value)
        => throw new NotSupportedException();

    void IList.Remove(object? value)
        => throw new NotSupportedException();

    void IList.RemoveAt(int index)
        => throw new NotSupportedException();

    IEnumerator<T> IEnumerable<T>.GetEnumerator()
        => ((IEnumerable<T>)liste).GetEnumerator();

    int IReadOnlyCollection<T>.Count => liste.Count;

    T IReadOnlyList<T>.this[int index] => liste[index];

    int ICollection<T>.Count => liste.Count;

    bool ICollection<T>.IsReadOnly => true;

    void ICollection<T>.Add(T item)
        => throw new NotSupportedException();

    void ICollection<T>.Clear()
        => throw new NotSupportedException();

    /// <summary>
    /// Contains and IndexOf use the list's default equality comparison, as the non-generic versions
    /// do through the list's IList implementation.
    /// </summary>
    bool ICollection<T>.Contains(T item)
        => liste.Contains(item);

    void ICollection<T>.CopyTo(T[] array, int arrayIndex)
        => liste.CopyTo(array, arrayIndex);

    bool ICollection<T>.Remove(T item)
        => throw new NotSupportedException();

    T IList<T>.this[int index]
    {
        get => liste[index];
        set => throw new NotSupportedException();
    }

    int IList<T>.IndexOf(T item)
        => liste.IndexOf(item);

    void IList<T>.Insert(int index, T item)
        => throw new NotSupportedException();

    void IList<T>.RemoveAt(int index)
        => throw new NotSupportedException();
}
