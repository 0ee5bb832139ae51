using System.Globalization;
using System.Text.Json;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Lädt ein JSON-Dokument als Datenbaum.
/// </summary>
/// <remarks>
/// Ein Objekt wird zu einem Knoten; ein Array ergibt je Eintrag einen Knoten unter dem
/// Namen seines Felds. Einfache Werte stehen als Inhalt.
/// </remarks>
public static class JsonDatenKnoten
{
    /// <summary>
    /// One counter serves a whole Lies call, so MaxKnoten limits the entire tree, not one level.
    /// </summary>
    private sealed class Zaehler(DatenGrenzen grenzen)
    {
        private DatenGrenzen grenzen = grenzen;
        private int _anzahl;

        public DatenKnoten Neu(string name, int tiefe)
        {
            // Depth is checked before counting, so a node that is too deep is never counted.
            if (tiefe > grenzen.MaxTiefe)
            {
                throw new DatenQuelleException(
                    $"Das JSON ist tiefer als {grenzen.MaxTiefe.ToString(CultureInfo.InvariantCulture)} Ebenen (bei '{name}').");
            }

            // The count includes the root node.
            if (++_anzahl > grenzen.MaxKnoten)
            {
                throw new DatenQuelleException(
                    $"Das JSON hat mehr als {grenzen.MaxKnoten.ToString(CultureInfo.InvariantCulture)} Knoten.");
            }

            return new DatenKnoten(name);
        }
    }

    /// <summary>Liest einen Datenbaum aus JSON-Text.</summary>
    /// <param name="json">Der Text.</param>
    /// <param name="wurzelName">Der Name der Wurzel; das Vorgabewort ist <c>daten</c>.</param>
    /// <param name="grenzen">
    /// Wie groß der Dokumentbaum werden darf; <see langword="null"/> nimmt
    /// <see cref="DatenGrenzen.Vorgabe"/>.
    /// </param>
    /// <returns>Die Wurzel.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="json"/> ist <see langword="null"/>.</exception>
    /// <exception cref="DatenQuelleException">
    /// Das Dokument ist beschädigt oder überschreitet <paramref name="grenzen"/>.
    /// </exception>
    public static DatenKnoten Lies(string json, string wurzelName = "daten", DatenGrenzen? grenzen = null)
    {
        ArgumentNullException.ThrowIfNull(json);
        grenzen ??= DatenGrenzen.Vorgabe;

        try
        {
            using JsonDocument dokument = JsonDocument.Parse(json, Optionen(grenzen));
            // The tree has to be built inside the using block, because a JsonElement cannot be
            // used once its document is disposed; Wert copies each value out as a string or
            // decimal.
            return Baue(dokument.RootElement, wurzelName, grenzen);
        }
        catch (JsonException e)
        {
            throw new DatenQuelleException("Das JSON lässt sich nicht lesen: " + e.Message, e);
        }
    }

    /// <summary>Liest einen Datenbaum aus einem JSON-Strom.</summary>
    /// <param name="strom">Der Strom; er wird einmal von oben nach unten gelesen.</param>
    /// <param name="wurzelName">Der Name der Wurzel.</param>
    /// <param name="grenzen">
    /// Wie groß der Dokumentbaum werden darf; <see langword="null"/> nimmt
    /// <see cref="DatenGrenzen.Vorgabe"/>.
    /// </param>
    /// <returns>Die Wurzel.</returns>
    public static DatenKnoten Lies(Stream strom, string wurzelName = "daten", DatenGrenzen? grenzen = null)
    {
        ArgumentNullException.ThrowIfNull(strom);
        grenzen ??= DatenGrenzen.Vorgabe;

        try
        {
            using JsonDocument dokument = JsonDocument.Parse(strom, Optionen(grenzen));
            return Baue(dokument.RootElement, wurzelName, grenzen);
        }
        catch (JsonException e)
        {
            throw new DatenQuelleException("Das JSON lässt sich nicht lesen: " + e.Message, e);
        }
    }

    private static JsonDocumentOptions Optionen(DatenGrenzen grenzen)
    {
        // A JSON array of objects takes two parser levels but one tree level, so the parser gets
        // twice the tree depth and the tree check fires first: MaxTiefe 10 allows 20 JSON levels.
        // Math.Max keeps the option at least 1, since 0 would mean the parser default and a
        // negative value is rejected.
        return new JsonDocumentOptions { MaxDepth = Math.Max(1, grenzen.MaxTiefe * 2) };
    }

    private static DatenKnoten Baue(JsonElement wurzel, string wurzelName, DatenGrenzen grenzen)
    {
        ArgumentNullException.ThrowIfNull(wurzelName);

        Zaehler zaehler = new Zaehler(grenzen);
        DatenKnoten knoten = zaehler.Neu(wurzelName, 1);
        switch (wurzel.ValueKind)
        {
            case JsonValueKind.Object:
                Fuelle(knoten, wurzel, 1, zaehler);
                break;
            case JsonValueKind.Array:
                foreach (JsonElement eintrag in wurzel.EnumerateArray())
                {
                    // Entries of a top-level array hang under the root as nodes named "eintrag" at
                    // depth 2.
                    Eintrag(knoten, "eintrag", eintrag, 2, zaehler);
                }

                break;
            default:
                knoten.Inhalt = Wert(wurzel);
                break;
        }

        return knoten;
    }

    private static void Fuelle(DatenKnoten knoten, JsonElement objekt, int tiefe, Zaehler zaehler)
    {
        foreach (JsonProperty feld in objekt.EnumerateObject())
        {
            switch (feld.Value.ValueKind)
            {
                case JsonValueKind.Object:
                    Fuelle(knoten.FuegeHinzu(zaehler.Neu(feld.Name, tiefe + 1)), feld.Value, tiefe + 1, zaehler);
                    break;
                case JsonValueKind.Array:
                    foreach (JsonElement eintrag in feld.Value.EnumerateArray())
                    {
                        // Array entries become siblings under this node, each named after the
                        // field: {"a":[1,2]} gives two nodes "a" holding 1 and 2. An empty array
                        // adds nothing.
                        Eintrag(knoten, feld.Name, eintrag, tiefe + 1, zaehler);
                    }

                    break;
                default:
                    // Bool liest sich als Text, null als leerer Wert.
                    knoten.Setze(feld.Name, Wert(feld.Value));
                    break;
            }
        }
    }

    private static void Eintrag(
        DatenKnoten eltern,
        string name,
        JsonElement eintrag,
        int tiefe,
        Zaehler zaehler)
    {
        DatenKnoten knoten = eltern.FuegeHinzu(zaehler.Neu(name, tiefe));
        switch (eintrag.ValueKind)
        {
            case JsonValueKind.Object:
                Fuelle(knoten, eintrag, tiefe, zaehler);
                break;
            case JsonValueKind.Array:
                foreach (JsonElement kind in eintrag.EnumerateArray())
                {
                    // An inner array gets its own node, and its entries sit below it under the
                    // same name, one level deeper.
                    Eintrag(knoten, name, kind, tiefe + 1, zaehler);
                }

                break;
            default:
                knoten.Inhalt = Wert(eintrag);
                break;
        }
    }

    private static DatenWert Wert(JsonElement wert)
    {
        // A number outside the decimal range, such as 1e400, is kept as its raw JSON text.
        return wert.ValueKind switch
        {
            JsonValueKind.String => DatenWert.AusText(wert.GetString()!),
            JsonValueKind.Number => wert.TryGetDecimal(out decimal zahl)
                ? DatenWert.AusZahl(zahl)
                : DatenWert.AusText(wert.GetRawText()),
            JsonValueKind.True => DatenWert.AusText("true"),
            JsonValueKind.False => DatenWert.AusText("false"),
            _ => DatenWert.Leer,
        };
    }
}
