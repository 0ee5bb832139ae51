/*
 * Converts anchored drawings and unit-bearing attributes from a DOCX package into layout values.
 * DrawInlineImage reads both anchor positions through ReadAnchorPosition and sets a wrap mode on
 * the page object's TextWrap. It maps the relative-from and alignment strings through
 * ToHorizontalReference, ToVerticalReference and ToAnchorAlignment, then queues the drawing as a
 * FloatingObject instead of returning a run. The other helpers parse EMU, twip and half-point
 * strings with the invariant culture and turn unparsable or out-of-range input into null, zero or
 * a fixed default rather than throwing. ReadTheme and the style builders turn package parts and
 * formatting records into theme and TextStyle values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using AlnoTo.Fonts;
using AlnoTo.Layout.Office.DrawingMl;
namespace AlnoTo.Layout.Office.Docx;
public static partial class DocxReader
{
    /// <summary>
    /// Always returns null and adds the drawing to the floating list instead. Together with its
    /// wrap settings, the caller's area top and height are stored in the AnchoredPlacement for
    /// later positioning.
    /// </summary>
    private static StyledRun? DrawInlineImage(DocxReader.ReadContext context, XmlElement drawing, LayoutObject page, double areaYTop, double areaHeight, List<DocxReader.FloatingObject> floating)
    {
        DocxReader.AnchorPosition horizontal = DocxReader.ReadAnchorPosition(context, ChildOf(drawing, StringTable.tp()), horizontal: true);
        DocxReader.AnchorPosition vertical = DocxReader.ReadAnchorPosition(context, ChildOf(drawing, StringTable.tQ()), horizontal: false);
        // When this attribute equals P(), the two positions just read are replaced by the x and y
        // attributes of a child element of the same name. Both become EMU offsets from the LP()
        // reference, which the reference mappers turn into Margin.
        if (string.Equals(DocxReader.AttributeOf(drawing, StringTable.tq()), StringTable.P(), StringComparison.Ordinal))
        {
            XmlElement? position = ChildOf(drawing, StringTable.tq());
            if (position != null)
            {
                horizontal = new DocxReader.AnchorPosition(StringTable.LP(), DocxReader.EmuToPoints(DocxReader.AttributeOf(position, StringTable.bx())) ?? 0.0, null, null);
                vertical = new DocxReader.AnchorPosition(StringTable.LP(), DocxReader.EmuToPoints(DocxReader.AttributeOf(position, StringTable.Ka())) ?? 0.0, null, null);
            }
        }

        // The tR() reference is also in the supported horizontal set, so it gets its own finding
        // and skips the generic unsupported message. Either way the placement is still built, and
        // an unmapped reference becomes Unspecified.
        if (horizontal.GetRelativeFrom() == StringTable.tR())
        {
            context.Report.Add(DocxFindingSeverity.Info, StringTable.tr(), StringTable.tS());
        }
        else if (!DocxReader.IsSupportedHorizontalRelative(horizontal.GetRelativeFrom()))
        {
            context.Report.Add(DocxFindingSeverity.Info, StringTable.tr(), StringTable.ts() + horizontal.GetRelativeFrom() + StringTable.tT());
        }

        if (!DocxReader.IsSupportedVerticalRelative(vertical.GetRelativeFrom()))
        {
            context.Report.Add(DocxFindingSeverity.Info, StringTable.tr(), StringTable.tt() + vertical.GetRelativeFrom() + StringTable.tU());
        }

        // The first direct child with one of five wrap names wins. With none present, wrap falls
        // back to the tu() name, which leaves TextWrap untouched.
        XmlElement? wrapElement = DocxReader.ElementsOf(drawing).FirstOrDefault(candidate => DocxReader.LocalNameOf(candidate) is var name && (name == StringTable.tu() || name == StringTable.ty() || name == StringTable.tz() || name == StringTable.tY() || name == StringTable.tZ()));
        string wrap = wrapElement == null ? StringTable.tu() : DocxReader.LocalNameOf(wrapElement);
        string wrapText = DocxReader.AttributeOf(wrapElement, StringTable.tV()) ?? StringTable.tv();
        // The four wrap distances are read as EMU and converted to points, with 0 when absent.
        // ClampInset later zeroes any value that is not finite, not positive, or 10,000 points or
        // more.
        double ysT = DocxReader.EmuToPoints(DocxReader.AttributeOf(drawing, StringTable.tW())) ?? 0.0;
        double ysB = DocxReader.EmuToPoints(DocxReader.AttributeOf(drawing, StringTable.tw())) ?? 0.0;
        double ysL = DocxReader.EmuToPoints(DocxReader.AttributeOf(drawing, StringTable.tX())) ?? 0.0;
        double ysR = DocxReader.EmuToPoints(DocxReader.AttributeOf(drawing, StringTable.tx())) ?? 0.0;
        switch (wrap)
        {
            case var _ when wrap == StringTable.tu():
                break;
            case var _ when wrap == StringTable.tY():
                page.TextWrap.Mode = TextWrapMode.BoundingBox;
                page.TextWrap.InsetTop = DocxReader.ClampInset(ysT);
                page.TextWrap.InsetBottom = DocxReader.ClampInset(ysB);
                page.TextWrap.InsetLeft = DocxReader.ClampInset(ysL);
                page.TextWrap.InsetRight = DocxReader.ClampInset(ysR);
                break;
            // Both of these wrap kinds read a polygon from the UA() child. If it yields fewer than
            // three usable points, the mode drops back to BoundingBox and a finding is reported.
            // The tZ() kind is always reported as well.
            case var _ when wrap == StringTable.ty() || wrap == StringTable.tZ():
                page.TextWrap.InsetLeft = DocxReader.ClampInset(ysL);
                page.TextWrap.InsetRight = DocxReader.ClampInset(ysR);
                page.WrapPolygon = DocxReader.ReadWrapPolygon(ChildOf(wrapElement!, StringTable.UA()));
                page.TextWrap.Mode = page.WrapPolygon == null ? TextWrapMode.BoundingBox : TextWrapMode.Contour;
                if (page.WrapPolygon == null)
                {
                    context.Report.Add(DocxFindingSeverity.Info, StringTable.Ua(), StringTable.UB() + wrap + StringTable.Ub());
                }
                if (wrap == StringTable.tZ())
                {
                    context.Report.Add(DocxFindingSeverity.Info, StringTable.Ua(), StringTable.UC());
                }

                break;
            // Jump-below wrapping uses only the top and bottom distances, and the side choice
            // below skips it.
            case var _ when wrap == StringTable.tz():
                page.TextWrap.Mode = TextWrapMode.JumpBelow;
                page.TextWrap.InsetTop = DocxReader.ClampInset(ysT);
                page.TextWrap.InsetBottom = DocxReader.ClampInset(ysB);
                break;
            default:
                context.Report.Add(DocxFindingSeverity.Info, StringTable.Ua(), StringTable.Uc() + wrap + StringTable.UD());
                wrap = StringTable.tu();
                break;
        }

        bool wantBothSides = false;
        if (page.TextWrap.IsActive && page.TextWrap.Mode != TextWrapMode.JumpBelow)
        {
            switch (wrapText)
            {
                case var _ when wrapText == StringTable.Bo():
                    page.TextWrap.Side = TextWrapSide.LeftOnly;
                    break;
                case var _ when wrapText == StringTable.BP():
                    page.TextWrap.Side = TextWrapSide.RightOnly;
                    break;
                // This value leaves Side as it was and only sets the flag passed to the placement.
                // Any unrecognised value, including the tv() default, selects BothSides.
                case var _ when wrapText == StringTable.Ud():
                    wantBothSides = true;
                    break;
                default:
                    page.TextWrap.Side = TextWrapSide.BothSides;
                    break;
            }
        }

        // Only the tu() wrap kind can lay out in a cell, so any real wrap element forces this to
        // false whatever the attribute says.
        bool layoutInCell = wrap == StringTable.tu() && string.Equals(DocxReader.AttributeOf(drawing, StringTable.UE()), StringTable.P(), StringComparison.Ordinal);
        // A missing or unparsable stacking value becomes 0.
        long relativeHeight = long.TryParse(DocxReader.AttributeOf(drawing, StringTable.Ue()), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedRelativeHeight) ? parsedRelativeHeight : 0L;
        AnchoredPlacement placement = new AnchoredPlacement(DocxReader.ToHorizontalReference(horizontal.GetRelativeFrom()), DocxReader.ToAnchorAlignment(horizontal.Align, horizontal: true), horizontal.GetOffset(), horizontal.GetPercent(), DocxReader.ToVerticalReference(vertical.GetRelativeFrom()), DocxReader.ToAnchorAlignment(vertical.Align, horizontal: false), vertical.GetOffset(), vertical.GetPercent(), areaYTop, areaHeight, layoutInCell, relativeHeight, wantBothSides);
        floating.Add(new DocxReader.FloatingObject(page, FloatSide.Top, null, placement));
        return null;
    }

    /// <summary>
    /// Unlisted values, including the Uj() default from ReadAnchorPosition, map to Unspecified. The
    /// vertical mapper reuses Ug() and UH() as keys but gives them different results.
    /// </summary>
    private static AnchorHorizontalReference ToHorizontalReference(string? relativeFrom) => relativeFrom switch
    {
        var _ when relativeFrom == StringTable.LP() => AnchorHorizontalReference.Margin,
        var _ when relativeFrom == StringTable.UF() => AnchorHorizontalReference.Page,
        var _ when relativeFrom == StringTable.Uf() => AnchorHorizontalReference.Column,
        var _ when relativeFrom == StringTable.UG() => AnchorHorizontalReference.Character,
        var _ when relativeFrom == StringTable.Ug() => AnchorHorizontalReference.Paragraph,
        var _ when relativeFrom == StringTable.UH() => AnchorHorizontalReference.Line,
        _ => AnchorHorizontalReference.Unspecified,
    };

    private static AnchorVerticalReference ToVerticalReference(string? relativeFrom) => relativeFrom switch
    {
        var _ when relativeFrom == StringTable.LP() => AnchorVerticalReference.Margin,
        var _ when relativeFrom == StringTable.UF() => AnchorVerticalReference.Page,
        var _ when relativeFrom == StringTable.Uh() => AnchorVerticalReference.Paragraph,
        var _ when relativeFrom == StringTable.UI() => AnchorVerticalReference.Line,
        var _ when relativeFrom == StringTable.Ug() => AnchorVerticalReference.TopMargin,
        var _ when relativeFrom == StringTable.UH() => AnchorVerticalReference.BottomMargin,
        _ => AnchorVerticalReference.Unspecified,
    };

    /// <summary>
    /// Start and End depend on the axis: Bo() gives Start only horizontally and Bp() gives Start
    /// only vertically, so for example Bo() on the vertical axis yields None. Center, Inside and
    /// Outside match on either axis.
    /// </summary>
    private static AnchorAlignment ToAnchorAlignment(string? align, bool horizontal) => (align, horizontal) switch
    {
        _ when align == StringTable.Bw() => AnchorAlignment.Center,
        _ when align == StringTable.Ui() => AnchorAlignment.Inside,
        _ when align == StringTable.UJ() => AnchorAlignment.Outside,
        _ when (align == StringTable.Bo() && horizontal) || (align == StringTable.Bp() && !horizontal) => AnchorAlignment.Start,
        _ when (align == StringTable.BP() && horizontal) || (align == StringTable.BQ() && !horizontal) => AnchorAlignment.End,
        _ => AnchorAlignment.None,
    };

    /// <summary>
    /// Example: 5 points stays 5, while -2, NaN or 12,000 points all become 0.
    /// </summary>
    private static double ClampInset(double points) => !double.IsFinite(points) || points <= 0.0 || points >= 10_000.0 ? 0.0 : points;

    /// <summary>
    /// These sets only decide whether a finding is reported. Some accepted values, such as Uj()
    /// here and mp() or UK() in the vertical set, still map to Unspecified in the reference
    /// mappers.
    /// </summary>
    private static bool IsSupportedHorizontalRelative(string? relativeFrom) => relativeFrom switch
    {
        var _ when relativeFrom == StringTable.LP() => true,
        var _ when relativeFrom == StringTable.tR() => true,
        var _ when relativeFrom == StringTable.Uf() => true,
        var _ when relativeFrom == StringTable.UF() => true,
        var _ when relativeFrom == StringTable.UG() => true,
        var _ when relativeFrom == StringTable.Ug() => true,
        var _ when relativeFrom == StringTable.UH() => true,
        var _ when relativeFrom == StringTable.Uj() => true,
        _ => false,
    };

    private static bool IsSupportedVerticalRelative(string? relativeFrom) => relativeFrom switch
    {
        var _ when relativeFrom == StringTable.UF() => true,
        var _ when relativeFrom == StringTable.LP() => true,
        var _ when relativeFrom == StringTable.mp() => true,
        var _ when relativeFrom == StringTable.UK() => true,
        var _ when relativeFrom == StringTable.Uh() => true,
        var _ when relativeFrom == StringTable.UI() => true,
        var _ when relativeFrom == StringTable.Ug() => true,
        var _ when relativeFrom == StringTable.UH() => true,
        _ => false,
    };

    /// <summary>
    /// Accepts direct children named sv() or Uk() whose x and y both parse as finite numbers below
    /// 1e9 in magnitude. It keeps at most 4,096 points, and any failing child is skipped rather
    /// than ending the read.
    /// </summary>
    private static IReadOnlyList<(double X, double Y)>? ReadWrapPolygon(XmlElement? polygon)
    {
        if (polygon == null)
        {
            return null;
        }

        List<(double, double)> points = [];
        foreach (XmlElement xmlElement in DocxReader.ElementsOf(polygon))
        {
            string text = DocxReader.LocalNameOf(xmlElement);
            if ((text == StringTable.sv() || text == StringTable.Uk()) && points.Count < 4_096 && double.TryParse(DocxReader.AttributeOf(xmlElement, StringTable.bx()), NumberStyles.Float, CultureInfo.InvariantCulture, out var xx) && double.TryParse(DocxReader.AttributeOf(xmlElement, StringTable.Ka()), NumberStyles.Float, CultureInfo.InvariantCulture, out var yy) && double.IsFinite(xx) && double.IsFinite(yy) && Math.Abs(xx) < 1E+09 && Math.Abs(yy) < 1E+09)
            {
                // Coordinates are scaled by 21,600 into fractions, so x = 10800 becomes 0.5.
                points.Add((xx / 21_600.0, yy / 21_600.0));
            }
        }

        // Fewer than three points cannot form an area, so the caller falls back to bounding-box
        // wrapping.
        return points.Count >= 3 ? points : null;
    }

    private static DocxReader.AnchorPosition ReadAnchorPosition(DocxReader.ReadContext context, XmlElement? position, bool horizontal)
    {
        // The UL() attribute becomes the relative-from value of the AnchorPosition. When it is
        // absent, the axis default Uj() or UK() is used.
        string align = DocxReader.AttributeOf(position, StringTable.UL()) ?? (horizontal ? StringTable.Uj() : StringTable.UK());
        string? alignText = DocxReader.ChildOf(position, StringTable.Ul())?.InnerText.Trim();
        double posOffsetPoints = DocxReader.EmuToPoints(DocxReader.ChildOf(position, StringTable.UM())?.InnerText) ?? 0.0;
        double? percent = null;
        XmlElement? percentElement = DocxReader.ChildOf(position, horizontal ? StringTable.UN() : StringTable.Um());
        // A percentage is used only when it parses, is finite and is below 10,000,000 in
        // magnitude. It is divided by 100,000, so 50000 becomes 0.5.
        if (percentElement != null && double.TryParse(percentElement.InnerText, NumberStyles.Float, CultureInfo.InvariantCulture, out var percentRaw) && double.IsFinite(percentRaw) && Math.Abs(percentRaw) < 10_000_000.0)
        {
            percent = percentRaw / 100_000.0;
        }

        // An alignment outside the seven known values is reported and replaced by Bo(). An empty
        // or absent alignment is stored as null.
        if (alignText != null && alignText.Length > 0 && !(alignText == StringTable.Bw() || alignText == StringTable.Ui() || alignText == StringTable.BQ() || alignText == StringTable.Bo() || alignText == StringTable.BP() || alignText == StringTable.UJ() || alignText == StringTable.Bp()))
        {
            context.Report.Add(DocxFindingSeverity.Info, StringTable.tr(), StringTable.Un() + alignText + StringTable.UO());
            alignText = StringTable.Bo();
        }

        return new DocxReader.AnchorPosition(align, posOffsetPoints, alignText is { Length: > 0 } ? alignText : null, percent);
    }

    private static (double Width, double Height) ReadExtent(XmlElement extent)
    {
        double width = DocxReader.EmuToPoints(DocxReader.AttributeOf(extent, StringTable.jB())) ?? 0.0;
        double height = DocxReader.EmuToPoints(DocxReader.AttributeOf(extent, StringTable.jb())) ?? 0.0;
        // Each dimension must lie strictly between 0 and 1,000,000 points, otherwise it becomes 0,
        // so callers can treat 0 as unknown size.
        return (width is > 0.0 and < 1_000_000.0 ? width : 0.0, height is > 0.0 and < 1_000_000.0 ? height : 0.0);
    }

    /// <summary>
    /// Trims the text before parsing. Non-finite values and values of 1e13 EMU or more return null,
    /// and the rest are divided by EmusPerPoint.
    /// </summary>
    private static double? EmuToPoints(string? value) => value == null || !double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) || !double.IsFinite(d) || !(Math.Abs(d) < 1E+13) ? null : d / EmusPerPoint;

    /// <summary>
    /// Matches the attribute by local name only, so a namespaced attribute is found regardless of
    /// its prefix. The first match wins.
    /// </summary>
    private static double? ReadEmuAttribute(XElement? element, string localName) => DocxReader.EmuToPoints(element?.Attributes().FirstOrDefault(attribute => attribute.Name.LocalName == localName)?.Value);

    private static XElement? FindChild(XElement? parent, string localName) => parent?.Elements().FirstOrDefault(element => element.Name.LocalName == localName);

    /// <summary>
    /// Copies a DOM element into a LINQ to XML tree, which the theme parser consumes.
    /// </summary>
    private static XElement ToXElement(XmlElement element)
    {
        using XmlNodeReader reader = new XmlNodeReader(element);
        return XElement.Load(reader);
    }

    /// <summary>
    /// Falls back to DrawingMlTheme.Office when the theme entry is missing, its document has no
    /// root, the parser returns null, or parsing throws an XML, invalid-operation or I/O exception.
    /// Any other exception propagates.
    /// </summary>
    private static DrawingMlTheme ReadTheme(ZipArchive package)
    {
        ZipArchiveEntry? themeEntry = DocxReader.EntryOf(package, StringTable.Uo());
        if (themeEntry == null)
        {
            return DrawingMlTheme.Office;
        }

        try
        {
            XmlElement? themeRoot = DocxReader.DocumentOf(themeEntry).DocumentElement;
            return themeRoot == null ? DrawingMlTheme.Office : DrawingMlReader.ReadTheme(DocxReader.ToXElement(themeRoot)) ?? DrawingMlTheme.Office;
        }
        catch (Exception ex) when (ex is XmlException or InvalidOperationException or IOException)
        {
            return DrawingMlTheme.Office;
        }
    }

    private static readonly IReadOnlySet<string> EmptyNames = new HashSet<string>();
    /// <summary>
    /// A non-zero Level scales the size by 0.58 and shifts the baseline. Example: size 12 at level
    /// 1 gives 6.96-point text raised by 3.96, and at level -1 it is lowered by 1.8. An explicit
    /// colour override wins over the hyperlink blue, and an underline override wins over both
    /// hyperlink and run underline.
    /// </summary>
    private static TextStyle CreateRunStyle(RunFormatting run, bool isHyperlink, IReadOnlyList<double>? colorOverride, bool? underlineOverride, bool strikeThrough) => new TextStyle(Standard14FamilyMap.Map(run.Color, run.Bold, run.Italic, null), run.Level == 0 ? run.Size : run.Size * 0.58, colorOverride ?? (isHyperlink ? [0.0, 0.0, 0.8] : run.Values), TextAlignment.Left, 0.0, 0.0, null, null)
    {
        Underline = underlineOverride ?? (isHyperlink || run.Underline),
        LineThrough = strikeThrough || run.Strike,
        Rise = run.Level > 0 ? run.Size * 0.33 : run.Level < 0 ? -run.Size * 0.15 : 0.0,
        Casing = run.Superscript ? TextCase.SmallCaps : run.Subscript ? TextCase.Uppercase : TextCase.None
    };

    /// <summary>
    /// Font, size and colour come from the run, while alignment and indents come from the
    /// paragraph.
    /// </summary>
    private static TextStyle CreateParagraphStyle(ParagraphFormatting paragraph, RunFormatting run) => new TextStyle(Standard14FamilyMap.Map(run.Color, run.Bold, run.Italic, null), run.Size, run.Values, paragraph.Alignment, 0.0, 0.0, null, null)
    {
        LeftIndent = paragraph.LeftIndent,
        RightIndent = paragraph.RightIndent,
        TextIndent = paragraph.FirstLineIndent,
        SpaceBefore = paragraph.SpacingAfter
    };

    /// <summary>
    /// The value is in half-points and must lie strictly between 0 and 6,000, so 24 yields 12
    /// points. Anything else, including a missing element or attribute, yields null.
    /// </summary>
    private static double? ReadHalfPointSize(XmlElement properties) => DocxReader.AttributeOf(DocxReader.ChildOf(properties, StringTable.js()), StringTable.Cb()) is { } s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var points) && points is > 0.0 and < 6_000.0
        ? points / 2.0
        : null;

    /// <summary>
    /// The magnitude test also rejects NaN and infinities, because those comparisons fail. Unlike
    /// EmuToPoints, the text is not trimmed.
    /// </summary>
    private static double? TwipsToPoints(string? value) => value == null || !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) || !(Math.Abs(d) < 200_000.0) ? null : d / TwipsPerPoint;

    /// <summary>
    /// Falls back to 72 points when the attribute is missing, unparsable, negative, non-finite, or
    /// converts to at least the given maximum.
    /// </summary>
    private static double ReadTwipsOrDefault(string attributeName, double maximum, ref DocxReader.SectionElement section) => double.TryParse(DocxReader.AttributeOf(section.Element, attributeName), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && double.IsFinite(d) && d >= 0.0 && d / TwipsPerPoint < maximum ? d / TwipsPerPoint : 72.0;

    /// <summary>
    /// An absent toggle element is off. A present one is on unless its value attribute equals one
    /// of three off values.
    /// </summary>
    internal static bool IsOn(XmlElement? toggle)
    {
        if (toggle == null)
        {
            return false;
        }

        string value = DocxReader.AttributeOf(toggle, StringTable.Cb());
        return !(value == StringTable.N() || value == StringTable.CV() || value == StringTable.QS());
    }

    /// <summary>
    /// Shared read-only defaults, reused so callers need not allocate empty or constant
    /// collections. The two colours are three-component values.
    /// </summary>
    private static readonly string[] DefaultNames = [StringTable.cD()];
    private static readonly IReadOnlyList<double> GreenColor = [0.0, 0.5, 0.0];
    private static readonly IReadOnlyList<double> RedColor = [0.8, 0.0, 0.0];
    private static readonly IReadOnlyDictionary<string, ReadOnlyMemory<byte>> EmptyParts = new Dictionary<string, ReadOnlyMemory<byte>>(0, StringComparer.Ordinal);
    /// <summary>
    /// Takes the first direct child whose local name matches and trims its text. Empty or
    /// whitespace-only text becomes null, so callers can use ?? for fallbacks.
    /// </summary>
    private static string? ReadChildText(string localName, ref DocxReader.ParentElement parent)
    {
        string? text = DocxReader.ElementsOf(parent.Element).FirstOrDefault(e => e.LocalName == localName)?.InnerText.Trim();
        return text is { Length: > 0 } ? text : null;
    }

    internal static double FiniteOrZero(double value) => double.IsFinite(value) ? value : 0.0;

    /// <summary>
    /// Rejects non-finite values and magnitudes of 10,000,000 twips or more by returning null, and
    /// otherwise divides by TwipsPerPoint.
    /// </summary>
    internal static double? ParseTwips(string value) => !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) || !double.IsFinite(d) || !(Math.Abs(d) < 10_000_000.0) ? null : d / TwipsPerPoint;

    // Another version's ReadContext record stood here; the one in DocxReader.SetupRecords.cs is built (its members are the
    // ones the reading steps use).
}
