using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using AlnoTo.Layout;
using AlnoTo.Layout.Pdf;

namespace Wellavik.PDFTools.Visio;

/// <summary>
/// Liest ein Modell-Diagramm aus JSON: Tabellen mit ihren Feldern, Beziehungen, freie Texte und Rahmen,
/// dazu Seite und Ansicht.
/// </summary>
public static class VisioModelDiagramJson
{
    /// <summary>Liest ein Modell aus JSON; ungueltige Angaben melden eine <see cref="ArgumentException"/>.</summary>
    public static ModelDiagram Parse(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json, Options);
        }
        catch (JsonException ex)
        {
            throw new ArgumentException($"Das Modell ist kein gueltiges JSON: {ex.Message}", nameof(json), ex);
        }

        // Every list below is built with ToList, so no lazy enumeration reads a JsonElement after
        // the document is disposed at the end of this block.
        using (document)
        {
            var root = document.RootElement;
            if (!root.TryGetProperty("entities", out var entities) || entities.ValueKind != JsonValueKind.Array)
                throw new ArgumentException("Das Modell traegt kein 'entities'-Feld.", nameof(json));

            // 'entities' is the only required field; an entity without a name gets an empty string
            // rather than an error.
            var entityList = entities.EnumerateArray().Select(ParseEntity).ToList();

            List<ModelRelation> relationList;
            if (root.TryGetProperty("relations", out var relations) && relations.ValueKind == JsonValueKind.Array)
                relationList = relations.EnumerateArray().Select(ParseRelation).ToList();
            else
                relationList = [];

            var model = new ModelDiagram(entityList, relationList) { Group = GetBool(root, "group") ?? false };
            // Only "attach": "center" sets this here; "attach": "edges" or any other value falls
            // through to 'attach_center' and then to false.
            model = model with { AttachCenter = GetAttach(root) ?? GetBool(root, "attach_center") ?? false };
            // attach "edges" gilt als Standard fuer jede Beziehung des Modells.
            model = model with { AttachEdges = GetString(root, "attach") == "edges" };
            model = model with { Behind = GetBool(root, "behind") ?? false };
            model = model with { Page = ParsePage(root) };     // die Seite: Groesse, Wachstum, Mindestmass, Seitenrand
            model = model with { View = ParseView(root) };     // die Ansicht: Raster, Hilfslinien, Anschlusspunkte, Seitengrenzen
            // Any value other than "tree", including a missing field, gives the grid layout.
            model = model with { Layout = GetString(root, "layout") == "tree" ? ModelLayoutKind.Tree : ModelLayoutKind.Grid };
            model = model with { Wrap = GetBool(root, "wrap") ?? true };

            // Freie Texte und Rahmen des Planes.
            model = model with { Texts = Liste(root, "texts", ParseText) };
            // Texts and frames are optional, but a present entry without 'x_mm' or 'y_mm' stops
            // the parse with an ArgumentException.
            model = model with { Frames = Liste(root, "frames", ParseFrame) };
            return model;
        }
    }

    /// <summary>Eine Tabelle aus JSON: der Name, optional der angezeigte Kopftitel, die Felder und
    /// die Darstellung (Farben, Rolle, Stelle).</summary>
    private static ModelEntity ParseEntity(JsonElement e) => new(
        GetString(e, "name") ?? string.Empty,
        GetString(e, "title"),
        ParseFields(e)) {
        Color = Farbe(e, "header_color") ?? Farbe(e, "color"),
        BodyColor = Farbe(e, "body_color"),
        BodyTextColor = Farbe(e, "body_text_color"),
        HeaderTextColor = Farbe(e, "header_text_color"),
        HeaderBold = GetBool(e, "header_bold") ?? true,
        SideText = GetString(e, "side_text"),
        Body = GetBool(e, "body") ?? true,
        Group = GetBool(e, "group"),
        Role = GetString(e, "role") switch { "source" => ModelEntityRole.Source, "condition" => ModelEntityRole.Condition, _ => ModelEntityRole.None },
        XMm = GetDouble(e, "x_mm"), YMm = GetDouble(e, "y_mm"),
        Row = GetInt(e, "row"), Column = GetInt(e, "column") };

    /// <summary>Eine optionale Liste eines Feldes - fehlt sie, ist sie leer.</summary>
    private static List<T> Liste<T>(JsonElement wurzel, string feld, Func<JsonElement, T> lies) =>
        wurzel.TryGetProperty(feld, out var el) && el.ValueKind == JsonValueKind.Array
            ? el.EnumerateArray().Select(lies).ToList()
            : [];

    /// <summary>Ein Textblock des Modells - Stelle (x_mm/y_mm), Textbreite in mm, Groesse in pt, Farbe.</summary>
    private static ModelText ParseText(JsonElement t) => new(
        GetString(t, "text") ?? string.Empty,
        Pflicht(t, "x_mm", "texts"), Pflicht(t, "y_mm", "texts"))
    {
        WidthMm = GetDouble(t, "width_mm"),
        SizePt = GetDouble(t, "size_pt") ?? 10,
        Color = Farbe(t, "color"),
        Bold = GetBool(t, "bold") ?? false,
        Align = GetString(t, "align")?.Trim().ToLowerInvariant() switch
        {
            null => TextAlignment.Left,
            "left" => TextAlignment.Left,
            "center" => TextAlignment.Center,
            "right" => TextAlignment.Right,
            var weitere => throw new ArgumentException($"Unbekannte Ausrichtung '{weitere}' bei 'texts' (erlaubt: left, center, right)."),
        },
    };

    /// <summary>Ein Rahmen des Modells - Rechteck in mm, Linienfarbe, Linienstaerke in pt.</summary>
    private static ModelFrame ParseFrame(JsonElement f) => new(
        Pflicht(f, "x_mm", "frames"), Pflicht(f, "y_mm", "frames"),
        Pflicht(f, "width_mm", "frames"), Pflicht(f, "height_mm", "frames"))
    {
        Color = Farbe(f, "color"),
        LineWidthPt = GetDouble(f, "line_width_pt") ?? 1.0,
    };

    /// <summary>Eine Zahl, die das Diagramm braucht - ohne sie sagt der Fehler, wo sie fehlt.</summary>
    private static double Pflicht(JsonElement el, string feld, string liste) =>
        GetDouble(el, feld) ?? throw new ArgumentException($"Ein Eintrag in '{liste}' braucht '{feld}' (Zahl).");

    /// <summary>Die Eigenschaftsliste einer Tabelle - null, wenn <c>fields</c> fehlt.</summary>
    private static List<ModelField>? ParseFields(JsonElement e)
    {
        // A missing 'fields' gives null, while an empty array gives an empty list, so the two stay
        // distinguishable.
        if (!e.TryGetProperty("fields", out var names) || names.ValueKind != JsonValueKind.Array) return null;
        return names.EnumerateArray().Select(ParseField).ToList();
    }

    /// <summary>Ein Eigenschaftsfeld - nur der Name, ein Abschnitt oder eine Liste von Abschnitten,
    /// je mit eigener Farbe.</summary>
    private static ModelField ParseField(JsonElement zeile) =>
        zeile.ValueKind == JsonValueKind.String ? (ModelField)(zeile.GetString() ?? string.Empty) :
        zeile.ValueKind == JsonValueKind.Object ? new ModelField([ParseFieldRun(zeile)]) :
        zeile.ValueKind == JsonValueKind.Array ? new ModelField(
            zeile.EnumerateArray().Select(a => a.ValueKind == JsonValueKind.String
                ? new ModelFieldRun(a.GetString() ?? string.Empty, null) : ParseFieldRun(a)).ToList() is { Count: > 0 } abschnitte
                ? abschnitte : [new ModelFieldRun(string.Empty, null)])
        : throw new ArgumentException("Eine Feldzeile muss Text oder eine Liste von Abschnitten sein.");

    /// <summary>Ein Abschnitt einer Feldzeile - der Text und optional seine Farbe.</summary>
    private static ModelFieldRun ParseFieldRun(JsonElement abschnitt) => new(
        GetString(abschnitt, "text") ?? string.Empty, Farbe(abschnitt, "color"));

    /// <summary>Eine Beziehung aus JSON. <c>from</c>/<c>to</c> sind die Tabellennamen; die Art laesst sich ausschreiben (“one_to_many”) oder in Ziffern sagen (“1:n”).</summary>
    private static ModelRelation ParseRelation(JsonElement r)
    {
        // The kind is read first, so an unknown kind fails before any other field of the relation
        // is looked at.
        var kind = ParseKind(GetString(r, "kind"));
        // 'end_size' must be a whole number from 0 to 6; 3.0 gives 3, while 2.5 or 7 throw. The
        // attach values "edges" and "center" set AttachEdges, and anything else leaves it null.
        ModelRelation relation = new(GetString(r, "from") ?? string.Empty, GetString(r, "to") ?? string.Empty, kind, GetString(r, "label"))
        {
            // attach ("center"/"edges") geht vor attach_center; weggelassen bleibt der Wert null.
            AttachCenter = GetAttach(r) ?? GetBool(r, "attach_center"),
            AttachEdges = GetString(r, "attach") switch { "edges" => true, "center" => false, _ => null },
            Behind = GetBool(r, "behind"),
            Name = GetString(r, "name"),
            BeginEnd = ParseEnde(GetString(r, "begin_end"), "begin_end"),     // am Quell-Ende
            EndEnd = ParseEnde(GetString(r, "end_end"), "end_end"),           // am Ziel-Ende (Spitze)
            EndSize = GetDouble(r, "end_size") is { } groesse
                ? groesse is >= 0 and <= 6 && groesse == Math.Floor(groesse)
                    ? (int)groesse
                    : throw new ArgumentException($"'end_size' muss eine ganze Zahl 0..6 sein, nicht {groesse.ToString(CultureInfo.InvariantCulture)}.")
                : null,
        };
        return relation;
    }

    /// <summary>Das Linienende aus dem Wort; nicht angegeben heisst null (der Beziehungsart nach).</summary>
    private static LineEndKind? ParseEnde(string? wert, string feld) => wert?.Trim().ToLowerInvariant() switch
    {
        null => null,
        "none" => LineEndKind.None,
        "one" => LineEndKind.One,
        "only_one" => LineEndKind.OnlyOne,
        "zero_or_one" => LineEndKind.ZeroOrOne,
        "many" => LineEndKind.Many,
        "zero_or_many" => LineEndKind.ZeroOrMany,
        "one_or_many" => LineEndKind.OneOrMany,
        _ => throw new ArgumentException($"Unbekanntes Linienende '{wert}' bei '{feld}' (erlaubt: none, one, only_one, zero_or_one, many, zero_or_many, one_or_many)."),
    };

    /// <summary>Die Seitenangaben aus <c>page</c> - die Seitengroesse (<c>width_mm</c>/<c>height_mm</c>), das Wachstum (<c>grow</c>: pages oder none), die Anpassung an den Inhalt (<c>fit: content</c>), das Mindestmass (<c>min</c> als Papierformat oder <c>min_width_mm</c>/<c>min_height_mm</c>) und der Seitenrand (<c>margin_mm</c>). Fehlt der Block, ist das Ergebnis null.</summary>
    private static ModelPageSettings? ParsePage(JsonElement wurzel)
    {
        // A 'page' that is missing or not an object yields null, not a page with default values.
        if (!wurzel.TryGetProperty("page", out var page) || page.ValueKind != JsonValueKind.Object) return null;

        // A blank 'min' gives (0, 0); 'min_width_mm' and 'min_height_mm' override the size taken
        // from the format one by one.
        var (minWidth, minHeight) = Mindestformat(GetString(page, "min"));
        // Without sizes the page is 210 x 297 mm. Only "pages" turns on growth, and the margin
        // defaults to 10 mm.
        return new(GetDouble(page, "width_mm") ?? 210, GetDouble(page, "height_mm") ?? 297,
                GetString(page, "grow") is "pages" ? ModelPageGrow.Pages : ModelPageGrow.None)
            {
                FitContent = GetString(page, "fit") switch { null => false, "content" => true, var weitere => throw new ArgumentException($"Unbekannter Wert '{weitere}' bei 'page.fit' (erlaubt: content).") },
                MinWidthMm = GetDouble(page, "min_width_mm") ?? minWidth, MinHeightMm = GetDouble(page, "min_height_mm") ?? minHeight,
                MarginMm = GetDouble(page, "margin_mm") ?? 10,
            };
    }

    /// <summary>Die Papierformate fuer das Mindestmass - A0..A6, Letter, Legal, quer jeweils mit "-landscape" oder "-quer".</summary>
    private static (double Width, double Height) Mindestformat(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return (0, 0);
        // A dash or a space separates the format from its orientation, so "A3-landscape" and "a3
        // quer" are read the same.
        var teile = name.Trim().ToLowerInvariant().Split('-', ' ');
        var (breit, hoch) = teile[0] switch
        {
            "a0" => (841.0, 1189.0), "a1" => (594.0, 841.0), "a2" => (420.0, 594.0), "a3" => (297.0, 420.0),
            "a4" => (210.0, 297.0), "a5" => (148.0, 210.0), "a6" => (105.0, 148.0),
            "letter" => (215.9, 279.4), "legal" => (215.9, 355.6),
            _ => throw new ArgumentException("Unbekanntes Mindestformat '" + name + "' bei 'page.min' (erlaubt: A0..A6, Letter, Legal, mit -landscape).")
        };
        // Only the second part is checked; "A4-landscape" gives (297, 210), and any other second
        // part keeps the portrait size.
        return teile.Length > 1 && teile[1] is "landscape" or "quer" ? (hoch, breit) : (breit, hoch);
    }

    /// <summary>Die Ansichtsoptionen aus <c>view</c> - Raster (<c>grid</c>), Hilfslinien (<c>guides</c>), Anschlusspunkte (<c>connection_points</c>) und Seitengrenzen (<c>page_breaks</c>); unangegeben ist jede an.</summary>
    private static ModelViewSettings? ParseView(JsonElement wurzel)
    {
        // A missing 'view' yields null; inside the block, each flag that is left out defaults to
        // true.
        if (!wurzel.TryGetProperty("view", out var view) || view.ValueKind != JsonValueKind.Object) return null;
        return new ModelViewSettings(GetBool(view, "grid") ?? true, GetBool(view, "guides") ?? true,
            GetBool(view, "connection_points") ?? true, GetBool(view, "page_breaks") ?? true);
    }

    /// <summary>
    /// This returns true or null and never false, so callers fall back to 'attach_center'.
    /// </summary>
    private static bool? GetAttach(JsonElement el) => GetString(el, "attach") == "center" ? true : null;

    /// <summary>
    /// Case and surrounding spaces are ignored ("1:N" works); an empty or missing kind means
    /// one-to-many.
    /// </summary>
    private static ModelRelationKind ParseKind(string? kind) => kind?.Trim().ToLowerInvariant() switch
    {
        "" or null or "one_to_many" or "1:n" or "1n" => ModelRelationKind.OneToMany,
        "one_to_one" or "1:1" or "11" => ModelRelationKind.OneToOne,
        "many_to_many" or "n:m" or "nm" => ModelRelationKind.ManyToMany,
        "simple" or "einfach" => ModelRelationKind.Simple,
        _ => throw new ArgumentException("Unbekannte Beziehungsart '" + kind + "' (erlaubt: one_to_one, one_to_many, many_to_many, simple).")
    };

    /// <summary>
    /// A value of the wrong JSON type reads as absent, so "true" as a string is not a bool and "10"
    /// as a string is not a number.
    /// </summary>
    private static string? GetString(JsonElement el, string key) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static bool? GetBool(JsonElement el, string key) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(key, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;

    private static double? GetDouble(JsonElement el, string key) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

    /// <summary>
    /// The cast truncates toward zero: 2.9 gives 2 and -1.5 gives -1.
    /// </summary>
    private static int? GetInt(JsonElement el, string key) => GetDouble(el, key) is { } d ? (int)d : null;

    /// <summary>
    /// Eine Farbe - ueblich eine Hex-Zeichenkette (“#1F4E79” oder “1F4E79”), oder Zahlen je 0...1
    /// als Liste. Null, wenn die Angabe fehlt.
    /// </summary>
    private static double[]? Farbe(JsonElement el, string key)
    {
        // A missing key gives null. A JSON null, or any other value that is neither an array nor a
        // string, also ends up as null further down.
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(key, out var v)) return null;

        // Array entries are taken as they stand; this path does not check their count or their
        // range.
        if (v.ValueKind == JsonValueKind.Array)
            return v.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Number
                ? x.GetDouble()
                : throw new ArgumentException($"Die Farbe bei '{key}' enthaelt einen Eintrag, der keine Zahl ist.")).ToArray();

        if (v.ValueKind != JsonValueKind.String) return null;
        // TrimStart removes every leading '#', so "1F4E79" and "#1F4E79" are both accepted.
        var text = (v.GetString() ?? string.Empty).TrimStart('#');
        if (text.Length != 6 || !int.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var c))
            throw new ArgumentException($"Die Farbe '{v.GetString()}' bei '{key}' ist keine gueltige #RRGGBB-Angabe.");
        // Each channel is scaled to 0..1; "#1F4E79" gives 31/255 ≈ 0.122, 78/255 ≈ 0.306 and
        // 121/255 ≈ 0.475.
        return [((c >> 16) & 0xFF) / 255d, ((c >> 8) & 0xFF) / 255d, (c & 0xFF) / 255d];
    }

    /// <summary>
    /// As the only static field, this is initialised before Parse can first run, even though it is
    /// declared at the end.
    /// </summary>
    private static readonly JsonDocumentOptions Options = new()
    {
        // Kommentare im JSON werden uebersprungen.
        CommentHandling = JsonCommentHandling.Skip
    };
}
