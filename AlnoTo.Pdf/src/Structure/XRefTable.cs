using System.Collections.Generic;

namespace AlnoTo.Pdf.Structure;

/// <summary>
/// Verschmilzt die Eintraege mehrerer Datenstroeme (Update-Schichten) nach der
/// Regel „neueste gewinnt": fuer eine Objektnummer zaehlt der erste Eintrag,
/// der beim Lesen ueber <see cref="Add"/> hinzugefuegt wird — spaeter
/// hinzugefuegte Eintraege ersetzen ihn nur, wenn er frei ist.
/// </summary>
public sealed class XRefTable
{
    private readonly Dictionary<int, XRefEntry> _entries = [];

    /// <summary>Anzahl bekannter Eintraege.</summary>
    public int Count => this._entries.Count;

    /// <summary>
    /// Objektnummern mit bekanntem Tabelleneintrag.
    /// </summary>
    public IEnumerable<int> ObjectNumbers => this._entries.Keys;

    /// <summary>
    /// Fuegt einen Eintrag hinzu, sofern die Nummer noch unbekannt ist oder
    /// bisher als frei eingetragen ist und der neue Eintrag nicht frei ist.
    /// </summary>
    public void Add(int number, XRefEntry entry)
    {
        if (!this._entries.TryGetValue(number, out var existing))
        {
            this._entries[number] = entry;
            return;
        }

        if (existing.Type == XRefEntryType.Free && entry.Type != XRefEntryType.Free)
        {
            this._entries[number] = entry;
        }
    }

    /// <summary>Liest einen Eintrag.</summary>
    public bool TryGet(int number, out XRefEntry entry)
        => this._entries.TryGetValue(number, out entry);
}
