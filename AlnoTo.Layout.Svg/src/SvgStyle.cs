/*
 * Resolves SVG fill, stroke, text and visibility properties for one element, starting from a copy
 * of the parent's resolved style. Inherit clones the parent and resets Opacity and Visible. It
 * then applies declarations in this order: presentation attributes, normal stylesheet
 * declarations, normal inline ones, important stylesheet ones, and important inline ones. Each
 * later source overwrites earlier ones through Set. Set ignores "inherit", which keeps the copied
 * parent value, and ignores numbers that fail to parse. Effective alphas and currentColor paints
 * are computed on read from the final state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AlnoTo.Grafik;
using AlnoTo.Html.Css;

namespace AlnoTo.Layout.Svg;

/// <summary>
/// Resolved SVG paint and text style.  The parser creates one initial value,
/// then each renderable document node receives an independent inherited copy.
/// </summary>
public sealed class SvgStyle
{
    /// <summary>
    /// Inherit only ever mutates a clone, so this shared instance keeps its initial values across
    /// documents.
    /// </summary>
    static readonly SvgStyle InitialStyle = new();

    public static SvgStyle Initial => InitialStyle;
    public SvgPaint Fill { get; private set; } = SvgPaint.Black;
    public SvgPaint Stroke { get; private set; } = SvgPaint.None;
    public SvgPaint Color { get; private set; } = SvgPaint.Black;
    public bool FillEvenOdd { get; private set; }
    public bool ClipEvenOdd { get; private set; }
    public double StrokeWidth { get; private set; } = 1;
    public LineCap LineCap { get; private set; } = LineCap.Butt;
    public LineJoin LineJoin { get; private set; } = LineJoin.Miter;
    public double MiterLimit { get; private set; } = 4;
    public IReadOnlyList<double> DashArray { get; private set; } = [];
    public double DashOffset { get; private set; }
    public double FillOpacity { get; private set; } = 1;
    public double StrokeOpacity { get; private set; } = 1;
    public double Opacity { get; private set; } = 1;
    public bool Visible { get; private set; } = true;
    public string? FontFamily { get; private set; } = "serif";
    public double FontSize { get; private set; } = 16;
    public bool FontBold { get; private set; }
    public bool FontItalic { get; private set; }
    public SvgTextAnchor TextAnchor { get; private set; } = SvgTextAnchor.Start;
    /// <summary>
    /// Group opacity multiplies into each channel, so FillOpacity 0.5 with Opacity 0.8 gives 0.4.
    /// </summary>
    public double EffectiveFillAlpha => Math.Clamp(FillOpacity * Opacity, 0.0, 1.0);
    public double EffectiveStrokeAlpha => Math.Clamp(StrokeOpacity * Opacity, 0.0, 1.0);
    /// <summary>
    /// currentColor is resolved when read, not when set, so it uses this element's final Color even
    /// if color was declared after fill.
    /// </summary>
    public SvgPaint ResolvedFill => Resolve(Fill);
    public SvgPaint ResolvedStroke => Resolve(Stroke);

    /// <summary>Inherit after attribute presentation and the CSS cascade have been applied.</summary>
    public SvgStyle Inherit(SvgElement element, CssStylesheet stylesheet)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(stylesheet);
        // The copy is shallow, so DashArray is shared with the parent, but Set only ever replaces
        // that list and never changes its contents.
        var style = (SvgStyle)MemberwiseClone();

        // These properties are deliberately not inherited from the parent document node.
        style.Opacity = 1;
        style.Visible = true;
        // The style attribute also appears here, but Set has no case for it, so it takes effect
        // only through the inline pass below.
        foreach (var (name, value) in element.Attributes)
            if (!HasImportantMarker(value))
                style.Set(name, value);
        var cascade = stylesheet.CascadeFor(element);
        foreach (var declaration in cascade.Normal)
            style.Set(declaration.Property, declaration.Value);

        var styleAttribute = element.Attribute("style");
        // Inline declarations are parsed once and walked twice, because the important ones must
        // come after the stylesheet's important ones.
        var inline = styleAttribute is null
            ? Array.Empty<CssDeclaration>()
            : CssParser.ParseInlineDeclarations(styleAttribute, CssLimits.Default);
        foreach (var (name, value, important) in inline)
            if (!important)
                style.Set(name, value);
        foreach (var declaration in cascade.Important)
            style.Set(declaration.Property, declaration.Value);
        foreach (var (name, value, important) in inline)
            if (important)
                style.Set(name, value);
        return style;
    }

    /// <summary>
    /// Only text after the last '!' is checked, so "red ! important" matches and "red !importantly"
    /// does not.
    /// </summary>
    static bool HasImportantMarker(string value)
    {
        int index = value.LastIndexOf('!');
        return index >= 0
            && value.AsSpan(index + 1).Trim().Equals("important".AsSpan(), StringComparison.OrdinalIgnoreCase);
    }

    SvgPaint Resolve(SvgPaint paint) => paint.Kind == SvgPaintKind.CurrentColor ? Color : paint;

    void Set(string name, string rawValue)
    {
        var value = rawValue.Trim();
        // Returning early leaves the value copied from the parent, which is what inherit means.
        if (value.Equals("inherit", StringComparison.OrdinalIgnoreCase))
            return;
        switch (name)
        {
            case "fill": Fill = SvgPaintParser.Parse(value); break;
            case "stroke": Stroke = SvgPaintParser.Parse(value); break;
            case "color": Color = SvgPaintParser.Parse(value); break;
            case "font-family": FontFamily = value; break;
            case "font-size":
                try
                {
                    var size = SvgLength.ParseUserUnits(value, FontSize);
                    // Zero, negative or non-finite results are dropped, so the inherited size
                    // stays.
                    if (double.IsFinite(size) && size > 0) FontSize = size;
                }
                catch (InvalidDataException)
                {
                    // Malformed size: keep the inherited size and ignore only this declaration.
                }
                break;
            // Numeric weights of 600 or more count as bold, so "600" is bold and "500" is not. Any
            // other keyword, such as "normal", clears bold.
            case "font-weight": FontBold = value.Equals("bold", StringComparison.OrdinalIgnoreCase) || value.Equals("bolder", StringComparison.OrdinalIgnoreCase) || (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int weight) && weight >= 600); break;
            case "font-style": FontItalic = value.Equals("italic", StringComparison.OrdinalIgnoreCase) || value.Equals("oblique", StringComparison.OrdinalIgnoreCase); break;
            // Unrecognised values fall back to Start rather than keeping the parent's anchor.
            case "text-anchor": TextAnchor = value.ToLowerInvariant() switch { "middle" => SvgTextAnchor.Middle, "end" => SvgTextAnchor.End, _ => SvgTextAnchor.Start }; break;
            case "fill-rule": FillEvenOdd = value.Equals("evenodd", StringComparison.OrdinalIgnoreCase); break;
            case "clip-rule": ClipEvenOdd = value.Equals("evenodd", StringComparison.OrdinalIgnoreCase); break;
            // Negative widths become 0.
            case "stroke-width": try { StrokeWidth = Math.Max(0, SvgLength.ParseUserUnits(value, 0)); } catch (InvalidDataException) { } break;
            case "stroke-linecap": LineCap = value == "round" ? LineCap.Round : value == "square" ? LineCap.Square : LineCap.Butt; break;
            case "stroke-linejoin": LineJoin = value == "round" ? LineJoin.Round : value == "bevel" ? LineJoin.Bevel : LineJoin.Miter; break;
            // Limits below 1 are raised to 1.
            case "stroke-miterlimit": try { MiterLimit = Math.Max(1, SvgLength.ParseUserUnits(value, 0)); } catch (InvalidDataException) { } break;
            case "stroke-dasharray": DashArray = ParseDashArray(value); break;
            case "stroke-dashoffset": try { DashOffset = SvgLength.ParseUserUnits(value, 0); } catch (InvalidDataException) { } break;
            case "fill-opacity": try { FillOpacity = ParseOpacity(value); } catch (InvalidDataException) { } break;
            case "stroke-opacity": try { StrokeOpacity = ParseOpacity(value); } catch (InvalidDataException) { } break;
            case "opacity": try { Opacity = ParseOpacity(value); } catch (InvalidDataException) { } break;
            // This case can only hide. Because Inherit resets Visible to true first, a later
            // "visible" on the same element cannot undo an earlier hidden or display none.
            case "visibility": if (value.Equals("hidden", StringComparison.OrdinalIgnoreCase) || value.Equals("visibility:hidden", StringComparison.OrdinalIgnoreCase)) Visible = false; break;
            case "display": if (value.Equals("none", StringComparison.OrdinalIgnoreCase)) Visible = false; break;
        }
    }
    /// <summary>
    /// Results are clamped to 0..1, so "1.5" gives 1 and "-0.2" gives 0.
    /// </summary>
    static double ParseOpacity(string value) => Math.Clamp(value.EndsWith('%') ? SvgLength.ParseUserUnits(value, 1) : SvgLength.ParseUserUnits(value, 0), 0.0, 1.0);

    static IReadOnlyList<double> ParseDashArray(string value)
    {
        if (value.Length == 0 || value.Equals("none", StringComparison.OrdinalIgnoreCase))
            return Array.Empty<double>();
        var scanner = new SvgNumberScanner(value.AsSpan());
        List<double> values = new();
        while (scanner.TryReadNumber(out double number))
        {
            // A trailing '%' is skipped and the raw number is kept, so "50%" contributes 50.
            if (scanner.PeekNonSeparator() == '%') scanner.Advance();
            // One negative entry voids the whole list, which leaves the stroke solid.
            if (number < 0) return Array.Empty<double>();
            values.Add(number);
        }
        // Leftover unparsed text, no numbers, or only zeros all give an empty list. "4,0" is kept,
        // but "0 0" is dropped.
        if (!scanner.AtEnd || values.Count == 0 || values.All(static v => v == 0))
            return Array.Empty<double>();
        // SVG repeats an odd sequence so that each dash has a matching gap.
        if (values.Count % 2 == 1) values.AddRange(values);
        // An odd list is doubled, so "5,3,2" becomes 5,3,2,5,3,2.
        return values;
    }
}
