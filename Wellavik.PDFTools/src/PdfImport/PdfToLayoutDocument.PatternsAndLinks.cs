using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using AlnoTo.Grafik;
using AlnoTo.Layout;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Extraction;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Rendering;
using AlnoTo.Pdf.Structure;

namespace Wellavik.PDFTools.PdfImport;

/// <summary>
/// Reads a PDF into an editable <see cref="LayoutDocument"/>.
/// </summary>
public static partial class PdfToLayoutDocument
{
    /// <summary>
    /// Reads the coloured tiling pattern (PatternType 1, PaintType 1) that the non-stroking
    /// fill colour <paramref name="color"/> names in the page's <c>/Resources /Pattern</c>
    /// dictionary. A pattern with its own non-empty <c>/Resources</c>, a non-identity
    /// <c>/Matrix</c> or an unusable cell geometry yields null.
    /// </summary>
    private static TilingPattern? TryBuildTilingPattern(
        ObjectResolver resolver,
        PdfDictionary page,
        DisplayColor color)
    {
        try
        {
            if (color.Kind != DisplayColorSpaceKind.Pattern)
            {
                return null;
            }

            string? name = color.SpaceName;
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            PdfDictionary? resources = PageEditing.EffectiveResources(resolver, page);
            if (resolver.Resolve(resources?["Pattern"]) is not PdfDictionary patterns
                || resolver.Resolve(patterns[name]) is not PdfStream stream)
            {
                return null;
            }

            PdfDictionary dictionary = stream.Dictionary;
            if (resolver.Resolve(dictionary["PatternType"]) is not PdfInteger { Value: 1 })
            {
                return null;
            }

            PdfObject? paintType = resolver.Resolve(dictionary["PaintType"]);
            // A missing PaintType counts as coloured. Any value other than 1, such as uncoloured
            // 2, is rejected.
            if (paintType is not null && paintType is not PdfInteger { Value: 1 })
            {
                return null;
            }

            // Only a non-empty own /Resources dictionary blocks the pattern; an empty one is
            // accepted.
            if (resolver.Resolve(dictionary["Resources"]) is PdfDictionary { Count: > 0 })
            {
                return null;
            }

            TextMatrix matrix = Matrix(resolver, dictionary["Matrix"]);
            // Matrix returns identity for a missing or malformed /Matrix, so such a pattern passes
            // this check.
            if (!matrix.Equals(TextMatrix.Identity))
            {
                return null;
            }

            List<double> box = Numbers(resolver, dictionary["BBox"]);
            // Numbers drops non-numeric entries, so this counts only numeric ones. Entries beyond
            // the fourth are ignored.
            if (box.Count < 4)
            {
                return null;
            }

            double width = box[2] - box[0];
            double height = box[3] - box[1];
            // A missing or non-numeric step falls back to the cell size. For example, a /BBox of
            // [0 0 20 10] without steps gives xStep 20 and yStep 10.
            double xStep = resolver.Resolve(dictionary["XStep"]) is PdfInteger or PdfReal
                ? PageEditing.Number(resolver.Resolve(dictionary["XStep"])) : width;
            double yStep = resolver.Resolve(dictionary["YStep"]) is PdfInteger or PdfReal
                ? PageEditing.Number(resolver.Resolve(dictionary["YStep"])) : height;
            // A reversed /BBox gives a negative width and is rejected, as are non-positive steps.
            if (!AllFinite(width, height, xStep, yStep) || width <= 0.0 || height <= 0.0
                || xStep <= 0.0 || yStep <= 0.0)
            {
                return null;
            }

            byte[] content = PdfStreamDecoder.Decode(stream, resolver.Resolve, resolver.Options.Filters, 64L * 1024 * 1024);
            return TilingPattern.FromContent(width, height, xStep, yStep, content);
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// Lifts the shading pattern (PatternType 2) that the fill colour <paramref name="color"/>
    /// names, when its <c>/Shading</c> is a mesh stream (ShadingType 4 to 7), into a
    /// <see cref="MeshShadingFill"/> carrying the raw decoded mesh data.
    /// </summary>
    private static MeshShadingFill? TryBuildMeshShadingFill(
        ObjectResolver resolver,
        PdfDictionary page,
        DisplayColor color,
        double x0,
        double y0)
    {
        try
        {
            // The mesh geometry is carried unshifted, so only a page whose origin is zero lifts.
            if (x0 != 0.0 || y0 != 0.0)
            {
                return null;
            }

            if (color.Kind != DisplayColorSpaceKind.Pattern)
            {
                return null;
            }

            string? name = color.SpaceName;
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            PdfDictionary? resources = PageEditing.EffectiveResources(resolver, page);
            if (resolver.Resolve(resources?["Pattern"]) is not PdfDictionary patterns
                || resolver.Resolve(patterns[name]) is not { } patternValue)
            {
                return null;
            }

            // The pattern entry may be a plain dictionary or a stream; both expose the same keys.
            PdfDictionary? dictionary = patternValue switch
            {
                PdfDictionary patternDictionary => patternDictionary,
                PdfStream patternStream => patternStream.Dictionary,
                _ => null
            };

            if (dictionary is null
                || resolver.Resolve(dictionary["PatternType"]) is not PdfInteger { Value: 2 }
                || resolver.Resolve(dictionary["Shading"]) is not PdfStream stream)
            {
                return null;
            }

            if (!Matrix(resolver, dictionary["Matrix"]).Equals(TextMatrix.Identity))
            {
                return null;
            }

            PdfDictionary shading = stream.Dictionary;
            if (resolver.Resolve(shading["ShadingType"]) is not PdfInteger { Value: >= 4 and <= 7 } kind
                || ShadingColor.ReadKind(resolver, shading["ColorSpace"]) is not { } colorKind)
            {
                return null;
            }

            int bitsPerCoordinate = (int)PageEditing.Number(resolver.Resolve(shading["BitsPerCoordinate"]));
            int bitsPerComponent = (int)PageEditing.Number(resolver.Resolve(shading["BitsPerComponent"]));
            int bitsPerFlag = (int)PageEditing.Number(resolver.Resolve(shading["BitsPerFlag"]));
            List<double> decode = Numbers(resolver, shading["Decode"]);
            // /VerticesPerRow is read only for type 5, the lattice form; for the other mesh types
            // it stays null.
            int? verticesPerRow = kind.Value == 5 && resolver.Resolve(shading["VerticesPerRow"]) is PdfInteger rowStride
                ? (int)rowStride.Value
                : null;
            // A type 5 lattice needs at least two vertices per row to form any cell.
            if (bitsPerCoordinate <= 0 || bitsPerComponent <= 0 || decode.Count == 0
                || (kind.Value == 5 && (verticesPerRow is null || verticesPerRow.Value < 2)))
            {
                return null;
            }

            byte[] content = PdfStreamDecoder.Decode(stream, resolver.Resolve, resolver.Options.Filters, 64L * 1024 * 1024);
            if (content.Length == 0)
            {
                return null;
            }

            // Any colour kind other than Gray or Cmyk is carried as Rgb.
            MeshColorSpaceKind fillColor = colorKind == ShadingColorKind.Gray
                ? MeshColorSpaceKind.Gray
                : colorKind == ShadingColorKind.Cmyk
                    ? MeshColorSpaceKind.Cmyk : MeshColorSpaceKind.Rgb;
            return new MeshShadingFill(
                (int)kind.Value,
                fillColor,
                bitsPerCoordinate,
                bitsPerComponent,
                bitsPerFlag,
                decode,
                verticesPerRow,
                content);
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// Samples <paramref name="function"/> over the domain at gradation parameters and maps each result to an RGB colour stop.
    /// </summary>
    private static List<ColorStop> SampleStops(
        ObjectResolver resolver,
        PdfDictionary shading,
        PdfFunction function,
        ShadingColorKind colorKind)
    {
        // The samples span the shading's /Domain; a missing or degenerate domain falls back to [0, 1].
        List<double> domain = Numbers(resolver, shading["Domain"]);
        double t0 = domain.Count >= 2 ? domain[0] : 0.0;
        double t1 = domain.Count >= 2 ? domain[1] : 1.0;
        // A reversed domain is kept, so the ramp is sampled from t0 down to t1. Equal or
        // non-finite bounds fall back to [0, 1].
        if (!AllFinite(t0, t1) || t0 == t1)
        {
            t0 = 0.0;
            t1 = 1.0;
        }

        var stops = new List<ColorStop>();
        for (int i = 0; i < VerlaufStopps; i++)
        {
            // Positions run evenly from 0 to 1 inclusive; with five stops they are 0, 0.25, 0.5,
            // 0.75 and 1. This needs at least two stops, since one would give 0/0.
            double position = i / (double)(VerlaufStopps - 1);
            // This maps a position into the domain. For example, a domain of [2, 4] at position
            // 0.5 gives t = 3.
            double t = t0 + (t1 - t0) * position;
            (byte cr, byte cg, byte cb) = ShadingColor.ToRgb(colorKind, function.Evaluate(t));
            stops.Add(new ColorStop(
                position,
                [cr / 255.0, cg / 255.0, cb / 255.0]));
        }

        return stops;
    }

    /// <summary>
    /// Reads the Extend pair: a <c>true</c> entry lets the boundary colour continue past that end of the ramp.
    /// </summary>
    private static (bool Before, bool After) Extend(ObjectResolver resolver, PdfObject? raw)
    {
        // Anything other than a two-element array means neither end extends. A non-boolean entry
        // counts as false.
        if (resolver.Resolve(raw) is not PdfArray { Count: 2 } array)
        {
            return (false, false);
        }

        bool before = resolver.Resolve(array[0]) is PdfBoolean { Value: true };
        bool after = resolver.Resolve(array[1]) is PdfBoolean { Value: true };
        return (before, after);
    }

    /// <summary>
    /// Decodes a six-number PDF matrix array, or identity when the operand is missing or malformed.
    /// </summary>
    private static TextMatrix Matrix(ObjectResolver resolver, PdfObject? raw)
    {
        List<double> values = Numbers(resolver, raw);
        // A single non-finite entry makes the whole matrix identity rather than partly applied.
        if (values.Count != 6 || !AllFinite(values.ToArray()))
        {
            return TextMatrix.Identity;
        }

        return new TextMatrix(values[0], values[1], values[2], values[3], values[4], values[5]);
    }

    /// <summary>
    /// Resolves the array and each entry, keeping numeric entries in order and silently skipping
    /// others, so later indices shift. A missing or non-array value gives an empty list.
    /// </summary>
    private static List<double> Numbers(ObjectResolver resolver, PdfObject? raw)
    {
        var values = new List<double>();
        if (resolver.Resolve(raw) is PdfArray array)
        {
            foreach (PdfObject operand in array)
            {
                if (resolver.Resolve(operand) is PdfInteger or PdfReal)
                {
                    values.Add(PageEditing.Number(resolver.Resolve(operand)));
                }
            }
        }

        return values;
    }

    private readonly record struct FigureText(string? Alt, string? ActualText)
    {
        public string? Alt { get; init; } = Alt;

        public string? ActualText { get; init; } = ActualText;
    }

    private readonly partial record struct SignedFieldInfo(
        string? FieldName,
        AlnoTo.Pdf.Pages.PdfRectangle Rect,
        string? Reason,
        string? Location,
        string? ContactInfo)
    {
        public string? FieldName { get; init; } = FieldName;

        public AlnoTo.Pdf.Pages.PdfRectangle Rect { get; init; } = Rect;

        public string? Reason { get; init; } = Reason;

        public string? Location { get; init; } = Location;

        public string? ContactInfo { get; init; } = ContactInfo;
    }

    /// <summary>
    /// Adds the transparent rectangles that carry the page's clickable links onto
    /// <paramref name="layoutPage"/>. External links ride their URI; internal ones
    /// are queued with their destination page index for the anchor fixup.
    /// </summary>
    private static void AddLinkCarriers(
        LayoutPage layoutPage,
        int pageIndex,
        IReadOnlyList<Wellavik.PDFTools.Extraction.ExtractedLink> links,
        HashSet<Wellavik.PDFTools.Extraction.ExtractedLink> consumed,
        double x0,
        double y0,
        List<(int PageIndex, LayoutObject Carrier, int Destination, double? LinkScale)> linkCarriers)
    {
        foreach (var link in links)
        {
            if (consumed.Contains(link))
            {
                continue;
            }

            // Corners may arrive swapped. For example, Left 100 and Right 40 give left 40 and
            // width 60.
            double left = Math.Min(link.Rect.Left, link.Rect.Right);
            double bottom = Math.Min(link.Rect.Bottom, link.Rect.Top);
            double width = Math.Abs(link.Rect.Right - link.Rect.Left);
            double height = Math.Abs(link.Rect.Top - link.Rect.Bottom);
            if (!AllFinite(left, bottom, width, height) || width <= 0.0 || height <= 0.0)
            {
                continue;
            }

            var carrier = new ShapeFrame(ShapeKind.Rectangle)
            {
                X = left - x0,
                Y = bottom - y0,
                FrameSize = new Size(width, height),
                Opacity = 0,
                LineWidth = 0.1,
            };
            // A non-empty URL wins over a destination page. An empty URL falls through to the
            // destination.
            if (link.Url is { Length: > 0 } url)
            {
                carrier.LinkUrl = url;
            }
            else if (link.DestinationPageIndex is int destination)
            {
                // Internal links are queued with the page-relative carrier and a null LinkScale.
                // The anchor is bound only after the pass, once the destination page exists in
                // document.Pages.
                linkCarriers.Add((pageIndex, carrier, destination, null));
            }
            else
            {
                // A link with neither URL nor destination is dropped and never added to the page.
                continue;
            }

            // Internal carriers are added to the page now; their link target is set later in
            // ResolveInternalLinks.
            layoutPage.Add(carrier);
        }
    }

    /// <summary>
    /// Binds every internal-link carrier to a named anchor on its target page:
    /// at most one transparent 1x1 anchor carrier per target page (named seite-N,
    /// suffixed on collision).
    /// </summary>
    private static void ResolveInternalLinks(
        LayoutDocument document,
        List<(int PageIndex, LayoutObject Carrier, int Destination, double? LinkScale)> carriers,
        IReadOnlyList<(double X0, double Y0, double Height)> origins)
    {
        var anchors = new Dictionary<int, string>();
        foreach (var (pageIndex, carrier, destination, _) in carriers)
        {
            // A destination outside either the page list or the origin list is skipped, and that
            // carrier keeps no link target.
            if (destination < 0 || destination >= document.Pages.Count || destination >= origins.Count)
            {
                continue;
            }

            // All links to one page share a single anchor, created on first use.
            if (!anchors.TryGetValue(destination, out string? anchor))
            {
                // Anchors added by earlier iterations are already on their pages, so
                // FreeAnchorName sees them as taken.
                anchor = FreeAnchorName(document, destination);
                double destinationHeight = document.Pages[destination].Size.HeightPoints;
                var anchorCarrier = new ShapeFrame(ShapeKind.Rectangle)
                {
                    X = 0.0,
                    Y = Math.Max(0.0, destinationHeight - 1.0),
                    FrameSize = new Size(1.0, 1.0),
                    Opacity = 0,
                    LineWidth = 0.1,
                    Anchor = anchor,
                };
                document.Pages[destination].Add(anchorCarrier);
                anchors[destination] = anchor;
            }

            carrier.LinkTarget = anchor;
        }
    }

    /// <summary>
    /// Returns the anchor name for <paramref name="pageIndex"/>: seite-N (1-based),
    /// with the first free numeric suffix from 2 on when an object in the document
    /// already carries that name.
    /// </summary>
    private static string FreeAnchorName(LayoutDocument document, int pageIndex)
    {
        var taken = new HashSet<string>(StringComparer.Ordinal);
        foreach (LayoutPage page in document.Pages)
        {
            foreach (LayoutObject obj in page.Objects)
            {
                if (obj.Anchor is { } named)
                {
                    taken.Add(named);
                }
            }
        }

        string baseName = "seite-" + (pageIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        string candidate = baseName;
        int suffix = 2;
        // For page index 0 the candidates are seite-1, then seite-1-2, seite-1-3 and so on. The
        // invariant culture keeps the digits culture-independent.
        while (taken.Contains(candidate))
        {
            candidate = baseName + "-" + suffix.ToString(System.Globalization.CultureInfo.InvariantCulture);
            suffix++;
        }

        return candidate;
    }

    /// <summary>
    /// One pass over the page's content operators, collecting the figure text of
    /// every <c>Do</c> inside a marked-content sequence whose MCID maps to one, and
    /// the <c>/Lang</c> in effect for every text-show operator (Tj, TJ, ' and ").
    /// Both are keyed by operator index.
    /// </summary>
    private static MarkedContentScan ScanMarkedContent(
        ObjectResolver resolver,
        PdfDictionary page,
        IReadOnlyDictionary<int, FigureText> mcidToText)
    {
        var texts = new Dictionary<int, FigureText>();
        var languages = new Dictionary<int, string>();
        // An unreadable content stream yields an empty scan.
        IReadOnlyList<ContentOperation> operations;
        PdfDictionary? propertyResources;
        try
        {
            byte[] contentBytes = PageEditing.CollectContentBytes(resolver, page, MaxAltTextContentBytes, MaxAltTextDecodedBytes);
            propertyResources = resolver.Resolve(PageEditing.EffectiveResources(resolver, page)?["Properties"])
                as PdfDictionary;
            operations = ContentStreamParser.Parse(contentBytes);
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            // A failure while reading the properties resources also ends here with an empty scan.
            return new MarkedContentScan(texts, languages);
        }

        // One entry per open marked-content level; BMC and unresolvable entries
        // stay null and are skipped when looking up the innermost MCID or /Lang.
        var levels = new List<(int? Mcid, string? Lang)>();
        for (int i = 0; i < operations.Count; i++)
        {
            ContentOperation op = operations[i];
            switch (op.Operator)
            {
                case "BDC":
                {
                    // Every BDC pushes a level, even when neither MCID nor /Lang resolves, so that
                    // each EMC pops the level its own BDC opened.
                    levels.Add((ReadMcidSafely(op, propertyResources, resolver),
                        ReadLanguage(op, propertyResources, resolver)));
                    break;
                }
                case "BMC":
                    levels.Add((null, null));
                    break;
                case "EMC":
                    // A surplus EMC is ignored rather than popping past the bottom of the stack.
                    if (levels.Count > 0)
                    {
                        levels.RemoveAt(levels.Count - 1);
                    }

                    break;
                case "Do":
                    // The lookup walks outward, so a Do inside a nested sequence without its own
                    // MCID takes the nearest enclosing one.
                    if (mcidToText.Count > 0 && CurrentMcid(levels) is int doMcid
                        && mcidToText.TryGetValue(doMcid, out FigureText image))
                    {
                        texts[i] = image;
                    }

                    break;
                default:
                {
                    // The same outward walk applies here: a text operator takes the /Lang of the
                    // innermost enclosing sequence that declares one.
                    if (op.Operator is not ("Tj" or "TJ" or "\"" or "'")
                        || CurrentLanguage(levels) is not { } language)
                    {
                        break;
                    }

                    languages[i] = language;
                    break;
                }
            }
        }

        return new MarkedContentScan(texts, languages);
    }

    /// <summary>The innermost marked-content level that resolved an MCID, or null.</summary>
    private static int? CurrentMcid(List<(int? Mcid, string? Lang)> stack)
    {
        for (int level = stack.Count - 1; level >= 0; level--)
        {
            if (stack[level].Mcid is int mcid)
            {
                return mcid;
            }
        }

        return null;
    }

    /// <summary>The innermost marked-content level that resolved a <c>/Lang</c>, or null.</summary>
    private static string? CurrentLanguage(List<(int? Mcid, string? Lang)> stack)
    {
        for (int level = stack.Count - 1; level >= 0; level--)
        {
            if (stack[level].Lang is { Length: > 0 } lang)
            {
                return lang;
            }
        }

        return null;
    }

    private static int? ReadMcidSafely(
        ContentOperation op,
        PdfDictionary? properties,
        ObjectResolver resolver)
    {
        try
        {
            return TaggedContentExtractor.ReadMcid(op, properties, resolver);
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// The <c>/Lang</c> a <c>BDC</c> marked-content sequence declares: the second
    /// operand is either an inline properties dictionary or the name of one in
    /// <c>/Resources /Properties</c>. Null on a missing operand, an absent or
    /// unreadable dictionary, or an empty entry.
    /// </summary>
    private static string? ReadLanguage(
        ContentOperation op,
        PdfDictionary? properties,
        ObjectResolver resolver)
    {
        try
        {
            if (op.Operands.Count < 2)
            {
                return null;
            }

            PdfObject operand = op.Operands[1];
            // A named property list needs the page's /Properties dictionary; an inline dictionary
            // works without it.
            PdfDictionary? props = operand switch
            {
                PdfDictionary inline => inline,
                PdfName name when properties is not null =>
                    resolver.Resolve(properties[name.Value]) as PdfDictionary,
                _ => null
            };
            if (props is null || resolver.Resolve(props["Lang"]) is not PdfString language)
            {
                return null;
            }

            string text = PdfText.DecodeString(language.Bytes);
            return text.Length > 0 ? text : null;
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// The language of a lifted run: the <c>/Lang</c> recorded for its content
    /// operator, keyed by <see cref="TextRun.OperationIndex"/> — null for runs drawn
    /// from an XObject or operators outside every sequence with a <c>/Lang</c>.
    /// </summary>
    private static string? LanguageOf(IReadOnlyDictionary<int, string> languages, TextRun run)
    {
        // The scan parses only the page's own content stream, so an operator index from an
        // XObject's stream would point at an unrelated page operator; such runs get no language.
        return run.XObjectPath is null && languages.TryGetValue(run.OperationIndex, out string? lang)
            ? lang
            : null;
    }
}
