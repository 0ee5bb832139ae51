/*
 * Defines the abstract base of an immutable filter tree and converts that tree to and from formula
 * text and JSON. Concrete nodes implement evaluation plus three internal hooks that add field
 * names, formula text or JSON to a shared target. The public members here only create that target
 * and call the hook on the root. Reading goes the other way. AusFormel parses text and tries to
 * turn it into nodes. AusJson parses a JsonDocument and walks it recursively through Lese,
 * LeseTeile and LeseWert. LeseWert accepts the value shapes that WriteValue writes, and
 * OperatorFromText inverts OperatorText for operator names.
 */
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using App.Strings;
using FormulaFilters;

namespace AlnoTo.Formeln;

/// <summary>
/// Beschreibt einen konfigurierbaren Filter zur Laufzeit: eine Kombination einzelner Bedingungen,
/// verknüpft mit UND, ODER und NICHT — sowohl als Code erzeugbar, als auch als Formeltext ausdrückbar
/// (<see cref="AlsFormel"/> / <see cref="AusFormel(string)"/>) und als JSON persistierbar
/// (<see cref="AlsJson"/> / <see cref="AusJson(string)"/>).
/// </summary>
/// <remarks>
/// Der Filter ist ein unveränderlicher Baum: erst eine Referenzumgebung (<see cref="IFormelKontext"/>)
/// liefert den konkreten Wahrheitswert.
/// </remarks>
public abstract class FilterAusdruck
{
    private const int MaximaleVerschachtelungstiefe = 256;

    /// <summary>
    /// Wertet den Filter gegen die gegebene Referenzumgebung aus: <see langword="true"/>, wenn der gesamte
    /// Ausdruck gilt.
    /// </summary>
    public abstract bool Erfuellt(IFormelKontext kontext);

    /// <summary>Liefert sämtliche Feldnamen, auf die dieser Filter (unmittelbar oder verschachtelt) verweist.</summary>
    public IReadOnlyList<string> Felder
    {
        get
        {
            // A new list is built on every read, so the caller gets a snapshot it may keep. Names
            // added through AddDistinctField appear only once, in first-seen order and spelling.
            var ziel = new List<string>();
            CollectFields(ziel);
            return ziel;
        }
    }

    /// <summary>
    /// Each node writes into the target it is handed. Group and negation nodes recurse into their
    /// children, so one list, builder or writer collects the whole tree in order.
    /// </summary>
    internal abstract void CollectFields(List<string> ziel);
    internal abstract void AppendFormula(StringBuilder builder);
    internal abstract void WriteJson(Utf8JsonWriter writer);

    /// <summary>
    /// Because the constructor is private protected, only classes in this assembly can derive from
    /// this type.
    /// </summary>
    private protected FilterAusdruck()
    {
    }

    /// <summary>
    /// Adds feld unless an equal name, ignoring case, is already present. The linear scan keeps the
    /// first spelling and its position. For example, adding Kunde, then KUNDE, then Ort gives
    /// [Kunde, Ort].
    /// </summary>
    private protected static void AddDistinctField(List<string> ziel, string feld)
    {
        foreach (string bereits in ziel)
        {
            if (string.Equals(bereits, feld, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        ziel.Add(feld);
    }

    /// <summary>
    /// Verknüpft mehrere Filter mit UND. <see langword="null"/>-Einträge werden übersprungen;
    /// ein einzelner verbleibender Filter wird unverändert zurückgegeben, ohne Einträge <see langword="null"/>.
    /// </summary>
    public static FilterAusdruck Und(params IEnumerable<FilterAusdruck?> teile)
        => Verknuepfen(FilterVerknuepfung.Und, teile);

    /// <summary>
    /// Verknüpft mehrere Filter mit ODER. <see langword="null"/>-Einträge werden übersprungen;
    /// ein einzelner verbleibender Filter wird unverändert zurückgegeben, ohne Einträge <see langword="null"/>.
    /// </summary>
    public static FilterAusdruck Oder(params IEnumerable<FilterAusdruck?> teile)
        => Verknuepfen(FilterVerknuepfung.Oder, teile);

    /// <summary>
    /// Drops null parts and picks the result by how many remain. None gives null, one gives that
    /// filter itself with no wrapping group, and two or more give a FilterGruppe with the given
    /// link. For example, Und(a, null, b) yields an Und group of [a, b], while Oder(null, a) yields
    /// a.
    /// </summary>
    private static FilterAusdruck Verknuepfen(FilterVerknuepfung verknuepfung, IEnumerable<FilterAusdruck?> teile)
    {
        ArgumentNullException.ThrowIfNull(teile);

        var verbleibend = new List<FilterAusdruck>();
        foreach (FilterAusdruck? teil in teile)
        {
            if (teil is not null)
            {
                verbleibend.Add(teil);
            }
        }

        return verbleibend.Count switch
        {
            0 => null!,
            1 => verbleibend[0],
            _ => new FilterGruppe(verknuepfung, verbleibend),
        };
    }

    /// <summary>Serialisiert diesen Filter in seinen Formeltext.</summary>
    public string AlsFormel()
    {
        var builder = new StringBuilder();
        AppendFormula(builder);
        return builder.ToString();
    }

    /// <inheritdoc/>
    /// <remarks>Die lesbare Formelschreibweise des Filters.</remarks>
    public override string ToString()
        => AlsFormel();

    /// <summary>
    /// Liest einen Filter aus einem Formeltext; ist der Text leer, wird <see langword="null"/> zurückgegeben (kein Filter).
    /// Lässt sich die Formel direkt in Filter-Knoten übersetzen, werden diese übernommen, sonst
    /// entsteht ein Text-Ausdruck-Filter (<see cref="FilterFormel"/>).
    /// </summary>
    public static FilterAusdruck AusFormel(string text)
    {
        // Blank or whitespace-only text means no filter and returns null without parsing.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null!;
        }

        var formel = Formel.Parse(text);

        // The structured tree is used only when the parsed formula has a root and Formelform.Lies,
        // called with 0, returns a node. Otherwise the whole parsed formula is wrapped in a
        // FilterFormel.
        if (formel.Wurzel is { } wurzel && Formelform.Lies(wurzel, 0) is { } filter)
        {
            return filter;
        }

        return new FilterFormel(formel);
    }

    /// <summary>Serialisiert diesen Filter in sein maschinenlesbares JSON-Format.</summary>
    public string AlsJson()
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            WriteJson(writer);
        }

        // GetBuffer returns the stream's internal array without copying, and that array can be
        // longer than the data, so only stream.Length bytes are decoded.
        return Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
    }

    /// <summary>
    /// Liest einen Filter aus seinem JSON-Format; ist der Text leer, wird <see langword="null"/> zurückgegeben (kein Filter).
    /// </summary>
    /// <exception cref="FormatException">Bei fehlerhaftem JSON oder unbekannter Struktur.</exception>
    public static FilterAusdruck AusJson(string json)
    {
        // Blank text means no filter, as in AusFormel.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null!;
        }

        try
        {
            // MaxDepth caps how deeply the JSON may nest; deeper input makes Parse throw a
            // JsonException, which is converted below. The document is disposed when the method
            // returns, after Lese has built the nodes.
            using var dokument = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 516 });
            JsonElement wurzel = dokument.RootElement;
            // A JSON literal null at the root is read as no filter, just like blank text.
            return wurzel.ValueKind is JsonValueKind.Null ? null! : Lese(dokument.RootElement);
        }
        catch (JsonException ausnahme)
        {
            // Parser errors become a FormatException whose message is a string-table prefix
            // followed by the parser's message. A FormatException thrown by Lese itself is not
            // caught here and passes through unchanged.
            throw new FormatException(StringTable.GetString1() + ausnahme.Message, ausnahme);
        }
        catch (ArgumentException ausnahme)
        {
            // An ArgumentException raised while the nodes are built is reported as a
            // FormatException with the same message.
            throw new FormatException(ausnahme.Message, ausnahme);
        }
    }

    private static FilterAusdruck Lese(JsonElement element)
    {
        // Every filter node must be a JSON object; an array, string or number in a node position
        // is rejected.
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw new FormatException(StringTable.GetString2());
        }

        // Keys are checked in a fixed order: the Und key, the Oder key, the Nicht key, the formula
        // key, and finally a plain condition. The first key present decides the node type, and any
        // other keys on that object are ignored.
        if (element.TryGetProperty(StringTable.GetString3(), out JsonElement und))
        {
            return new FilterGruppe(FilterVerknuepfung.Und, LeseTeile(und));
        }

        if (element.TryGetProperty(StringTable.GetString4(), out JsonElement oder))
        {
            return new FilterGruppe(FilterVerknuepfung.Oder, LeseTeile(oder));
        }

        if (element.TryGetProperty(StringTable.GetString5(), out JsonElement nicht))
        {
            // The Nicht value is read through Lese again, so it must itself be a filter object.
            return new FilterNicht(Lese(nicht));
        }

        if (element.TryGetProperty(StringTable.GetString6(), out JsonElement formel))
        {
            // The formula must be a JSON string. It is parsed and kept as a FilterFormel, without
            // the conversion into nodes that AusFormel attempts.
            if (formel.ValueKind is not JsonValueKind.String)
            {
                throw new FormatException(StringTable.GetString7());
            }

            string formelText = formel.GetString()!;
            return new FilterFormel(Formel.Parse(formelText));
        }

        // A condition needs a non-empty string field name. A missing key, another JSON kind or an
        // empty string all fail here.
        if (!element.TryGetProperty(StringTable.GetString8(), out JsonElement feld) || feld.ValueKind is not JsonValueKind.String || string.IsNullOrEmpty(feld.GetString()))
        {
            throw new FormatException(StringTable.GetString9());
        }

        FilterArt art;
        // The operator must be a string that OperatorFromText recognises; the match ignores case.
        if (!element.TryGetProperty(StringTable.GetString10(), out JsonElement artEntnahme) || artEntnahme.ValueKind is not JsonValueKind.String || OperatorFromText(artEntnahme.GetString()!) is not { } gelesene)
        {
            throw new FormatException(StringTable.GetString11());
        }

        art = gelesene;

        string feldname = feld.GetString()!;
        // InListe reads its values from a separate array key. An empty array is accepted and gives
        // an empty value list.
        if (art is FilterArt.InListe)
        {
            if (!element.TryGetProperty(StringTable.GetString12(), out JsonElement liste) || liste.ValueKind is not JsonValueKind.Array)
            {
                throw new FormatException(StringTable.GetString13());
            }

            var werteListe = new List<FormelWert>();
            foreach (JsonElement eintrag in liste.EnumerateArray())
            {
                werteListe.Add(LeseWert(eintrag));
            }

            return FilterBedingung.InListe(feldname, werteListe);
        }

        // Leer and NichtLeer take no operand, so any value keys are ignored and default is stored.
        if (art is FilterArt.Leer or FilterArt.NichtLeer)
        {
            return new FilterBedingung(feldname, art, default);
        }

        // Every other operator needs the value key, and the error message names the operator
        // through OperatorText.
        if (!element.TryGetProperty(StringTable.GetString14(), out JsonElement wertElement))
        {
            throw new FormatException(StringTable.GetString15() + OperatorText(art) + StringTable.GetString16());
        }

        // Only Zwischen reads a second value from its own key. Both values are passed to
        // FilterBedingung.Zwischen in the order value, then bis.
        if (art is not FilterArt.Zwischen)
        {
            return new FilterBedingung(feldname, art, LeseWert(wertElement));
        }

        if (!element.TryGetProperty(StringTable.GetString17(), out JsonElement bisElement))
        {
            throw new FormatException(StringTable.GetString18());
        }

        return FilterBedingung.Zwischen(feldname, LeseWert(wertElement), LeseWert(bisElement));
    }

    /// <summary>
    /// Reads the array behind an Und or Oder key and turns each element into a node with Lese. An
    /// empty array yields an empty group, and a value that is not an array fails.
    /// </summary>
    private static List<FilterAusdruck> LeseTeile(JsonElement element)
    {
        if (element.ValueKind is not JsonValueKind.Array)
        {
            throw new FormatException(StringTable.GetString19());
        }

        var ergebnis = new List<FilterAusdruck>();
        foreach (JsonElement kind in element.EnumerateArray())
        {
            ergebnis.Add(Lese(kind));
        }

        return ergebnis;
    }

    /// <summary>
    /// Maps a JSON value to a FormelWert: null becomes Leer, numbers become double, and strings and
    /// booleans map directly. An object is accepted only if its date key holds a string that parses
    /// with the invariant culture and round-trip kind. Any other value, including an object without
    /// a parsable date, fails with its raw JSON in the message.
    /// </summary>
    private static FormelWert LeseWert(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Null:
                return FormelWert.Leer;
            case JsonValueKind.Number:
                return FormelWert.Aus(element.GetDouble());
            case JsonValueKind.String:
                return FormelWert.Aus(element.GetString());
            case JsonValueKind.True:
                return FormelWert.Aus(true);
            case JsonValueKind.False:
                return FormelWert.Aus(false);
            case JsonValueKind.Object when element.TryGetProperty(StringTable.GetString20(), out JsonElement datum) && datum.ValueKind is JsonValueKind.String && DateTime.TryParse(datum.GetString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime datumWert):
                return FormelWert.Aus(datumWert);
        }

        throw new FormatException(StringTable.GetString21() + element.GetRawText());
    }

    /// <summary>
    /// Writes a value in a shape that LeseWert reads back. Numbers, strings and booleans are
    /// written directly, dates as an object under the same date key, and every other kind as JSON
    /// null, which LeseWert turns into Leer.
    /// </summary>
    private protected static void WriteValue(Utf8JsonWriter writer, FormelWert wert)
    {
        switch (wert.Art)
        {
            case FormelArt.Zahl:
                writer.WriteNumberValue(wert.Zahl);
                return;
            case FormelArt.Text:
                writer.WriteStringValue(wert.Text);
                return;
            case FormelArt.Wahrheitswert:
                writer.WriteBooleanValue(wert.Wahrheitswert);
                return;
            case FormelArt.Datum:
                writer.WriteStartObject();
                // Chooses between two format strings depending on whether the time of day is
                // exactly zero; both use the invariant culture.
                writer.WriteString(StringTable.GetString20(), wert.Datum.TimeOfDay == TimeSpan.Zero ? wert.Datum.ToString(StringTable.GetString23(), System.Globalization.CultureInfo.InvariantCulture) : wert.Datum.ToString(StringTable.GetString22(), System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteEndObject();
                return;
            default:
                writer.WriteNullValue();
                return;
        }
    }

    /// <summary>
    /// Maps each operator to its text, which is used here for reading JSON and in error messages.
    /// NichtLeer and any value not listed fall through to the last entry.
    /// </summary>
    private protected static string OperatorText(FilterArt art)
        => art switch
        {
            FilterArt.Enthaelt => StringTable.GetString24(),
            FilterArt.BeginntMit => StringTable.GetString25(),
            FilterArt.EndetMit => StringTable.GetString26(),
            FilterArt.Gleich => StringTable.GetString27(),
            FilterArt.Ungleich => StringTable.GetString28(),
            FilterArt.Kleiner => StringTable.GetString29(),
            FilterArt.KleinerGleich => StringTable.GetString30(),
            FilterArt.Groesser => StringTable.GetString31(),
            FilterArt.GroesserGleich => StringTable.GetString32(),
            FilterArt.Zwischen => StringTable.GetString33(),
            FilterArt.InListe => StringTable.GetString34(),
            FilterArt.Leer => StringTable.GetString35(),
            _ => StringTable.GetString36(),
        };

    private static FilterArt? OperatorFromText(string wort)
    {
        // Walks every numeric value from Enthaelt up to NichtLeer and returns the first whose text
        // matches, ignoring case, or null when none matches. Values outside that range are never
        // returned.
        for (FilterArt art = FilterArt.Enthaelt; art <= FilterArt.NichtLeer; art++)
        {
            if (string.Equals(OperatorText(art), wort, StringComparison.OrdinalIgnoreCase))
            {
                return art;
            }
        }

        return null;
    }
}
