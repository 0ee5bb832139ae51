/*
 * Converts the KDOC parts (document properties, notes/comments/revisions, style catalog, master
 * pages and single pages) between their in-memory objects and JSON text. Each public Write method
 * passes a callback to Payload, which wraps it in one top-level object and returns the UTF-8 text.
 * Each Read method takes a KdocJson node and fills a new part from it, using the same KdocWords
 * keys. Most writers leave out values that equal a fixed default, and the matching reader falls
 * back to that same default, so a left-out key reads back as the value that was written. Readers
 * report malformed entries through the node's Error method.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using AlnoTo.Fonts;
using AlnoTo.Layout;

namespace AlnoTo.Layout.Kdoc;

/// <summary>Liest und schreibt die JSON-Nutzlasten der KDOC-Bausteine: Dokument-, Anzeigen-, Stil-, Muster- und
/// Seitenbausteine.</summary>
public static partial class KdocPartJson
{
    private const double MaxUInt32 = uint.MaxValue;

    // JSON-Obergrenzen:
    /// <summary>Obergrenze einer Bild-Füllung in Byte.</summary>
    public const int MaxImageFillBytes = 16 * 1024 * 1024;
    /// <summary>Obergrenze der Punkte einer eigenen Figur über das JSON.</summary>
    public const int MaxCustomPathPoints = 100_000;
    /// <summary>Obergrenze der Geometriepfade eines IDML-Objekts.</summary>
    public const int MaxIdmlItems = 65_536;
    /// <summary>Obergrenze der Segmente eines Randpfads.</summary>
    public const int MaxPathSegments = 100_000;
    /// <summary>Obergrenze der Schraffur-Winkel eines Objekts.</summary>
    public const int MaxHatchAngles = 16;
    /// <summary>Obergrenze der Formen je Visio-Dokument.</summary>
    public const int MaxVisioItems = 4096;
    /// <summary>Obergrenze der Tabellen-Elemente eines XLSX-Blatts.</summary>
    public const int MaxXlsxItems = 1_048_576;

    /// <summary>
    /// Adds the extra properties, sections and document fields to the JSON object that is already
    /// open. It opens no object of its own, so it must run between the enclosing start and end
    /// calls, as it does inside WriteDocument. Empty lists produce no key at all. ReadDocumentInfo
    /// reads a list that is missing as no entries, so an empty list and a missing key give the same
    /// result.
    /// </summary>
    private static void WriteDocumentInfo(Utf8JsonWriter writer, KdocDocumentPart part)
    {
        WriteOptionalString(writer, KdocWords.Category, part.Category);
        WriteOptionalString(writer, KdocWords.Comments, part.Comments);
        WriteOptionalString(writer, KdocWords.Company, part.Company);
        WriteOptionalString(writer, KdocWords.ContentStatus, part.ContentStatus);
        WriteOptionalString(writer, KdocWords.LastModifiedBy, part.LastModifiedBy);
        // The date is formatted with the invariant culture and the fixed KdocWords.DateFormat
        // pattern, so the text does not depend on the machine's locale. ReadDocumentInfo parses it
        // back with the invariant culture and RoundtripKind.
        if (part.Created is { } created)
            writer.WriteString(KdocWords.Created, created.ToString(KdocWords.DateFormat, CultureInfo.InvariantCulture));
        // Abschnitte (nur wenn welche da sind): Eigenschaften je Abschnitt, seine Weiterbenutzung ganz am Ende
        if (part.Sections.Count > 0)
        {
            writer.WriteStartArray(KdocWords.Sections);
            foreach (var section in part.Sections)
            {
                writer.WriteStartObject();
                // An empty section name becomes null, so the key is left out. ReadDocumentInfo
                // turns a missing name back into an empty string, so the value is the same after a
                // round trip.
                WriteOptionalString(writer, KdocWords.Name, section.Name.Length > 0 ? section.Name : null);
                writer.WriteNumber(KdocWords.PageCount, section.PageCount);
                // Only a positive container count is written. The reader clamps negative values to
                // 0 and uses 0 when the key is missing, so 0 and "not written" mean the same
                // thing.
                if (section.ContainerCount > 0) writer.WriteNumber(KdocWords.ContainerCount, section.ContainerCount);
                // Width and height are always written, rounded by KdocStyleJson.Round. The four
                // margins, the column count, the gutter and the start page number are written only
                // when they differ from 56.0, 1, 12.0 and 1. These are the fallbacks
                // ReadDocumentInfo uses, so a section with 56.0 on every side writes no margin
                // keys and reads back unchanged.
                writer.WriteNumber(KdocWords.PageWidth, KdocStyleJson.Round(section.PageWidth));
                writer.WriteNumber(KdocWords.PageHeight, KdocStyleJson.Round(section.PageHeight));
                WriteIfNot(writer, KdocWords.MarginTop, section.MarginTop, 56.0);
                WriteIfNot(writer, KdocWords.MarginRight, section.MarginRight, 56.0);
                WriteIfNot(writer, KdocWords.MarginBottom, section.MarginBottom, 56.0);
                WriteIfNot(writer, KdocWords.MarginLeft, section.MarginLeft, 56.0);
                if (section.ColumnCount != 1) writer.WriteNumber(KdocWords.ColumnCount, section.ColumnCount);
                WriteIfNot(writer, KdocWords.ColumnGutter, section.ColumnGutter, 12.0);
                // Each of the three running texts is skipped entirely when it is null (see
                // WriteRunningText). The presence of its key is therefore what tells the reader
                // that the section has that running text.
                WriteRunningText(writer, KdocWords.RunningText, section.RunningText);
                WriteRunningText(writer, KdocWords.FirstPageRunningText, section.FirstPageRunningText);
                WriteRunningText(writer, KdocWords.EvenPageRunningText, section.EvenPageRunningText);
                // RestartPageNumbering is written only when true, and the reader's fallback is
                // false.
                WriteIfTrue(writer, KdocWords.RestartPageNumbering, section.RestartPageNumbering);
                if (section.StartPageNumber != 1) writer.WriteNumber(KdocWords.StartPageNumber, section.StartPageNumber);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // Die DokumentFelder (nur wenn welche da sind)
        if (part.DocumentFields.Count > 0)
        {
            writer.WriteStartArray(KdocWords.DocumentFields);
            foreach (var field in part.DocumentFields)
            {
                writer.WriteStartObject();
                writer.WriteString(KdocWords.Name, field.Name);
                if (field.Kind != default) writer.WriteString(KdocWords.Kind, field.Kind.ToString());
                WriteOptionalString(writer, KdocWords.Instruction, field.Instruction.Length > 0 ? field.Instruction : null);
                WriteOptionalString(writer, KdocWords.CachedValue, field.CachedValue);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
    }

    /// <summary>
    /// Writes one running text as a nested object under the given key. A null text writes nothing.
    /// ReadRunningText checks with Has whether the key is there, so a missing key comes back as
    /// null. An object whose six strings are all missing comes back as a KdocRunningText, not as
    /// null.
    /// </summary>
    private static void WriteRunningText(Utf8JsonWriter writer, string key, KdocRunningText? text)
    {
        if (text is null) return;
        writer.WriteStartObject(key);
        WriteOptionalString(writer, KdocWords.HeaderLeft, text.HeaderLeft);
        WriteOptionalString(writer, KdocWords.HeaderCenter, text.HeaderCenter);
        WriteOptionalString(writer, KdocWords.HeaderRight, text.HeaderRight);
        WriteOptionalString(writer, KdocWords.FooterLeft, text.FooterLeft);
        WriteOptionalString(writer, KdocWords.FooterCenter, text.FooterCenter);
        WriteOptionalString(writer, KdocWords.FooterRight, text.FooterRight);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Fills the properties, sections and document fields of an existing part from the same node as
    /// the rest of the document payload. It changes the part in place and returns nothing.
    /// ReadDocument calls it after the layers and condition sets.
    /// </summary>
    private static void ReadDocumentInfo(KdocJson node, KdocDocumentPart part)
    {
        part.Category = node.String(KdocWords.Category);
        part.Comments = node.String(KdocWords.Comments);
        part.Company = node.String(KdocWords.Company);
        part.ContentStatus = node.String(KdocWords.ContentStatus);
        part.LastModifiedBy = node.String(KdocWords.LastModifiedBy);
        var created = node.String(KdocWords.Created);
        // A missing or empty date leaves part.Created unchanged. Only a non-empty string that
        // TryParse rejects is reported through node.Error, and in that case Created also stays
        // unset rather than throwing.
        if (created is { Length: > 0 })
        {
            if (DateTimeOffset.TryParse(created, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
                part.Created = parsed;
            else
                node.Error(KdocWords.Created, KdocWords.CreatedNotTranslatable);
        }
        // Abschnitte (mit ihrer Obergrenze gegen viel zu viele in Speicher gelesene Einträge)
        foreach (var entry in Capped(node, node.Items(KdocWords.Sections), KdocWords.Sections))
        {
            // Counts are clamped. For example, a PageCount or ContainerCount of -3 becomes 0, and
            // a ColumnCount of 0 or -2 becomes 1, so no section ends up with fewer than one
            // column. StartPageNumber is taken as written. Missing width and height fall back to
            // 595.276 and 841.89, missing margins to 56.0 and a missing gutter to 12.0, which
            // mirrors what WriteDocumentInfo leaves out.
            part.Sections.Add(new KdocSection
            {
                Name = entry.String(KdocWords.Name) ?? string.Empty,
                PageCount = Math.Max(0, entry.Integer(KdocWords.PageCount, 0)),
                ContainerCount = Math.Max(0, entry.Integer(KdocWords.ContainerCount, 0)),
                PageWidth = entry.Number(KdocWords.PageWidth, 595.276),
                PageHeight = entry.Number(KdocWords.PageHeight, 841.89),
                MarginTop = entry.Number(KdocWords.MarginTop, 56.0),
                MarginRight = entry.Number(KdocWords.MarginRight, 56.0),
                MarginBottom = entry.Number(KdocWords.MarginBottom, 56.0),
                MarginLeft = entry.Number(KdocWords.MarginLeft, 56.0),
                ColumnCount = Math.Max(1, entry.Integer(KdocWords.ColumnCount, 1)),
                ColumnGutter = entry.Number(KdocWords.ColumnGutter, 12.0),
                RunningText = ReadRunningText(entry, KdocWords.RunningText),
                FirstPageRunningText = ReadRunningText(entry, KdocWords.FirstPageRunningText),
                EvenPageRunningText = ReadRunningText(entry, KdocWords.EvenPageRunningText),
                RestartPageNumbering = entry.Boolean(KdocWords.RestartPageNumbering, false),
                StartPageNumber = entry.Integer(KdocWords.StartPageNumber, 1),
            });
        }
        // Die DokumentFelder (mit ihrer Obergrenze)
        foreach (var entry in Capped(node, node.Items(KdocWords.DocumentFields), KdocWords.DocumentFields))
        {
            // A field whose name is missing or empty is reported on its own entry and skipped with
            // continue, so part.DocumentFields only holds named fields. Kind, Instruction and
            // CachedValue fall back to the enum default, an empty string and null.
            var name = entry.String(KdocWords.Name);
            if (name is null || name.Length == 0)
            {
                entry.Error(KdocWords.Name, KdocWords.NameFehlt);
                continue;
            }
            part.DocumentFields.Add(new KdocDocumentField(name,
                entry.Enum<DocumentFieldKind>(KdocWords.Kind, default),
                entry.String(KdocWords.Instruction) ?? string.Empty,
                entry.String(KdocWords.CachedValue)));
        }
    }

    /// <summary>
    /// Returns null when the key is absent, so a missing running text stays distinct from a present
    /// one with no strings. The six strings are read in the same order WriteRunningText writes
    /// them. Each one may be null on its own.
    /// </summary>
    private static KdocRunningText? ReadRunningText(KdocJson node, string key)
    {
        if (!node.Has(key)) return null;
        var text = node.Child(key);
        return new KdocRunningText(text.String(KdocWords.HeaderLeft), text.String(KdocWords.HeaderCenter),
            text.String(KdocWords.HeaderRight), text.String(KdocWords.FooterLeft),
            text.String(KdocWords.FooterCenter), text.String(KdocWords.FooterRight));
    }

    // ----- Die Anzeigen -----

    /// <summary>Anker eines Notizfensters oder einer Korrektur als JSON-Inhalt (Rahmenname, Versatz, Länge und
    /// Text).</summary>
    private static void WriteFlowAnchor(Utf8JsonWriter writer, KdocFlowAnchor anchor)
    {
        // Writes into the entry object the caller has already opened, not into a nested object.
        // FrameName is always written. Offset and Length are written only when they are non-zero,
        // because ReadFlowAnchor reads a missing one as 0.
        writer.WriteString(KdocWords.FrameName, anchor.FrameName);
        if (anchor.Offset != 0) writer.WriteNumber(KdocWords.Offset, anchor.Offset);
        if (anchor.Length != 0) writer.WriteNumber(KdocWords.AnchorLength, anchor.Length);
        WriteOptionalString(writer, KdocWords.AnchorText, anchor.Text);
    }

    /// <summary>
    /// Reads the anchor keys directly from the note, comment or revision entry, which mirrors
    /// WriteFlowAnchor. A missing frame name becomes an empty string, while a missing anchor text
    /// stays null.
    /// </summary>
    private static KdocFlowAnchor ReadFlowAnchor(KdocJson node)
        => new(node.String(KdocWords.FrameName) ?? string.Empty, node.Integer(KdocWords.Offset, 0),
            node.Integer(KdocWords.AnchorLength, 0), node.String(KdocWords.AnchorText));

    /// <summary>Schreibt eine JSON-Nutzlast als ein Objekt und gibt sie als Text zurück.</summary>
    private static string Payload(Action<Utf8JsonWriter> write)
    {
        // The whole payload is collected in memory first and converted to a string at the end.
        using var stream = new MemoryStream();
        // The writer sits in its own inner using block so that disposing it flushes its buffered
        // bytes into stream before stream.ToArray() runs. If ToArray ran while the writer was
        // still open, the end of the payload could be missing from the text.
        using (var writer = new Utf8JsonWriter(stream, ali))
        {
            // The callback writes only properties, and Payload adds the surrounding braces, so
            // every payload is exactly one JSON object. The callback must close every object and
            // array it opens, or WriteEndObject here would close the wrong level.
            writer.WriteStartObject();
            write(writer);
            writer.WriteEndObject();
        }
        // Utf8JsonWriter produces UTF-8 bytes, so they are decoded with the same encoding.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>Die Anzeigen als JSON-Nutzlast.</summary>
    public static string WriteAnnotations(KdocAnnotationsPart part) => Payload(writer =>
    {
        // The notes, comments and revisions arrays are always written, even when they are empty.
        // Kind and numbering are stored as enum names through ToString. NumberingStart is written
        // only when it is non-zero, and the reader's fallback is 0.
        writer.WriteStartArray(KdocWords.FlowNotes);
        foreach (var note in part.Notes)
        {
            writer.WriteStartObject();
            writer.WriteString(KdocWords.Id, note.Id);
            WriteFlowAnchor(writer, note.Anchor);
            writer.WriteString(KdocWords.Content, note.Content);
            writer.WriteString(KdocWords.Author, note.Author);
            writer.WriteString(KdocWords.Kind, note.Kind.ToString());
            writer.WriteString(KdocWords.Numbering, note.Numbering.ToString());
            if (note.NumberingStart != 0) writer.WriteNumber(KdocWords.NumberingStart, note.NumberingStart);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteStartArray(KdocWords.Comments);
        foreach (var comment in part.Comments)
        {
            writer.WriteStartObject();
            writer.WriteString(KdocWords.Id, comment.Id);
            WriteFlowAnchor(writer, comment.Anchor);
            // XmlId and Author are always written. Initials and date are written only when they
            // are set, and Resolved only when it is true, which matches the reader's fallback of
            // false.
            writer.WriteString(KdocWords.XmlId, comment.XmlId);
            writer.WriteString(KdocWords.Author, comment.Author);
            WriteOptionalString(writer, KdocWords.Initials, comment.Initials);
            WriteOptionalString(writer, KdocWords.CommentDate, comment.Date);
            if (comment.Resolved) writer.WriteBoolean(KdocWords.Resolved, true);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteStartArray(KdocWords.Revisions);
        foreach (var revision in part.Revisions)
        {
            writer.WriteStartObject();
            writer.WriteString(KdocWords.Id, revision.Id);
            WriteFlowAnchor(writer, revision.Anchor);
            writer.WriteString(KdocWords.Kind, revision.Kind.ToString());
            writer.WriteString(KdocWords.Author, revision.Author);
            // The revision date is always written as a string. The reader turns a missing one into
            // an empty string, not null.
            writer.WriteString(KdocWords.RevisionDate, revision.Date);
            WriteOptionalString(writer, KdocWords.MovementId, revision.MovementId);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    });

    /// <summary>Liest die Anzeigen aus der JSON-Nutzlast.</summary>
    public static KdocAnnotationsPart ReadAnnotations(KdocJson node)
    {
        var part = new KdocAnnotationsPart();
        // Missing strings become empty strings, except Initials, CommentDate and MovementId, which
        // stay null. Missing enums fall back to Footnote, Continuous and Insertion. Unlike the
        // sections and document fields, these three lists are not passed through Capped.
        foreach (var entry in node.Items(KdocWords.FlowNotes))
            part.Notes.Add(new KdocFlowNote(entry.String(KdocWords.Id) ?? string.Empty, ReadFlowAnchor(entry),
                entry.String(KdocWords.Content) ?? string.Empty, entry.String(KdocWords.Author) ?? string.Empty,
                entry.Enum(KdocWords.Kind, FlowNoteKind.Footnote), entry.Enum(KdocWords.Numbering, FlowNoteNumbering.Continuous),
                entry.Integer(KdocWords.NumberingStart, 0)));
        foreach (var entry in node.Items(KdocWords.Comments))
            part.Comments.Add(new KdocFlowComment(entry.String(KdocWords.Id) ?? string.Empty, ReadFlowAnchor(entry),
                entry.String(KdocWords.XmlId) ?? string.Empty, entry.String(KdocWords.Author) ?? string.Empty,
                entry.String(KdocWords.Initials), entry.String(KdocWords.CommentDate), entry.Boolean(KdocWords.Resolved, false)));
        foreach (var entry in node.Items(KdocWords.Revisions))
            part.Revisions.Add(new KdocFlowRevision(entry.String(KdocWords.Id) ?? string.Empty, ReadFlowAnchor(entry),
                entry.Enum(KdocWords.Kind, FlowRevisionKind.Insertion), entry.String(KdocWords.Author) ?? string.Empty,
                entry.String(KdocWords.RevisionDate) ?? string.Empty, entry.String(KdocWords.MovementId)));
        return part;
    }


    // ----- Der Dokumentbaustein -----

    /// <summary>Der Dokumentbaustein als JSON-Nutzlast.</summary>
    public static string WriteDocument(KdocDocumentPart part) => Payload(writer =>
    {
        // The write order is fixed, and ReadDocument reads the keys in nearly the same order.
        // FormatVersion is always written, and the reader uses 1 when it is missing.
        writer.WriteNumber(KdocWords.FormatVersion, part.FormatVersion);
        WriteOptionalString(writer, KdocWords.Title, part.Title);
        WriteOptionalString(writer, KdocWords.Author, part.Author);
        WriteOptionalString(writer, KdocWords.Subject, part.Subject);
        WriteOptionalString(writer, KdocWords.CreatorLabel, part.Creator);
        WriteOptionalString(writer, KdocWords.Keywords, part.Keywords);
        // Only a true value is written, and the reader's fallback for a missing key is false.
        if (part.IncludeXmpMetadata) writer.WriteBoolean(KdocWords.IncludeXmpMetadata, true);
        // Trapped has three states. It is written only when it has a value, and then as true or
        // false. ReadDocument checks with Has, so a missing key reads back as null and false reads
        // back as false.
        if (part.Trapped is { } trapped) writer.WriteBoolean(KdocWords.Trapped, trapped);
        // Die Dokument-Erweiterungen des Anzeigemodus
        KdocDokumentErweiterungen.Schreibe(writer, part, KdocDokumentStelle.Anzeigemodus);
        WriteOptionalString(writer, KdocWords.TaggingLanguage, part.TaggingLanguage);
        // Both values are left out at 0, which is what ReadDocument uses when they are missing.
        if (part.DefaultPageRotation != 0) writer.WriteNumber(KdocWords.DefaultPageRotation, part.DefaultPageRotation);
        KdocStyleJson.WritePaperMargin(writer, KdocWords.DefaultBleed, part.DefaultBleed);
        KdocStyleJson.WritePaperMargin(writer, KdocWords.DefaultPasteboard, part.DefaultPasteboard);
        if (part.EditorPasteboardMargin != 0)
            writer.WriteNumber(KdocWords.EditorPasteboardMargin, KdocStyleJson.Round(part.EditorPasteboardMargin));
        WriteOptionalString(writer, KdocWords.HyphenationLanguage, part.HyphenationLanguage);
        if (part.HyphenationEnabled is { } hyphenationEnabled) writer.WriteBoolean(KdocWords.HyphenationEnabled, hyphenationEnabled);
        WriteOptionalString(writer, KdocWords.DefaultMasterPage, part.DefaultMasterPage);
        WriteOptionalString(writer, KdocWords.OutputIntentCondition, part.OutputIntentCondition);
        WriteOptionalString(writer, KdocWords.EmbeddedFormFieldFont, part.EmbeddedFormFieldFont);
        // The font is stored by its enum name. ReadDocument keeps it null unless the key is
        // present, and then parses it with Enum<StandardFont>.
        if (part.FormFieldFont is { } formFieldFont) writer.WriteString(KdocWords.FormFieldFont, formFieldFont.ToString());
        // Die Seiten (Verweise auf Seitenbausteine mit Seitenzahl)
        writer.WriteStartArray(KdocWords.Pages);
        // Page references are plain strings in array order. The reader turns an entry that
        // ReadStringValue gives no string for into an empty string, so the number and positions of
        // the pages stay the same.
        foreach (var page in part.Pages) writer.WriteStringValue(page);
        writer.WriteEndArray();
        // Die Musterseiten-Daten: Paarliste Feldname → Feldwert
        writer.WriteStartArray(KdocWords.MasterData);
        // The dictionary is written as an array of field/value objects rather than as one JSON
        // object. ReadDocument rebuilds it, skips empty field names and lets a later duplicate
        // win. For example, [{a:1},{a:2}] reads back as a=2.
        foreach (var entry in part.MasterData)
        {
            writer.WriteStartObject();
            writer.WriteString(KdocWords.Field, entry.Key);
            writer.WriteString(KdocWords.Value, entry.Value);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        // Das Wasserzeichen als einfacher Werteblock
        if (part.Watermark is { } watermark)
        {
            // The text is always written. ReadDocument drops a watermark whose text is empty, and
            // uses 48.0, 0.3, 45.0 and 0.5 for any missing size, opacity, angle or scaling.
            writer.WriteStartObject(KdocWords.Watermark);
            writer.WriteString(KdocWords.Text, watermark.Text);
            writer.WriteNumber(KdocWords.WatermarkFontSize, KdocStyleJson.Round(watermark.FontSize));
            writer.WriteNumber(KdocWords.Opacity, KdocStyleJson.Round(watermark.Opacity));
            writer.WriteNumber(KdocWords.WatermarkAngle, KdocStyleJson.Round(watermark.Angle));
            writer.WriteNumber(KdocWords.ConversionScaling, KdocStyleJson.Round(watermark.Scaling));
            writer.WriteEndObject();
        }
        // Die Seitenlesehilfen als einfacher Werteblock
        if (part.PrintMarks is { } printMarks)
        {
            writer.WriteStartObject(KdocWords.ConversionPrintMarks);
            // Only flags that are true are written, and the reader's fallback is false.
            // IdmlPrintMarks is stored under the PlateMarks key and read back from that same key.
            if (printMarks.CropMarks) writer.WriteBoolean(KdocWords.CropMarks, true);
            if (printMarks.RegistrationMarks) writer.WriteBoolean(KdocWords.RegistrationMarks, true);
            if (printMarks.BleedMarks) writer.WriteBoolean(KdocWords.BleedMarks, true);
            if (printMarks.IdmlPrintMarks) writer.WriteBoolean(KdocWords.PlateMarks, true);
            writer.WriteEndObject();
        }
        // Das Dokumentverzeichnis (rekursiv)
        writer.WriteStartArray(KdocWords.OutlineItems);
        // Each top-level entry writes its own children recursively through WriteOutlineItem.
        foreach (var item in part.Outline) WriteOutlineItem(writer, item);
        writer.WriteEndArray();
        // Die Seitennummern-Beschriftungen
        writer.WriteStartArray(KdocWords.PageLabels);
        foreach (var label in part.PageLabels)
        {
            writer.WriteStartObject();
            writer.WriteNumber(KdocWords.Page, label.Page);
            // The style is left out when it is the enum default. The reader falls back to
            // PageLabelStyle.Decimal, and PageLabelStart, which is always written, falls back to
            // 1.
            if (label.Style != default) writer.WriteString(KdocWords.Style, label.Style.ToString());
            WriteOptionalString(writer, KdocWords.PageLabelPrefix, label.Prefix);
            writer.WriteNumber(KdocWords.PageLabelStart, label.Start);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        // Die Öffnungsanzeige
        if (part.OpenAction is { } openAction)
        {
            writer.WriteStartObject(KdocWords.OpenAction);
            // Page and coordinates are always written inside the block. The whole block is left
            // out when there is no open action, and the reader then leaves OpenAction unset.
            writer.WriteNumber(KdocWords.Page, openAction.Page);
            writer.WriteNumber(KdocWords.X, KdocStyleJson.Round(openAction.X));
            writer.WriteNumber(KdocWords.Y, KdocStyleJson.Round(openAction.Y));
            writer.WriteEndObject();
        }
        // The extension hooks run at three fixed points in the payload: Anzeigemodus, Betrachter
        // and Noten. ReadDocument calls KdocDokumentErweiterungen.Lies with the same three
        // positions.
        KdocDokumentErweiterungen.Schreibe(writer, part, KdocDokumentStelle.Betrachter);
        // Die eingebetteten Schriften als Verzeichnis: Name samt Kennung
        writer.WriteStartArray(KdocWords.EmbeddedFonts);
        foreach (var embedded in part.EmbeddedFonts)
        {
            writer.WriteStartObject();
            writer.WriteString(KdocWords.Name, embedded.Name);
            writer.WriteString(KdocWords.Kind, embedded.Kind);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        WriteOptionalString(writer, KdocWords.OriginalPartsFormat, part.OriginalPartsFormat);
        // The original parts are written as a string array. ReadDocument appends them through
        // node.Strings to whatever part.OriginalParts already holds.
        WriteStringArray(writer, KdocWords.OriginalParts, part.OriginalParts);
        // The extra document properties, sections and document fields are written here as
        // properties of the same document object, not as a nested block.
        WriteDocumentInfo(writer, part);
        KdocDokumentErweiterungen.Schreibe(writer, part, KdocDokumentStelle.Noten);
        // Die Ebenen
        writer.WriteStartArray(KdocWords.ConversionLayers);
        foreach (var layer in part.Layers)
        {
            writer.WriteStartObject();
            writer.WriteString(KdocWords.Name, layer.Name);
            // Visible and Printable are written only when false, and Locked only when true. This
            // matches the reader's fallbacks of true, true and false. DesignIdentifier is left out
            // when null.
            if (!layer.Visible) writer.WriteBoolean(KdocWords.Visible, false);
            if (!layer.Printable) writer.WriteBoolean(KdocWords.Printable, false);
            if (layer.Locked) writer.WriteBoolean(KdocWords.Locked, true);
            if (layer.DesignIdentifier is not null) writer.WriteString(KdocWords.DesignIdentifier, layer.DesignIdentifier);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        // Die Bedingungssätze mit ihrer Namensliste
        writer.WriteStartArray(KdocWords.ConditionSets);
        foreach (var conditionSet in part.ConditionSets)
        {
            writer.WriteStartObject();
            writer.WriteString(KdocWords.Name, conditionSet.Name);
            if (conditionSet.SourceApp is not null) writer.WriteString(KdocWords.Application, conditionSet.SourceApp);
            WriteStringArray(writer, KdocWords.Conditions, conditionSet.Conditions);
            // Visible is stored under DialogVisibleScreen and Highlighted under FrameExpansion.
            // Like ShowMixedText, each is written only when true.
            if (conditionSet.Visible) writer.WriteBoolean(KdocWords.DialogVisibleScreen, true);
            if (conditionSet.Highlighted) writer.WriteBoolean(KdocWords.FrameExpansion, true);
            if (conditionSet.ShowMixedText) writer.WriteBoolean(KdocWords.ShowMixedText, true);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        // Die Fließtextbereiche als eigene Objekte je Bereich
        writer.WriteStartArray(KdocWords.FlowRegions);
        foreach (var region in part.FlowRegions)
        {
            // Each region is its own object, and its page size is always a nested object. Offsets,
            // size and spacing are written only when non-zero, the column count only when not 1,
            // the gutter only when not 12.0 and the fill only when not FullWidth. These are the
            // reader's fallbacks.
            writer.WriteStartObject();
            writer.WriteStartObject(KdocWords.PageSize);
            KdocStyleJson.WriteSize(writer, region.PageSize);
            writer.WriteEndObject();
            if (region.X != 0) writer.WriteNumber(KdocWords.X, KdocStyleJson.Round(region.X));
            if (region.Y != 0) writer.WriteNumber(KdocWords.Y, KdocStyleJson.Round(region.Y));
            if (region.Width != 0) writer.WriteNumber(KdocWords.Width, KdocStyleJson.Round(region.Width));
            if (region.Height != 0) writer.WriteNumber(KdocWords.Height, KdocStyleJson.Round(region.Height));
            if (region.Spacing != 0) writer.WriteNumber(KdocWords.Spacing, KdocStyleJson.Round(region.Spacing));
            if (region.MirrorOnEvenPages) writer.WriteBoolean(KdocWords.MirrorOnEvenPages, true);
            if (region.ColumnCount != 1) writer.WriteNumber(KdocWords.ColumnCount, region.ColumnCount);
            if (region.Gutter != 12.0) writer.WriteNumber(KdocWords.ColumnGutter, KdocStyleJson.Round(region.Gutter));
            if (region.Fill != ColumnFill.FullWidth) writer.WriteString(KdocWords.ColumnFill, region.Fill.ToString());
            // InsertBeforePage is nullable. It is written only when it has a value, and the reader
            // uses Has so that a missing key stays null.
            if (region.InsertBeforePage is { } insertBeforePage) writer.WriteNumber(KdocWords.RegionInsertBeforePage, insertBeforePage);
            if (region.PageFootnotes) writer.WriteBoolean(KdocWords.PageFootnotes, true);
            writer.WriteStartArray(KdocWords.RegionObjects);
            // The region's objects go through the shared WriteObject, one array entry each. The
            // reader turns them back into objects with ReadObject in the same order.
            foreach (var item in region.Objects)
                WriteObject(writer, item);
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    });

    /// <summary>
    /// Writes one outline entry and then its children under the same OutlineItems key, so the
    /// nesting depth in JSON equals the depth of the tree. Open is written only when false. The
    /// children key is left out for leaves.
    /// </summary>
    private static void WriteOutlineItem(Utf8JsonWriter writer, KdocOutlineItem item)
    {
        writer.WriteStartObject();
        writer.WriteString(KdocWords.Title, item.Title);
        writer.WriteNumber(KdocWords.Page, item.Page);
        writer.WriteNumber(KdocWords.X, KdocStyleJson.Round(item.X));
        writer.WriteNumber(KdocWords.Y, KdocStyleJson.Round(item.Y));
        if (!item.Open) writer.WriteBoolean(KdocWords.OutlineOpen, false);
        if (item.Children.Count > 0)
        {
            writer.WriteStartArray(KdocWords.OutlineItems);
            foreach (var child in item.Children) WriteOutlineItem(writer, child);
            writer.WriteEndArray();
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// Rebuilds one entry and, through Select(ReadOutlineItem), its whole subtree. The recursion
    /// goes as deep as the JSON nesting. Open falls back to true to match WriteOutlineItem. Page, x
    /// and y fall back to 0.
    /// </summary>
    private static KdocOutlineItem ReadOutlineItem(KdocJson node)
    {
        var title = node.String(KdocWords.Title) ?? string.Empty;
        var page = node.Integer(KdocWords.Page, 0);
        var x = node.Number(KdocWords.X, 0);
        var y = node.Number(KdocWords.Y, 0);
        var open = node.Boolean(KdocWords.OutlineOpen, true);
        var children = new List<KdocOutlineItem>();
        children.AddRange(node.Items(KdocWords.OutlineItems).Select(ReadOutlineItem));
        return new KdocOutlineItem(title, page, x, y, open, children);
    }

    /// <summary>Liest einen Dokumentbaustein aus der JSON-Nutzlast.</summary>
    public static KdocDocumentPart ReadDocument(KdocJson node)
    {
        // Creates a new part and fills it key by key in nearly the writer's order. FormatVersion
        // falls back to 1. Trapped uses Has so that a missing key becomes null, not false.
        var part = new KdocDocumentPart
        {
            FormatVersion = node.Integer(KdocWords.FormatVersion, 1),
            Title = node.String(KdocWords.Title),
            Author = node.String(KdocWords.Author),
            Subject = node.String(KdocWords.Subject),
            Creator = node.String(KdocWords.CreatorLabel),
            Keywords = node.String(KdocWords.Keywords),
            IncludeXmpMetadata = node.Boolean(KdocWords.IncludeXmpMetadata, false),
            Trapped = node.Has(KdocWords.Trapped) ? node.Boolean(KdocWords.Trapped, false) : null,
        };
        // Die Dokument-Erweiterungen des Anzeigemodus
        KdocDokumentErweiterungen.Lies(node, part, KdocDokumentStelle.Anzeigemodus);
        part.TaggingLanguage = node.String(KdocWords.TaggingLanguage);
        part.DefaultPageRotation = node.Integer(KdocWords.DefaultPageRotation, 0);
        part.DefaultBleed = ReadPaperMargin(node.Child(KdocWords.DefaultBleed));
        part.DefaultPasteboard = ReadPaperMargin(node.Child(KdocWords.DefaultPasteboard));
        part.EditorPasteboardMargin = node.Number(KdocWords.EditorPasteboardMargin, 0.0);
        part.HyphenationLanguage = node.String(KdocWords.HyphenationLanguage);
        // As with Trapped, the Has check keeps "not set" (null) separate from an explicit false.
        part.HyphenationEnabled = node.Has(KdocWords.HyphenationEnabled) ? node.Boolean(KdocWords.HyphenationEnabled, false) : null;
        part.DefaultMasterPage = node.String(KdocWords.DefaultMasterPage);
        part.OutputIntentCondition = node.String(KdocWords.OutputIntentCondition);
        part.EmbeddedFormFieldFont = node.String(KdocWords.EmbeddedFormFieldFont);
        // Without the key FormFieldFont stays null. With the key the name is parsed, and the enum
        // default is used if parsing gives nothing.
        part.FormFieldFont = node.Has(KdocWords.FormFieldFont) ? node.Enum<StandardFont>(KdocWords.FormFieldFont, default) : null;
        // Die Seiten (Verweise mit Seitenzahl)
        foreach (var entry in node.Items(KdocWords.Pages))
            part.Pages.Add(ReadStringValue(entry) ?? string.Empty);
        // Die Musterseiten-Daten: Paarliste → Wörterbuch
        foreach (var entry in node.Items(KdocWords.MasterData))
        {
            var field = entry.String(KdocWords.Field);
            // Entries with a missing or empty field name are skipped. A missing value becomes an
            // empty string. Assigning through the indexer means a repeated field name replaces the
            // earlier value instead of throwing.
            if (!string.IsNullOrEmpty(field)) part.MasterData[field] = entry.String(KdocWords.Value) ?? string.Empty;
        }
        // Das Wasserzeichen (ein einfacher Werteblock; ohne Text kein Wasserzeichen)
        if (node.Has(KdocWords.Watermark))
        {
            var watermark = node.Child(KdocWords.Watermark);
            var text = watermark.String(KdocWords.Text);
            // A watermark block without text, or with empty text, leaves part.Watermark unset.
            if (!string.IsNullOrEmpty(text))
                part.Watermark = new KdocWatermark(text, watermark.Number(KdocWords.WatermarkFontSize, 48.0),
                    watermark.Number(KdocWords.Opacity, 0.3), watermark.Number(KdocWords.WatermarkAngle, 45.0),
                    watermark.Number(KdocWords.ConversionScaling, 0.5));
        }
        // Die Seitenlesehilfen (ein einfacher Werteblock)
        if (node.Has(KdocWords.ConversionPrintMarks))
        {
            var marks = node.Child(KdocWords.ConversionPrintMarks);
            // Missing flags fall back to false. The four values are read from the keys
            // WriteDocument uses, including PlateMarks.
            part.PrintMarks = new KdocPrintMarks(marks.Boolean(KdocWords.CropMarks, false),
                marks.Boolean(KdocWords.RegistrationMarks, false), marks.Boolean(KdocWords.BleedMarks, false),
                marks.Boolean(KdocWords.PlateMarks, false));
        }
        // Das Dokumentverzeichnis (rekursiv)
        foreach (var entry in node.Items(KdocWords.OutlineItems))
            part.Outline.Add(ReadOutlineItem(entry));
        // Die Seitennummern-Beschriftungen
        foreach (var entry in node.Items(KdocWords.PageLabels))
            part.PageLabels.Add(new KdocPageLabel(entry.Integer(KdocWords.Page, 0), entry.Enum(KdocWords.Style,
                PageLabelStyle.Decimal), entry.String(KdocWords.PageLabelPrefix), entry.Integer(KdocWords.PageLabelStart, 1)));
        // Die Öffnungsanzeige
        if (node.Has(KdocWords.OpenAction))
        {
            var openAction = node.Child(KdocWords.OpenAction);
            part.OpenAction = new KdocOpenAction(openAction.Integer(KdocWords.Page, 0),
                openAction.Number(KdocWords.X, 0.0), openAction.Number(KdocWords.Y, 0.0));
        }
        // This Lies call matches the Schreibe call for Betrachter in WriteDocument.
        KdocDokumentErweiterungen.Lies(node, part, KdocDokumentStelle.Betrachter);
        // Die eingebetteten Schriften (Name samt Kennung)
        foreach (var entry in node.Items(KdocWords.EmbeddedFonts))
        {
            var name = entry.String(KdocWords.Name);
            var kind = entry.String(KdocWords.Kind);
            // A font is kept only when both name and kind are non-empty. An entry missing either
            // one is dropped without an error.
            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(kind))
                part.EmbeddedFonts.Add(new KdocEmbeddedFont(name, kind));
        }
        part.OriginalPartsFormat = node.String(KdocWords.OriginalPartsFormat);
        part.OriginalParts.AddRange(node.Strings(KdocWords.OriginalParts));
        // The settings, variables and links are read from this same node before the Noten
        // extensions, and each of them fills part in place.
        ReadDocumentSettings(node, part);
        ReadDocumentVariables(node, part);
        ReadDocumentLinks(node, part);
        KdocDokumentErweiterungen.Lies(node, part, KdocDokumentStelle.Noten);
        // Die Ebenen
        foreach (var entry in node.Items(KdocWords.ConversionLayers))
        {
            var name = entry.String(KdocWords.Name);
            // Layers with a missing or empty name are dropped. The flags fall back to visible,
            // printable and unlocked, matching what WriteDocument leaves out.
            if (!string.IsNullOrEmpty(name))
                part.Layers.Add(new KdocLayer(name, entry.Boolean(KdocWords.Visible, true),
                    entry.Boolean(KdocWords.Printable, true), entry.Boolean(KdocWords.Locked, false),
                    entry.String(KdocWords.DesignIdentifier)));
        }
        // Die Bedingungssätze
        ReadConditionSets(node, part);
        // Runs only now, after the layers and condition sets, and reads the properties, sections
        // and document fields from the same node.
        ReadDocumentInfo(node, part);
        // Die Fließtextbereiche als eigene Objekte je Bereich
        foreach (var entry in node.Items(KdocWords.FlowRegions))
        {
            // The fallbacks mirror the writer: 0.0 for position, size and spacing, 1 column, a
            // gutter of 12.0 and FullWidth fill. InsertBeforePage stays null unless its key is
            // present.
            var region = new KdocFlowRegion
            {
                PageSize = ReadSize(entry.Child(KdocWords.PageSize)),
                X = entry.Number(KdocWords.X, 0.0),
                Y = entry.Number(KdocWords.Y, 0.0),
                Width = entry.Number(KdocWords.Width, 0.0),
                Height = entry.Number(KdocWords.Height, 0.0),
                Spacing = entry.Number(KdocWords.Spacing, 0.0),
                MirrorOnEvenPages = entry.Boolean(KdocWords.MirrorOnEvenPages, false),
                ColumnCount = entry.Integer(KdocWords.ColumnCount, 1),
                Gutter = entry.Number(KdocWords.ColumnGutter, 12.0),
                Fill = entry.Enum(KdocWords.ColumnFill, ColumnFill.FullWidth),
                InsertBeforePage = entry.Has(KdocWords.RegionInsertBeforePage) ? entry.Integer(KdocWords.RegionInsertBeforePage, 0) : null,
                PageFootnotes = entry.Boolean(KdocWords.PageFootnotes, false),
            };
            // Objects are read in array order, so their order inside the region stays the same
            // after a round trip.
            foreach (var object_ in entry.Items(KdocWords.RegionObjects))
                region.Objects.Add(ReadObject(object_));
            part.FlowRegions.Add(region);
        }
        return part;
    }

    // ----- Der Stilkatalog, die Musterseiten und die Seite -----

    /// <summary>Der Stilkatalog als JSON-Nutzlast.</summary>
    public static string WriteStyles(KdocStylesPart part) => Payload(writer =>
    {
        // The base style is written under its own key. Each named paragraph or character style is
        // then an object whose name and style properties sit side by side. ReadStyles reads the
        // style properties back from the same entry object.
        KdocStyleJson.WriteTextStyle(writer, KdocWords.BaseStyle, part.BaseStyle);
        writer.WriteStartArray(KdocWords.ParagraphStyles);
        foreach (var style in part.ParagraphStyles)
        {
            writer.WriteStartObject();
            writer.WriteString(KdocWords.Name, style.Name);
            KdocStyleJson.WriteParagraphStyle(writer, style.Style);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteStartArray(KdocWords.CharacterStyles);
        foreach (var style in part.CharacterStyles)
        {
            writer.WriteStartObject();
            writer.WriteString(KdocWords.Name, style.Name);
            KdocStyleJson.WriteCharacterStyle(writer, style.Style);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    });

    /// <summary>Der Stilkatalog aus der JSON-Nutzlast.</summary>
    public static KdocStylesPart ReadStyles(KdocJson node)
    {
        // Missing style names become empty strings. The style readers read from the entry itself
        // because the writer does not nest the style properties.
        var part = new KdocStylesPart { BaseStyle = KdocStyleJson.ReadTextStyle(node.Child(KdocWords.BaseStyle)) };
        foreach (var entry in node.Items(KdocWords.ParagraphStyles))
            part.ParagraphStyles.Add(new KdocNamedParagraphStyle(
                entry.String(KdocWords.Name) ?? string.Empty, KdocStyleJson.ReadParagraphStyle(entry)));
        foreach (var entry in node.Items(KdocWords.CharacterStyles))
            part.CharacterStyles.Add(new KdocNamedCharacterStyle(
                entry.String(KdocWords.Name) ?? string.Empty, KdocStyleJson.ReadCharacterStyle(entry)));
        // Tracked changes are read from the same node as the styles and added to the part that has
        // already been built.
        ReadTrackedChanges(node, part);
        return part;
    }

    /// <summary>Die Musterseiten als JSON-Nutzlast.</summary>
    public static string WriteMasters(KdocMastersPart part) => Payload(writer =>
    {
        // Each master page has its name, a nested page size, Spread only when true, and BasedOn
        // only when set. Its items follow as objects where Name holds the item's field name and
        // WriteObject adds the object's properties to that same entry.
        writer.WriteStartArray(KdocWords.MasterPages);
        foreach (var master in part.MasterPages)
        {
            writer.WriteStartObject();
            writer.WriteString(KdocWords.Name, master.Name);
            writer.WriteStartObject(KdocWords.PageSize);
            KdocStyleJson.WriteSize(writer, master.Size);
            writer.WriteEndObject();
            if (master.Spread) writer.WriteBoolean(KdocWords.Spread, true);
            if (master.BasedOn is not null) writer.WriteString(KdocWords.BasedOn, master.BasedOn);
            writer.WriteStartArray(KdocWords.Items);
            foreach (var item in master.Items)
            {
                writer.WriteStartObject();
                writer.WriteString(KdocWords.Name, item.FieldName);
                WriteObject(writer, item.Object);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    });

    /// <summary>Die Musterseiten aus der JSON-Nutzlast.</summary>
    public static KdocMastersPart ReadMasters(KdocJson node)
    {
        // Builds one KdocMasterPage per entry. A missing name becomes an empty string, and BasedOn
        // stays null. Each item's object is read by ReadObject from the same entry that holds its
        // Name.
        var part = new KdocMastersPart();
        foreach (var entry in node.Items(KdocWords.MasterPages))
        {
            var master = new KdocMasterPage
            {
                Name = entry.String(KdocWords.Name) ?? string.Empty,
                Size = ReadSize(entry.Child(KdocWords.PageSize)),
                Spread = entry.Boolean(KdocWords.Spread, false),
                BasedOn = entry.String(KdocWords.BasedOn),
            };
            foreach (var item in entry.Items(KdocWords.Items))
                master.Items.Add(new KdocMasterItem(item.String(KdocWords.Name) ?? string.Empty, ReadObject(item)));
            part.MasterPages.Add(master);
        }
        return part;
    }

    /// <summary>Eine Seite als JSON-Nutzlast samt ihren Anmerkungen, Schwärzungen und Unterschriftsfeldern.</summary>
    public static string WritePage(KdocPage page) => Payload(writer =>
    {
        // The page size, hidden master items, guides, footer items and flow links are always
        // written, even when empty. The three annotation lists are written only when they have
        // entries, through WritePageAnnotations at the end.
        writer.WriteStartObject(KdocWords.PageSize);
        KdocStyleJson.WriteSize(writer, page.Size);
        writer.WriteEndObject();
        if (page.Spread) writer.WriteBoolean(KdocWords.Spread, true);
        // Rotation is nullable. It is written only when it has a value, and ReadPage reads it back
        // with OptionalInteger, so a missing key stays null.
        if (page.Rotation is { } rotation) writer.WriteNumber(KdocWords.Rotation, rotation);
        KdocStyleJson.WritePaperMargin(writer, KdocWords.ConversionBleed, page.Bleed);
        KdocStyleJson.WritePaperMargin(writer, KdocWords.Pasteboard, page.Pasteboard);
        WriteOptionalString(writer, KdocWords.MasterPage, page.MasterPage);
        writer.WriteStartArray(KdocWords.HiddenMasterItems);
        foreach (var field in page.HiddenMasterItems) writer.WriteStringValue(field);
        writer.WriteEndArray();
        writer.WriteStartArray(KdocWords.Guides);
        foreach (var guide in page.Guides)
        {
            writer.WriteStartObject();
            writer.WriteString(KdocWords.Orientation, guide.Orientation.ToString());
            writer.WriteNumber(KdocWords.Position, KdocStyleJson.Round(guide.Position));
            // The guide's ColorName is stored under the Name key and read back from Name as the
            // third value of KdocGuide.
            if (guide.ColorName is not null) writer.WriteString(KdocWords.Name, guide.ColorName);
            if (guide.Locked) writer.WriteBoolean(KdocWords.Locked, true);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        WriteRenderControls(writer, page);
        // Die Seitenfüße
        writer.WriteStartArray(KdocWords.PageFooterItems);
        foreach (var footerItem in page.FooterItems)
        {
            writer.WriteStartObject();
            // Placement is always written as an enum name. Object style and stack order are
            // written only when they are set. Source object and XML id go through
            // WriteOptionalString.
            writer.WriteString(KdocWords.Placement, footerItem.Placement.ToString());
            if (footerItem.ObjectStyle is not null) writer.WriteString(KdocWords.ObjectStyle, footerItem.ObjectStyle);
            WriteOptionalString(writer, KdocWords.SourceObject, footerItem.SourceObject);
            WriteOptionalString(writer, KdocWords.XmlId, footerItem.XmlId);
            if (footerItem.StackOrder is { } stackOrder) writer.WriteNumber(KdocWords.StackOrder, stackOrder);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        // Die Fließtext-Verkettung
        writer.WriteStartArray(KdocWords.FlowLinks);
        foreach (var flowLink in page.FlowLinks)
        {
            writer.WriteStartObject();
            writer.WriteString(KdocWords.FlowObject, flowLink.FlowObject);
            // Each link pairs a flow object with its sequence number, and both are always written.
            writer.WriteNumber(KdocWords.SequenceNumber, flowLink.SequenceNumber);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        // Page objects are written before the annotation lists. ReadPage also reads the
        // annotations last.
        WriteObjects(writer, page.Objects);
        WritePageAnnotations(writer, page);
    });

    // ----- Die Anzeigen einer Seite -----

    /// <summary>Schreibt die Anmerkungen, Schwärzungen und Unterschriftsfelder einer Seite (je Liste nur, wenn
    /// welche da sind).</summary>
    private static void WritePageAnnotations(Utf8JsonWriter writer, KdocPage page)
    {
        // Writes into the page object that is already open. Each of the three lists gets a key
        // only when it has entries, which ReadPageAnnotations reads the same as an empty list.
        if (page.Annotations.Count > 0)
        {
            writer.WriteStartArray(KdocWords.Annotations);
            foreach (var annotation in page.Annotations)
            {
                writer.WriteStartObject();
                writer.WriteString(KdocWords.Kind, annotation.Kind.ToString());
                // The rectangle's corners are written as four properties directly on the
                // annotation entry, not as a nested object. The reader uses 0.0 for any that are
                // missing.
                WriteRect(writer, annotation.X0, annotation.Y0, annotation.X1, annotation.Y1);
                WriteOptionalString(writer, KdocWords.Contents, annotation.Contents);
                WriteOptionalString(writer, KdocWords.Author, annotation.Author);
                if (annotation.Color is { } color) KdocStyleJson.WriteColor(writer, KdocWords.Color, color);
                WriteOptionalString(writer, KdocWords.Id, annotation.Id);
                WriteOptionalString(writer, KdocWords.ReplyToId, annotation.ReplyToId);
                // QuadPoints and Vertices are flat number arrays. WriteNumbers leaves them out
                // when they are null or empty.
                WriteNumbers(writer, KdocWords.QuadPoints, annotation.QuadPoints);
                WriteNumbers(writer, KdocWords.Vertices, annotation.Vertices);
                WriteOptionalString(writer, KdocWords.RichContent, annotation.RichContent);
                WriteOptionalString(writer, KdocWords.State, annotation.State);
                WriteOptionalString(writer, KdocWords.StateModel, annotation.StateModel);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        if (page.RedactionMarks.Count > 0)
        {
            writer.WriteStartArray(KdocWords.RedactionMarks);
            foreach (var mark in page.RedactionMarks)
            {
                writer.WriteStartObject();
                WriteRect(writer, mark.X0, mark.Y0, mark.X1, mark.Y1);
                // The fill colour is written only when it is set, through the same
                // KdocStyleJson.WriteColor used for annotation colours.
                if (mark.FillColor is { } fillColor) KdocStyleJson.WriteColor(writer, KdocWords.FillColor, fillColor);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        if (page.SignatureFields.Count > 0)
        {
            writer.WriteStartArray(KdocWords.SignatureFields);
            foreach (var signatureField in page.SignatureFields)
            {
                writer.WriteStartObject();
                writer.WriteString(KdocWords.FieldName, signatureField.FieldName);
                WriteRect(writer, signatureField.X0, signatureField.Y0, signatureField.X1, signatureField.Y1);
                WriteOptionalString(writer, KdocWords.Reason, signatureField.Reason);
                WriteOptionalString(writer, KdocWords.Location, signatureField.Location);
                WriteOptionalString(writer, KdocWords.ContactInfo, signatureField.ContactInfo);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
    }

    /// <summary>Schreibt die Eckpunkte eines Rechtecks.</summary>
    private static void WriteRect(Utf8JsonWriter writer, double x0, double y0, double x1, double y1)
    {
        // Each corner is rounded through KdocStyleJson.Round, like the other coordinates in these
        // payloads.
        writer.WriteNumber(KdocWords.X0, KdocStyleJson.Round(x0));
        writer.WriteNumber(KdocWords.Y0, KdocStyleJson.Round(y0));
        writer.WriteNumber(KdocWords.X1, KdocStyleJson.Round(x1));
        writer.WriteNumber(KdocWords.Y1, KdocStyleJson.Round(y1));
    }

    /// <summary>Schreibt eine Zahlenliste (nur wenn sie Werte hat).</summary>
    private static void WriteNumbers(Utf8JsonWriter writer, string key, IReadOnlyList<double>? values)
    {
        // Both null and an empty list produce no key, so after reading the two cannot be told
        // apart.
        if (values is null || values.Count == 0) return;
        writer.WriteStartArray(key);
        foreach (var value in values) writer.WriteNumberValue(KdocStyleJson.Round(value));
        writer.WriteEndArray();
    }

    /// <summary>Liest die Anmerkungen, Schwärzungen und Unterschriftsfelder einer Seite.</summary>
    private static void ReadPageAnnotations(KdocJson node, KdocPage page)
    {
        // Missing corners become 0.0, and missing strings stay null, except the signature field
        // name, which becomes an empty string. The kind falls back to the enum default.
        foreach (var entry in node.Items(KdocWords.Annotations))
            page.Annotations.Add(new KdocAnnotation
            {
                Kind = entry.Enum<LayoutAnnotationKind>(KdocWords.Kind, default),
                X0 = entry.Number(KdocWords.X0, 0.0),
                Y0 = entry.Number(KdocWords.Y0, 0.0),
                X1 = entry.Number(KdocWords.X1, 0.0),
                Y1 = entry.Number(KdocWords.Y1, 0.0),
                Contents = entry.String(KdocWords.Contents),
                Author = entry.String(KdocWords.Author),
                Color = entry.Color(KdocWords.Color, false),
                Id = entry.String(KdocWords.Id),
                ReplyToId = entry.String(KdocWords.ReplyToId),
                QuadPoints = entry.Numbers(KdocWords.QuadPoints),
                Vertices = entry.Numbers(KdocWords.Vertices),
                RichContent = entry.String(KdocWords.RichContent),
                State = entry.String(KdocWords.State),
                StateModel = entry.String(KdocWords.StateModel),
            });
        foreach (var entry in node.Items(KdocWords.RedactionMarks))
            page.RedactionMarks.Add(new KdocRedactionMark
            {
                X0 = entry.Number(KdocWords.X0, 0.0),
                Y0 = entry.Number(KdocWords.Y0, 0.0),
                X1 = entry.Number(KdocWords.X1, 0.0),
                Y1 = entry.Number(KdocWords.Y1, 0.0),
                FillColor = entry.Color(KdocWords.FillColor, false),
            });
        foreach (var entry in node.Items(KdocWords.SignatureFields))
            page.SignatureFields.Add(new KdocSignatureField
            {
                FieldName = entry.String(KdocWords.FieldName) ?? string.Empty,
                X0 = entry.Number(KdocWords.X0, 0.0),
                Y0 = entry.Number(KdocWords.Y0, 0.0),
                X1 = entry.Number(KdocWords.X1, 0.0),
                Y1 = entry.Number(KdocWords.Y1, 0.0),
                Reason = entry.String(KdocWords.Reason),
                Location = entry.String(KdocWords.Location),
                ContactInfo = entry.String(KdocWords.ContactInfo),
            });
    }

    /// <summary>Liest eine Seite aus der JSON-Nutzlast.</summary>
    public static KdocPage ReadPage(KdocJson node)
    {
        // Rotation stays null unless the key is present. A missing MasterPage stays null. Spread
        // falls back to false.
        var page = new KdocPage
        {
            Size = ReadSize(node.Child(KdocWords.PageSize)),
            Spread = node.Boolean(KdocWords.Spread, false),
            Rotation = node.OptionalInteger(KdocWords.Rotation),
            Bleed = ReadPaperMargin(node.Child(KdocWords.ConversionBleed)),
            Pasteboard = ReadPaperMargin(node.Child(KdocWords.Pasteboard)),
            MasterPage = node.String(KdocWords.MasterPage),
        };
        foreach (var entry in node.Items(KdocWords.HiddenMasterItems))
            page.HiddenMasterItems.Add(ReadStringValue(entry) ?? string.Empty);
        foreach (var entry in node.Items(KdocWords.Guides))
        {
            // A missing position or orientation is reported on the entry. If Error returns, the
            // guide is still added with the fallback Vertical orientation and position 0.0, so the
            // list keeps one guide per entry.
            if (!entry.Has(KdocWords.Position)) entry.Error(KdocWords.PositionFehlt);
            if (!entry.Has(KdocWords.Orientation)) entry.Error(KdocWords.OrientationFehlt);
            page.Guides.Add(new KdocGuide(entry.Enum(KdocWords.Orientation, GuideOrientation.Vertical),
                entry.Number(KdocWords.Position, 0.0), entry.String(KdocWords.Name),
                entry.Boolean(KdocWords.Locked, false)));
        }
        // Render controls, footer items and flow links are read in the same order the writer
        // writes them, and each fills page in place.
        ReadRenderControls(node, page);
        ReadFooterItems(node, page);
        ReadFlowLinks(node, page);
        foreach (var entry in node.Items(KdocWords.MasterItemOverrides))
        {
            // Master item overrides are read like master page items: the entry's Name is the field
            // name, and ReadObject reads the object from the same entry.
            page.MasterItemOverrides.Add(new KdocMasterItem(entry.String(KdocWords.Name) ?? string.Empty, ReadObject(entry)));
        }
        foreach (var entry in node.Items(KdocWords.RegionObjects))
            page.Objects.Add(ReadObject(entry));
        ReadPageAnnotations(node, page);
        return page;
    }
}
