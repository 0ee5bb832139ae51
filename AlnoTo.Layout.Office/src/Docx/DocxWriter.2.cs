/*
 * Turns a flow export model into a DOCX package held entirely in memory. The public Write
 * overloads bring their input to a FlowExportDocument. WriteExport then walks its items once and
 * builds WordprocessingML body markup as strings. Meanwhile a single PackageBuilder collects
 * everything that markup refers to: hyperlink and image relationships, media bytes, footnotes,
 * comments, paragraph styles, heading levels, list usage and the running bookmark, drawing and
 * revision ids. Build zips the parts only after the whole body string exists, because the parts,
 * relationships and content-type overrides it writes depend on that collected state.
 * Untranslatable formulas, undecodable images and explicitly unsupported items are named in the
 * unsupported list, while other unknown items are dropped.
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

namespace AlnoTo.Layout.Office.Docx
{
    /// <summary>
    /// Exports a <see cref="FlowDocument"/> (or a resolved
    /// <see cref="LayoutDocument"/>) as a DOCX package - the containment-side
    /// counterpart of <see cref="DocxReader"/>.
    /// </summary>
    /// <remarks>
    /// Export contract: paragraph, inline and table semantics are preserved -
    /// heading levels, bold/italic/underline/colour/size, table grids and
    /// header rows. Embedded raster images come out as real pictures, sized
    /// to their declared extent, so a round trip read -> write -> read keeps
    /// its pictures. Content without a DOCX equivalent is reported via the
    /// optional <c>unsupported</c> out-parameter rather than guessed at.
    /// </remarks>
    public static class DocxWriter
    {
        /// <summary>
        /// Namespace URIs spliced into part root elements by Document and HeaderFooterPart.
        /// </summary>
        private const string WNs = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        private const string RNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private const string RelNs = "http://schemas.openxmlformats.org/package/2006/relationships";
        private const string CtNs = "http://schemas.openxmlformats.org/package/2006/content-types";
        private const string WpNs = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
        private const string ANs = "http://schemas.openxmlformats.org/drawingml/2006/main";
        private const string PicNs = "http://schemas.openxmlformats.org/drawingml/2006/picture";
        private const string MNs = "http://schemas.openxmlformats.org/officeDocument/2006/math";
        /// <summary>
        /// EMU scale factors: one point is 12700 EMU and one pixel 9525 EMU, so a pixel comes out
        /// as 9525 / 12700 = 0.75 pt.
        /// </summary>
        private const double EmuPerPoint = 12700;
        private const double EmuPerPixel = 9525;

        /// <summary>
        /// Hochgezaehlte FlowDocument-Ueberschriften H1..H9 sollen in DOCX-
        /// Gliederungsebenen 1..9 landen. Word kennt nur neun Ueberschriften-
        /// Ebenen; Aufrufer mit mehr als neun Ebenen werden also hier hart
        /// begrenzt statt das DOCX ungueltig zu machen. Nicht-positive Levels
        /// werden zu Heading1.
        /// </summary>
        private const int MaxHeadingLevel = 9;

        /// <summary>Convenience overload that discards the unsupported-item report.</summary>
        public static byte[] Write(FlowDocument document) => Write(document, out _);

        /// <summary>
        /// Resolves the flow document with LayoutContentExport.FromFlow and writes the result. A
        /// null document throws ArgumentNullException before any package state is created.
        /// </summary>
        public static byte[] Write(FlowDocument document, out IReadOnlyList<string> unsupported)
        {
            System.ArgumentNullException.ThrowIfNull(document);
            return WriteExport(LayoutContentExport.FromFlow(document), out unsupported);
        }

        /// <summary>
        /// Same path as the flow overload, but the export model comes from
        /// LayoutContentExport.FromLayout on the resolved layout.
        /// </summary>
        public static byte[] Write(LayoutDocument document, out IReadOnlyList<string> unsupported)
        {
            System.ArgumentNullException.ThrowIfNull(document);
            return WriteExport(LayoutContentExport.FromLayout(document), out unsupported);
        }

        /// <summary>
        /// Schreibt ein bereits aufgeloestes <see cref="FlowExportDocument"/>
        /// ohne weitere Ableitung.
        /// </summary>
        public static byte[] Write(FlowExportDocument export, out IReadOnlyList<string> unsupported)
            => WriteExport(export, out unsupported);

        private static byte[] WriteExport(FlowExportDocument export, out IReadOnlyList<string> unsupported)
        {
            IReadOnlyList<FlowContentItem> content = export.Items;
            // One builder per call owns all mutable package state. It is configured completely
            // before any body markup is built, because RevisionRuns, CommentRange,
            // CrossReferenceBookmark and TryGetCrossReferencePage read the annotations and page
            // maps set here while items are serialized.
            var builder = new PackageBuilder();
            builder.SetHeaderFooter(export.HeaderText, export.FooterText);
            builder.SetMetadata(export.Metadata);
            builder.SetSections(export.Sections);
            builder.SetPageSize(export.PageSize);
            builder.SetAnnotations(export.Annotations);
            builder.SetOriginalParts(export.OriginalPartsFormat, export.OriginalParts);
            builder.SetFramePages(export.FramePages);
            builder.SetCrossReferencePages(export.CrossReferencePages);

            // body gathers the XML fragments in content order; skipped gathers descriptions of
            // content that produced no output.
            var body = new StringBuilder();
            var skipped = new List<string>();

            // Annotation note numbers are fixed once over the whole content before anything is
            // written. A note therefore has the same number whether its mark ends up inside a
            // heading, inline in a paragraph or as a trailing mark.
            IReadOnlyDictionary<string, int> noteNumbers = FlowDocumentLevel.NumberNotes(content, export.Annotations);
            foreach (FlowContentItem item in content)
            {
                switch (item)
                {
                    case FlowHeadingItem heading:
                        body.Append(Heading(heading, builder, export.Annotations, noteNumbers));
                        break;
                    case FlowParagraphItem paragraph:
                        body.Append(ParagraphWithNoteMarks(paragraph, item, builder, export.Annotations, noteNumbers));
                        // The paragraph's own footnotes are registered after its annotation notes.
                        // AddFootnotes keeps the first text for a number, so a later entry with an
                        // already used number is ignored.
                        if (paragraph.Footnotes is { Count: > 0 })
                        {
                            builder.AddFootnotes(paragraph.Footnotes);
                        }

                        break;
                    case FlowTableItem table:
                        body.Append(Table(table, builder));
                        break;
                    case FlowListItem list:
                        body.Append(List(list, builder));
                        break;
                    case FlowImageItem image:
                        body.Append(Image(image, builder, skipped));
                        break;
                    case FlowPageBreakItem:
                        // A page break is written as its own paragraph holding one run with a
                        // page-type break.
                        body.Append("<w:p><w:r><w:br w:type=\"page\"/></w:r></w:p>");
                        break;
                    case FlowFormulaItem formula:
                        // When LatexToOmml returns null the formula is only reported. Otherwise
                        // the OMML goes straight into a paragraph, and UsesMath makes Document
                        // declare the m namespace on the root element.
                        string? omml = LatexToOmml.Translate(formula.Latex);
                        if (omml is null)
                        {
                            skipped.Add("Formula(untranslatable)");
                        }
                        else
                        {
                            body.Append("<w:p>").Append(omml).Append("</w:p>");
                            builder.UsesMath = true;
                        }
                        break;
                    case FlowSectionBreakItem sectionBreak:
                        // Zusaetzlicher Abschnitt: die Eigenschaften des vorangehenden
                        // Abschnitts landen in einem eigenen Absatz mit <w:sectPr>.
                        if (sectionBreak.SectionIndex <= 0)
                        {
                            // Section 0 never gets a break paragraph, because the body's closing
                            // sectPr describes the last section. A break with index k closes
                            // section k-1: index 2 writes the properties of section 1. The
                            // continue moves on to the next content item.
                            continue;
                        }

                        body.Append("<w:p><w:pPr>")
                            .Append(builder.SectionBreak(sectionBreak.SectionIndex - 1))
                            .Append("</w:pPr></w:p>");
                        break;
                    case FlowUnsupportedItem unsupportedItem:
                        skipped.Add(unsupportedItem.Description);
                        break;
                    default:
                        // Lines and shapes carry no text; they have no DOCX
                        // equivalent and are dropped without comment.
                        break;
                }
            }

            // The report is handed out before Build, so it also covers items that produced no
            // markup.
            unsupported = skipped;
            // Build has to run after the whole body is built, since the parts it emits depend on
            // what building the body recorded.
            return builder.Build(body.ToString());
        }

        private static string Heading(FlowHeadingItem heading, PackageBuilder builder, FlowAnnotations annotations, IReadOnlyDictionary<string, int> noteNumbers)
        {
            // Math.Clamp maps 0 or negative levels to 1 and levels above nine to 9, for example 12
            // becomes 9. UseHeading records the level so that Styles defines Heading styles at
            // least up to it.
            int level = Math.Clamp(heading.Level, 1, MaxHeadingLevel);
            builder.UseHeading(level);

            // A heading without runs falls back to a single unformatted run of its plain Text.
            IReadOnlyList<FlowContentRun> baseRuns = heading.Runs is { Count: > 0 } ? heading.Runs : [new FlowContentRun(heading.Text)];
            IReadOnlyList<FlowNote> notes = FlowDocumentLevel.NotesFor(annotations, heading);
            // Note marks are inserted into the runs only when annotations attach notes to this
            // heading.
            IReadOnlyList<FlowContentRun> runs = notes.Count > 0 ? FlowDocumentLevel.InsertNoteMarks(baseRuns, notes, noteNumbers) : baseRuns;

            var textRuns = new StringBuilder();
            foreach (FlowContentRun run in runs)
            {
                textRuns.Append(Run(run, builder));
            }

            // Each note with an assigned number gets its footnote text registered. A note missing
            // from noteNumbers gets neither a mark nor a footnote.
            foreach (FlowNote note in notes)
            {
                if (noteNumbers.TryGetValue(note.Id, out int number))
                {
                    builder.AddFootnotes([(number, note.Text)]);
                }
            }

            (string commentStart, string commentEnd) = builder.CrossReferenceBookmark(heading);

            // Headings get the Heading{level} style plus the item's break, spacing, indent and
            // alignment properties. commentStart/commentEnd hold the markers from
            // CrossReferenceBookmark, which wrap the runs. Unlike Paragraph, no comment range or
            // revision markup is written here.
            return $"<w:p>{ParagraphProperties(heading, $"Heading{level}", builder)}{commentStart}{textRuns}{commentEnd}</w:p>";
        }

        private static string Paragraph(IReadOnlyList<FlowContentRun> runs, string? linkUrl, string? paragraphStyle, PackageBuilder builder, FlowContentItem? item = null, IReadOnlyList<FlowContentRun>? trailingMarks = null)
        {
            var body = new StringBuilder();
            // When the item's frame has revisions, RevisionRuns rebuilds the paragraph from the
            // concatenated run text as tracked-change markup. That markup replaces the runs
            // entirely, so run formatting, anchors and per-run links are not written for such a
            // paragraph.
            string? revisionBody = item is null ? null : builder.RevisionRuns(item, runs);
            if (revisionBody is not null)
            {
                body.Append(revisionBody);
            }
            else
            {
                foreach (FlowContentRun run in runs)
                {
                    body.Append(Run(run, builder));
                }
            }

            string content = body.ToString();
            // A paragraph-level link wraps every run in one w:hyperlink. An empty paragraph gets
            // no hyperlink and no relationship.
            if (linkUrl is not null && content.Length > 0)
            {
                // OOXML hyperlinks wrap the runs they link.
                string relationshipId = builder.AddHyperlink(linkUrl);
                content = $"<w:hyperlink r:id=\"{relationshipId}\">{content}</w:hyperlink>";
            }

            // Trailing marks are appended after the hyperlink or revision markup, so footnote
            // references sit outside those wrappers.
            if (trailingMarks is not null && trailingMarks.Count > 0)
            {
                foreach (FlowContentRun mark in trailingMarks)
                {
                    content += Run(mark, builder);
                }
            }

            // Without an item only the given style is written. With an item, ParagraphProperties
            // adds the break, spacing, indent and alignment settings as well.
            string properties = item is null ? (paragraphStyle is null ? "" : $"<w:pPr><w:pStyle w:val=\"{paragraphStyle}\"/></w:pPr>") : ParagraphProperties(item, paragraphStyle, builder);

            string open, close;
            // The comment range sits inside the cross-reference bookmark. The result reads
            // bookmarkStart, commentRangeStart, content, commentRangeEnd plus the comment
            // reference run, then bookmarkEnd.
            if (item is not null)
            {
                (open, close) = builder.CommentRange(item);
            }
            else
            {
                (open, close) = ("", "");
            }
            if (item is not null)
            {
                (string crossOpen, string crossClose) = builder.CrossReferenceBookmark(item);
                open = crossOpen + open;
                close = close + crossClose;
            }

            return $"<w:p>{properties}{open}{content}{close}</w:p>";
        }

        /// <summary>
        /// Schreibt einen Absatz samt den Fussnoten-Marken der ihm zugeordneten
        /// Annotationen: die Marken werden per
        /// <see cref="FlowDocumentLevel.InsertNoteMarks"/> in die Runs eingefuegt
        /// oder, bei verlinkten oder ueberarbeiteten Absaetzen, hinten angehaengt.
        /// </summary>
        private static string ParagraphWithNoteMarks(FlowParagraphItem paragraph, FlowContentItem item, PackageBuilder builder, FlowAnnotations annotations, IReadOnlyDictionary<string, int> noteNumbers)
        {
            // A paragraph without annotation notes takes the plain Paragraph path with no marks.
            IReadOnlyList<FlowNote> notes = FlowDocumentLevel.NotesFor(annotations, item);
            if (notes.Count == 0)
            {
                return Paragraph(paragraph.Runs, paragraph.LinkUrl, null, builder, paragraph);
            }

            // A revision-tracked or hyperlinked paragraph carries its run in a
            // revision element / hyperlink; the trailing marks go after it
            // unchanged.
            bool plainRuns = paragraph.LinkUrl is null or { Length: 0 } && builder.RevisionRuns(item, paragraph.Runs) is null;
            IReadOnlyList<FlowContentRun> runs = paragraph.Runs;
            IReadOnlyList<FlowContentRun>? trailingMarks = null;
            if (plainRuns)
            {
                // For plain paragraphs the marks are placed inside the run sequence by
                // InsertNoteMarks.
                runs = FlowDocumentLevel.InsertNoteMarks(paragraph.Runs, notes, noteNumbers);
            }
            else
            {
                // Each trailing mark is an empty-text run whose FootnoteNumber makes RunBody emit
                // only a superscript footnote reference. Notes without a number are filtered out
                // first, so the indexer cannot miss.
                trailingMarks = notes.Where(n => noteNumbers.ContainsKey(n.Id)).Select(n => new FlowContentRun(string.Empty) { FootnoteNumber = noteNumbers[n.Id] }).ToList();
            }

            foreach (FlowNote note in notes)
            {
                if (noteNumbers.TryGetValue(note.Id, out int number))
                {
                    builder.AddFootnotes([(number, note.Text)]);
                }
            }

            return Paragraph(runs, paragraph.LinkUrl, null, builder, paragraph, trailingMarks);
        }

        /// <summary>
        /// Paragraph properties for a content item: its carried style, the
        /// absolute indentation, spacing and alignment. The item's run-level
        /// formatting travels in its runs.
        /// </summary>
        private static string ParagraphProperties(FlowContentItem item, string? styleName, PackageBuilder? builder = null)
        {
            var props = new StringBuilder();
            // An explicit style name wins. Otherwise the item's own paragraph style is mapped
            // through UseParagraphStyle, which needs the builder; without a builder no style is
            // written.
            if (styleName is not null)
            {
                props.Append($"<w:pStyle w:val=\"{EscapeAttr(styleName)}\"/>");
            }
            else if (item.ParagraphStyleName is { Length: > 0 } element)
            {
                if (builder is not null)
                {
                    props.Append($"<w:pStyle w:val=\"{EscapeAttr(builder.UseParagraphStyle(element))}\"/>");
                }
            }

            FlowBreakControl? breaks = item.Breaks;
            if (breaks is { } breakControl)
            {
                if (breakControl.KeepWithNext)
                {
                    props.Append("<w:keepNext/>");
                }

                if (breakControl.KeepTogether)
                {
                    props.Append("<w:keepLines/>");
                }
                if (breakControl.BreakBefore)
                {
                    props.Append("<w:pageBreakBefore/>");
                }

                // MinLinesTogether of 1 switches widow control off and values above 1 switch it
                // on. Zero or negative leaves the element out, so the style's setting applies.
                if (breakControl.MinLinesTogether == 1)
                {
                    props.Append("<w:widowControl w:val=\"false\"/>");
                }
                else if (breakControl.MinLinesTogether > 1)
                {
                    props.Append("<w:widowControl/>");
                }
            }

            // Spacing and indentation are appended after the break settings and before w:jc.
            props.Append(Spacing(item));
            props.Append(Indent(item));

            string? alignment = AlignmentValue(item.Alignment);
            if (alignment is not null)
            {
                props.Append($"<w:jc w:val=\"{alignment}\"/>");
            }

            // Returning an empty string rather than an empty w:pPr keeps unformatted paragraphs
            // minimal.
            return props.Length == 0 ? "" : $"<w:pPr>{props}</w:pPr>";
        }

        private static string Spacing(FlowContentItem item)
        {
            var attrs = new StringBuilder();
            // Only positive before and after spacing is written; zero or negative values are left
            // out.
            if (item.SpaceBefore > 0)
            {
                attrs.Append($" w:before=\"{Twips(item.SpaceBefore)}\"");
            }

            if (item.SpaceAfter > 0)
            {
                attrs.Append($" w:after=\"{Twips(item.SpaceAfter)}\"");
            }

            LineSpacing? spacing = item.LineSpacing;
            // A null spacing or the Auto rule writes no w:line, so the paragraph keeps single
            // spacing from its style.
            if (spacing is null or { Rule: LineSpacingRule.Auto })
            {
                // No line rule.
            }
            else
            {
                switch (spacing.Rule)
                {
                    // Exact and at-least spacing are point values converted to twips, for example
                    // 14 pt becomes w:line="280".
                    case LineSpacingRule.Exactly:
                        attrs.Append($" w:line=\"{Twips(spacing.Value)}\" w:lineRule=\"exact\"");
                        break;
                    case LineSpacingRule.AtLeast:
                        attrs.Append($" w:line=\"{Twips(spacing.Value)}\" w:lineRule=\"atLeast\"");
                        break;
                    case LineSpacingRule.Multiple:
                        // Multiple spacing is measured in 240ths of a line: 1.15 × 240 = 276, and
                        // 1.5 becomes 360.
                        int line = (int)Math.Round(spacing.Value * 240, MidpointRounding.AwayFromZero);
                        attrs.Append($" w:line=\"{line.ToString(CultureInfo.InvariantCulture)}\" w:lineRule=\"auto\"");
                        break;
                }
            }

            return attrs.Length == 0 ? "" : $"<w:spacing{attrs}/>";
        }

        private static string Indent(FlowContentItem item)
        {
            var attrs = new StringBuilder();
            // Only positive left and right indents are written.
            if (item.LeftIndent > 0)
            {
                attrs.Append($" w:left=\"{Twips(item.LeftIndent)}\"");
            }

            if (item.RightIndent > 0)
            {
                attrs.Append($" w:right=\"{Twips(item.RightIndent)}\"");
            }

            // A negative first-line indent becomes a positive hanging value, for example -18 pt is
            // written as w:hanging="360".
            if (item.FirstLineIndent > 0)
            {
                attrs.Append($" w:firstLine=\"{Twips(item.FirstLineIndent)}\"");
            }
            else if (item.FirstLineIndent < 0)
            {
                attrs.Append($" w:hanging=\"{Twips(-item.FirstLineIndent)}\"");
            }

            return attrs.Length == 0 ? "" : $"<w:ind{attrs}/>";
        }

        /// <summary>Points as a twentieths-of-a-point OOXML value.</summary>
        private static string Twips(double points) => ((int)Math.Round(points * 20, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Left and null both yield null, so no w:jc is written and left alignment is implied.
        /// Justify maps to the keyword "both".
        /// </summary>
        private static string? AlignmentValue(TextAlignment? alignment) => alignment switch
        {
            TextAlignment.Center => "center",
            TextAlignment.Right => "right",
            TextAlignment.Justify => "both",
            _ => null
        };

        /// <summary>
        /// Keeps only letters and digits, so "Body Text 2" becomes "BodyText2". A name with none of
        /// them falls back to "Normal", which UseParagraphStyle then pushes past the built-in ids.
        /// </summary>
        private static string StyleId(string name)
        {
            var id = new StringBuilder(name.Length);
            foreach (char character in name)
            {
                if (char.IsLetterOrDigit(character))
                {
                    id.Append(character);
                }
            }

            return id.Length == 0 ? "Normal" : id.ToString();
        }

        private static string Run(FlowContentRun run, PackageBuilder builder)
        {
            string body = RunBody(run, builder);
            // Each anchored run gets a fresh id from the counter shared with comment-page and
            // cross-reference bookmarks, so bookmark ids never repeat within the document.
            if (run.Anchor is { Length: > 0 } anchor)
            {
                int id = builder.NextBookmarkId();
                body = $"<w:bookmarkStart w:id=\"{id}\" w:name=\"{EscapeAttr(BookmarkName(anchor))}\"/>"
                    + body
                    + $"<w:bookmarkEnd w:id=\"{id}\"/>";
            }
            // A run link wraps the bookmark as well. Every call adds a new relationship, even for
            // a URL that was already used.
            if (run.RunLinkUrl is { Length: > 0 } link)
            {
                string rid = builder.AddHyperlink(link);
                body = $"<w:hyperlink r:id=\"{rid}\">{body}</w:hyperlink>";
            }
            return body;
        }

        /// <summary>
        /// Legt einen Sprungmarken-Namen fest, tauscht alles ausser Buchstaben,
        /// Ziffern und "_" gegen "_" aus - Word verlangt am Anfang ein Zeichen
        /// ausser einer Ziffer, sonst verwirft es das ganze Attribut.
        /// </summary>
        private static string BookmarkName(string anchor)
        {
            // Example: "3. Kapitel" becomes "3__Kapitel" and then "_3__Kapitel" because it starts
            // with a digit. An empty anchor becomes "_".
            var bookmark = new StringBuilder(anchor.Length + 1);
            foreach (char character in anchor)
            {
                bookmark.Append(char.IsLetterOrDigit(character) || character == '_' ? character : '_');
            }

            if (bookmark.Length == 0 || char.IsDigit(bookmark[0]))
            {
                bookmark.Insert(0, '_');
            }

            return bookmark.ToString();
        }

        private static string RunBody(FlowContentRun run, PackageBuilder builder)
        {
            // A footnote run writes only the reference mark; its text and formatting are ignored.
            // FootnoteId shifts the number past the two separator ids.
            if (run.FootnoteNumber is { } footnote)
            {
                // A superscript run carrying a footnote reference mark.
                return "<w:r><w:rPr><w:vertAlign w:val=\"superscript\"/></w:rPr>"
                    + $"<w:footnoteReference w:id=\"{FootnoteId(footnote)}\"/></w:r>";
            }

            // A cross-reference becomes a PAGEREF field only when the target's page is known.
            // Otherwise it falls through and is written as ordinary text.
            if (run.CrossReferenceName is { Length: > 0 } referenceName
                && builder.TryGetCrossReferencePage(referenceName, out int pageNumber))
            {
                // Built exactly as CrossReferenceBookmark names its bookmark, so the field points
                // at the target's bookmark. The page number is the field's cached result, already
                // converted to one-based by TryGetCrossReferencePage, and \h makes the field a
                // link.
                string bookmark = "QuerverweisZiel" + BookmarkName(referenceName);
                return "<w:fldSimple w:instr=\" PAGEREF " + bookmark + " \\h \"><w:r><w:t>"
                    + pageNumber.ToString(CultureInfo.InvariantCulture)
                    + "</w:t></w:r></w:fldSimple>";
            }

            string properties = RunProperties(run);
            // xml:space="preserve" keeps leading and trailing spaces of the run text, which Word
            // would otherwise trim.
            string text = "<w:t xml:space=\"preserve\">" + Escape(run.Text) + "</w:t>";
            return "<w:r>" + properties + text + "</w:r>";
        }

        /// <summary>
        /// The OOXML footnote id for an annotation footnote number, shifted so
        /// the regular footnotes keep the ids 2..n (ids 0 and 1 are the
        /// mandatory separator parts of the footnotes part itself).
        /// </summary>
        private static int FootnoteId(int number) => number + 1;

        private static string RunProperties(FlowContentRun run)
        {
            var props = new StringBuilder();
            if (run.Bold)
            {
                props.Append("<w:b/>");
            }

            if (run.Italic)
            {
                props.Append("<w:i/>");
            }

            if (run.Underline)
            {
                props.Append("<w:u w:val=\"single\"/>");
            }

            IReadOnlyList<double>? color = run.Color;
            // A colour needs at least three components, read as 0..1 RGB; anything beyond the
            // third is ignored.
            if (color is { Count: >= 3 })
            {
                props.Append($"<w:color w:val=\"{HexColor(color)}\"/>");
            }

            if (run.FontSize > 0)
            {
                // w:sz is in half-points, so 10.5 pt becomes 21 and 12 pt becomes 24. A zero or
                // negative size writes nothing.
                int halfPoints = (int)Math.Round(run.FontSize * 2, MidpointRounding.AwayFromZero);
                props.Append($"<w:sz w:val=\"{halfPoints.ToString(CultureInfo.InvariantCulture)}\"/>");
            }

            if (run.Strikethrough)
            {
                props.Append("<w:strike/>");
            }

            string? fontName = run.FontName;
            if (fontName is not null && fontName.Length > 0)
            {
                string name = EscapeAttr(fontName);
                props.Append($"<w:rFonts w:ascii=\"{name}\" w:hAnsi=\"{name}\"/>");
            }

            IReadOnlyList<double>? highlight = run.HighlightColor;
            // A highlight is snapped to the nearest palette keyword, because w:highlight accepts
            // only names.
            if (highlight is { Count: >= 3 })
            {
                props.Append($"<w:highlight w:val=\"{NearestHighlight(highlight)}\"/>");
            }

            // Only the sign of Rise matters: positive gives superscript, negative gives subscript,
            // and the amount is not written.
            if (run.Rise > 0)
            {
                props.Append("<w:vertAlign w:val=\"superscript\"/>");
            }
            else if (run.Rise < 0)
            {
                props.Append("<w:vertAlign w:val=\"subscript\"/>");
            }

            string? language = run.Language;
            if (language is not null && language.Length > 0)
            {
                props.Append($"<w:lang w:val=\"{EscapeAttr(language)}\"/>");
            }

            return props.Length == 0 ? "" : $"<w:rPr>{props}</w:rPr>";
        }

        /// <summary>
        /// The OOXML highlight keyword closest to an RGB colour - the WordML
        /// highlight palette is a small fixed set, not arbitrary RGB.
        /// </summary>
        private static string NearestHighlight(IReadOnlyList<double> rgb)
        {
            (string Name, double R, double G, double B)[] palette =
            [
                ("yellow", 1.0, 1.0, 0.0),
                ("green", 0.0, 1.0, 0.0),
                ("cyan", 0.0, 1.0, 1.0),
                ("magenta", 1.0, 0.0, 1.0),
                ("blue", 0.0, 0.0, 1.0),
                ("red", 1.0, 0.0, 0.0),
                ("darkBlue", 0.0, 0.0, 0.5),
                ("darkCyan", 0.0, 0.5, 0.5),
                ("darkGreen", 0.0, 0.5, 0.0),
                ("darkMagenta", 0.5, 0.0, 0.5),
                ("darkRed", 0.5, 0.0, 0.0),
                ("darkYellow", 0.5, 0.5, 0.0),
                ("darkGray", 0.5, 0.5, 0.5),
                ("lightGray", 0.75, 0.75, 0.75),
                ("black", 0.0, 0.0, 0.0),
                ("white", 1.0, 1.0, 1.0),
            ];

            // Picks the entry with the smallest squared RGB distance. The comparison is strict, so
            // ties keep the earlier entry. Example: (0.9, 0.9, 0.1) is 0.03 from yellow and picks
            // "yellow".
            string best = palette[0].Name;
            double bestDistance = double.MaxValue;
            foreach ((var name, double r, double g, double b) in palette)
            {
                double distance = (rgb[0] - r) * (rgb[0] - r)
                    + (rgb[1] - g) * (rgb[1] - g)
                    + (rgb[2] - b) * (rgb[2] - b);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = name;
                }
            }

            return best;
        }

        private static string Table(FlowTableItem table, PackageBuilder builder)
        {
            var xml = new StringBuilder();
            xml.Append("<w:tbl>");
            // All six border edges are single lines. w:sz counts eighths of a point, so 4 gives
            // half-point rules.
            xml.Append("<w:tblPr><w:tblBorders>");
            foreach (string edge in (IEnumerable<string>)["top", "left", "bottom", "right", "insideH", "insideV"])
            {
                xml.Append($"<w:{edge} w:val=\"single\" w:sz=\"4\" w:space=\"0\" w:color=\"auto\"/>");
            }

            xml.Append("</w:tblBorders></w:tblPr>");

            // One w:gridCol per column, with no width.
            xml.Append("<w:tblGrid>");
            for (int c = 0; c < table.Columns; c++)
            {
                xml.Append("<w:gridCol/>");
            }

            xml.Append("</w:tblGrid>");

            // Index the cells by position, then walk the grid row by row.
            var index = new Dictionary<(int, int), FlowTableCellItem>();
            // A later cell at the same position replaces an earlier one. Grid positions without a
            // cell still get an empty cell below.
            foreach (FlowTableCellItem cellItem in table.Cells)
            {
                index[(cellItem.Row, cellItem.Col)] = cellItem;
            }

            // Merges are inclusive corner pairs. Example merge (0,0,1,1) stores spans[(0,0)] = (2
            // columns, 2 rows) and marks (0,1), (1,0) and (1,1) as continuations.
            var spans = new Dictionary<(int, int), (int GridSpan, int RowSpan)>();
            var continuations = new HashSet<(int, int)>();
            foreach ((int row1, int col1, int row2, int col2) in table.Merges)
            {
                spans[(row1, col1)] = (col2 - col1 + 1, row2 - row1 + 1);
                for (int row = row1; row <= row2; row++)
                {
                    for (int col = col1; col <= col2; col++)
                    {
                        if (row != row1 || col != col1)
                        {
                            continuations.Add((row, col));
                        }
                    }
                }
            }

            for (int row = 0; row < table.Rows; row++)
            {
                xml.Append("<w:tr>");
                // Rows before HeaderRows are flagged as header rows that repeat on each page.
                if (row < table.HeaderRows)
                {
                    xml.Append("<w:trPr><w:tblHeader/></w:trPr>");
                }

                for (int col = 0; col < table.Columns; col++)
                {
                    // Continuations covered by a gridSpan produce no w:tc. Only the first column
                    // of a vertical merge below the origin row is written. With merge (0,0,1,1),
                    // row 0 writes one cell and skips (0,1); row 1 writes (1,0) and skips (1,1).
                    if (continuations.Contains((row, col)) && !IsVerticalContinuation(spans, row, col))
                    {
                        continue;
                    }

                    // A missing cell yields an empty paragraph, so the w:tc still holds the
                    // paragraph a table cell needs.
                    _ = index.TryGetValue((row, col), out FlowTableCellItem? cell);
                    var cellBody = new StringBuilder();
                    foreach (FlowContentRun run in (IEnumerable<FlowContentRun>?)cell?.Runs ?? [])
                    {
                        cellBody.Append(Run(run, builder));
                    }

                    var properties = new StringBuilder();
                    // The origin cell carries the horizontal span and starts the vertical merge.
                    // For the 2×2 example that is gridSpan 2 with vMerge restart.
                    if (spans.TryGetValue((row, col), out (int GridSpan, int RowSpan) span))
                    {
                        if (span.GridSpan > 1)
                        {
                            properties.Append($"<w:gridSpan w:val=\"{span.GridSpan.ToString(CultureInfo.InvariantCulture)}\"/>");
                        }

                        if (span.RowSpan > 1)
                        {
                            properties.Append("<w:vMerge w:val=\"restart\"/>");
                        }
                    }
                    else if (continuations.Contains((row, col)))
                    {
                        // A written vertical continuation repeats its origin's gridSpan so the row
                        // keeps its column count. It finds the origin in the same column whose row
                        // range covers this row, then adds a vMerge that continues the merge.
                        foreach (var origin in spans)
                        {
                            if (origin.Key.Item2 == col && row > origin.Key.Item1 && row < origin.Key.Item1 + origin.Value.RowSpan)
                            {
                                if (origin.Value.GridSpan > 1)
                                {
                                    properties.Append($"<w:gridSpan w:val=\"{origin.Value.GridSpan.ToString(CultureInfo.InvariantCulture)}\"/>");
                                }

                                break;
                            }
                        }

                        properties.Append("<w:vMerge/>");
                    }

                    (string commentStart, string commentEnd) = builder.CommentRange(cell?.FrameName);

                    // w:tcPr is emitted only when a span or merge applies.
                    xml.Append("<w:tc>");
                    if (properties.Length > 0)
                    {
                        xml.Append($"<w:tcPr>{properties}</w:tcPr>");
                    }

                    // Every cell holds exactly one paragraph. The comment range keyed by the
                    // cell's frame name surrounds its runs.
                    xml.Append("<w:p>").Append(commentStart)
                        .Append(cellBody)
                        .Append(commentEnd)
                        .Append("</w:p></w:tc>");
                }

                xml.Append("</w:tr>");
            }

            xml.Append("</w:tbl>");
            // A WordprocessingML table needs a paragraph after it.
            xml.Append("<w:p/>");
            return xml.ToString();
        }

        /// <summary>
        /// True only when (row, col) lies below the origin row of a merge and in that merge's first
        /// column. A cell inside a merge but to the right returns false and is skipped. A cell not
        /// below any origin row also returns false.
        /// </summary>
        private static bool IsVerticalContinuation(Dictionary<(int, int), (int GridSpan, int RowSpan)> spans, int row, int col)
        {
            foreach ((int, int) key in spans.Keys)
            {
                (int startRow, int startCol) = key;
                (int gridSpan, int rowSpan) = spans[key];
                if (col < startCol || col >= startCol + gridSpan)
                {
                    continue;
                }
                if (row > startRow && row < startRow + rowSpan)
                {
                    return col == startCol;
                }
            }

            return false;
        }

        private static string List(FlowListItem list, PackageBuilder builder)
        {
            // Bulleted lists use numId 1 and ordered lists numId 2, matching Numbering. Every
            // ordered list in the document shares the same w:num, and in WordprocessingML that
            // means one running count.
            int definition = builder.NumberingId(list.Ordered);
            var xml = new StringBuilder();
            for (int i = 0; i < list.Items.Count; i++)
            {
                // A missing or too-short Levels list gives level 0. Values are clamped to 0..8, so
                // 12 becomes 8 and -1 becomes 0.
                int level = list.Levels is { } levels && i < levels.Count && levels[i] is var rawLevel ? Math.Clamp(rawLevel, 0, MaxListLevel) : 0;
                xml.Append($"<w:p><w:pPr><w:numPr><w:ilvl w:val=\"{level.ToString(CultureInfo.InvariantCulture)}\"/>");
                xml.Append($"<w:numId w:val=\"{definition}\"/></w:numPr></w:pPr>");
                // Formatted runs are used when the item has at least one. Otherwise the plain item
                // string is written as a single unformatted run.
                if (list.ItemRuns is { } runsPerItem && i < runsPerItem.Count && runsPerItem[i].Count > 0)
                {
                    foreach (FlowContentRun run in runsPerItem[i])
                    {
                        xml.Append(Run(run, builder));
                    }
                }
                else
                {
                    xml.Append("<w:r><w:t xml:space=\"preserve\">").Append(Escape(list.Items[i])).Append("</w:t></w:r>");
                }

                xml.Append("</w:p>");
            }

            return xml.ToString();
        }

        /// <summary>
        /// Numbering-Ebene einer Liste wird auf diesen Wert geklammert, weil
        /// Word genau neun Ebenen (0..8) kennt.
        /// </summary>
        private const int MaxListLevel = 8;

        private static string Image(FlowImageItem image, PackageBuilder builder, List<string> skipped)
        {
            // Only the pixel dimensions are read, no full decode.
            int pixelWidth, pixelHeight;
            // Size-reading failures of these three exception types report "Image(undecodable)" and
            // write nothing. Other exception types propagate to the caller.
            try
            {
                (pixelWidth, pixelHeight) = Rasterbild.Masse(image.Bytes);
            }
            catch (Exception exception) when (exception is InvalidDataException or NotSupportedException or ArgumentException)
            {
                skipped.Add("Image(undecodable)");
                return "";
            }

            (string relationshipId, string fileName) = builder.AddImage(image.Bytes);

            // Size the picture to its declared point extent, else fall back
            // to pixels at the default 96 DPI (0.75 pt per pixel).
            long widthEmu = image.Width > 0
                ? (long)Math.Round(image.Width * EmuPerPoint)
                : (long)Math.Round(pixelWidth * EmuPerPixel);
            long heightEmu = image.Height > 0
                ? (long)Math.Round(image.Height * EmuPerPoint)
                : (long)Math.Round(pixelHeight * EmuPerPixel);
            // Example: a declared width of 200 pt gives 2,540,000 EMU, and no width with 640 px
            // gives 6,096,000 EMU. The floor of 1 EMU keeps a zero extent out of the drawing.
            widthEmu = Math.Max(1, widthEmu);
            heightEmu = Math.Max(1, heightEmu);

            // One drawing id serves both wp:docPr and pic:cNvPr, and the builder counter keeps it
            // distinct per picture.
            int drawingId = builder.NextDrawingId();
            string cx = widthEmu.ToString(CultureInfo.InvariantCulture);
            string cy = heightEmu.ToString(CultureInfo.InvariantCulture);
            // The extent appears twice, in wp:extent for layout and a:ext for the shape transform,
            // and the two must agree. r:embed names the image relationship AddImage created.
            string drawing = "<w:r><w:drawing>"
                + "<wp:inline xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\">"
                + $"<wp:extent cx=\"{cx}\" cy=\"{cy}\"/>"
                + "<wp:effectExtent l=\"0\" t=\"0\" r=\"0\" b=\"0\"/>"
                + $"<wp:docPr id=\"{drawingId}\" name=\"{Escape(fileName)}\"/>"
                + "<a:graphic xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\">"
                + "<a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\">"
                + "<pic:pic xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\">"
                + "<pic:nvPicPr>"
                + $"<pic:cNvPr id=\"{drawingId}\" name=\"{Escape(fileName)}\"/>"
                + "<pic:cNvPicPr/></pic:nvPicPr>"
                + "<pic:blipFill>"
                + $"<a:blip r:embed=\"{relationshipId}\"/>"
                + "<a:stretch><a:fillRect/></a:stretch>"
                + "</pic:blipFill>"
                + "<pic:spPr>"
                + $"<a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{cx}\" cy=\"{cy}\"/></a:xfrm>"
                + "<a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom>"
                + "</pic:spPr>"
                + "</pic:pic></a:graphicData></a:graphic></wp:inline></w:drawing></w:r>";
            return "<w:p>" + drawing + "</w:p>";
        }

        private static string Escape(string text)
        {
            var escaped = new StringBuilder(text.Length);
            foreach (char character in text)
            {
                switch (character)
                {
                    case '&':
                        escaped.Append("&amp;");
                        break;
                    case '<':
                        escaped.Append("&lt;");
                        break;
                    case '>':
                        escaped.Append("&gt;");
                        break;
                    case '"':
                        escaped.Append("&quot;");
                        break;
                    case '\'':
                        escaped.Append("&apos;");
                        break;
                    default:
                        // Characters below 0x20 other than tab, line feed and carriage return are
                        // dropped, because XML 1.0 does not allow them.
                        if (character >= 0x20 || character is '\t' or '\n' or '\r')
                        {
                            escaped.Append(character);
                        }

                        break;
                }
            }

            return escaped.ToString();
        }

        private static string HexColor(IReadOnlyList<double> rgb)
        {
            // Channels are scaled to 0..255 and clamped. Example: (1, 0.5, 0) gives 255,
            // Math.Round(127.5) = 128 and 0, which is "FF8000".
            static int Byte(double v) => Math.Clamp((int)Math.Round(v * 255), 0, 255);
            return $"{Byte(rgb[0]):X2}{Byte(rgb[1]):X2}{Byte(rgb[2]):X2}";
        }

        private static string EscapeAttr(string value)
            => value.Replace("&", "&amp;", StringComparison.Ordinal)
                .Replace("\"", "&quot;", StringComparison.Ordinal)
                .Replace("<", "&lt;", StringComparison.Ordinal)
                .Replace(">", "&gt;", StringComparison.Ordinal);

        /// <summary>
        /// Mutable state of one DOCX package under construction: the relationship
        /// id counter, embedded media and the numbering/drawing ids handed out
        /// while the body is being built.
        ///
        /// <para>
        /// Hyperlinks and images get the relationship ids <c>rId11</c>,
        /// <c>rId12</c>, ... (running counter plus ten); the package root uses
        /// <c>rId1</c> and the base parts use named ids such as
        /// <c>rIdStyles</c>, so the ids can never collide.
        /// </para>
        /// </summary>
        private sealed class PackageBuilder
        {
            /// <summary>
            /// Fixed relationship ids for the single header and footer part, referenced from
            /// DocumentRels, the final sectPr and every SectionBreak.
            /// </summary>
            private const string HeaderRelId = "rIdHeader1";
            private const string FooterRelId = "rIdFooter1";

            /// <summary>
            /// Only hyperlinks (External true) and images go here. The flag selects the
            /// relationship type and TargetMode in DocumentRels.
            /// </summary>
            private readonly List<(string Id, string Relationship, bool External)> _relationships = [];
            private readonly List<(string FileName, byte[] Bytes, string ContentType)> _media = [];
            /// <summary>
            /// Keyed by annotation note number. FootnotesPart writes them in ascending number
            /// order.
            /// </summary>
            private readonly Dictionary<int, string> _footnotes = [];
            private bool HasFootnotes => _footnotes.Count > 0;
            private IReadOnlyList<FlowSectionRange> _sections = [];
            /// <summary>
            /// Sorted, so Max gives the deepest heading level used for Styles.
            /// </summary>
            private readonly SortedSet<int> _headingLevels = [];
            /// <summary>
            /// Kept in id order; the list index equals the comment's w:id.
            /// </summary>
            private readonly List<(int Id, FlowComment Comment)> _comments = [];
            private readonly Dictionary<string, int> _commentIds = new(StringComparer.Ordinal);
            /// <summary>
            /// Keyed by comment w:id: the page bookmark and one-based page label that CommentsPart
            /// cites.
            /// </summary>
            private readonly Dictionary<int, (string Bookmark, int Page)> _commentPageRefs = [];
            private readonly HashSet<string> _crossReferenceBookmarksWritten = new(StringComparer.Ordinal);
            private readonly Dictionary<string, string> _paragraphStyles = new(StringComparer.Ordinal);
            /// <summary>
            /// Shared by hyperlinks and images, so their rId numbers interleave in the order they
            /// are added.
            /// </summary>
            private int _relCounter;
            private int _imageCounter;
            private int _drawingId;
            private bool _bulletUsed;
            private bool _orderedUsed;
            private string? _headerText;
            private string? _footerText;
            private byte[]? _customPropertiesXml;
            /// <summary>
            /// Der urspruengliche <c>docProps/custom.xml</c>-Part, unveraendert
            /// uebernommen statt verworfen.
            /// </summary>
            private bool HasCustomProperties => _customPropertiesXml is not null;
            private FlowExportMetadata? _metadata;
            private PageSize? _pageSize;
            private FlowAnnotations? _annotations;
            private int _bookmarkId;
            /// <summary>
            /// Tracked-change ids start at 1 and only ever grow, across all paragraphs.
            /// </summary>
            private int _revisionId = 1;
            /// <summary>
            /// Frame name to zero-based page index; CommentRange adds one for display.
            /// </summary>
            private IReadOnlyDictionary<string, int>? _framePages;
            private int _pageBookmarkCounter;
            private IReadOnlyDictionary<string, int>? _crossReferencePages;

            public bool UsesMath { get; set; }

            /// <summary>
            /// Collects numbered footnotes; the first text for a number wins.
            /// </summary>
            public void AddFootnotes(IReadOnlyList<(int Number, string Text)> footnotes)
            {
                foreach ((int number, string text) in footnotes)
                {
                    _footnotes.TryAdd(number, text);
                }
            }

            public void SetHeaderFooter(string? header, string? footer)
            {
                // Whitespace-only text counts as absent, so no header or footer part, relationship
                // or reference is written.
                _headerText = string.IsNullOrWhiteSpace(header) ? null : header;
                _footerText = string.IsNullOrWhiteSpace(footer) ? null : footer;
            }

            /// <summary>
            /// Keeps the origin document's own docProps/custom.xml part as-is
            /// when the origin was a DOCX package.
            /// </summary>
            public void SetOriginalParts(string? format, IReadOnlyDictionary<string, ReadOnlyMemory<byte>> parts)
            {
                // Only a DOCX origin passes its custom properties through. An empty part is
                // ignored, and the bytes are copied into an array owned by the builder.
                if (!string.Equals(format, "docx", StringComparison.Ordinal))
                {
                    return;
                }

                if (parts.TryGetValue("docProps/custom.xml", out ReadOnlyMemory<byte> custom) && custom.Length > 0)
                {
                    _customPropertiesXml = custom.ToArray();
                }
            }

            public void SetMetadata(FlowExportMetadata? metadata)
            {
                _metadata = metadata;
            }

            public void SetFramePages(IReadOnlyDictionary<string, int>? framePages)
            {
                _framePages = framePages;
            }

            public void SetCrossReferencePages(IReadOnlyDictionary<string, int>? crossReferencePages)
            {
                _crossReferencePages = crossReferencePages;
            }

            public bool TryGetCrossReferencePage(string name, out int pageNumber)
            {
                // Pages are stored zero-based and returned one-based: a stored 0 comes back as
                // page 1. An unknown name returns false with page 0.
                if (_crossReferencePages is not null && _crossReferencePages.TryGetValue(name, out int zero))
                {
                    pageNumber = zero + 1;
                    return true;
                }

                pageNumber = 0;
                return false;
            }

            public void SetSections(IReadOnlyList<FlowSectionRange> sections)
            {
                _sections = sections;
            }

            public void SetPageSize(PageSize? pageSize)
            {
                _pageSize = pageSize;
            }

            /// <summary>
            /// Remembers which <see cref="FlowAnnotations"/> the body should be
            /// built against - <see cref="CommentRange(string?)"/> looks up by this
            /// model's frame-name anchors.
            /// </summary>
            public void SetAnnotations(FlowAnnotations? annotations)
            {
                _annotations = annotations;
            }

            public void UseHeading(int level)
            {
                _headingLevels.Add(level);
            }

            /// <summary>
            /// Returns the stable styleId for a paragraph style name, allocating
            /// one the first time a name is used.
            /// </summary>
            public string UseParagraphStyle(string name)
            {
                if (_paragraphStyles.TryGetValue(name, out string? existing))
                {
                    return existing;
                }

                // Collisions with built-in ids or ids already handed out get a numeric suffix
                // starting at 2. Example: "Heading 1" maps to "Heading1", which is built in, so it
                // becomes "Heading12".
                string baseId = StyleId(name);
                string id = baseId;
                for (int suffix = 2; IsBuiltInStyleId(id) || _paragraphStyles.ContainsValue(id); suffix++)
                {
                    id = baseId + suffix.ToString(CultureInfo.InvariantCulture);
                }

                _paragraphStyles[name] = id;
                return id;
            }

            private static bool IsBuiltInStyleId(string id)
                => id is "Normal" or "CommentReference" or "CommentText"
                    || (id.Length == 8 && id.StartsWith("Heading", StringComparison.Ordinal) && id[7] is >= '1' and <= '9');

            /// <summary>
            /// Legt eine eindeutige <c>w:id</c> fuer Sprungmarken fest (geteilter
            /// Zaehler fuer Anker, Kommentarseiten und Querverweisziele).
            /// ECMA-376 verlangt keine bestimmte ID-Reihenfolge.
            /// </summary>
            public int NextBookmarkId() => ++_bookmarkId;

            /// <summary>
            /// Kommentarbereichs-Marken fuer einen geankerten
            /// <see cref="FlowContentItem"/> - nur der
            /// <see cref="FlowContentItem.FrameName"/>-Anker wird ausgewertet;
            /// fehlt er oder gibt es zu ihm keinen Kommentar, entstehen keine
            /// Markierungen.
            /// </summary>
            public (string Start, string End) CommentRange(FlowContentItem item) => CommentRange(item.FrameName);

            /// <summary>
            /// Kommentarbereichs-Marken fuer einen Rahmen: fuer jeden Kommentar,
            /// dessen Anker den Rahmen nennt, <c>w:commentRangeStart</c>/<c>-End</c>
            /// samt Referenz-Run. Ist die Seite des Rahmens bekannt, umschliesst
            /// zusaetzlich eine Seiten-Bookmark den Bereich, auf die der
            /// Kommentartext per PAGEREF verweist.
            /// </summary>
            public (string Start, string End) CommentRange(string? frameName)
            {
                // Comments are matched by their anchor's frame name with ordinal string equality.
                // No annotations, no frame name or no matching comment all yield empty markers.
                if (_annotations is not null && frameName is { Length: > 0 } frame)
                {
                    var matching = _annotations.Comments.Where(c => c.Anchor.FrameName == frame).ToList();
                    if (matching.Count == 0)
                    {
                        return ("", "");
                    }

                    var start = new StringBuilder();
                    var end = new StringBuilder();
                    string? pageBookmark = null;
                    int pageLabel = 0;
                    if (_framePages is not null && _framePages.TryGetValue(frame, out int page))
                    {
                        // Each call for a frame with a known page creates a new bookmark, named
                        // KommentarSeite1, KommentarSeite2 and so on. The page label is one-based.
                        pageBookmark = "KommentarSeite" + (++_pageBookmarkCounter).ToString(CultureInfo.InvariantCulture);
                        pageLabel = page + 1;
                        int bookmarkId = NextBookmarkId();
                        start.Append($"<w:bookmarkStart w:id=\"{bookmarkId}\" w:name=\"{pageBookmark}\"/>");
                        end.Append($"<w:bookmarkEnd w:id=\"{bookmarkId}\"/>");
                    }

                    foreach (FlowComment comment in matching)
                    {
                        int id = CommentId(comment);
                        if (pageBookmark is not null)
                        {
                            // A comment marked in several places keeps the page reference of its
                            // last marking.
                            _commentPageRefs[id] = (pageBookmark, pageLabel);
                        }

                        // All matching comments share one range: starts in comment order, then the
                        // ends, each followed by a CommentReference-styled reference run.
                        start.Append($"<w:commentRangeStart w:id=\"{id}\"/>");
                        end.Append($"<w:commentRangeEnd w:id=\"{id}\"/>")
                            .Append("<w:r><w:rPr><w:rStyle w:val=\"CommentReference\"/></w:rPr>")
                            .Append($"<w:commentReference w:id=\"{id}\"/></w:r>");
                    }

                    return (start.ToString(), end.ToString());
                }

                return ("", "");
            }

            /// <summary>
            /// Numeric w:id eines Kommentars, in der Reihenfolge der ersten
            /// Markierung vergeben - dasselbe <c>_comments</c> bekommt dann
            /// spaeter den w:comments-Part.
            /// </summary>
            private int CommentId(FlowComment comment)
            {
                if (_commentIds.TryGetValue(comment.Id, out int existing))
                {
                    return existing;
                }

                // Ids follow the order of first marking, 0, 1, 2 and so on. A comment id seen
                // again reuses its number without adding a second entry.
                int id = _comments.Count;
                _commentIds[comment.Id] = id;
                _comments.Add((id, comment));
                return id;
            }

            /// <summary>
            /// Bookmark an der Stelle eines querverwiesenen Ziels, damit das
            /// begleitende PAGEREF-Feld die Zielseite bekommt; geschrieben nur
            /// einmal pro Ziel, auch wenn mehrere Verweise denselben treffen.
            /// </summary>
            public (string Start, string End) CrossReferenceBookmark(FlowContentItem item)
            {
                string? name = item.CrossReferenceTargetName;
                // Without a cross-reference page map no bookmark is written. RunBody likewise
                // writes PAGEREF fields only when that map resolves the name.
                if (name is not { Length: > 0 } || _crossReferencePages is null)
                {
                    return ("", "");
                }

                string bookmark = "QuerverweisZiel" + BookmarkName(name);
                // HashSet.Add returns false for a bookmark already written, so a repeated target
                // gets empty markers and the bookmark name stays unique.
                if (!_crossReferenceBookmarksWritten.Add(bookmark))
                {
                    return ("", "");
                }

                int bookmarkId = NextBookmarkId();
                return ($"<w:bookmarkStart w:id=\"{bookmarkId}\" w:name=\"{bookmark}\"/>", $"<w:bookmarkEnd w:id=\"{bookmarkId}\"/>");
            }

            /// <summary>
            /// OOXML tracked-change markup for an item with overlapping
            /// <see cref="FlowRevision"/> records, or null - no revisions touch
            /// the item, so its runs serialize as plain runs. The paragraph's
            /// text is diffed against the anchors' proposed texts
            /// (<see cref="FlowAnnotations.Segments"/>); inserted segments
            /// serialize as <c>w:ins</c>, deleted ones as <c>w:del</c> over
            /// <c>w:delText</c>, equal segments as plain runs.
            /// </summary>
            public string? RevisionRuns(FlowContentItem item, IReadOnlyList<FlowContentRun> runs)
            {
                if (_annotations is null || item.FrameName is not { Length: > 0 } frame
                    || !_annotations.Revisions.Any(r => r.Anchor.FrameName == frame))
                {
                    return null;
                }

                // The diff runs on the concatenated plain text of all runs. An empty segment list
                // falls back to null, and the caller then writes plain runs.
                string text = string.Concat(runs.Select(r => r.Text));
                IReadOnlyList<FlowRevisionSegment> segments = _annotations.Segments(frame, text);
                if (segments.Count == 0)
                {
                    return null;
                }

                var xml = new StringBuilder();
                // The ref local aliases the field, so each revisionId++ advances the builder-wide
                // counter and w:ins/w:del ids never repeat.
                ref int revisionId = ref _revisionId;
                foreach (FlowRevisionSegment segment in segments)
                {
                    string escaped = Escape(segment.Text);
                    // A missing author is written as an empty w:author attribute.
                    string author = EscapeAttr(segment.Author ?? "");
                    switch (segment.Kind)
                    {
                        case FlowRevisionKind.Inserted:
                            xml.Append($"<w:ins w:id=\"{revisionId++}\" w:author=\"{author}\">")
                               .Append("<w:r><w:t xml:space=\"preserve\">").Append(escaped).Append("</w:t></w:r></w:ins>");
                            break;
                        case FlowRevisionKind.Deleted:
                            xml.Append($"<w:del w:id=\"{revisionId++}\" w:author=\"{author}\">")
                               .Append("<w:r><w:delText xml:space=\"preserve\">").Append(escaped).Append("</w:delText></w:r></w:del>");
                            break;
                        default:
                            xml.Append("<w:r><w:t xml:space=\"preserve\">").Append(escaped).Append("</w:t></w:r>");
                            break;
                    }
                }

                return xml.ToString();
            }

            private bool HasComments => _comments.Count > 0;
            private bool HasHeader => _headerText is not null;
            private bool HasFooter => _footerText is not null;

            public string AddHyperlink(string url)
            {
                // The counter is offset by ten: the first link or image gets rId11, the next
                // rId12, and so on.
                string id = "rId" + (++_relCounter + 10);
                _relationships.Add((id, url, External: true));
                return id;
            }

            public (string RelationshipId, string FileName) AddImage(ReadOnlyMemory<byte> bytes)
            {
                (string extension, string contentType) = SniffImage(bytes.Span);
                // Media files are numbered image1, image2 and so on in call order, with the
                // extension SniffImage picks, for example image1.png.
                string fileName = "image" + (++_imageCounter) + "." + extension;
                string relationshipId = "rId" + (++_relCounter + 10);
                _relationships.Add((relationshipId, "media/" + fileName, External: false));
                _media.Add((fileName, bytes.ToArray(), contentType));
                return (relationshipId, fileName);
            }

            public int NextDrawingId() => ++_drawingId;

            public int NumberingId(bool ordered)
            {
                // These flags decide whether Build writes numbering.xml and whether its
                // relationship and override appear.
                if (ordered)
                {
                    _orderedUsed = true;
                    return 2;
                }

                _bulletUsed = true;
                return 1;
            }

            public byte[] Build(string body)
            {
                // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing
                // the archive writes the zip central directory, so ToArray runs only after the
                // using block.
                using var stream = new MemoryStream();
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
                {
                    WriteEntry(archive, "[Content_Types].xml", ContentTypes());
                    WriteEntry(archive, "_rels/.rels", RootRels());
                    WriteEntry(archive, "word/document.xml", Document(body));
                    WriteEntry(archive, "word/styles.xml", Styles());
                    WriteEntry(archive, "word/_rels/document.xml.rels", DocumentRels());
                    // Every optional part is written under the same condition that ContentTypes
                    // and DocumentRels or RootRels use for its override and relationship. Changing
                    // one of these conditions means changing all three.
                    if (HasHeader)
                    {
                        WriteEntry(archive, "word/header1.xml", HeaderFooterPart("hdr", _headerText!));
                    }

                    if (HasFooter)
                    {
                        WriteEntry(archive, "word/footer1.xml", HeaderFooterPart("ftr", _footerText!));
                    }

                    if (_bulletUsed || _orderedUsed)
                    {
                        WriteEntry(archive, "word/numbering.xml", Numbering());
                    }

                    if (HasFootnotes)
                    {
                        WriteEntry(archive, "word/footnotes.xml", FootnotesPart());
                    }

                    if (HasComments)
                    {
                        WriteEntry(archive, "word/comments.xml", CommentsPart());
                    }

                    if (_metadata is not null)
                    {
                        WriteEntry(archive, "docProps/core.xml", CorePart(_metadata));
                        WriteEntry(archive, "docProps/app.xml", AppPart(_metadata));
                    }

                    if (HasCustomProperties)
                    {
                        WriteBinary(archive, "docProps/custom.xml", _customPropertiesXml!);
                    }

                    foreach ((string fileName, byte[] bytes, _) in _media)
                    {
                        WriteBinary(archive, "word/media/" + fileName, bytes);
                    }
                }

                return stream.ToArray();
            }

            private bool HasNumbering => _bulletUsed || _orderedUsed;

            private string ContentTypes()
            {
                var xml = new StringBuilder();
                // Parts whose extension has no Default need an explicit Override; document and
                // styles are always present.
                xml.Append("<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/>");
                xml.Append("<Override PartName=\"/word/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.styles+xml\"/>");
                if (HasNumbering)
                {
                    xml.Append("<Override PartName=\"/word/numbering.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.numbering+xml\"/>");
                }

                if (HasHeader)
                {
                    xml.Append("<Override PartName=\"/word/header1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.header+xml\"/>");
                }

                if (HasFooter)
                {
                    xml.Append("<Override PartName=\"/word/footer1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.footer+xml\"/>");
                }

                if (HasFootnotes)
                {
                    xml.Append("<Override PartName=\"/word/footnotes.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.footnotes+xml\"/>");
                }

                if (HasComments)
                {
                    xml.Append("<Override PartName=\"/word/comments.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.comments+xml\"/>");
                }

                if (_metadata is not null)
                {
                    xml.Append("<Override PartName=\"/docProps/core.xml\" ContentType=\"application/vnd.openxmlformats-package.core-properties+xml\"/>");
                    xml.Append("<Override PartName=\"/docProps/app.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.extended-properties+xml\"/>");
                }

                if (HasCustomProperties)
                {
                    xml.Append("<Override PartName=\"/docProps/custom.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.custom-properties+xml\"/>");
                }

                // The Default entries cover every extension SniffImage can return (png, jpg, tif),
                // so media files need no per-file override.
                return Declaration()
                    + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                    + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                    + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                    + "<Default Extension=\"png\" ContentType=\"image/png\"/>"
                    + "<Default Extension=\"jpg\" ContentType=\"image/jpeg\"/>"
                    + "<Default Extension=\"jpeg\" ContentType=\"image/jpeg\"/>"
                    + "<Default Extension=\"tif\" ContentType=\"image/tiff\"/>"
                    + "<Default Extension=\"tiff\" ContentType=\"image/tiff\"/>"
                    + xml
                    + "</Types>";
            }

            private string RootRels()
            {
                var xml = new StringBuilder();
                xml.Append(Declaration());
                xml.Append("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
                // rId1 for the main document is the only relationship always present. The property
                // parts are linked only when they are written.
                xml.Append("<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/>");
                if (_metadata is not null)
                {
                    xml.Append("<Relationship Id=\"rIdCore\" Type=\"http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties\" Target=\"docProps/core.xml\"/>");
                    xml.Append("<Relationship Id=\"rIdApp\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/extended-properties\" Target=\"docProps/app.xml\"/>");
                }

                if (HasCustomProperties)
                {
                    xml.Append("<Relationship Id=\"rIdCustom\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/custom-properties\" Target=\"docProps/custom.xml\"/>");
                }

                xml.Append("</Relationships>");
                return xml.ToString();
            }

            private string Document(string body)
            {
                var extra = new StringBuilder();
                // The final sectPr refers to the header and footer parts when they exist and uses
                // the last section's geometry.
                if (HasHeader)
                {
                    extra.Append($"<w:headerReference w:type=\"default\" r:id=\"{HeaderRelId}\"/>");
                }

                if (HasFooter)
                {
                    extra.Append($"<w:footerReference w:type=\"default\" r:id=\"{FooterRelId}\"/>");
                }

                // The math namespace is declared only after a formula was written, which is why
                // Document must run after the body is complete.
                string mathNamespace = UsesMath ? " xmlns:m=\"http://schemas.openxmlformats.org/officeDocument/2006/math\"" : "";
                return Declaration()
                    + "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" "
                    + $"xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" "
                    + $"xmlns:wp=\"{WpNs}\" xmlns:a=\"{ANs}\" xmlns:pic=\"{PicNs}\"{mathNamespace}>"
                    + "<w:body>"
                    + body
                    + "<w:sectPr>"
                    + extra
                    + SectionGeometry()
                    + "</w:sectPr></w:body></w:document>";
            }

            /// <summary>
            /// <c>&lt;w:sectPr&gt;</c> eines Zwischen-Abschnitts (ab da andere
            /// Spaltenzahl oder Randbreiten, FlowSectionBreakItem oben) - so
            /// bekommt ein zweispaltiger Textflussabschnitt dieselben zwei Spalten
            /// wie im Original. Ausserhalb der bekannten Abschnitte leer.
            /// </summary>
            public string SectionBreak(int sectionIndex)
            {
                // An index outside the known sections gives an empty string, leaving an empty
                // w:pPr in the break paragraph.
                if (sectionIndex < 0 || sectionIndex >= _sections.Count)
                {
                    return string.Empty;
                }

                // Each section refers to the header and footer, so sections before the last show them too.
                string references = (HasHeader ? $"<w:headerReference w:type=\"default\" r:id=\"{HeaderRelId}\"/>" : "")
                    + (HasFooter ? $"<w:footerReference w:type=\"default\" r:id=\"{FooterRelId}\"/>" : "");
                // Each section break repeats the header and footer references, followed by the
                // geometry of the section it closes.
                return "<w:sectPr>" + references + SectionGeometry(sectionIndex) + "</w:sectPr>";
            }

            private string SectionGeometry(int sectionIndex = -1)
            {
                if (_sections.Count > 0)
                {
                    // -1 selects the last section for the body's closing sectPr; other values pick
                    // that section.
                    int index = sectionIndex < 0 ? _sections.Count - 1 : sectionIndex;
                    FlowSection section = _sections[index].Section;
                    var geometry = new StringBuilder();
                    // Page size and margins come from points converted to twips by Tw; the header
                    // and footer distances are fixed.
                    geometry.Append($"<w:pgSz w:w=\"{Tw(section.PageSize.WidthPoints)}\" w:h=\"{Tw(section.PageSize.HeightPoints)}\"/>");
                    geometry.Append(
                        $"<w:pgMar w:top=\"{Tw(section.MarginTop)}\" w:right=\"{Tw(section.MarginRight)}\" "
                        + $"w:bottom=\"{Tw(section.MarginBottom)}\" w:left=\"{Tw(section.MarginLeft)}\" "
                        + "w:header=\"708\" w:footer=\"708\" w:gutter=\"0\"/>");
                    // Column settings are written only for more than one column, with the gutter
                    // as w:space.
                    if (section.ColumnCount > 1)
                    {
                        geometry.Append($"<w:cols w:num=\"{section.ColumnCount.ToString(CultureInfo.InvariantCulture)}\" "
                            + $"w:space=\"{Tw(section.ColumnGutter)}\"/>");
                    }

                    // A numbering restart writes the section's start page number.
                    if (section.RestartPageNumbering)
                    {
                        geometry.Append($"<w:pgNumType w:start=\"{section.StartPageNumber.ToString(CultureInfo.InvariantCulture)}\"/>");
                    }

                    return geometry.ToString();
                }

                // Without sections the page size comes from the export's PageSize, or else from
                // fixed twip values. The margins are 1440 twips on each side, which is 72 pt at 20
                // twips per point.
                string width = _pageSize.HasValue ? Tw(_pageSize.Value.WidthPoints) : "11906";
                string height = _pageSize.HasValue ? Tw(_pageSize.Value.HeightPoints) : "16838";
                return $"<w:pgSz w:w=\"{width}\" w:h=\"{height}\"/>"
                    + "<w:pgMar w:top=\"1440\" w:right=\"1440\" w:bottom=\"1440\" w:left=\"1440\" "
                    + "w:header=\"708\" w:footer=\"708\" w:gutter=\"0\"/>";
            }

            /// <summary>Points as twentieths of a point OOXML value.</summary>
            private static string Tw(double points)
                => ((int)Math.Round(points * 20, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture);

            private static string HeaderFooterPart(string tag, string text)
            {
                var xml = new StringBuilder();
                xml.Append(Declaration());
                xml.Append($"<w:{tag} xmlns:w=\"{WNs}\" xmlns:r=\"{RNs}\">");
                // Line breaks are normalised to \n and each line becomes one paragraph. Example:
                // "a\r\nb" gives two paragraphs, and a trailing newline adds an empty last
                // paragraph.
                foreach (string paragraph in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
                {
                    xml.Append("<w:p><w:r><w:t xml:space=\"preserve\">").Append(Escape(paragraph)).Append("</w:t></w:r></w:p>");
                }

                xml.Append($"</w:{tag}>");
                return xml.ToString();
            }

            private const string FootnotesNs = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

            private string FootnotesPart()
            {
                var xml = new StringBuilder();
                xml.Append(Declaration());
                xml.Append($"<w:footnotes xmlns:w=\"{FootnotesNs}\">");
                // Ids 0 and 1 hold the separator and continuation separator, which is why
                // FootnoteId starts regular footnotes at 2.
                xml.Append("<w:footnote w:type=\"separator\" w:id=\"0\"><w:p><w:r><w:separator/></w:r></w:p></w:footnote>");
                xml.Append("<w:footnote w:type=\"continuationSeparator\" w:id=\"1\"><w:p><w:r><w:continuationSeparator/></w:r></w:p></w:footnote>");
                // Footnotes are written in ascending number order, whatever order they were added
                // in.
                foreach ((int number, string text) in _footnotes.OrderBy(kv => kv.Key))
                {
                    xml.Append($"<w:footnote w:id=\"{FootnoteId(number)}\">");
                    // Word's own reference marks: only the footnote body's first
                    // run carries the superscript reference element.
                    xml.Append("<w:p><w:pPr><w:pStyle w:val=\"FootnoteText\"/></w:pPr>");
                    xml.Append("<w:r><w:rPr><w:vertAlign w:val=\"superscript\"/></w:rPr><w:footnoteRef/></w:r>");
                    // The leading space separates the footnote text from the reference mark before
                    // it.
                    xml.Append("<w:r><w:t xml:space=\"preserve\"> ").Append(Escape(text)).Append("</w:t></w:r>");
                    xml.Append("</w:p></w:footnote>");
                }

                xml.Append("</w:footnotes>");
                return xml.ToString();
            }

            private string DocumentRels()
            {
                var xml = new StringBuilder();
                xml.Append(Declaration());
                xml.Append("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
                // Base parts use named ids such as rIdStyles, so they cannot clash with the
                // numeric rId11-and-up ids of links and images.
                xml.Append("<Relationship Id=\"rIdStyles\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/>");
                if (HasNumbering)
                {
                    xml.Append("<Relationship Id=\"rIdNumbering\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/numbering\" Target=\"numbering.xml\"/>");
                }

                if (HasHeader)
                {
                    xml.Append($"<Relationship Id=\"{HeaderRelId}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/header\" Target=\"header1.xml\"/>");
                }

                if (HasFooter)
                {
                    xml.Append($"<Relationship Id=\"{FooterRelId}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/footer\" Target=\"footer1.xml\"/>");
                }

                if (HasFootnotes)
                {
                    xml.Append("<Relationship Id=\"rIdFootnotes\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/footnotes\" Target=\"footnotes.xml\"/>");
                }

                if (HasComments)
                {
                    xml.Append("<Relationship Id=\"rIdComments\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/comments\" Target=\"comments.xml\"/>");
                }

                // Link targets are written with TargetMode External; images point to media/imageN
                // inside the package.
                foreach ((string id, string relationship, bool external) in _relationships)
                {
                    string relType = external
                        ? "http://schemas.openxmlformats.org/officeDocument/2006/relationships/hyperlink"
                        : "http://schemas.openxmlformats.org/officeDocument/2006/relationships/image";
                    string targetMode = external ? " TargetMode=\"External\"" : "";
                    xml.Append($"<Relationship Id=\"{id}\" Type=\"{relType}\" Target=\"{EscapeAttr(relationship)}\"{targetMode}/>");
                }

                xml.Append("</Relationships>");
                return xml.ToString();
            }

            private string Styles()
            {
                var xml = new StringBuilder();
                xml.Append(Declaration());
                xml.Append("<w:styles xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\">");
                // The default Normal style is always defined; other paragraph styles, comment
                // styles and headings are based on it.
                xml.Append("<w:style w:type=\"paragraph\" w:default=\"1\" w:styleId=\"Normal\"><w:name w:val=\"Normal\"/></w:style>");
                if (HasComments)
                {
                    xml.Append("<w:style w:type=\"character\" w:styleId=\"CommentReference\"><w:name w:val=\"annotation reference\"/><w:rPr><w:sz w:val=\"16\"/></w:rPr></w:style>");
                    xml.Append("<w:style w:type=\"paragraph\" w:styleId=\"CommentText\"><w:name w:val=\"annotation text\"/><w:basedOn w:val=\"Normal\"/></w:style>");
                }

                // One definition per style name passed to UseParagraphStyle, under the id
                // allocated there.
                foreach ((string name, string id) in _paragraphStyles)
                {
                    xml.Append($"<w:style w:type=\"paragraph\" w:styleId=\"{EscapeAttr(id)}\">")
                        .Append($"<w:name w:val=\"{EscapeAttr(name)}\"/>")
                        .Append("<w:basedOn w:val=\"Normal\"/></w:style>");
                }

                // At least Heading1 to Heading6 are always defined, and more when deeper levels
                // were used: a document using Heading8 defines Heading1 to Heading8.
                int topLevel = Math.Max(6, _headingLevels.Count > 0 ? _headingLevels.Max : 0);
                for (int level = 1; level <= topLevel; level++)
                {
                    xml.Append($"<w:style w:type=\"paragraph\" w:styleId=\"Heading{level}\">");
                    xml.Append($"<w:name w:val=\"heading {level}\"/>");
                    xml.Append("<w:basedOn w:val=\"Normal\"/>");
                    xml.Append($"<w:pPr><w:outlineLvl w:val=\"{level - 1}\"/></w:pPr>");
                    // Sizes are half-points, so Heading1 is 18 pt and levels 6 and beyond are 11
                    // pt. outlineLvl is zero-based, so Heading1 has outline level 0.
                    int size = level switch
                    {
                        1 => 36,
                        2 => 32,
                        3 => 28,
                        4 => 26,
                        5 => 24,
                        _ => 22
                    };
                    xml.Append($"<w:rPr><w:b/><w:sz w:val=\"{size.ToString(CultureInfo.InvariantCulture)}\"/></w:rPr>");
                    xml.Append("</w:style>");
                }
                xml.Append("</w:styles>");
                return xml.ToString();
            }

            private string Numbering()
            {
                var xml = new StringBuilder();
                xml.Append(Declaration());
                xml.Append("<w:numbering xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\">");
                // abstractNum 0 is the bullet scheme and abstractNum 1 the ordered scheme, each
                // with nine levels matching MaxListLevel. Both are always written together.
                xml.Append("<w:abstractNum w:abstractNumId=\"0\">");
                for (int i = 0; i <= MaxListLevel; i++)
                {
                    // Each nesting level cycles through three distinct bullet
                    // glyphs.
                    string bullet = (i % 3) switch
                    {
                        0 => "•",
                        1 => "◦",
                        _ => "▪"
                    };
                    xml.Append($"<w:lvl w:ilvl=\"{i.ToString(CultureInfo.InvariantCulture)}\">")
                        .Append("<w:numFmt w:val=\"bullet\"/>")
                        .Append($"<w:lvlText w:val=\"{bullet}\"/>")
                        .Append("<w:pPr><w:ind w:left=\"").Append(ListIndent(i))
                        .Append("\" w:hanging=\"360\"/></w:pPr></w:lvl>");
                }

                xml.Append("</w:abstractNum>");
                xml.Append("<w:abstractNum w:abstractNumId=\"1\">");
                for (int i = 0; i <= MaxListLevel; i++)
                {
                    // Ordered lists likewise cycle a numbering format per
                    // nesting level: decimal, lower-alpha, lower-roman.
                    string numFmt = (i % 3) switch
                    {
                        0 => "decimal",
                        1 => "lowerLetter",
                        _ => "lowerRoman"
                    };
                    xml.Append($"<w:lvl w:ilvl=\"{i.ToString(CultureInfo.InvariantCulture)}\">")
                        .Append("<w:start w:val=\"1\"/>")
                        .Append($"<w:numFmt w:val=\"{numFmt}\"/>")
                        .Append($"<w:lvlText w:val=\"%{(i + 1).ToString(CultureInfo.InvariantCulture)}.\"/>")
                        .Append("<w:pPr><w:ind w:left=\"").Append(ListIndent(i))
                        .Append("\" w:hanging=\"360\"/></w:pPr></w:lvl>");
                }

                xml.Append("</w:abstractNum>");
                // numId 1 and 2 bind to the bullet and ordered schemes; NumberingId returns these
                // ids.
                xml.Append("<w:num w:numId=\"1\"><w:abstractNumId w:val=\"0\"/></w:num>");
                xml.Append("<w:num w:numId=\"2\"><w:abstractNumId w:val=\"1\"/></w:num>");
                xml.Append("</w:numbering>");
                return xml.ToString();
            }

            /// <summary>
            /// Einzug jeder Numbering-Ebene in Twips: die Basis-Ebene bekommt
            /// den ueblichen 720-Twips-Einzug, jede weitere zusaetzlich 720, so
            /// dass jede Schachtelungsebene sichtbar weiter eingerueckt ist.
            /// </summary>
            private static string ListIndent(int level) => (720 + level * 720).ToString(CultureInfo.InvariantCulture);

            /// <summary>
            /// <c>word/comments.xml</c>-Part - bekommt pro Kommentar Autor und
            /// Datum aus <see cref="FlowComment.Author"/>/
            /// <see cref="FlowComment.Timestamp"/> sowie, wenn die Seite bekannt
            /// ist, die Seitenreferenz per PAGEREF-Feld aus
            /// <see cref="_commentPageRefs"/>.
            /// </summary>
            private string CommentsPart()
            {
                var xml = new StringBuilder();
                xml.Append(Declaration());
                xml.Append("<w:comments xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\">");
                foreach ((int id, FlowComment comment) in _comments)
                {
                    // The timestamp string is copied as-is into w:date; an empty or missing one
                    // omits the attribute.
                    string date = comment.Timestamp is { Length: > 0 } t ? $" w:date=\"{EscapeAttr(t)}\"" : "";
                    xml.Append($"<w:comment w:id=\"{id.ToString(CultureInfo.InvariantCulture)}\" ")
                        .Append($"w:author=\"{EscapeAttr(comment.Author ?? string.Empty)}\"{date}>");
                    xml.Append("<w:p><w:pPr><w:pStyle w:val=\"CommentText\"/></w:pPr>");
                    xml.Append("<w:r><w:t xml:space=\"preserve\">");
                    // A reply is marked by a text prefix naming the parent id, and a resolved
                    // comment by a suffix. No separate threading or resolution markup is written.
                    if (comment.ReplyTo is { Length: > 0 } parent)
                    {
                        xml.Append(Escape($"[Antwort auf {parent}] "));
                    }

                    xml.Append(Escape(comment.Text));
                    if (comment.Resolved)
                    {
                        xml.Append(Escape(" [erledigt]"));
                    }

                    xml.Append("</w:t></w:r>");
                    // Das Feld kommt ohne w:fldChar aus - daher der fldSimple,
                    // nicht der zusammengesetzte Feldablauf.
                    if (_commentPageRefs.TryGetValue(id, out var page))
                    {
                        // A known page appends " (S. n)", with n as the cached result of a PAGEREF
                        // field aimed at the page bookmark CommentRange placed around the anchor.
                        xml.Append("<w:r><w:t xml:space=\"preserve\"> (S. </w:t></w:r>");
                        xml.Append("<w:fldSimple w:instr=\" PAGEREF ").Append(page.Bookmark).Append(" \\h \">");
                        xml.Append("<w:r><w:t>").Append(page.Page.ToString(CultureInfo.InvariantCulture)).Append("</w:t></w:r>");
                        xml.Append("</w:fldSimple>");
                        xml.Append("<w:r><w:t xml:space=\"preserve\">)</w:t></w:r>");
                    }

                    xml.Append("</w:p></w:comment>");
                }
                xml.Append("</w:comments>");
                return xml.ToString();
            }

            private static string CorePart(FlowExportMetadata metadata)
            {
                var xml = new StringBuilder();
                xml.Append(Declaration());
                xml.Append(
                    "<cp:coreProperties xmlns:cp=\"http://schemas.openxmlformats.org/package/2006/metadata/core-properties\" " +
                    "xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:dcterms=\"http://purl.org/dc/terms/\" " +
                    "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">");
                // Element skips null or empty values, so absent metadata fields leave no empty
                // elements.
                Element(xml, "dc:title", metadata.Title);
                Element(xml, "dc:creator", metadata.Author);
                Element(xml, "dc:subject", metadata.Subject);
                Element(xml, "dc:description", metadata.Comments);
                Element(xml, "cp:keywords", metadata.Keywords);
                Element(xml, "cp:category", metadata.Category);
                Element(xml, "cp:contentStatus", metadata.ContentStatus);
                Element(xml, "cp:lastModifiedBy", metadata.LastModifiedBy);
                // Dates are written in UTC with a trailing Z, as the W3CDTF type requires.
                if (metadata.Created is { } created)
                {
                    xml.Append("<dcterms:created xsi:type=\"dcterms:W3CDTF\">")
                        .Append(Escape(created.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)))
                        .Append("</dcterms:created>");
                }

                if (metadata.Modified is { } modified)
                {
                    xml.Append("<dcterms:modified xsi:type=\"dcterms:W3CDTF\">")
                        .Append(Escape(modified.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)))
                        .Append("</dcterms:modified>");
                }

                xml.Append("</cp:coreProperties>");
                return xml.ToString();
            }

            private static string AppPart(FlowExportMetadata metadata)
            {
                var xml = new StringBuilder();
                xml.Append(Declaration());
                xml.Append("<Properties xmlns=\"http://schemas.openxmlformats.org/officeDocument/2006/extended-properties\">");
                Element(xml, "Company", metadata.Company);
                // The metadata Creator is written as the extended-properties Application entry.
                Element(xml, "Application", metadata.Creator);
                xml.Append("</Properties>");
                return xml.ToString();
            }

            private static void Element(StringBuilder xml, string name, string? value)
            {
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }

                xml.Append('<').Append(name).Append('>').Append(Escape(value)).Append("</").Append(name).Append('>');
            }

            /// <summary>
            /// Picks the media file extension and content type from the
            /// image's magic bytes: JPEG, TIFF, else PNG.
            /// </summary>
            private static (string Extension, string ContentType) SniffImage(ReadOnlySpan<byte> span)
            {
                // JPEG is detected by its three-byte start marker, and TIFF by the "II*" or "MM"
                // byte-order prefix. Anything else, including unrecognised data, is labelled PNG.
                if (span.Length >= 3 && span[0] == 0xFF && span[1] == 0xD8 && span[2] == 0xFF)
                {
                    return ("jpg", "image/jpeg");
                }

                if (span.Length >= 4 && ((span[0] == 'I' && span[1] == 'I' && span[2] == 0x2A) || (span[0] == 'M' && span[1] == 'M')))
                {
                    return ("tif", "image/tiff");
                }

                return ("png", "image/png");
            }

            private static void WriteEntry(ZipArchive archive, string path, string content)
                => WriteBinary(archive, path, Encoding.UTF8.GetBytes(content));

            private static void WriteBinary(ZipArchive archive, string path, byte[] bytes)
            {
                // Each path gets one new entry with optimal compression, and the bytes are written
                // through the entry stream.
                ZipArchiveEntry entry = archive.CreateEntry(path, CompressionLevel.Optimal);
                using Stream destination = entry.Open();
                destination.Write(bytes);
            }

            /// <summary>
            /// Every XML part starts with the same UTF-8 standalone declaration; WriteEntry encodes
            /// the text as UTF-8 to match.
            /// </summary>
            private static string Declaration() => "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>";

            private static string EscapeAttr(string value)
                => value.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;").Replace(">", "&gt;");
        }
    }
}
