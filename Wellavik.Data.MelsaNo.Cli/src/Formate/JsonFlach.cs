using System.Text.Json;
using Wellavik.Data.MelsaNo.Cli.Modell;

namespace Wellavik.Data.MelsaNo.Cli.Formate;

/// <summary>
/// Versucht, eine JSON-Antwort als flache Tabelle aufzufassen — eine JSON-Liste aus einfachen
/// Objekten oder ein einziges aus einfachen Angaben zusammengesetztes Objekt. Was sich nicht als
/// Tabelle fassen lässt, bleibt ohne Ergebnis; dann wird die Antwort so ausgegeben, wie sie kommt.
/// </summary>
internal static class JsonFlach
{
    /// <summary>Liefert aus einem JSON-Text eine Tabelle, wenn sie flach genug dafür ist, sonst <c>null</c>.</summary>
    public static Abfragemenge? VersucheTabelle(string json)
    {
        // Empty or whitespace input gives no table instead of a parse error.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        // Only a JsonException is caught, so input that is not valid JSON takes the path of raw
        // output.
        try
        {
            using var dokument = JsonDocument.Parse(json);
            var wurzel = dokument.RootElement;

            if (wurzel.ValueKind == JsonValueKind.Object)
            {
                // Eine Antwort wie {"items":[…]} oder {"data":{"rows":[…]}} trägt die Zeilen oft unter
                // einem Schlüssel; ist genau eines der Felder eine Liste, wird es ausgewiesen.
                JsonElement? liste = null;
                var einfacheFelder = true;
                // Once a list is found, the scalar fields beside it are dropped, e.g.
                // {"n":1,"items":[…]} becomes the table of items only. An object-valued field
                // rules out the one-row form but not the list.
                foreach (var feld in wurzel.EnumerateObject())
                {
                    if (feld.Value.ValueKind == JsonValueKind.Array)
                    {
                        if (liste is not null)
                        {
                            return null; // mehr als eine Liste: keine Tabelle
                        }
                        liste = feld.Value;
                        einfacheFelder = false; // die Verpackung selbst zählt nicht als Tabellenangabe
                    }
                    else if (feld.Value.ValueKind == JsonValueKind.Object)
                    {
                        einfacheFelder = false;
                    }
                }

                if (liste is not null)
                {
                    return AusArray(liste.Value);
                }

                // Sonst gilt die Antwort nur als Tabelle, wenn sie ausser der Verpackung (die jedes
                // Objekt in eine Zeile verwandelte — auch eine Fehlermeldung wie {"error":"…"}) aus
                // einfachen Angaben besteht; verschachtelte Antworten bleiben stehen, wie sie sind.
                return einfacheFelder ? EineZeile(wurzel) : null;
            }

            // Any other root, such as a bare number or string, is not a table.
            return wurzel.ValueKind == JsonValueKind.Array ? AusArray(wurzel) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Eine Liste aus Objekten mit einfachen Angaben als Tabelle; das erspäht die Spalten.</summary>
    private static Abfragemenge? AusArray(JsonElement array)
    {
        // The columns are the union of all field names in order of first appearance, e.g.
        // [{"a":1},{"b":2,"a":3}] gives the columns a, b.
        var spalten = new List<string>();
        var gesehen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var element in array.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                return null; // keine Liste aus Objekten: keine Tabelle
            }

            foreach (var feld in element.EnumerateObject())
            {
                if (!Einfach(feld.Value))
                {
                    return null; // ein Wert mit eigener Klammerung (Liste, Unterobjekt) zählt nicht
                }
                if (gesehen.Add(feld.Name))
                {
                    spalten.Add(feld.Name);
                }
            }
        }

        // In the second pass, a row that lacks a column gets null there, so the example above
        // yields the rows (1, null) and (3, 2).
        var zeilen = new List<IReadOnlyList<string?>>();
        foreach (var element in array.EnumerateArray())
        {
            var zeile = new string?[spalten.Count];
            for (var i = 0; i < spalten.Count; i++)
            {
                zeile[i] = element.TryGetProperty(spalten[i], out var wert) ? Wert(wert) : null;
            }
            zeilen.Add(zeile);
        }

        // An empty list gives a table with no columns and no rows.
        return new Abfragemenge(spalten, zeilen, Mengenart.Tabelle);
    }

    /// <summary>Ein einzelnes Objekt mit einfachen Angaben als Tabelle aus einer Zeile.</summary>
    private static Abfragemenge? EineZeile(JsonElement objekt)
    {
        var spalten = new List<string>();
        var werte = new List<string?>();

        foreach (var feld in objekt.EnumerateObject())
        {
            if (!Einfach(feld.Value))
            {
                return null;
            }
            spalten.Add(feld.Name);
            werte.Add(Wert(feld.Value));
        }

        // An empty object {} has no columns and gives no table.
        return spalten.Count > 0 ? new Abfragemenge(spalten, [werte], Mengenart.Tabelle) : null;
    }

    /// <summary>
    /// Only these kinds count as a cell value. An array or object anywhere in a row makes the whole
    /// answer non-tabular.
    /// </summary>
    private static bool Einfach(JsonElement wert) =>
        wert.ValueKind is JsonValueKind.Null or JsonValueKind.True or JsonValueKind.False
            or JsonValueKind.Number or JsonValueKind.String;

    private static string? Wert(JsonElement wert) => wert.ValueKind switch
    {
        JsonValueKind.Null => null,
        JsonValueKind.String => wert.GetString(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        _ => wert.GetRawText(), // Zahlen im Original, ohne eine Gleitkommadeutung zu durchlaufen
    };
}
