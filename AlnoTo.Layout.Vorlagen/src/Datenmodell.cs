using System.Runtime.CompilerServices;

using AlnoTo.Fonts;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Die Grenzen einer Datenstruktur: wie tief sie gegliedert sein und wie viele Knoten sie
/// haben darf.
/// </summary>
/// <param name="MaxTiefe">Die größte Gliederungstiefe (Vorgabe <b>256</b>).</param>
/// <param name="MaxKnoten">Die größte Zahl der Knoten (Vorgabe <b>1000000</b>).</param>
public sealed record DatenGrenzen(int MaxTiefe = 256, int MaxKnoten = 1000000)
{
    /// <summary>Die Vorgaben (Tiefe 256, Knoten 1000000).</summary>
    public static DatenGrenzen Vorgabe { get; } = new();
}

/// <summary>
/// Ein Fehler beim Lesen oder Aufbauen einer Datenquelle.
/// </summary>
public sealed class DatenQuelleException : Exception
{
    /// <summary>Der Fehler mit Meldung.</summary>
    public DatenQuelleException(string message) : base(message) { }

    /// <summary>Der Fehler mit Meldung und auslösender Ausnahme.</summary>
    public DatenQuelleException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>
/// Ein Knoten einer Datenstruktur: ein benannter Knoten mit Attributen (in der Reihenfolge des
/// Setzens), einem Wert und Kindern.
/// </summary>
public sealed class DatenKnoten : IDatenKnoten {
    private readonly DatenAttribute _attribute;
    private readonly List<IDatenKnoten> _kinder = [];

    /// <summary>Der Knoten mit Namen; die Attributnamen werden mit <paramref name="namenVergleich"/> verglichen (Vorgabe <see cref="StringComparer.Ordinal"/>).</summary>
    public DatenKnoten(string name, IEqualityComparer<string>? namenVergleich = null) {
        ArgumentNullException.ThrowIfNull(name);
        Name = name;
        // Without a comparer, attribute names are case-sensitive.
        _attribute = new DatenAttribute(namenVergleich ?? StringComparer.Ordinal);
    }

    /// <summary>Der Name des Knotens.</summary>
    public string Name { get; }

    /// <summary>Die Attribute des Knotens nach ihrem Namen.</summary>
    public IReadOnlyDictionary<string, DatenWert> Attribute => _attribute;

    /// <summary>Der Wert des Knotens.</summary>
    public DatenWert Inhalt { get; set; }

    /// <summary>Der übergeordnete Knoten (<b>null</b> am Stammknoten); nur <see cref="FuegeHinzu"/> stellt ihn ein.</summary>
    public IDatenKnoten? Eltern { get; private set; }

    /// <summary>Die Kinder in der Reihenfolge des Anhängens.</summary>
    public IReadOnlyList<IDatenKnoten> Kinder => _kinder;

    /// <summary>Setzt ein Attribut: ein vorhandenes wird ersetzt und behält seine Stelle, ein neues kommt ans Ende.</summary>
    public DatenKnoten Setze(string name, DatenWert wert)
    {
        ArgumentNullException.ThrowIfNull(name);
        _attribute.Setze(name, wert);
        return this;
    }

    /// <summary>Hängt einen Knoten als Kind an; ein Knoten, der schon an einem anderen hängt, wird abgewiesen.</summary>
    public DatenKnoten FuegeHinzu(DatenKnoten kind)
    {
        ArgumentNullException.ThrowIfNull(kind);
        // Each node has at most one parent, so a node cannot be attached in two places.
        if (kind.Eltern is not null)
            throw new InvalidOperationException($"Der Datenknoten '{kind.Name}' hängt schon an '{kind.Eltern.Name}'.");
        // Eltern is set before the child is added, and this is the only place that sets it.
        kind.Eltern = this;
        _kinder.Add(kind);
        // This returns the child, not this node (unlike Setze), so nested nodes can be built by
        // chaining.
        return kind;
    }

    /// <summary>Der Knoten aus Feldern: jedes Feld wird ein Attribut mit Textwert, in der Reihenfolge der Felder.</summary>
    public static DatenKnoten AusFeldern(string name, IEnumerable<KeyValuePair<string, string>> felder,
        IEqualityComparer<string>? namenVergleich = null)
    {
        ArgumentNullException.ThrowIfNull(felder);
        var knoten = new DatenKnoten(name, namenVergleich);
        foreach (var (feld, wert) in felder)
            knoten.Setze(feld, DatenWert.AusText(wert));
        return knoten;
    }

    public override string ToString() => Name;
}

// Die Attribute eines Knotens: in der Reihenfolge des Setzens gehalten und über den Namen
// nachgeschlagen (mit dem Vergleich des Knotens).
internal sealed class DatenAttribute : IReadOnlyDictionary<string, DatenWert>
{
    private readonly List<KeyValuePair<string, DatenWert>> _liste;
    private readonly Dictionary<string, int> _stelle;
    public DatenAttribute(IEqualityComparer<string> vergleich)
    {
        _liste = [];
        _stelle = new Dictionary<string, int>(vergleich);
    }
    /// <summary>
    /// A missing name throws, and the message names the attribute.
    /// </summary>
    public DatenWert this[string key] => !_stelle.TryGetValue(key, out var i)
        ? throw new KeyNotFoundException("Das Attribut '" + key + "' gibt es nicht.")
        : _liste[i].Value;
    public IEnumerable<string> Keys => _liste.Select(p => p.Key);
    public IEnumerable<DatenWert> Values => _liste.Select(p => p.Value);
    public int Count => _liste.Count;
    public void Setze(string name, DatenWert wert)
    {
        // _stelle holds each name's index in _liste. Entries are never removed, so the indices
        // stay valid.
        if (_stelle.TryGetValue(name, out var i))
            _liste[i] = new KeyValuePair<string, DatenWert>(_liste[i].Key, wert);
        else
        {
            _stelle[name] = _liste.Count;
            _liste.Add(new KeyValuePair<string, DatenWert>(name, wert));
        }
    }
    public bool ContainsKey(string key) => _stelle.ContainsKey(key);
    public bool TryGetValue(string key, [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out DatenWert value)
    {
        if (_stelle.TryGetValue(key, out var index)) { value = _liste[index].Value; return true; }
        // The out value is the default DatenWert when the name is missing.
        value = default; return false;
    }
    public IEnumerator<KeyValuePair<string, DatenWert>> GetEnumerator() => _liste.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
