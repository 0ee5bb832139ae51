using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using AlnoTo.Fonts;
using AlnoTo.Layout;
using AlnoTo.Layout.Pdf;
using Wellavik.PDFTools.Assembly;
using Wellavik.PDFTools.Editing;
using Wellavik.PDFTools.Layout;

namespace Wellavik.PDFTools.Fo;

/// <summary>XSL-FO-Subset nach PDF (B2.2, Line-Level: block/inline, tables, lists, break).</summary>
public static class FoToPdf
{
    private const string MarkerTokenStart = "{{fo-marker:";
    private const string MarkerTokenEnd = "}}";

    public static FoConvertResult Convert(string foXml)
    {
        if (string.IsNullOrWhiteSpace(foXml))
            return new FoConvertResult(false, Array.Empty<byte>(), FoConversionReport.Empty);
        XmlDocument? document = LoadXml(foXml);
        if (document is null)
            return new FoConvertResult(false, Array.Empty<byte>(), FoConversionReport.Empty);
        FoContext context = new();
        try
        {
            XmlElement? root = FindByLocalName(document, "root");
            if (root is null)
                return new FoConvertResult(false, Array.Empty<byte>(),
                    new FoConversionReport(new[] { "FO_NO_ROOT_OR_PAGE_SEQUENCE" }));
            // FO-STELLEN-FIX: fo:root erlaubt mehrere page-sequences je Dokument; frueher
            // wurde nur die erste gerendert. Jede mit eigenem Anlauf; 2+ Sequenzen mergen.
            List<XmlElement> sequences = root.ChildNodes.OfType<XmlElement>()
                .Where(e => e.LocalName == "page-sequence")
                .ToList();
            if (sequences.Count == 0)
                sequences = Descendants(root).Where(e => e.LocalName == "page-sequence").ToList();
            if (sequences.Count == 0)
                return new FoConvertResult(false, Array.Empty<byte>(),
                    new FoConversionReport(new[] { "FO_NO_ROOT_OR_PAGE_SEQUENCE" }));
            DocumentMetadata? metadata = ExtractMetadata(root, out string? language);
            CollectBookmarkTree(root, context);
            if (sequences.Count == 1)
            {
                byte[] single = ConvertSingleSequence(root, sequences[0], context, metadata, language);
                return new FoConvertResult(true, single, new FoConversionReport(context.Messages));
            }
            // Jede Sequenz erhaelt einen aus dem Hauptkontext gesaeten eigenen Kontext.
            List<ReadOnlyMemory<byte>> parts = new();
            foreach (XmlElement sequence in sequences)
            {
                FoContext seqContext = new();
                seqContext.SeedFrom(context);
                byte[] part = ConvertSingleSequence(root, sequence, seqContext, null, language);
                parts.Add(part);
                // Meldungen der Teilsequenz in den Hauptkontext uebernehmen.
                foreach (string m in seqContext.Messages)
                    if (!context.Messages.Contains(m)) context.Messages.Add(m);
            }
            byte[] merged = PdfMerger.Merge(parts, new MergeOptions(true, true));
            // Dokument-Metadaten einmal auf das zusammengesetzte Ergebnis.
            if (metadata is not null)
            {
                PdfEditor? editor = PdfEditor.TryOpen(merged);
                if (editor is not null)
                {
                    _ = MetadataEditor.Write(editor, metadata);
                    merged = editor.Save();
                }
            }
            return new FoConvertResult(true, merged, new FoConversionReport(context.Messages));
        }
        catch (Exception exception)
            when (exception is InvalidDataException or NotSupportedException or ArgumentException)
        {
            // FOSWEEP2-FIX: Builder-Abweisungen wurden als Exception nach oben gereicht;
            // der Konvertierer liefert die gemeldete Ausnahme als Meldung.
            context.Messages.Add($"FO_CONVERSION_FAILED: {exception.Message}");
            return new FoConvertResult(false, Array.Empty<byte>(), new FoConversionReport(context.Messages));
        }
    }

    private static byte[] ConvertSingleSequence(XmlElement root, XmlElement sequence, FoContext context,
        DocumentMetadata? metadata, string? language)
    {
        XmlElement? pageMaster = FindPageMaster(root, sequence.GetAttribute("master-reference"));
        FlowDocument flow = BuildDocument(pageMaster, sequence, out string? header, out string? footer,
            context);
        if (metadata is not null)
        {
            if (metadata.Title is not null) flow.Title = metadata.Title;
            if (metadata.Author is not null) flow.Author = metadata.Author;
            if (metadata.Subject is not null) flow.Subject = metadata.Subject;
            if (metadata.Keywords is not null) flow.Keywords = metadata.Keywords;
        }
        // FO-TAGGING-FIX: xml:lang je page-sequence (Fallback: root); Taggung nur bei
        // gesetzter Sprache (ohne Sprache bewusst nicht getaggt).

        string? sequenceLanguage = sequence.GetAttribute("xml:lang");
        if (string.IsNullOrWhiteSpace(sequenceLanguage)) sequenceLanguage = sequence.GetAttribute("language");
        string? effectiveLanguage = !string.IsNullOrWhiteSpace(sequenceLanguage)
            ? sequenceLanguage : language;
        if (!string.IsNullOrWhiteSpace(effectiveLanguage))
            flow.EnableTagging(effectiveLanguage);
        // FO-INDEXPG-FIX: bei zaehlenden Konstrukten erst eine zaehlende Messung, dann
        // Seitenziffern anwenden und erneut bauen (zweiter Lauf; keine Drittanwendung).
        byte[] bytes;
        if (context.NeedsPages)
        {
            _ = FlowDocumentPdf.BuildWithIndexes(flow, Array.Empty<IndexSection>(),
                out DocumentIndex countingIndex);
            context.ApplyCollectedPages(countingIndex);
            FoContext seedContext = new();
            seedContext.SeedFrom(context);
            flow = BuildDocument(pageMaster, sequence, out header, out footer, seedContext);
            if (metadata is not null)
            {
                if (metadata.Title is not null) flow.Title = metadata.Title;
                if (metadata.Author is not null) flow.Author = metadata.Author;
                if (metadata.Subject is not null) flow.Subject = metadata.Subject;
                if (metadata.Keywords is not null) flow.Keywords = metadata.Keywords;
            }
            if (!string.IsNullOrWhiteSpace(effectiveLanguage))
                flow.EnableTagging(effectiveLanguage);
            AddBookmarks(flow, seedContext);
            bytes = Render(flow, seedContext);
            context.Messages.Clear();
            context.Messages.AddRange(seedContext.Messages);
        }
        else
        {
            AddBookmarks(flow, context);
            bytes = Render(flow, context);
        }
        bytes = StampRunning(bytes, header, footer, context);
        if (metadata is not null)
        {
            PdfEditor? editor = PdfEditor.TryOpen(bytes);
            if (editor is not null)
            {
                _ = MetadataEditor.Write(editor, metadata);
                bytes = editor.Save();
            }
        }
        return bytes;
    }

    private static DocumentMetadata? ExtractMetadata(XmlElement root, out string? language)
    {
        // FO-METADATA-FIX: title/creator/subject/keywords stehen im declarations-Element des Roots.
        language = root.GetAttribute("xml:lang");
        if (string.IsNullOrWhiteSpace(language)) language = root.GetAttribute("language");
        XmlElement? declarations = root.ChildNodes.OfType<XmlElement>()
            .FirstOrDefault(e => e.LocalName == "declarations");
        if (declarations is null)
            return null;
        string? title = null, author = null, subject = null, keywords = null;
        foreach (XmlElement element in Descendants(declarations))
        {
            if (element.LocalName == "Description" && element.ChildNodes.OfType<XmlElement>().Any())
                continue;
            string name = element.LocalName.ToLowerInvariant();
            string value = element.InnerText.Trim();
            if (string.IsNullOrWhiteSpace(value))
                continue;
            switch (name)
            {
                case "title": title ??= Safe(value); break;
                case "creator" or "author": author ??= Safe(value); break;
                case "subject" or "description": subject ??= Safe(value); break;
                case "keywords": keywords ??= Safe(value); break;
            }
        }
        if (title is null && author is null && subject is null && keywords is null)
            return null;
        return new DocumentMetadata(title, author, subject, keywords, "Wellavik.PDFTools (XSL-FO)");
    }

    /// <summary>Wendet XSLT auf XML an und konvertiert das Ergebnis nach PDF.</summary>
    public static FoConvertResult ConvertXml(string xml, string xsl)
    {
        string foResult;
        try
        {
            XmlReaderSettings settings = new() { XmlResolver = null, DtdProcessing = DtdProcessing.Prohibit };
            XslCompiledTransform stylesheet = new();
            using (XmlReader styleReader = XmlReader.Create(new StringReader(xsl), settings))
                stylesheet.Load(styleReader, new XsltSettings(false, false), null);
            using StringWriter writer = new(CultureInfo.InvariantCulture);
            using (XmlReader reader = XmlReader.Create(new StringReader(xml), settings))
                stylesheet.Transform(reader, null, writer);
            foResult = writer.ToString();
        }
        catch (Exception exception) when (exception is XmlException or XsltException or InvalidOperationException)
        {
            return new FoConvertResult(false, Array.Empty<byte>(),
                new FoConversionReport(new[] { $"FO_XSLT_FAILED: {exception.Message}" }));
        }
        return Convert(foResult);
    }

    private static XmlElement? FindPageMaster(XmlElement root, string? masterReference)
    {
        // FO-LINE-FIX: master-reference muss name-genau aufgeloest werden, sonst wird
        // immer der erste simple-page-master genutzt (Seitengeometrie falsch).
        XmlElement? layoutMasterSet = FindByLocalName(root, "layout-master-set");
        if (layoutMasterSet is null)
            return null;
        XmlElement[] masters = Descendants(layoutMasterSet)
            .Where(e => e.LocalName == "simple-page-master").ToArray();
        foreach (XmlElement master in masters)
        {
            if (string.IsNullOrEmpty(masterReference)
                || string.Equals(master.GetAttribute("master-name"), masterReference, StringComparison.Ordinal))
                return master;
        }
        return layoutMasterSet.ChildNodes.OfType<XmlElement>()
            .FirstOrDefault(e => e.LocalName == "simple-page-master");
    }

    private static FlowDocument BuildDocument(XmlElement? pageMaster, XmlElement sequence,
        out string? header, out string? footer, FoContext ctx)
    {
        double width = Measure(pageMaster?.GetAttribute("page-width"), 595.28);
        double height = Measure(pageMaster?.GetAttribute("page-height"), 841.89);
        (double top, double right, double bottom, double left) = Margins(pageMaster);
        FlowDocument flow = new(new PageSize(width, height),
            new DocumentStyle(top, right, bottom, left, StandardFont.Helvetica, 11d, 0d, 6d));
        header = null;
        footer = null;
        foreach (XmlElement staticContent in sequence.ChildNodes.OfType<XmlElement>()
                     .Where(e => e.LocalName == "static-content"))
        {
            string name = staticContent.GetAttribute("flow-name");
            string text = RunningText(staticContent);
            if (text.Length == 0) continue;
            // FO-HEADER-FIX: before-Region wird Kopf, after-Region Fuss (frueher vertauscht).
            if (name.Contains("before", StringComparison.Ordinal))
                header = text;
            else if (name.Contains("after", StringComparison.Ordinal))
                footer = text;
        }
        XmlElement? flowElement = sequence.ChildNodes.OfType<XmlElement>()
            .FirstOrDefault(e => e.LocalName == "flow");
        if (flowElement is not null)
        {
            XmlElement? body = pageMaster?.ChildNodes.OfType<XmlElement>()
                .FirstOrDefault(e => e.LocalName == "region-body");
            if (body is not null && TryParseColumnCount(body, out int columnCount, out double columnGap))
                EmitColumnGroup(flow, flowElement.ChildNodes.OfType<XmlElement>(), columnCount, columnGap,
                    new FoStyle(), ctx);
            else
                foreach (XmlElement element in flowElement.ChildNodes.OfType<XmlElement>())
                    EmitBlockLevel(flow, element, new FoStyle(), ctx);
        }
        return flow;
    }

    private static (double Top, double Right, double Bottom, double Left) Margins(XmlElement? master)
    {
        double all = Measure(master?.GetAttribute("margin"), double.NaN);
        double Side(string name, double fallback)
        {
            double value = Measure(master?.GetAttribute(name), double.NaN);
            if (!double.IsNaN(value))
                return value;
            return double.IsNaN(all) ? fallback : all;
        }
        return (Side("margin-top", 56d), Side("margin-right", 56d), Side("margin-bottom", 56d),
            Side("margin-left", 56d));
    }

    private static void EmitBlockLevel(FlowDocument flow, XmlElement element, FoStyle inherited, FoContext ctx)
    {
        ApplyBreak(flow, element.GetAttribute("break-before"), ctx);
        EmitBlockLevelCore(flow, element, inherited, ctx);
        ApplyBreak(flow, element.GetAttribute("break-after"), ctx);
    }

    /// <summary>FO-BREAK-FIX: break-before/break-after auf Block-Ebene honorieren (vorher ignoriert).</summary>
    private static void ApplyBreak(FlowDocument flow, string raw, FoContext ctx)
    {
        if (!ctx.HasContent)
            return; // kein Seitenumbruch vor dem ersten Inhalt.
        switch (raw)
        {
            case "page":
                flow.PageBreak();
                break;
            case "odd-page":
                flow.PageBreakToRightPage();
                break;
            case "even-page":
                flow.PageBreakToLeftPage();
                break;
            case "column":
                ctx.Messages.Add("FO_BREAK_COLUMN_APPROXIMATED");
                break;
        }
    }

    /// <summary>FO-INDEXPG/FO-IFOROUTE-FIX: gepufferte Marker/IDs/Terme nach dem ersten
    /// Inhalt in die Dokumentreihenfolge ziehen.</summary>

    private static void FlushPending(FlowDocument flow, FoContext ctx)
    {
        ctx.HasContent = true;
        foreach (FoMarkerRecord pending in ctx.PendingMarkers)
        {
            pending.Order = ctx.Markers.Count;
            ctx.Markers.Add(pending);
            flow.AddIndexEntry(new IndexMarker(pending.Token, null, null, null, null, null, "\0fo-intern"));
        }
        ctx.PendingMarkers.Clear();
        foreach (string id in ctx.PendingIds)
        {
            if (ctx.IdTokens.ContainsKey(id))
                continue;
            string token = ctx.NextToken("FOID");
            ctx.IdTokens[id] = token;
            flow.AddIndexEntry(new IndexMarker(token, null, null, null, null, null, "\0fo-intern"));
        }
        ctx.PendingIds.Clear();
        foreach (string term in ctx.PendingIndexTerms)
            flow.AddIndexEntry(new IndexMarker(term));
        ctx.PendingIndexTerms.Clear();
    }

    private static void EmitBlockLevelCore(FlowDocument flow, XmlElement element, FoStyle inherited, FoContext ctx)
    {
        switch (element.LocalName)
        {
            case "block":
                EmitBlock(flow, element, inherited, ctx);
                break;
            case "block-container":
                // RENDERING-FIX: echte Mehrspaltigkeit (column-count am Container)
                // nutzt das Engine-Spaltenmodul; fehlt es, normales einspaltiges Rendering.
                if (TryParseColumnCount(element, out int columnCount, out double columnGap))
                    EmitColumnGroup(flow, element.ChildNodes.OfType<XmlElement>(), columnCount, columnGap,
                        inherited.Merge(element), ctx);
                else
                    EmitBlock(flow, element, inherited, ctx);
                break;
            case "bidi-override":
                FoStyle bidiStyle = inherited.Merge(element);
                foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>())
                    EmitBlockLevel(flow, child, bidiStyle, ctx);
                break;
            case "table" or "table-and-caption":
                EmitTable(flow, element, inherited, ctx);
                break;
            case "list-block":
                EmitList(flow, element, inherited, ctx);
                break;
            // FO-FLOAT-FIX: float wird ueber FlowDocument.FloatToSide / FloatToTop platziert;
            // Hoehe aus dem Lay-out-Ergebnis.
            case "float":
                EmitFloat(flow, element, inherited, ctx);
                break;
            case "external-graphic":
                EmitExternalGraphic(flow, element, ctx);
                break;
            case "instream-foreign-object":
                EmitForeignObject(flow, element, ctx);
                break;
            default:
                ctx.Messages.Add($"FO_ELEMENT_SKIPPED: {element.LocalName}");
                break;
        }
    }

    private static bool TryParseColumnCount(XmlElement element, out int count, out double gap)
    {
        gap = Measure(element.GetAttribute("column-gap"), 0d);
        return int.TryParse(element.GetAttribute("column-count"), out count) && count > 1;
    }

    private static void EmitColumnGroup(FlowDocument flow, IEnumerable<XmlElement> children, int count,
        double gap, FoStyle style, FoContext ctx)
    {
        flow.Columns(count, gap, ColumnFill.Auto);
        foreach (XmlElement child in children)
            EmitBlockLevel(flow, child, style, ctx);
    }

    private static void EmitBlock(FlowDocument flow, XmlElement block, FoStyle inherited, FoContext ctx)
    {
        FoStyle style = inherited.Merge(block);
        CollectMarkers(block, ctx);
        CollectId(block, ctx);
        CollectIndexKeys(block, ctx);
        // C.1: geschachtelte Strukturbausteine (Tabelle, Liste, Bild, verschachteltes Segment) eigenstaendig
        // statt als Elternzeile ausgeben.
        List<XmlElement> nestedStructures = block.ChildNodes.OfType<XmlElement>()
            .Where(e => e.LocalName is "block" or "table" or "block-container" or "list-block"
                    or "external-graphic" or "instream-foreign-object" or "table-and-caption")
            .ToList();
        if (nestedStructures.Count > 0)
        {
            XmlElement segment = (XmlElement)block.CloneNode(false);
            foreach (XmlNode child in block.ChildNodes)
            {
                if (child is XmlElement nested && nestedStructures.Contains(nested))
                {
                    EmitTextSegment(flow, segment, style, ctx);
                    segment = (XmlElement)block.CloneNode(false);
                    EmitBlockLevel(flow, nested, style, ctx);
                }
                else
                    segment.AppendChild(child.CloneNode(true));
            }
            EmitTextSegment(flow, segment, style, ctx);
            return;
        }
        List<StyledRun> runs = new();
        string? linkUrl = null;
        LeaderState leader = new();
        int isIndent = ctx.ChangeBarDepth;
        {
            bool touched = false;
            // touched-Reset vor Sammlung: change-bars in Bloecken ohne Runs (leerer Absatz)
            // duerfen den touched-Status des NAECHSTEN Absatzes nicht faelschlich ausloesen.
            ctx.ChangeBarTouched = false;
            CollectInline(block, style, runs, ref linkUrl, ctx, leader);
            touched = isIndent > 0 || ctx.ChangeBarTouched;
            if (runs.Count == 0)
                return;
            TextStyle textStyle = style.ToTextStyle() with { ParagraphSpacing = SpaceAfterOf(block) };
            // F-8: ein fill-leader - der Folgetext wird mit Fuehrungszeichen rechtsbuendig
            // auf die Inhaltsbreite gelegt (Inhaltsverzeichnisse, Rechnungen).
            if (leader.Fill is char fill)
                textStyle = textStyle with
                {
                    Tabs = new TabStopSettings(new[] { new TabStop(flow.ContentWidth,
                            TabStopAlignment.Right, '.', fill) }, 36d)
                };
            // change-bar: umschliessender BoxFrame mit linker Rule + Indent.
            if (touched)
            {
                var box = new BoxFrame
                {
                    BorderLeft = new TableLineStyle(ctx.ChangeBarWidth, ctx.ChangeBarColor),
                    Padding = new BoxInsets(0d, 0d, 0d, ctx.ChangeBarOffset)
                };
                box.Add(new TextFrame(runs, textStyle));
                flow.Box(box);
            }
            else if (leader.Footnotes.Count > 0)
                flow.ParagraphWithFootnotes(runs, leader.Footnotes, textStyle);
            else
                flow.Paragraph(runs, textStyle);
            if (touched && leader.Footnotes.Count > 0)
                ctx.Messages.Add("FO_FOOTNOTE_IN_CHANGE_BAR_SKIPPED");
            FlushPending(flow, ctx);
            if (linkUrl is { Length: > 0 })
                flow.Link(linkUrl);
        }
    }

    private static void EmitTextSegment(FlowDocument flow, XmlElement segment, FoStyle style, FoContext ctx)
    {
        List<StyledRun> runs = new();
        string? linkUrl = null;
        LeaderState leader = new();
        CollectInline(segment, style, runs, ref linkUrl, ctx, leader);
        if (runs.Count == 0)
            return;
        if (leader.Footnotes.Count > 0)
            flow.ParagraphWithFootnotes(runs, leader.Footnotes, style.ToTextStyle());
        else
            flow.Paragraph(runs, style.ToTextStyle());
        FlushPending(flow, ctx);
        if (linkUrl is { Length: > 0 })
            flow.Link(linkUrl);
    }

    /// <summary>FO-FLOAT-FIX: float ohne Engine-Fliessbuendelung portieren — das Element
    /// wird per FloatToSide/FloatToTop platziert (before = oben, end/right = Ende,
    /// sonst Anfang), Hoehe aus dem Lay-out-Ergebnis.</summary>
    private static void EmitFloat(FlowDocument flow, XmlElement element, FoStyle inherited, FoContext ctx)
    {
        FoStyle style = inherited.Merge(element);
        double width = Measure(element.GetAttribute("width"), double.NaN);
        if (!double.IsFinite(width) || width <= 0)
            width = Measure(element.GetAttribute("inline-progression-dimension"), double.NaN);
        if (!double.IsFinite(width) || width <= 0)
            width = flow.ContentWidth / 3d;
        var box = new BoxFrame { Width = width };
        foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>())
        {
            FoStyle childStyle = style.Merge(child);
            List<StyledRun> runs = new();
            string? linkUrl = null;
            LeaderState state = new();
            CollectInline(child, childStyle, runs, ref linkUrl, ctx, state);
            if (runs.Count > 0)
                box.Add(new TextFrame(runs, childStyle.ToTextStyle()));
        }
        // Eine leere Box wird nicht gefloatet.
        if (box.Items.Count == 0)
        {
            ctx.Messages.Add("FO_FLOAT_EMPTY_SKIPPED");
            return;
        }
        double height = box.Layout(new Size(width, 1_000_000d)).NeededSize.Height;
        box.FrameSize = new Size(width, double.IsFinite(height) ? height : 0d);
        switch (element.GetAttribute("float"))
        {
            case "before":
                flow.FloatToTop(box);
                break;
            case "end" or "right":
                flow.FloatToSide(box, FloatSide.Right);
                break;
            default:
                flow.FloatToSide(box, FloatSide.Left);
                break;
        }
    }

    private sealed class LeaderState
    {
        public List<(int Number, string Body)> Footnotes { get; } = new List<(int, string)>();
        public char? Fill;
    }
    /// <summary>FO-SPACING-FIX: gerenderte XSL-FO-Absaetze tragen <c>space-after</c>
    /// (Default 0 pt); frueher ignoriert — Absaetze klebten.</summary>
    private static double SpaceAfterOf(XmlElement element)
        => Measure(element.GetAttribute("space-after"),
            Measure(element.GetAttribute("space-after.optimum"), 0d));

    private static void CollectInline(XmlNode node, FoStyle style, List<StyledRun> runs, ref string? linkUrl,
        FoContext ctx, LeaderState leader)
    {
        foreach (XmlNode child in node.ChildNodes)
        {
            if (child is XmlText or XmlCDataSection or XmlWhitespace or XmlSignificantWhitespace)
            {
                string text = Safe(child.Value ?? string.Empty);
                if (text.Length > 0)
                    runs.Add(new StyledRun(text, style.ToTextStyle()));
                continue;
            }
            if (child is not XmlElement element)
                continue;
            switch (element.LocalName)
            {
                case "inline":
                    CollectInline(element, style.Merge(element), runs, ref linkUrl, ctx, leader);
                    break;
                case "basic-link":
                    linkUrl = element.GetAttribute("external-destination") is { Length: > 0 } ext
                        ? StripUrl(ext)
                        : (element.GetAttribute("internal-destination") is { Length: > 0 } internalId
                            ? $"#{internalId}"
                            : linkUrl);
                    CollectInline(element, style.Merge(element), runs, ref linkUrl, ctx, leader);
                    break;
                case "page-number":
                    runs.Add(new StyledRun("{page}", style.ToTextStyle()));
                    break;
                case "leader":
                {
                    char? fill = element.GetAttribute("leader-pattern") switch
                    {
                        "dots" => '.',
                        "rule" => '_',
                        _ => null
                    };
                    if (fill is char glyph && leader.Fill is null)
                    {
                        leader.Fill = glyph;
                        runs.Add(new StyledRun("\t", style.ToTextStyle()));
                    }
                    else
                        runs.Add(new StyledRun("  ", style.ToTextStyle()));
                    break;
                }
                case "change-bar-begin":
                    ctx.ChangeBarDepth++;
                    ctx.ChangeBarTouched = true;
                    ctx.ChangeBarColor = FoStyle.ParseColor(element.GetAttribute("change-bar-color"))
                        ?? ctx.ChangeBarColor;
                    double width = Measure(element.GetAttribute("change-bar-width"), double.NaN);
                    if (double.IsFinite(width) && width > 0) ctx.ChangeBarWidth = width;
                    double offset = Measure(element.GetAttribute("change-bar-offset"), double.NaN);
                    if (double.IsFinite(offset) && offset >= 0) ctx.ChangeBarOffset = offset;
                    break;
                case "change-bar-end":
                    ctx.ChangeBarDepth = Math.Max(0, ctx.ChangeBarDepth - 1);
                    ctx.ChangeBarTouched = true;
                    break;
                case "footnote":
                    EmitFootnote(element, style, runs, ctx, leader);
                    break;
                case "marker":
                    // Block-Level; Absatz-Marker kommen nur bei Text im fo:block an.
                    break;
                default:
                    CollectInline(element, style, runs, ref linkUrl, ctx, leader);
                    break;
            }
        }
    }

    /// <summary>FO-NUMBER-FIX: fo:footnote als echte Fussnote portiert -
    /// Marker-Ziffer im Fluss + fortlaufend nummerierter Fussnotentext unten auf der Seite
    /// (Footnote-Werkzeug).</summary>
    private static void EmitFootnote(XmlElement footnote, FoStyle style, List<StyledRun> runs, FoContext ctx,
        LeaderState state)
    {
        XmlElement? body = FindByLocalName(footnote, "footnote-body");
        if (body is null)
        {
            ctx.Messages.Add("FO_FOOTNOTE_WITHOUT_BODY_SKIPPED");
            return;
        }
        int number = ++ctx.FootnoteCounter;
        XmlElement? explicitLabel = footnote.ChildNodes.OfType<XmlElement>()
            .FirstOrDefault(e => e.LocalName == "inline");
        string marker = explicitLabel is null ? number.ToString(CultureInfo.InvariantCulture)
            : Safe(explicitLabel.InnerText.Trim());
        if (marker.Length > 0)
        {
            TextStyle markerStyle = style.ToTextStyle();
            runs.Add(new StyledRun(marker, markerStyle with
            {
                FontSize = markerStyle.FontSize * 0.7,
                Rise = markerStyle.FontSize * 0.33
            }));
        }
        string bodyText = PlainText(body);
        if (bodyText.Length == 0)
        {
            ctx.Messages.Add("FO_FOOTNOTE_BODY_EMPTY");
            return;
        }
        state.Footnotes.Add((number, bodyText));
        ctx.HasFootnotes = true;
    }

    private static void EmitTable(FlowDocument flow, XmlElement table, FoStyle inherited, FoContext ctx)
    {
        List<XmlElement> columns = Descendants(table).Where(e => e.LocalName == "table-column").ToList();
        List<List<FoCell>> headerRows = TableRows(FindByLocalName(table, "table-header"));
        XmlElement bodyParent = table.LocalName == "table-and-caption"
            ? table.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == "table") ?? table
            : table;
        List<List<FoCell>> bodyRows = bodyParent.ChildNodes.OfType<XmlElement>()
            .Where(e => e.LocalName == "table-body")
            .SelectMany(TableRows)
            .ToList();
        List<List<FoCell>> rows = headerRows.Concat(bodyRows).ToList();
        if (rows.Count == 0)
            return;
        // FO-TABLESPAN-FIX: Gittermodell mit Spalten-/Zeilenbelegung je Zelle; number-rows-
        // spanned belegt vertikal, number-columns-spanned horizontal.
        int rowCount = rows.Count;
        // Belegungsraster: die Spalte rueckt weiter, solange eine rowspan-Zelle sie in
        // dieser Zeile noch belegt.
        List<bool[]> occupied = new();
        void Ensure(int row, int width)
        {
            while (occupied.Count <= row) occupied.Add(Array.Empty<bool>());
            if (occupied[row].Length < width)
            {
                bool[] grown = new bool[width];
                Array.Copy(occupied[row], grown, occupied[row].Length);
                occupied[row] = grown;
            }
        }
        var placements = new List<(int Row, int Column, int RowSpan, int ColSpan, FoCell Cell)>();
        int width = Math.Max(columns.Count, 1);
        for (int rowIndex = 0; rowIndex < rowCount; rowIndex++)
        {
            int column = 0;
            foreach (FoCell cell in rows[rowIndex])
            {
                Ensure(rowIndex, column + 1);
                while (column < occupied[rowIndex].Length && occupied[rowIndex][column]) column++;
                int colSpan = Math.Max(1, cell.ColSpan);
                int rowSpan = Math.Min(Math.Max(1, cell.RowSpan), rowCount - rowIndex);
                for (int r = rowIndex; r < rowIndex + rowSpan; r++)
                    for (int c = column; c < column + colSpan; c++)
                    {
                        Ensure(r, c + 1);
                        occupied[r][c] = true;
                    }
                placements.Add((rowIndex, column, rowSpan, colSpan, cell));
                width = Math.Max(width, column + colSpan);
                column += colSpan;
            }
        }
        TableFrame frame = new(ColumnWidths(columns, width));
        if (headerRows.Count > 0)
        {
            frame.HeaderRowCount = headerRows.Count;
            frame.HeaderBackground = new double[] { 0.9d, 0.9d, 0.9d };
        }
        TableCell[][] cells = new TableCell[rowCount][];
        for (int r = 0; r < rowCount; r++)
        {
            cells[r] = new TableCell[width];
            for (int c = 0; c < width; c++) cells[r][c] = TableCell.Empty();
        }
        foreach (var placement in placements)
        {
            TableCell cell = TableCell.Text(placement.Cell.Text, inherited.ToTextStyle());
            if (placement.Cell.Background is not null)
                cell.Background = placement.Cell.Background;
            cells[placement.Row][placement.Column] = cell;
        }
        foreach (TableCell[] row in cells)
            frame.AddRow(row);
        foreach (var placement in placements)
            if (placement.RowSpan > 1 || placement.ColSpan > 1)
                frame.MergeCells(placement.Row, placement.Column,
                    placement.Row + placement.RowSpan - 1, placement.Column + placement.ColSpan - 1);
        flow.Table(frame);
        FlushPending(flow, ctx);
    }

    /// <summary>FO-SPALLEN-FIX: number-columns-spanned/number-rows-spanned (int, geklemmt 1..100).</summary>
    private static int SpanValue(string? raw)
    {
        if (!int.TryParse(raw, out int value) || value < 1)
            return 1;
        return Math.Min(value, 100);
    }
    /// <summary>FO-NUMGEO-FIX: der Zellhintergrund kommt aus background-color der table-cell.</summary>

    private static List<List<FoCell>> TableRows(XmlElement? section)
    {
        var rows = new List<List<FoCell>>();
        if (section is null) return rows;
        foreach (XmlElement row in Descendants(section).Where(e => e.LocalName == "table-row"))
        {
            rows.Add(row.ChildNodes.OfType<XmlElement>()
                .Where(e => e.LocalName == "table-cell")
                .Select(cell => new FoCell(Safe(PlainText(cell)), SpanValue(cell.GetAttribute("number-columns-spanned")),
                    SpanValue(cell.GetAttribute("number-rows-spanned")), FoStyle.ParseColor(cell.GetAttribute("background-color"))))
                .ToList());
        }
        return rows;
    }

    private static double[] ColumnWidths(List<XmlElement> columns, int columnCount)
    {
        double[] widths = new double[columnCount];
        for (int index = 0; index < columnCount; index++)
        {
            widths[index] = index < columns.Count
                ? Measure(columns[index].GetAttribute("column-width"), 120d)
                : 120d;
            if (widths[index] <= 0)
                widths[index] = 120d;
        }
        return widths;
    }

    private static void EmitList(FlowDocument flow, XmlElement list, FoStyle inherited, FoContext ctx)
    {
        List<string> items = new();
        bool ordered = false;
        foreach (XmlElement item in Descendants(list).Where(e => e.LocalName == "list-item"))
        {
            XmlElement? label = FindByLocalName(item, "list-item-label");
            if (label is not null && PlainText(label).TrimStart().FirstOrDefault() is >= '0' and <= '9')
                ordered = true;
            XmlElement? body = FindByLocalName(item, "list-item-body");
            items.Add(body is null ? Safe(PlainText(item)) : Safe(PlainText(body)));
        }
        if (items.Count > 0)
        {
            flow.List(items, ordered ? ListMarker.Decimal : ListMarker.Bullet, inherited.ToTextStyle());
            FlushPending(flow, ctx);
        }
    }

    private static void EmitExternalGraphic(FlowDocument flow, XmlElement graphic, FoContext ctx)
    {
        string source = StripUrl(graphic.GetAttribute("src"));
        double width = Measure(graphic.GetAttribute("content-width"),
            Measure(graphic.GetAttribute("width"), 200d));
        double height = Measure(graphic.GetAttribute("content-height"),
            Measure(graphic.GetAttribute("height"), 150d));
        if (string.IsNullOrEmpty(source) || !File.Exists(source))
        {
            ctx.Messages.Add($"FO_EXTERNAL_GRAPHIC_MISSING: {source}");
            return;
        }
        try
        {
            flow.Image(File.ReadAllBytes(source), width, height, ImageFit.Contain);
            FlushPending(flow, ctx);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ctx.Messages.Add($"FO_EXTERNAL_GRAPHIC_UNREADABLE: {source}");
        }
    }

    private static void EmitForeignObject(FlowDocument flow, XmlElement foreign, FoContext ctx)
    {
        XmlElement? svg = Descendants(foreign).FirstOrDefault(e => e.LocalName == "svg");
        double width = Measure(foreign.GetAttribute("content-width"), 200d);
        double height = Measure(foreign.GetAttribute("content-height"), 150d);
        if (svg is null)
        {
            ctx.Messages.Add("FO_FOREIGN_OBJECT_SKIPPED");
            return;
        }
        try
        {
            FlowDocumentFachrahmen.Svg(flow, Encoding.UTF8.GetBytes(svg.OuterXml), width, height,
                null, null);
            FlushPending(flow, ctx);
        }
        catch (ArgumentException)
        {
            ctx.Messages.Add("FO_FOREIGN_OBJECT_SVG_UNREADABLE");
        }
    }

    private static string PlainText(XmlElement element)
        => Safe(element.InnerText.Replace('\n', ' ')).Trim();

    private static string RunningText(XmlNode node)
    {
        StringBuilder builder = new();
        AppendRunning(node, builder);
        return Safe(builder.ToString().Replace('\n', ' ')).Trim();
    }

    private static void AppendRunning(XmlNode node, StringBuilder builder)
    {
        foreach (XmlNode child in node.ChildNodes)
        {
            if (child is XmlText or XmlCDataSection or XmlWhitespace or XmlSignificantWhitespace)
            {
                builder.Append(child.Value);
                continue;
            }
            if (child is not XmlElement element)
                continue;
            switch (element.LocalName)
            {
                case "page-number":
                    builder.Append("{page}");
                    break;
                case "page-number-citation":
                    builder.Append("{pages}");
                    break;
                case "retrieve-marker":
                    builder.Append($"{{{{fo-marker:{element.GetAttribute("retrieve-class-name")}:" +
                                   $"{element.GetAttribute("retrieve-position")}}}}}");
                    break;
                default:
                    AppendRunning(element, builder);
                    break;
            }
        }
    }

    private static byte[] Render(FlowDocument flow, FoContext ctx)
    {
        if (ctx.HasIndexKeys)
        {
            // Fussnoten-Tool-Ergebnis (falls vorhanden) per Meldung als uebergangen melden,
            // der index sitzt am Dokumentende.
            if (ctx.HasFootnotes)
                ctx.Messages.Add("FO_INDEX_WINS_OVER_FOOTNOTES");
            ctx.Messages.Add("FO_INDEX_APPENDED_AT_END");
            return FlowDocumentPdf.BuildWithIndexes(flow,
                new[] { new IndexSection(null, new IndexOptions() { Title = "Register" }) }, out _);
        }
        if (!ctx.HasFootnotes)
            return FlowDocumentPdf.Build(flow);
        return FlowDocumentPdf.BuildWithFootnotes(flow, out _);
    }

    private static void CollectMarkers(XmlElement block, FoContext ctx)
    {
        foreach (XmlElement marker in block.ChildNodes.OfType<XmlElement>()
                     .Where(e => e.LocalName == "marker"))
        {
            string className = marker.GetAttribute("marker-class-name");
            if (className.Length == 0)
            {
                ctx.Messages.Add("FO_MARKER_WITHOUT_CLASS_SKIPPED");
                continue;
            }
            // Marker werden am ersten Inhalt des Blocks verankert (Absatz-Marker);
            // Reihenfolge = Dokumentreihenfolge ueber laufende Counter.
            string body = PlainText(marker);
            string token = ctx.NextToken("FOMARK");
            ctx.PendingMarkers.Add(new FoMarkerRecord(className, body, 0, token));
        }
    }

    /// <summary>FO-INDEXPG-FIX: index-key an beliebiger Block-Ebene einsammeln.</summary>
    private static void CollectIndexKeys(XmlElement block, FoContext ctx)
    {
        // index-key am Block selbst und an Nachfahren ausserhalb direkt verschachtelter Bloecke; doppelte Terme werden uebersprungen.
        foreach (XmlElement element in Descendants(block).Prepend(block))
        {
            if (InsideNestedBlock(element, block))
                continue;
            string key = element.GetAttribute("index-key");
            if (key.Length > 0 && !ctx.PendingIndexTerms.Contains(key, StringComparer.Ordinal))
            {
                ctx.PendingIndexTerms.Add(Safe(key));
                ctx.HasIndexKeys = true;
            }
        }
    }

    private static bool InsideNestedBlock(XmlElement element, XmlElement block)
    {
        // Only a direct child block is emitted by EmitBlock and collects its own keys.
        XmlNode? node = element;
        while (node is not null && node.ParentNode != block)
            node = node.ParentNode;
        return node?.LocalName is "block" or "block-container";
    }

    private static void CollectId(XmlElement element, FoContext ctx)
    {
        string id = element.GetAttribute("id");
        if (id.Length > 0)
            ctx.PendingIds.Add(id);
    }

    private static byte[] StampRunning(byte[] pdf, string? header, string? footer, FoContext ctx)
    {
        if (string.IsNullOrEmpty(header) && string.IsNullOrEmpty(footer))
            return pdf;
        bool hasMarkers = (header?.Contains(MarkerTokenStart, StringComparison.Ordinal) ?? false)
                          || (footer?.Contains(MarkerTokenStart, StringComparison.Ordinal) ?? false);
        Func<int, string, string>? dynamicText = hasMarkers
            ? (pageIndex, template) => ResolveRetrieveMarkers(template, pageIndex, ctx)
            : null;
        var options = new HeaderFooterOptions(null, header, null, null, footer, null,
            9d, 28d, StandardFont.Helvetica, null, 1, 0, null, null, null, null, dynamicText);
        return HeaderFooterStamper.Stamp(pdf, options);
    }

    private static string ResolveRetrieveMarkers(string template, int pageIndex, FoContext ctx)
    {
        var builder = new StringBuilder(template.Length);
        int index = 0;
        while (index < template.Length)
        {
            int start = template.IndexOf(MarkerTokenStart, index, StringComparison.Ordinal);
            int end = start < 0 ? -1 : template.IndexOf(MarkerTokenEnd, start + 12, StringComparison.Ordinal);
            if (start < 0 || end < 0)
            {
                builder.Append(template, index, template.Length - index);
                break;
            }
            builder.Append(template, index, start - index);
            string token = template[(start + 12)..end];
            int colon = token.IndexOf(':', StringComparison.Ordinal);
            string className = colon < 0 ? token : token[..colon];
            string position = colon < 0 ? string.Empty : token[(colon + 1)..];
            builder.Append(ctx.RetrieveMarker(className, position, pageIndex) ?? string.Empty);
            index = end + 2;
        }
        return builder.ToString();
    }

    private static void CollectBookmarkTree(XmlElement root, FoContext ctx)
    {
        XmlElement? tree = root.ChildNodes.OfType<XmlElement>()
            .FirstOrDefault(e => e.LocalName == "bookmark-tree");
        if (tree is null)
            return;
        foreach (XmlElement bookmark in tree.ChildNodes.OfType<XmlElement>()
                     .Where(e => e.LocalName == "bookmark"))
            ctx.Bookmarks.Add(ReadBookmark(bookmark, ctx));
    }

    private static FoBookmarkRecord ReadBookmark(XmlElement element, FoContext ctx)
    {
        XmlElement? titleElement = element.ChildNodes.OfType<XmlElement>()
            .FirstOrDefault(e => e.LocalName == "bookmark-title");
        string title = titleElement is null ? string.Empty : PlainText(titleElement);
        // PDFTools-Outline braucht ein Ziel: internal-destination als Anker; reine
        // external-destination bleibt ohne Ziel.
        string destination = element.GetAttribute("internal-destination");
        if (destination.Length == 0 && element.GetAttribute("external-destination").Length > 0)
            ctx.Messages.Add("FO_BOOKMARK_EXTERNAL_DESTINATION_SKIPPED");
        var record = new FoBookmarkRecord(title, destination,
            !string.Equals(element.GetAttribute("starting-state"), "hide", StringComparison.Ordinal));
        foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>()
                     .Where(e => e.LocalName == "bookmark"))
            record.Children.Add(ReadBookmark(child, ctx));
        return record;
    }

    private static void AddBookmarks(FlowDocument flow, FoContext ctx)
    {
        foreach (FoBookmarkRecord bookmark in ctx.Bookmarks)
            AddBookmark(flow, null, bookmark, ctx);
    }

    private static void AddBookmark(FlowDocument flow, OutlineItem? parent, FoBookmarkRecord record,
        FoContext ctx)
    {
        if (record.Title.Length == 0)
        {
            ctx.Messages.Add("FO_BOOKMARK_WITHOUT_TITLE_SKIPPED");
            return;
        }
        if (!ctx.IdPages.TryGetValue(record.Destination, out int page))
        {
            ctx.Messages.Add($"FO_BOOKMARK_DESTINATION_UNRESOLVED: {record.Destination}");
            page = 0; // Ersatzziel: erste Seite, damit der Lesezeichenbaum ueberall funktioniert.
        }
        OutlineItem item = parent is null
            ? flow.AddOutline(record.Title, page)
            : parent.AddChild(record.Title, page);
        item.IsOpen = record.StartsOpen;
        foreach (FoBookmarkRecord child in record.Children)
            AddBookmark(flow, item, child, ctx);
    }

    private static XmlDocument? LoadXml(string xml)
    {
        // defensiv & kompatibel: keine DTD/Entities (Defuse), kein Resolver.
        XmlReaderSettings settings = new() { XmlResolver = null, DtdProcessing = DtdProcessing.Prohibit, MaxCharactersFromEntities = 1024 };
        try
        {
            using XmlReader reader = XmlReader.Create(new StringReader(xml), settings);
            var document = new XmlDocument { XmlResolver = null };
            document.Load(reader);
            return document;
        }
        catch (Exception exception) when (exception is XmlException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    private static XmlElement? FindByLocalName(XmlNode root, string localName)
        => Descendants(root).FirstOrDefault(e => string.Equals(e.LocalName, localName, StringComparison.Ordinal));

    private static IEnumerable<XmlElement> Descendants(XmlNode root)
    {
        foreach (XmlElement child in root.ChildNodes.OfType<XmlElement>())
        {
            yield return child;
            foreach (XmlElement nested in Descendants(child))
                yield return nested;
        }
    }


    private static string StripUrl(string value)
    {
        string trimmed = value.Trim();
        if (trimmed.StartsWith("url(", StringComparison.OrdinalIgnoreCase) && trimmed.EndsWith(')'))
            trimmed = trimmed[4..^1].Trim().Trim('\'', '"');
        return trimmed;
    }

    /// <summary>
    /// F8-Fix: filtert Zeichen, die im WinAnsi-Kern nicht darstellbar sind, statt sie
    /// durch '?' zu ersetzen.
    /// </summary>
    private static string Safe(string text)
    {
        if (WinAnsiEncoding.IsRepresentable(text))
            return text;
        // Teilfilter: nur darstellbare Zeichen behalten (kein '?' mehr).
        var sb = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            string token = c.ToString();
            if (WinAnsiEncoding.IsRepresentable(token))
                sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>Maßverarbeitung: "10mm","2cm","1in","12pt","20" -> Punkt; <paramref name="fallback"/> bei Fehler.</summary>
    private static double Measure(string? raw, double fallback)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return fallback;
        string value = raw.Trim();
        int digits = 0;
        while (digits < value.Length && (char.IsDigit(value[digits]) || value[digits] is '+' or '-' or '.'))
            digits++;
        if (digits == 0
            || !double.TryParse(value[..digits], NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
            return fallback;
        return value[digits..].Trim().ToLowerInvariant() switch
        {
            "in" => number * 72d,
            "mm" => number * 72d / 25.4,
            "cm" => number * 72d / 2.54,
            "px" => number * 72d / 96d,
            "pc" => number * 12d,
            "pt" or "" => number,
            _ => fallback
        };
    }

    /// <summary>FO-FARBE/FO-FONTSIZE/FO-PTRANSPORT: vererbte FO-Darstellung.</summary>
    private readonly struct FoStyle
    {
        private readonly double _fontSize;
        private readonly bool _bold;
        private readonly bool _italic;
        private readonly double[]? _color;
        private readonly TextAlignment _align;
        private readonly double _indent;
        private readonly bool _rtl;

        public FoStyle() : this(11d, false, false, null, TextAlignment.Left, 0d, false)
        {
        }

        private FoStyle(double fontSize, bool bold, bool italic, double[]? color, TextAlignment align,
            double indent, bool rtl)
        {
            _fontSize = fontSize;
            _bold = bold;
            _italic = italic;
            _color = color;
            _align = align;
            _indent = indent;
            _rtl = rtl;
        }

        public FoStyle Merge(XmlElement element)
        {
            // XSL-FO: font-style normal|italic|oblique, font-weight bold|bolder oder
            // numerisch 100..900 (ab 600 fett).
            double fontSize = ParseSize(element.GetAttribute("font-size"), _fontSize);
            string weight = element.GetAttribute("font-weight");
            bool bold = weight is "" or "inherit"
                ? _bold
                : weight is "bold" or "bolder" || (int.TryParse(weight, out int numeric) && numeric >= 600);
            string slant = element.GetAttribute("font-style");
            bool italic = slant is "" or "inherit" ? _italic : slant is "italic" or "oblique";
            double[]? color = ParseColor(element.GetAttribute("color")) ?? _color;
            TextAlignment align = ParseAlign(element.GetAttribute("text-align"), _align);
            double indent = ParseSize(element.GetAttribute("text-indent"), _indent);
            bool rtl = ParseDirection(element, _rtl);
            return new FoStyle(fontSize, bold, italic, color, align, indent, rtl);
        }
        public TextStyle ToTextStyle()
        {
            StandardFont font = (_bold, _italic) switch
            {
                (true, true) => StandardFont.HelveticaBoldOblique,
                (true, false) => StandardFont.HelveticaBold,
                (false, true) => StandardFont.HelveticaOblique,
                _ => StandardFont.Helvetica
            };
            // FO-BIDIFIX: direction=rtl ohne text-align rechts/justify default rechts.
            TextAlignment alignment = _rtl && _align == TextAlignment.Left ? TextAlignment.Right : _align;
            return new TextStyle(font, _fontSize <= 0 ? 11d : _fontSize,
                Color: _color, Alignment: alignment) { TextIndent = _indent };
        }

        private static double ParseSize(string? raw, double fallback) => Measure(raw, fallback);
        private static TextAlignment ParseAlign(string? raw, TextAlignment fallback) => raw switch
        {
            "center" => TextAlignment.Center,
            "end" or "right" => TextAlignment.Right,
            "justify" => TextAlignment.Justify,
            "start" or "left" => TextAlignment.Left,
            _ => fallback
        };
        private static bool ParseDirection(XmlElement element, bool fallback)
        {
            string direction = element.GetAttribute("direction");
            if (direction is "rtl")
                return true;
            if (direction is "ltr")
                return false;
            string writing = element.GetAttribute("writing-mode");
            return writing switch { "rl-tb" or "rl" => true, "lr-tb" or "lr" => false, _ => fallback };
        }
        internal static double[]? ParseColor(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;
            string value = raw.Trim();
            if (value.StartsWith('#') && (value.Length == 7 || value.Length == 4))
            {
                try
                {
                    return value.Length == 7
                        ? new[]
                        {
                            System.Convert.ToInt32(value.Substring(1, 2), 16) / 255d,
                            System.Convert.ToInt32(value.Substring(3, 2), 16) / 255d,
                            System.Convert.ToInt32(value.Substring(5, 2), 16) / 255d
                        }
                        : new[]
                        {
                            System.Convert.ToInt32(new string(value[1], 2), 16) / 255d,
                            System.Convert.ToInt32(new string(value[2], 2), 16) / 255d,
                            System.Convert.ToInt32(new string(value[3], 2), 16) / 255d
                        };
                }
                catch (FormatException)
                {
                    return null;
                }
            }
            return value switch
            {
                "black" => new[] { 0d, 0d, 0d },
                "red" => new[] { 0.8d, 0d, 0d },
                "green" => new[] { 0d, 0.5d, 0d },
                "blue" => new[] { 0d, 0d, 0.8d },
                "white" => new[] { 1d, 1d, 1d },
                "gray" or "grey" => new[] { 0.5d, 0.5d, 0.5d },
                _ => null
            };
        }
    }
    private sealed record FoCell(string Text, int ColSpan, int RowSpan, double[]? Background);
}
