using System.Collections;
using Wellavik.Data.Ksql.Profil;

namespace Wellavik.Data.Ksql;

/// <summary>Ein Wert vom Typ <c>ROW</c>: die Felder in der Reihenfolge ihres Typs.</summary>
public sealed class KsqlRow : IReadOnlyList<object?>
{
    private readonly object?[] _felder;

    /// <summary>
    /// Liest die Feldtexte nach den Feldtypen der Typangabe, eine Stufe tiefer; ein fehlender Text
    /// ist NULL, ein Feld ohne Typ bleibt Text.
    /// </summary>
    internal KsqlRow(Typangabe typ, List<string?> teile, int tiefe)
    {
        Typ = typ;
        var feldtypen = typ.Felder ?? [];
        _felder = new object?[teile.Count];
        for (var i = 0; i < teile.Count; i++)
            _felder[i] = teile[i] is { } teil
                ? i < feldtypen.Length ? Textform.Element(teil, feldtypen[i].Typ, tiefe + 1) : teil
                : null;
    }

    /// <summary>Die Typangabe der Zeile.</summary>
    internal Typangabe Typ { get; }

    /// <inheritdoc />
    public int Count => _felder.Length;

    /// <inheritdoc />
    public object? this[int index] => _felder[index];

    /// <inheritdoc />
    public IEnumerator<object?> GetEnumerator() => ((IEnumerable<object?>)_felder).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <inheritdoc />
    public override string ToString() => Textform.Zeile(_felder);
}
