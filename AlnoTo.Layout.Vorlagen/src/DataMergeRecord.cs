namespace AlnoTo.Layout.Vorlagen;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// One record of mail-merge data: named raw text values. Field names
/// compare case-insensitively for <see cref="TryGet"/>, and
/// <see cref="AlsDatenKnoten"/> hands the fields on in ordinal name order.
/// </summary>
public sealed class DataMergeRecord
{
    /// <summary>Field values by name, compared case-insensitively.</summary>
    private readonly Dictionary<string, string> felder;

    /// <summary>Creates a record from the given fields; entries without a name are skipped, missing values become empty.</summary>
    public DataMergeRecord(IReadOnlyDictionary<string, string> fields)
    {
        ArgumentNullException.ThrowIfNull(fields);
        // Names differing only in case share one entry, and the later one in the source order
        // wins.
        felder = new(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in fields)
            if (name is not null) felder[name] = value ?? string.Empty;
    }

    /// <summary>A record without fields.</summary>
    public static DataMergeRecord Empty { get; } = new(new Dictionary<string, string>());

    /// <summary>Present field names; query with the case-insensitive <see cref="TryGet"/>.</summary>
    public IReadOnlyCollection<string> FieldNames => felder.Keys;

    /// <summary>
    /// The record as a <see cref="IDatenKnoten"/> with every field as raw text,
    /// in ordinal order of the field names.
    /// </summary>
    public IDatenKnoten AlsDatenKnoten(string name = "datensatz") => DatenKnoten.AusFeldern(name,
        felder.OrderBy(f => f.Key, StringComparer.Ordinal).Select(f => new KeyValuePair<string, string>(f.Key, f.Value)),
        StringComparer.OrdinalIgnoreCase);

    /// <summary>Tries to read the named field; an unknown field gives an empty value.</summary>
    public bool TryGet(string field, out string value)
    {
        // A null name returns false here, before it can reach the dictionary, whose lookup would
        // throw on a null key.
        if (field is not null && felder.TryGetValue(field, out var found))
        {
            value = found;
            return true;
        }
        value = string.Empty;
        return false;
    }
}
