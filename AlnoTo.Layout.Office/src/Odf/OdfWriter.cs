/*
 * Turns a normalized flow export document into an ODT package held in memory. WriteExport walks
 * the top-level items once and appends content.xml body markup for each item type. Along the way a
 * single OdfBridge instance collects shared state: deduplicated automatic character and paragraph
 * styles, image bytes, bookmark names already written, the heading levels used and extra master
 * pages for layout sections. Only after the body string is complete does the bridge build
 * manifest.xml, content.xml, styles.xml and meta.xml, because those parts depend on what
 * formatting registered. Items ODT cannot express, unreadable images and notes without a number
 * are reported back as text hints rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using AlnoTo.Imaging;
using AlnoTo.Layout.Formel;

/* OdfWriter.cs — ODT-Exporter: schreibt ein Layout-Dokument in das
 * OpenDocument-Textformat .odt.
 *
 * Ein ODT ist ein ZIP-Paket mit:
 *   - mimetype (zuerst, unkomprimiert gespeichert)
 *   - content.xml  (der eigentliche Inhalt: Absätze, Überschriften, Listen,
 *                   Tabellen, Fußnoten, Bilder)
 *   - styles.xml   (die referenzierten Absatz- und Zeichenvorlagen)
 *   - meta.xml     (Dokumenteigenschaften)
 *   - META-INF/manifest.xml
 *
 * Bilder werden als Dateien unter Pictures/ abgelegt und im Manifest
 * referenziert.
 */

namespace AlnoTo.Layout.Office.Odf {
    /// <summary>Schreibt ein Layout-Dokument als ODT-Datei
    /// (OpenDocument Text).</summary>
    public static class OdfWriter {

        /// <summary>
        /// Namespace URIs bound to the prefixes used in the literal markup throughout this class.
        /// The prefixes written in the element strings must match the xmlns declarations emitted in
        /// ContentXml, StylesXml, MetaXml and ManifestXml, or the resulting XML does not resolve.
        /// </summary>
        private const string NsOffice = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
        private const string NsText = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
        private const string NsTable = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
        private const string NsDraw = "urn:oasis:names:tc:opendocument:xmlns:drawing:1.0";
        private const string NsStyle = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
        private const string NsFo = "urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0";
        private const string NsSvg = "urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0";
        private const string NsXlink = "http://www.w3.org/1999/xlink";
        private const string NsManifest = "urn:oasis:names:tc:opendocument:xmlns:manifest:1.0";
        private const string NsMeta = "urn:oasis:names:tc:opendocument:xmlns:meta:1.0";
        private const string NsDc = "http://purl.org/dc/elements/1.1/";

        /// <summary>
        /// Media type used for the manifest root entry and handed to the ZIP builder for the
        /// package.
        /// </summary>
        private const string OdtMime = "application/vnd.oasis.opendocument.text";

        // 1px ≈ 0.026458 cm — für Bildgrößen im Drawing-Frame.
        private const double PxToCm = 0.026458333333333334;
        // 1pt ≈ 0.0353 cm.
        private const double PxToCmFromPt = 0.035277777777777776;

        /// <summary>
        /// Heading levels are clamped to 1..9. The same bound also sizes the bullet and numbering
        /// list styles in StylesXml, which define levels 1 to 9.
        /// </summary>
        private const int MaxHeadingLevel = 9;
        /// <summary>
        /// List nesting is clamped to 0..8, so one item opens at most eight nested text:list
        /// wrappers. Together with the outer list that gives nine levels, matching the nine
        /// list-level styles.
        /// </summary>
        private const int MaxListLevel = 8;

        /// <summary>
        /// Base paragraph style defined in styles.xml. It is the fallback style for paragraphs, the
        /// parent of generated and named styles, the name of the default master page, and the stem
        /// of extra master page names such as Standard2.
        /// </summary>
        private const string Standardvorlage = "Standard";
        /// <summary>
        /// These prefixes keep bookmarks for frames apart from bookmarks for cross-reference
        /// targets, so a frame and a target sharing a name still get distinct bookmarks. Links in
        /// comments and runs point at these prefixed names.
        /// </summary>
        private const string RahmenPraefix = "_Frame_";
        private const string QuerverweisPraefix = "_Ref_";

        /// <summary>Erzeugt den ODT-Inhalt als Byte-Array.</summary>
        public static byte[] Write(FlowDocument document) {
            // The hint list is discarded here. Unsupported content is still left out of the
            // output, only without a report.
            return Write(document, out _);
        }

        /// <summary>Erzeugt den ODT-Inhalt als Byte-Array und liefert die
        /// Hinweise zu Inhalten, die ODT nicht ausdrücken kann.</summary>
        public static byte[] Write(FlowDocument document, out IReadOnlyList<string> unsupported) {
            // Null is rejected before conversion. The flow document is normalized through
            // LayoutContentExport so that every overload ends in WriteExport.
            ArgumentNullException.ThrowIfNull(document);
            return WriteExport(LayoutContentExport.FromFlow(document), out unsupported);
        }

        /// <summary>Schreibt ein produziertes <see cref="LayoutDocument"/>
        /// (<see cref="LayoutContentExport"/>).</summary>
        public static byte[] Write(LayoutDocument document, out IReadOnlyList<string> unsupported) {
            ArgumentNullException.ThrowIfNull(document);
            return WriteExport(LayoutContentExport.FromLayout(document), out unsupported);
        }

        /// <summary>ODT eines normalisierten Exportdokuments.</summary>
        public static byte[] Write(FlowExportDocument export, out IReadOnlyList<string> unsupported) {
            return WriteExport(export, out unsupported);
        }

        /// <summary>
        /// Every bridge setter must run before the item loop. Formatting reads annotations, note
        /// ordinals and frame and cross-reference pages during the loop, and StylesXml later reads
        /// the sections and the page size.
        /// </summary>
        private static byte[] WriteExport(FlowExportDocument export, out IReadOnlyList<string> unsupported) {
            FlowExportDocument document = export;
            IReadOnlyList<FlowContentItem> primaryItems = document.Items;
            var bridge = new OdfBridge();
            bridge.MetadatenSetzen(document.Metadata);
            bridge.AbschnitteSetzen(document.Sections);
            bridge.SeitenformatSetzen(document.PageSize);
            bridge.AnnotationenSetzen(document.Annotations);
            // Note numbers are computed once over the whole primary item list before any item is
            // formatted, so a note carries the same number wherever it is emitted. Notes whose id
            // is absent from this map count as hidden further down.
            IReadOnlyDictionary<string, int> notenOrdinalzahlen = FlowDocumentLevel.NumberNotes(primaryItems, document.Annotations);
            bridge.NotenOrdinalzahlenSetzen(notenOrdinalzahlen);
            bridge.RahmenSeiten(document.FramePages);
            bridge.QuerverweisSeiten(document.CrossReferencePages);
            var body = new StringBuilder();
            var unsupportedItems = new List<string>();
            // Items are emitted in document order. An item type that no case matches adds neither
            // markup nor a hint.
            foreach (FlowContentItem item in primaryItems) {
                switch (item) {
                    case FlowHeadingItem heading:
                        body.Append(FormatHeading(heading, bridge));
                        break;
                    case FlowParagraphItem p:
                        body.Append(FormatParagraph(p.Runs, p.LinkUrl, bridge, p));
                        break;
                    case FlowTableItem table:
                        body.Append(FormatTable(table, bridge));
                        break;
                    case FlowListItem list:
                        body.Append(FormatList(list, bridge));
                        break;
                    case FlowPageBreakItem:
                        // A page break becomes an empty paragraph whose automatic style breaks
                        // before the page. That style is created on the first break and reused for
                        // every later one.
                        body.Append($@"<text:p text:style-name=""{bridge.Seitenumbruchabsatzvorlage()}""/>");
                        break;
                    case FlowImageItem image:
                        body.Append(FormatImage(image, bridge, unsupportedItems));
                        break;
                    case FlowSectionBreakItem section:
                        // Section index 0 produces no marker. Each later section opens an empty
                        // paragraph whose style names a master page, and that switches the page
                        // layout from this point on.
                        body.Append(bridge.LayoutsektionOeffnen(section.SectionIndex, section.Section));
                        break;
                    case FlowUnsupportedItem unsupportedItem:
                        // Unsupported items contribute only their description to the hint list and
                        // never produce markup.
                        unsupportedItems.Add(unsupportedItem.Description);
                        break;
                }
            }
            // Noten ohne Nummer (Anker nicht im Fluss) erscheinen nicht; der
            // Aufrufer erhält dazu einen Hinweis.
            int hiddenNotes = document.Annotations is { } annotations ? annotations.Notes.Count(o => o.Id is not { Length: > 0 } || !notenOrdinalzahlen.ContainsKey(o.Id)) : 0;
            // A note counts as hidden when its id is null or empty, or when it has no ordinal. For
            // example, three notes of which two ids have ordinals give one hint covering one note.
            // With no annotations the count is zero and no hint is added.
            if (hiddenNotes > 0) {
                unsupportedItems.Add(FlowDocumentLevel.VerwaisteNoteHinweis(hiddenNotes));
            }
            // The caller receives the same list the formatters appended to, in the order the
            // problems were met.
            unsupported = unsupportedItems;
            // The body has to be finished first, because the style, manifest and picture parts of
            // the archive are built from what formatting registered in the bridge.
            return bridge.ArchivSchreiben(body.ToString());
        }

        /// <summary>Überschrift als <c>text:h</c> mit Gliederungsebene 1–9.</summary>
        private static string FormatHeading(FlowHeadingItem heading, OdfBridge b) {
            // A level of 0 or less becomes 1 and a level of 12 becomes 9, so the outline level
            // always matches one of the Heading_20_ styles.
            int level = Math.Clamp(heading.Level, 1, MaxHeadingLevel);
            // Recording the level lets StylesXml define heading styles down to the deepest level
            // used, beyond the default six.
            b.Ueberschrift(level);

            // A heading without runs falls back to a single run built from its plain text, so
            // FormatRuns always has something to place notes into.
            IReadOnlyList<FlowContentRun> headingRuns =
                heading.Runs is { Count: > 0 } runs
                    ? runs
                    : new[] { new FlowContentRun(heading.Text, false, false, false) };
            var inner = new StringBuilder(FormatRuns(
                headingRuns, heading, b));
            // Bookmarks and comments go ahead of the text, so they sit at the start of the
            // heading. Each prefixed bookmark name is written only once per document, so a
            // repeated frame or target name gets no second bookmark.
            string querverweismarke = b.Querverweismarke(heading);
            string kommentare = b.Kommentare(heading);
            string rahmenmarke = b.Rahmenmarke(heading);
            // A named paragraph style on the item wins over the level's heading style. In either
            // case, break, spacing or alignment settings turn it into a generated P style whose
            // parent is that name.
            string absatzvorlage = b.Absatzvorlage(heading, $"Heading_20_{level}");
            return $@"<text:h text:style-name=""{EscapeAttr(absatzvorlage)}"" text:outline-level=""{level}"">" +
                rahmenmarke + querverweismarke + kommentare + inner + "</text:h>";
        }

        /// <summary>Absatz `text:p` bzw. Link `text:a` aus Läufen.</summary>
        private static string FormatParagraph(IReadOnlyList<FlowContentRun> runs,
                                              string linkUrl,
                                              OdfBridge b,
                                              FlowContentItem item = null) {
            // Without an item there is no note placement, and no comments, bookmarks or style.
            // A run that marks a footnote (FootnoteNumber) is written as that note, in its place;
            // the notes no run marks follow the text.
            var fussnoten = (item as FlowParagraphItem)?.Footnotes ?? [];
            // Content comes from one of three paths. With no item every run is formatted plainly.
            // When the paragraph has footnote entries and the bridge knows no notes for its frame,
            // a run whose FootnoteNumber matches an entry is replaced entirely by that note, and
            // its own text is not written. Otherwise FormatRuns places frame notes at their
            // anchors. Example: entries 1 and 2, runs x and y with y marked 2, give x followed by
            // note 2.
            string inhalt = item is null
                ? string.Concat(runs.Select(r => FormatRun(r, b)))
                : fussnoten.Count > 0 && b.NotenFuer(item).Count == 0
                ? string.Concat(runs.Select(r => r.FootnoteNumber is { } nr && fussnoten.Any(f => f.Item1 == nr) ? FormatNote(nr, fussnoten.First(f => f.Item1 == nr).Item2) : FormatRun(r, b)))
                : FormatRuns(runs, item, b);

            // An empty result gets no link wrapper. The link wraps only the run content, so the
            // comments, bookmarks and trailing footnote entries added below stay outside it.
            if (linkUrl != null && inhalt.Length > 0) {
                inhalt = $@"<text:a xlink:type=""simple"" xlink:href=""{EscapeAttr(linkUrl)}"">{inhalt}</text:a>";
            }

            // Comments are prepended first and the bookmarks after them, so the final order is
            // frame bookmark, cross-reference bookmark, comments, content.
            if (item != null) {
                inhalt = b.Kommentare(item) + inhalt;
            }
            if (item != null) {
                inhalt = b.Rahmenmarke(item) + b.Querverweismarke(item) + inhalt;
            }

            // Footnote entries whose number no run carries are appended after the text, so an
            // entry that a marked run already placed inline is not written a second time.
            if (item is FlowParagraphItem p && p.Footnotes is { Count: > 0 }) {
                inhalt += FormatFootnotes(p.Footnotes.Where(f => !runs.Any(r => r.FootnoteNumber == f.Item1)).ToList(), b);
            }

            // Without an item the paragraph has no style attribute and takes the document default.
            string absatzvorlage = item == null ? null : b.Absatzvorlage(item, Standardvorlage);
            if (absatzvorlage is not null) {
                return $@"<text:p text:style-name=""{EscapeAttr(absatzvorlage)}"">{inhalt}</text:p>";
            }
            return "<text:p>" + inhalt + "</text:p>";
        }

        /// <summary>Läufe eines Absatzes; die Noten des Rahmens werden an
        /// ihren Ankerpositionen als <c>text:note</c> eingefügt.</summary>
        private static string FormatRuns(IReadOnlyList<FlowContentRun> runs, FlowContentItem item, OdfBridge b) {
            // Notes are looked up by the item's frame name. When there are none, the runs are
            // formatted one after another with no splitting.
            IReadOnlyList<FlowNote> noten = b.NotenFuer(item);
            if (noten.Count == 0) {
                return string.Concat(runs.Select(r => FormatRun(r, b)));
            }
            // Anchor offsets are passed in note order, so a piece's MarkIndex indexes straight
            // back into noten.
            List<int> ankerpositionen = noten.Select(n => n.Anchor.Offset).ToList();
            var sb = new StringBuilder();
            foreach (FlowTextPiece stueck in FlowDocumentLevel.PlaceMarks(runs, ankerpositionen)) {
                // A negative MarkIndex marks a text piece. The run is copied with only the piece's
                // text replaced, so a run split by a note keeps its character style on both
                // halves.
                if (stueck.MarkIndex < 0) {
                    sb.Append(FormatRun(stueck.Run with { Text = stueck.Text }, b));
                }
                else {
                    FlowNote note = noten[stueck.MarkIndex];
                    int nummer = b.Notennummer(note);
                    // A note without an ordinal, which Notennummer reports as 0, is dropped at its
                    // anchor. WriteExport already counts such notes in the hidden-notes hint.
                    if (nummer > 0) {
                        sb.Append(FormatNote(nummer, note.Text));
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>Eine Fußnote als <c>text:note</c> mit Nummer und Text.</summary>
        private static string FormatNote(int nummer, string text) {
            // The number serves as both the id suffix and the visible citation, e.g. 3 gives id
            // ftn3 and citation 3. The note text is escaped and becomes a single unstyled
            // paragraph inside the note body.
            string nr = nummer.ToString(CultureInfo.InvariantCulture);
            return $@"<text:note text:id=""ftn{nr}"" text:note-class=""footnote"">" +
                $@"<text:note-citation>{Escape(nr)}</text:note-citation>" +
                $@"<text:note-body><text:p>{Escape(text)}</text:p></text:note-body></text:note>";
        }

        /// <summary>Formt die Fußnoten-Einträge eines Absatzes zu
        /// <c>text:note</c>-Elementen.</summary>
        private static string FormatFootnotes(
            IReadOnlyList<(int Nr, string Text)> Eeintraege,
            OdfBridge b) {
            // Entries are written in the order given, each with its own number. Nothing is
            // renumbered or checked against the ordinals here.
            var sb = new StringBuilder();
            foreach ((int Nr, string Text) tripel in Eeintraege) {
                int nr = tripel.Nr;
                string text = tripel.Text;
                sb.Append(FormatNote(nr, text));
            }
            return sb.ToString();
        }

        /// <summary>Einzelner Lauf → automatische Zeichenvorlage + <c>text:span</c>
        /// oder blanker Text; dazu Querverweis, Link und Textmarke.</summary>
        private static string FormatRun(FlowContentRun run, OdfBridge b) {
            // The text is escaped before any wrapping, so markup characters inside runs cannot
            // break the element structure.
            string text = Escape(run.Text);
            // A run with no formatting gets no style and stays bare text. Runs with identical
            // property sets share one T style name.
            string zeichenvorlage = b.Zeichenvorlage(run);
            string inhalt;
            if (zeichenvorlage != null) {
                inhalt = $@"<text:span text:style-name=""{zeichenvorlage}"">{text}</text:span>";
            }
            else {
                inhalt = text;
            }

            // When the cross-reference target has a known page, the run's own text and style are
            // replaced by a link to the _Ref_ bookmark that shows the 1-based page. For example, a
            // stored index of 4 shows 5. Without a page entry the run text is kept.
            if (run.CrossReferenceName is { Length: > 0 } referenzname && b.TryXrefPage(referenzname, out int xrefSeite)) {
                string target = QuerverweisPraefix + referenzname;
                inhalt = @"<text:a xlink:type=""simple"" xlink:href=""#" + EscapeAttr(target) + @""">" + xrefSeite.ToString(CultureInfo.InvariantCulture) + "</text:a>";
            }

            // The run link wraps the result of the previous steps, including a cross-reference
            // link if one was made.
            if (run.RunLinkUrl is { Length: > 0 }) {
                inhalt = $@"<text:a xlink:type=""simple"" xlink:href=""{EscapeAttr(run.RunLinkUrl)}"">{inhalt}</text:a>";
            }

            // The anchor becomes a reference-mark pair around the full result, outermost of all
            // the wrappers.
            if (run.Anchor is { Length: > 0 } anchor) {
                inhalt = $@"<text:reference-mark-start text:name=""{EscapeAttr(anchor)}""/>{inhalt}<text:reference-mark-end text:name=""{EscapeAttr(anchor)}""/>";
            }

            return inhalt;
        }

        /// <summary>Tabelle → <c>table:table</c>; verbundene Bereiche tragen
        /// <c>table:number-columns/rows-spanned</c>, die Folgezellen je eine
        /// <c>table:covered-table-cell</c>. Kopfzeilen stehen in
        /// <c>table:table-header-rows</c>.</summary>
        private static string FormatTable(FlowTableItem table, OdfBridge b) {
            // Each table takes the next name from the bridge counter: Table1, Table2 and so on.
            var sb = new StringBuilder();
            sb.Append($"<table:table table:name=\"{b.NeuerTabellenname()}\">");
            // A single column element repeated for the column count, and never fewer than 1, even
            // when Columns is zero or negative.
            sb.Append($"<table:table-column table:number-columns-repeated=\"{Math.Max(1, table.Columns)}\"/>");

            // Cells are indexed by position. A later cell at the same position replaces an earlier
            // one, and cells outside Rows by Columns are never read.
            var zellen = new Dictionary<(int Row, int Col), FlowTableCellItem>();
            foreach (FlowTableCellItem zelle in table.Cells) {
                zellen[(zelle.Row, zelle.Col)] = zelle;
            }

            var spannen = new Dictionary<(int Row, int Col), (int ColSpan, int RowSpan)>();
            var verdeckt = new HashSet<(int Row, int Col)>();
            // For each merge the top-left cell records its spans and every other position in the
            // range is marked covered. Example: merge (1,0) to (2,2) gives cell (1,0) a span of 3
            // columns and 2 rows, and marks five positions as covered.
            foreach ((int firstRow, int firstCol, int lastRow, int lastCol) in table.Merges) {
                spannen[(firstRow, firstCol)] = (lastCol - firstCol + 1, lastRow - firstRow + 1);
                for (int row = firstRow; row <= lastRow; row++) {
                    for (int col = firstCol; col <= lastCol; col++) {
                        if (row != firstRow || col != firstCol) {
                            verdeckt.Add((row, col));
                        }
                    }
                }
            }

            // Header rows are clamped to 0..Rows, so the header group never claims more rows than
            // the table has.
            int headerRows = Math.Clamp(table.HeaderRows, 0, table.Rows);
            if (headerRows > 0) {
                sb.Append("<table:table-header-rows>");
            }
            for (int row = 0; row < table.Rows; row++) {
                // The header group closes just before the first body row. When every row is a
                // header row, the loop never reaches that index, and the group is closed after the
                // loop instead.
                if (row == headerRows && headerRows > 0) {
                    sb.Append("</table:table-header-rows>");
                }
                sb.Append("<table:table-row>");
                for (int col = 0; col < table.Columns; col++) {
                    // A covered position writes a covered cell and skips its content, which keeps
                    // every row at Columns cell elements.
                    if (verdeckt.Contains((row, col))) {
                        sb.Append("<table:covered-table-cell/>");
                        continue;
                    }
                    // A position with no cell becomes an empty string cell holding an empty
                    // paragraph.
                    IReadOnlyList<FlowContentRun> laeufe = zellen.TryGetValue((row, col), out FlowTableCellItem zelle)
                        ? zelle.Runs
                        : Array.Empty<FlowContentRun>();
                    var inhalt = new StringBuilder();
                    foreach (FlowContentRun lauf in laeufe) {
                        inhalt.Append(FormatRun(lauf, b));
                    }
                    string attribute = string.Empty;
                    // Span attributes are written only for spans greater than 1, so a single-cell
                    // merge adds no attributes.
                    if (spannen.TryGetValue((row, col), out (int ColSpan, int RowSpan) spanne)) {
                        if (spanne.ColSpan > 1) {
                            attribute = attribute + " table:number-columns-spanned=\"" + spanne.ColSpan.ToString(CultureInfo.InvariantCulture) + "\"";
                        }
                        if (spanne.RowSpan > 1) {
                            attribute = attribute + " table:number-rows-spanned=\"" + spanne.RowSpan.ToString(CultureInfo.InvariantCulture) + "\"";
                        }
                    }
                    // All runs of a cell are concatenated into one paragraph. Cells get no
                    // paragraph style, bookmarks, comments or notes.
                    sb.Append($"<table:table-cell{attribute} office:value-type=\"string\"><text:p>");
                    sb.Append(inhalt);
                    sb.Append("</text:p></table:table-cell>");
                }
                sb.Append("</table:table-row>");
            }
            if (headerRows >= table.Rows && headerRows > 0) {
                sb.Append("</table:table-header-rows>");
            }
            sb.Append("</table:table>");
            return sb.ToString();
        }

        /// <summary>Liste → verschachtelte <c>text:list</c>-Elemente je Ebene
        /// (0–8), nummeriert oder als Aufzählung.</summary>
        private static string FormatList(FlowListItem list, OdfBridge b) {
            // Ordered lists use the Nummerierung list style and all others use Aufzaehlung. Both
            // are defined in StylesXml with nine levels.
            string listenvorlage = list.Ordered ? "Nummerierung" : "Aufzaehlung";
            var sb = new StringBuilder();
            sb.Append($"<text:list text:style-name=\"{listenvorlage}\">");
            // offen counts the nested lists currently open beyond the outer one. It moves toward
            // each item's level one step at a time.
            int offen = 0;
            for (int i = 0; i < list.Items.Count; i++) {
                IReadOnlyList<int> ebenen = list.Levels;
                // A missing or too-short level list gives level 0, and levels are clamped to 0..8.
                int ebene = ebenen != null && i < ebenen.Count ? Math.Clamp(ebenen[i], 0, MaxListLevel) : 0;
                // Going deeper opens one list item holding a new list per level, e.g. going from 0
                // to 2 opens two wrappers. Going back up closes them again. A jump of several
                // levels therefore creates wrapper items that hold no paragraph of their own.
                for (; offen < ebene; offen++) {
                    sb.Append($"<text:list-item><text:list text:style-name=\"{listenvorlage}\">");
                }
                for (; offen > ebene; offen--) {
                    sb.Append("</text:list></text:list-item>");
                }
                sb.Append("<text:list-item><text:p>");
                IReadOnlyList<IReadOnlyList<FlowContentRun>> eintragLaeufe = list.ItemRuns;
                // Formatted runs are used when present and non-empty. Otherwise the plain item
                // string is escaped and written instead.
                if (eintragLaeufe != null && i < eintragLaeufe.Count && eintragLaeufe[i].Count > 0) {
                    foreach (FlowContentRun lauf in eintragLaeufe[i]) {
                        sb.Append(FormatRun(lauf, b));
                    }
                }
                else {
                    sb.Append(Escape(list.Items[i]));
                }
                sb.Append("</text:p></text:list-item>");
            }
            // Closing every nested list still open keeps the markup balanced, whatever level the
            // last item had.
            for (; offen > 0; offen--) {
                sb.Append("</text:list></text:list-item>");
            }
            sb.Append("</text:list>");
            return sb.ToString();
        }

        /// <summary>Bild → <c>draw:frame</c> mit <c>draw:image</c>; die Datei
        /// landet unter Pictures/. Nicht lesbare Bilder entfallen mit Hinweis.</summary>
        private static string FormatImage(FlowImageItem image, OdfBridge b, List<string> unsupportedItems) {
            int pixelBreite;
            int pixelHoehe;
            // Only the image dimensions are read here. A failure of one of the three listed
            // exception types drops the image with a hint, before anything is registered in the
            // bridge. Other exceptions propagate to the caller. Because registration happens only
            // after a successful read, every stored picture has a frame pointing to it.
            try {
                (int Breite, int Hoehe) masse = Rasterbild.Masse(image.Bytes);
                pixelBreite = masse.Breite;
                pixelHoehe = masse.Hoehe;
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is NotSupportedException || ex is ArgumentException) {
                unsupportedItems.Add("Bild in unbekanntem Format ausgelassen");
                return string.Empty;
            }
            (string pfad, string rahmenname) = b.BildHinzufuegen(image.Bytes);
            // An explicit width or height is converted from points; otherwise the pixel size is
            // converted with the pixel factor. Example: 144 points gives 5.08 cm, and 96 pixels
            // give about 2.54 cm.
            double breiteCm = image.Width > 0d ? image.Width * PxToCmFromPt : pixelBreite * PxToCm;
            double hoeheCm = image.Height > 0d ? image.Height * PxToCmFromPt : pixelHoehe * PxToCm;
            // A floor of 0.01 cm keeps zero or negative sizes out of the frame attributes.
            breiteCm = Math.Max(0.01, breiteCm);
            hoeheCm = Math.Max(0.01, hoeheCm);
            // Invariant culture keeps the decimal separator a period, and at most three decimals
            // are written, e.g. 2.54.
            string breite = breiteCm.ToString("0.###", CultureInfo.InvariantCulture);
            string hoehe = hoeheCm.ToString("0.###", CultureInfo.InvariantCulture);
            // The frame is anchored as a character inside a paragraph of its own.
            return string.Concat(
                "<text:p><draw:frame draw:name=\"",
                rahmenname,
                "\" text:anchor-type=\"as-char\" ",
                $"svg:width=\"{breite}cm\" svg:height=\"{hoehe}cm\" draw:z-index=\"0\">",
                "<draw:image xlink:type=\"simple\" xlink:show=\"embed\" xlink:actuate=\"onLoad\" xlink:href=\"",
                EscapeAttr(pfad),
                "\"/></draw:frame></text:p>");
        }

        private static string Escape(string text) {
            return OdfShared.Escape(text);
        }

        private static string EscapeAttr(string text) {
            return OdfShared.EscapeAttr(text);
        }

        /// <summary>
        /// Expects at least three components. Both callers check the count before calling.
        /// </summary>
        private static string Farbe(IReadOnlyList<double> farbe) {
            return OdfShared.HexColor(farbe);
        }

        private static string XmlDeklaration() {
            return OdfShared.Declaration();
        }

        /// <summary>Sammelt beim Schreiben Vorlagen, Bilder, Marken und
        /// Abschnitte und baut daraus das ODT-Paket.</summary>
        private sealed class OdfBridge {
            /// <summary>
            /// Counters behind generated names. Each starts at 0 and is pre-incremented, so the
            /// first names are T1, Image1, Table1 and P1.
            /// </summary>
            private int zeichenvorlagenZahl;
            private int bilderZahl;
            private int tabellenZahl;
            private int absatzvorlagenZahl;
            /// <summary>
            /// Inputs that WriteExport sets once before formatting. A null frame or cross-reference
            /// page map turns off the matching bookmarks and page links.
            /// </summary>
            private FlowExportMetadata metadaten;
            private PageSize? seitenformat;
            private FlowAnnotations annotationen;
            /// <summary>
            /// Cached name of the page-break paragraph style, created on first use.
            /// </summary>
            private string seitenumbruchvorlage;
            private IReadOnlyDictionary<string, int> rahmenSeiten;
            private IReadOnlyDictionary<string, int> querverweisSeiten;

            /// <summary>
            /// Maps a character property string to its T name. The full property text is the key,
            /// so identical formatting reuses one style.
            /// </summary>
            private readonly Dictionary<string, string> zeichenvorlagen = new Dictionary<string, string>(StringComparer.Ordinal);
            /// <summary>
            /// Images in registration order. Their paths feed the manifest, and their paths and
            /// bytes feed the ZIP.
            /// </summary>
            private readonly List<(string Pfad, byte[] Daten, string MediaType)> bilder = new List<(string Pfad, byte[] Daten, string MediaType)>();
            /// <summary>
            /// The key is the parent name, the properties and an extra text joined by the control
            /// character U+0001. ContentXml splits the key back at that character, so it must not
            /// occur inside the parts.
            /// </summary>
            private readonly Dictionary<string, string> absatzvorlagen = new Dictionary<string, string>(StringComparer.Ordinal);
            private IReadOnlyList<FlowSectionRange> abschnitte = Array.Empty<FlowSectionRange>();
            /// <summary>
            /// Kept sorted so that Max yields the deepest heading level used.
            /// </summary>
            private readonly SortedSet<int> ueberschriftsebenen = new SortedSet<int>();
            /// <summary>
            /// Bookmark names already written. A second item with the same frame or target name
            /// gets no bookmark.
            /// </summary>
            private readonly HashSet<string> vergebeneRahmenmarken = new HashSet<string>(StringComparer.Ordinal);
            private readonly HashSet<string> vergebeneQuerverweismarken = new HashSet<string>(StringComparer.Ordinal);
            /// <summary>
            /// Starts empty until WriteExport sets the real ordinals, so lookups never run against
            /// null.
            /// </summary>
            private IReadOnlyDictionary<string, int> notenOrdinalzahlen = new Dictionary<string, int>(0, StringComparer.Ordinal);
            /// <summary>
            /// Maps an original style name to its converted name. StylesXml defines one style per
            /// entry unless the name matches a style it already defines.
            /// </summary>
            private readonly Dictionary<string, string> benannteAbsatzvorlagen = new Dictionary<string, string>(StringComparer.Ordinal);
            /// <summary>
            /// Maps a generated P style name to the master page that style switches to.
            /// </summary>
            private readonly Dictionary<string, string> masterseitenJeVorlage = new Dictionary<string, string>(StringComparer.Ordinal);
            /// <summary>
            /// Extra page layouts and master pages in creation order. They are numbered from 2,
            /// because pm1 and Standard are the defaults.
            /// </summary>
            private readonly List<(string Seitenlayout, string Masterseite, FlowSection Abschnitt)> abschnittsseiten = new List<(string Seitenlayout, string Masterseite, FlowSection Abschnitt)>();
            /// <summary>
            /// Maps a section index to its master page, so a section seen again reuses the master
            /// page it got the first time.
            /// </summary>
            private readonly Dictionary<int, string> masterseitenJeAbschnitt = new Dictionary<int, string>();

            public string Zeichenvorlage(FlowContentRun run) {
                string eigenschaften = Zeicheneigenschaften(run);
                if (eigenschaften.Length == 0) {
                    return null;
                }
                if (zeichenvorlagen.TryGetValue(eigenschaften, out string vorhanden)) {
                    return vorhanden;
                }
                // A name is assigned only for a new property set, so the counter equals the number
                // of distinct character styles.
                string name = $"T{++zeichenvorlagenZahl}";
                zeichenvorlagen[eigenschaften] = name;
                return name;
            }

            public string NeuerTabellenname() {
                return $"Table{++tabellenZahl}";
            }

            public void MetadatenSetzen(FlowExportMetadata metadata) {
                metadaten = metadata;
            }

            public void RahmenSeiten(IReadOnlyDictionary<string, int> framePages) {
                rahmenSeiten = framePages;
            }

            public void QuerverweisSeiten(IReadOnlyDictionary<string, int> crossReferencePages) {
                querverweisSeiten = crossReferencePages;
            }

            /// <summary>
            /// Returns no bookmark when the name is empty or no page map was given at all. The
            /// prefixed name is written once only: for example, frame Box gives a bookmark
            /// _Frame_Box on its first call, and every later call with Box returns an empty string.
            /// </summary>
            private static string Marke(string name, IReadOnlyDictionary<string, int> pages, HashSet<string> vergeben, string praefix) {
                if (name == null || name.Length <= 0 || pages == null) {
                    return string.Empty;
                }
                string markenname = praefix + name;
                if (!vergeben.Add(markenname)) {
                    return string.Empty;
                }
                return "<text:bookmark text:name=\"" + EscapeAttr(markenname) + "\"/>";
            }

            public string Rahmenmarke(FlowContentItem item) {
                return Marke(item.FrameName, rahmenSeiten, vergebeneRahmenmarken, RahmenPraefix);
            }

            public string Querverweismarke(FlowContentItem item) {
                return Marke(item.CrossReferenceTargetName, querverweisSeiten, vergebeneQuerverweismarken, QuerverweisPraefix);
            }

            public bool TryFramePage(string name, out int seite) {
                return TryPage(rahmenSeiten, name, out seite);
            }

            public bool TryXrefPage(string name, out int seite) {
                return TryPage(querverweisSeiten, name, out seite);
            }

            /// <summary>
            /// Stored page values are 0-based and are returned 1-based. A missing map or name gives
            /// page 0 and false.
            /// </summary>
            private static bool TryPage(IReadOnlyDictionary<string, int> pages, string name, out int seite) {
                if (pages != null && pages.TryGetValue(name, out int index)) {
                    seite = index + 1;
                    return true;
                }
                seite = 0;
                return false;
            }

            public void AbschnitteSetzen(IReadOnlyList<FlowSectionRange> sections) {
                abschnitte = sections;
            }

            public void SeitenformatSetzen(PageSize? pageSize) {
                seitenformat = pageSize;
            }

            public void AnnotationenSetzen(FlowAnnotations annotations) {
                annotationen = annotations;
            }

            public void NotenOrdinalzahlenSetzen(IReadOnlyDictionary<string, int> ordinalzahlen) {
                notenOrdinalzahlen = ordinalzahlen;
            }

            public IReadOnlyList<FlowNote> NotenFuer(FlowContentItem item) {
                // Notes are selected by the item's frame name through FlowDocumentLevel.NotesFor,
                // using the annotations WriteExport set.
                return FlowDocumentLevel.NotesFor(annotationen, item.FrameName);
            }

            /// <summary>
            /// 0 means the note has no ordinal: its id is empty or was never numbered.
            /// </summary>
            public int Notennummer(FlowNote note) {
                string id = note.Id;
                if (id == null || id.Length <= 0 || !notenOrdinalzahlen.TryGetValue(id, out int nummer)) {
                    return 0;
                }
                return nummer;
            }

            public void Ueberschrift(int level) {
                ueberschriftsebenen.Add(level);
            }

            /// <summary>
            /// Each original name is converted once and cached. Spaces become _20_, so "Body Text"
            /// gives Body_20_Text.
            /// </summary>
            public string Absatzvorlagenname(string name) {
                if (benannteAbsatzvorlagen.TryGetValue(name, out string vorhanden)) {
                    return vorhanden;
                }
                string sicher = SicherName(name);
                benannteAbsatzvorlagen[name] = sicher;
                return sicher;
            }

            public string Seitenumbruchabsatzvorlage() {
                if (seitenumbruchvorlage == null) {
                    seitenumbruchvorlage = Absatzstil(Standardvorlage, "fo:break-before=\"page\"", string.Empty);
                }
                return seitenumbruchvorlage;
            }

            /// <summary>
            /// A non-empty style name on the item wins over the fallback. Generated properties then
            /// create or reuse a P style with that parent; without properties, the name itself is
            /// returned.
            /// </summary>
            public string Absatzvorlage(FlowContentItem item, string ersatz) {
                string name = item.ParagraphStyleName;
                string vorlage = name != null && name.Length > 0 ? Absatzvorlagenname(name) : ersatz;
                string eigenschaften = Absatzeigenschaften(item);
                if (eigenschaften.Length != 0) {
                    return Absatzstil(vorlage, eigenschaften, string.Empty);
                }
                return vorlage;
            }

            private string Absatzstil(string elternvorlage, string absatzeigenschaften, string zusatz) {
                return Absatzstil(elternvorlage, absatzeigenschaften, zusatz, null);
            }

            /// <summary>
            /// Requests with the same parent, properties and extra text share one P name. The extra
            /// text of section markers contains the master page name, so each master page gets its
            /// own style, recorded when that style is first created.
            /// </summary>
            private string Absatzstil(string elternvorlage, string absatzeigenschaften, string zusatz, string masterPageName) {
                string schluessel = elternvorlage + "\u0001" + absatzeigenschaften + "\u0001" + zusatz;
                if (absatzvorlagen.TryGetValue(schluessel, out string vorhanden)) {
                    return vorhanden;
                }
                string name = $"P{++absatzvorlagenZahl}";
                absatzvorlagen[schluessel] = name;
                if (masterPageName != null) {
                    masterseitenJeVorlage[name] = masterPageName;
                }
                return name;
            }

            public string LayoutsektionOeffnen(int sectionIndex, FlowSection section) {
                // Section 0 uses the default Standard master page and pm1, so no switch is needed.
                if (sectionIndex <= 0) {
                    return string.Empty;
                }
                if (!masterseitenJeAbschnitt.TryGetValue(sectionIndex, out string masterseite)) {
                    // Count plus 2 numbers the first extra section 2. The first new section gets
                    // Standard2 and pm2, the next gets Standard3 and pm3.
                    int nummer = abschnittsseiten.Count + 2;
                    masterseite = Standardvorlage + nummer.ToString(CultureInfo.InvariantCulture);
                    string seitenlayout = "pm" + nummer.ToString(CultureInfo.InvariantCulture);
                    abschnittsseiten.Add((seitenlayout, masterseite, section));
                    masterseitenJeAbschnitt[sectionIndex] = masterseite;
                }
                // The empty marker paragraph has no properties. Its style is linked to the master
                // page through masterseitenJeVorlage, and ContentXml writes that link as
                // style:master-page-name.
                string vorlage = Absatzstil(Standardvorlage, string.Empty, "master:" + masterseite, masterseite);
                return "<text:p text:style-name=\"" + vorlage + "\"/>";
            }

            /// <summary>
            /// Builds a space-separated attribute list. The exact text becomes part of the style
            /// key, so the fixed order here makes equal settings produce equal keys and one shared
            /// style.
            /// </summary>
            private static string Absatzeigenschaften(FlowContentItem item) {
                var sb = new StringBuilder();
                FlowBreakControl umbrueche = item.Breaks;
                if (umbrueche is not null) {
                    if (umbrueche.KeepWithNext) {
                        sb.Append("fo:keep-with-next=\"always\" ");
                    }
                    if (umbrueche.KeepTogether) {
                        sb.Append("fo:keep-together=\"always\" ");
                    }
                    if (umbrueche.BreakBefore) {
                        sb.Append("fo:break-before=\"page\" ");
                    }
                    if (umbrueche.BreakAfter) {
                        sb.Append("fo:break-after=\"page\" ");
                    }
                    // Orphan and widow control are both set to the same count, and only when more
                    // than one line has to stay together.
                    if (umbrueche.MinLinesTogether > 1) {
                        string zeilen = umbrueche.MinLinesTogether.ToString(CultureInfo.InvariantCulture);
                        sb.Append($"fo:orphans=\"{zeilen}\" fo:widows=\"{zeilen}\" ");
                    }
                }
                LineSpacing zeilenabstand = item.LineSpacing;
                // The default rule adds no line-height attribute.
                if (zeilenabstand is not null && zeilenabstand.Rule != default) {
                    switch (zeilenabstand.Rule) {
                        case LineSpacingRule.Exactly:
                            sb.Append($"fo:line-height=\"{Laenge(zeilenabstand.Value)}\" ");
                            break;
                        case LineSpacingRule.AtLeast:
                            sb.Append($"style:line-height-at-least=\"{Laenge(zeilenabstand.Value)}\" ");
                            break;
                        case LineSpacingRule.Multiple:
                            // Multiple is given as a factor and written as a percentage, e.g. 1.15
                            // gives 115%.
                            int prozent = (int)Math.Round(zeilenabstand.Value * 100d, MidpointRounding.AwayFromZero);
                            sb.Append($"fo:line-height=\"{prozent.ToString(CultureInfo.InvariantCulture)}%\" ");
                            break;
                    }
                }
                // Only positive spacing and indents are written. The first-line indent may also be
                // negative, which gives a hanging indent.
                if (item.SpaceBefore > 0d) {
                    sb.Append($"fo:margin-top=\"{Laenge(item.SpaceBefore)}\" ");
                }
                if (item.SpaceAfter > 0d) {
                    sb.Append($"fo:margin-bottom=\"{Laenge(item.SpaceAfter)}\" ");
                }
                if (item.LeftIndent > 0d) {
                    sb.Append($"fo:margin-left=\"{Laenge(item.LeftIndent)}\" ");
                }
                if (item.RightIndent > 0d) {
                    sb.Append($"fo:margin-right=\"{Laenge(item.RightIndent)}\" ");
                }
                if (item.FirstLineIndent != 0d) {
                    sb.Append($"fo:text-indent=\"{Laenge(item.FirstLineIndent)}\" ");
                }
                // Left and any other alignment write nothing and inherit from the parent style.
                // Right maps to end.
                string ausrichtung = item.Alignment switch {
                    TextAlignment.Center => "center",
                    TextAlignment.Right => "end",
                    TextAlignment.Justify => "justify",
                    _ => null,
                };
                if (ausrichtung != null) {
                    sb.Append($"fo:text-align=\"{ausrichtung}\" ");
                }
                // Trim removes the trailing space, so no settings at all give an empty string,
                // which callers treat as "no properties".
                return sb.ToString().Trim();
            }

            /// <summary>
            /// Every comment whose anchor frame equals the item's frame name is written, in
            /// annotation order. Without annotations or a frame name nothing is written.
            /// </summary>
            public string Kommentare(FlowContentItem item) {
                string rahmen = item.FrameName;
                if (annotationen is null || rahmen == null || rahmen.Length <= 0) {
                    return string.Empty;
                }
                var sb = new StringBuilder();
                foreach (FlowComment kommentar in annotationen.Comments.Where(c => c.Anchor.FrameName == rahmen)) {
                    sb.Append("<office:annotation>");
                    sb.Append("<dc:creator>").Append(Escape(kommentar.Author)).Append("</dc:creator>");
                    string zeitpunkt = kommentar.Timestamp;
                    if (zeitpunkt != null && zeitpunkt.Length > 0) {
                        sb.Append("<dc:date>").Append(Escape(zeitpunkt)).Append("</dc:date>");
                    }
                    sb.Append("<text:p>");
                    string antwortAuf = kommentar.ReplyTo;
                    if (antwortAuf != null && antwortAuf.Length > 0) {
                        // Reply and resolved state have no separate element here, so they are
                        // folded into the comment text.
                        sb.Append(Escape("(Antwort auf " + antwortAuf + ") "));
                    }
                    sb.Append(Escape(kommentar.Text));
                    if (kommentar.Resolved) {
                        sb.Append(Escape(" (erledigt)"));
                    }
                    // When the frame has a page, a link to its frame bookmark showing the 1-based
                    // page is appended to the comment text.
                    if (TryFramePage(rahmen, out int seite)) {
                        string ziel = RahmenPraefix + rahmen;
                        sb.Append(" <text:a xlink:type=\"simple\" xlink:href=\"#").Append(EscapeAttr(ziel)).Append("\">").Append(seite.ToString(CultureInfo.InvariantCulture)).Append("</text:a>");
                    }
                    sb.Append("</text:p></office:annotation>");
                }
                return sb.ToString();
            }

            /// <summary>
            /// Points with up to three decimals and a pt suffix, e.g. 12.5 gives 12.5pt and 56
            /// gives 56pt.
            /// </summary>
            private static string Laenge(double punkte) {
                return punkte.ToString("0.###", CultureInfo.InvariantCulture) + "pt";
            }

            private static string SicherName(string name) {
                return name.Replace(" ", "_20_", StringComparison.Ordinal);
            }

            /// <summary>
            /// The extension and media type come from sniffing the bytes. ToArray copies the bytes,
            /// so the stored picture no longer depends on the caller's memory.
            /// </summary>
            public (string Pfad, string Rahmenname) BildHinzufuegen(ReadOnlyMemory<byte> daten) {
                (string endung, string mediaType) = BildFormat(daten.Span);
                int nummer = ++bilderZahl;
                string pfad = $"Pictures/image{nummer}.{endung}";
                bilder.Add((pfad, daten.ToArray(), mediaType));
                return (pfad, $"Image{nummer}");
            }

            public byte[] ArchivSchreiben(string body) {
                (string, string)[] eintraege = {
                    ("META-INF/manifest.xml", ManifestXml()),
                    ("content.xml", ContentXml(body)),
                    ("styles.xml", StylesXml()),
                    ("meta.xml", MetaXml()),
                };
                (string, byte[])[] dateien = bilder.Select(bild => (bild.Pfad, bild.Daten)).ToArray();
                // The XML parts are built at this point from the collected state. Image files
                // follow as separate entries under the paths given at registration.
                return OdfShared.BuildZip(OdtMime, eintraege, dateien);
            }

            private string ContentXml(string body) {
                var sb = new StringBuilder();
                sb.Append(XmlDeklaration());
                sb.Append("<office:document-content");
                sb.Append($" xmlns:office=\"{NsOffice}\"");
                sb.Append($" xmlns:style=\"{NsStyle}\"");
                sb.Append($" xmlns:text=\"{NsText}\"");
                sb.Append($" xmlns:table=\"{NsTable}\"");
                sb.Append($" xmlns:draw=\"{NsDraw}\"");
                sb.Append($" xmlns:fo=\"{NsFo}\"");
                sb.Append($" xmlns:svg=\"{NsSvg}\"");
                sb.Append($" xmlns:xlink=\"{NsXlink}\"");
                sb.Append($" xmlns:dc=\"{NsDc}\"");
                sb.Append(" office:version=\"1.3\">");
                sb.Append("<office:automatic-styles>");
                // Character styles are written with the property text as built by
                // Zeicheneigenschaften, which escapes the attribute values it takes from runs.
                foreach ((string eigenschaften, string name) in zeichenvorlagen) {
                    sb.Append($"<style:style style:name=\"{name}\" style:family=\"text\">");
                    sb.Append($"<style:text-properties {eigenschaften}/>");
                    sb.Append("</style:style>");
                }
                foreach ((string schluessel, string name) in absatzvorlagen) {
                    // Part 0 is the parent and part 1 the paragraph properties. Part 2 only keeps
                    // keys unique; the master page comes from masterseitenJeVorlage instead.
                    string[] teile = schluessel.Split('\u0001');
                    sb.Append($"<style:style style:name=\"{name}\" style:family=\"paragraph\" style:parent-style-name=\"{EscapeAttr(teile[0])}\"");
                    if (masterseitenJeVorlage.TryGetValue(name, out string masterseite)) {
                        sb.Append($" style:master-page-name=\"{EscapeAttr(masterseite)}\"");
                    }
                    sb.Append(">");
                    if (teile[1].Length > 0) {
                        sb.Append($"<style:paragraph-properties {teile[1]}/>");
                    }
                    sb.Append("</style:style>");
                }
                sb.Append("</office:automatic-styles>");
                sb.Append("<office:body><office:text>");
                sb.Append(body);
                sb.Append("</office:text></office:body>");
                sb.Append("</office:document-content>");
                return sb.ToString();
            }

            private string StylesXml() {
                var sb = new StringBuilder();
                sb.Append(XmlDeklaration());
                sb.Append("<office:document-styles");
                sb.Append($" xmlns:office=\"{NsOffice}\"");
                sb.Append($" xmlns:draw=\"{NsDraw}\"");
                sb.Append($" xmlns:fo=\"{NsFo}\"");
                sb.Append($" xmlns:style=\"{NsStyle}\"");
                sb.Append($" xmlns:text=\"{NsText}\"");
                sb.Append($" xmlns:svg=\"{NsSvg}\"");
                sb.Append(" office:version=\"1.3\">");
                sb.Append("<office:styles>");
                sb.Append($"<style:style style:name=\"{Standardvorlage}\" style:family=\"paragraph\" style:class=\"text\"/>");
                // At least six heading styles are written, more when a deeper level was used. A
                // level 8 heading, for example, gives Heading_20_1 to Heading_20_8.
                int hoechsteEbene = Math.Max(6, ueberschriftsebenen.Count > 0 ? ueberschriftsebenen.Max : 0);
                foreach ((string name, string sicherName) in benannteAbsatzvorlagen) {
                    // Names that match a style defined here already use that definition.
                    if (sicherName == Standardvorlage || sicherName == "Footnote" || Enumerable.Range(1, hoechsteEbene).Any(e => sicherName == $"Heading_20_{e}")) {
                        continue;
                    }
                    // Every other named style is defined as an empty child of Standard and keeps
                    // its original name for display.
                    sb.Append($"<style:style style:name=\"{EscapeAttr(sicherName)}\" style:display-name=\"{EscapeAttr(name)}\" style:family=\"paragraph\" " + $"style:parent-style-name=\"{Standardvorlage}\"/>");
                }
                for (int ebene = 1; ebene <= hoechsteEbene; ebene++) {
                    // Font size falls from 18pt at level 1 to 12pt at level 5, and deeper levels
                    // use 11pt. Every heading level is bold.
                    int schriftgroesse = ebene switch {
                        1 => 18,
                        2 => 16,
                        3 => 14,
                        4 => 13,
                        5 => 12,
                        _ => 11,
                    };
                    sb.Append($"<style:style style:name=\"Heading_20_{ebene}\" style:display-name=\"Heading {ebene}\" style:family=\"paragraph\" "
                        + $"style:parent-style-name=\"{Standardvorlage}\" style:next-style-name=\"{Standardvorlage}\" style:class=\"text\" "
                        + $"style:default-outline-level=\"{ebene}\">");
                    sb.Append($"<style:text-properties fo:font-size=\"{schriftgroesse}pt\" fo:font-weight=\"bold\"/>");
                    sb.Append("</style:style>");
                }
                sb.Append($"<style:style style:name=\"Footnote\" style:family=\"paragraph\" style:parent-style-name=\"{Standardvorlage}\" style:class=\"extra\"/>");
                sb.Append("<text:list-style style:name=\"Aufzaehlung\">");
                for (int ebene = 1; ebene <= MaxHeadingLevel; ebene++) {
                    // Bullet characters cycle every three levels, so levels 1, 4 and 7 share one
                    // character.
                    string zeichen = (ebene % 3) switch {
                        1 => "•",
                        2 => "◦",
                        _ => "▪",
                    };
                    sb.Append($"<text:list-level-style-bullet text:level=\"{ebene.ToString(CultureInfo.InvariantCulture)}\" text:bullet-char=\"{zeichen}\"/>");
                }
                sb.Append("</text:list-style>");
                sb.Append("<text:list-style style:name=\"Nummerierung\">");
                for (int ebene = 1; ebene <= MaxHeadingLevel; ebene++) {
                    // Numbering formats cycle the same way: arabic numerals, then letters, then
                    // roman numerals, each followed by a period.
                    string format = (ebene % 3) switch {
                        1 => "1",
                        2 => "a",
                        _ => "i",
                    };
                    sb.Append($"<text:list-level-style-number text:level=\"{ebene.ToString(CultureInfo.InvariantCulture)}\" style:num-suffix=\".\" style:num-format=\"{format}\"/>");
                }
                sb.Append("</text:list-style></office:styles>");
                // The default layout pm1 takes the first section's settings, or the document page
                // size when there are no sections. Each extra section adds its own layout and
                // master page in the order the sections were opened.
                var seitenlayouts = new StringBuilder(Seitenlayout(abschnitte.Count > 0 ? abschnitte[0].Section : null, "pm1"));
                var masterseiten = new StringBuilder($"<style:master-page style:name=\"{Standardvorlage}\" style:page-layout-name=\"pm1\"/>");
                foreach ((string seitenlayout, string masterseite, FlowSection abschnitt) in abschnittsseiten) {
                    seitenlayouts.Append(Seitenlayout(abschnitt, seitenlayout));
                    masterseiten.Append($"<style:master-page style:name=\"{EscapeAttr(masterseite)}\" style:page-layout-name=\"{EscapeAttr(seitenlayout)}\"/>");
                }
                sb.Append("<office:automatic-styles>").Append(seitenlayouts).Append("</office:automatic-styles>");
                sb.Append("<office:master-styles>").Append(masterseiten).Append("</office:master-styles>");
                sb.Append("</office:document-styles>");
                return sb.ToString();
            }

            private string Seitenlayout(FlowSection section, string name) {
                // The default size and 56pt margins apply when there is neither a section nor a
                // page size. A page size alone replaces only the width and height, not the margins
                // or columns.
                double breite = 595.276;
                double hoehe = 841.89;
                double randOben = 56d;
                double randRechts = 56d;
                double randUnten = 56d;
                double randLinks = 56d;
                int spalten = 1;
                double spaltenabstand = 12d;
                if (section is not null) {
                    breite = section.PageSize.WidthPoints;
                    hoehe = section.PageSize.HeightPoints;
                    randOben = section.MarginTop;
                    randRechts = section.MarginRight;
                    randUnten = section.MarginBottom;
                    randLinks = section.MarginLeft;
                    spalten = section.ColumnCount;
                    spaltenabstand = section.ColumnGutter;
                }
                else if (seitenformat is PageSize format) {
                    breite = format.WidthPoints;
                    hoehe = format.HeightPoints;
                }
                var sb = new StringBuilder();
                // Orientation is derived from the size: wider than tall is landscape, and a square
                // page counts as portrait.
                sb.Append($"<style:page-layout style:name=\"{EscapeAttr(name)}\">"
                    + $"<style:page-layout-properties fo:page-width=\"{Laenge(breite)}\" fo:page-height=\"{Laenge(hoehe)}\" "
                    + $"fo:margin-top=\"{Laenge(randOben)}\" fo:margin-right=\"{Laenge(randRechts)}\" "
                    + $"fo:margin-bottom=\"{Laenge(randUnten)}\" fo:margin-left=\"{Laenge(randLinks)}\" "
                    + $"style:print-orientation=\"{(breite > hoehe ? "landscape" : "portrait")}\">");
                // A columns element is written only for more than one column.
                if (spalten > 1) {
                    sb.Append($"<style:columns fo:column-count=\"{spalten.ToString(CultureInfo.InvariantCulture)}\" fo:column-gap=\"{Laenge(spaltenabstand)}\"/>");
                }
                sb.Append("</style:page-layout-properties></style:page-layout>");
                return sb.ToString();
            }

            /// <summary>
            /// dc:creator falls back to the author when no last editor is set. Null or empty values
            /// produce no element at all.
            /// </summary>
            private string MetaXml() {
                var sb = new StringBuilder();
                sb.Append(XmlDeklaration());
                sb.Append("<office:document-meta");
                sb.Append($" xmlns:office=\"{NsOffice}\"");
                sb.Append($" xmlns:meta=\"{NsMeta}\"");
                sb.Append($" xmlns:dc=\"{NsDc}\"");
                sb.Append(" office:version=\"1.3\">");
                sb.Append("<office:meta>");
                FlowExportMetadata metadata = metadaten;
                if (metadata is not null) {
                    MetaElement(sb, "dc:title", metadata.Title);
                    MetaElement(sb, "meta:initial-creator", metadata.Author);
                    MetaElement(sb, "dc:creator", metadata.LastModifiedBy ?? metadata.Author);
                    MetaElement(sb, "dc:subject", metadata.Subject);
                    MetaElement(sb, "dc:description", metadata.Comments);
                    MetaElement(sb, "meta:keyword", metadata.Keywords);
                    // Dates are written in UTC with a Z suffix and whole seconds, e.g. 14:30 at
                    // +02:00 becomes 12:30:00Z.
                    if (metadata.Created is DateTimeOffset erstellt) {
                        MetaElement(sb, "meta:creation-date", erstellt.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
                    }
                    if (metadata.Modified is DateTimeOffset geaendert) {
                        MetaElement(sb, "dc:date", geaendert.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
                    }
                    // Fields without a matching ODF meta element are stored as user-defined
                    // entries under fixed names.
                    MetaBenutzerfeld(sb, "Company", metadata.Company);
                    MetaBenutzerfeld(sb, "Category", metadata.Category);
                    MetaBenutzerfeld(sb, "ContentStatus", metadata.ContentStatus);
                }
                sb.Append("</office:meta>");
                sb.Append("</office:document-meta>");
                return sb.ToString();
            }

            private static void MetaElement(StringBuilder sb, string element, string value) {
                if (!string.IsNullOrEmpty(value)) {
                    sb.Append('<').Append(element).Append('>').Append(Escape(value)).Append("</").Append(element).Append('>');
                }
            }

            private static void MetaBenutzerfeld(StringBuilder sb, string name, string value) {
                if (!string.IsNullOrEmpty(value)) {
                    sb.Append($"<meta:user-defined meta:name=\"{EscapeAttr(name)}\">").Append(Escape(value)).Append("</meta:user-defined>");
                }
            }

            /// <summary>
            /// The root entry and the three XML parts are always listed. Each registered image
            /// follows with its sniffed media type.
            /// </summary>
            private string ManifestXml() {
                var sb = new StringBuilder();
                sb.Append(XmlDeklaration());
                sb.Append($"<manifest:manifest xmlns:manifest=\"{NsManifest}\"");
                sb.Append(" manifest:version=\"1.3\">");
                sb.Append($"<manifest:file-entry manifest:full-path=\"/\" manifest:version=\"1.3\" manifest:media-type=\"{OdtMime}\"/>");
                sb.Append("<manifest:file-entry manifest:full-path=\"content.xml\" manifest:media-type=\"text/xml\"/>");
                sb.Append("<manifest:file-entry manifest:full-path=\"styles.xml\" manifest:media-type=\"text/xml\"/>"
                    + "<manifest:file-entry manifest:full-path=\"meta.xml\" manifest:media-type=\"text/xml\"/>");
                foreach ((string pfad, byte[] _, string mediaType) in bilder) {
                    sb.Append($"<manifest:file-entry manifest:full-path=\"{EscapeAttr(pfad)}\" manifest:media-type=\"{mediaType}\"/>");
                }
                sb.Append("</manifest:manifest>");
                return sb.ToString();
            }

            /// <summary>
            /// The attribute order is fixed, so equal formatting yields equal keys and style reuse
            /// works.
            /// </summary>
            private static string Zeicheneigenschaften(FlowContentRun run) {
                var sb = new StringBuilder();
                if (run.Bold) {
                    sb.Append("fo:font-weight=\"bold\" ");
                }
                if (run.Italic) {
                    sb.Append("fo:font-style=\"italic\" ");
                }
                if (run.Underline) {
                    sb.Append("style:text-underline-style=\"solid\" style:text-underline-width=\"auto\" style:text-underline-color=\"font-color\" ");
                }
                IReadOnlyList<double> farbe = run.Color;
                // A color needs at least three components; shorter lists are ignored.
                if (farbe != null && farbe.Count >= 3) {
                    sb.Append($"fo:color=\"{Farbe(farbe)}\" ");
                }
                if (run.FontSize > 0d) {
                    string groesse = run.FontSize.ToString("0.###", CultureInfo.InvariantCulture);
                    sb.Append($"fo:font-size=\"{groesse}pt\" ");
                }
                if (run.Strikethrough) {
                    sb.Append("style:text-line-through-style=\"solid\" ");
                }
                string schrift = run.FontName;
                if (schrift != null && schrift.Length > 0) {
                    sb.Append($"style:font-name=\"{EscapeAttr(schrift)}\" ");
                }
                IReadOnlyList<double> hervorhebung = run.HighlightColor;
                if (hervorhebung != null && hervorhebung.Count >= 3) {
                    sb.Append($"fo:background-color=\"{Farbe(hervorhebung)}\" ");
                }
                // Rise becomes a percentage of the font size and needs a positive size, e.g. a
                // rise of 3 at 12pt gives 25%. The second value keeps the glyph size at 100%.
                if (run.Rise != 0d && run.FontSize > 0d) {
                    int prozent = (int)Math.Round(run.Rise / run.FontSize * 100d, MidpointRounding.AwayFromZero);
                    sb.Append($"style:text-position=\"{prozent.ToString(CultureInfo.InvariantCulture)}% 100%\" ");
                }
                string sprache = run.Language;
                if (sprache != null && sprache.Length > 0) {
                    // A tag such as de-AT gives language de and country AT. Any further parts are
                    // ignored.
                    string[] teile = sprache.Split('-');
                    sb.Append($"fo:language=\"{EscapeAttr(teile[0])}\" ");
                    if (teile.Length > 1) {
                        sb.Append($"fo:country=\"{EscapeAttr(teile[1])}\" ");
                    }
                }
                return sb.ToString().Trim();
            }

            private static (string Endung, string MediaType) BildFormat(ReadOnlySpan<byte> daten) {
                return OdfShared.SniffImage(daten);
            }
        }

    }
}
