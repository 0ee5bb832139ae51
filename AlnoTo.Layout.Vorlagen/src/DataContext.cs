using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Werte-Kontext eines Layoutschrittes: Felder als Zuordnung von Name zu Text.
/// </summary>
public sealed class DataContext
{
    private readonly Dictionary<string, string> values;

    public DataContext()
    {
        // Field names are compared ordinally, so "Name" and "name" are different fields.
        values = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    public DataContext(IReadOnlyDictionary<string, string> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The input is copied; later changes to the caller's dictionary have no effect here.
        this.values = new Dictionary<string, string>(values, StringComparer.Ordinal);
    }

    /// <summary>Fügt ein Feld hinzu oder ersetzt es; liefert den Kontext.</summary>
    public DataContext Set(string name, string value)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(value);
        values[name] = value;
        return this;
    }

    /// <summary>Der Text des Feldes oder <see langword="null"/>.</summary>
    public string? Get(string name) =>
        name is not null && values.TryGetValue(name, out var value) ? value : null;

    /// <summary>Der Felderknoten über diesen Kontext als Werteraum.</summary>
    public IDatenKnoten AlsDatenKnoten(string name = "daten") =>
        DatenKnoten.AusFeldern(name, values.OrderBy(entry => entry.Key, StringComparer.Ordinal)
            .Select(entry => new KeyValuePair<string, string>(entry.Key, entry.Value)), StringComparer.Ordinal);

    /// <summary>Die Vereinigung mit <paramref name="other"/>; bei gleichem Namen gilt,
    /// was <paramref name="other"/> hält. Liefert einen neuen Kontext.</summary>
    public DataContext Merge(DataContext other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Works on a copy, so neither this context nor other is changed.
        var merged = new DataContext(values);
        foreach (var (key, value) in other.values)
        {
            merged.values[key] = value;
        }

        return merged;
    }
}
