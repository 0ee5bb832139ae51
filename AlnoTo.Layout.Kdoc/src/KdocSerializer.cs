/*
 * Converts between an in-memory KdocDocument and KdocParts, which are named JSON text parts plus
 * named binary resources, and checks both directions against a shared validation report. Writing
 * converts the layout, styles, masters and pages into part models, registers every referenced
 * binary under a unique name, validates, and then serializes each model into a text part. Reading
 * first applies format migration to the raw texts, then parses each part, validates the parts
 * together, and converts them back into layout and style catalogs. The report gathers errors and
 * warnings across all steps and is only thrown at fixed checkpoints, so a single call can report
 * many problems.
 */
using System.Buffers;
using System.Collections;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace AlnoTo.Layout.Kdoc;

public static class KdocSerializer
{
    /// <summary>
    /// Deepest JSON nesting accepted by every parse in this class; deeper input fails with a
    /// JsonException.
    /// </summary>
    public const int MaxJsonDepth = 64;

    /// <summary>
    /// Shared by Part and PeekVersion: comments are skipped, trailing commas are rejected, and
    /// nesting is limited to MaxJsonDepth.
    /// </summary>
    private static readonly JsonDocumentOptions JsonOptions = new()
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Skip,
        MaxDepth = MaxJsonDepth
    };

    /// <summary>
    /// Runs the full write path but returns the report instead of throwing, so callers can list
    /// every problem; the produced parts are discarded.
    /// </summary>
    public static KdocValidationReport Validate(KdocDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        KdocValidationReport report = new();
        Write(document, report);
        return report;
    }

    /// <summary>
    /// Same write path as Validate, but throws through ThrowIfInvalid when any error was recorded,
    /// so parts are only returned from a valid document.
    /// </summary>
    public static KdocParts Write(KdocDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        KdocValidationReport report = new();
        KdocParts parts = Write(document, report);
        report.ThrowIfInvalid();
        return parts;
    }

    /// <summary>
    /// Only the document part is mandatory; a missing styles or masters part falls back to an empty
    /// model. If the version cannot be read, migration starts from 1.
    /// </summary>
    public static KdocDocument Read(KdocParts parts)
    {
        ArgumentNullException.ThrowIfNull(parts);
        if (!parts.Texts.ContainsKey(KdocFormat.DocumentPartName))
            throw new KdocException("Das KDOC enthält keinen Dokumentteil.");

        // Migration receives the texts dictionary itself before any part is parsed, so every Part
        // call below reads whatever text migration leaves there.
        KdocMigration.Apply(
            PeekVersion(parts) ?? 1,
            parts.Texts);
        KdocValidationReport report = new();
        KdocDocumentPart documentPart = Part(
            parts, KdocFormat.DocumentPartName, report,
            KdocPartJson.ReadDocument) ?? new();
        KdocStylesPart stylesPart = Part(
            parts, KdocFormat.StylesPartName, report,
            KdocPartJson.ReadStyles) ?? new();
        KdocMastersPart mastersPart = Part(
            parts, KdocFormat.MastersPartName, report,
            KdocPartJson.ReadMasters) ?? new();
        // The in-memory document part is stamped as version 1 once migration has run, whatever the
        // part text declared.
        documentPart.FormatVersion = 1;

        List<KdocPage> pages = [];
        List<string> pageNames = [];
        // Order of the document's page list decides page order, so pages and pageNames stay
        // index-aligned for the validator.
        foreach (string pageName in documentPart.Pages)
        {
            pageNames.Add(pageName);
            if (!parts.Texts.ContainsKey(pageName))
            {
                report.Error(KdocFormat.DocumentPartName, string.Empty,
                    "Die Seite '" + pageName + "' existiert nicht.");
                // A missing page still gets an empty placeholder so that later page indices keep
                // matching their names.
                pages.Add(new());
                continue;
            }
            pages.Add(Part(parts, pageName, report,
                KdocPartJson.ReadPage) ?? new());
        }

        // Ordinal ordering makes the warnings for orphaned page parts come out in the same order
        // on every run.
        foreach (string pageName in parts.Texts.Keys.Order(
            StringComparer.Ordinal))
        {
            if (pageName.StartsWith(KdocFormat.PagePartPrefix,
                StringComparison.Ordinal) &&
                !pageNames.Contains(pageName))
            {
                report.Warning(pageName, string.Empty,
                    "Seitenteil wird von der Dokumentliste nicht referenziert.");
            }
        }

        KdocValidator.Validate(documentPart, stylesPart, mastersPart,
            pages, pageNames,
            parts.Resources.Keys.ToHashSet(StringComparer.Ordinal), report);
        // First checkpoint: conversion only runs on parts that passed structural validation.
        report.ThrowIfInvalid();

        StyleCatalog catalog = KdocConverter.ToCatalog(stylesPart);
        ObjectStyleCatalog objectStyles =
            KdocConverter.ToObjectStyleCatalog(stylesPart);
        TableStyleCatalog tableStyles =
            KdocConverter.ToTableStyleCatalog(stylesPart);
        // Resources are looked up by name on demand; an unknown name yields null and is left for
        // the converter to report.
        LayoutDocument layout = KdocConverter.ToLayoutDocument(
            documentPart, mastersPart, pages,
            name => parts.Resources.TryGetValue(name, out ReadOnlyMemory<byte> data)
                ? data : null, report);
        // Second checkpoint for errors the converter itself added to the report.
        report.ThrowIfInvalid();

        // Annotations are optional and applied after the layout exists, because they are attached
        // to layout.TextAnnotations.
        KdocAnnotationsPart? annotationsPart = Part(
            parts, KdocFormat.AnnotationsPartName, report,
            KdocPartJson.ReadAnnotations);
        if (annotationsPart is not null)
            KdocAnmerkungenConverter.Apply(annotationsPart,
                layout.TextAnnotations);

        // The report is kept on the result so that warnings from a successful load stay available.
        return new KdocDocument(layout, catalog, objectStyles, tableStyles)
        {
            LoadReport = report
        };
    }

    /// <summary>
    /// Returns null when there is no document part, the JSON is malformed, or formatVersion is
    /// absent, not a number or out of Int32 range.
    /// </summary>
    public static int? PeekVersion(KdocParts parts)
    {
        ArgumentNullException.ThrowIfNull(parts);
        if (!parts.Texts.TryGetValue(KdocFormat.DocumentPartName,
            out string? text))
            return null;
        // TryReadVersion is tried first on the UTF-8 bytes; a full parse only happens when it
        // fails.
        if (KdocFormat.TryReadVersion(Encoding.UTF8.GetBytes(text),
            out int version))
            return version;
        try
        {
            using JsonDocument document = JsonDocument.Parse(text, JsonOptions);
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("formatVersion", out JsonElement versionElement) &&
                versionElement.ValueKind == JsonValueKind.Number &&
                versionElement.TryGetInt32(out int parsedVersion))
                return parsedVersion;
        }
        catch (JsonException)
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// Returns null only when the part is absent; malformed JSON or a non-object root throws
    /// instead of being reported, since nothing further can be read from such a part.
    /// </summary>
    private static T? Part<T>(KdocParts parts, string name,
        KdocValidationReport report, Func<KdocJson, T> read) where T : class
    {
        if (!parts.Texts.TryGetValue(name, out string? text))
            return null;
        JsonDocument document;
        try
        {
            // Parse errors are rethrown with the part name and 1-based positions: a JsonException
            // at LineNumber 0, BytePositionInLine 4 becomes "Zeile 1, Position 5".
            document = JsonDocument.Parse(text, JsonOptions);
        }
        catch (JsonException exception)
        {
            throw new KdocException("Der Teil '" + name + "' " +
                "enthält kein gültiges JSON (Zeile " +
                Num((exception.LineNumber ?? 0) + 1) + ", Position " +
                Num((exception.BytePositionInLine ?? 0) + 1) + "): " +
                exception.Message, exception);
        }

        // The JsonDocument is disposed once read returns, so the reader must copy everything it
        // needs out of the JsonElement rather than keep the element.
        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw new KdocException("Der Teil '" + name + "' " +
                    "muss ein JSON-Objekt enthalten.");
            return read(new KdocJson(document.RootElement, report, name,
                string.Empty));
        }
    }

    /// <summary>
    /// Shared by Validate and Write; it records problems in the report and never throws for invalid
    /// content itself.
    /// </summary>
    private static KdocParts Write(KdocDocument document,
        KdocValidationReport report)
    {
        KdocParts parts = new();
        // Order matters: the converters fill report.CollectedFonts while the pages are converted,
        // and the font loop below depends on that.
        KdocDocumentPart documentPart = KdocConverter.ToDocumentPart(
            document.Layout, report);
        KdocStylesPart stylesPart = KdocConverter.ToStylesPart(
            document.Styles, document.ObjectStyles, document.TableStyles);
        KdocMastersPart mastersPart = KdocConverter.ToMastersPart(
            document.Layout, report);
        List<KdocPage> pages = [];
        for (int index = 0; index < document.Layout.Pages.Count; index++)
            pages.Add(KdocConverter.ToPage(document.Layout.Pages[index],
                report, KdocFormat.PagePartName(index)));

        // Every collected font gets an embedded-font entry unless one with the same name (ordinal
        // comparison) already exists; ordinal ordering keeps the added entries stable across runs.
        foreach (string fontName in report.CollectedFonts.Keys
            .Order(StringComparer.Ordinal))
        {
            if (!documentPart.EmbeddedFonts.Exists(font =>
                string.Equals(font.Name, fontName, StringComparison.Ordinal)))
                documentPart.EmbeddedFonts.Add(new KdocEmbeddedFont(fontName,
                    KdocFormat.FontResourceName(fontName)));
        }

        AddResources(document.Layout, parts, report,
            report.CollectedFonts);
        // Validation runs before any text is serialized and checks resource references against the
        // names registered by AddResources.
        KdocValidator.Validate(documentPart, stylesPart, mastersPart,
            pages, documentPart.Pages,
            parts.Resources.Keys.ToHashSet(StringComparer.Ordinal), report);
        parts.Texts[KdocFormat.DocumentPartName] =
            KdocPartJson.WriteDocument(documentPart);
        parts.Texts[KdocFormat.StylesPartName] =
            KdocPartJson.WriteStyles(stylesPart);
        parts.Texts[KdocFormat.MastersPartName] =
            KdocPartJson.WriteMasters(mastersPart);
        for (int index = 0; index < pages.Count; index++)
            parts.Texts[KdocFormat.PagePartName(index)] =
                KdocPartJson.WritePage(pages[index]);
        KdocAnnotationsPart annotations = KdocAnmerkungenConverter.ToPart(
            document.Layout.TextAnnotations);
        // An empty annotations part is not written at all; Read treats its absence as no
        // annotations.
        if (!annotations.IsEmpty)
            parts.Texts[KdocFormat.AnnotationsPartName] =
                KdocPartJson.WriteAnnotations(annotations);

        return parts;
    }

    /// <summary>
    /// Walks every place a layout can hold binary data and registers it under parts.Resources; the
    /// part name passed along is only used to locate errors in the report.
    /// </summary>
    private static void AddResources(LayoutDocument layout, KdocParts parts,
        KdocValidationReport report,
        IReadOnlyDictionary<string, ReadOnlyMemory<byte>> embedded)
    {
        KdocSerializerResource resource = new()
        {
            Report = report,
            Parts = parts
        };

        foreach (MasterPage master in layout.MasterPages)
            foreach (MasterPageItem item in master.Items)
                AddResource(item.Object, KdocFormat.MastersPartName,
                    ref resource);
        for (int index = 0; index < layout.Pages.Count; index++)
        {
            string partName = KdocFormat.PagePartName(index);
            foreach (LayoutObject item in layout.Pages[index].Objects)
                AddResource(item, partName, ref resource);
            foreach (LayoutObject item in layout.Pages[index]
                .MasterItemOverrides.Values)
                AddResource(item, partName, ref resource);
        }
        foreach (FlowRegion flow in layout.FlowRegions)
            foreach (LayoutObject item in flow.Objects)
                AddResource(item, KdocFormat.DocumentPartName, ref resource);
        // Attachments of the layout itself are registered by name without any object walk.
        foreach (var attachment in layout.Ressourcen())
            AddResource(attachment.Name, attachment.Data,
                KdocFormat.DocumentPartName, ref resource);

        // Workbook images are only stored when they have both a source path and bytes.
        foreach (XlsxSheetInfo sheet in layout.XlsxWorkbook?.Sheets
            ?? [])
            foreach (XlsxImageInfo image in sheet.Images)
                if (!string.IsNullOrEmpty(image.SourcePath) &&
                    !image.Bytes.IsEmpty)
                    AddResource(image.SourcePath, image.Bytes,
                        KdocFormat.DocumentPartName, ref resource);
        // Fonts embedded in the layout are added before collected fonts, and a collected font with
        // the same key is skipped, so the layout's bytes win and no content conflict is reported
        // for that key.
        foreach (KeyValuePair<string, ReadOnlyMemory<byte>> font in
            layout.EmbeddedFonts)
            AddResource(KdocFormat.FontResourceName(font.Key),
                font.Value, KdocFormat.DocumentPartName, ref resource);
        foreach (var font in embedded)
            if (!layout.EmbeddedFonts.ContainsKey(font.Key))
                AddResource(KdocFormat.FontResourceName(font.Key),
                    font.Value, KdocFormat.DocumentPartName, ref resource);
        // Original parts are only kept when a format name is set, because that name is part of
        // each resource name.
        if (!string.IsNullOrEmpty(layout.OriginalPartsFormat))
            foreach (var original in layout.OriginalParts)
                AddResource(
                    KdocFormat.OriginalPartResourceName(
                        layout.OriginalPartsFormat,
                        original.Key),
                    original.Value,
                    KdocFormat.DocumentPartName,
                    ref resource);
    }

    /// <summary>
    /// An image frame without a source path gets a name derived from its bytes; if no name can be
    /// derived, no resource is registered.
    /// </summary>
    private static (string Name, ReadOnlyMemory<byte> Data)?
        ImplicitImage(LayoutObject item)
    {
        if (item is ImageFrame image)
        {
            string? name = !string.IsNullOrEmpty(image.SourcePath)
                ? image.SourcePath
                : KdocFormat.ImplicitImageName(image.ImageBytes.Span);
            return name == null ? null : (name, image.ImageBytes);
        }

        return null;
    }

    /// <summary>
    /// Yields the direct children of each container kind; a table yields the objects of every cell
    /// over RowCount times ColumnWidths.Count, and a text frame yields only objects anchored inline
    /// in its runs.
    /// </summary>
    private static IEnumerable<LayoutObject> Children(LayoutObject item)
    {
        switch (item)
        {
            case TableFrame table:
                for (int row = 0; row < table.RowCount; row++)
                    for (int column = 0; column < table.ColumnWidths.Count; column++)
                    {
                        TableCell cell = table.Cell(row, column);
                        foreach (LayoutObject content in cell.Objects)
                            yield return content;
                    }
                break;
            case ObjectGroup group:
                foreach (LayoutObject child in group.Items) yield return child;
                break;
            case BoxFrame box:
                foreach (LayoutObject child in box.Items) yield return child;
                break;
            case FlexFrame flex:
                foreach (LayoutObject child in flex.Items) yield return child;
                break;
            case GridFrame grid:
                foreach (LayoutObject child in grid.Items) yield return child;
                break;
            case ColumnsFrame columns:
                foreach (LayoutObject child in columns.Children) yield return child;
                break;
            case ConditionalFrame conditional:
                yield return conditional.Content;
                break;
            case TextFrame text:
                foreach (StyledRun run in text.Runs)
                    if (run.Inline is AnchoredObject anchored)
                        yield return anchored.Inner;
                break;
        }
    }

    private static void AddResource(LayoutObject item, string partName,
        ref KdocSerializerResource resource)
    {
        AddResource(item, partName, 1, ref resource);
    }

    /// <summary>
    /// Children are visited before the item's own resources. Recursion stops after depth 12, so
    /// objects at depth 13 are still registered but their children are not.
    /// </summary>
    private static void AddResource(LayoutObject item, string partName, int depth,
        ref KdocSerializerResource resource)
    {
        if (depth <= 12)
            foreach (LayoutObject child in Children(item))
                AddResource(child, partName, depth + 1, ref resource);

        if (item is TableFrame tableFrame)
            for (int row = 0; row < tableFrame.RowCount; row++)
                for (int column = 0;
                     column < tableFrame.ColumnWidths.Count;
                     column++)
                {
                    TableCell cell = tableFrame.Cell(row, column);
                    // A cell background needs both non-empty bytes and a source name to be stored.
                    if (cell.BackgroundImage is { IsEmpty: false } background &&
                        !string.IsNullOrEmpty(cell.BackgroundImageSource))
                        AddResource(cell.BackgroundImageSource, background,
                            partName, ref resource);
                }

        // The fill resource name is built from the fill name, the image kind and the bytes
        // themselves, so identical fill images share one entry.
        if (item is ShapeFrame shape && shape.FillImage is { } cover)
            AddResource(KdocFormat.ContentResourceName(
                KdocFormat.FillName, KdocFormat.Image, cover.ImageBytes),
                cover.ImageBytes, partName, ref resource);
        // Object kinds known to KdocObjektarten can contribute further attachments of their own.
        var kind = KdocObjektarten.ZuLayout(item);
        if (kind != null)
            foreach (var attachment in kind.Ressourcen(item))
                AddResource(attachment.Name, attachment.Data, partName,
                    ref resource);

        var image = ImplicitImage(item);
        if (image is not null)
            AddResource(image.Value.Name, image.Value.Data, partName,
                ref resource);
    }

    /// <summary>
    /// Rejects unsafe entry names with an error. A name already present is deduplicated when the
    /// bytes match byte for byte; different bytes are an error, and the first registration is kept.
    /// </summary>
    private static void AddResource(string name, ReadOnlyMemory<byte> data,
        string partName, ref KdocSerializerResource resource)
    {
        if (!KdocValidator.IsSafeEntryName(name))
        {
            resource.Report.Error(partName,
                KdocFormat.MemberProperty, "Ungültiger Ressourcenname '" +
                name + "'.");
            return;
        }

        if (resource.Parts.Resources.TryGetValue(name,
            out ReadOnlyMemory<byte> existing))
        {
            if (!existing.Span.SequenceEqual(data.Span))
                resource.Report.Error(partName,
                    KdocFormat.MemberProperty, "Ressource '" + name +
                    "' wird mit unterschiedlichem Inhalt verwendet.");
            return;
        }
        resource.Parts.Resources[name] = data;
    }

    /// <summary>
    /// Invariant culture keeps the digits in error messages independent of the current culture.
    /// </summary>
    private static string Num(long value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Carries the report and target parts together through the recursive AddResource calls; it is
    /// passed by ref throughout.
    /// </summary>
    private struct KdocSerializerResource
    {
        public KdocValidationReport Report;
        public KdocParts Parts;
    }
}
