/*
 * Holds the graphics state one SVG element inherits, along with its own overrides. Inherit copies
 * the parent style and resets opacity and visibility. It then applies the element's presentation
 * attributes, stylesheet normal rules, inline normal declarations, stylesheet important rules and
 * inline important declarations, in that order, so later writes win. Apply parses each known
 * property and keeps the inherited value when parsing fails. Renderers read the resolved paints
 * and effective alphas.
 */
using System.Globalization;
using AlnoTo.Grafik;
using AlnoTo.Html.Css;

namespace AlnoTo.Layout.Svg;

/// <summary>
/// Inherited graphics state: presentation attributes overlaid with CSS.
/// Holds CSS canonical values; the operator layer quantizes per call.
/// </summary>
public sealed class SvgStyle
{
    public SvgPaint Fill { get; private set; } = SvgPaint.Black;
    public SvgPaint Stroke { get; private set; } = SvgPaint.None;
    /// <summary>
    /// The SVG <c>color</c> property backing <c>currentColor</c>. Inherited at
    /// parse time like every custom property; a <c>color</c> of its own never
    /// retroactively recolors <c>fill</c>/<c>stroke</c> set earlier, so no
    /// deferred-resolution machinery is needed.
    /// </summary>
    public SvgPaint Color { get; private set; } = SvgPaint.Black;
    public double StrokeWidth { get; private set; } = 1;
    public LineCap LineCap { get; private set; } = LineCap.Butt;
    public LineJoin LineJoin { get; private set; } = LineJoin.Miter;
    public double MiterLimit { get; private set; } = 4;
    public IReadOnlyList<double> DashArray { get; private set; } = [];
    public double DashOffset { get; private set; }
    public bool FillEvenOdd { get; private set; }
    public bool ClipEvenOdd { get; private set; }
    public double FillOpacity { get; private set; } = 1;
    public double StrokeOpacity { get; private set; } = 1;
    public double Opacity { get; private set; } = 1;
    public bool Visible { get; private set; } = true;
    public double FontSize { get; private set; } = 16;
    public string? FontFamily { get; private set; }
    public bool FontBold { get; private set; }
    public bool FontItalic { get; private set; }
    public SvgTextAnchor TextAnchor { get; private set; } = SvgTextAnchor.Start;

    /// <summary>
    /// Group opacity multiplies the per-paint opacity, e.g. fill-opacity 0.5 with opacity 0.4 gives
    /// alpha 0.2.
    /// </summary>
    public double EffectiveFillAlpha => Math.Clamp(FillOpacity * Opacity, 0, 1);
    public double EffectiveStrokeAlpha => Math.Clamp(StrokeOpacity * Opacity, 0, 1);

    /// <summary>
    /// <see cref="Fill"/> with a <c>currentColor</c> fill painting as the
    /// inherited <c>color</c>. Unlike <c>StyleContext.CurrentColor</c> in the
    /// CSS layer, no further resolution is possible: the operator layer
    /// quantizes the canonical value per call and never resolves a paint
    /// holding the keyword, so <c>var()</c>-carried variable <c>color</c>
    /// values are not followed.
    /// </summary>
    public SvgPaint ResolvedFill => Resolve(Fill);
    /// <summary>See <see cref="ResolvedFill"/>: same limits for <c>currentColor</c>.</summary>
    public SvgPaint ResolvedStroke => Resolve(Stroke);

    /// <summary>
    /// Only a paint whose kind is currentColor is swapped for Color; every other paint passes
    /// through unchanged.
    /// </summary>
    private SvgPaint Resolve(SvgPaint paint) =>
        paint.Kind == SvgPaintKind.CurrentColor ? Color : paint;

    /// <summary>
    /// A shared default root state; Inherit writes only to its clone, so this instance is never
    /// modified.
    /// </summary>
    public static SvgStyle Initial { get; } = new();

    public SvgStyle Inherit(SvgElement element, CssStylesheet stylesheet)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(stylesheet);
        // The copy is shallow, so DashArray may share its list with the parent; Apply only ever
        // replaces that list and never edits it.
        var style = (SvgStyle)MemberwiseClone();
        // Opacity and Visible are per-element here, so the parent's values are not carried over
        // before this element's own declarations are applied.
        style.Opacity = 1;
        style.Visible = true;

        // Presentation attributes are the cascade origin; CSS (normal, then
        // important) must override them regardless of document order.
        foreach (var (name, rawValue) in element.Attributes)
            if (!EndsWithImportant(rawValue)) style.Apply(name, rawValue);

        // The two important passes run after every normal pass, so an important stylesheet rule
        // beats a normal inline declaration, and inline important beats everything.
        var cascade = stylesheet.CascadeFor(element);
        foreach (var declaration in cascade.Normal) style.Apply(declaration.Property, declaration.Value);
        var inline = element.Attribute("style") is { } styleAttribute
            ? CssParser.ParseInlineDeclarations(styleAttribute)
            : (IReadOnlyList<CssDeclaration>)[];
        foreach (var declaration in inline) if (!declaration.Important) style.Apply(declaration.Property, declaration.Value);
        foreach (var declaration in cascade.Important) style.Apply(declaration.Property, declaration.Value);
        foreach (var declaration in inline) if (declaration.Important) style.Apply(declaration.Property, declaration.Value);
        return style;
    }

    private static bool EndsWithImportant(string value)
    {
        // Presentation attributes whose value ends in "!important", e.g. "red !important", are
        // skipped entirely rather than applied with that suffix.
        int bang = value.LastIndexOf('!');
        return bang >= 0 && value.AsSpan(bang + 1).Trim()
            .Equals("important", StringComparison.OrdinalIgnoreCase);
    }

    private void Apply(string name, string rawValue)
    {
        string value = rawValue.Trim();
        // Returning early leaves the value copied from the parent, which is what inherit asks for;
        // unknown property names fall through the switch the same way.
        if (value.Equals("inherit", StringComparison.OrdinalIgnoreCase)) return;
        switch (name)
        {
            case "fill": Fill = SvgPaintParser.Parse(value); break;
            case "stroke": Stroke = SvgPaintParser.Parse(value); break;
            case "color": Color = SvgPaintParser.Parse(value); break;
            case "font-family": FontFamily = value; break;
            case "font-size":
                try
                {
                    // Non-finite or non-positive sizes, like an exception, leave the inherited
                    // size in place.
                    double size = SvgLength.ParseUserUnits(value, FontSize);
                    if (double.IsFinite(size) && size > 0) FontSize = size;
                }
                catch (InvalidDataException) { /* keep the inherited size */ }
                break;
            case "font-weight":
                // Any other weight, including "normal", "lighter" or a number under 600, clears
                // bold, e.g. "600" sets it and "500" clears it.
                FontBold = value.Equals("bold", StringComparison.OrdinalIgnoreCase)
                    || value.Equals("bolder", StringComparison.OrdinalIgnoreCase)
                    || (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int weight)
                        && weight >= 600);
                break;
            case "font-style":
                FontItalic = value.Equals("italic", StringComparison.OrdinalIgnoreCase)
                    || value.Equals("oblique", StringComparison.OrdinalIgnoreCase);
                break;
            case "text-anchor":
                TextAnchor = value.ToLowerInvariant() switch
                {
                    "middle" => SvgTextAnchor.Middle,
                    "end" => SvgTextAnchor.End,
                    _ => SvgTextAnchor.Start
                };
                break;
            case "fill-rule": FillEvenOdd = value.Equals("evenodd", StringComparison.OrdinalIgnoreCase); break;
            case "clip-rule": ClipEvenOdd = value.Equals("evenodd", StringComparison.OrdinalIgnoreCase); break;
            case "stroke-width":
                // A negative width is clamped to 0; a parse failure leaves the inherited width.
                if (TryParseValue(() => SvgLength.ParseUserUnits(value), out double strokeWidth))
                    StrokeWidth = Math.Max(0, strokeWidth);
                break;
            case "stroke-linecap":
                // These keywords match case-sensitively, and anything unrecognized resets to the
                // initial cap or join.
                LineCap = value switch { "round" => LineCap.Round, "square" => LineCap.Square, _ => LineCap.Butt };
                break;
            case "stroke-linejoin":
                LineJoin = value switch { "round" => LineJoin.Round, "bevel" => LineJoin.Bevel, _ => LineJoin.Miter };
                break;
            case "stroke-miterlimit":
                if (TryParseValue(() => SvgLength.ParseUserUnits(value), out double miterLimit))
                    MiterLimit = Math.Max(1, miterLimit);
                break;
            case "stroke-dasharray": DashArray = ParseDashArray(value); break;
            case "stroke-dashoffset":
                if (TryParseValue(() => SvgLength.ParseUserUnits(value), out double dashOffset)) DashOffset = dashOffset;
                break;
            case "fill-opacity":
                if (TryParseValue(() => ParseOpacity(value), out double fillOpacity)) FillOpacity = fillOpacity;
                break;
            case "stroke-opacity":
                if (TryParseValue(() => ParseOpacity(value), out double strokeOpacity)) StrokeOpacity = strokeOpacity;
                break;
            case "opacity":
                if (TryParseValue(() => ParseOpacity(value), out double opacity)) Opacity = opacity;
                break;
            case "display":
                // Only hiding values change the flag; other values leave the true set by Inherit.
                if (value.Equals("none", StringComparison.OrdinalIgnoreCase)) Visible = false;
                break;
            case "visibility":
                if (value.Equals("hidden", StringComparison.OrdinalIgnoreCase)
                    || value.Equals("collapse", StringComparison.OrdinalIgnoreCase))
                    Visible = false;
                break;
        }
    }

    private static bool TryParseValue(Func<double> parse, out double result)
    {
        // Only InvalidDataException is treated as a bad value; any other exception propagates to
        // the caller.
        try
        {
            result = parse();
            return true;
        }
        catch (InvalidDataException)
        {
            // Keep the inherited value.
            result = 0;
            return false;
        }
    }

    /// <summary>
    /// Values ending in '%' are parsed with 1 as the second argument, and every result is clamped
    /// to 0..1, e.g. "1.5" gives 1 and "-2" gives 0.
    /// </summary>
    private static double ParseOpacity(string value) =>
        Math.Clamp(value.EndsWith('%') ? SvgLength.ParseUserUnits(value, 1) : SvgLength.ParseUserUnits(value), 0, 1);

    private static IReadOnlyList<double> ParseDashArray(string value)
    {
        if (value.Length == 0 || value.Equals("none", StringComparison.OrdinalIgnoreCase)) return [];
        var scanner = new SvgNumberScanner(value.AsSpan());
        var values = new List<double>();
        while (scanner.TryReadNumber(out double number))
        {
            // A '%' after a number is skipped and the bare number is kept as it is.
            if (scanner.PeekNonSeparator() == '%') scanner.Advance();
            if (number < 0) return [];
            values.Add(number);
        }
        // Leftover text, no numbers, or all zeros disables dashing; a negative entry already did
        // so inside the loop.
        if (!scanner.AtEnd || values.Count == 0 || values.All(number => number == 0)) return [];
        // An odd-length list is repeated once to make it even, e.g. "5 3 2" becomes 5 3 2 5 3 2.
        if (values.Count % 2 == 1) values.AddRange(values);
        return values;
    }
}
