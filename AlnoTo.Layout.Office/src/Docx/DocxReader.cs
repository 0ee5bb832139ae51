using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using AlnoTo.Fonts;
using AlnoTo.Layout;
using AlnoTo.Layout.Formel;
namespace AlnoTo.Layout.Office.Docx;
/// <summary>
/// A one-way converter from a Word <c>.docx</c> file to a <see cref="FlowDocument"/>, using the
/// existing layout engine.
/// </summary>
/// <remarks>
/// <para>
/// This is deliberately <b>not</b> a full reconstructor: it walks the body in document order and
/// reproduces headings, paragraphs, line spacing, lists, tables, floating objects and Office Math,
/// mapping everything onto <see cref="FlowDocument"/>'s existing behaviors (KeepTogether,
/// keep-with-next, page size, margins, columns). Everything it cannot preserve is surfaced
/// as a <see cref="DocxFinding"/> in the returned <see cref="DocxReadResult"/> rather than being
/// silently dropped, so the caller can log it or fail, as they see fit.
/// </para>
/// </remarks>
public static partial class DocxReader
{
    /// <summary>
    /// 914,400 EMUs per inch divided by 72 points gives 12,700 per point.
    /// </summary>
    private const double EmusPerPoint = 12700d;
    /// <summary>
    /// A twip is a twentieth of a point.
    /// </summary>
    private const double TwipsPerPoint = 20d;
    /// <summary>
    /// Table widths given as percentages are in fiftieths of a percent, so 5000 means 100%.
    /// </summary>
    private const int TableWidthPercentScale = 5000;
    /// <summary>
    /// Cell widths use the same scale: 5000 means 100%.
    /// </summary>
    private const int CellWidthPercentScale = 5000;
    private const int MaxNestingDepth = 32;
    private const string DiagramDrawingRelationshipType = "http://schemas.microsoft.com/office/2007/relationships/diagramDrawing";
    private const int MaxNestedTableDepth = 16;
    private const double VmlCoordinateSize = 21600d;
    private const int MaxImageDimensionPixels = 4096;

    /// <summary>
    /// Reads a Word document from <paramref name="docx"/> and returns the equivalent layout result plus a report of anything that could not be reproduced.
    /// </summary>
    /// <param name="docx">The complete <c>.docx</c> (an OOXML package) file's bytes.</param>
    /// <returns>
    /// The <see cref="FlowDocument"/> plus a <see cref="DocxReadReport"/> of every construct that
    /// could not be reproduced.
    /// </returns>
    /// <param name="fontProvider">Fonts to make available to the produced <see cref="FlowDocument"/> via <see cref="FlowDocument.UseFonts(FontLibrary)"/>, so body text that asks for a font by a readable name can use that face; <see langword="null"/> (the default) doesn't supply any formal font library to the document.</param>
    /// <param name="mathFont">An OpenType math font used to render the document body's Office Math (<c>OMML</c>) converted by <see cref="OmmlToLatex"/> at every paragraph it lands in; <see langword="null"/> (the default) or an unusable font omits this, degrading each to a <see cref="DocxFindingSeverity.Warning"/> finding instead of silently dropping it.</param>
    /// <param name="trackChangesMode">Which of a <c>.docx</c> body's tracked insertions (<c>w:ins</c>) and deletions (<c>w:del</c>) to read into the produced <see cref="FlowDocument"/> or leave out — see <see cref="DocxTrackChangesMode"/> for each value's meaning. Defaults to <see cref="DocxTrackChangesMode.AcceptChanges"/>.</param>
    public static DocxReadResult Read(ReadOnlyMemory<byte> docx, IFontProvider? fontProvider = null, ReadOnlyMemory<byte>? mathFont = null, DocxTrackChangesMode trackChangesMode = DocxTrackChangesMode.AcceptChanges)
    {
        DocxReadReport report = new();
        FlowDocument document = new(PageSize.A4) { GenerateOutline = true };
        (FontLibrary? fonts, IReadOnlySet<string> fontFileNames) = PrepareFonts(fontProvider);
        ZipArchive archive;
        try
        {
            // The bytes are copied into a read-only stream that the archive reads from. A corrupt
            // or unreadable package becomes a finding instead of an exception.
            archive = new ZipArchive(new MemoryStream(docx.ToArray(), writable: false), ZipArchiveMode.Read);
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException)
        {
            report.Add(DocxFindingSeverity.Warning, DocxStrings.CouldNotOpenDocxPackageCode, DocxStrings.CouldNotOpenDocxPackageMessage);
            return new(document, report);
        }
        // From here the archive is disposed on every return path.
        using (archive)
        {
            ZipArchiveEntry? mainPart = Entry(archive, DocxStrings.MainDocumentPartPath);
            if (mainPart is null)
            {
                report.Add(DocxFindingSeverity.Warning, DocxStrings.MissingMainDocumentPartCode, DocxStrings.MissingMainDocumentPartMessage);
                return new(document, report);
            }
            XmlElement? body;
            try
            {
                body = DocumentBody(mainPart);
            }
            catch (Exception ex) when (ex is XmlException or InvalidOperationException or IOException or InvalidDataException)
            {
                report.Add(DocxFindingSeverity.Warning, DocxStrings.MalformedMainDocumentXmlCode, DocxStrings.MalformedMainDocumentXmlMessage);
                return new(document, report);
            }
            if (body is null)
            {
                report.Add(DocxFindingSeverity.Warning, DocxStrings.MalformedMainDocumentXmlCode, DocxStrings.MissingMainDocumentBodyMessage);
                return new(document, report);
            }
            IReadOnlyDictionary<string, string> targets = RelationshipTargets(archive);
            IReadOnlyDictionary<string, bool> orderedListByNumberingId = NumberedLists(archive);
            IReadOnlyDictionary<string, string> footnoteTextById = ReadFootnoteTexts(archive);
            IReadOnlyDictionary<string, string> endnoteTextById = ReadEndnoteTexts(archive);
            DocxSectionLayout layout = ReadSectionLayout(archive, body, targets);
            // This replaces the A4 document created above, so the early returns give back an empty
            // A4 page, and every later step must target this instance. Fonts, columns and styles
            // are applied only to the replacement.
            document = new(new PageSize(layout.PageWidthPoints, layout.PageHeightPoints), new DocumentStyle(layout.MarginLeftPoints, layout.MarginRightPoints, layout.MarginTopPoints, layout.MarginBottomPoints, StandardFont.Helvetica, 11, 0, 6)) { GenerateOutline = true };
            if (fonts is not null)
            {
                document.UseFonts(fonts);
            }
            if (layout.Columns > 1)
            {
                document.Columns(layout.Columns, layout.ColumnSpacingPoints, ColumnFill.Balance);
            }
            if (layout.HasMirrorMargins)
            {
                // With more than one column, mirrored margins are only reported and not applied.
                // With a single column they are applied.
                if (layout.Columns > 1)
                {
                    report.Add(DocxFindingSeverity.Info, DocxStrings.MirrorMarginsColumnOverlapCode, DocxStrings.MirrorMarginsColumnOverlapMessage);
                }
                else
                {
                    document.MirrorMargins(true);
                }
            }
            Dictionary<string, int> counters = new(StringComparer.Ordinal);
            StyleContext numberingContext = StyleContext.Create(archive);
            if (numberingContext.HasDefinitions)
            {
                document.UseStyles(numberingContext.Catalog);
            }
            ReadContext context = new(document, report, archive, targets, orderedListByNumberingId, footnoteTextById, endnoteTextById, counters, fontFileNames, mathFont, trackChangesMode, layout, ReadTheme(archive), numberingContext);
            List<XmlElement> bodyChildren = Children(body).ToList();
            IReadOnlySet<int> keepWithNextBlockIndexes = LeadInParagraphs(bodyChildren);
            for (int bodyChildIndex = 0; bodyChildIndex < bodyChildren.Count; bodyChildIndex++)
            {
                XmlElement child = bodyChildren[bodyChildIndex];
                switch (LocalName(child))
                {
                    case var name when name == DocxStrings.ParagraphElementName:
                        ReadParagraph(context, child);
                        // The indexes were computed before the loop, and the mark goes on the last
                        // block. It has to follow ReadParagraph so that it lands on the block that
                        // paragraph just emitted.
                        if (keepWithNextBlockIndexes.Contains(bodyChildIndex))
                        {
                            context.Document.MarkLastBlockKeepWithNext();
                        }
                        break;
                    case var name when name == DocxStrings.TableElementName:
                        {
                            AddTable(context, child);
                            // A table always counts as content, so a page break on the next
                            // paragraph is honoured.
                            context.HasContent = true;
                            break;
                        }
                    default:
                        break; // sectPr and anything unrecognized are intentionally ignored here (handled separately, for the former).
                }
            }
            // Endnotes gathered while reading the body are appended at the end under a level-2
            // heading, each as its number, the separator and its text, at size 10.
            if (context.Endnotes.Count > 0)
            {
                context.Document.Heading(DocxStrings.EndnotesHeadingText, 2);
                foreach ((int number, string noteText) in context.Endnotes)
                {
                    context.Document.Paragraph(new[] { new StyledRun(number.ToString(System.Globalization.CultureInfo.InvariantCulture) + DocxStrings.EndnoteLinePrefixSeparator + noteText) }, new TextStyle(FontSize: 10));
                }
            }
            Metadata(archive, document);
            return new(document, report)
            {
                HasFootnotes = context.FootnoteCount > 0,
                HasEndnotes = context.Endnotes.Count > 0,
                Comments = ReadComments(archive),
                HeaderText = layout.HeaderText,
                FooterText = layout.FooterText,
                OriginalParts = Pictures(archive),
            };
        }
    }
    /// <summary>
    /// Reads the body's section properties: page size, column count and spacing, default header/footer text,
    /// page margins (with the gutter added to the top or left margin) and the mirrored-margins setting.
    /// </summary>
    private static DocxSectionLayout ReadSectionLayout(ZipArchive archive, XmlElement body, IReadOnlyDictionary<string, string> targets)
    {
        // A section properties element directly under the body wins. Otherwise the first one found
        // anywhere below the body is used, and only that one section's layout is read.
        XmlElement? sectionProperties = FirstChild(body, DocxStrings.SectionPropertiesElementName) ?? Descendants(body).FirstOrDefault(child => LocalName(child) == DocxStrings.SectionPropertiesElementName);
        if (sectionProperties is null)
        {
            // No section properties means no page size (A4 applies), one column, no header or
            // footer, 72 pt margins and 36 pt column spacing.
            return new(null, 1, null, null, 72, 72, 72, 72, 36, false);
        }
        PageSize? pageSize = null;
        XmlElement? pageSizeElement = FirstChild(sectionProperties, DocxStrings.PageSizeElementName);
        if (pageSizeElement is not null &&
            double.TryParse(Val(pageSizeElement, DocxStrings.WidthTwipsAttributeName), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double widthTwips) &&
            double.TryParse(Val(pageSizeElement, DocxStrings.HeightTwipsAttributeName), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double heightTwips) &&
            widthTwips > 0 && heightTwips > 0)
        {
            // Twips are twentieths of a point: 11906 x 16838 twips gives 595.3 x 841.9 pt.
            pageSize = new(widthTwips / TwipsPerPoint, heightTwips / TwipsPerPoint);
        }
        int columnCount = 1;
        XmlElement? columnsElement = FirstChild(sectionProperties, DocxStrings.ColumnsElementName);
        if (columnsElement is not null &&
            int.TryParse(Val(columnsElement, DocxStrings.NumColumnsAttributeName), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int parsedColumnCount) &&
            parsedColumnCount > 1)
        {
            columnCount = parsedColumnCount;
        }
        string? headerText = ReadHeaderFooterText(archive, sectionProperties, targets, DocxStrings.HeaderReferenceElementName);
        string? footerText = ReadHeaderFooterText(archive, sectionProperties, targets, DocxStrings.FooterReferenceElementName);
        XmlElement? pageMarginElement = FirstChild(sectionProperties, DocxStrings.PageMarginElementName);
        // Limits are half of the parsed page size, or of A4 when the size is missing or invalid.
        double halfPageWidth = (pageSize?.WidthPoints ?? PageSize.A4.WidthPoints) / 2.0;
        double halfPageHeight = (pageSize?.HeightPoints ?? PageSize.A4.HeightPoints) / 2.0;

        // The column gap must be finite, non-negative and below half the page width. Otherwise it
        // is 36 pt. For example, 720 twips gives 36 pt.
        double columnSpacingPoints = double.TryParse(Val(columnsElement, DocxStrings.SeparatorSpacingTwipsAttributeName), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double columnSpacingTwips) && double.IsFinite(columnSpacingTwips) && columnSpacingTwips >= 0 && columnSpacingTwips / TwipsPerPoint < halfPageWidth ? (columnSpacingTwips / TwipsPerPoint) : 36.0;
        (bool hasMirrorMargins, bool hasGutterAtTop) = ReadDocumentSettingsFlags(archive);
        // The gutter is accepted only when finite, positive and below a quarter of the page width,
        // otherwise it is 0. The width bound holds even when the gutter goes to the top.
        double gutter = double.TryParse(Val(pageMarginElement, DocxStrings.GutterTwipsAttributeName), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double gutterTwips) && double.IsFinite(gutterTwips) && gutterTwips > 0 && gutterTwips / TwipsPerPoint < halfPageWidth / 2.0 ? (gutterTwips / TwipsPerPoint) : 0;
        double top = MarginPoints(DocxStrings.TopTwipsAttributeName, halfPageHeight);
        double right = MarginPoints(DocxStrings.RightTwipsAttributeName, halfPageWidth);
        double bottom = MarginPoints(DocxStrings.BottomTwipsAttributeName, halfPageHeight);
        double left = MarginPoints(DocxStrings.LeftTwipsAttributeName, halfPageWidth);
        // The gutter widens one margin, capped at half the page. For example, a left margin of
        // 1440 twips (72 pt) plus a 720-twip gutter (36 pt) gives 108 pt.
        if (hasGutterAtTop) { top = System.Math.Min(top + gutter, halfPageHeight); }
        else { left = System.Math.Min(left + gutter, halfPageWidth); }
        return new(pageSize, columnCount, headerText, footerText, top, right, bottom, left, columnSpacingPoints, hasMirrorMargins);

        // Each margin falls back to 72 pt on its own when it is missing, unparsable, negative,
        // non-finite or not below its half-page limit. A zero margin is kept.
        double MarginPoints(string attributeName, double limit) =>
            double.TryParse(Val(pageMarginElement, attributeName), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double marginTwips) && double.IsFinite(marginTwips) && marginTwips >= 0 && marginTwips / TwipsPerPoint < limit ? (marginTwips / TwipsPerPoint) : 72.0;
    }
    /// <summary>
    /// This document's <c>&lt;w:mirrorMargins/&gt;</c> and <c>&lt;w:gutterAtTop/&gt;</c> settings, read from its
    /// <c>word/settings.xml</c> part. Returns <c>(false, false)</c> when the part is absent, unparseable,
    /// or has no root element.
    /// </summary>
    private static (bool HasMirrorMargins, bool HasGutterAtTop) ReadDocumentSettingsFlags(ZipArchive archive)
    {
        ZipArchiveEntry? part = Entry(archive, DocxStrings.SettingsPartPath);
        if (part is null)
        {
            return (false, false);
        }
        try
        {
            XmlElement? root = LoadXml(part).DocumentElement;
            return root is null ? (false, false) : (IsEnabled(FirstChild(root, DocxStrings.MirrorMarginsElementName)), IsEnabled(FirstChild(root, DocxStrings.GutterAtTopElementName)));
        }
        catch (Exception ex) when (ex is XmlException or InvalidOperationException or IOException)
        {
            return (false, false);
        }
    }
    /// <summary>
    /// The plain text of the section's header or footer part named by <paramref name="referenceElementName"/> — the
    /// <c>default</c> reference when present, otherwise the first one — as its non-empty paragraphs joined by line
    /// separators; <see langword="null"/> when there is none, it cannot be resolved or read, or it has no text.
    /// </summary>
    private static string? ReadHeaderFooterText(ZipArchive archive, XmlElement sectionProperties, IReadOnlyDictionary<string, string> targets, string referenceElementName)
    {
        List<XmlElement> references = Children(sectionProperties).Where(child => LocalName(child) == referenceElementName).ToList();
        // The default reference is preferred, otherwise the first reference of that kind in
        // document order.
        XmlElement? reference = references.FirstOrDefault(candidate => Val(candidate, DocxStrings.TypeAttributeName) == DocxStrings.DefaultReferenceType) ?? references.FirstOrDefault();
        if (reference is null)
        {
            return null;
        }
        string? relationshipId = Val(reference, DocxStrings.IdAttributeName);
        if (relationshipId is null || !targets.TryGetValue(relationshipId, out string? target))
        {
            return null;
        }
        // The relationship target is tried first under the word folder prefix and then as a
        // package-root path. Leading slashes are stripped in both cases.
        ZipArchiveEntry? part = new[] { DocxStrings.WordFolderPrefix + target.TrimStart('/'), target.TrimStart('/') }
            .Select(path => Entry(archive, path))
            .FirstOrDefault(entry => entry is not null);
        if (part is null)
        {
            return null;
        }
        try
        {
            XmlElement? root = LoadXml(part).DocumentElement;
            if (root is null)
            {
                return null;
            }
            // Only top-level paragraphs are read, and empty lines are dropped before joining.
            string text = string.Join(DocxStrings.LineSeparator, Children(root).Where(child => LocalName(child) == DocxStrings.ParagraphElementName).Select(CellText).Where(line => !string.IsNullOrEmpty(line)));
            return text.Length == 0 ? null : text;
        }
        catch (Exception ex) when (ex is XmlException or InvalidOperationException or IOException)
        {
            return null;
        }
    }
    /// <summary>
    /// Renders each Office Math element of a paragraph as a formula with the document's math font, or reports a
    /// warning when no usable math font was supplied or an element cannot be translated.
    /// </summary>
    private static void ReadMathParagraph(ReadContext context, List<XmlElement> mathElements)
    {
        // A missing, empty or unusable math font gives one warning for the whole paragraph, and
        // none of its formulas are rendered.
        if (context.MathFont is not { } mathFont || mathFont.Length == 0 || !MathFormula.IsUsableMathFont(mathFont))
        {
            context.Report.Add(DocxFindingSeverity.Warning, DocxStrings.OfficeMathCode, DocxStrings.MathFontUnavailableMessage);
            return;
        }
        foreach (XmlElement mathElement in mathElements)
        {
            string latex = OmmlToLatex.Translate(mathElement);
            if (string.IsNullOrWhiteSpace(latex))
            {
                context.Report.Add(DocxFindingSeverity.Warning, DocxStrings.OfficeMathCode, DocxStrings.UntranslatableMathMessage);
            }
            else
            {
                // Each math element becomes its own left-aligned 11 pt formula.
                FlowDocumentFormel.Formula(context.Document, latex, new FormulaOptions(mathFont, 11, false, null), TextAlignment.Left);
            }
        }
    }
    /// <summary>
    /// The plain text of every regular footnote in <c>word/footnotes.xml</c>, keyed by its id; separator notes are skipped.
    /// </summary>
    private static Dictionary<string, string> ReadFootnoteTexts(ZipArchive archive)
    {
        Dictionary<string, string> texts = new(StringComparer.Ordinal);
        ZipArchiveEntry? part = Entry(archive, DocxStrings.FootnotesPartPath);
        if (part is null)
        {
            return texts;
        }
        // Only XmlException is caught here. The notes collected before a failure are still
        // returned.
        try
        {
            XmlElement? root = LoadXml(part).DocumentElement;
            if (root is null)
            {
                return texts;
            }
            foreach (XmlElement note in Descendants(root).Where(element => LocalName(element) == DocxStrings.FootnoteElementName))
            {
                string? id = Val(note, DocxStrings.IdAttributeName);
                // Notes carrying a type attribute, such as separators, are skipped. A repeated id
                // keeps the last note's text.
                if (!string.IsNullOrEmpty(id) && string.IsNullOrEmpty(Val(note, DocxStrings.TypeAttributeName)))
                {
                    // Text elements are joined with no separator, so paragraphs inside one note
                    // run together.
                    texts[id] = string.Concat(Descendants(note).Where(element => LocalName(element) == DocxStrings.TextElementName).Select(element => element.InnerText));
                }
            }
        }
        catch (XmlException)
        {
        }
        return texts;
    }
    /// <summary>
    /// Only a reference that is a direct child of the run is found. The result is null when there
    /// is none or it has no id.
    /// </summary>
    private static string? FootnoteReferenceId(XmlElement run)
    {
        XmlElement? reference = Children(run).FirstOrDefault(child => LocalName(child) == DocxStrings.FootnoteReferenceElementName);
        if (reference is null)
        {
            return null;
        }
        return Val(reference, DocxStrings.IdAttributeName);
    }
    /// <summary>
    /// The plain text of every regular endnote in <c>word/endnotes.xml</c>, keyed by its id; separator notes are skipped.
    /// </summary>
    private static Dictionary<string, string> ReadEndnoteTexts(ZipArchive archive)
    {
        Dictionary<string, string> texts = new(StringComparer.Ordinal);
        ZipArchiveEntry? part = Entry(archive, DocxStrings.EndnotesPartPath);
        if (part is null)
        {
            return texts;
        }
        try
        {
            XmlElement? root = LoadXml(part).DocumentElement;
            if (root is null)
            {
                return texts;
            }
            foreach (XmlElement note in Descendants(root).Where(element => LocalName(element) == DocxStrings.EndnoteElementName))
            {
                string? id = Val(note, DocxStrings.IdAttributeName);
                // As for footnotes, typed notes are skipped and a repeated id keeps the last text.
                if (!string.IsNullOrEmpty(id) && string.IsNullOrEmpty(Val(note, DocxStrings.TypeAttributeName)))
                {
                    texts[id] = string.Concat(Descendants(note).Where(element => LocalName(element) == DocxStrings.TextElementName).Select(element => element.InnerText));
                }
            }
        }
        catch (XmlException)
        {
        }
        return texts;
    }
    /// <summary>
    /// Only a reference that is a direct child of the run is found. The result is null when there
    /// is none or it has no id.
    /// </summary>
    private static string? EndnoteReferenceId(XmlElement run)
    {
        XmlElement? reference = Children(run).FirstOrDefault(child => LocalName(child) == DocxStrings.EndnoteReferenceElementName);
        if (reference is null)
        {
            return null;
        }
        return Val(reference, DocxStrings.IdAttributeName);
    }
    /// <summary>
    /// Reads <paramref name="archive"/>'s comments part (<c>word/comments.xml</c>) and returns
    /// one entry per <c>&lt;w:comment&gt;</c> — its author (<c>w:author</c> when present, otherwise
    /// <see cref="DocxStrings.UnknownCommentAuthor"/>) and its plain text, the non-empty paragraphs as
    /// <see cref="CellText"/> extracts them, joined by line separators. A missing or
    /// unparseable part contributes nothing.
    /// </summary>
    private static IReadOnlyList<DocxComment> ReadComments(ZipArchive archive)
    {
        ZipArchiveEntry? part = Entry(archive, DocxStrings.CommentsPartPath);
        if (part is null)
        {
            return Array.Empty<DocxComment>();
        }
        try
        {
            XmlElement? root = LoadXml(part).DocumentElement;
            if (root is null)
            {
                return Array.Empty<DocxComment>();
            }
            List<DocxComment> comments = new();
            // Only comments directly under the root are read. A comment with no author attribute
            // gets the shared fallback author.
            foreach (XmlElement comment in Children(root).Where(child => LocalName(child) == DocxStrings.CommentElementName))
            {
                string author = Val(comment, DocxStrings.CommentAuthorAttributeName) ?? DocxStrings.UnknownCommentAuthor;
                string text = string.Join(DocxStrings.LineSeparator, Children(comment).Where(child => LocalName(child) == DocxStrings.ParagraphElementName).Select(CellText).Where(line => !string.IsNullOrEmpty(line)));
                comments.Add(new DocxComment(author, text));
            }
            return comments;
        }
        catch (Exception ex) when (ex is XmlException or InvalidOperationException or IOException)
        {
            return Array.Empty<DocxComment>();
        }
    }
    /// <summary>
    /// Collects every font <paramref name="fontProvider"/> can supply into a <see cref="FontLibrary"/>, together with
    /// the names it was found under; <see langword="null"/> and the shared empty name set when there is no provider
    /// or it supplies no font.
    /// </summary>
    private static (FontLibrary? Fonts, IReadOnlySet<string> FontNames) PrepareFonts(IFontProvider? fontProvider)
    {
        if (fontProvider is null)
        {
            return (null, EmptyNames);
        }
        FontLibrary fonts = new();
        // Names compare case-insensitively. Blank names and names the provider cannot resolve are
        // skipped.
        HashSet<string> fontNames = new(StringComparer.OrdinalIgnoreCase);
        foreach (string name in fontProvider.KnownNames)
        {
            if (!string.IsNullOrWhiteSpace(name) && fontProvider.TryGetFont(name, out ReadOnlyMemory<byte> fontData))
            {
                fonts.Add(name, fontData);
                fontNames.Add(name);
            }
        }
        // A provider that yields no font is treated like no provider, so UseFonts is never called
        // with an empty library.
        if (fontNames.Count != 0)
        {
            return (fonts, fontNames);
        }
        return (null, EmptyNames);
    }
    /// <summary>
    /// Reads one body paragraph: a page break before it, its Office Math, floating objects, list marker,
    /// heading level or paragraph style, footnotes and hyperlink.
    /// </summary>
    private static void ReadParagraph(ReadContext context, XmlElement paragraph)
    {
        XmlElement? properties = FirstChild(paragraph, DocxStrings.ParagraphPropertiesElementName);
        int headingLevel = HeadingLevel(properties);
        bool pageBreakBefore = FirstChild(properties, DocxStrings.PageBreakBeforeElementName) is not null || ContainsPageBreak(paragraph);
        // A break is honoured only after something has been emitted, so a page break on the very
        // first paragraph does not open the body with a blank page.
        if (pageBreakBefore && context.HasContent)
        {
            context.Document.PageBreak();
        }
        List<XmlElement> mathElements = Descendants(paragraph).Where(element => LocalName(element) == DocxStrings.OfficeMathElementName).ToList();
        // A paragraph holding any Office Math is emitted only as its formulas. Its ordinary runs,
        // drawings, list marker, heading level and paragraph properties are not read.
        if (mathElements.Count > 0)
        {
            ReadMathParagraph(context, mathElements);
            context.HasContent = true;
            return;
        }
        bool emittedDrawings = AddAnchoredImages(context, paragraph);
        List<FloatingObject> floatingObjects = new();
        IReadOnlyList<StyledRun> runs = ReadParagraphRuns(context, paragraph, out string? linkTarget, out bool wholeParagraphIsLink, out List<(int, string)> footnotes, floatingObjects);
        // Floating objects are emitted before the paragraph's own text. Each is placed by its
        // anchor if it has one, else shown as its fallback run in its own paragraph, else floated
        // to its side.
        foreach (FloatingObject floatingObject in floatingObjects)
        {
            AnchoredPlacement? placement = floatingObject.Placement;
            if (placement is not null)
            {
                context.Document.AnchoredObject(floatingObject.Object, placement);
            }
            else
            {
                StyledRun? fallbackRun = floatingObject.Run;
                if (fallbackRun is not null)
                {
                    context.Document.Paragraph(new[] { fallbackRun }, new TextStyle(FontSize: 11));
                }
                else
                {
                    context.Document.FloatObject(floatingObject.Object, floatingObject.Side);
                }
            }
            context.HasContent = true;
        }
        // Image runs are left out, so a paragraph holding only images has empty text.
        string text = string.Concat(runs.Where(run => run.Inline is null).Select(run => run.Text));
        bool hasImages = runs.Any(run => run.Inline is not null);
        if (text.Length == 0 && hasImages)
        {
            context.Document.Paragraph(runs, new TextStyle(FontSize: 11));
            context.HasContent = true;
            return;
        }
        // An empty paragraph whose only role was a page break adds nothing. Any other empty
        // paragraph becomes a small spacer.
        if (text.Length == 0)
        {
            // Drawings already emitted count as content even without text.
            if (emittedDrawings)
            {
                context.HasContent = true;
                return;
            }
            if (!pageBreakBefore)
            {
                context.Document.Spacer(6);
            }
            return;
        }
        context.HasContent = true;
        // A heading takes only the concatenated plain text, so run formatting is not kept.
        // Paragraph properties are applied before any image paragraph, so they attach to the
        // heading.
        if (headingLevel > 0)
        {
            context.Document.Heading(text, headingLevel);
            ApplyParagraphProperties(context, properties);
            if (hasImages)
            {
                // Images inside a heading follow it as a separate paragraph.
                context.Document.Paragraph([.. runs.Where(run => run.Inline is not null)], new TextStyle(FontSize: 11));
            }
            return;
        }
        string? listMarker = ReadListMarker(context, properties);
        if (listMarker is not null)
        {
            runs = PrependRun(runs, listMarker);
        }
        (TextStyle style, string? styleName) = ResolveParagraphStyle(context, properties, listMarker is not null);
        if (footnotes.Count > 0)
        {
            context.Document.ParagraphWithFootnotes(runs, footnotes, style);
        }
        else
        {
            context.Document.Paragraph(runs, style);
        }
        // This must follow the paragraph call because the properties act on the last emitted
        // block.
        ApplyParagraphProperties(context, properties);
        if (styleName is not null)
        {
            context.Document.MarkLastBlockStyleName(styleName);
        }
        // A link is attached only when the whole paragraph is one hyperlink. Partial links are not
        // linked here.
        if (wholeParagraphIsLink && linkTarget is not null)
        {
            context.Document.Link(linkTarget);
        }
    }
    /// <summary>
    /// Applies a paragraph's keep-lines-together, keep-with-next and line-spacing properties to the last emitted block.
    /// </summary>
    private static void ApplyParagraphProperties(ReadContext context, XmlElement? properties)
    {
        if (properties is null)
        {
            return;
        }
        if (FirstChild(properties, DocxStrings.KeepLinesElementName) is not null)
        {
            context.Document.KeepTogether();
        }
        if (FirstChild(properties, DocxStrings.KeepNextElementName) is not null)
        {
            context.Document.MarkLastBlockKeepWithNext();
        }
        XmlElement? spacing = FirstChild(properties, DocxStrings.SpacingElementName);
        string? line = Val(spacing, DocxStrings.LineAttributeName);
        // Zero, negative or unparsable line values leave the line spacing untouched.
        if (spacing is not null && line is not null && double.TryParse(line, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double lineValue) && lineValue > 0)
        {
            // A missing rule is read as auto, so the value is taken as a line multiple.
            string lineRule = Val(spacing, DocxStrings.LineRuleAttributeName) ?? DocxStrings.AutoLineRule;
            (LineSpacingRule rule, double amount) = lineRule switch
            {
                _ when lineRule == DocxStrings.ExactLineRule => (LineSpacingRule.Exactly, lineValue / TwipsPerPoint),
                _ when lineRule == DocxStrings.AtLeastLineRule => (LineSpacingRule.AtLeast, lineValue / TwipsPerPoint),
                _ => (LineSpacingRule.Multiple, lineValue / 240.0),
            };
            context.Document.ParagraphLineSpacing(rule, amount);
        }
    }
    /// <summary>
    /// The paragraph's text style and, when it maps unchanged onto a named document style, that style's name.
    /// </summary>
    private static (TextStyle Style, string? StyleName) ResolveParagraphStyle(ReadContext context, XmlElement? properties, bool isListItem)
    {
        // Style mapping depends on the numbering context. Without it every paragraph gets a plain
        // 11 pt style.
        if (!context.NumberingContext.HasDefinitions)
        {
            return (new TextStyle(FontSize: 11), null);
        }
        string? styleId = Val(FirstChild(properties, DocxStrings.ParagraphStyleElementName), DocxStrings.ValAttributeName);
        string? styleName = context.NumberingContext.GetName(styleId);
        // The named style is used unchanged only for a non-list paragraph without direct
        // formatting. Otherwise formatting is resolved from the style id and the paragraph
        // properties, and no style name is returned.
        if (styleName is not null && !isListItem && !StyleContext.HasParagraphStart(properties))
        {
            return (context.NumberingContext.Catalog.Resolve(styleName, null, null).Style, styleName);
        }
        ParagraphFormatting paragraphFormatting = context.NumberingContext.ResolveParagraph(styleId, properties);
        RunFormatting runFormatting = context.NumberingContext.Resolve(styleId, null, null);
        return (CreateParagraphStyle(paragraphFormatting, runFormatting), null);
    }
    private static IReadOnlyList<StyledRun> PrependRun(IReadOnlyList<StyledRun> runs, string text)
    {
        List<StyledRun> result = new(runs.Count + 1) { new StyledRun(text) };
        result.AddRange(runs);
        return result;
    }
    /// <summary>
    /// The marker text for a list paragraph — a running number for an ordered list, a bullet otherwise — or
    /// <see langword="null"/> when the paragraph carries no numbering properties. Each list paragraph is reported
    /// as an approximation.
    /// </summary>
    private static string? ReadListMarker(ReadContext context, XmlElement? properties)
    {
        XmlElement? numberingProperties = properties is null ? null : FirstChild(properties, DocxStrings.NumberingPropertiesElementName);
        if (numberingProperties is null)
        {
            return null;
        }
        string? numberingId = Val(FirstChild(numberingProperties, DocxStrings.NumberingIdElementName), DocxStrings.ValAttributeName);
        // A missing or unknown numbering id is treated as unordered and gets a bullet.
        bool isOrdered = numberingId is not null && context.OrderedListByNumberingId.TryGetValue(numberingId, out bool ordered) && ordered;
        // This finding is added once per list paragraph, so a long list produces many identical
        // findings.
        context.Report.Add(DocxFindingSeverity.Info, DocxStrings.ListApproximatedCode, DocxStrings.ListApproximatedMessage);
        if (!isOrdered)
        {
            return DocxStrings.BulletMarker;
        }
        // Counters are keyed by numbering id and never reset within a document, so numbering
        // carries on across interruptions. The third item of one id becomes "3" plus the suffix.
        string counterKey = numberingId ?? DocxStrings.DefaultListCounterKey;
        context.Counters.TryGetValue(counterKey, out int count);
        count++;
        context.Counters[counterKey] = count;
        return count.ToString(System.Globalization.CultureInfo.InvariantCulture) + DocxStrings.OrderedListMarkerSuffix;
    }
}
