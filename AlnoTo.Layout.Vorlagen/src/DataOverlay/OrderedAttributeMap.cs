/*
 * A read-only dictionary of named values that keeps insertion order. A list holds the entries in
 * order, and a dictionary built with the caller's comparer maps each name to that entry's index in
 * the list. Assign is the only way to add or change entries, and nothing removes them, so stored
 * indices stay valid. Enumeration, Keys and Values follow insertion order, while lookups go
 * through the index dictionary.
 */
using AlnoTo.Layout.Vorlagen;


namespace DataOverlay;


internal sealed class OrderedAttributeMap : System.Collections.Generic.IReadOnlyDictionary<string, DatenWert>
{
    private readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, DatenWert>> eintraege;
    private readonly System.Collections.Generic.Dictionary<string, int> positionen;

    public OrderedAttributeMap(System.Collections.Generic.IEqualityComparer<string> namenVergleich)
    {
        eintraege = [];
        positionen = new System.Collections.Generic.Dictionary<string, int>(namenVergleich);
    }

    public DatenWert this[string key]
    {
        get
        {
            if (!positionen.TryGetValue(key, out int index))
            {
                throw new System.Collections.Generic.KeyNotFoundException("Kein Attribut mit dem Namen '" + key + "'.");
            }
            return eintraege[index].Value;
        }
    }

    public System.Collections.Generic.IEnumerable<string> Keys => System.Linq.Enumerable.Select(eintraege, eintrag => eintrag.Key);

    public System.Collections.Generic.IEnumerable<DatenWert> Values => System.Linq.Enumerable.Select(eintraege, eintrag => eintrag.Value);

    public int Count => eintraege.Count;

    /// <summary>The name comparer given at construction.</summary>
    public System.Collections.Generic.IEqualityComparer<string> Comparer => positionen.Comparer;

    public void Assign(string name, DatenWert wert)
    {
        if (positionen.TryGetValue(name, out int index))
        {
            // Overwriting keeps the entry's position and its first-stored key spelling: with a
            // case-insensitive comparer, Assign("Name", x) followed by Assign("NAME", y) leaves
            // key "Name" with value y.
            eintraege[index] = new System.Collections.Generic.KeyValuePair<string, DatenWert>(eintraege[index].Key, wert);
        }
        else
        {
            // The index is taken before Add, so it equals the new entry's position; for example,
            // the first entry gets 0.
            positionen[name] = eintraege.Count;
            eintraege.Add(new System.Collections.Generic.KeyValuePair<string, DatenWert>(name, wert));
        }
    }

    public bool ContainsKey(string key) => positionen.ContainsKey(key);

    public bool TryGetValue(string key, [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)]out DatenWert value)
    {
        if (positionen.TryGetValue(key, out int index))
        {
            value = eintraege[index].Value;
            return true;
        }
        value = default;
        return false;
    }

    public System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<string, DatenWert>> GetEnumerator() => eintraege.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
