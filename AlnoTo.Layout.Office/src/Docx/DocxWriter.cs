/*
 * Converts a document model into the bytes of a DOCX package, a ZIP archive of XML parts assembled
 * as strings. Every public Write overload first reduces its input to a FlowExportDocument.
 * BuildDocument then walks its items in order and appends one XML fragment per item to a single
 * body string. While doing so it calls a private PackageBuilder, which collects relationships,
 * media, footnotes, comments, paragraph styles and flags. Only after the whole body exists does
 * BuildPackage emit the archive, because which optional parts, content types and relationships get
 * written depends on what the body generation recorded.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using AlnoTo.Fonts;
using AlnoTo.Imaging;
using AlnoTo.Layout;
using AlnoTo.Layout.Formel;

namespace AlnoTo.Layout.Office.Docx;

/// <summary>
/// Erzeugt aus einem Flow-Dokument eine DOCX-Datei: Überschriften erhalten
/// Formatvorlagen (Navigationsbereich), Bilder werden als eingebettete Grafiken geschrieben
/// und Gleichungen als natives <i>OfficeMath</i>.
/// </summary>
public static class DocxWriter
{
    private const string WordNamespace = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";// http://schemas.openxmlformats.org/wordprocessingml/2006/main

    private const string RelationshipsNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";// http://schemas.openxmlformats.org/officeDocument/2006/relationships

    private const string PackageRelationshipsNamespace = "http://schemas.openxmlformats.org/package/2006/relationships";// http://schemas.openxmlformats.org/package/2006/relationships

    private const string ContentTypesNamespace = "http://schemas.openxmlformats.org/package/2006/content-types";// http://schemas.openxmlformats.org/package/2006/content-types

    private const string WordprocessingDrawingNamespace = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";// http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing

    private const string DrawingNamespace = "http://schemas.openxmlformats.org/drawingml/2006/main";// http://schemas.openxmlformats.org/drawingml/2006/main

    private const string PictureNamespace = "http://schemas.openxmlformats.org/drawingml/2006/picture";// http://schemas.openxmlformats.org/drawingml/2006/picture

    private const string MathNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/math";// http://schemas.openxmlformats.org/officeDocument/2006/math

    /// <summary>
    /// Used as the literal 12700 in ImageXml: 914400 EMU per inch divided by 72 points per inch, so
    /// a 72 pt wide image becomes 914400 EMU.
    /// </summary>
    private const double EmuPerPoint = 12700d;// EMU je Punkt.

    /// <summary>
    /// Used as the literal 9525 in ImageXml when no explicit size is given: 914400 EMU per inch
    /// divided by 96 pixels per inch, so 100 px becomes 952500 EMU.
    /// </summary>
    private const double EmuPerPixel = 9525d;// EMU je Pixel bei 96 DPI.

    /// <summary>
    /// Same bound as the literal clamp in HeadingXml, which maps levels below 1 to 1 and above 9 to
    /// 9.
    /// </summary>
    private const int MaxHeadingLevel = 9;

    /// <summary>
    /// Same bound as the literal clamp in ListXml; NumberingXml defines exactly the levels 0
    /// through 8, so no list paragraph can reference an undefined level.
    /// </summary>
    private const int MaxListLevel = 8;

    /// <summary>
    /// Erzeugt die DOCX-Datei.
    /// </summary>
    /// <param name="document">Zu schreibendes Flow-Dokument.</param>
    /// <returns>DOCX-Nutzdaten.</returns>
    public static byte[] Write(FlowDocument document)
    {
        // The messages about content that could not be written are gathered as usual and then
        // discarded here.
        IReadOnlyList<string> _;
        return Write(document, out _);
    }

    /// <summary>
    /// Erzeugt die DOCX-Datei und meldet nicht darstellbare Inhalte, etwa Gleichungen,
    /// die sich nicht übersetzen lassen, oder Bilder mit unlesbaren Daten.
    /// </summary>
    /// <param name="document">Zu schreibendes Flow-Dokument.</param>
    /// <param name="unsupported">Meldungen zu den nicht dargestellten Inhalten.</param>
    /// <returns>DOCX-Nutzdaten.</returns>
    public static byte[] Write(FlowDocument document, out IReadOnlyList<string> unsupported)
    {
        ArgumentNullException.ThrowIfNull(document, StringTable.C());
        // FromFlow turns the flow document into the flat export item list that BuildDocument
        // consumes; the page layout is not needed for this path.
        return BuildDocument(LayoutContentExport.FromFlow(document), out unsupported);
    }

    /// <summary>
    /// Erzeugt die DOCX-Datei direkt aus einem Layout-Dokument.
    /// </summary>
    /// <param name="document">Zu schreibendes Layout-Dokument.</param>
    /// <param name="unsupported">Meldungen zu den nicht dargestellten Inhalten.</param>
    /// <returns>DOCX-Nutzdaten.</returns>
    public static byte[] Write(LayoutDocument document, out IReadOnlyList<string> unsupported)
    {
        ArgumentNullException.ThrowIfNull(document, StringTable.C());
        // Same pipeline as the flow overload, but the export items are taken from an already laid
        // out document, which can carry page data such as frame pages and cross-reference pages.
        return BuildDocument(LayoutContentExport.FromLayout(document), out unsupported);
    }

    /// <summary>
    /// Erzeugt die DOCX-Datei aus einem Export-Dokument.
    /// </summary>
    /// <param name="export">Zu schreibender Export.</param>
    /// <param name="unsupported">Meldungen zu den nicht dargestellten Inhalten.</param>
    /// <returns>DOCX-Nutzdaten.</returns>
    public static byte[] Write(FlowExportDocument export, out IReadOnlyList<string> unsupported)
    {
        return BuildDocument(export, out unsupported);
    }

    /// <summary>
    /// Runs the single conversion pass: it configures the builder, renders every item into one body
    /// string, and collects messages for anything it cannot render. The builder setters must run
    /// before the loop, because CommentRange, Revisions, CrossReferenceTarget,
    /// TryGetCrossReferencePage and SectionBreakProperties read the annotations, frame pages,
    /// cross-reference pages and sections while items are rendered. BuildPackage must run last,
    /// since the flags and collections filled during rendering decide which parts go into the
    /// archive.
    /// </summary>
    private static byte[] BuildDocument(FlowExportDocument export, out IReadOnlyList<string> unsupported)
    {
        IReadOnlyList<FlowContentItem> items = export.Items;
        PackageBuilder builder = new PackageBuilder();
        builder.SetHeaderFooter(export.HeaderText, export.FooterText);
        builder.SetMetadata(export.Metadata);
        builder.SetSections(export.Sections);
        builder.SetPageSize(export.PageSize);
        builder.SetAnnotations(export.Annotations);
        builder.SetOriginalParts(export.OriginalPartsFormat, export.OriginalParts);
        builder.SetFramePages(export.FramePages);
        builder.SetCrossReferencePages(export.CrossReferencePages);
        StringBuilder stringBuilder = new StringBuilder();
        List<string> list = [];
        // Note numbers are assigned once for the whole item list up front, so a note keeps the
        // same number in its inline mark and in its footnote entry, whichever item renders it.
        IReadOnlyDictionary<string, int> dictionary = FlowDocumentLevel.NumberNotes(items, export.Annotations);
        foreach (FlowContentItem item in items)
        {
            if (item is FlowHeadingItem FlowHeadingItem)
            {
                stringBuilder.Append(HeadingXml(FlowHeadingItem, builder, export.Annotations, dictionary));
            }
            else if (item is FlowParagraphItem FlowParagraphItem)
            {
                // Paragraph notes from the annotations are handled inside ParagraphItemXml; the
                // footnotes carried directly on the paragraph are registered separately right
                // after.
                stringBuilder.Append(ParagraphItemXml(FlowParagraphItem, item, builder, export.Annotations, dictionary));
                IReadOnlyList<(int Number, string Text)>? footnotes = FlowParagraphItem.Footnotes;
                if (footnotes != null && footnotes.Count > 0)
                {
                    // AddFootnotes uses TryAdd, so if two sources register the same number, the
                    // text registered first is the one written to the footnotes part.
                    builder.AddFootnotes(FlowParagraphItem.Footnotes);
                }
            }
            else if (item is FlowTableItem FlowTableItem)
            {
                stringBuilder.Append(TableXml(FlowTableItem, builder));
            }
            else if (item is FlowListItem FlowListItem)
            {
                stringBuilder.Append(ListXml(FlowListItem, builder));
            }
            else if (item is FlowImageItem flowImageItem)
            {
                stringBuilder.Append(ImageXml(flowImageItem, builder, list));
            }
            else if (item is FlowPageBreakItem)
            {
                stringBuilder.Append(StringTable.uA());
            }
            else if (item is FlowFormulaItem FlowFormulaItem)
            {
                // A null translation means the LaTeX could not be mapped to OfficeMath; the item
                // is then skipped entirely and only a message is recorded.
                string? text = LatexToOmml.Translate(FlowFormulaItem.Latex);
                if (text == null)
                {
                    list.Add(StringTable.ua());
                    continue;
                }
                // The translated OfficeMath is wrapped in the same outer fragment pair that
                // HeadingXml and ParagraphXml put around their output.
                stringBuilder.Append(StringTable.uB()).Append(text).Append(StringTable.ub());
                // Setting this flag makes DocumentXml add its extra root fragment; it has to be
                // set before BuildPackage runs.
                builder.HasMath = true;
            }
            else if (item is FlowSectionBreakItem FlowSectionBreakItem)
            {
                // A break that opens section n writes the properties of section n−1, closing the
                // preceding section. A break with index 0 writes nothing, and the last section's
                // properties are written once at the end of the body by DocumentXml. Example:
                // sections 0, 1, 2 with breaks at 1 and 2 produce properties for 0 and 1 inline
                // and 2 at the end.
                if (FlowSectionBreakItem.SectionIndex > 0)
                {
                    stringBuilder.Append(StringTable.uC()).Append(builder.SectionBreakProperties(FlowSectionBreakItem.SectionIndex - 1))
                        .Append(StringTable.uc());
                }
            }
            else if (item is FlowUnsupportedItem FlowUnsupportedItem)
            {
                // Items the exporter already marked as unrepresentable add their description to
                // the messages and produce no XML.
                list.Add(FlowUnsupportedItem.Description);
            }
        }

        unsupported = list;
        // The body is complete here, so every counter and flag the package parts depend on is
        // final.
        return builder.BuildPackage(stringBuilder.ToString());
    }

    /// <summary>
    /// Renders one heading paragraph. The style name is built from a fixed prefix plus the clamped
    /// level, and the level is recorded so StylesXml defines a style for it. Because an explicit
    /// style name is passed to ParagraphProperties, an item's own ParagraphStyleName is not used
    /// for headings. Note marks, footnotes and a cross-reference bookmark are handled as for
    /// paragraphs, but headings never go through the revision or hyperlink paths.
    /// </summary>
    private static string HeadingXml(FlowHeadingItem heading, PackageBuilder builder, FlowAnnotations annotations,
        IReadOnlyDictionary<string, int> noteNumbers)
    {
        int level = Math.Clamp(heading.Level, 1, 9);
        builder.AddHeadingLevel(level);
        IReadOnlyList<FlowContentRun> items;
        // A heading without runs, or with an empty run list, falls back to a single unformatted
        // run holding its plain text.
        if (heading.Runs == null || heading.Runs.Count <= 0)
        {
            IReadOnlyList<FlowContentRun> empty = [new FlowContentRun(heading.Text)];
            items = empty;
        }
        else
        {
            items = heading.Runs;
        }

        IReadOnlyList<FlowContentRun> source = items;
        IReadOnlyList<FlowNote> list = FlowDocumentLevel.NotesFor(annotations, heading);
        // Note marks are spliced into the runs only when annotations hold notes for this heading;
        // otherwise the runs are used unchanged.
        IReadOnlyList<FlowContentRun> runs =
            list.Count > 0 ? FlowDocumentLevel.InsertNoteMarks(source, list, noteNumbers) : source;
        StringBuilder stringBuilder = new StringBuilder();
        foreach (FlowContentRun item in runs)
        {
            stringBuilder.Append(RunXml(item, builder));
        }

        foreach (FlowNote item2 in list)
        {
            // Notes that NumberNotes did not number get no footnote entry and, through
            // InsertNoteMarks' numbering map, no usable reference.
            if (noteNumbers.TryGetValue(item2.Id, out int value))
            {
                builder.AddFootnotes([(value, item2.Text)]);
            }
        }

        // The bookmark start goes before the run content and the end after it, so the whole
        // heading text becomes the cross-reference target; the pair is empty when the heading is
        // no target or the name was already used.
        var (text, text2) = builder.CrossReferenceTarget(heading);
        return $"{StringTable.uB()}{ParagraphProperties(heading, $"{StringTable.TJ()}{level}", builder)}{text}{stringBuilder}{text2}{StringTable.ub()}";
    }

    /// <summary>
    /// Renders one paragraph around a run list. If the item has revision markup, that markup
    /// replaces the runs entirely, so per-run formatting, anchors and run links are not written in
    /// that case. A paragraph link wraps the whole content only when there is content. Trailing
    /// marks are appended after that wrapper so footnote references stay outside the hyperlink.
    /// With no item, only the optional style name is written as paragraph properties and no comment
    /// or cross-reference markup is added.
    /// </summary>
    private static string ParagraphXml(IReadOnlyList<FlowContentRun> runs, string? linkUrl, string? paragraphStyle, PackageBuilder builder,
        FlowContentItem? item = null, IReadOnlyList<FlowContentRun>? trailingMarks = null)
    {
        StringBuilder stringBuilder = new StringBuilder();
        // Revisions returns null whenever the paragraph has no matching revision segments, which
        // selects the normal run rendering below.
        string? text = ((item == null) ? null : builder.Revisions(item, runs));
        if (text != null)
        {
            stringBuilder.Append(text);
        }
        else
        {
            foreach (FlowContentRun item2 in runs)
            {
                stringBuilder.Append(RunXml(item2, builder));
            }
        }

        string text2 = stringBuilder.ToString();
        // An empty paragraph gets no hyperlink relationship, so AddHyperlink is not called and no
        // relationship is left without a use.
        if (linkUrl != null && text2.Length > 0)
        {
            string rel = builder.AddHyperlink(linkUrl);
            text2 = $"{StringTable.uD()}{rel}{StringTable.ae()}{text2}{StringTable.ud()}";
        }

        if (trailingMarks != null && trailingMarks.Count > 0)
        {
            foreach (FlowContentRun item3 in trailingMarks)
            {
                text2 += RunXml(item3, builder);
            }
        }

        // Items go through the full ParagraphProperties path; bare run lists use either no
        // properties or just the given style name.
        string item4 = ((item == null) ? ((paragraphStyle == null) ? StringTable.kY() : (StringTable.uE() + paragraphStyle + StringTable.ue())) : ParagraphProperties(item, paragraphStyle, builder));
        string str;
        string str2;
        if (item != null)
        {
            var (str3, str4) = builder.CommentRange(item);
            str = str3;
            str2 = str4;
        }
        else
        {
            str = StringTable.kY();
            str2 = StringTable.kY();
        }

        if (item != null)
        {
            var (text3, text4) = builder.CrossReferenceTarget(item);
            // The cross-reference bookmark is placed outside the comment range on both sides:
            // start before the comment start, end after the comment end.
            str = text3 + str;
            str2 += text4;
        }

        return $"{StringTable.uB()}{item4}{str}{text2}{str2}{StringTable.ub()}";
    }

    /// <summary>
    /// Renders a paragraph item together with the notes anchored to it. Without notes it passes
    /// straight to ParagraphXml. With notes, marks are inserted into the runs only when the
    /// paragraph has no link and no revision markup. Otherwise each numbered note becomes a
    /// trailing empty run that carries only its FootnoteNumber and is written after the content.
    /// Either way, every numbered note's text is registered as a footnote.
    /// </summary>
    private static string ParagraphItemXml(FlowParagraphItem paragraph, FlowContentItem item, PackageBuilder builder, FlowAnnotations annotations,
        IReadOnlyDictionary<string, int> noteNumbers)
    {
        IReadOnlyList<FlowNote> list = FlowDocumentLevel.NotesFor(annotations, item);
        if (list.Count == 0)
        {
            return ParagraphXml(paragraph.Runs, paragraph.LinkUrl, null, builder, paragraph);
        }

        string? linkUrl = paragraph.LinkUrl;
        // Revisions is called here only as a test, but it also advances the builder's revision id
        // counter for each insertion or deletion it renders, and ParagraphXml calls it again for
        // the same item.
        bool inlineMarks = (linkUrl == null || linkUrl.Length <= 0) && builder.Revisions(item, paragraph.Runs) == null;
        IReadOnlyList<FlowContentRun> runs = paragraph.Runs;
        IReadOnlyList<FlowContentRun>? trailingMarks = null;
        if (inlineMarks)
        {
            runs = FlowDocumentLevel.InsertNoteMarks(paragraph.Runs, list, noteNumbers);
        }
        else
        {
            // Notes without an entry in noteNumbers are filtered out here, so they get neither a
            // mark nor a footnote.
            trailingMarks = list
                .Where(note => noteNumbers.ContainsKey(note.Id))
                .Select(note => new FlowContentRun(string.Empty) { FootnoteNumber = noteNumbers[note.Id] })
                .ToList();
        }

        foreach (FlowNote note in list)
        {
            if (noteNumbers.TryGetValue(note.Id, out int value))
            {
                builder.AddFootnotes([(value, note.Text)]);
            }
        }

        return ParagraphXml(runs, paragraph.LinkUrl, null, builder, paragraph, trailingMarks);
    }

    /// <summary>
    /// Builds the paragraph property block from, in this order, the style, the keep and break
    /// flags, the line count option, spacing, indentation and alignment. An explicit styleName
    /// wins. Otherwise the item's ParagraphStyleName is mapped to a unique style id through the
    /// builder, and that only works when a builder is passed. If nothing applies, an empty string
    /// is returned, so no empty property container is written.
    /// </summary>
    private static string ParagraphProperties(FlowContentItem item, string? styleName, PackageBuilder? builder = null)
    {
        StringBuilder stringBuilder = new StringBuilder();
        if (styleName != null)
        {
            stringBuilder.Append($"{StringTable.uF()}{EscapeAttribute(styleName)}{StringTable.aJ()}");
        }
        else
        {
            string? paragraphStyleName = item.ParagraphStyleName;
            if (paragraphStyleName != null && paragraphStyleName.Length > 0 && builder != null)
            {
                stringBuilder.Append($"{StringTable.uF()}{EscapeAttribute(builder.GetStyleId(paragraphStyleName))}{StringTable.aJ()}");
            }
        }

        FlowBreakControl? breaks = item.Breaks;
        if (breaks != null)
        {
            if (breaks.KeepWithNext)
            {
                stringBuilder.Append(StringTable.uf());
            }

            if (breaks.KeepTogether)
            {
                stringBuilder.Append(StringTable.uG());
            }

            if (breaks.BreakBefore)
            {
                stringBuilder.Append(StringTable.ug());
            }

            // A value of 1 and a value above 1 select different fragments; zero or a negative
            // value writes nothing.
            if (breaks.MinLinesTogether == 1)
            {
                stringBuilder.Append(StringTable.uH());
            }
            else if (breaks.MinLinesTogether > 1)
            {
                stringBuilder.Append(StringTable.uh());
            }
        }

        stringBuilder.Append(SpacingXml(item));
        stringBuilder.Append(IndentationXml(item));
        // Left alignment and a missing alignment both map to null, so only center, right and
        // justify are written.
        string? text = AlignmentValue(item.Alignment);
        if (text != null)
        {
            stringBuilder.Append($"{StringTable.uI()}{text}{StringTable.aJ()}");
        }

        if (stringBuilder.Length != 0)
        {
            return $"{StringTable.ui()}{stringBuilder}{StringTable.uJ()}";
        }

        return StringTable.kY();
    }

    /// <summary>
    /// Writes spacing in twips, and only values above zero. With Proportional line spacing or no
    /// line spacing, the line value is omitted while before and after spacing are still written.
    /// </summary>
    private static string SpacingXml(FlowContentItem item)
    {
        StringBuilder stringBuilder = new StringBuilder();
        if (item.SpaceBefore > 0d)
        {
            stringBuilder.Append($"{StringTable.uj()}{ToTwips(item.SpaceBefore)}{StringTable.n()}");
        }

        if (item.SpaceAfter > 0d)
        {
            stringBuilder.Append($"{StringTable.uK()}{ToTwips(item.SpaceAfter)}{StringTable.n()}");
        }

        LineSpacing? lineSpacing = item.LineSpacing;
        if (lineSpacing != null && lineSpacing.Rule != LineSpacingRule.Proportional)
        {
            switch (lineSpacing.Rule)
            {
                case LineSpacingRule.Exact:
                    stringBuilder.Append($"{StringTable.uk()}{ToTwips(lineSpacing.Value)}{StringTable.uL()}");
                    break;
                case LineSpacingRule.AtLeast:
                    stringBuilder.Append($"{StringTable.uk()}{ToTwips(lineSpacing.Value)}{StringTable.ul()}");
                    break;
                case LineSpacingRule.Lines:
                {
                    // A Lines value is scaled to 240ths of a line and not to twips: 1.5 lines
                    // gives 360, and 1.15 gives 276.
                    int val = (int)Math.Round(lineSpacing.Value * 240d, MidpointRounding.AwayFromZero);
                    stringBuilder.Append(
                        $"{StringTable.uk()}{val.ToString(CultureInfo.InvariantCulture)}{StringTable.uM()}");
                    break;
                }
            }
        }

        if (stringBuilder.Length != 0)
        {
            return $"{StringTable.um()}{stringBuilder}{StringTable.eC()}";
        }

        return StringTable.kY();
    }

    /// <summary>
    /// Writes indentation in twips for positive left and right values. A positive first-line indent
    /// and a negative one use different fragments. The negative case writes its magnitude, so −18
    /// pt becomes 360 under the second fragment.
    /// </summary>
    private static string IndentationXml(FlowContentItem item)
    {
        StringBuilder stringBuilder = new StringBuilder();
        if (item.LeftIndent > 0d)
        {
            stringBuilder.Append($"{StringTable.uN()}{ToTwips(item.LeftIndent)}{StringTable.n()}");
        }

        if (item.RightIndent > 0d)
        {
            stringBuilder.Append($"{StringTable.un()}{ToTwips(item.RightIndent)}{StringTable.n()}");
        }

        if (item.FirstLineIndent > 0d)
        {
            stringBuilder.Append($"{StringTable.uO()}{ToTwips(item.FirstLineIndent)}{StringTable.n()}");
        }
        else if (item.FirstLineIndent < 0d)
        {
            stringBuilder.Append($"{StringTable.uo()}{ToTwips(0d - item.FirstLineIndent)}{StringTable.n()}");
        }

        if (stringBuilder.Length != 0)
        {
            return $"{StringTable.uP()}{stringBuilder}{StringTable.eC()}";
        }

        return StringTable.kY();
    }

    /// <summary>
    /// Converts points to twips, twenty per point, rounding halves away from zero: 12.3 pt gives
    /// 246, and 0.025 pt gives 1.
    /// </summary>
    private static string ToTwips(double points)
    {
        return ((int)Math.Round(points * 20d, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture);
    }

    private static string? AlignmentValue(TextAlignment? alignment)
    {
        return alignment switch
        {
            TextAlignment.Center => StringTable.Bw(),
            TextAlignment.Right => StringTable.BP(),
            TextAlignment.Justify => StringTable.tL(),
            _ => null
        };
    }

    /// <summary>
    /// Builds a style id by keeping only letters and digits, so "Body Text 2" gives "BodyText2". A
    /// name with none of them gets a fixed StringTable fallback. Uniqueness is not handled here but
    /// by PackageBuilder.GetStyleId.
    /// </summary>
    private static string ToStyleId(string styleName)
    {
        StringBuilder stringBuilder = new StringBuilder(styleName.Length);
        string text = styleName;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (char.IsLetterOrDigit(ch))
            {
                stringBuilder.Append(ch);
            }
        }

        if (stringBuilder.Length != 0)
        {
            return stringBuilder.ToString();
        }

        return StringTable.up();
    }

    /// <summary>
    /// Renders one run. The content comes first, then an optional bookmark around it, then an
    /// optional hyperlink around both, so a run with an anchor and a link has the bookmark inside
    /// the link. Each bookmark id comes from the builder's shared counter, so ids stay unique
    /// across run anchors, page bookmarks and cross-reference targets.
    /// </summary>
    private static string RunXml(FlowContentRun run, PackageBuilder builder)
    {
        string text = RunContentXml(run, builder);
        string? anchor;
        if ((anchor = run.Anchor) != null && anchor.Length > 0)
        {
            int x = builder.NextBookmarkId();
            text = $"{StringTable.uQ()}{x}{StringTable.uq()}{EscapeAttribute(BookmarkName(anchor))}{StringTable.aJ()}{text}" +
                   $"{StringTable.uR()}{x}{StringTable.aJ()}";
        }

        string? runLinkUrl;
        if ((runLinkUrl = run.RunLinkUrl) != null && runLinkUrl.Length > 0)
        {
            string rel = builder.AddHyperlink(runLinkUrl);
            text = $"{StringTable.uD()}{rel}{StringTable.ae()}{text}{StringTable.ud()}";
        }

        return text;
    }

    /// <summary>
    /// Makes a bookmark name from any string: every character other than a letter, digit or
    /// underscore becomes an underscore, and an underscore is prefixed when the result is empty or
    /// starts with a digit. Example: "3 Intro" becomes "_3_Intro", and "" becomes "_". Different
    /// inputs can collapse to the same name, such as "a-b" and "a b".
    /// </summary>
    private static string BookmarkName(string name)
    {
        StringBuilder stringBuilder = new StringBuilder(name.Length + 1);
        string text = name;
        foreach (char ch in text)
        {
            stringBuilder.Append((char.IsLetterOrDigit(ch) || ch == '_') ? ch : '_');
        }

        if (stringBuilder.Length == 0 || char.IsDigit(stringBuilder[0]))
        {
            stringBuilder.Insert(0, '_');
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Chooses one of three run forms in priority order. A footnote number yields only a footnote
    /// reference and ignores the run text. A cross-reference name with a known page yields the
    /// 1-based page number and a reference to the target bookmark, also ignoring the text and
    /// formatting. Everything else becomes a normal formatted text run. A cross-reference name
    /// missing from the page map falls through to the normal text run.
    /// </summary>
    private static string RunContentXml(FlowContentRun run, PackageBuilder builder)
    {
        int? footnoteNumber = run.FootnoteNumber;
        if (footnoteNumber.HasValue)
        {
            int num = footnoteNumber.GetValueOrDefault();
            return StringTable.ur() + $"{StringTable.uS()}{FootnoteId(num)}{StringTable.us()}";
        }

        string? text = run.CrossReferenceName;
        // TryGetCrossReferencePage already converts to 1-based, so a stored page 4 is written as
        // 5.
        if (text != null && text.Length > 0 && builder.TryGetCrossReferencePage(text, out int page))
        {
            // The bookmark name is built with the same prefix and BookmarkName call as
            // CrossReferenceTarget, so the reference matches the bookmark placed on the target
            // item.
            string text2 = StringTable.uT() + BookmarkName(text);
            return StringTable.ut() + text2 + StringTable.uU() + page.ToString(CultureInfo.InvariantCulture) + StringTable.uu();
        }

        string text3 = RunProperties(run);
        string text4 = $"{StringTable.uV()}{EscapeXml(run.Text)}{StringTable.uv()}";
        return $"{StringTable.uW()}{text3}{text4}{StringTable.uw()}";
    }

    /// <summary>
    /// Footnote numbers are shifted by one for their XML id; FootnotesXml uses the same function,
    /// so number 1 is referenced and defined as id 2.
    /// </summary>
    private static int FootnoteId(int number) => number + 1;

    /// <summary>
    /// Builds the run property block in a fixed order. Flags are written only when set. Color and
    /// highlight need at least three components. The size is written doubled and rounded away from
    /// zero, so 10.5 pt gives 21 and 11.25 gives 23. Rise writes only its sign, not the amount.
    /// When nothing applies, the result is empty.
    /// </summary>
    private static string RunProperties(FlowContentRun run)
    {
        StringBuilder stringBuilder = new StringBuilder();
        if (run.Bold)
        {
            stringBuilder.Append(StringTable.uX());
        }

        if (run.Italic)
        {
            stringBuilder.Append(StringTable.ux());
        }

        if (run.Underline)
        {
            stringBuilder.Append(StringTable.uY());
        }

        IReadOnlyList<double>? color = run.Color;
        if (color != null && color.Count >= 3)
        {
            stringBuilder.Append($"{StringTable.uy()}{HexColor(color)}{StringTable.aJ()}");
        }

        if (run.FontSize > 0d)
        {
            int num = (int)Math.Round(run.FontSize * 2d, MidpointRounding.AwayFromZero);
            stringBuilder.Append(
                $"{StringTable.uZ()}{num.ToString(CultureInfo.InvariantCulture)}{StringTable.aJ()}");
        }

        if (run.Strikethrough)
        {
            stringBuilder.Append(StringTable.uz());
        }

        string? text = run.FontName;
        if (text != null && text.Length > 0)
        {
            // The escaped font name is written twice, into two separate attributes of the same
            // element.
            string font = EscapeAttribute(text);
            stringBuilder.Append(
                $"{StringTable.VA()}{font}{StringTable.Va()}{font}{StringTable.aJ()}");
        }

        IReadOnlyList<double>? highlightColor = run.HighlightColor;
        if (highlightColor != null && highlightColor.Count >= 3)
        {
            stringBuilder.Append(
                $"{StringTable.VB()}{HighlightName(highlightColor)}{StringTable.aJ()}");
        }

        if (run.Rise > 0d)
        {
            stringBuilder.Append(StringTable.Vb());
        }
        else if (run.Rise < 0d)
        {
            stringBuilder.Append(StringTable.VC());
        }

        string? text2 = run.Language;
        if (text2 != null && text2.Length > 0)
        {
            stringBuilder.Append(
                $"{StringTable.Vc()}{EscapeAttribute(text2)}{StringTable.aJ()}");
        }

        if (stringBuilder.Length != 0)
        {
            return $"{StringTable.VD()}{stringBuilder}{StringTable.Vd()}";
        }

        return StringTable.kY();
    }

    /// <summary>
    /// Maps an RGB color with components in 0..1 to the nearest of sixteen fixed entries by squared
    /// distance. Because only a strictly smaller distance replaces the best so far, ties go to the
    /// earlier entry. Example: (0.9, 0.9, 0.1) is 0.03 from the first entry (1, 1, 0), and no other
    /// entry is closer. Components beyond the third are ignored.
    /// </summary>
    private static string HighlightName(IReadOnlyList<double> color)
    {
        (string Name, double R, double G, double B)[] source =
        [
            (Name: StringTable.nM(), R: 1.0, G: 1.0, B: 0.0),
            (Name: StringTable.nJ(), R: 0.0, G: 1.0, B: 0.0),
            (Name: StringTable.nN(), R: 0.0, G: 1.0, B: 1.0),
            (Name: StringTable.no(), R: 1.0, G: 0.0, B: 1.0),
            (Name: StringTable.nL(), R: 0.0, G: 0.0, B: 1.0),
            (Name: StringTable.nI(), R: 1.0, G: 0.0, B: 0.0),
            (Name: StringTable.ny(), R: 0.0, G: 0.0, B: 0.5),
            (Name: StringTable.sk(), R: 0.0, G: 0.5, B: 0.5),
            (Name: StringTable.Oa(), R: 0.0, G: 0.5, B: 0.0),
            (Name: StringTable.sM(), R: 0.5, G: 0.0, B: 0.5),
            (Name: StringTable.nz(), R: 0.5, G: 0.0, B: 0.0),
            (Name: StringTable.sm(), R: 0.5, G: 0.5, B: 0.0),
            (Name: StringTable.sL(), R: 0.5, G: 0.5, B: 0.5),
            (Name: StringTable.sl(), R: 0.75, G: 0.75, B: 0.75),
            (Name: StringTable.nH(), R: 0.0, G: 0.0, B: 0.0),
            (Name: StringTable.nh(), R: 1.0, G: 1.0, B: 1.0)
        ];
        string result = source[0].Name;
        double num = double.MaxValue;
        foreach (var (Name, R, G, B) in source)
        {
            double num1 = color[0] - R;
            double num2 = color[1] - G;
            double num3 = color[2] - B;
            double num4 = num1 * num1 + num2 * num2 + num3 * num3;
            if (num4 < num)
            {
                num = num4;
                result = Name;
            }
        }

        return result;
    }

    /// <summary>
    /// Renders a table as a fixed preamble, one fragment per column, then the rows. Cells are
    /// looked up by (row, column). A later cell with the same key overwrites an earlier one, and a
    /// missing cell is still written as an empty cell so every row keeps its column count. Merges
    /// are stored at their top-left cell as (column span, row span). Covered cells are skipped,
    /// except those in the first column of a vertical merge, which are written as continuation
    /// cells.
    /// </summary>
    private static string TableXml(FlowTableItem table, PackageBuilder builder)
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append(StringTable.VE());
        stringBuilder.Append(StringTable.Ve());
        string[] array =
        [
            StringTable.Bp(),
            StringTable.Bo(),
            StringTable.BQ(),
            StringTable.BP(),
            StringTable.sW(),
            StringTable.sw()
        ];
        foreach (string val in array)
        {
            stringBuilder.Append(
                $"{StringTable.VF()}{val}{StringTable.Vf()}");
        }

        stringBuilder.Append(StringTable.VG());
        stringBuilder.Append(StringTable.Vg());
        for (int j = 0; j < table.Columns; j++)
        {
            stringBuilder.Append(StringTable.VH());
        }

        stringBuilder.Append(StringTable.Vh());
        Dictionary<(int Row, int Column), FlowTableCellItem> dictionary =
            new Dictionary<(int, int), FlowTableCellItem>();
        foreach (FlowTableCellItem cell in table.Cells)
        {
            dictionary[(cell.Row, cell.Col)] = cell;
        }

        Dictionary<(int Row, int Column), (int span, int vmerge)> dictionary2 =
            new Dictionary<(int, int), (int, int)>();
        HashSet<(int Row, int Column)> hashSet = [];
        IReadOnlyList<(int Row, int Column, int RowEnd, int ColEnd)> merges = table.Merges;
        foreach (var (num, num2, num3, num4) in merges)
        {
            // Example: merge (1, 0, 2, 1) stores (2, 2) at (1, 0) and marks (1, 1), (2, 0) and (2,
            // 1) as covered.
            dictionary2[(num, num2)] = (num4 - num2 + 1, num3 - num + 1);
            for (int j = num; j <= num3; j++)
            {
                for (int k = num2; k <= num4; k++)
                {
                    if (j != num || k != num2)
                    {
                        hashSet.Add((j, k));
                    }
                }
            }
        }

        for (int l = 0; l < table.Rows; l++)
        {
            stringBuilder.Append(StringTable.VI());
            if (l < table.HeaderRows)
            {
                stringBuilder.Append(StringTable.Vi());
            }

            for (int m = 0; m < table.Columns; m++)
            {
                // With the example merge, (2, 0) is written as a vertical continuation, while (1,
                // 1) and (2, 1) are skipped because a horizontally covered cell is absorbed by the
                // span of the cell to its left.
                if (hashSet.Contains((l, m)) && !IsVerticalMergeContinuation(dictionary2, l, m))
                {
                    continue;
                }

                IReadOnlyList<FlowContentRun> items;
                if (!dictionary.TryGetValue((l, m), out FlowTableCellItem? value))
                {
                    items = Array.Empty<FlowContentRun>();
                }
                else
                {
                    items = value.Runs;
                }

                StringBuilder stringBuilder2 = new StringBuilder();
                foreach (FlowContentRun item in items)
                {
                    stringBuilder2.Append(RunXml(item, builder));
                }

                StringBuilder stringBuilder3 = new StringBuilder();
                // The merge anchor writes its column span only when it is above 1, and a row span
                // above 1 adds the fragment that starts a vertical merge.
                if (dictionary2.TryGetValue((l, m), out (int, int) value2))
                {
                    if (value2.Item1 > 1)
                    {
                        stringBuilder3.Append(
                            $"{StringTable.VJ()}{value2.Item1.ToString(CultureInfo.InvariantCulture)}{StringTable.aJ()}");
                    }

                    if (value2.Item2 > 1)
                    {
                        stringBuilder3.Append(StringTable.Vj());
                    }
                }
                else if (hashSet.Contains((l, m)))
                {
                    // A continuation cell repeats the column span of the merge it lies in, found
                    // by a linear scan. It then always adds the continuation fragment, even when
                    // no merge matched the column.
                    foreach (var (key, span) in dictionary2)
                    {
                        if (key.Column == m && l > key.Row && l < key.Row + span.vmerge)
                        {
                            if (span.span > 1)
                            {
                                stringBuilder3.Append(
                                    $"{StringTable.VJ()}{span.span.ToString(CultureInfo.InvariantCulture)}{StringTable.aJ()}");
                            }

                            break;
                        }
                    }

                    stringBuilder3.Append(StringTable.VK());
                }

                // A missing cell has a null FrameName here, and CommentRange then returns two
                // empty strings.
                var (text, text2) = builder.CommentRange(value?.FrameName);
                stringBuilder.Append(StringTable.Vk());
                if (stringBuilder3.Length > 0)
                {
                    stringBuilder.Append($"{StringTable.VL()}{stringBuilder3}{StringTable.Vl()}");
                }

                stringBuilder.Append($"{StringTable.uB()}{text}{stringBuilder2}{text2}{StringTable.VM()}");
            }

            stringBuilder.Append(StringTable.Vm());
        }

        stringBuilder.Append(StringTable.VN());
        stringBuilder.Append(StringTable.Vn());
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Tells whether a covered cell must still be written as a vertical continuation. The first
    /// merge containing the column and lying strictly below the anchor row decides. The result is
    /// true only in the merge's first column, so cells in the anchor row and cells right of the
    /// first column give false. Overlapping merges are resolved by dictionary enumeration order.
    /// </summary>
    private static bool IsVerticalMergeContinuation(Dictionary<(int Row, int Column), (int Colspan, int Rowspan)> spans, int row, int column)
    {
        foreach (KeyValuePair<(int Row, int Column), (int Colspan, int Rowspan)> keyValuePair in spans)
        {
            var (num, num2) = keyValuePair.Key;
            var (cspan, rspan) = keyValuePair.Value;
            if (column >= num2 && column < num2 + cspan && row > num && row < num + rspan)
            {
                return column == num2;
            }
        }

        return false;
    }

    /// <summary>
    /// Writes each list entry as its own paragraph with a level and the list's numbering id. The
    /// numbering id is 2 for ordered and 1 for bullet lists, as returned by UseList. Levels come
    /// from Levels clamped to 0..8, and entries past the end of Levels use level 0. Formatted
    /// ItemRuns are used when present and non-empty; otherwise the plain Items text is escaped into
    /// a single run.
    /// </summary>
    private static string ListXml(FlowListItem list, PackageBuilder builder)
    {
        int value = builder.UseList(list.Ordered);
        StringBuilder stringBuilder = new StringBuilder();
        for (int i = 0; i < list.Items.Count; i++)
        {
            int value2;
            IReadOnlyList<int>? levels = list.Levels;
            value2 = (((levels != null) && (i < levels.Count))
                ? Math.Clamp(levels[i], 0, 8)
                : 0);
            stringBuilder.Append(
                $"{StringTable.VO()}{value2.ToString(CultureInfo.InvariantCulture)}{StringTable.aJ()}");
            stringBuilder.Append(
                $"{StringTable.Vo()}{value}{StringTable.VP()}");
            IReadOnlyList<IReadOnlyList<FlowContentRun>>? itemRuns = list.ItemRuns;
            if (itemRuns != null && i < itemRuns.Count && itemRuns[i].Count > 0)
            {
                foreach (FlowContentRun item in itemRuns[i])
                {
                    stringBuilder.Append(RunXml(item, builder));
                }
            }
            else
            {
                stringBuilder.Append($"{StringTable.Vp()}{EscapeXml(list.Items[i])}{StringTable.VQ()}");
            }

            stringBuilder.Append(StringTable.ub());
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Writes an image as an inline drawing. If Rasterbild.Masse cannot read the size, a message is
    /// recorded, nothing is emitted and the image is not added to the package, so no media entry or
    /// relationship is created for it. Any other exception type still propagates.
    /// </summary>
    private static string ImageXml(FlowImageItem image, PackageBuilder builder, List<string> unsupported)
    {
        int widthPixels;
        int heightPixels;
        try
        {
            (widthPixels, heightPixels) = Rasterbild.Masse(image.Bytes);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or ArgumentException)
        {
            unsupported.Add(StringTable.LG());
            return StringTable.kY();
        }

        var (relationshipId, mediaPath) = builder.AddImage(image.Bytes);
        // Each axis is chosen on its own: an explicit size in points × 12700, otherwise pixels ×
        // 9525. So 144 pt becomes 1828800 EMU and 200 px becomes 1905000 EMU, and setting only
        // Width leaves the height in pixel units.
        long val = ((image.Width > 0.0) ? ((long)Math.Round(image.Width * 12700.0)) : ((long)Math.Round((double)widthPixels * 9525.0)));
        long val2 = ((image.Height > 0.0) ? ((long)Math.Round(image.Height * 12700.0)) : ((long)Math.Round((double)heightPixels * 9525.0)));
        // Both extents are kept at one EMU or more, so a zero or negative result from rounding
        // never reaches the XML.
        val = Math.Max(1L, val);
        val2 = Math.Max(1L, val2);
        // One drawing id is used for both the properties and the picture element of this drawing;
        // the counter makes it distinct from every other image.
        int drawingId = builder.NextDrawingId();
        string text = val.ToString(CultureInfo.InvariantCulture);
        string text2 = val2.ToString(CultureInfo.InvariantCulture);
        string drawing = string.Concat(
            StringTable.Vq(),
            $"{StringTable.VR()}{text}{StringTable.dR()}{text2}{StringTable.aJ()}",
            StringTable.Vr(),
            $"{StringTable.VS()}{drawingId}{StringTable.aS()}{EscapeXml(mediaPath)}{StringTable.aJ()}",
            StringTable.Vs(),
            $"{StringTable.VT()}{drawingId}{StringTable.aS()}{EscapeXml(mediaPath)}{StringTable.aJ()}",
            StringTable.Vt(),
            relationshipId,
            StringTable.VU(),
            $"{StringTable.Vu()}{text}{StringTable.dR()}{text2}{StringTable.dV()}",
            StringTable.VV());
        return StringTable.uB() + drawing + StringTable.ub();
    }

    /// <summary>
    /// Escapes text for XML content. The five characters &amp;, &lt;, &gt;, " and ' are each
    /// replaced by a StringTable entry. Control characters below a space are dropped, except tab,
    /// line feed and carriage return. Characters from a space upward, including surrogates, pass
    /// through unchanged. An empty input gives an empty string.
    /// </summary>
    private static string EscapeXml(string value)
    {
        StringBuilder stringBuilder = new StringBuilder(value.Length);
        string text = value;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            switch (ch)
            {
                case '&':
                    stringBuilder.Append(StringTable.Ga());
                    continue;
                case '<':
                    stringBuilder.Append(StringTable.GB());
                    continue;
                case '>':
                    stringBuilder.Append(StringTable.Gb());
                    continue;
                case '"':
                    stringBuilder.Append(StringTable.Gc());
                    continue;
                case '\'':
                    stringBuilder.Append(StringTable.Jy());
                    continue;
            }

            if (ch >= ' ' || ch is '\t' or '\n' or '\r')
            {
                stringBuilder.Append(ch);
            }
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Writes the three components as bytes in the StringTable number format, concatenated with no
    /// separator; callers ensure at least three components.
    /// </summary>
    private static string HexColor(IReadOnlyList<double> color)
    {
        return ColorByte(color[0]).ToString(StringTable.cg()) +
               ColorByte(color[1]).ToString(StringTable.cg()) +
               ColorByte(color[2]).ToString(StringTable.cg());
    }

    /// <summary>
    /// Attribute escaping via four chained replacements. Each Replace sees the output of the
    /// previous one, so the order of the chain decides whether inserted text can be replaced again.
    /// </summary>
    private static string EscapeAttribute(string value)
    => value.Replace(StringTable.GC(), StringTable.Ga(), StringComparison.Ordinal)
        .Replace(StringTable.n(), StringTable.Gc(), StringComparison.Ordinal)
        .Replace(StringTable.GD(), StringTable.GB(), StringComparison.Ordinal)
        .Replace(StringTable.ED(), StringTable.Gb(), StringComparison.Ordinal);

    /// <summary>
    /// Scales a 0..1 component to a byte with Math.Round's default to-even rounding and clamps the
    /// result. Example: 0.5 gives 127.5, which rounds to 128; 1.2 gives 306, which clamps to 255;
    /// −0.1 gives −26, which clamps to 0.
    /// </summary>
    internal static int ColorByte(double component) => Math.Clamp((int)Math.Round(component * 255.0), 0, 255);

    /// <summary>
    /// Holds all package-wide state while the body is rendered: relationships and media, footnotes,
    /// comments, paragraph styles, heading levels, counters and feature flags. The body renderers
    /// call it to get ids and to register parts, and BuildPackage then writes each part only when
    /// that state shows it is needed. One instance serves exactly one document, because its
    /// counters are never reset.
    /// </summary>
    private sealed class PackageBuilder
    {
        private const string HeaderRelationshipId = "rIdHeader1";

        private const string FooterRelationshipId = "rIdFooter1";

        /// <summary>
        /// Hyperlinks (External true) and images (External false), in creation order;
        /// DocumentRelationships writes them after the fixed entries.
        /// </summary>
        private readonly List<(string RelId, string Target, bool External)> _relationships = [];

        private readonly List<(string Path, byte[] Bytes, string ContentType)> _media = [];

        /// <summary>
        /// Footnote text by number; AddFootnotes keeps the first text per number, and FootnotesXml
        /// writes them sorted by number.
        /// </summary>
        private readonly Dictionary<int, string> _footnotes = new Dictionary<int, string>();

        /// <summary>
        /// Shared by hyperlinks and images, so their relationship ids never collide.
        /// </summary>
        private int _relationshipCounter;

        private int _imageCounter;

        private int _drawingCounter;

        private bool _bulletListUsed;

        private bool _orderedListUsed;

        private string? _headerText;

        private string? _footerText;

        private byte[]? _preservedPart;

        private FlowExportMetadata? _metadata;

        private IReadOnlyList<FlowSectionRange> _sections = Array.Empty<FlowSectionRange>();

        private PageSize? _pageSize;

        private FlowAnnotations? _annotations;

        private int _bookmarkCounter;

        /// <summary>
        /// Starts at 1 and rises by one for each insertion or deletion rendered by Revisions.
        /// </summary>
        private int _revisionId = 1;

        /// <summary>
        /// Sorted so Max gives the highest heading level used, which StylesXml reads.
        /// </summary>
        private readonly SortedSet<int> _headingLevels = [];

        /// <summary>
        /// Comments in order of first use; the number stored with each equals its index.
        /// </summary>
        private readonly List<(int Number, FlowComment Comment)> _comments = [];

        /// <summary>
        /// Comment Id to number, so a comment rendered through several ranges keeps a single number
        /// and a single entry.
        /// </summary>
        private readonly Dictionary<string, int> _commentIds = new Dictionary<string, int>(StringComparer.Ordinal);

        private IReadOnlyDictionary<string, int>? _framePages;

        /// <summary>
        /// Comment number to the page bookmark and 1-based page recorded by CommentRange;
        /// CommentsXml adds a page reference for these.
        /// </summary>
        private readonly Dictionary<int, (string Bookmark, int Page)> _commentPageLinks = new Dictionary<int, (string, int)>();

        private int _pageBookmarkCounter;

        /// <summary>
        /// Cross-reference bookmark names already placed, so each target name is bookmarked only
        /// once.
        /// </summary>
        private readonly HashSet<string> _crossReferenceBookmarks = new HashSet<string>(StringComparer.Ordinal);

        private IReadOnlyDictionary<string, int>? _crossReferencePages;

        /// <summary>
        /// Paragraph style name to unique style id; StylesXml defines exactly the styles registered
        /// here while the body is rendered.
        /// </summary>
        private readonly Dictionary<string, string> _paragraphStyles = new Dictionary<string, string>(StringComparer.Ordinal);

        public void AddFootnotes(IReadOnlyList<(int Number, string Text)> footnotes)
        {
            foreach (var (key, value) in footnotes)
            {
                _footnotes.TryAdd(key, value);
            }
        }

        private bool HasFootnotes => _footnotes.Count > 0;

        public bool HasMath { get; set; }

        public void SetHeaderFooter(string? headerText, string? footerText)
        {
            // Blank or whitespace-only text counts as absent, so no header or footer part, content
            // type, relationship or reference is written for it.
            _headerText = string.IsNullOrWhiteSpace(headerText) ? null : headerText;
            _footerText = string.IsNullOrWhiteSpace(footerText) ? null : footerText;
        }

        /// <summary>
        /// Keeps one preserved part, but only when the format matches the expected StringTable
        /// value and that part exists with at least one byte. The bytes are copied into a new array
        /// and written back under the same entry name by BuildPackage.
        /// </summary>
        public void SetOriginalParts(string? format, IReadOnlyDictionary<string, ReadOnlyMemory<byte>> parts)
        {
            if (!string.Equals(format, StringTable.Uz(), StringComparison.Ordinal))
            {
                return;
            }

            if (parts.TryGetValue(StringTable.cD(), out ReadOnlyMemory<byte> value) && value.Length > 0)
            {
                _preservedPart = value.ToArray();
            }
        }

        private bool HasPreservedPart => _preservedPart != null;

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

        public bool TryGetCrossReferencePage(string name, out int page)
        {
            int value;
            if (_crossReferencePages != null && _crossReferencePages.TryGetValue(name, out value))
            {
                // Stored pages are 0-based and the result is 1-based, so stored 0 is reported as
                // page 1.
                page = value + 1;
                return true;
            }

            page = 0;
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

        public void SetAnnotations(FlowAnnotations? annotations)
        {
            _annotations = annotations;
        }

        public void AddHeadingLevel(int level)
        {
            _headingLevels.Add(level);
        }

        /// <summary>
        /// Returns a stable, unique style id per style name. A repeated name returns the cached id.
        /// A new name whose base id is already taken gets the first free numeric suffix from 2
        /// upward. Example: "Body Text" gives "BodyText", and a later "Body-Text" gives
        /// "BodyText2".
        /// </summary>
        public string GetStyleId(string styleName)
        {
            string? formatted;
            if (_paragraphStyles.TryGetValue(styleName, out formatted))
            {
                return formatted;
            }

            string baseId = DocxWriter.ToStyleId(styleName);
            formatted = baseId;
            for (int suffix = 2; _paragraphStyles.ContainsValue(formatted); suffix++)
            {
                formatted = baseId + suffix.ToString(CultureInfo.InvariantCulture);
            }

            _paragraphStyles[styleName] = formatted;
            return formatted;
        }

        /// <summary>
        /// Pre-increment, so the first bookmark id is 1; every bookmark in the document draws from
        /// this counter.
        /// </summary>
        public int NextBookmarkId() => ++_bookmarkCounter;

        public (string Start, string End) CommentRange(FlowContentItem item)
        {
            return this.CommentRange(item.FrameName);
        }

        /// <summary>
        /// Builds the start and end markup for all comments anchored to a frame, or two empty
        /// strings when there are no annotations, no frame name or no matching comment. When the
        /// frame has a known page, a new numbered page bookmark wraps the range, and every comment
        /// in it is linked to that bookmark and its 1-based page. Rendering the same frame again
        /// creates another bookmark, and the last call's link wins for each comment.
        /// </summary>
        public (string Start, string End) CommentRange(string? frameName)
        {
            if (_annotations == null || frameName == null || frameName.Length <= 0)
            {
                return (StringTable.kY(), StringTable.kY());
            }

            string name = frameName;
            var list = _annotations.Comments.Where((FlowComment comment) => comment.Anchor.FrameName == name).ToList();
            if (list.Count == 0)
            {
                return (StringTable.kY(), StringTable.kY());
            }

            StringBuilder localStartTags = new StringBuilder();
            StringBuilder localEndTags = new StringBuilder();
            string? _pageBookmark = null;
            int num = 0;
            if (_framePages != null && _framePages.TryGetValue(name, out int value))
            {
                _pageBookmark = StringTable.aEp() + (++_pageBookmarkCounter).ToString(CultureInfo.InvariantCulture);
                num = value + 1;
                int num2 = this.NextBookmarkId();
                localStartTags.Append($"{StringTable.uQ()}{num2}{StringTable.uq()}{_pageBookmark}{StringTable.aJ()}");
                localEndTags.Append($"{StringTable.uR()}{num2}{StringTable.aJ()}");
            }

            foreach (FlowComment item in list)
            {
                int num3 = GetCommentId(item);
                if (_pageBookmark != null)
                {
                    _commentPageLinks[num3] = (_pageBookmark, num);
                }

                localStartTags.Append($"{StringTable.aEQ()}{num3}{StringTable.aJ()}");
                // Each comment's end markup closes its range and is followed by its reference,
                // both using the number from GetCommentId.
                localEndTags.Append($"{StringTable.aEq()}{num3}{StringTable.aJ()}" +
                                    $"{StringTable.aER()}{StringTable.aEr()}{num3}{StringTable.us()}");
            }

            return (localStartTags.ToString(), localEndTags.ToString());
        }

        /// <summary>
        /// Assigns numbers from 0 in order of first use and returns the same number for a repeated
        /// comment Id.
        /// </summary>
        private int GetCommentId(FlowComment comment)
        {
            if (_commentIds.TryGetValue(comment.Id, out int value))
            {
                return value;
            }

            int count = _comments.Count;
            _commentIds[comment.Id] = count;
            _comments.Add((count, comment));
            return count;
        }

        /// <summary>
        /// Returns bookmark start and end markup for an item that is a cross-reference target. It
        /// returns two empty strings when the item has no target name, when no page map was
        /// supplied, or when a bookmark with that name was already placed. So only the first item
        /// with a given name becomes the target.
        /// </summary>
        public (string Start, string End) CrossReferenceTarget(FlowContentItem item)
        {
            string? text = item.CrossReferenceTargetName;
            if (text == null || text.Length <= 0 || _crossReferencePages == null)
            {
                return (StringTable.kY(), StringTable.kY());
            }

            string text2 = StringTable.uT() + DocxWriter.BookmarkName(text);
            if (!_crossReferenceBookmarks.Add(text2))
            {
                return (StringTable.kY(), StringTable.kY());
            }

            int x = this.NextBookmarkId();
            return ($"{StringTable.uQ()}{x}{StringTable.uq()}{text2}{StringTable.aJ()}",
                $"{StringTable.uR()}{x}{StringTable.aJ()}");
        }

        /// <summary>
        /// Renders an item's text as revision segments, or returns null so the caller writes normal
        /// runs. Null results when there are no annotations, no frame name, no revision anchored to
        /// the frame, or no segments. The segments come from the concatenated run text, so run
        /// formatting is lost in this form. Insertions and deletions each take the next revision id
        /// with the escaped author; other segments become plain text runs.
        /// </summary>
        public string? Revisions(FlowContentItem item, IReadOnlyList<FlowContentRun> runs)
        {
            if (_annotations == null)
            {
                return null;
            }

            string? frameName = item.FrameName;
            if (frameName == null || frameName.Length <= 0)
            {
                return null;
            }

            var anchor = frameName;
            if (!_annotations.Revisions.Any((FlowRevision r) => r.Anchor.FrameName == anchor))
            {
                return null;
            }

            string fullText = string.Concat(runs.Select((FlowContentRun x) => x.Text));
            IReadOnlyList<FlowRevisionSegment> list = _annotations.Segments(anchor, fullText);
            if (list.Count == 0)
            {
                return null;
            }

            StringBuilder stringBuilder = new StringBuilder();
            // A ref to the field, so the increments below update the builder's counter directly.
            ref int id = ref _revisionId;
            foreach (FlowRevisionSegment segment in list)
            {
                string text = DocxWriter.EscapeXml(segment.Text);
                string text2 = Escape(segment.Author ?? StringTable.kY());
                if (segment.Kind.HasValue)
                {
                    switch (segment.Kind.GetValueOrDefault())
                    {
                        case FlowRevisionKind.Insertion:
                            stringBuilder.Append($"{StringTable.aES()}{id++}{StringTable.aEs()}{text2}{StringTable.ae()}").Append(StringTable.Vp()).Append(text).Append(StringTable.aET());
                            continue;
                        case FlowRevisionKind.Deletion:
                            stringBuilder.Append($"{StringTable.aEt()}{id++}{StringTable.aEs()}{text2}{StringTable.ae()}").Append(StringTable.aEU()).Append(text).Append(StringTable.aEu());
                            continue;
                    }
                }

                stringBuilder.Append(StringTable.Vp()).Append(text).Append(StringTable.VQ());
            }

            return stringBuilder.ToString();
        }

        private bool HasComments => _comments.Count > 0;

        private bool HasHeader => _headerText != null;

        private bool HasFooter => _footerText != null;

        /// <summary>
        /// Every call adds a new external relationship, even for a URL seen before. The id suffix
        /// is the shared counter plus 10, so the first relationship of either kind gets 11.
        /// </summary>
        public string AddHyperlink(string url)
        {
            string result = $"{StringTable.dE()}{++_relationshipCounter + 10}";
            _relationships.Add((result, url, true));
            return result;
        }

        /// <summary>
        /// Registers an image: its first bytes choose extension and content type, the counter gives
        /// a unique media path, and an internal relationship targets that path. The bytes are
        /// copied with ToArray, so later changes to the caller's buffer do not reach the package.
        /// </summary>
        public (string RelationshipId, string Path) AddImage(ReadOnlyMemory<byte> bytes)
        {
            var (extension, contentType) = DetectImageType(bytes.Span);
            string path = $"{StringTable.xJ()}{++_imageCounter}{StringTable.aC()}{extension}";
            string relationshipId = $"{StringTable.dE()}{++_relationshipCounter + 10}";
            _relationships.Add((relationshipId, StringTable.aEV() + path, false));
            _media.Add((path, bytes.ToArray(), contentType));
            return (relationshipId, path);
        }

        public int NextDrawingId() => ++_drawingCounter;

        /// <summary>
        /// Records which numbering definitions NumberingXml must write and returns the numbering id
        /// to reference: 2 for ordered, 1 for bullet.
        /// </summary>
        public int UseList(bool ordered)
        {
            if (ordered)
            {
                _orderedListUsed = true;
                return 2;
            }

            _bulletListUsed = true;
            return 1;
        }

        /// <summary>
        /// Writes the archive after the body is complete. The stream is left open when the archive
        /// is disposed, and ToArray runs only after that dispose, which finishes the ZIP structure.
        /// Optional parts are written under the same conditions that ContentTypes,
        /// PackageRelationships and DocumentRelationships use to list them. Styles come after the
        /// document part, but both strings are only built here, after every style was registered.
        /// </summary>
        public byte[] BuildPackage(string body)
        {
            using MemoryStream memoryStream = new MemoryStream();
            using (ZipArchive archive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
            {
                WriteEntry(archive, StringTable.dB(), ContentTypes());
                WriteEntry(archive, StringTable.db(), PackageRelationships());
                WriteEntry(archive, StringTable.SJ(), DocumentXml(body));
                WriteEntry(archive, StringTable.tg(), StylesXml());
                WriteEntry(archive, StringTable.TF(), DocumentRelationships());
                if (HasHeader)
                {
                    WriteEntry(archive, StringTable.aEv(),
                        HeaderFooterXml(StringTable.aEW(), _headerText!));
                }

                if (HasFooter)
                {
                    WriteEntry(archive, StringTable.aEw(),
                        HeaderFooterXml(StringTable.aEX(), _footerText!));
                }

                if (_bulletListUsed || _orderedListUsed)
                {
                    WriteEntry(archive, StringTable.Tf(), NumberingXml());
                }

                if (HasFootnotes)
                {
                    WriteEntry(archive, StringTable.Sw(), FootnotesXml());
                }

                if (HasComments)
                {
                    WriteEntry(archive, StringTable.Sx(), CommentsXml());
                }

                if (_metadata != null)
                {
                    WriteEntry(archive, StringTable.TH(), CoreProperties(_metadata));
                    WriteEntry(archive, StringTable.aEx(), AppProperties(_metadata));
                }

                if (HasPreservedPart)
                {
                    WriteEntry(archive, StringTable.cD(), _preservedPart!);
                }

                // Media entries are written in the order the images were added, with the path from
                // AddImage behind a fixed prefix.
                foreach (var (text, val, _) in _media)
                {
                    WriteEntry(archive, $"{StringTable.aEY()}{text}", val);
                }
            }

            return memoryStream.ToArray();
        }

        private bool HasNumbering => _bulletListUsed || _orderedListUsed;

        /// <summary>
        /// Lists the fixed entries plus one entry per optional part, using the same conditions as
        /// BuildPackage, so every written part has a matching content type.
        /// </summary>
        private string ContentTypes()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(StringTable.aEy());
            stringBuilder.Append(StringTable.aEZ());
            if (HasNumbering)
            {
                stringBuilder.Append(StringTable.aEz());
            }

            if (HasHeader)
            {
                stringBuilder.Append(StringTable.aeA());
            }

            if (HasFooter)
            {
                stringBuilder.Append(StringTable.aea());
            }

            if (HasFootnotes)
            {
                stringBuilder.Append(StringTable.aeB());
            }

            if (HasComments)
            {
                stringBuilder.Append(StringTable.aeb());
            }

            if (_metadata != null)
            {
                stringBuilder.Append(StringTable.aeC());
                stringBuilder.Append(StringTable.aec());
            }

            if (HasPreservedPart)
            {
                stringBuilder.Append(StringTable.fR());
            }

            return $"{XmlDeclaration()}" +
                   $"{StringTable.aeD()}" +
                   $"{stringBuilder}" +
                   $"{StringTable.fw()}";
        }

        /// <summary>
        /// Package-level relationships: the fixed entry, the two property parts when metadata
        /// exists, and the preserved part when kept, again matching BuildPackage.
        /// </summary>
        private string PackageRelationships()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(XmlDeclaration());
            stringBuilder.Append(StringTable.dd());
            stringBuilder.Append(StringTable.aed());
            if (_metadata != null)
            {
                stringBuilder.Append(StringTable.aeE());
                stringBuilder.Append(StringTable.aee());
            }

            if (HasPreservedPart)
            {
                stringBuilder.Append(StringTable.fx());
            }

            stringBuilder.Append(StringTable.dz());
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Assembles the main document part. Header and footer references go after the body,
        /// followed by the final section properties. The extra root fragment is added only when a
        /// formula was written, so HasMath must already be final when this runs.
        /// </summary>
        private string DocumentXml(string body)
        {
            StringBuilder stringBuilder = new StringBuilder();
            if (HasHeader)
            {
                stringBuilder.Append(StringTable.aeF());
            }

            if (HasFooter)
            {
                stringBuilder.Append(StringTable.aef());
            }

            string text = (HasMath ? StringTable.aeG() : StringTable.kY());
            return $"{XmlDeclaration()}" +
                $"{StringTable.aeg()}" +
                $"{StringTable.aeH()}{StringTable.aeh()}{StringTable.aeI()}{StringTable.aei()}{StringTable.aeJ()}{StringTable.aej()}{StringTable.n()}{text}{StringTable.ED()}" +
                $"{StringTable.aeK()}{body}{StringTable.aek()}{stringBuilder}" +
                $"{SectionProperties()}" +
                $"{StringTable.aeL()}";
        }

        /// <summary>
        /// Returns properties for a section closed by an inline break, or an empty string for an
        /// index out of range. Header and footer references are repeated in each such block, so
        /// every section uses the same header and footer.
        /// </summary>
        public string SectionBreakProperties(int sectionIndex)
        {
            if (sectionIndex < 0 || sectionIndex >= _sections.Count)
            {
                return string.Empty;
            }

            string references = (HasHeader ? StringTable.aeF() : string.Empty) + (HasFooter ? StringTable.aef() : string.Empty);
            return $"{StringTable.aek()}{references}{SectionProperties(sectionIndex)}{StringTable.ael()}";
        }

        /// <summary>
        /// With sections present, writes the section at the given index, or the last section when
        /// the index is −1, with its page size, margins, columns only when there are more than one,
        /// and restart numbering only when requested. Without sections, it writes the single page
        /// size, or the StringTable defaults, plus a fixed tail. _pageSize is ignored once sections
        /// exist.
        /// </summary>
        private string SectionProperties(int sectionIndex = -1)
        {
            if (_sections.Count > 0)
            {
                int num = ((sectionIndex < 0) ? (_sections.Count - 1) : sectionIndex);
                FlowSection section = _sections[num].Section;
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.Append($"{StringTable.aeM()}{ToTwips(section.PageSize.WidthPoints)}{StringTable.aem()}{ToTwips(section.PageSize.HeightPoints)}{StringTable.aJ()}");
                stringBuilder.Append(
                    $"{StringTable.aeN()}{ToTwips(section.MarginTop)}{StringTable.aen()}" +
                    $"{ToTwips(section.MarginRight)}{StringTable.an()}" +
                    $"{StringTable.aeO()}{ToTwips(section.MarginBottom)}{StringTable.aeo()}{ToTwips(section.MarginLeft)}{StringTable.an()}{StringTable.aeP()}");
                if (section.ColumnCount > 1)
                {
                    stringBuilder.Append(
                        $"{StringTable.aep()}{section.ColumnCount.ToString(CultureInfo.InvariantCulture)}{StringTable.an()}" +
                        $"{StringTable.aeQ()}{ToTwips(section.ColumnGutter)}{StringTable.aJ()}");
                }

                if (section.RestartPageNumbering)
                {
                    stringBuilder.Append(
                        $"{StringTable.aeq()}{section.StartPageNumber.ToString(CultureInfo.InvariantCulture)}{StringTable.aJ()}");
                }

                return stringBuilder.ToString();
            }

            string str = (_pageSize.HasValue
                ? ToTwips(_pageSize.GetValueOrDefault().WidthPoints)
                : StringTable.aeR());
            string str2 = (_pageSize.HasValue
                ? ToTwips(_pageSize.GetValueOrDefault().HeightPoints)
                : StringTable.aer());
            return
                $"{StringTable.aeM()}{str}{StringTable.aem()}{str2}{StringTable.aJ()}" +
                StringTable.aeS();
        }

        /// <summary>
        /// Same conversion as DocxWriter.ToTwips: points × 20, halves rounded away from zero.
        /// </summary>
        private static string ToTwips(double points)
        {
            return ((int)Math.Round(points * 20.0, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture);
        }

        private static string HeaderFooterXml(string rootName, string text)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(XmlDeclaration());
            stringBuilder.Append(
                $"{StringTable.VF()}{rootName}{StringTable.aes()}{StringTable.aeT()}{StringTable.am()}{StringTable.aN()}{StringTable.ae()}");
            // After the StringTable replacement, any remaining carriage return becomes a line
            // feed, and the text is split on line feeds, so "A\rB" gives two paragraphs and empty
            // lines stay as empty paragraphs.
            string[] array = text.Replace(StringTable.aet(), StringTable.jV()).Replace('\r', '\n')
                .Split('\n');
            string[] array2 = array;
            foreach (string line in array2)
            {
                stringBuilder.Append(StringTable.aeU()).Append(DocxWriter.EscapeXml(line))
                    .Append(StringTable.aeu());
            }

            stringBuilder.Append(
                $"{StringTable.aeV()}{rootName}{StringTable.ED()}");
            return stringBuilder.ToString();
        }

        private string FootnotesXml()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(XmlDeclaration());
            stringBuilder.Append(StringTable.aev());
            stringBuilder.Append(StringTable.aeW());
            stringBuilder.Append(StringTable.aew());
            // Sorted by number, and each id comes from FootnoteId, so it matches the reference ids
            // written in RunContentXml.
            foreach (KeyValuePair<int, string> item in _footnotes.OrderBy((KeyValuePair<int, string> kv) => kv.Key))
            {
                var (num, value) = item;
                stringBuilder.Append(
                    $"{StringTable.aeX()}{DocxWriter.FootnoteId(num)}{StringTable.ae()}");
                stringBuilder.Append(StringTable.aex());
                stringBuilder.Append(StringTable.aeY());
                stringBuilder.Append(StringTable.aey()).Append(DocxWriter.EscapeXml(value))
                    .Append(StringTable.VQ());
                stringBuilder.Append(StringTable.aeZ());
            }

            stringBuilder.Append(StringTable.aez());
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Writes the fixed relationship, the conditional ones for numbering, header, footer,
        /// footnotes and comments, then every hyperlink and image. External targets get an extra
        /// mode fragment and a different type, and all targets are escaped as attribute values.
        /// </summary>
        private string DocumentRelationships()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(XmlDeclaration());
            stringBuilder.Append(StringTable.dd());
            stringBuilder.Append(StringTable.aFA());
            if (HasNumbering)
            {
                stringBuilder.Append(StringTable.aFa());
            }

            if (HasHeader)
            {
                stringBuilder.Append(StringTable.aFB());
            }

            if (HasFooter)
            {
                stringBuilder.Append(StringTable.aFb());
            }

            if (HasFootnotes)
            {
                stringBuilder.Append(StringTable.aFC());
            }

            if (HasComments)
            {
                stringBuilder.Append(StringTable.aFc());
            }

            foreach (var item in _relationships)
            {
                string text = item.RelId;
                string target = item.Target;
                bool external = item.External;
                string external2 = (external
                    ? StringTable.aFd()
                    : StringTable.aFD());
                string mode = (external ? StringTable.aFE() : StringTable.kY());
                stringBuilder.Append(
                    $"{StringTable.dM()}{text}" +
                    $"{StringTable.dm()}{external2}{StringTable.aFe()}{Escape(target)}" +
                    $"{StringTable.n()}{mode}{StringTable.eC()}");
            }

            stringBuilder.Append(StringTable.dz());
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Defines the fixed styles, the comment styles when comments exist, every paragraph style
        /// registered through GetStyleId, and heading styles. Heading styles cover levels 1 through
        /// max(6, highest level used), so levels 1 to 6 always exist; if 8 is used, 1 to 8 are
        /// written. Each level writes level − 1 after its StringTable fragment and a size of 36,
        /// 32, 28, 26, 24, or 22 for level 6 and above.
        /// </summary>
        private string StylesXml()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(XmlDeclaration());
            stringBuilder.Append(StringTable.aFF());
            stringBuilder.Append(StringTable.aFf());
            if (HasComments)
            {
                stringBuilder.Append(StringTable.aFG());
                stringBuilder.Append(StringTable.aFg());
            }

            // Only styles used in the body are defined, because _paragraphStyles is filled while
            // the body is rendered.
            foreach (KeyValuePair<string, string> item in _paragraphStyles)
            {
                var (text, text2) = item;
                StringBuilder stringBuilder2 = stringBuilder.Append($"{StringTable.aFH()}{Escape(text2)}{StringTable.ae()}");
                stringBuilder2.Append($"{StringTable.aFh()}{Escape(text)}{StringTable.aJ()}").Append(StringTable.aFI());
            }

            int num = Math.Max(6, (_headingLevels.Count > 0) ? _headingLevels.Max : 0);
            for (int i = 1; i <= num; i++)
            {
                stringBuilder.Append(
                    $"{StringTable.aFi()}{i}{StringTable.ae()}");
                stringBuilder.Append(
                    $"{StringTable.aFJ()}{i}{StringTable.aJ()}");
                stringBuilder.Append(StringTable.aFj());
                stringBuilder.Append(
                    $"{StringTable.aFK()}{i - 1}{StringTable.ue()}");
                int val;
                switch (i)
                {
                    case 1:
                        val = 36;
                        break;
                    case 2:
                        val = 32;
                        break;
                    case 3:
                        val = 28;
                        break;
                    case 4:
                        val = 26;
                        break;
                    case 5:
                        val = 24;
                        break;
                    default:
                        val = 22;
                        break;
                }

                int val2 = val;
                stringBuilder.Append(
                    $"{StringTable.aFk()}{val2}{StringTable.aFL()}");
                stringBuilder.Append(StringTable.aFl());
            }

            stringBuilder.Append(StringTable.aFM());
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Defines both list kinds with nine levels, 0 through 8, matching ListXml's clamp. Bullet
        /// symbols and ordered number formats each cycle every three levels by level % 3. Ordered
        /// levels also write their 1-based level number. Both numbering definitions are always
        /// written once any list is used.
        /// </summary>
        private string NumberingXml()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(XmlDeclaration());
            stringBuilder.Append(StringTable.aFm());
            stringBuilder.Append(StringTable.aFN());
            for (int i = 0; i <= 8; i++)
            {
                string bullet = (i % 3) switch
                {
                    0 => StringTable.hN(),
                    1 => StringTable.zV(),
                    _ => StringTable.zv()
                };
                stringBuilder.Append($"{StringTable.aFn()}{i.ToString(CultureInfo.InvariantCulture)}{StringTable.ae()}")
                    .Append(StringTable.aFO())
                    .Append($"{StringTable.aFo()}{bullet}{StringTable.aJ()}")
                    .Append($"{StringTable.aFP()}{Indent(i)}{StringTable.aFp()}");
            }

            stringBuilder.Append(StringTable.aFQ());
            stringBuilder.Append(StringTable.aFq());
            for (int j = 0; j <= 8; j++)
            {
                string format = (j % 3) switch
                {
                    0 => StringTable.Cl(),
                    1 => StringTable.aFR(),
                    _ => StringTable.aFr()
                };
                stringBuilder.Append($"{StringTable.aFn()}{j.ToString(CultureInfo.InvariantCulture)}{StringTable.ae()}")
                    .Append(StringTable.aFS())
                    .Append($"{StringTable.aFs()}{format}{StringTable.aJ()}")
                    .Append($"{StringTable.aFT()}{(j + 1).ToString(CultureInfo.InvariantCulture)}{StringTable.aFt()}")
                    .Append($"{StringTable.aFP()}{Indent(j)}{StringTable.aFp()}");
            }

            stringBuilder.Append(StringTable.aFQ());
            stringBuilder.Append(StringTable.aFU());
            stringBuilder.Append(StringTable.aFu());
            stringBuilder.Append(StringTable.aFV());
            return stringBuilder.ToString();
        }

        private static string Indent(int level)
        {
            // Grows by 720 per level starting at 720, so level 0 gives 720 and level 8 gives 6480.
            return (720 + level * 720).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes each comment under the number assigned by GetCommentId. The author is always
        /// written and the date only when the timestamp is non-empty. The text gets an optional
        /// reply prefix and an optional resolved suffix. A comment whose frame had a known page
        /// also gets a reference to the page bookmark showing its 1-based page.
        /// </summary>
        private string CommentsXml()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(XmlDeclaration());
            stringBuilder.Append(StringTable.aFv());
            foreach (var (num, flowComment) in _comments)
            {
                string? timestamp = flowComment.Timestamp;
                string dateAttribute = timestamp != null && timestamp.Length > 0
                    ? StringTable.aFW() + Escape(timestamp) + StringTable.n()
                    : StringTable.kY();
                stringBuilder.Append(
                    $"{StringTable.aFw()}{num.ToString(CultureInfo.InvariantCulture)}{StringTable.an()}" +
                    $"{StringTable.aFX()}{Escape(flowComment.Author)}{StringTable.n()}{dateAttribute}{StringTable.ED()}");
                stringBuilder.Append(StringTable.aFx());
                stringBuilder.Append(StringTable.Vp());
                string? text = flowComment.ReplyTo;
                if (text != null && text.Length > 0)
                {
                    stringBuilder.Append(DocxWriter.EscapeXml(StringTable.ZX() + text + StringTable.Gh()));
                }

                stringBuilder.Append(DocxWriter.EscapeXml(flowComment.Text));
                if (flowComment.Resolved)
                {
                    stringBuilder.Append(DocxWriter.EscapeXml(StringTable.Zx()));
                }

                stringBuilder.Append(StringTable.VQ());
                if (_commentPageLinks.TryGetValue(num, out (string Bookmark, int Page) value))
                {
                    stringBuilder.Append(StringTable.aFY());
                    stringBuilder.Append(StringTable.ut()).Append(value.Bookmark)
                        .Append(StringTable.aFy());
                    stringBuilder.Append(StringTable.aFZ())
                        .Append(value.Page.ToString(CultureInfo.InvariantCulture))
                        .Append(StringTable.VQ());
                    stringBuilder.Append(StringTable.aFz());
                    stringBuilder.Append(StringTable.afA());
                }

                stringBuilder.Append(StringTable.afa());
            }

            stringBuilder.Append(StringTable.afB());
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Writes the core properties, skipping every null or empty text value. Created and
        /// Modified are converted to UTC and formatted with the StringTable pattern under the
        /// invariant culture, so the local offset of the input does not change the written instant.
        /// </summary>
        private static string CoreProperties(FlowExportMetadata metadata)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(XmlDeclaration());
            stringBuilder.Append(StringTable.afb());
            AppendElement(stringBuilder, StringTable.aAk(), metadata.Title);
            AppendElement(stringBuilder, StringTable.aAl(), metadata.Author);
            AppendElement(stringBuilder, StringTable.aAM(), metadata.Subject);
            AppendElement(stringBuilder, StringTable.aAm(), metadata.Comments);
            AppendElement(stringBuilder, StringTable.afC(), metadata.Keywords);
            AppendElement(stringBuilder, StringTable.afc(), metadata.Category);
            AppendElement(stringBuilder, StringTable.afD(), metadata.ContentStatus);
            AppendElement(stringBuilder, StringTable.afd(), metadata.LastModifiedBy);
            if (metadata.Created.HasValue)
            {
                DateTimeOffset value = metadata.Created.Value;
                stringBuilder.Append($"{StringTable.afE()}" +
                                     $"{DocxWriter.EscapeXml(value.UtcDateTime.ToString(StringTable.afe(), CultureInfo.InvariantCulture))}" +
                                     StringTable.afF());
            }

            if (metadata.Modified.HasValue)
            {
                DateTimeOffset value2 = metadata.Modified.Value;
                stringBuilder.Append($"{StringTable.aff()}" +
                                     $"{DocxWriter.EscapeXml(value2.UtcDateTime.ToString(StringTable.afe(), CultureInfo.InvariantCulture))}" +
                                     StringTable.afG());
            }

            stringBuilder.Append(StringTable.afg());
            return stringBuilder.ToString();
        }

        private static string AppProperties(FlowExportMetadata metadata)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(XmlDeclaration());
            stringBuilder.Append(StringTable.afH());
            AppendElement(stringBuilder, StringTable.aAo(), metadata.Company);
            AppendElement(stringBuilder, StringTable.afh(), metadata.Creator);
            stringBuilder.Append(StringTable.afI());
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Skips null and empty values entirely, so no empty element is written; the value is
        /// escaped and the element name is used as given.
        /// </summary>
        private static void AppendElement(StringBuilder builder, string elementName, string? value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                builder.Append('<').Append(elementName).Append('>').Append(DocxWriter.EscapeXml(value))
                    .Append(StringTable.ef()).Append(elementName).Append('>');
            }
        }

        /// <summary>
        /// Chooses an extension and content type from the first bytes. Two byte checks select the
        /// first two pairs, and anything else, including input shorter than three bytes, gets the
        /// third pair. The second check requires at least four bytes, although it compares at most
        /// three.
        /// </summary>
        private static (string Extension, string ContentType) DetectImageType(ReadOnlySpan<byte> bytes)
        {
            if (bytes.Length >= 3 && bytes[0] == 255 && bytes[1] == 216 && bytes[2] == 255)
            {
                return (Extension: StringTable.kf(), ContentType: StringTable.kG());
            }

            if ((bytes.Length >= 4 && bytes[0] == 73 && bytes[1] == 73 && bytes[2] == 42) ||
                (bytes.Length >= 4 && bytes[0] == 77 && bytes[1] == 77))
            {
                return (Extension: StringTable.kg(), ContentType: StringTable.kH());
            }

            return (Extension: StringTable.kh(), ContentType: StringTable.kI());
        }

        private static void WriteEntry(ZipArchive archive, string entryName, string content)
        {
            // Encoding.UTF8.GetBytes writes no byte order mark, so each part starts directly with
            // its XML declaration.
            WriteEntry(archive, entryName, Encoding.UTF8.GetBytes(content));
        }

        private static void WriteEntry(ZipArchive archive, string entryName, byte[] content)
        {
            using Stream stream = archive.CreateEntry(entryName, CompressionLevel.Optimal).Open();
            stream.Write(content);
        }

        private static string XmlDeclaration() => StringTable.Bh();

        /// <summary>
        /// Same four replacements in the same order as DocxWriter.EscapeAttribute; string.Replace
        /// with two strings already compares ordinally, so both give identical results.
        /// </summary>
        private static string Escape(string value)
            => value.Replace(StringTable.GC(), StringTable.Ga())
                .Replace(StringTable.n(), StringTable.Gc())
                .Replace(StringTable.GD(), StringTable.GB())
                .Replace(StringTable.ED(), StringTable.Gb());
    }
}
