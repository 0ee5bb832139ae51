using System.Collections;

namespace AlnoTo.Layout;

/// <summary>Die geordnete Folge der aufgezeichneten Seitenszenen samt Lesezeichen.</summary>
public sealed class SzenenFolge : IReadOnlyList<Seitenszene>
{
    private readonly IReadOnlyList<Seitenszene> _szenen;

    /// <param name="szenen">Die Seitenszenen in Anzeigereihenfolge.</param>
    /// <param name="lesezeichen">Die Lesezeichen; null ergibt eine leere Liste.</param>
    public SzenenFolge(IReadOnlyList<Seitenszene> szenen, IReadOnlyList<SzenenLesezeichen>? lesezeichen = null)
    {
        ArgumentNullException.ThrowIfNull(szenen);
        // The given list itself is held, without copying.
        _szenen = szenen;
        // Null becomes an empty list, so Lesezeichen is never null.
        Lesezeichen = lesezeichen ?? [];
    }

    /// <summary>Die Lesezeichen der Folge.</summary>
    public IReadOnlyList<SzenenLesezeichen> Lesezeichen { get; }

    /// <inheritdoc/>
    public int Count => _szenen.Count;

    /// <inheritdoc/>
    public Seitenszene this[int index] => _szenen[index];

    /// <inheritdoc/>
    public IEnumerator<Seitenszene> GetEnumerator() => _szenen.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
