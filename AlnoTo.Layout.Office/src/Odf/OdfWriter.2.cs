/*
 * Turns a flow export (headings, paragraphs, tables, lists, images, page breaks and section
 * breaks) into an OpenDocument text package and returns it as bytes. WriteExport walks the items
 * in order and appends each item's content XML to one body string. Along the way a single
 * PackageBuilder collects the text and paragraph styles, heading levels, named styles, embedded
 * images, section master pages and bookmark names that this markup refers to. Only after the whole
 * body exists does Build render content.xml, styles.xml, meta.xml and the manifest from that
 * collected state and zip them with the images. Unsupported items, undecodable images and
 * unnumbered notes are reported in the unsupported list rather than thrown.
 */
using AlnoTo.Layout.Kdoc;
using AlnoTo.Layout.Formel;
using AlnoTo.Layout.Tabellen;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace AlnoTo.Layout.Office.Odf;

public static class OdfWriter {

    private const string OfficeNs = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    private const string TextNs = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    private const string TableNs = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
    private const string DrawNs = "urn:oasis:names:tc:opendocument:xmlns:drawing:1.0";
    private const string StyleNs = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
    private const string FoNs = "urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0";
    private const string SvgNs = "urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0";
    private const string XlinkNs = "http://www.w3.org/1999/xlink";
    private const string ManifestNs = "urn:oasis:names:tc:opendocument:xmlns:manifest:1.0";
    private const string MetaNs = "urn:oasis:names:tc:opendocument:xmlns:meta:1.0";
    private const string DcNs = "http://purl.org/dc/elements/1.1/";
    /// <summary>
    /// Passed to BuildZip as the package media type; the manifest's root entry spells out the same
    /// type literally.
    /// </summary>
    private const string MimeType = "application/vnd.oasis.opendocument.text";

    /// <summary>
    /// Conversion factors to centimetres for image frames: 72 points × CmPerPoint gives 2.54 cm,
    /// and 96 pixels × CmPerPixel gives 2.54 cm.
    /// </summary>
    private const double CmPerPoint = 0.035277777777777776;
    private const double CmPerPixel = 0.026458333333333334;
    /// <summary>
    /// Heading levels are clamped to 1..MaxHeadingLevel before use, so outline levels and
    /// Heading_20_N style names stay within 1 to 9.
    /// </summary>
    private const int MaxHeadingLevel = 9;
    /// <summary>
    /// List levels are clamped to 0..MaxListLevel. styles.xml declares MaxListLevel + 1 list level
    /// styles because ODF list levels count from 1.
    /// </summary>
    private const int MaxListLevel = 8;

    /// <summary>
    /// Overload that discards the list of skipped content.
    /// </summary>
    public static byte[] Write(FlowDocument document) => Write(document, out _);

    public static byte[] Write(FlowDocument document, out IReadOnlyList<string> unsupported) {
        ArgumentNullException.ThrowIfNull(document);
        return WriteExport(LayoutContentExport.FromFlow(document), out unsupported);
    }

    public static byte[] Write(LayoutDocument document, out IReadOnlyList<string> unsupported) {
        ArgumentNullException.ThrowIfNull(document);
        return WriteExport(LayoutContentExport.FromLayout(document), out unsupported);
    }

    /// <summary>
    /// Takes an already built export as it is; unlike the other overloads, this one makes no
    /// explicit null check.
    /// </summary>
    public static byte[] Write(FlowExportDocument export, out IReadOnlyList<string> unsupported)
        => WriteExport(export, out unsupported);

    static byte[] WriteExport(FlowExportDocument export, out IReadOnlyList<string> unsupported) {
        var items = export.Items;
        // A new builder is created per call and holds all style, media, bookmark and section state
        // for this one package.
        var builder = new PackageBuilder();
        builder.SetMetadata(export.Metadata);
        builder.SetSections(export.Sections);
        builder.SetPageSize(export.PageSize);
        builder.SetAnnotations(export.Annotations);
        // Notes are numbered once for all items up front. RunsWithNotes then only looks numbers
        // up, and the notes that got no number can be counted below.
        var noteNumbers = FlowDocumentLevel.NumberNotes(items, export.Annotations);
        builder.SetNoteNumbers(noteNumbers);
        builder.SetFramePages(export.FramePages);
        builder.SetCrossReferencePages(export.CrossReferencePages);
        var body = new StringBuilder();
        var skipped = new List<string>();

        // Items are written strictly in order. Each case appends its XML and may register styles,
        // media or master pages on the builder as a side effect.
        foreach (var item in items) {
            switch (item) {
                case FlowHeadingItem heading:
                    body.Append(Heading(heading, builder));
                    break;
                case FlowParagraphItem paragraph:
                    body.Append(Paragraph(paragraph.Runs, paragraph.LinkUrl, builder, paragraph));
                    break;
                case FlowTableItem table:
                    body.Append(Table(table, builder));
                    break;
                case FlowListItem list:
                    body.Append(List(list, builder));
                    break;
                case FlowPageBreakItem:
                    // The page break is an empty paragraph whose style is registered on first use
                    // and then reused.
                    body.Append($"<text:p text:style-name=\"{builder.PageBreakStyle()}\"/>");
                    break;
                case FlowImageItem image:
                    body.Append(Image(image, builder, skipped));
                    break;
                case FlowSectionBreakItem sectionBreak:
                    // Section index 0 yields no marker; later indices emit a paragraph that
                    // switches to that section's master page.
                    body.Append(builder.SectionMarker(sectionBreak.SectionIndex, sectionBreak.Section));
                    break;
                case FlowUnsupportedItem unsupportedItem:
                    // Unsupported items produce no markup; only their description is reported.
                    skipped.Add(unsupportedItem.Description);
                    break;
            }
        }

        // A note counts as dropped when it has no id or its id got no number from NumberNotes.
        // RunsWithNotes writes no note for number 0, so this count is the only trace of such
        // notes. With null annotations nothing is counted.
        var droppedNotes = export.Annotations == null
            ? 0
            : export.Annotations.Notes.Count(n => string.IsNullOrEmpty(n.Id) || !noteNumbers.ContainsKey(n.Id));
        if (droppedNotes > 0)
            skipped.Add(FlowDocumentLevel.VerwaisteNoteHinweis(droppedNotes));

        unsupported = skipped;
        // Build must come last, because generating the body is what fills the style, media and
        // master page tables that Build serialises.
        return builder.Build(body.ToString());
    }

    static string Heading(FlowHeadingItem heading, PackageBuilder builder) {
        // For example, level 0 becomes 1 and level 12 becomes 9. UseHeading records the level so
        // that Styles() defines heading styles up to it.
        var level = Math.Clamp(heading.Level, 1, MaxHeadingLevel);
        builder.UseHeading(level);
        // A heading without runs falls back to its plain Text as one unformatted run, so notes and
        // escaping go through the same path.
        var runsStr = new StringBuilder(RunsWithNotes(heading.Runs is { Count: > 0 } headingRuns ? headingRuns : [new FlowContentRun(heading.Text)], heading, builder));
        // Inside text:h the order is frame bookmark, then cross-reference bookmark, then
        // annotations, then the runs. Each bookmark name is emitted at most once across the
        // document.
        var pageBookmark = builder.CrossReferenceBookmark(heading);
        var annotations = builder.Annotations(heading);
        var frameBookmark = builder.FramePageBookmark(heading);
        // The default parent is the built-in heading style for the clamped level. A named
        // paragraph style on the item replaces it, and any paragraph properties turn it into an
        // automatic P-style derived from that parent.
        var styleName = builder.ParagraphStyleFor(heading, "Heading_20_" + level);
        return $"<text:h text:style-name=\"{EscapeAttr(styleName)}\" text:outline-level=\"{level}\">" +
               $"{frameBookmark}{pageBookmark}{annotations}{runsStr}</text:h>";
    }

    static string Paragraph(IReadOnlyList<FlowContentRun> runs, string? linkUrl, PackageBuilder builder, FlowContentItem? item = null) {
        // Without an item, runs are written plainly. With one, document notes anchored to the
        // item's frame are inserted at their offsets.
        var content = item == null
            ? string.Concat(runs.Select(run => Run(run, builder)))
            : RunsWithNotes(runs, item, builder);
        // The link wraps only the run content, and only when there is some, so no empty hyperlink
        // is written. Annotations, bookmarks and footnotes added below stay outside the link.
        if (linkUrl != null && content.Length > 0)
            content = $"<text:a xlink:type=\"simple\" xlink:href=\"{EscapeAttr(linkUrl)}\">{content}</text:a>";
        // Prepending in two steps gives the final order: frame bookmark, cross-reference bookmark,
        // annotations, then content. This matches the order Heading uses.
        if (item != null)
            content = builder.Annotations(item) + content;
        if (item != null)
            content = builder.FramePageBookmark(item) + builder.CrossReferenceBookmark(item) + content;
        // Per-paragraph footnotes carry their own numbers and are appended after all text, unlike
        // document notes, which sit at their offsets.
        if (item is FlowParagraphItem pi && pi.Footnotes is { Count: > 0 })
            content += Notes(pi.Footnotes, builder);
        // Paragraphs with an item default to the Standard parent. Without an item, no style
        // attribute is written at all.
        var styleName = item == null ? null : builder.ParagraphStyleFor(item, "Standard");
        return styleName == null
            ? "<text:p>" + content + "</text:p>"
            : $"<text:p text:style-name=\"{EscapeAttr(styleName)}\">{content}</text:p>";
    }

    /// Die Notenstellen liefert FlowDocumentLevel.PlaceMarks; hier wird der
    /// Index zurueck in die Note uebersetzt und an Run/NoteXml delegiert.
    static string RunsWithNotes(IReadOnlyList<FlowContentRun> runs, FlowContentItem item, PackageBuilder builder) {
        // Notes are looked up by the item's frame name. When none apply, the runs are written
        // exactly as in the plain path.
        var notes = builder.DocumentNotes(item);
        if (notes.Count == 0)
            return string.Concat(runs.Select(run => Run(run, builder)));
        var offsets = notes.Select(n => n.Anchor.Offset).ToList();
        var sb = new StringBuilder();
        // PlaceMarks splits the runs at the note offsets. Pieces with a negative MarkIndex are
        // text fragments, written with the original run's formatting but only the fragment's text.
        // Other pieces index into notes, which is why offsets is built in the same order as notes.
        foreach (var piece in FlowDocumentLevel.PlaceMarks(runs, offsets)) {
            if (piece.MarkIndex < 0) {
                sb.Append(Run(piece.Run with { Text = piece.Text }, builder));
            } else {
                var note = notes[piece.MarkIndex];
                // A number of 0 means NumberNotes gave this note no number, for example because
                // its id is missing or unknown. Such a note is left out here and counted as
                // dropped in WriteExport.
                var number = builder.NoteNumber(note);
                if (number > 0)
                    sb.Append(NoteXml(number, note.Text));
            }
        }
        return sb.ToString();
    }

    /// ODF-<text:note> mit text:note-class="footnote".
    static string NoteXml(int number, string? text) {
        // The invariant-formatted number serves both as the note id and as the visible citation;
        // number 3 gives text:id ftn3 and citation 3.
        var num = number.ToString(CultureInfo.InvariantCulture);
        return $"<text:note text:id=\"ftn{num}\" text:note-class=\"footnote\">" +
               $"<text:note-citation>{Escape(num)}</text:note-citation>" +
               $"<text:note-body><text:p>{Escape(text!)}</text:p></text:note-body></text:note>";
    }

    static string Notes(IReadOnlyList<(int number, string text)> notes, PackageBuilder builder) {
        // Writes the paragraph's own footnotes in list order, each with the number it carries.
        var sb = new StringBuilder();
        foreach (var (number, text) in notes)
            sb.Append(NoteXml(number, text));
        return sb.ToString();
    }

    static string Run(FlowContentRun run, PackageBuilder builder) {
        // Text is escaped first; all the wrapping below goes around this escaped content.
        var escaped = Escape(run.Text);
        // TextStyleFor returns the shared automatic style for this exact formatting, or null for
        // an unformatted run, in which case no span is written.
        var style = builder.TextStyleFor(run);
        var content = style == null ? escaped : $"<text:span text:style-name=\"{style}\">{escaped}</text:span>";
        var crossRefName = run.CrossReferenceName;
        // A run that names a known cross-reference target is replaced entirely by a page
        // reference, dropping its own text and style. The page number resolved now (stored index +
        // 1) is written as the reference's displayed value. The ref name must use the same
        // kdx19-ziel- prefix that CrossReferenceBookmark writes at the target.
        if (!string.IsNullOrEmpty(crossRefName) && builder.TryGetCrossReferencePage(crossRefName!, out var crossRefPage)) {
            var bookmarkName = "kdx19-ziel-" + crossRefName;
            content = "<text:bookmark-ref text:reference-format=\"page\" text:ref-name=\"" + EscapeAttr(bookmarkName) + "\">" +
                      crossRefPage.ToString(CultureInfo.InvariantCulture) + "</text:bookmark-ref>";
        }
        var runLinkUrl = run.RunLinkUrl;
        // The link wraps first and the anchor bookmark second, so a bookmark pair encloses the
        // link rather than sitting inside it.
        if (!string.IsNullOrEmpty(runLinkUrl))
            content = $"<text:a xlink:type=\"simple\" xlink:href=\"{EscapeAttr(runLinkUrl!)}\">{content}</text:a>";
        var anchor = run.Anchor;
        if (!string.IsNullOrEmpty(anchor))
            content = $"<text:bookmark-start text:name=\"{EscapeAttr(anchor!)}\"/>{content}<text:bookmark-end text:name=\"{EscapeAttr(anchor!)}\"/>";
        return content;
    }

    static string Table(FlowTableItem table, PackageBuilder builder) {
        var sb = new StringBuilder();
        // Tables are named Table1, Table2 and so on in the order they are written, and all of them
        // use the OdfTable style name.
        sb.Append($"<table:table table:name=\"{builder.NextTableName()}\" table:style-name=\"OdfTable\">");
        // A single repeated column declaration is written; at least one column is declared even
        // when Columns is 0.
        sb.Append($"<table:table-column table:number-columns-repeated=\"{Math.Max(1, table.Columns)}\"/>");
        var byPos = new Dictionary<(int Row, int Col), FlowTableCellItem>();
        // Cells are indexed by position. A later cell at the same position replaces an earlier
        // one, and positions with no cell become empty cells below.
        foreach (var cell in table.Cells)
            byPos[(cell.Row, cell.Col)] = cell;
        // Merge-Verankerung an (RowFrom, ColFrom); jede Position des Rechtecks
        // außer der Anker wird als <table:covered-table-cell/> ausgegeben.
        var anchor = new Dictionary<(int Row, int Col), (int ColSpan, int RowSpan)>();
        // Holds every position inside a merge rectangle except its anchor; the row loop checks
        // this set first.
        var covered = new HashSet<(int Row, int Col)>();
        foreach (var merge in table.Merges) {
            // Example: a merge from (1,1) to (2,3) anchors at (1,1) with ColSpan 3 and RowSpan 2,
            // and marks the other five positions as covered. When two merges start at the same
            // cell, the later span wins.
            anchor[(merge.RowFrom, merge.ColFrom)] = (merge.ColTo - merge.ColFrom + 1, merge.RowTo - merge.RowFrom + 1);
            for (var r = merge.RowFrom; r <= merge.RowTo; r++)
                for (var c = merge.ColFrom; c <= merge.ColTo; c++)
                    if (r != merge.RowFrom || c != merge.ColFrom)
                        covered.Add((r, c));
        }
        // Header rows are clamped to 0..Rows. The header wrapper opens before row 0 and closes
        // just before the first body row.
        var headerRows = Math.Clamp(table.HeaderRows, 0, table.Rows);
        if (headerRows > 0)
            sb.Append("<table:table-header-rows>");
        for (var row = 0; row < table.Rows; row++) {
            if (row == headerRows && headerRows > 0)
                sb.Append("</table:table-header-rows>");
            sb.Append("<table:table-row>");
            for (var col = 0; col < table.Columns; col++) {
                // A covered position emits only a placeholder, so every row still has Columns
                // entries and the spanned cells line up.
                if (covered.Contains((row, col))) {
                    sb.Append("<table:covered-table-cell/>");
                    continue;
                }
                // A position with no cell gets an empty run list and therefore a cell holding an
                // empty paragraph.
                var runs = byPos.TryGetValue((row, col), out var cell) ? cell.Runs : Array.Empty<FlowContentRun>();
                var inner = new StringBuilder();
                foreach (var run in runs)
                    inner.Append(Run(run, builder));
                var spanAttrs = "";
                // Span attributes are written only for spans larger than 1, so a 1×1 merge yields
                // an ordinary cell.
                if (anchor.TryGetValue((row, col), out var span)) {
                    if (span.ColSpan > 1)
                        spanAttrs += " table:number-columns-spanned=\"" + span.ColSpan.ToString(CultureInfo.InvariantCulture) + "\"";
                    if (span.RowSpan > 1)
                        spanAttrs += " table:number-rows-spanned=\"" + span.RowSpan.ToString(CultureInfo.InvariantCulture) + "\"";
                }
                sb.Append($"<table:table-cell office:value-type=\"string\"{spanAttrs}><text:p>");
                sb.Append(inner);
                sb.Append("</text:p></table:table-cell>");
            }
            sb.Append("</table:table-row>");
        }
        // When every row is a header row, the loop never reaches the closing check, so the wrapper
        // is closed here instead.
        if (headerRows >= table.Rows && headerRows > 0)
            sb.Append("</table:table-header-rows>");
        sb.Append("</table:table>");
        return sb.ToString();
    }

    static string List(FlowListItem list, PackageBuilder builder) {
        // These names must match the text:list-style definitions that Styles() writes.
        var styleName = list.Ordered ? "OdfNumberList" : "OdfBulletList";
        var sb = new StringBuilder();
        sb.Append($"<text:list text:style-name=\"{styleName}\">");
        var currentLevel = 0;
        for (var i = 0; i < list.Items.Count; i++) {
            // Levels are optional. A missing Levels list, or a list shorter than Items, gives
            // level 0, and values are clamped to 0..MaxListLevel.
            var itemLevel = list.Levels is { Count: > 0 } levels && i < levels.Count ? Math.Clamp(levels[i], 0, MaxListLevel) : 0;
            // Going deeper opens, per step, one wrapper list-item holding a nested list; going
            // shallower closes them again. For levels 0, 2, 1, the second item opens two nested
            // lists and the third closes one, so skipped levels produce wrapper items without a
            // paragraph.
            for (; currentLevel < itemLevel; currentLevel++)
                sb.Append($"<text:list-item><text:list text:style-name=\"{styleName}\">");
            for (; currentLevel > itemLevel; currentLevel--)
                sb.Append("</text:list></text:list-item>");
            sb.Append("<text:list-item><text:p>");
            // Formatted runs are used when ItemRuns has a non-empty entry for this index;
            // otherwise the plain Items string is escaped and written.
            if (list.ItemRuns is { Count: > 0 } itemRuns && i < itemRuns.Count && itemRuns[i].Count > 0) {
                foreach (var run in itemRuns[i])
                    sb.Append(Run(run, builder));
            }
            else {
                sb.Append(Escape(list.Items[i]));
            }
            sb.Append("</text:p></text:list-item>");
        }
        // Closes any nesting still open, so every wrapper list-item and nested list is balanced
        // before the outer list ends.
        for (; currentLevel > 0; currentLevel--)
            sb.Append("</text:list></text:list-item>");
        sb.Append("</text:list>");
        return sb.ToString();
    }

    /// Embed into Pictures/, reference via draw:frame with
    /// svg:width/svg:height derived from the given size or the image's pixel size.
    static string Image(FlowImageItem image, PackageBuilder builder, List<string> skipped) {
        // The pixel size is read first, so an image that cannot be decoded is reported and is
        // neither embedded nor referenced. Exception types other than the three caught ones
        // propagate.
        int pixelWidth, pixelHeight;
        try {
            (pixelWidth, pixelHeight) = AlnoTo.Imaging.Rasterbild.Masse(image.Bytes);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or ArgumentException) {
            skipped.Add("Image(undecodable)");
            return string.Empty;
        }

        var (href, frameName) = builder.AddImage(image.Bytes);
        // An explicit size in points wins per axis, for example a Width of 144 points gives 5.08
        // cm. Otherwise the pixel size is converted, so 96 pixels give 2.54 cm.
        var widthCm = image.Width > 0 ? image.Width * CmPerPoint : pixelWidth * CmPerPixel;
        var heightCm = image.Height > 0 ? image.Height * CmPerPoint : pixelHeight * CmPerPixel;
        // The 0.01 cm floor keeps each frame dimension positive even for a zero size.
        widthCm = Math.Max(0.01, widthCm);
        heightCm = Math.Max(0.01, heightCm);
        var width = widthCm.ToString("0.###", CultureInfo.InvariantCulture);
        var height = heightCm.ToString("0.###", CultureInfo.InvariantCulture);

        // The frame is anchored to its own paragraph. The href is the package-relative Pictures
        // path returned by AddImage, which makes the image embedded rather than linked.
        return "<text:p><draw:frame draw:name=\"" + frameName + "\" text:anchor-type=\"paragraph\" " +
               $"svg:width=\"{width}cm\" svg:height=\"{height}cm\" draw:z-index=\"0\">" +
               "<draw:image xlink:href=\"" + EscapeAttr(href) + "\" xlink:type=\"simple\" " +
               "xlink:show=\"embed\" xlink:actuate=\"onLoad\"/></draw:frame></text:p>";
    }

    /// <summary>
    /// The escaping, colour, declaration and zip helpers are shared with the other ODF writers
    /// through OdfShared.
    /// </summary>
    static string Escape(string text) => OdfShared.Escape(text);

    static string EscapeAttr(string value) => OdfShared.EscapeAttr(value);

    static string HexColor(IReadOnlyList<double> rgb) => OdfShared.HexColor(rgb);

    static string Declaration() => OdfShared.Declaration();

    private sealed class PackageBuilder {
        /// <summary>
        /// Text styles keyed by their property string, so runs with identical formatting share one
        /// T-style name.
        /// </summary>
        private readonly Dictionary<string, string> _textStyles = new(StringComparer.Ordinal);
        /// <summary>
        /// Embedded images in insertion order, each with package path, bytes and media type. Both
        /// the manifest and the zip are built from this list.
        /// </summary>
        private readonly List<(string RelPath, byte[] Bytes, string MediaType)> _media = [];
        /// <summary>
        /// Automatic paragraph styles keyed by parent, properties and an extra tag joined with \x1;
        /// the values are P-style names.
        /// </summary>
        private readonly Dictionary<string, string> _paragraphStyles = new(StringComparer.Ordinal);
        /// <summary>
        /// The first section supplies the default page layout Pm1; an empty list falls back to the
        /// page size.
        /// </summary>
        private IReadOnlyList<FlowSectionRange> _sections = Array.Empty<FlowSectionRange>();
        /// <summary>
        /// Heading levels actually used. The sorted set gives the highest level directly when
        /// Styles() decides how many heading styles to define.
        /// </summary>
        private readonly SortedSet<int> _headingLevels = [];
        private int _textStyleCounter;
        private int _imageCounter;
        private int _tableCounter;
        private int _paragraphStyleCounter;
        private FlowExportMetadata? _metadata;
        private PageSize? _pageSize;
        private FlowAnnotations? _annotations;
        /// <summary>
        /// Prefixed bookmark names already emitted, so each target gets a single bookmark even when
        /// several items carry the same name.
        /// </summary>
        private readonly HashSet<string> _framePageBookmarksWritten = new(StringComparer.Ordinal);
        private readonly HashSet<string> _crossReferenceBookmarksWritten = new(StringComparer.Ordinal);
        /// <summary>
        /// Starts out empty so that NoteNumber returns 0 instead of failing if no numbers were set.
        /// </summary>
        private IReadOnlyDictionary<string, int> _noteNumbers = new Dictionary<string, int>(0, StringComparer.Ordinal);
        /// <summary>
        /// Name of the page-break paragraph style, filled on first request.
        /// </summary>
        private string? _pageBreakStyle;
        /// <summary>
        /// Maps each named paragraph style from its display name to the style name used in the XML.
        /// </summary>
        private readonly Dictionary<string, string> _namedStyles = new(StringComparer.Ordinal);
        /// <summary>
        /// Zero-based page indices keyed by frame name and by cross-reference target name. Null
        /// means no page data, in which case no bookmarks or page references are written.
        /// </summary>
        private IReadOnlyDictionary<string, int>? _framePages;
        private IReadOnlyDictionary<string, int>? _crossReferencePages;

        public string TextStyleFor(FlowContentRun run) {
            // Example: the first bold run registers T1, a later bold run reuses T1, and a bold
            // italic run gets T2.
            var properties = TextProperties(run);
            if (properties.Length == 0)
                return null;
            if (_textStyles.TryGetValue(properties, out var existing))
                return existing;
            var name = $"T{++_textStyleCounter}";
            _textStyles[properties] = name;
            return name;
        }

        /// <summary>
        /// Each call consumes a number, so table names are unique within one package.
        /// </summary>
        public string NextTableName() => $"Table{++_tableCounter}";

        public void SetMetadata(FlowExportMetadata metadata) => _metadata = metadata;
        public void SetFramePages(IReadOnlyDictionary<string, int> framePages) => _framePages = framePages;
        public void SetCrossReferencePages(IReadOnlyDictionary<string, int> crossReferencePages) => _crossReferencePages = crossReferencePages;

        /// Setzt je Name hoechstens ein Lesezeichen.
        static string PointBookmark(string? name, IReadOnlyDictionary<string, int>? pages, HashSet<string> written, string prefix) {
            // Emits nothing without a name or without page data. Otherwise HashSet.Add decides:
            // only the first call for a given prefixed name writes a bookmark, and later calls
            // return an empty string.
            if (string.IsNullOrEmpty(name) || pages == null)
                return "";
            var bookmark = prefix + name;
            return written.Add(bookmark)
                ? "<text:bookmark text:name=\"" + EscapeAttr(bookmark) + "\"/>"
                : "";
        }
        /// <summary>
        /// The kdx19-kommentar- prefix must match the name Annotations uses in its page reference.
        /// </summary>
        public string FramePageBookmark(FlowContentItem item)
            => PointBookmark(item.FrameName, _framePages, _framePageBookmarksWritten, "kdx19-kommentar-");
        public string CrossReferenceBookmark(FlowContentItem item)
            => PointBookmark(item.CrossReferenceTargetName, _crossReferencePages, _crossReferenceBookmarksWritten, "kdx19-ziel-");
        public bool TryGetFramePage(string frameName, out int pageNumber)
            => TryGetPage(_framePages, frameName, out pageNumber);
        public bool TryGetCrossReferencePage(string name, out int pageNumber)
            => TryGetPage(_crossReferencePages, name, out pageNumber);
        static bool TryGetPage(IReadOnlyDictionary<string, int>? pages, string name, out int pageNumber) {
            // Stored values are zero-based page indices, so index 0 gives page 1. Without data, or
            // for an unknown name, the result is false with page 0.
            if (pages != null && pages.TryGetValue(name, out var index)) {
                pageNumber = index + 1;
                return true;
            }
            pageNumber = 0;
            return false;
        }
        public void SetSections(IReadOnlyList<FlowSectionRange> sections) => _sections = sections;

        public void SetPageSize(PageSize? pageSize) => _pageSize = pageSize;
        public void SetAnnotations(FlowAnnotations? annotations) => _annotations = annotations;
        public void SetNoteNumbers(IReadOnlyDictionary<string, int> noteNumbers) => _noteNumbers = noteNumbers;

        /// <summary>
        /// Returns the notes anchored to the item's frame name, in the order
        /// FlowDocumentLevel.NotesFor gives them.
        /// </summary>
        public IReadOnlyList<FlowNote> DocumentNotes(FlowContentItem item)
            => FlowDocumentLevel.NotesFor(_annotations, item.FrameName);

        /// <summary>
        /// Returns 0 for notes without an id or with an id that NumberNotes did not number; callers
        /// treat 0 as no note.
        /// </summary>
        public int NoteNumber(FlowNote note)
            => !string.IsNullOrEmpty(note.Id) && _noteNumbers.TryGetValue(note.Id!, out var number)
                ? number
                : 0;

        public void UseHeading(int level) => _headingLevels.Add(level);

        public string UseNamedStyle(string name) {
            // Each display name maps to one style name, for example "Body Text" becomes
            // "Body_20_Text". Styles() later writes a definition for each of these names.
            if (_namedStyles.TryGetValue(name, out var existing))
                return existing;
            var styleName = StyleName(name);
            _namedStyles[name] = styleName;
            return styleName;
        }

        /// Seitenwechsel als eigener Absatz mit `fo:break-before="page"`.
        public string PageBreakStyle() {
            // Because ParagraphProperties produces the same trimmed string for an item whose only
            // property is BreakBefore, such an item without a named style maps to this same
            // P-style.
            _pageBreakStyle ??= RegisterParagraphStyle("Standard", """fo:break-before="page" """.Trim());
            return _pageBreakStyle;
        }

        public string ParagraphStyleFor(FlowContentItem item, string parent) {
            // A named style on the item replaces the given parent and is also recorded for
            // styles.xml.
            var style = !string.IsNullOrEmpty(item.ParagraphStyleName)
                ? UseNamedStyle(item.ParagraphStyleName!)
                : parent;
            var properties = ParagraphProperties(item);
            // Without properties, the item refers to the parent or named style directly. With
            // properties, an automatic style derived from it is registered, deduplicated by parent
            // and property string.
            return properties.Length == 0 ? style : RegisterParagraphStyle(style, properties);
        }

        /// master-page-name haengt am style:style, nicht am <text:p>.
        string RegisterParagraphStyle(string parent, string properties, string? extra = null, string? masterPageName = null) {
            // The \x1 separator lets Content() split the key back into parent and properties. The
            // extra tag only keeps otherwise equal styles apart, as section markers need one style
            // per master page. A master page is recorded only when the style is first created.
            var key = parent + "\x1" + properties + "\x1" + (extra ?? "");
            if (_paragraphStyles.TryGetValue(key, out var existing))
                return existing;
            var name = $"P{++_paragraphStyleCounter}";
            _paragraphStyles[key] = name;
            if (masterPageName != null)
                _paragraphStyleMasterPage[name] = masterPageName;
            return name;
        }

        public string SectionMarker(int sectionIndex, FlowSection section) {
            // Section 0 uses the default master page Standard, whose layout Pm1 comes from the
            // first section, so it needs no marker.
            if (sectionIndex <= 0)
                return string.Empty;
            if (!_sectionMasterPage.TryGetValue(sectionIndex, out var masterName)) {
                // New sections get numbered master pages starting at 2, since 1 is the default.
                // The first new section gets Standard2 on layout Pm2, the next Standard3 on Pm3,
                // and a repeated section index reuses its master page.
                var layoutNumber = _extraMasterPages.Count + 2;
                masterName = "Standard" + layoutNumber.ToString(CultureInfo.InvariantCulture);
                var layoutName = "Pm" + layoutNumber.ToString(CultureInfo.InvariantCulture);
                _extraMasterPages.Add((layoutName, masterName, section));
                _sectionMasterPage[sectionIndex] = masterName;
            }
            // The marker is an empty paragraph whose automatic style carries master-page-name,
            // which switches the page layout from that point on.
            var styleName = RegisterParagraphStyle("Standard", "", "abschnitt:" + masterName, masterName);
            return "<text:p text:style-name=\"" + styleName + "\"/>";
        }

        /// <summary>
        /// The attributes are checked in a fixed order, so equal settings give equal strings and
        /// share one registered style.
        /// </summary>
        static string ParagraphProperties(FlowContentItem item) {
            var sb = new StringBuilder();
            var breaks = item.Breaks;
            if (breaks != null) {
                if (breaks.KeepWithNext)
                    sb.Append("""fo:keep-with-next="always" """);
                if (breaks.KeepTogether)
                    sb.Append("""fo:keep-together="always" """);
                if (breaks.BreakBefore)
                    sb.Append("""fo:break-before="page" """);
                if (breaks.BreakAfter)
                    sb.Append("""fo:break-after="page" """);
                // A minimum number of lines kept together is written as equal widows and orphans
                // values, so 3 gives fo:widows="3" fo:orphans="3". A value of 1 or less writes
                // nothing.
                if (breaks.MinLinesTogether > 1) {
                    var lines = breaks.MinLinesTogether.ToString(CultureInfo.InvariantCulture);
                    sb.Append($"fo:widows=\"{lines}\" fo:orphans=\"{lines}\" ");
                }
            }
            var spacing = item.LineSpacing;
            if (spacing != null && spacing.Rule != LineSpacingRule.None) {
                switch (spacing.Rule) {
                    case LineSpacingRule.Exact:
                        sb.Append($"fo:line-height=\"{Pt(spacing.Value)}\" ");
                        break;
                    case LineSpacingRule.Minimum:
                        sb.Append($"style:line-height-at-least=\"{Pt(spacing.Value)}\" ");
                        break;
                    case LineSpacingRule.Multiple: {
                        // Multiple spacing becomes a whole-number percentage, so 1.5 gives 150%.
                        var percent = (int)Math.Round(spacing.Value * 100, MidpointRounding.AwayFromZero);
                        sb.Append($"fo:line-height=\"{percent.ToString(CultureInfo.InvariantCulture)}%\" ");
                        break;
                    }
                }
            }
            // Spacing and indents are written only when positive, while the first-line indent is
            // written for any non-zero value, so negative indents pass through.
            if (item.SpaceBefore > 0)
                sb.Append($"fo:margin-top=\"{Pt(item.SpaceBefore)}\" ");
            if (item.SpaceAfter > 0)
                sb.Append($"fo:margin-bottom=\"{Pt(item.SpaceAfter)}\" ");
            if (item.LeftIndent > 0)
                sb.Append($"fo:margin-left=\"{Pt(item.LeftIndent)}\" ");
            if (item.RightIndent > 0)
                sb.Append($"fo:margin-right=\"{Pt(item.RightIndent)}\" ");
            if (item.FirstLineIndent != 0)
                sb.Append($"fo:text-indent=\"{Pt(item.FirstLineIndent)}\" ");
            // Left and unknown alignments write nothing and keep the parent's alignment; Right
            // maps to end.
            var align = item.Alignment switch {
                TextAlignment.Center => "center",
                TextAlignment.Right => "end",
                TextAlignment.Justified => "justify",
                _ => null
            };
            if (align != null)
                sb.Append($"fo:text-align=\"{align}\" ");
            return sb.ToString().Trim();
        }

        public string Annotations(FlowContentItem item) {
            // Comments are tied to items through the frame name; without annotations or a frame
            // name nothing is written.
            if (_annotations is null || string.IsNullOrEmpty(item.FrameName))
                return "";
            var sb = new StringBuilder();
            var frame = item.FrameName!;
            // Writes every comment whose anchor frame equals this item's frame, in the order of
            // the Comments collection.
            foreach (var comment in _annotations.Comments.Where(c => c.Anchor.FrameName == frame)) {
                sb.Append("<office:annotation>");
                sb.Append("<dc:creator>").Append(Escape(comment.Author)).Append("</dc:creator>");
                var timestamp = comment.Timestamp;
                if (!string.IsNullOrEmpty(timestamp))
                    sb.Append("<dc:date>").Append(Escape(timestamp!)).Append("</dc:date>");
                sb.Append("<text:p>");
                var replyTo = comment.ReplyTo;
                // Reply target and resolved state are written as escaped text around the comment
                // body; a reply to c1 starts with "[Antwort auf c1] ".
                if (!string.IsNullOrEmpty(replyTo))
                    sb.Append(Escape("[Antwort auf " + replyTo + "] "));
                sb.Append(Escape(comment.Text));
                if (comment.Resolved)
                    sb.Append(Escape(" [erledigt]"));
                // The page reference points at the bookmark that FramePageBookmark writes with the
                // same kdx19-kommentar- prefix, and shows the page number known now as its value.
                if (TryGetFramePage(frame, out var framePage)) {
                    var bookmarkName = "kdx19-kommentar-" + frame;
                    sb.Append(" (S. <text:bookmark-ref text:reference-format=\"page\" text:ref-name=\"")
                        .Append(EscapeAttr(bookmarkName))
                        .Append("\">")
                        .Append(framePage.ToString(CultureInfo.InvariantCulture))
                        .Append("</text:bookmark-ref>)");
                }
                sb.Append("</text:p></office:annotation>");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Formats with up to three decimals and no grouping, so 12.34567 gives "12.346pt" and 56
        /// gives "56pt".
        /// </summary>
        private static string Pt(double points)
            => points.ToString("0.###", CultureInfo.InvariantCulture) + "pt";

        /// <summary>
        /// Spaces are encoded the ODF way, so "Heading 1" becomes "Heading_20_1". This is why
        /// Styles() can recognise named styles that match built-in headings.
        /// </summary>
        private static string StyleName(string name) => name.Replace(" ", "_20_", StringComparison.Ordinal);

        /// Bettet das Bild unter Pictures/ ein; Endung und Media-Type
        /// kommen aus dem Sniff.
        public (string RelPath, string Name) AddImage(ReadOnlyMemory<byte> bytes) {
            // The extension and media type come from the sniffed bytes. The number n is shared by
            // the path Pictures/image{n}.{ext} and the frame name Image{n}, so the second image is
            // Image2.
            var sniff = SniffImage(bytes.Span);
            var ext = sniff.Extension;
            var mediaType = sniff.MediaType;
            var n = ++_imageCounter;
            var relPath = $"Pictures/image{n}.{ext}";
            // ToArray copies the bytes, so the builder holds its own array for the zip.
            _media.Add((relPath, bytes.ToArray(), mediaType));
            return (relPath, $"Image{n}");
        }

        public byte[] Build(string body) {
            // Every part is rendered from the builder's state at the moment of the call, which is
            // why the body must be complete first.
            var extraEntries = new (string EntryPath, string Xml)[] {
                ("META-INF/manifest.xml", Manifest()),
                ("content.xml", Content(body)),
                ("styles.xml", Styles()),
                ("meta.xml", Meta())
            };
            // Only path and bytes go to the zip; the media types are used by the manifest.
            var media = _media.Select(m => (m.RelPath, m.Bytes)).ToArray();
            return OdfShared.BuildZip(MimeType, extraEntries, media);
        }

        private string Content(string body) {
            var sb = new StringBuilder();
            sb.Append(Declaration());
            sb.Append("<office:document-content");
            sb.Append(" xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\"");
            sb.Append(" xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\"");
            sb.Append(" xmlns:table=\"urn:oasis:names:tc:opendocument:xmlns:table:1.0\"");
            sb.Append(" xmlns:draw=\"urn:oasis:names:tc:opendocument:xmlns:drawing:1.0\"");
            sb.Append(" xmlns:style=\"urn:oasis:names:tc:opendocument:xmlns:style:1.0\"");
            sb.Append(" xmlns:fo=\"urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0\"");
            sb.Append(" xmlns:svg=\"urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0\"");
            sb.Append(" xmlns:xlink=\"http://www.w3.org/1999/xlink\"");
            sb.Append(" xmlns:dc=\"http://purl.org/dc/elements/1.1/\"");
            sb.Append(" office:version=\"1.2\">");
            sb.Append("<office:automatic-styles>");
            // Each text style's dedup key is its attribute string, written directly into
            // text-properties.
            foreach (var (properties, name) in _textStyles) {
                sb.Append($"<style:style style:name=\"{name}\" style:family=\"text\">");
                sb.Append($"<style:text-properties {properties}/>");
                sb.Append("</style:style>");
            }
            // Split recovers the parent (part 0) and the properties (part 1); the extra tag in
            // part 2 is not written.
            foreach (var (key, name) in _paragraphStyles) {
                var parts = key.Split('\x1');
                sb.Append($"<style:style style:name=\"{name}\" style:family=\"paragraph\" ");
                sb.Append($"style:parent-style-name=\"{EscapeAttr(parts[0])}\"");
                // Only section marker styles have an entry here, and it is the attribute that
                // switches the master page.
                if (_paragraphStyleMasterPage.TryGetValue(name, out var parentMaster))
                    sb.Append($" style:master-page-name=\"{EscapeAttr(parentMaster)}\"");
                sb.Append(">");
                // Styles without properties, such as section markers, get no paragraph-properties
                // element.
                if (parts[1].Length > 0)
                    sb.Append($"<style:paragraph-properties {parts[1]}/>");
                sb.Append("</style:style>");
            }
            sb.Append("</office:automatic-styles>");
            sb.Append("<office:body><office:text>");
            sb.Append(body);
            sb.Append("</office:text></office:body>");
            sb.Append("</office:document-content>");
            return sb.ToString();
        }

        private string Styles() {
            var sb = new StringBuilder();
            sb.Append(Declaration());
            sb.Append("<office:document-styles");
            sb.Append(" xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\"");
            sb.Append(" xmlns:style=\"urn:oasis:names:tc:opendocument:xmlns:style:1.0\"");
            sb.Append(" xmlns:fo=\"urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0\"");
            sb.Append(" xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\"");
            sb.Append(" xmlns:table=\"urn:oasis:names:tc:opendocument:xmlns:table:1.0\"");
            sb.Append(" xmlns:svg=\"urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0\"");
            sb.Append(" office:version=\"1.2\">");
            sb.Append("<office:styles>");
            // Standard is always defined, because it is the fallback parent for paragraphs, named
            // styles and page-break and section styles.
            sb.Append("<style:style style:name=\"Standard\" style:family=\"paragraph\" style:class=\"text\"/>");
            // Heading styles 1 to 6 are always defined, and more are added only up to the highest
            // level used, so a level 8 heading defines styles 1 to 8.
            var maxHeading = Math.Max(6, _headingLevels.Count > 0 ? _headingLevels.Max : 6);
            foreach (var (name, styleName) in _namedStyles) {
                // Names that match a style defined here already use that definition.
                if (styleName == "Standard" || Enumerable.Range(1, maxHeading).Any(l => styleName == $"Heading_20_{l}"))
                    continue;
                sb.Append($"<style:style style:name=\"{EscapeAttr(styleName)}\" " +
                          $"style:display-name=\"{EscapeAttr(name)}\" style:family=\"paragraph\" " +
                          "style:parent-style-name=\"Standard\" style:class=\"text\"/>");
            }
            for (var level = 1; level <= maxHeading; level++) {
                // Font sizes shrink from 18 pt at level 1 to 12 pt at level 5; level 6 and deeper
                // use 11 pt.
                var fontSize = level switch { 1 => 18, 2 => 16, 3 => 14, 4 => 13, 5 => 12, _ => 11 };
                sb.Append($"<style:style style:name=\"Heading_20_{level}\" " +
                          $"style:display-name=\"Heading {level}\" style:family=\"paragraph\" " +
                          "style:parent-style-name=\"Standard\" style:class=\"text\" " +
                          $"style:default-outline-level=\"{level}\">");
                sb.Append($"<style:text-properties fo:font-size=\"{fontSize}pt\" fo:font-weight=\"bold\"/>");
                sb.Append("</style:style>");
            }
            sb.Append("</office:styles>");
            sb.Append("<text:list-style style:name=\"OdfBulletList\">");
            // Nine levels cover list levels 0..MaxListLevel. Bullets cycle every three levels:
            // levels 1, 4 and 7 use •, levels 2, 5 and 8 use ◦, and levels 3, 6 and 9 use ▪.
            for (var level = 1; level <= MaxListLevel + 1; level++) {
                var bullet = (level % 3) switch { 1 => "•", 2 => "◦", _ => "▪" };
                sb.Append($"<text:list-level-style-bullet text:level=\"{level.ToString(CultureInfo.InvariantCulture)}\" " +
                          $"text:bullet-char=\"{bullet}\"/>");
            }
            sb.Append("</text:list-style>");
            sb.Append("<text:list-style style:name=\"OdfNumberList\">");
            for (var level = 1; level <= MaxListLevel + 1; level++) {
                // Number formats cycle the same way: 1 at levels 1, 4 and 7, a at levels 2, 5 and
                // 8, and i at levels 3, 6 and 9, each followed by a dot.
                var numFormat = (level % 3) switch { 1 => "1", 2 => "a", _ => "i" };
                sb.Append($"<text:list-level-style-number text:level=\"{level.ToString(CultureInfo.InvariantCulture)}\" " +
                          $"style:num-suffix=\".\" style:num-format=\"{numFormat}\"/>");
            }
            sb.Append("</text:list-style>");
            // Pm1 and master page Standard come from the first section, or from the page size when
            // there is no section. Each master page registered by SectionMarker adds its own
            // layout and master, in creation order.
            var pageBase = new StringBuilder(PageLayout(_sections.Count > 0 ? _sections[0].Section : null, "Pm1"));
            var masterBase = new StringBuilder("<style:master-page style:name=\"Standard\" style:page-layout-name=\"Pm1\"/>");
            foreach (var (layoutName, masterName, section) in _extraMasterPages) {
                pageBase.Append(PageLayout(section, layoutName));
                masterBase.Append($"<style:master-page style:name=\"{EscapeAttr(masterName)}\" " +
                                  $"style:page-layout-name=\"{EscapeAttr(layoutName)}\"/>");
            }
            sb.Append("<office:automatic-styles>").Append(pageBase).Append("</office:automatic-styles>");
            sb.Append("<office:master-styles>").Append(masterBase).Append("</office:master-styles>");
            sb.Append("</office:document-styles>");
            return sb.ToString();
        }

        private string PageLayout(FlowSection? section, string layoutName) {
            // Default geometry in points. When there is no section, a page size set on the builder
            // replaces only the width and height.
            var widthPt = 595.276;
            var heightPt = 841.89;
            var marginTop = 56.0;
            var marginRight = 56.0;
            var marginBottom = 56.0;
            var marginLeft = 56.0;
            var columnCount = 1;
            var columnGutter = 12.0;
            // A section replaces every value, including the margins and columns.
            if (section is not null) {
                widthPt = section.PageSize.WidthPoints;
                heightPt = section.PageSize.HeightPoints;
                marginTop = section.MarginTop;
                marginRight = section.MarginRight;
                marginBottom = section.MarginBottom;
                marginLeft = section.MarginLeft;
                columnCount = section.ColumnCount;
                columnGutter = section.ColumnGutter;
            }
            else if (_pageSize is { } pageSize) {
                widthPt = pageSize.WidthPoints;
                heightPt = pageSize.HeightPoints;
            }
            var sb = new StringBuilder();
            sb.Append($"<style:page-layout style:name=\"{EscapeAttr(layoutName)}\">");
            // Orientation is derived from the size: landscape only when the width exceeds the
            // height, so a square page is portrait.
            sb.Append($"<style:page-layout-properties " +
                      $"fo:page-width=\"{Pt(widthPt)}\" fo:page-height=\"{Pt(heightPt)}\" " +
                      $"fo:margin-top=\"{Pt(marginTop)}\" fo:margin-right=\"{Pt(marginRight)}\" " +
                      $"fo:margin-bottom=\"{Pt(marginBottom)}\" fo:margin-left=\"{Pt(marginLeft)}\" " +
                      $"style:print-orientation=\"{(widthPt > heightPt ? "landscape" : "portrait")}\">");
            // A column element is written only for more than one column, so the gutter is ignored
            // for single-column pages.
            if (columnCount > 1) {
                sb.Append($"<style:columns fo:column-count=\"{columnCount.ToString(CultureInfo.InvariantCulture)}\" " +
                          $"fo:column-gap=\"{Pt(columnGutter)}\"/>");
            }
            sb.Append("</style:page-layout-properties></style:page-layout>");
            return sb.ToString();
        }

        private string Meta() {
            var sb = new StringBuilder();
            sb.Append(Declaration());
            sb.Append("<office:document-meta");
            sb.Append(" xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\"");
            sb.Append(" xmlns:meta=\"urn:oasis:names:tc:opendocument:xmlns:meta:1.0\"");
            sb.Append(" xmlns:dc=\"http://purl.org/dc/elements/1.1/\"");
            sb.Append(" office:version=\"1.2\">");
            // The generator element is always written, even when no metadata was set.
            sb.Append("<office:meta><meta:generator>Wellavik.PDFTools</meta:generator>");
            // Each field is written only when non-empty. Creator falls back to Author only when
            // LastModifiedBy is null; an empty LastModifiedBy writes no creator.
            if (_metadata is { } meta) {
                Element(sb, "dc:title", meta.Title);
                Element(sb, "meta:initial-creator", meta.Author);
                Element(sb, "dc:creator", meta.LastModifiedBy ?? meta.Author);
                Element(sb, "dc:subject", meta.Subject);
                Element(sb, "dc:description", meta.Comments);
                Element(sb, "meta:keyword", meta.Keywords);
                // Dates are converted to UTC and written to the second, without fraction or zone
                // suffix.
                if (meta.Created is { } created)
                    Element(sb, "meta:creation-date", created.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
                if (meta.Modified is { } modified)
                    Element(sb, "dc:date", modified.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
                // Fields without a native ODF element become named user-defined entries.
                UserField(sb, "Company", meta.Company);
                UserField(sb, "Category", meta.Category);
                UserField(sb, "ContentStatus", meta.ContentStatus);
            }
            sb.Append("</office:meta>");
            sb.Append("</office:document-meta>");
            return sb.ToString();
        }

        private static void Element(StringBuilder xml, string name, string? value) {
            // Null and empty values produce no element at all rather than an empty one.
            if (!string.IsNullOrEmpty(value))
                xml.Append('<').Append(name).Append('>').Append(Escape(value!)).Append("</").Append(name).Append('>');
        }

        private static void UserField(StringBuilder xml, string name, string? value) {
            if (!string.IsNullOrEmpty(value))
                xml.Append($"<meta:user-defined meta:name=\"{EscapeAttr(name)}\">").Append(Escape(value!)).Append("</meta:user-defined>");
        }

        private string Manifest() {
            var sb = new StringBuilder();
            sb.Append(Declaration());
            sb.Append("<manifest:manifest xmlns:manifest=\"urn:oasis:names:tc:opendocument:xmlns:manifest:1.0\" manifest:version=\"1.2\">");
            // The root entry plus the three XML parts are always listed.
            sb.Append("<manifest:file-entry manifest:full-path=\"/\" manifest:version=\"1.2\" manifest:media-type=\"application/vnd.oasis.opendocument.text\"/>");
            sb.Append("<manifest:file-entry manifest:full-path=\"content.xml\" manifest:media-type=\"text/xml\"/>");
            sb.Append("<manifest:file-entry manifest:full-path=\"styles.xml\" manifest:media-type=\"text/xml\"/>");
            sb.Append("<manifest:file-entry manifest:full-path=\"meta.xml\" manifest:media-type=\"text/xml\"/>");
            // One entry per embedded image, with the media type sniffed in AddImage.
            foreach (var (relPath, _, mediaType) in _media)
                sb.Append($"<manifest:file-entry manifest:full-path=\"{EscapeAttr(relPath)}\" " +
                          $"manifest:media-type=\"{mediaType}\"/>");
            sb.Append("</manifest:manifest>");
            return sb.ToString();
        }

        /// <summary>
        /// The result is both the style's attribute list and the dedup key in _textStyles, so the
        /// fixed order of the checks matters; an empty string means the run needs no style.
        /// </summary>
        static string TextProperties(FlowContentRun run) {
            var sb = new StringBuilder();
            if (run.Bold)
                sb.Append("""fo:font-weight="bold" """);
            if (run.Italic)
                sb.Append("""fo:font-style="italic" """);
            if (run.Underline)
                sb.Append("""style:text-underline-style="solid" style:text-underline-width="auto" style:text-underline-color="font-color" """);
            var color = run.Color;
            // Colours need at least three components; shorter lists are ignored.
            if (color is { Count: >= 3 })
                sb.Append($"fo:color=\"{HexColor(color)}\" ");
            if (run.FontSize > 0) {
                var size = run.FontSize.ToString("0.###", CultureInfo.InvariantCulture);
                sb.Append($"fo:font-size=\"{size}pt\" ");
            }
            if (run.Strikethrough)
                sb.Append("""style:text-line-through-style="solid" """);
            var font = run.FontName;
            if (!string.IsNullOrEmpty(font))
                sb.Append($"style:font-name=\"{EscapeAttr(font)}\" ");
            var highlight = run.HighlightColor;
            if (highlight is { Count: >= 3 })
                sb.Append($"fo:background-color=\"{HexColor(highlight)}\" ");
            // The rise is expressed relative to the font size, so a rise of 3 at 12 pt gives 25%.
            // Without a font size the rise is dropped.
            if (run.Rise != 0 && run.FontSize > 0) {
                var percent = (int)Math.Round(run.Rise / run.FontSize * 100, MidpointRounding.AwayFromZero);
                sb.Append($"style:text-position=\"{percent.ToString(CultureInfo.InvariantCulture)}% 100%\" ");
            }
            var language = run.Language;
            if (!string.IsNullOrEmpty(language)) {
                // Only the first two parts of a language tag are used, so de-AT gives language de
                // and country AT.
                var parts = language.Split('-');
                sb.Append($"fo:language=\"{EscapeAttr(parts[0])}\" ");
                if (parts.Length > 1)
                    sb.Append($"fo:country=\"{EscapeAttr(parts[1])}\" ");
            }
            return sb.ToString().Trim();
        }

        private static (string Extension, string MediaType) SniffImage(ReadOnlySpan<byte> span) {
            return OdfShared.SniffImage(span);
        }

        /// <summary>
        /// Master page names keyed by P-style name. Only section marker styles get an entry, and
        /// Content() reads it.
        /// </summary>
        private readonly Dictionary<string, string> _paragraphStyleMasterPage = new(StringComparer.Ordinal);
        /// <summary>
        /// Extra page layouts in creation order; the position determines the number in the Pm and
        /// Standard names.
        /// </summary>
        private readonly List<(string LayoutName, string MasterName, FlowSection Section)> _extraMasterPages = [];
        /// <summary>
        /// Maps a section index to its master page name, so a section repeated in the body reuses
        /// its master page.
        /// </summary>
        private readonly Dictionary<int, string> _sectionMasterPage = new();
    }
}
