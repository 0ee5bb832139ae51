using System.Collections;

namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Eine unveränderliche Liste über einem Array, die wie ein Wert verglichen wird: Zwei Listen
/// sind gleich, wenn sie dieselben Elemente in derselben Reihenfolge halten. So bleibt die
/// Gleichheit der Records, die eine solche Liste als Eigenschaft tragen, eine Wertgleichheit.
/// </summary>
internal sealed class ValueList<T> : IReadOnlyList<T>, IEquatable<ValueList<T>>
{
    private readonly T[] _items;

    public ValueList(T[] items)
    {
        _items = items;
    }

    public T this[int index] => _items[index];

    public int Count => _items.Length;

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public bool Equals(ValueList<T>? other) =>
        other is not null && (ReferenceEquals(this, other) || _items.AsSpan().SequenceEqual(other._items));

    public override bool Equals(object? obj) => obj is ValueList<T> other && Equals(other);

    public override int GetHashCode()
    {
        HashCode hash = new();
        foreach (T item in _items)
        {
            hash.Add(item);
        }

        return hash.ToHashCode();
    }
}
