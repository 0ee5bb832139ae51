/*
 * Gives DISTINCT and GROUP BY equality by value for key rows. Two arrays count as one key when
 * their elements match in the same order, and the hash is combined from the same elements in the
 * same order.
 */
namespace Wellavik.Data.Sqlite.Sql;

/// <summary>Vergleicht Schlüsselzeilen (DISTINCT, GROUP BY) Stelle für Stelle.</summary>
internal sealed class Schluesselvergleich : IEqualityComparer<Schluessel[]>
{
    internal static readonly Schluesselvergleich Instanz = new();

    public bool Equals(Schluessel[]? x, Schluessel[]? y)
        => ReferenceEquals(x, y) || (x is not null && y is not null && x.AsSpan().SequenceEqual(y));

    public int GetHashCode(Schluessel[] zeile)
    {
        HashCode hash = default;
        foreach (Schluessel s in zeile)
            hash.Add(s);
        return hash.ToHashCode();
    }
}
