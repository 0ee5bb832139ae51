/*
 * Turns JSON text or a stream into a tree of DatenKnoten. Both Lies overloads parse into a
 * JsonDocument and hand its root element to BaueWurzel, which recurses through FuellFeld and
 * FuegeArrayEintragAn. Objects and list entries become child nodes, while scalar fields become
 * values via LiesWert. One NodeFactory per call checks depth and counts nodes for the whole tree,
 * and parser errors are rethrown as DatenQuelleException.
 */
using System.Globalization;
using System.Text.Json;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>Lädt einen Daten-Knoten aus JSON.</summary>
public static class JsonDatenKnoten
{
    public static DatenKnoten Lies(string json, string wurzelName = "daten", DatenGrenzen? grenzen = null)
    {
        ArgumentNullException.ThrowIfNull(json);
        grenzen ??= DatenGrenzen.Vorgabe;
        try
        {
            using var dokument = JsonDocument.Parse(json, Tiefe(grenzen));
            return BaueWurzel(dokument.RootElement, wurzelName, grenzen);
        }
        catch (JsonException er)
        {
            // Only parser errors are translated here; a DatenQuelleException raised by the node
            // limits passes through unchanged.
            throw new DatenQuelleException("Die JSON-Daten sind nicht gültig: " + er.Message, er);
        }
    }

    public static DatenKnoten Lies(Stream strom, string wurzelName = "daten", DatenGrenzen? grenzen = null)
    {
        ArgumentNullException.ThrowIfNull(strom);
        grenzen ??= DatenGrenzen.Vorgabe;
        try
        {
            using var dokument = JsonDocument.Parse(strom, Tiefe(grenzen));
            return BaueWurzel(dokument.RootElement, wurzelName, grenzen);
        }
        catch (JsonException er)
        {
            throw new DatenQuelleException("Die JSON-Daten sind nicht gültig: " + er.Message, er);
        }
    }

    /// <summary>
    /// A JSON list adds a parser level without adding a node level, so the parser gets twice
    /// MaxTiefe as a coarse bound while NodeFactory checks the exact node depth. Math.Max keeps it
    /// at least 1, since a MaxDepth of 0 would mean the library default of 64.
    /// </summary>
    private static JsonDocumentOptions Tiefe(DatenGrenzen grenzen)
        => new() { MaxDepth = Math.Max(1, grenzen.MaxTiefe * 2) };

    private static DatenKnoten BaueWurzel(JsonElement element, string wurzelName, DatenGrenzen grenzen)
    {
        ArgumentNullException.ThrowIfNull(wurzelName);
        var zaehler = new NodeFactory(grenzen);
        // The root is node depth 1 and counts as the first node against MaxKnoten.
        var wurzel = zaehler.CreateNode(wurzelName, 1);
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                FuellFeld(wurzel, element, 1, zaehler);
                break;
            case JsonValueKind.Array:
                // Ein Dokument, das unmittelbar eine Liste ist, hängt seine
                // Einträge an die Wurzel an.
                foreach (var eintrag in element.EnumerateArray())
                {
                    // Entries of a top-level list sit at depth 2 under the fixed name "eintrag";
                    // for example, [1,2] gives a root with two "eintrag" children holding 1 and 2.
                    FuegeArrayEintragAn(wurzel, "eintrag", eintrag, 2, zaehler);
                }
                break;
            default:
                // A scalar document such as 42 yields a single root node whose Inhalt holds the
                // value.
                wurzel.Inhalt = LiesWert(element);
                break;
        }
        return wurzel;
    }

    private static void FuellFeld(DatenKnoten knoten, JsonElement element, int tiefe, NodeFactory zaehler)
    {
        foreach (var feld in element.EnumerateObject())
        {
            switch (feld.Value.ValueKind)
            {
                case JsonValueKind.Object:
                    FuellFeld(knoten.FuegeHinzu(zaehler.CreateNode(feld.Name, tiefe + 1)), feld.Value, tiefe + 1, zaehler);
                    break;
                case JsonValueKind.Array:
                    // Jeder Listeneintrag wird ein eigener gleichnamiger
                    // Kindknoten desselben Knotens.
                    foreach (var eintrag in feld.Value.EnumerateArray())
                    {
                        // No node stands for the list itself: {"a":[1,2]} gives two sibling
                        // children named a, and an empty list leaves no trace of the field.
                        FuegeArrayEintragAn(knoten, feld.Name, eintrag, tiefe + 1, zaehler);
                    }
                    break;
                default:
                    // Scalar fields are stored as values on the node, not as child nodes, so they
                    // count toward neither MaxKnoten nor depth.
                    knoten.Setze(feld.Name, LiesWert(feld.Value));
                    break;
            }
        }
    }

    /// <summary>Fügt einen Eintrag einer JSON-Liste als Kindknoten an.</summary>
    private static void FuegeArrayEintragAn(DatenKnoten eltern, string name, JsonElement eintrag, int tiefe, NodeFactory zaehler)
    {
        // Ist ein Eintrag selbst eine Liste, so wird sie eine Ebene tiefer behandelt.
        var knoten = eltern.FuegeHinzu(zaehler.CreateNode(name, tiefe));
        switch (eintrag.ValueKind)
        {
            case JsonValueKind.Object:
                FuellFeld(knoten, eintrag, tiefe, zaehler);
                break;
            case JsonValueKind.Array:
                foreach (var innerer in eintrag.EnumerateArray())
                {
                    // Inner entries keep the outer field name: "m":[[1,2]] gives a node m whose
                    // two children are also named m, one level deeper.
                    FuegeArrayEintragAn(knoten, name, innerer, tiefe + 1, zaehler);
                }
                break;
            default:
                knoten.Inhalt = LiesWert(eintrag);
                break;
        }
    }

    /// <summary>
    /// The callers here never pass Object or Array, so the default case covers null (and Undefined)
    /// and yields DatenWert.Leer.
    /// </summary>
    private static DatenWert LiesWert(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                return DatenWert.AusText(element.GetString());
            case JsonValueKind.Number:
                // Zahlen ausserhalb des decimal-Bereichs bleiben als roher
                // JSON-Text erhalten.
                return element.TryGetDecimal(out var zahl)
                    ? DatenWert.AusZahl(zahl)
                    : DatenWert.AusText(element.GetRawText());
            case JsonValueKind.True:
                return DatenWert.AusText("wahr");
            case JsonValueKind.False:
                return DatenWert.AusText("falsch");
            default:
                return DatenWert.Leer;
        }
    }

    private sealed class NodeFactory(DatenGrenzen grenzen)
    {
        private int anzahl;

        public DatenKnoten CreateNode(string name, int tiefe)
        {
            if (tiefe > grenzen.MaxTiefe)
            {
                throw new DatenQuelleException($"Die Datenquelle ist tiefer als {grenzen.MaxTiefe.ToString(CultureInfo.InvariantCulture)} Ebenen bei »{name}«.");
            }
            // The pre-increment makes MaxKnoten inclusive: with MaxKnoten 3, the third node is
            // created and the fourth throws.
            if (++anzahl > grenzen.MaxKnoten)
            {
                throw new DatenQuelleException($"Die Datenquelle enthält mehr als {grenzen.MaxKnoten.ToString(CultureInfo.InvariantCulture)} Knoten.");
            }
            return new DatenKnoten(name);
        }
    }
}
