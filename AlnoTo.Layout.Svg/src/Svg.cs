/*
 * Turns SVG shape elements into path segments for drawing. Build picks a builder by element name,
 * and each builder reads its attributes through A with a fallback of 0. Unknown names and
 * degenerate sizes give null. Square-cornered rects return only a rectangle tuple. Rounded rects
 * and ellipses are traced with cubic Béziers. Polylines and polygons come from coordinate pairs,
 * and path data is parsed under the segment cap from SvgLimits.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using AlnoTo.Grafik;

namespace AlnoTo.Layout.Svg;

/// <summary>
/// Rectangle is set only for square-cornered rects, and then Segments is empty; Fillable is false
/// only for the line element.
/// </summary>
public readonly record struct SvgShape(
    IReadOnlyList<SvgPathSegment> Segments,
    (double X, double Y, double Width, double Height)? Rectangle,
    bool Fillable);

public static class SvgShapes
{
    /// <summary>
    /// Handle length, as a fraction of radius, for a single cubic Bézier that approximates a
    /// quarter ellipse; a radius of 10 gives handles about 5.52 long.
    /// </summary>
    private const double KappaToCirclePath = 0.5522847498307936;

    public static SvgShape? Build(SvgElement element, SvgLimits limits)
    {
        // A line with no attributes still builds, as a zero-length line at (0,0).
        return element.Name switch
        {
            SvgAttributeNames.Rect => BuildRect(element),
            SvgAttributeNames.Circle => BuildEllipse(SvgAttributeNames.R, SvgAttributeNames.R, element),
            SvgAttributeNames.Ellipse => BuildEllipse(SvgAttributeNames.Rx, SvgAttributeNames.Ry, element),
            SvgAttributeNames.Line => new SvgShape([SvgPathSegment.Move(A(element, SvgAttributeNames.X1, 0), A(element, SvgAttributeNames.Y1, 0)), SvgPathSegment.Line(A(element, SvgAttributeNames.X2, 0), A(element, SvgAttributeNames.Y2, 0))], null, false),
            SvgAttributeNames.Polyline => BuildPolyline(element, false),
            SvgAttributeNames.Polygon => BuildPolyline(element, true),
            SvgAttributeNames.Path => BuildPath(element, limits),
            _ => null,
        };
    }

    private static SvgShape? BuildRect(SvgElement element)
    {
        double x = A(element, SvgAttributeNames.X, 0);
        double y = A(element, SvgAttributeNames.Y, 0);
        double width = A(element, SvgAttributeNames.Width, 0);
        double height = A(element, SvgAttributeNames.Height, 0);
        // A zero or negative size drops the rect entirely rather than drawing nothing.
        if (width <= 0 || height <= 0)
            return null;

        string? rawRadiusX = element.Attribute(SvgAttributeNames.Rx);
        string? rawRadiusY = element.Attribute(SvgAttributeNames.Ry);
        // An empty attribute counts as absent, the same as null.
        bool hasRadiusX = rawRadiusX != null && rawRadiusX != string.Empty;
        bool hasRadiusY = rawRadiusY != null && rawRadiusY != string.Empty;

        // A missing radius takes the other one's value, and negatives are made positive; rx="4"
        // alone gives 4 for both.
        double? radiusX = hasRadiusX ? Math.Abs(A(element, SvgAttributeNames.Rx, 0)) : hasRadiusY ? Math.Abs(A(element, SvgAttributeNames.Ry, 0)) : 0;
        double? radiusY = hasRadiusY ? Math.Abs(A(element, SvgAttributeNames.Ry, 0)) : radiusX;
        // Radii are capped at half the side; with width 6 and rx 10, radiusX becomes 3.
        radiusX = Math.Min(radiusX!.Value, width / 2);
        radiusY = Math.Min(radiusY!.Value, height / 2);

        // If either radius ends up zero, the corners are square, so only the box is returned.
        if (radiusX <= 0 || radiusY <= 0)
            return new SvgShape([], (x, y, width, height), true);

        double controlX = radiusX.Value * KappaToCirclePath;
        double controlY = radiusY.Value * KappaToCirclePath;
        double right = x + width;
        double bottom = y + height;
        const int segmentCount = 10;
        List<SvgPathSegment> segments = new(segmentCount);
        // SetCount makes indexes 0–9 writable through the span; every slot is assigned below, so
        // no default segment is left.
        CollectionsMarshal.SetCount(segments, segmentCount);
        Span<SvgPathSegment> items = CollectionsMarshal.AsSpan(segments);
        // The path starts just right of the top-left corner and runs top edge, corner arc, right
        // edge, and so on around. Each Curve ends where the next Line begins.
        items[0] = SvgPathSegment.Move(x + radiusX.Value, y);
        items[1] = SvgPathSegment.Line(right - radiusX.Value, y);
        items[2] = SvgPathSegment.Curve(right - radiusX.Value + controlX, y, right, y + radiusY.Value - controlY, right, y + radiusY.Value);
        items[3] = SvgPathSegment.Line(right, bottom - radiusY.Value);
        items[4] = SvgPathSegment.Curve(right, bottom - radiusY.Value + controlY, right - radiusX.Value + controlX, bottom, right - radiusX.Value, bottom);
        items[5] = SvgPathSegment.Line(x + radiusX.Value, bottom);
        items[6] = SvgPathSegment.Curve(x + radiusX.Value - controlX, bottom, x, bottom - radiusY.Value + controlY, x, bottom - radiusY.Value);
        items[7] = SvgPathSegment.Line(x, y + radiusY.Value);
        items[8] = SvgPathSegment.Curve(x, y + radiusY.Value - controlY, x + radiusX.Value - controlX, y, x + radiusX.Value, y);
        items[9] = SvgPathSegment.ClosePath;
        return new SvgShape(segments, null, true);
    }

    private static SvgShape? BuildEllipse(string? attributeX, string? attributeY, SvgElement element)
    {
        double radiusX = A(element, attributeX, 0);
        double radiusY = A(element, attributeY, 0);
        // Both radii must be positive; a circle passes R for both, so it needs only r > 0.
        return radiusX <= 0 || radiusY <= 0 ? null : BuildEllipse(radiusX, radiusY, element);
    }

    private static SvgShape BuildEllipse(double radiusX, double radiusY, SvgElement element)
    {
        double cx = A(element, SvgAttributeNames.Cx, 0);
        double cy = A(element, SvgAttributeNames.Cy, 0);
        double controlX = radiusX * KappaToCirclePath;
        double controlY = radiusY * KappaToCirclePath;
        const int segmentCount = 6;
        List<SvgPathSegment> segments = new(segmentCount);
        CollectionsMarshal.SetCount(segments, segmentCount);
        Span<SvgPathSegment> items = CollectionsMarshal.AsSpan(segments);
        // The path starts at the rightmost point and draws four quarter arcs through (cx, cy+ry),
        // the left point and (cx, cy−ry) back to the start.
        items[0] = SvgPathSegment.Move(cx + radiusX, cy);
        items[1] = SvgPathSegment.Curve(cx + radiusX, cy + controlY, cx + controlX, cy + radiusY, cx, cy + radiusY);
        items[2] = SvgPathSegment.Curve(cx - controlX, cy + radiusY, cx - radiusX, cy + controlY, cx - radiusX, cy);
        items[3] = SvgPathSegment.Curve(cx - radiusX, cy - controlY, cx - controlX, cy - radiusY, cx, cy - radiusY);
        items[4] = SvgPathSegment.Curve(cx + controlX, cy - radiusY, cx + radiusX, cy - controlY, cx + radiusX, cy);
        items[5] = SvgPathSegment.ClosePath;
        return new SvgShape(segments, null, true);
    }

    private static SvgShape? BuildPolyline(SvgElement element, bool close)
    {
        List<(double X, double Y)> points = Points(element.Attribute(SvgAttributeNames.Points));
        // A single point, or none, yields no shape.
        if (points.Count < 2)
            return null;
        List<SvgPathSegment> segments = new(points.Count + 1) { SvgPathSegment.Move(points[0].X, points[0].Y) };
        for (int index = 1; index < points.Count; index++)
            segments.Add(SvgPathSegment.Line(points[index].X, points[index].Y));
        // Only polygon closes its outline; a polyline is left open but is still marked fillable.
        if (close)
            segments.Add(SvgPathSegment.ClosePath);
        return new SvgShape(segments, null, true);
    }

    private static SvgShape? BuildPath(SvgElement element, SvgLimits limits)
    {
        IReadOnlyList<SvgPathSegment> segments = SvgPathParser.Parse(element.Attribute(SvgAttributeNames.PathData), limits.MaxPathSegments);
        // An empty parse, including missing path data, yields null.
        return segments.Count == 0 ? null : new SvgShape(segments, null, true);
    }

    private static List<(double X, double Y)> Points(string? value)
    {
        List<(double, double)> points = [];
        if (string.IsNullOrWhiteSpace(value))
            return points;
        SvgNumberScanner scanner = new(value.AsSpan());
        // Reading stops at the first pair where either number fails, so a trailing odd coordinate
        // is ignored; "0,0 10,5 7" gives two points.
        while (scanner.TryReadNumber(out double x) && scanner.TryReadNumber(out double y))
            points.Add((x, y));
        return points;
    }

    /// <summary>
    /// Every attribute read in this class goes through here, and every caller passes 0 as the
    /// fallback.
    /// </summary>
    private static double A(SvgElement element, string? name, double fallback) => SvgLength.ParseUserUnitsOrDefault(element.Attribute(name), 0, fallback);
}
