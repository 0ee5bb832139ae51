namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Die Platzhalter im Text der Vorlage. Jeder Platzhalter wird durch den Inhalt ersetzt, den er
/// im Datenknoten nennt: ein Attribut des Knotens, einen Ausdruck oder eine Bindung.
/// </summary>
public static class Platzhalter
{
    /// <summary>Ersetzt im Text jeden Platzhalter durch den Inhalt seines Elements.</summary>
    /// <remarks>
    /// Das Finden der Platzhalter übernimmt <see cref="PlaceholderSubstitution"/>; den Inhalt
    /// liefert <see cref="Wert"/>.
    /// </remarks>
    public static string Ersetze(string text, IDatenKnoten knoten, Formatangaben? kultur = null)
    {
        ArgumentNullException.ThrowIfNull(knoten);
        return PlaceholderSubstitution.Substitute(text, inhalt => Wert(inhalt, knoten, kultur));
    }

    /// <summary>Gibt die Bedeutung eines Platzhalters an.</summary>
    /// <remarks>
    /// Ist der Platzhalter der Name eines Attributs des Knotens, gilt dessen Wert. Sonst wird er
    /// als Ausdruck oder als Bindung gelesen; was sich nicht lesen lässt, ergibt einen leeren Text.
    /// </remarks>
    public static string Wert(string? inhalt, IDatenKnoten knoten, Formatangaben? kultur = null)
    {
        ArgumentNullException.ThrowIfNull(knoten);
        // The attribute lookup comes first, so an attribute whose name looks like an expression or
        // a path still wins. A null inhalt skips the lookup.
        if (inhalt != null && knoten.Attribute.TryGetValue(inhalt, out DatenWert wert))
        {
            return wert.AlsText(null, kultur);
        }

        if (Ausdrucksbindung.IstAusdruck(inhalt))
        {
            // A read failure is swallowed and yields an empty string rather than an exception.
            return Ausdrucksbindung.TryLies(inhalt, out Ausdrucksbindung eine, out _) ? eine.Text(knoten, kultur) : string.Empty;
        }

        return Bindung.TryLies(inhalt, out Bindung? bindung, out _) ? bindung.Text(knoten, kultur) : string.Empty;
    }

    /// <summary>Zählt, welche Platzhalter ein Text nennt, in der Reihenfolge des Textes.</summary>
    public static IReadOnlyList<string> Finde(string text)
    {
        var gefunden = new List<string>();
        PlaceholderSubstitution.Substitute(
            text,
            inhalt =>
            {
                // Every occurrence is listed, including repeats. The substituted text is
                // discarded, so the empty return only feeds the callback.
                gefunden.Add(inhalt);
                return string.Empty;
            }
        );
        return gefunden;
    }
}
