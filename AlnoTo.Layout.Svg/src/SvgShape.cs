/*
 * Turns one SVG shape element into drawing geometry in user units, or null when the element is
 * unknown or degenerate. Build picks a builder by element name, and each builder reads its
 * attributes through Number. Rounded rectangles, circles and ellipses become cubic Bézier
 * outlines, polylines and polygons become move-plus-line runs, and path data goes to
 * SvgPathParser. A rectangle with no usable corner radius is the one case that returns an empty
 * segment list plus the Rectangle tuple, so the caller can draw it as a plain box.
 */
using AlnoTo.Grafik;

namespace AlnoTo.Layout.Svg;

/// <summary>Geometry extracted from an SVG shape element in user units.</summary>
public readonly record struct SvgShape(
    IReadOnlyList<SvgPathSegment> Segments,
    (double X, double Y, double Width, double Height)? Rectangle,
    bool Fillable);

/// <summary>Converts primitive SVG geometry into common path segments.</summary>
public static class SvgShapes
{
    /// <summary>
    /// Ratio of the radius used as the control-point offset when one cubic Bézier approximates a
    /// quarter of a circle or ellipse; both Ellipse and the rounded corners of BuildRectangle scale
    /// it by each radius.
    /// </summary>
    private const double Kappa = 0.5522847498307936;

    /// <summary>
    /// Element names other than the seven listed yield null, so callers must treat null as "nothing
    /// to draw", not as an error.
    /// </summary>
    public static SvgShape? Build(SvgElement element, SvgLimits limits)
    {
        return element.Name switch
        {
            "rect" => BuildRectangle(element),
            "circle" => BuildCircle(element),
            "ellipse" => BuildEllipse(element),
            "line" => BuildLine(element),
            "polyline" => BuildPolygon(element, closeShape: false),
            "polygon" => BuildPolygon(element, closeShape: true),
            "path" => BuildPath(element, limits),
            _ => null
        };
    }

    private static SvgShape? BuildRectangle(SvgElement element)
    {
        double x = Number(element, "x", 0);
        double y = Number(element, "y", 0);
        double width = Number(element, "width", 0);
        double height = Number(element, "height", 0);
        // A zero or negative width or height drops the whole rectangle.
        if (width <= 0 || height <= 0) return null;

        // An rx or ry of "auto" counts as absent, and each missing radius copies the other before
        // both are clamped separately, e.g. width 10, height 4, rx 3, no ry: rx=3, ry=3, then ry
        // is clamped to 2.
        bool rxSpecified = element.Attribute("rx") is { } rxText && rxText != "auto";
        bool rySpecified = element.Attribute("ry") is { } ryText && ryText != "auto";
        double rx = rxSpecified ? Math.Abs(Number(element, "rx", 0)) : rySpecified ? Math.Abs(Number(element, "ry", 0)) : 0;
        double ry = rySpecified ? Math.Abs(Number(element, "ry", 0)) : rx;
        rx = Math.Min(rx, width / 2);
        ry = Math.Min(ry, height / 2);
        // Square corners return no segments, only the box tuple, so the caller must check
        // Rectangle before Segments.
        if (rx <= 0 || ry <= 0)
            return new SvgShape([], (x, y, width, height), true);

        double ox = rx * Kappa;
        double oy = ry * Kappa;
        double right = x + width;
        double bottom = y + height;

        // Starts after the top-left corner and runs clockwise in y-down space, with a straight
        // edge followed by a corner curve on each of the four sides.
        var segments = new List<SvgPathSegment>(10)
        {
            SvgPathSegment.Move(x + rx, y),
            SvgPathSegment.Line(right - rx, y),
            SvgPathSegment.Curve(right - rx + ox, y, right, y + ry - oy, right, y + ry),
            SvgPathSegment.Line(right, bottom - ry),
            SvgPathSegment.Curve(right, bottom - ry + oy, right - rx + ox, bottom, right - rx, bottom),
            SvgPathSegment.Line(x + rx, bottom),
            SvgPathSegment.Curve(x + rx - ox, bottom, x, bottom - ry + oy, x, bottom - ry),
            SvgPathSegment.Line(x, y + ry),
            SvgPathSegment.Curve(x, y + ry - oy, x + rx - ox, y, x + rx, y),
            SvgPathSegment.ClosePath
        };
        return new SvgShape(segments, null, true);
    }

    private static SvgShape? BuildCircle(SvgElement element)
    {
        double radius = Number(element, "r", 0);
        return radius <= 0 ? null : Ellipse(Number(element, "cx", 0), Number(element, "cy", 0), radius, radius);
    }

    private static SvgShape? BuildEllipse(SvgElement element)
    {
        double rx = Number(element, "rx", 0);
        double ry = Number(element, "ry", 0);
        return rx <= 0 || ry <= 0 ? null : Ellipse(Number(element, "cx", 0), Number(element, "cy", 0), rx, ry);
    }

    private static SvgShape Ellipse(double cx, double cy, double rx, double ry)
    {
        double offsetX = rx * Kappa;
        double offsetY = ry * Kappa;
        // Four quarter curves start at the rightmost point and go through bottom, left and top,
        // back to the start.
        var segments = new List<SvgPathSegment>(6)
        {
            SvgPathSegment.Move(cx + rx, cy),
            SvgPathSegment.Curve(cx + rx, cy + offsetY, cx + offsetX, cy + ry, cx, cy + ry),
            SvgPathSegment.Curve(cx - offsetX, cy + ry, cx - rx, cy + offsetY, cx - rx, cy),
            SvgPathSegment.Curve(cx - rx, cy - offsetY, cx - offsetX, cy - ry, cx, cy - ry),
            SvgPathSegment.Curve(cx + offsetX, cy - ry, cx + rx, cy - offsetY, cx + rx, cy),
            SvgPathSegment.ClosePath
        };
        return new SvgShape(segments, null, true);
    }

    /// <summary>
    /// A line is never rejected, even at zero length, and is marked not fillable so only stroking
    /// applies.
    /// </summary>
    private static SvgShape BuildLine(SvgElement element) =>
        new([SvgPathSegment.Move(Number(element, "x1", 0), Number(element, "y1", 0)),
             SvgPathSegment.Line(Number(element, "x2", 0), Number(element, "y2", 0))],
            null, false);

    private static SvgShape? BuildPolygon(SvgElement element, bool closeShape)
    {
        var points = ParsePoints(element.Attribute("points"));
        // A single point cannot form a segment, so polylines and polygons need at least two
        // coordinate pairs; both kinds are marked fillable.
        if (points.Count < 2) return null;

        var segments = new List<SvgPathSegment>(points.Count + 1)
        {
            SvgPathSegment.Move(points[0].X, points[0].Y)
        };
        for (int i = 1; i < points.Count; i++)
            segments.Add(SvgPathSegment.Line(points[i].X, points[i].Y));
        if (closeShape) segments.Add(SvgPathSegment.ClosePath);
        return new SvgShape(segments, null, true);
    }

    private static SvgShape? BuildPath(SvgElement element, SvgLimits limits)
    {
        // The segment cap from limits goes straight to the parser, and an empty result, such as a
        // missing d, gives null.
        var segments = SvgPathParser.Parse(element.Attribute("d"), limits.MaxPathSegments);
        return segments.Count == 0 ? null : new SvgShape(segments, null, true);
    }

    private static List<(double X, double Y)> ParsePoints(string? value)
    {
        var points = new List<(double X, double Y)>();
        if (string.IsNullOrWhiteSpace(value)) return points;
        var scanner = new SvgNumberScanner(value.AsSpan());
        // Reading stops at the first pair that cannot be completed, so an odd trailing coordinate
        // or unparsable text drops the rest, e.g. "0 0 10 5 7" gives two points.
        while (scanner.TryReadNumber(out double x) && scanner.TryReadNumber(out double y))
            points.Add((x, y));
        return points;
    }

    private static double Number(SvgElement element, string name, double fallback) =>
        SvgLength.ParseUserUnitsOrDefault(element.Attribute(name), 0, fallback);
}
