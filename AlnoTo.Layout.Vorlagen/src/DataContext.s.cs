namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Ein leichtgewichtiger Namenskontext für Felder und <c>«Platzhalter»</c>:
/// eine Zuordnung aus Feldname und Wert.
/// </summary>
public sealed class DataContext
{
    /// <summary>
    /// Keys are compared ordinally, so "Name" and "name" are two different fields.
    /// </summary>
    private readonly Dictionary<string, string> _values;

    /// <summary>Leerer Kontext.</summary>
    public DataContext() => _values = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>Kontext mit Anfangswerten.</summary>
    public DataContext(IReadOnlyDictionary<string, string> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The values are copied, so later changes to the passed dictionary do not reach this
        // context.
        _values = new Dictionary<string, string>(values, StringComparer.Ordinal);
    }

    /// <summary>Setzt einen Wert; mehrfach gesetzt, gewinnt der letzte.</summary>
    public DataContext Set(string name, string value)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(value);
        _values[name] = value;
        return this;
    }

    /// <summary>Wert zum Feldnamen; unbekannter Name gibt <see langword="null"/>.</summary>
    public string Get(string name) => name is not null && _values.TryGetValue(name, out string value) ? value : null;

    /// <summary>
    /// Dieselben Werte als Datenknoten — Felder und Platzhalter lesen über dieselben Pfade.
    /// Die Werte kommen als Zeichenketten an.
    /// </summary>
    public IDatenKnoten AlsDatenKnoten(string name = "daten")
        => DatenKnoten.AusFeldern(name, _values.OrderBy(v => v.Key, StringComparer.Ordinal)
            .Select(v => new KeyValuePair<string, string>(v.Key, v.Value)), StringComparer.Ordinal);

    /// <summary>Vereinigung; <paramref name="other"/> gewinnt je Schlüssel.</summary>
    public DataContext Merge(DataContext other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Merge builds a new context. Neither this one nor other is changed.
        var merged = new DataContext(_values);
        foreach ((string key, string value) in other._values)
        {
            merged._values[key] = value;
        }
        return merged;
    }
}
