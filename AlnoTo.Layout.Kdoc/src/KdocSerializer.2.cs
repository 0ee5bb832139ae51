/*
 * Converts between a KdocDocument and a set of named JSON text parts plus binary resources, in
 * both directions. Writing turns the layout into part models, walks every master, page, flow
 * region and nested object to collect resources, validates everything into one report and then
 * serializes the parts. Write throws if that report holds errors; Validate only returns it.
 * Reading requires document.json, migrates older versions, parses the document, style, master and
 * listed page parts, validates them and then converts them into catalogs and a LayoutDocument. It
 * checks for errors after validation and again after conversion. The shared report also carries
 * fonts found during conversion, which become embedded font entries and resources.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using AlnoTo.Layout;

namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// Liest und schreibt ein <see cref="LayoutDocument"/> im .kdoc-Format.
///
/// Vor jedem Schreiben läuft eine vollständige Prüfung. Ist sie nicht sauber, bricht
/// <see cref="Write(KdocDocument)"/> mit einer Ausnahme ab, bevor auch nur eine Datei
/// geschrieben wurde.
/// </summary>
public static class KdocSerializer
{
    /// <summary>
    /// Wie tief höchstens verschachtelt ein JSON-Dokument sein darf. Eine gewollte
    /// Grenze: ohne sie kann eine manipulierte Datei die Verarbeitung mit tiefer
    /// Verschachtelung (StackOverflow!) abstürzen lassen.
    /// </summary>
    public const int MaxJsonDepth = 64;

    /// <summary>
    /// Shared by PeekVersion and ParseAndRead: comments are skipped, trailing commas are rejected
    /// and nesting is capped at MaxJsonDepth.
    /// </summary>
    private static readonly JsonDocumentOptions JsonOptions = new()
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Skip,
        MaxDepth = MaxJsonDepth
    };

    /// <summary>
    /// Prüft ein Dokument, ohne etwas zu schreiben, und meldet jedes Ergebnis einzeln.
    /// </summary>
    public static KdocValidationReport Validate(KdocDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        KdocValidationReport report = new();
        // The whole write path runs, including serialization of every part, and only the built
        // parts are discarded. The report therefore holds exactly what Write would reject.
        BuildParts(document, report);

        return report;
    }

    /// <summary>
    /// Wandelt ein <see cref="KdocDocument"/> in seine Einzelteile um.
    /// </summary>
    public static KdocParts Write(KdocDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        KdocValidationReport report = new();
        KdocParts parts = BuildParts(document, report);
        // Checked only after BuildParts has finished, so findings from every part are gathered
        // before the single throw. Parts are returned only when the report has no errors.
        report.ThrowIfInvalid("Es wurde NICHTS geschrieben");

        return parts;
    }

    /// <summary>
    /// Liest ein <see cref="KdocDocument"/> aus seinen Einzelteilen.
    /// </summary>
    public static KdocDocument Read(KdocParts parts)
    {
        ArgumentNullException.ThrowIfNull(parts);

        // Checked before migration, because the migration step and PeekVersion both depend on this
        // part.
        if (!parts.Texts.ContainsKey("document.json"))
        {
            throw new KdocException("Dem Dokument fehlt die Datei 'document.json'"
                + ". Ohne sie ist nicht einmal bekannt, welche Seiten es gibt — sie ist die einzige Pflichtdatei.");
        }

        // Ältere Formatversionen zuerst auf den aktuellen Stand anheben.
        KdocMigration.Apply(PeekVersion(parts) ?? 1, parts.Texts);

        // A fresh report is created after migration, so it describes the migrated texts.
        KdocValidationReport report = new();

        // ParseAndRead returns null only for a missing part; broken JSON or a non-object root
        // throws immediately. Missing styles or masters fall back to empty part objects.
        KdocDocumentPart documentPart = ParseAndRead(parts, "document.json", report,
            KdocPartJson.ReadDocument) ?? new KdocDocumentPart();
        KdocStylesPart stylesPart = ParseAndRead(parts, "styles.json", report,
            KdocPartJson.ReadStyles) ?? new KdocStylesPart();
        KdocMastersPart mastersPart = ParseAndRead(parts, "masters.json", report,
            KdocPartJson.ReadMasters) ?? new KdocMastersPart();

        // The version is read again from the texts as they stand after migration; if it cannot be
        // read, 1 is used.
        documentPart.FormatVersion = PeekVersion(parts) ?? 1;

        List<KdocPage> pages = [];
        List<string> pageNames = [];
        // pages and pageNames grow together, so index i in both refers to the same listed entry.
        foreach (string pageName in documentPart.Pages)
        {
            // Added before the existence check, so a listed but missing file is not also warned
            // about as unlisted below.
            pageNames.Add(pageName);

            if (!parts.Texts.ContainsKey(pageName))
            {
                report.Error("document.json", "pages",
                    "Das Dokument enthaelt keine Datei '" + pageName + "', obwohl sie als Seite genannt ist.");
                // An empty placeholder keeps the page positions aligned with the list; the error
                // above makes the load fail later.
                pages.Add(new KdocPage());
                continue;
            }

            pages.Add(ParseAndRead(parts, pageName, report, KdocPartJson.ReadPage) ?? new KdocPage());
        }

        // Seiten-Dateien, die nirgends genannt werden. Sie werden bewusst NICHT gelesen.
        foreach (string unused in parts.Texts.Keys.OrderBy(name => name, StringComparer.Ordinal))
        {
            // Only keys under "pages/" count as page files. The ordinal sort gives the warnings a
            // stable order.
            if (unused.StartsWith("pages/", StringComparison.Ordinal)
                && !pageNames.Contains(unused))
            {
                report.Warning(unused, string.Empty,
                    "Diese Seitendatei steht nicht in der Seitenliste von 'document.json'"
                    + " und wird deshalb nicht geladen.");
            }
        }

        // The validator gets only the resource names, not their data, as an ordinal set.
        KdocValidator.Validate(documentPart, stylesPart, mastersPart, pages, pageNames,
            parts.Resources.Keys.ToHashSet(StringComparer.Ordinal), report);
        // Conversion is never attempted on parts that failed validation.
        report.ThrowIfInvalid("Es wurde NICHTS geladen");

        StyleCatalog styleCatalog = KdocConverter.ToCatalog(stylesPart);
        ObjectStyleCatalog objectStyleCatalog = KdocConverter.ToObjectStyleCatalog(stylesPart);
        TableStyleCatalog tableStyleCatalog = KdocConverter.ToTableStyleCatalog(stylesPart);

        // The resolver returns null for a name with no resource, which the converter can report
        // into the same report.
        LayoutDocument layout = KdocConverter.ToLayoutDocument(documentPart, mastersPart, pages,
            name => parts.Resources.TryGetValue(name, out ReadOnlyMemory<byte> data) ? data : null,
            report);

        // Das Umformen in Laufzeitdaten kann weitere Fehler melden.
        report.ThrowIfInvalid("Es wurde NICHTS geladen");

        // annotations.json ist optional.
        KdocAnnotationsPart? annotationsPart = ParseAndRead(parts,
            "annotations.json", report,
            KdocPartJson.ReadAnnotations);
        // Annotations are read after the last ThrowIfInvalid, so anything their reading reports
        // ends up in LoadReport but does not abort the load.
        if (annotationsPart != null)
        {
            KdocAnmerkungenConverter.Apply(annotationsPart, layout.TextAnnotations);
        }

        // LoadReport carries the warnings that survived, such as unlisted page files.
        return new KdocDocument(layout, styleCatalog, objectStyleCatalog, tableStyleCatalog)
        {
            LoadReport = report
        };
    }

    /// <summary>
    /// Liest nur die Versionsnummer.
    /// </summary>
    public static int? PeekVersion(KdocParts parts)
    {
        ArgumentNullException.ThrowIfNull(parts);

        if (!parts.Texts.TryGetValue("document.json", out string? text))
        {
            return null;
        }

        // Fast path on the UTF-8 bytes; when it does not succeed, the full JSON parse below is
        // tried.
        if (KdocFormat.TryReadVersion(Encoding.UTF8.GetBytes(text), out int appliedVersion))
        {
            return appliedVersion;
        }

        // Yields null when the root is not an object, the property is missing or not a number, the
        // number does not fit an Int32 (e.g. 1.5 or 3000000000), or the JSON is malformed.
        try
        {
            using JsonDocument document = JsonDocument.Parse(text, JsonOptions);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("formatVersion", out JsonElement element)
                && element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out int read))
            {
                return read;
            }
        }
        catch (JsonException)
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// Parses one part and hands its root to read. Null means only that the part is absent; invalid
    /// content throws a KdocException.
    /// </summary>
    private static T? ParseAndRead<T>(KdocParts parts, string part, KdocValidationReport report, Func<KdocJson, T> read)
        where T : class
    {
        if (!parts.Texts.TryGetValue(part, out string? text))
        {
            return null;
        }

        JsonDocument document;
        // JsonException counts lines and byte positions from zero, hence the +1 applied to both.
        // An error on the first line at byte 4 is shown as "Zeile 1, Position 5". The position is
        // a byte offset, not a character offset.
        try
        {
            document = JsonDocument.Parse(text, JsonOptions);
        }
        catch (JsonException exception)
        {
            // Bewusst mit Stelle angezeigt: "das JSON ist kaputt" allein hilft beim Suchen nicht.
            throw new KdocException($"'{part}' ist kein gueltiges JSON (Zeile {Invariant(exception.LineNumber.GetValueOrDefault() + 1)}, "
                + $"Position {Invariant(exception.BytePositionInLine.GetValueOrDefault() + 1)}): {exception.Message}", exception);
        }

        // Disposal comes after read has run. Whatever read returns must not keep JsonElements,
        // since they become unusable once the document is disposed.
        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new KdocException("'" + part + "' muss ein JSON-Woerterbuch auf oberster Ebene sein.");
            }

            // The empty string is the starting path within the part for anything that reader
            // reports.
            return read(new KdocJson(document.RootElement, report, part, string.Empty));
        }
    }

    // ------------------------------------------------------------------
    // SCHREIBEN
    // ------------------------------------------------------------------

    private static KdocParts BuildParts(KdocDocument document, KdocValidationReport report)
    {
        // The converters write their findings into the report and fill report.CollectedFonts,
        // which is used below.
        KdocDocumentPart docPart = KdocConverter.ToDocumentPart(document.Layout, report);
        KdocStylesPart stylesPart = KdocConverter.ToStylesPart(
            document.Styles, document.ObjectStyles, document.TableStyles);
        KdocMastersPart mastersPart = KdocConverter.ToMastersPart(document.Layout, report);

        List<KdocPage> pages = [];
        // Page i gets the name PagePartName(i) here, in CollectResources and when its text is
        // stored. Errors, resources and file names therefore line up by index.
        for (int i = 0; i < document.Layout.Pages.Count; i++)
        {
            pages.Add(KdocConverter.ToPage(document.Layout.Pages[i], report, KdocFormat.PagePartName(i)));
        }

        // Die gefundenen Schriften kommen immer mit, jede aber nur einmal.
        foreach (string fontName in report.CollectedFonts.Keys.OrderBy(name => name, StringComparer.Ordinal))
        {
            // Ordinal name comparison keeps a font that is already listed from being added a
            // second time. The sorted loop gives new entries a deterministic order.
            if (!docPart.EmbeddedFonts.Exists(f => string.Equals(f.Name, fontName, StringComparison.Ordinal)))
            {
                docPart.EmbeddedFonts.Add(new KdocEmbeddedFont(fontName, KdocFormat.FontResourceName(fontName)));
            }
        }

        KdocParts pieces = new();
        // Resources must exist before validation, because the validator checks references against
        // their names.
        CollectResources(document.Layout, pieces, report, report.CollectedFonts);
        KdocValidator.Validate(docPart, stylesPart, mastersPart, pages, docPart.Pages,
            pieces.Resources.Keys.ToHashSet(StringComparer.Ordinal), report);

        // Texts are produced even when the report holds errors; Write decides afterwards whether
        // they are returned.
        pieces.Texts["document.json"] = KdocPartJson.WriteDocument(docPart);
        pieces.Texts["styles.json"] = KdocPartJson.WriteStyles(stylesPart);
        pieces.Texts["masters.json"] = KdocPartJson.WriteMasters(mastersPart);
        for (int i = 0; i < pages.Count; i++)
        {
            pieces.Texts[KdocFormat.PagePartName(i)] = KdocPartJson.WritePage(pages[i]);
        }

        // Die Teildatei nur schreiben, wenn es etwas zu sagen gibt.
        KdocAnnotationsPart annotationsPart = KdocAnmerkungenConverter.ToPart(
            document.Layout.TextAnnotations);
        // An empty annotation set writes no file, which Read accepts since annotations.json is
        // optional there.
        if (!annotationsPart.IsEmpty)
        {
            pieces.Texts["annotations.json"] =
                KdocPartJson.WriteAnnotations(annotationsPart);
        }

        return pieces;
    }

    /// <summary>
    /// Sammelt alle Bilder, Schriften und weiteren Daten des Layouts als gemeinsam
    /// genutzte Ressourcen, auch die in Kopfzeilen, Zellen oder verankerten Objekten.
    /// </summary>
    private static void CollectResources(LayoutDocument layout, KdocParts parts, KdocValidationReport report, IReadOnlyDictionary<string, ReadOnlyMemory<byte>> embedded)
    {
        // Binds the part name into the callback, so each resource error is reported against the
        // part that references it. Traversal starts at depth 1.
        void Visit(LayoutObject obj, string part)
        {
            VisitObject(obj, part, 1, (source, data) => AddResource(source, data, part, parts, report));
        }

        // Order of collection: masters, pages, flow regions, extensions, workbook images, layout
        // fonts, collected fonts, original parts. When a name repeats, the first data is kept and
        // a conflict is reported under the later arrival's part.
        foreach (MasterPage master in layout.MasterPages)
        {
            foreach (MasterPageItem item in master.Items)
            {
                Visit(item.Object, "masters.json");
            }
        }

        for (int i = 0; i < layout.Pages.Count; i++)
        {
            string part = KdocFormat.PagePartName(i);
            foreach (LayoutObject obj in layout.Pages[i].Objects)
            {
                Visit(obj, part);
            }
            // Overridden master items belong to the page, so they are reported under the page's
            // part.
            foreach (LayoutObject item in layout.Pages[i].MasterItemOverrides.Values)
            {
                Visit(item, part);
            }
        }

        foreach (FlowRegion region in layout.FlowRegions)
        {
            foreach (LayoutObject obj in region.Objects)
            {
                Visit(obj, "document.json");
            }
        }

        foreach ((string name, ReadOnlyMemory<byte> data) in KdocDokumentErweiterungen.Ressourcen(layout))
        {
            AddResource(name, data, "document.json", parts, report);
        }

        // Bilder in Arbeitsmappen-Tabellen.
        foreach (XlsxSheetInfo sheet in layout.XlsxWorkbook?.Sheets ?? new List<XlsxSheetInfo>())
        {
            foreach (XlsxImageInfo image in sheet.Images)
            {
                string? source = image.SourcePath;
                // Images without a source path or with no bytes are skipped without any message.
                if (source != null && source.Length > 0 && !image.Bytes.IsEmpty)
                {
                    AddResource(source, image.Bytes, "document.json", parts, report);
                }
            }
        }

        // Eingebettete Schriften reisen mit dem Dokument mit.
        foreach (KeyValuePair<string, ReadOnlyMemory<byte>> font in layout.EmbeddedFonts)
        {
            (var fontName, var fontData) = font;
            AddResource(KdocFormat.FontResourceName(fontName), fontData, "document.json", parts, report);
        }

        // Collected fonts that the layout already embeds are skipped. The layout's own data wins,
        // and differing bytes under that name raise no conflict.
        foreach (KeyValuePair<string, ReadOnlyMemory<byte>> font in embedded)
        {
            (var fontName, var fontData) = font;
            if (layout.EmbeddedFonts.ContainsKey(fontName))
            {
                continue;
            }
            AddResource(KdocFormat.FontResourceName(fontName), fontData, "document.json", parts, report);
        }

        // Die unveränderten Teile des Ursprungsformats.
        if (!string.IsNullOrEmpty(layout.OriginalPartsFormat))
        {
            // Original parts are kept only when a source format is set; their names are derived
            // from that format plus the relative name.
            foreach (KeyValuePair<string, ReadOnlyMemory<byte>> original in layout.OriginalParts)
            {
                (var partRelativeResource, var partData) = original;
                AddResource(KdocFormat.OriginalPartResourceName(layout.OriginalPartsFormat, partRelativeResource),
                            partData, "document.json", parts, report);
            }
        }
    }

    /// <summary>
    /// Nimmt eine benannte Ressource auf. Unsichere Namen und derselbe Name mit
    /// verschiedenen Daten werden als Fehler gemeldet.
    /// </summary>
    private static void AddResource(string source, ReadOnlyMemory<byte> data, string part, KdocParts parts, KdocValidationReport report)
    {
        // An unsafe name produces an error, and the resource is dropped rather than stored.
        if (!KdocValidator.IsSafeEntryName(source))
        {
            report.Error(part, "objects", "'" + source
                + "' ist kein zulaessiger Teil-Name fuer eine Ressource: keine absoluten Pfade, "
                + "kein '..', keine Rueckwaertsschraegstriche.");
            return;
        }

        // The same name with identical bytes is merged silently: two image frames sharing a
        // SourcePath and content yield one resource. Different bytes keep the first entry and
        // report an error.
        if (parts.Resources.TryGetValue(source, out ReadOnlyMemory<byte> existing))
        {
            if (!existing.Span.SequenceEqual(data.Span))
            {
                report.Error(part, "objects", "Zwei Rahmen nennen dieselbe Ressource '" + source
                    + "', tragen aber verschiedene Daten. Einer von beiden wuerde beim Schreiben still den anderen ersetzen.");
            }
            return;
        }

        parts.Resources[source] = data;
    }

    /// <summary>
    /// Das Bild eines Bildrahmens mit seinem Ressourcennamen: der Quellpfad, sonst
    /// ein aus dem Inhalt gebildeter Name.
    /// </summary>
    private static (string Resource, ReadOnlyMemory<byte> Data)? ResourceOf(LayoutObject obj)
    {
        switch (obj)
        {
            case ImageFrame image:
            {
                // A non-empty SourcePath wins; otherwise a name is derived from the image bytes.
                string resource = image.SourcePath is { Length: > 0 }
                    ? image.SourcePath : KdocFormat.ImplicitImageName(image.ImageBytes.Span);
                // When no name results, the frame contributes no resource.
                if (resource is not null)
                {
                    return (resource, image.ImageBytes);
                }

                break;
            }
        }

        // Only image frames carry a resource of their own here; other kinds are handled in
        // VisitObject.
        return null;
    }

    /// <summary>
    /// Die direkt enthaltenen Rahmen eines Rahmens (Zellen, Gruppen, Box-, Flex-,
    /// Raster- und Spaltenrahmen, bedingte Inhalte, verankerte Objekte im Text).
    /// </summary>
    private static IEnumerable<LayoutObject> Nested(LayoutObject obj)
    {
        // A lazy iterator over direct children only; VisitObject does the recursion.
        switch (obj)
        {
            case TableFrame table:
                // Yields the objects of every cell in every row, in row order.
                for (int row = 0; row < table.RowCount; row++)
                {
                    foreach (TableCell cell in table.Row(row))
                    {
                        foreach (LayoutObject nested in cell.Objects)
                        {
                            yield return nested;
                        }
                    }
                }
                break;
            case ObjectGroup group:
                foreach (LayoutObject nested in group.Items)
                {
                    yield return nested;
                }
                break;
            case BoxFrame box:
                foreach (LayoutObject nested in box.Items)
                {
                    yield return nested;
                }
                break;
            case FlexFrame flex:
                foreach (LayoutObject nested in flex.Items)
                {
                    yield return nested;
                }
                break;
            case GridFrame grid:
                foreach (LayoutObject nested in grid.Items)
                {
                    yield return nested;
                }
                break;
            case ColumnsFrame columns:
                foreach (LayoutObject nested in columns.Children)
                {
                    yield return nested;
                }
                break;
            case ConditionalFrame conditional:
                yield return conditional.Content;
                break;
            case TextFrame text:
                foreach (StyledRun run in text.Runs)
                {
                    // Only runs whose inline element is an anchored object contribute a child.
                    if (run.Inline is AnchoredObject anchored)
                    {
                        yield return anchored.Inner;
                    }
                }
                break;
        }
    }

    // Besucht einen Rahmen samt seinen verschachtelten Rahmen (bis zu einer festen Tiefe)
    // und meldet jede Ressource, die er trägt.
    private static void VisitObject(LayoutObject obj, string part, int depth, Action<string, ReadOnlyMemory<byte>> visit)
    {
        // Top-level objects start at depth 1, and children are entered while depth is at most 12.
        // Objects at depth 13 are visited, but their own children are not.
        if (depth <= 12)
        {
            foreach (LayoutObject nested in Nested(obj))
            {
                VisitObject(nested, part, depth + 1, visit);
            }
        }

        // Hintergrundbilder von Tabellenzellen.
        if (obj is TableFrame table)
        {
            // Each row is read through Cell for every column width. A background counts only when
            // both its bytes and its source name are non-empty.
            for (int row = 0; row < table.RowCount; row++)
            {
                for (int column = 0; column < table.ColumnWidths.Count; column++)
                {
                    TableCell cell = table.Cell(row, column);
                    if (cell.BackgroundImage is { Length: > 0 } background
                        && cell.BackgroundImageSource is { Length: > 0 } backgroundSource)
                    {
                        visit(backgroundSource, background);
                    }
                }
            }
        }

        // Bildfüllung einer Form: der Name wird aus dem Inhalt gebildet.
        if (obj is ShapeFrame filled && filled.FillImage is { } fillImage)
        {
            // The name derives from the fill bytes, so identical fills share one resource and are
            // merged in AddResource.
            visit(KdocFormat.ContentResourceName("resources/", "fill", fillImage.ImageBytes), fillImage.ImageBytes);
        }

        // An object kind known to KdocObjektarten can add further resources of its own.
        KdocObjektart? dokumentenart = KdocObjektarten.ZuLayout(obj);
        if (dokumentenart != null)
        {
            foreach ((var source, var data) in dokumentenart.Ressourcen(obj))
            {
                visit(source, data);
            }
        }

        // Children are visited before this, so their resources are added first.
        if (ResourceOf(obj) is (var resource, var content))
        {
            visit(resource, content);
        }
    }

    /// <summary>
    /// Formats the numbers in error messages culture-independently.
    /// </summary>
    private static string Invariant(long value) => value.ToString(CultureInfo.InvariantCulture);
}
