namespace AlnoTo.Fonts;

/// <summary>
/// Outline sink that collects the drawn outline as a <see cref="GlyphPath"/>: each MoveTo starts a
/// contour, lines and curves become its segments.
/// </summary>
public sealed class GlyphPathSink : IQuadraticGlyphOutlineSink
{
    private GlyphContour? current;

    /// <summary>The outline drawn so far.</summary>
    public GlyphPath Path { get; } = new();

    public void MoveTo(double x, double y)
    {
        current = new GlyphContour(new GlyphPoint(x, y));
        Path.Contours.Add(current);
    }

    public void LineTo(double x, double y) => Current().Segments.Add(GlyphSegment.Line(new GlyphPoint(x, y)));

    public void QuadraticTo(double cx, double cy, double x, double y) =>
        Current().Segments.Add(GlyphSegment.Quadratic(new GlyphPoint(cx, cy), new GlyphPoint(x, y)));

    public void CurveTo(double x1, double y1, double x2, double y2, double x3, double y3) =>
        Current().Segments.Add(GlyphSegment.Cubic(new GlyphPoint(x1, y1), new GlyphPoint(x2, y2), new GlyphPoint(x3, y3)));

    // A segment drawn before any MoveTo starts its contour at the origin.
    private GlyphContour Current()
    {
        if (current is null) MoveTo(0, 0);
        return current!;
    }
}

/// <summary>
/// Outline sink that flattens the drawn outline into polygons: one point list per contour, in
/// font units, curves split into straight pieces.
/// </summary>
public sealed class GlyphContourSink : IQuadraticGlyphOutlineSink
{
    private List<(double X, double Y)>? current;
    private double lastX, lastY;

    /// <summary>The flattened contours drawn so far.</summary>
    public List<List<(double X, double Y)>> Contours { get; } = new();

    public void MoveTo(double x, double y)
    {
        current = new List<(double X, double Y)> { (x, y) };
        Contours.Add(current);
        lastX = x;
        lastY = y;
    }

    public void LineTo(double x, double y) => Add(x, y);

    public void QuadraticTo(double cx, double cy, double x, double y)
    {
        var (x0, y0) = (lastX, lastY);
        var n = Steps(Math.Abs(cx - x0) + Math.Abs(cy - y0) + Math.Abs(x - cx) + Math.Abs(y - cy));
        for (var i = 1; i <= n; i++)
        {
            var t = (double)i / n;
            var u = 1 - t;
            Add(u * u * x0 + 2 * u * t * cx + t * t * x, u * u * y0 + 2 * u * t * cy + t * t * y);
        }
    }

    public void CurveTo(double x1, double y1, double x2, double y2, double x3, double y3)
    {
        var (x0, y0) = (lastX, lastY);
        var n = Steps(Math.Abs(x1 - x0) + Math.Abs(y1 - y0) + Math.Abs(x2 - x1) + Math.Abs(y2 - y1) + Math.Abs(x3 - x2) + Math.Abs(y3 - y2));
        for (var i = 1; i <= n; i++)
        {
            var t = (double)i / n;
            var u = 1 - t;
            Add(u * u * u * x0 + 3 * u * u * t * x1 + 3 * u * t * t * x2 + t * t * t * x3,
                u * u * u * y0 + 3 * u * u * t * y1 + 3 * u * t * t * y2 + t * t * t * y3);
        }
    }

    // One piece per 4 font units of control polygon, between 2 and 256 pieces.
    private static int Steps(double length) => Math.Clamp((int)Math.Ceiling(length / 4), 2, 256);

    private void Add(double x, double y)
    {
        if (current is null) MoveTo(0, 0);
        current!.Add((x, y));
        lastX = x;
        lastY = y;
    }
}
