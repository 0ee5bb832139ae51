namespace AlnoTo.Layout.Vorlagen;

using System;
using System.Collections.Generic;

/// Ersetzt Platzhalter und Bindungen in Texten mit Daten aus einem Datenknoten.
/// Die Auflösung bleibt in der Dokumentvorlagen-Schicht, damit Gestaltung und Datenzugriff getrennt sind.
public static class Platzhalter
{
    /// Ersetzt jeden `{...}`-Platzhalter durch den aufgelösten Wert.
    public static string Ersetze(string text, IDatenKnoten knoten, Formatangaben? kultur = null)
    {
        ArgumentNullException.ThrowIfNull(knoten);
        return PlaceholderSubstitution.Substitute(text, v => Wert(v, knoten, kultur));
    }

    /// Liest einen Wert als Attribut, als Ausdrucksbindung oder als Datenbindung.
    public static string Wert(string? inhalt, IDatenKnoten knoten, Formatangaben? kultur = null)
    {
        ArgumentNullException.ThrowIfNull(knoten);
        // An attribute whose name equals the whole placeholder text takes precedence over reading
        // that text as a binding.
        if (inhalt is not null && knoten.Attribute.TryGetValue(inhalt, out var wert))
            return wert.AlsText(kultur: kultur);
        if (Ausdrucksbindung.IstAusdruck(inhalt))
        {
            // An unreadable expression or binding gives an empty string without error;
            // VorlagenPruefung reports these instead.
            return Ausdrucksbindung.TryLies(inhalt, out var formel, out _) ? formel.Text(knoten, kultur) : string.Empty;
        }

        return Bindung.TryLies(inhalt, out var bindung, out _) ? bindung.Text(knoten, kultur) : string.Empty;
    }

    /// Findet Platzhalter-Schlüssel in `{SCHLÜSSEL}` in der Reihenfolge ihres Auftretens.
    public static IReadOnlyList<string> Finde(string text)
    {
        var result = new List<string>();
        // The substitution runs here only to collect keys. Duplicates are kept, and the
        // substituted text is discarded.
        PlaceholderSubstitution.Substitute(text, value =>
        {
            result.Add(value);
            return string.Empty;
        });
        return result;
    }
}
