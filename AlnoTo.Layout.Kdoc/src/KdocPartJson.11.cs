/*
 * Converts the document header, its sections and fields, the text-anchored notes, comments and
 * revisions, and the style catalog between their part objects and JSON text. Each public Write
 * method hands a lambda to Write, which wraps it in one top-level object and returns the UTF-8
 * text. Each Read method fills a new part from an already checked KdocJson node. Most writers
 * leave out any value equal to the fallback its reader uses, so a default changed on one side must
 * change on the other. WriteDocument and ReadDocument also call the extension hooks and format
 * helpers at matching positions.
 */
using System.Text;
using System.Text.Json;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Layout;
using System.Globalization;

namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// Die fünf anderen Teile des <c>.kdoc</c>-Paketes in JSON — die <c>.style</c>-Datei, die
/// Anmerkungen, die Dokumentdaten, die Seite auf dem Schreibtisch und das am Text verankerte
/// Gerüst.
/// </summary>
public static partial class KdocPartJson
{
    /// <summary>Die <c>order</c>-Grenze einer Lage: <c>uint32.MaxValue</c>.</summary>
    private const double MaxStackOrder = 4_294_967_295;

    /// <summary>Die höchstzulässige Füllgröße eines Rasterbildes in Bytes.</summary>
    public const int MaxImageFillBytes = 16 * 1024 * 1024;

    /// <summary>Die höchstzulässige Punktzahl eines freien PDF-Pfades.</summary>
    public const int MaxCustomPathPoints = 100_000;

    /// <summary>So viele IDML-Sonderobjekte eines Layout hält das Paket höchstens.</summary>
    public const int MaxIdmlItems = 65_536;

    /// <summary>So viele Segmente darf ein fertig gebauter XML- oder VML-Pfad höchstens tragen.</summary>
    public const int MaxPathSegments = 100_000;
    /// <summary>So viele Schraffurwinkel hält das Paket höchstens.</summary>
    public const int MaxHatchAngles = 16;

    /// <summary>So viele Visio-Objekte eines Blattes hält das Paket höchstens.</summary>
    public const int MaxVisioItems = 4096;
    /// <summary>So viele Zellen eines Blattes hält dieses JSON höchstens.</summary>
    public const int MaxXlsxItems = 1_048_576;

    /// <summary>Schreibt die Zusatzangaben, Abschnitte und Felder des Dokuments.</summary>
    ///
    /// <param name="writer">Der laufende JSON-Schreiber; das eigene Objekt ist geöffnet.</param>
    /// <param name="part">Der Teil, aus dem die Zeilen gelesen werden.</param>

    private static void WriteDocumentSections(Utf8JsonWriter writer, KdocDocumentPart part)
    {
        // Every scalar header value here is optional. The reader turns each absent key back into
        // null.
        WriteOptionalString(writer, "category", part.Category);
        WriteOptionalString(writer, "comments", part.Comments);
        WriteOptionalString(writer, "company", part.Company);
        WriteOptionalString(writer, "contentStatus", part.ContentStatus);
        WriteOptionalString(writer, "lastModifiedBy", part.LastModifiedBy);
        // The round-trip "o" format with the invariant culture keeps the offset.
        // ReadDocumentSections parses it back with RoundtripKind.
        if (part.Created is { } createdAt)
            writer.WriteString("created", createdAt.ToString("o", CultureInfo.InvariantCulture));
        // An empty section list writes no key at all. The reader then adds nothing, so the list
        // stays empty.
        if (part.Sections.Count > 0)
        {
            writer.WriteStartArray("sections");
            foreach (var section in part.Sections)
            {
                writer.WriteStartObject();
                // An empty name is passed on as null. The reader maps both a missing and a null
                // name back to the empty string.
                WriteOptionalString(writer, "name", section.Name.Length > 0 ? section.Name : null);
                // The page count is always written. The reader clamps a negative count to 0.
                writer.WriteNumber("pageCount", section.PageCount);
                // The container count is written only when positive. This matches the reader's
                // fallback of 0 and its clamp at 0.
                if (section.ContainerCount > 0)
                    writer.WriteNumber("containerCount", section.ContainerCount);
                // Page width and height are always written after KdocStyleJson.Round. The reader's
                // fallbacks of 595.276 and 841.89 therefore only apply to hand-made files that
                // lack the keys.
                writer.WriteNumber("pageWidth", KdocStyleJson.Round(section.PageWidth));
                writer.WriteNumber("pageHeight", KdocStyleJson.Round(section.PageHeight));
                // The last argument of WriteIfNot is the value that is omitted. Each margin uses
                // 56, which is the fallback in ReadDocumentSections, so the two must stay equal.
                WriteIfNot(writer, "marginTop", section.MarginTop, 56);
                WriteIfNot(writer, "marginRight", section.MarginRight, 56);
                WriteIfNot(writer, "marginBottom", section.MarginBottom, 56);
                WriteIfNot(writer, "marginLeft", section.MarginLeft, 56);
                // Only a count other than 1 is stored. A stored 0 or negative count is read back
                // as 1, because the reader clamps with Math.Max(1, …).
                if (section.ColumnCount != 1)
                    writer.WriteNumber("columnCount", section.ColumnCount);
                // The gutter is omitted at 12, which is the reader's fallback for columnGutter.
                WriteIfNot(writer, "columnGutter", section.ColumnGutter, 12);
                // Each of the three running-text variants goes under its own key and is left out
                // when null.
                WriteRunningText(writer, "runningText", section.RunningText);
                WriteRunningText(writer, "firstPageRunningText", section.FirstPageRunningText);
                WriteRunningText(writer, "evenPageRunningText", section.EvenPageRunningText);
                WriteIfTrue(writer, "restartPageNumbering", section.RestartPageNumbering);
                // The start number is omitted at 1. The reader does not clamp it, so 0 or a
                // negative number survives a round trip.
                if (section.StartPageNumber != 1)
                    writer.WriteNumber("startPageNumber", section.StartPageNumber);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // Fields are written in list order, and the reader adds them back in that order.
        if (part.DocumentFields.Count > 0)
        {
            writer.WriteStartArray("documentFields");
            foreach (var field in part.DocumentFields)
            {
                writer.WriteStartObject();
                writer.WriteString("name", field.Name);
                // Unknown is the reader's default kind and is left out. Other kinds are stored by
                // enum member name, so the member names are part of the file format.
                if (field.Kind != DocumentFieldKind.Unknown)
                    writer.WriteString("kind", field.Kind.ToString());
                // An empty instruction is stored as absent. The reader turns it back into the
                // empty string.
                WriteOptionalString(writer, "instruction", field.Instruction.Length > 0 ? field.Instruction : null);
                // The cached value stays nullable. Unlike the instruction, the reader keeps a
                // missing value as null.
                WriteOptionalString(writer, "cachedValue", field.CachedValue);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
    }

    /// <summary>
    /// Only a non-null text opens a nested object. Inside it each of the six header and footer
    /// slots is optional, so a text with all slots null still writes an empty object.
    /// ReadRunningText reads that object back as a text, not as null.
    /// </summary>
    private static void WriteRunningText(Utf8JsonWriter writer, string name, KdocRunningText? text)
    {
        if (text == null) return;
        writer.WriteStartObject(name);
        WriteOptionalString(writer, "headerLeft", text.HeaderLeft);
        WriteOptionalString(writer, "headerCenter", text.HeaderCenter);
        WriteOptionalString(writer, "headerRight", text.HeaderRight);
        WriteOptionalString(writer, "footerLeft", text.FooterLeft);
        WriteOptionalString(writer, "footerCenter", text.FooterCenter);
        WriteOptionalString(writer, "footerRight", text.FooterRight);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Each value is looked up by key, so the order of reads here need not follow the order of
    /// writes. Section and field lists are appended to whatever the part already holds.
    /// </summary>
    private static void ReadDocumentSections(KdocJson node, KdocDocumentPart part)
    {
        part.Category = node.String("category");
        part.Comments = node.String("comments");
        part.Company = node.String("company");
        part.ContentStatus = node.String("contentStatus");
        part.LastModifiedBy = node.String("lastModifiedBy");
        // An empty date string counts as absent. An unparseable one is reported through node.Error
        // on the "created" key, and Created stays unset while reading goes on.
        var created = node.String("created");
        if (created is { Length: > 0 })
        {
            if (DateTimeOffset.TryParse(created, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var parsed))
                part.Created = parsed;
            else
                node.Error("created", "Das Erstelldatum muss nach ISO 8601 geschrieben sein "
                    + "(z. B. 2026-01-02T08:00:00+01:00).");
        }
        // Sections and document fields are read through Capped with their own key name, while the
        // other lists in this file use Items directly.
        foreach (var sectionNode in Capped(node, node.Items("sections"), "sections"))
        {
            part.Sections.Add(new KdocSection
            {
                Name = sectionNode.String("name") ?? string.Empty,
                PageCount = Math.Max(0, sectionNode.Integer("pageCount", 0)),
                ContainerCount = Math.Max(0, sectionNode.Integer("containerCount", 0)),
                PageWidth = sectionNode.Number("pageWidth", 595.276),
                PageHeight = sectionNode.Number("pageHeight", 841.89),
                MarginTop = sectionNode.Number("marginTop", 56),
                MarginRight = sectionNode.Number("marginRight", 56),
                MarginBottom = sectionNode.Number("marginBottom", 56),
                MarginLeft = sectionNode.Number("marginLeft", 56),
                ColumnCount = Math.Max(1, sectionNode.Integer("columnCount", 1)),
                ColumnGutter = sectionNode.Number("columnGutter", 12),
                RunningText = ReadRunningText(sectionNode, "runningText"),
                FirstPageRunningText = ReadRunningText(sectionNode, "firstPageRunningText"),
                EvenPageRunningText = ReadRunningText(sectionNode, "evenPageRunningText"),
                RestartPageNumbering = sectionNode.Boolean("restartPageNumbering", false),
                StartPageNumber = sectionNode.Integer("startPageNumber", 1),
            });
        }
        // Each field node is checked on its own, so one bad entry does not stop the rest.
        foreach (var fieldNode in Capped(node, node.Items("documentFields"), "documentFields"))
        {
            var name = fieldNode.String("name");
            // A field without a name is reported and skipped. The fields before and after it are
            // still added.
            if (name == null || name.Length <= 0)
            {
                fieldNode.Error("name", "Ein Feld braucht einen Namen — er ist zugleich "
                    + "sein Platzhalter im Text.");
                continue;
            }
            // A missing kind becomes Unknown, the same value the writer leaves out.
            part.DocumentFields.Add(new KdocDocumentField(
                name,
                fieldNode.Enum("kind", DocumentFieldKind.Unknown),
                fieldNode.String("instruction") ?? string.Empty,
                fieldNode.String("cachedValue")));
        }
    }

    /// <summary>
    /// Has separates a missing key, which gives null, from a present object, which always gives a
    /// text even when every slot is missing.
    /// </summary>
    private static KdocRunningText? ReadRunningText(KdocJson node, string name)
    {
        if (!node.Has(name)) return null;
        var text = node.Child(name);
        return new KdocRunningText(
            text.String("headerLeft"), text.String("headerCenter"), text.String("headerRight"),
            text.String("footerLeft"), text.String("footerCenter"), text.String("footerRight"));
    }

    /// <summary>Schreibt die am Text verankerten Anmerkungen in den UTF-8-Text.</summary>
    ///
    /// <param name="part">Die geschriebenen Anmerkungen.</param>
    public static string WriteAnnotations(KdocAnnotationsPart part) => Write(writer =>
    {
        // Notes, comments and revisions each write their array only when not empty. The reader
        // treats an absent array as no rows.
        if (part.Notes.Count > 0)
        {
            writer.WriteStartArray("notes");
            foreach (var row in part.Notes)
            {
                writer.WriteStartObject();
                // Id, anchor and text are always written. The reader still maps a missing id or
                // text to the empty string.
                writer.WriteString("id", row.Id);
                WriteFlowAnchor(writer, row.Anchor);
                writer.WriteString("text", row.Text);
                // Each value equal to the reader's default is left out: an empty marker, Footnote,
                // Continuous and number 0.
                if (row.Marker.Length > 0) writer.WriteString("marker", row.Marker);
                if (row.Kind != FlowNoteKind.Footnote) writer.WriteString("kind", row.Kind.ToString());
                if (row.Numbering != FlowNoteNumbering.Continuous) writer.WriteString("numbering", row.Numbering.ToString());
                if (row.Number != 0) writer.WriteNumber("number", row.Number);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // For comments, timestamp and replyTo are optional and read back as null. Resolved is
        // written only when true and read back with a fallback of false.
        if (part.Comments.Count > 0)
        {
            writer.WriteStartArray("comments");
            foreach (var row in part.Comments)
            {
                writer.WriteStartObject();
                writer.WriteString("id", row.Id);
                WriteFlowAnchor(writer, row.Anchor);
                writer.WriteString("author", row.Author);
                writer.WriteString("text", row.Text);
                WriteOptionalString(writer, "timestamp", row.Timestamp);
                WriteOptionalString(writer, "replyTo", row.ReplyTo);
                if (row.Resolved) writer.WriteBoolean("resolved", true);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // A revision always writes its kind by enum member name. The reader's fallback of Inserted
        // only covers rows that lack the key.
        if (part.Revisions.Count > 0)
        {
            writer.WriteStartArray("revisions");
            foreach (var row in part.Revisions)
            {
                writer.WriteStartObject();
                writer.WriteString("id", row.Id);
                WriteFlowAnchor(writer, row.Anchor);
                writer.WriteString("kind", row.Kind.ToString());
                writer.WriteString("text", row.Text);
                writer.WriteString("author", row.Author);
                WriteOptionalString(writer, "timestamp", row.Timestamp);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
    });

    /// <summary>Liest die am Text verankerten Anmerkungen aus dem geprüften JSON-Knoten.</summary>
    ///
    /// <param name="node">Der geprüfte Teil, der genau so ist, wie <see cref="WriteAnnotations"/> ihn schreibt.</param>
    public static KdocAnnotationsPart ReadAnnotations(KdocJson node)
    {
        // Missing ids, texts and authors become empty strings, and no row is ever skipped.
        // Document fields behave differently: there a missing name drops the entry.
        var part = new KdocAnnotationsPart();
        foreach (var row in node.Items("notes"))
            part.Notes.Add(new KdocFlowNote(row.String("id") ?? string.Empty,
                ReadFlowAnchor(row), row.String("text") ?? string.Empty,
                row.String("marker") ?? string.Empty,
                row.Enum("kind", FlowNoteKind.Footnote),
                row.Enum("numbering", FlowNoteNumbering.Continuous),
                row.Integer("number", 0)));
        // Comments are read in file order. A replyTo value is kept as the string found, with no
        // check that a comment with that id exists.
        foreach (var row in node.Items("comments"))
            part.Comments.Add(new KdocFlowComment(row.String("id") ?? string.Empty,
                ReadFlowAnchor(row), row.String("author") ?? string.Empty,
                row.String("text") ?? string.Empty, row.String("timestamp"),
                row.String("replyTo"), row.Boolean("resolved", false)));
        foreach (var row in node.Items("revisions"))
            part.Revisions.Add(new KdocFlowRevision(row.String("id") ?? string.Empty,
                ReadFlowAnchor(row), row.Enum("kind", FlowRevisionKind.Inserted),
                row.String("text") ?? string.Empty, row.String("author") ?? string.Empty,
                row.String("timestamp")));
        return part;
    }

    /// <summary>
    /// The anchor keys are written into the row object that is already open, not into a nested
    /// object. They share one key space with id, text, author and the other row keys. An offset or
    /// length of 0 is omitted and read back as 0.
    /// </summary>
    private static void WriteFlowAnchor(Utf8JsonWriter writer, KdocFlowAnchor anchor)
    {
        writer.WriteString("frame", anchor.FrameName);
        if (anchor.Offset != 0) writer.WriteNumber("offset", anchor.Offset);
        if (anchor.Length != 0) writer.WriteNumber("length", anchor.Length);
        WriteOptionalString(writer, "anchorText", anchor.Text);
    }

    /// <summary>
    /// Reads the anchor from the same row node that WriteFlowAnchor wrote into. A missing frame
    /// becomes the empty string, and a missing anchor text stays null.
    /// </summary>
    private static KdocFlowAnchor ReadFlowAnchor(KdocJson node) => new(
        node.String("frame") ?? string.Empty, node.Integer("offset", 0),
        node.Integer("length", 0), node.String("anchorText"));

    /// <summary>
    /// Every public writer goes through this helper. It puts one outer object around the body, so
    /// body must write keyed members only.
    /// </summary>
    private static string Write(Action<Utf8JsonWriter> body)
    {
        using var stream = new MemoryStream();
        // The inner using block disposes the writer before ToArray is called, and disposing
        // flushes any buffered bytes. Read inside the block, the array could lack the closing
        // brace.
        using (var writer = new Utf8JsonWriter(stream, WriterOptions))
        {
            writer.WriteStartObject();
            body(writer);
            writer.WriteEndObject();
        }

        // The bytes come from Utf8JsonWriter and are UTF-8, so decoding them this way returns the
        // exact JSON text.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>Schreibt die Kopfdaten des Dokuments in den UTF-8-Text.</summary>
    ///
    /// <param name="part">Der geschriebene Teil.</param>
    public static string WriteDocument(KdocDocumentPart part) => Write(writer =>
    {
        // The format version is always written. The reader falls back to 1 only when the key is
        // missing.
        writer.WriteNumber("formatVersion", part.FormatVersion);
        WriteOptionalString(writer, "title", part.Title);
        WriteOptionalString(writer, "author", part.Author);
        WriteOptionalString(writer, "subject", part.Subject);
        WriteOptionalString(writer, "creator", part.Creator);
        WriteOptionalString(writer, "keywords", part.Keywords);
        // XMP is stored only when on, and read back with a fallback of false.
        if (part.IncludeXmpMetadata) writer.WriteBoolean("xmp", true);
        // Trapped has three states. It is written only when set, and ReadDocument uses Has so that
        // an absent key stays null rather than false.
        if (part.Trapped is { } trapped) writer.WriteBoolean("trapped", trapped);

        // Each outline entry writes its own children recursively through WriteOutlineItem.
        if (part.Outline.Count > 0)
        {
            writer.WriteStartArray("outline");
            foreach (var entry in part.Outline) WriteOutlineItem(writer, entry);
            writer.WriteEndArray();
        }
        if (part.PageLabels.Count > 0)
        {
            writer.WriteStartArray("pageLabels");
            foreach (var label in part.PageLabels)
            {
                writer.WriteStartObject();
                writer.WriteNumber("page", label.Page);
                // The label style is stored by enum member name. A missing style is read back as
                // Decimal.
                writer.WriteString("style", label.Style.ToString());
                WriteOptionalString(writer, "prefix", label.Prefix);
                // Omitted at 1, which is the fallback for startNumber in ReadDocument.
                if (label.StartNumber != 1) writer.WriteNumber("startNumber", label.StartNumber);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // This extension hook runs at the Anzeigemodus position. ReadDocument calls Lies with the
        // same KdocDokumentStelle values at Anzeigemodus, Betrachter and Noten, so each hook pairs
        // with one reader call.
        KdocDokumentErweiterungen.Schreibe(writer, part, KdocDokumentStelle.Anzeigemodus);
        // The open action writes page, x and y every time. The reader uses Has to keep a missing
        // open action null.
        if (part.OpenAction is { } openAt)
        {
            writer.WriteStartObject("openAt");
            writer.WriteNumber("page", openAt.Page);
            writer.WriteNumber("x", KdocStyleJson.Round(openAt.X));
            writer.WriteNumber("y", KdocStyleJson.Round(openAt.Y));
            writer.WriteEndObject();
        }

        WriteOptionalString(writer, "taggingLanguage", part.TaggingLanguage);

        KdocDokumentErweiterungen.Schreibe(writer, part, KdocDokumentStelle.Betrachter);

        // A rotation of 0 is omitted and read back with a fallback of 0.
        if (part.DefaultPageRotation != 0)
            writer.WriteNumber("defaultPageRotation", part.DefaultPageRotation);

        // Bleed and pasteboard share the WriteBleed helper. ReadDocument hands each key's child
        // node to ReadBleed.
        WriteBleed(writer, "defaultBleed", part.DefaultBleed);
        // Die Desktopfläche des Dokuments — sie steht, anders als die Beschnittzugabe, nicht innerhalb der Seite.
        WriteBleed(writer, "defaultPasteboard", part.DefaultPasteboard);

        // An empty hyphenation language is treated like a missing one.
        var language = part.HyphenationLanguage;
        if (language is { Length: > 0 }) writer.WriteString("hyphenationLanguage", language);
        // Hyphenation has three states like Trapped: it is written only when set, and read back
        // through Has so that null survives.
        if (part.HyphenationEnabled is { } hyphenate) writer.WriteBoolean("hyphenate", hyphenate);
        // Nur ein Rand, der wirklich gilt — sonst bliebe er als tote Maßangabe in der Datei zurück.
        if (part.EditorPasteboardMargin > 0) writer.WriteNumber("editorPasteboardMargin", part.EditorPasteboardMargin);
        WriteOptionalString(writer, "defaultMasterPage", part.DefaultMasterPage);

        WriteOptionalString(writer, "outputIntent", part.OutputIntentCondition);

        // The keys are sorted ordinally, so the output does not depend on dictionary order. For
        // example, the keys "b", "A" and "a" are written as "A", "a", "b", because uppercase
        // letters come first in ordinal order.
        if (part.MasterData.Count > 0)
        {
            writer.WriteStartArray("masterData");
            foreach (var (key, value) in part.MasterData.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                writer.WriteStartObject();
                writer.WriteString("key", key);
                writer.WriteString("value", value);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // All five watermark values are always written. The reader's fallbacks of 48, 0.3, 45 and
        // 0.5 only fill keys that are missing.
        if (part.Watermark is { } watermark)
        {
            writer.WriteStartObject("watermark");
            writer.WriteString("text", watermark.Text);
            writer.WriteNumber("fontSize", watermark.FontSize);
            writer.WriteNumber("opacity", watermark.Opacity);
            writer.WriteNumber("rotation", watermark.RotationDegrees);
            writer.WriteNumber("gray", watermark.Gray);
            writer.WriteEndObject();
        }
        // All four print-mark flags are always written, so the reader's false fallbacks never hide
        // a stored true.
        if (part.PrintMarks is { } printMarks)
        {
            writer.WriteStartObject("printMarks");
            writer.WriteBoolean("cropMarks", printMarks.CropMarks);
            writer.WriteBoolean("registrationMarks", printMarks.RegistrationMarks);
            writer.WriteBoolean("colorBar", printMarks.ColorBar);
            writer.WriteBoolean("pageInformation", printMarks.PageInformation);
            writer.WriteEndObject();
        }
        WriteOptionalString(writer, "embeddedFormFieldFont", part.EmbeddedFormFieldFont);
        // The standard font is stored by enum member name. ReadDocument reads it only when the key
        // exists, so a null font stays null.
        if (part.FormFieldFont is { } formFont) writer.WriteString("formFieldFont", formFont.ToString());

        // Each embedded font writes its name and source. The reader drops any entry in which
        // either value is missing or empty.
        if (part.EmbeddedFonts.Count > 0)
        {
            writer.WriteStartArray("embeddedFonts");
            foreach (var font in part.EmbeddedFonts)
            {
                writer.WriteStartObject();
                writer.WriteString("name", font.Name);
                writer.WriteString("source", font.Source);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // The parts format is written only together with a non-empty parts list. A format set on a
        // part with no original parts is therefore not stored.
        if (part.OriginalParts.Count > 0)
        {
            writer.WriteString("originalPartsFormat", part.OriginalPartsFormat);
            writer.WriteStartArray("originalParts");
            foreach (var target in part.OriginalParts) writer.WriteStringValue(target);
            writer.WriteEndArray();
        }
        // The PPTX, XLSX and IDML helpers each have a reader counterpart, which ReadDocument calls
        // in the same order.
        WritePptxDocument(writer, part);
        WriteXlsxDocument(writer, part);
        WriteIdmlDocument(writer, part);

        KdocDokumentErweiterungen.Schreibe(writer, part, KdocDokumentStelle.Noten);
        // Visible is always written. Printable is written only when false and locked only when
        // true, which matches the reader's fallbacks of true, true and false.
        if (part.Layers.Count > 0)
        {
            writer.WriteStartArray("layers");
            foreach (var layer in part.Layers)
            {
                writer.WriteStartObject();
                writer.WriteString("name", layer.Name);
                writer.WriteBoolean("visible", layer.Visible);
                if (!layer.Printable) writer.WriteBoolean("printable", false);
                if (layer.Locked) writer.WriteBoolean("locked", true);
                WriteOptionalString(writer, "parent", layer.ParentName);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // Each flow region writes its page size, box, options and objects as one object.
        if (part.FlowRegions.Count > 0)
        {
            writer.WriteStartArray("flowRegions");
            foreach (var region in part.FlowRegions)
            {
                writer.WriteStartObject();
                WriteSize(writer, "size", region.PageSize);
                writer.WriteNumber("x", KdocStyleJson.Round(region.X));
                writer.WriteNumber("y", KdocStyleJson.Round(region.Y));
                writer.WriteNumber("width", KdocStyleJson.Round(region.Width));
                writer.WriteNumber("height", KdocStyleJson.Round(region.Height));
                if (region.Spacing != 0) writer.WriteNumber("spacing", KdocStyleJson.Round(region.Spacing));
                if (region.MirrorOnEvenPages) writer.WriteBoolean("mirrorOnEvenPages", true);
                // The page before which the region is inserted is nullable. The reader checks Has
                // so that a missing key stays null rather than 0.
                if (region.InsertBeforePage is { } insertBefore) writer.WriteNumber("insertBeforePage", insertBefore);
                if (region.PageFootnotes) writer.WriteBoolean("pageFootnotes", true);
                // Gutter and column fill are written only with more than one column. Otherwise
                // they are left out and read back as 12 and Balance.
                if (region.ColumnCount > 1)
                {
                    writer.WriteNumber("columns", region.ColumnCount);
                    writer.WriteNumber("gutter", KdocStyleJson.Round(region.Gutter));
                    writer.WriteString("columnFill", region.Fill.ToString());
                }
                // The objects array is written even when empty. Each object's members go into its
                // own object through WriteObjectBody, and the reader reads them back with
                // ReadObject.
                writer.WriteStartArray("objects");
                foreach (var obj in region.Objects)
                {
                    writer.WriteStartObject();
                    WriteObjectBody(writer, obj);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // The extras and the sections go into the same top-level object as all other header keys.
        WriteDocumentExtras(writer, part);
        WriteDocumentSections(writer, part);
        // The pages array is always written, even when empty, with one string value for each page.
        writer.WriteStartArray("pages");
        foreach (var page in part.Pages) writer.WriteStringValue(page);
        writer.WriteEndArray();
    });

    /// <summary>Liest die Kopfdaten eines Dokuments aus dem geprüften JSON-Knoten.</summary>
    ///
    /// <param name="node">Der geprüfte Teil.</param>

    public static KdocDocumentPart ReadDocument(KdocJson node)
    {
        // The scalar header values are set first. Lists and nested parts are then appended to the
        // new part's collections.
        var part = new KdocDocumentPart
        {
            FormatVersion = node.Integer("formatVersion", 1),
            Title = node.String("title"),
            Author = node.String("author"),
            Subject = node.String("subject"),
            Creator = node.String("creator"),
            Keywords = node.String("keywords"),
            IncludeXmpMetadata = node.Boolean("xmp", fallback: false),
            Trapped = node.Has("trapped") ? node.Boolean("trapped", fallback: false) : null,
        };
        // The three Lies calls use the same positions as the Schreibe calls in WriteDocument.
        KdocDokumentErweiterungen.Lies(node, part, KdocDokumentStelle.Anzeigemodus);
        part.TaggingLanguage = node.String("taggingLanguage");
        part.DefaultPageRotation = node.Integer("defaultPageRotation", 0);
        part.DefaultBleed = ReadBleed(node.Child("defaultBleed"));
        part.DefaultPasteboard = ReadBleed(node.Child("defaultPasteboard"));
        // A missing margin is read as 0, and WriteDocument never writes a margin that is 0 or
        // less.
        part.EditorPasteboardMargin = node.Number("editorPasteboardMargin", 0d);
        part.HyphenationLanguage = node.String("hyphenationLanguage");
        part.HyphenationEnabled = node.Has("hyphenate") ? node.Boolean("hyphenate", fallback: false) : null;
        part.DefaultMasterPage = node.String("defaultMasterPage");
        part.OutputIntentCondition = node.String("outputIntent");
        part.EmbeddedFormFieldFont = node.String("embeddedFormFieldFont");
        // The fallback 0 is used only when the key is present but has no usable value, since Has
        // guards the call.
        part.FormFieldFont = node.Has("formFieldFont") ? node.Enum<StandardFont>("formFieldFont", 0) : null;
        // Pages keep their file order. A value that ReadStringValue cannot read becomes an empty
        // page string instead of being dropped.
        foreach (var line in node.Items("pages"))
            part.Pages.Add(ReadStringValue(line) ?? string.Empty);
        // An entry with a missing or empty key is skipped. Because the dictionary indexer is used,
        // a key that appears twice keeps its last value.
        foreach (var record in node.Items("masterData"))
        {
            var key = record.String("key");
            if (!string.IsNullOrEmpty(key))
                part.MasterData[key] = record.String("value") ?? string.Empty;
        }
        if (node.Has("watermark"))
        {
            var wm = node.Child("watermark");
            var wmText = wm.String("text");
            // A watermark with missing or empty text is dropped, even if its other values are
            // present.
            if (!string.IsNullOrEmpty(wmText))
                part.Watermark = new KdocWatermark(
                    wmText,
                    wm.Number("fontSize", 48),
                    wm.Number("opacity", 0.3),
                    wm.Number("rotation", 45),
                    wm.Number("gray", 0.5));
        }
        if (node.Has("printMarks"))
        {
            var pm = node.Child("printMarks");
            part.PrintMarks = new KdocPrintMarks(
                pm.Boolean("cropMarks", fallback: false),
                pm.Boolean("registrationMarks", fallback: false),
                pm.Boolean("colorBar", fallback: false),
                pm.Boolean("pageInformation", fallback: false));
        }
        // Outline entries are read recursively, children included, by ReadOutlineItem.
        foreach (var item in node.Items("outline"))
            part.Outline.Add(ReadOutlineItem(item));
        // A missing page is read as 0, and a missing start number as 1.
        foreach (var label in node.Items("pageLabels"))
            part.PageLabels.Add(new KdocPageLabel(
                label.Integer("page", 0),
                label.Enum("style", PageLabelStyle.Decimal),
                label.String("prefix"),
                label.Integer("startNumber", 1)));
        if (node.Has("openAt"))
        {
            var openAt = node.Child("openAt");
            part.OpenAction = new KdocOpenAction(
                openAt.Integer("page", 0), openAt.Number("x", 0), openAt.Number("y", 0));
        }
        KdocDokumentErweiterungen.Lies(node, part, KdocDokumentStelle.Betrachter);
        // Both name and source must be non-empty, so the null-forgiving operators below never see
        // null.
        foreach (var embedded in node.Items("embeddedFonts"))
        {
            var fontName = embedded.String("name");
            var source = embedded.String("source");
            if (!string.IsNullOrEmpty(fontName) && !string.IsNullOrEmpty(source))
                part.EmbeddedFonts.Add(new KdocEmbeddedFont(fontName!, source!));
        }
        part.OriginalPartsFormat = node.String("originalPartsFormat");
        // The names are appended to the existing list. Strings returns the string items of the
        // "originalParts" array.
        part.OriginalParts.AddRange(node.Strings("originalParts"));
        ReadPptxDocument(node, part);
        ReadXlsxDocument(node, part);
        ReadIdmlDocument(node, part);

        KdocDokumentErweiterungen.Lies(node, part, KdocDokumentStelle.Noten);
        // A layer with a missing or empty name is skipped. Parent names are kept as written, with
        // no check that such a layer exists.
        foreach (var layer in node.Items("layers"))
        {
            var name = layer.String("name");
            if (!string.IsNullOrEmpty(name))
                part.Layers.Add(new KdocLayer(
                    name, layer.Boolean("visible", true), layer.Boolean("printable", true),
                    layer.Boolean("locked", false), layer.String("parent")));
        }

        // Extras come before sections, and sections come before flow regions. Each of them reads
        // its own keys.
        ReadDocumentExtras(node, part);
        ReadDocumentSections(node, part);
        // A missing columns key is read as 1, with no clamp. This is unlike the section column
        // count, which is clamped to at least 1.
        foreach (var regionNode in node.Items("flowRegions"))
        {
            var region = new KdocFlowRegion
            {
                PageSize = ReadSize(regionNode.Child("size")),
                X = regionNode.Number("x", 0),
                Y = regionNode.Number("y", 0),
                Width = regionNode.Number("width", 0),
                Height = regionNode.Number("height", 0),
                Spacing = regionNode.Number("spacing", 0),
                MirrorOnEvenPages = regionNode.Boolean("mirrorOnEvenPages", false),
                InsertBeforePage = regionNode.Has("insertBeforePage") ? regionNode.Integer("insertBeforePage", 0) : null,
                PageFootnotes = regionNode.Boolean("pageFootnotes", false),
                ColumnCount = regionNode.Integer("columns", 1),
                Gutter = regionNode.Number("gutter", 12),
                Fill = regionNode.Enum("columnFill", ColumnFill.Balance),
            };
            // Objects are added in file order through ReadObject.
            foreach (var objectNode in regionNode.Items("objects"))
                region.Objects.Add(ReadObject(objectNode));
            part.FlowRegions.Add(region);
        }

        return part;
    }

    /// <summary>Schreibt einen Lesezeichen-Eintrag als JSON-Objekt.</summary>
    ///
    /// <param name="writer">Der laufende JSON-Schreiber; das umgebende Objekt ist geöffnet.</param>
    /// <param name="item">Der Eintrag.</param>

    private static void WriteOutlineItem(Utf8JsonWriter writer, KdocOutlineItem item)
    {
        // Calls itself for every child, so the JSON nests as deep as the outline does.
        writer.WriteStartObject();
        writer.WriteString("title", item.Title);
        writer.WriteNumber("page", item.Page);
        writer.WriteNumber("x", KdocStyleJson.Round(item.X));
        writer.WriteNumber("y", KdocStyleJson.Round(item.Y));
        // Only a closed entry stores "open". The reader falls back to true.
        if (!item.Open) writer.WriteBoolean("open", false);
        if (item.Children.Count > 0)
        {
            writer.WriteStartArray("children");
            foreach (var child in item.Children) WriteOutlineItem(writer, child);
            writer.WriteEndArray();
        }
        writer.WriteEndObject();
    }

    /// <summary>Liest einen Lesezeichen-Eintrag aus dem geprüften JSON-Knoten.</summary>
    ///
    /// <param name="node">Der geprüfte Teil.</param>

    private static KdocOutlineItem ReadOutlineItem(KdocJson node) => new(
        node.String("title") ?? string.Empty,
        node.Integer("page", 0),
        node.Number("x", 0),
        node.Number("y", 0),
        node.Boolean("open", fallback: true),
        node.Items("children").Select(ReadOutlineItem).ToList());

    /// <summary>Schreibt den Stilkatalog (Absatz-, Zeichenstile) in den UTF-8-Text.</summary>
    ///
    /// <param name="part">Der geschriebene Teil.</param>

    public static string WriteStyles(KdocStylesPart part) => Write(writer =>
    {
        // The base style comes first. Both style arrays are always written, even when they are
        // empty.
        KdocStyleJson.WriteTextStyle(writer, "baseStyle", part.BaseStyle);
        writer.WriteStartArray("paragraphStyles");
        foreach (var named in part.ParagraphStyles)
        {
            writer.WriteStartObject();
            writer.WriteString("name", named.Name);
            // BasedOn and NextStyle are stored only when set. These references are written as they
            // stand, with no check that the named styles exist.
            if (named.Style.BasedOn is { } basedOn) writer.WriteString("basedOn", basedOn);
            if (named.Style.NextStyle is { } next) writer.WriteString("nextStyle", next);
            KdocStyleJson.WriteParagraphProperties(writer, named.Style);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteStartArray("characterStyles");
        foreach (var named in part.CharacterStyles)
        {
            writer.WriteStartObject();
            writer.WriteString("name", named.Name);
            if (named.Style.BasedOn is { } basedOn) writer.WriteString("basedOn", basedOn);
            KdocStyleJson.WriteCharacterProperties(writer, named.Style);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        // The catalog extras are written after the two style arrays, into the same object.
        WriteStyleCatalogExtras(writer, part);
    });

    /// <summary>Liest den Stilkatalog aus dem geprüften JSON-Knoten.</summary>
    ///
    /// <param name="node">Der geprüfte Teil.</param>

    public static KdocStylesPart ReadStyles(KdocJson node)
    {
        // The base style is read from the "baseStyle" child that WriteStyles always writes.
        var part = new KdocStylesPart { BaseStyle = KdocStyleJson.ReadTextStyle(node.Child("baseStyle")) };
        // A missing style name becomes the empty string. Entries are neither skipped nor checked
        // for duplicate names, and they keep their file order.
        foreach (var item in node.Items("paragraphStyles"))
            part.ParagraphStyles.Add(new KdocNamedParagraphStyle(
                item.String("name") ?? string.Empty, KdocStyleJson.ReadParagraphStyle(item)));
        foreach (var item in node.Items("characterStyles"))
            part.CharacterStyles.Add(new KdocNamedCharacterStyle(
                item.String("name") ?? string.Empty, KdocStyleJson.ReadCharacterStyle(item)));
        ReadStyleCatalogExtras(node, part);

        return part;
    }
}
