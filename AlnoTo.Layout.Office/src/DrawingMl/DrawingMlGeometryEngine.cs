/*
 * Turns a DrawingML shape definition into scaled path segments, a text rectangle and connection
 * sites, and flattens those segments into polylines. Evaluate fills one guide dictionary in
 * document order, adjustment values first and then the guide list, so each formula sees only
 * guides defined before it; the same dictionary then resolves the rectangle, site and path
 * coordinates. Path walks each path's commands in definition units, turns quadratic curves and
 * arcs into cubics through Arc, and scales points only on output. An unresolved value makes the
 * whole evaluation return null rather than a partial shape.
 */
using System.IO;
using System.Xml.Linq;

namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>
/// Evaluates <c>a:prstGeom</c> and <c>a:custGeom</c> definitions, including <c>format</c>, text rectangles and
/// connection sites.
/// </summary>
public static partial class DrawingMlGeometryEngine
{
    public const double EmuPerPoint = 12700d;
    /// <summary>
    /// A full turn in 60000ths of a degree, 360 × 60,000.
    /// </summary>
    private const double FullCircle = 21_600_000d;
    /// <summary>
    /// Evaluate rejects a definition whose guide list has more than this many entries.
    /// </summary>
    private const int MaximumFormulaSteps = 4096;
    private const int MaximumCurveSegments = 512;
    /// <summary>
    /// Subtracted before rounding up the quarter-turn count, so a 90° sweep that computes as
    /// 1.0000000001 quarters still needs one cubic, not two.
    /// </summary>
    private const double ArcTolerance = 1e-9;

    /// <summary>Returns the names of the embedded preset definitions.</summary>
    public static IReadOnlyCollection<string> PresetNames => (IReadOnlyCollection<string>)Presets.Value.Keys;

    /// <summary>Returns one preset definition element or <see langword="null"/>.</summary>
    public static XElement? Preset(string? name)
        => name is not null && Presets.Value.TryGetValue(name, out var e) ? e : null;

    /// <summary>
    /// Evaluates a geometry definition at the given shape size with optional adjustment overrides. Returns
    /// <see langword="null"/> when a formula, rectangle, connection site or path cannot be resolved.
    /// </summary>
    public static DrawingMlShapeGeometry? Evaluate(XElement definition,
        IReadOnlyDictionary<string, double>? overrides, double widthEmu, double heightEmu, OutputScale scale,
        double width, double height)
    {
        // A non-finite, zero or negative size becomes 0, so formulas see 0 for w, h and the values
        // derived from them.
        var wEmu = double.IsFinite(widthEmu) && widthEmu > 0 ? widthEmu : 0;
        var hEmu = double.IsFinite(heightEmu) && heightEmu > 0 ? heightEmu : 0;
        var g = new Dictionary<string, double>(StringComparer.Ordinal);
        double? Res(string t) => Resolve(t, g, wEmu, hEmu);
        foreach (var a in Elements(Child(definition, "avLst"), "gd")) {
            var name = Attr(a, "name");
            // A finite override replaces the adjustment's own formula; otherwise that formula must
            // evaluate or the whole result is null.
            if (overrides is not null && overrides.TryGetValue(name, out var ov) && double.IsFinite(ov)) g[name] = ov;
            else if (Formula(Attr(a, "fmla"), g, wEmu, hEmu) is { } d) g[name] = d; else return null;
        }
        var steps = 0;
        foreach (var gd in Elements(Child(definition, "gdLst"), "gd")) {
            // The counter is checked before each formula, so a list of 4,097 guides fails even if
            // every one resolves.
            if (++steps > MaximumFormulaSteps || Formula(Attr(gd, "fmla"), g, wEmu, hEmu) is not { } value) return null;
            g[Attr(gd, "name")] = value;
        }
        var text = new DrawingMlTextRect(0, 0, wEmu * scale.Shape.X, hEmu * scale.Shape.Y);
        if (Child(definition, "rect") is { } r) {
            if (Res(Attr(r, "l")) is not { } l || Res(Attr(r, "t")) is not { } t || Res(Attr(r, "r")) is not { } rr
                || Res(Attr(r, "b")) is not { } b) return null;
            text = new DrawingMlTextRect(l * scale.Shape.X, t * scale.Shape.Y, rr * scale.Shape.X,
                b * scale.Shape.Y);
        }
        var sites = new List<DrawingMlConnectionSite>();
        foreach (var c in Elements(Child(definition, "cxnLst"), "cxn")) {
            var p = Child(c, "pos");
            if (Res(Attr(c, "ang")) is not { } ang || Res(Attr(p, "x")) is not { } x
                || Res(Attr(p, "y")) is not { } y) return null;
            // Connection angles are converted from 60000ths of a degree to degrees, e.g. 5400000
            // gives 90.
            sites.Add(new DrawingMlConnectionSite(x * scale.Shape.X, y * scale.Shape.Y, ang / 60_000d));
        }
        var paths = new List<DrawingMlGeometryPath>();
        foreach (var p in Elements(Child(definition, "pathLst"), "path")) {
            // The path's own size wins when positive; otherwise the shape EMU size is used.
            var reportedW = ParseDouble(Attr(p, "w")) is { } pathWidth && pathWidth > 0 ? pathWidth : wEmu;
            var reportedH = ParseDouble(Attr(p, "h")) is { } pathHeight && pathHeight > 0 ? pathHeight : hEmu;
            if (reportedW <= 0 || reportedH <= 0) continue;
            // Guides and coordinates are still resolved at the shape's EMU size; the path's own
            // size only selects the output factors from the caller's function.
            var pathScale = scale.Path(reportedW, reportedH);
            if (Path(p, Res, pathScale.X, pathScale.Y) is not { } segments) return null;
            if (segments.Count == 0) continue;
            // Stroke and extrusion stay on unless the attribute is literally false or 0; an
            // unknown fill value means normal fill.
            paths.Add(new DrawingMlGeometryPath(segments, PathFill(Attr(p, "fill")),
                Attr(p, "stroke") is not ("false" or "0"), Attr(p, "extrusionOk") is not ("false" or "0")));
        }
        // The width and height arguments are passed through unchanged and take no part in the
        // calculation above.
        return new DrawingMlShapeGeometry(width, height, paths, text, sites);
    }

    /// <summary>Flattens cubic Bezier segments with a deterministic output-unit tolerance and pen continuity.</summary>
    public static List<(List<(double X, double Y)> Points, bool Closed)> Flatten(
        DrawingMlGeometryPath path, double tolerance)
    {
        var contours = new List<(List<(double X, double Y)> Points, bool Close)>();
        var current = new List<(double X, double Y)>();
        (double X, double Y) pen = (0, 0);
        // A contour with fewer than two points is discarded, so a lone moveTo or a close right
        // after one produces nothing.
        void Flush(bool close)
        {
            if (current.Count >= 2) contours.Add((current, close));
            current = [];
        }
        foreach (var s in path.Segments) switch (s.Kind) {
            case DrawingMlSegmentKind.MoveTo: Flush(false); pen = s.Points[0]; current.Add(pen); break;
            case DrawingMlSegmentKind.LineTo: pen = s.Points[0]; current.Add(pen); break;
            case DrawingMlSegmentKind.CubicTo:
                var (c1, c2, end) = (s.Points[0], s.Points[1], s.Points[2]);
                // These are the second differences of the control polygon, which measure how much
                // the curve bends; both are zero when the control points lie evenly on a line.
                var first = Math.Sqrt(Squared(pen.X - 2 * c1.X + c2.X) + Squared(pen.Y - 2 * c1.Y + c2.Y));
                var second = Math.Sqrt(Squared(c1.X - 2 * c2.X + end.X) + Squared(c1.Y - 2 * c2.Y + end.Y));
                // The error of N equal parameter steps is bounded by 3/4 of the largest second difference over N^2.
                var segmentsCount = (int)Math.Clamp(Math.Ceiling(Math.Sqrt(
                    0.75 * Math.Max(first, second)
                    / Math.Max(tolerance, 1e-12))), 1, MaximumCurveSegments);
                // With tolerance 0.25 and a largest difference of 100, the step count is
                // ceil(sqrt(0.75·100/0.25)) = ceil(17.32) = 18. A straight cubic gives one step, a
                // tolerance of zero or less counts as 1e-12, and the count never exceeds 512.
                // Sampling starts at t = 1/N because the pen point is already in the contour.
                for (var i = 1; i <= segmentsCount; i++) {
                    var t = (double)i / segmentsCount; var u = 1 - t;
                    current.Add((u * u * u * pen.X + 3 * u * u * t * c1.X + 3 * u * t * t * c2.X + t * t * t * end.X,
                        u * u * u * pen.Y + 3 * u * u * t * c1.Y + 3 * u * t * t * c2.Y + t * t * t * end.Y));
                }

                // The last sample is pinned to the exact end point so that the next segment starts
                // where this one stopped.
                current[^1] = end; pen = end; break;
            case DrawingMlSegmentKind.Close:
                // The pen returns to the contour's first point, or stays where it is if the
                // contour is empty.
                var start = current.Count > 0 ? current[0] : pen;
                Flush(true);
                pen = start; break;
        }
        Flush(false);
        return contours;
    }

    /// <summary>
    /// Returns null on an unresolved point, a command with the wrong number of points or an unknown
    /// element. Points are tracked in definition units and scaled only through P.
    /// </summary>
    private static List<DrawingMlSegment>? Path(XElement e, Func<string, double?> resolve, double sx, double sy)
    {
        var segments = new List<DrawingMlSegment>();
        // Current and subpath-start points both begin at the origin before the first command.
        (double X, double Y) pen = (0, 0), start = (0, 0);
        // This is false before the first moveTo and after each close, so the next drawing command
        // first emits a moveTo at the pen.
        bool started = false;
        (double X, double Y) P((double x, double y) p) => (p.x * sx, p.y * sy);
        void OpenStart() { if (!started) { segments.Add(new DrawingMlSegment(DrawingMlSegmentKind.MoveTo, [P(pen)])); start = pen; started = true; } }

        foreach (var c in e.Elements()) {
            var values = new List<(double X, double Y)>();
            foreach (var pt in Elements(c, "pt")) {
                if (resolve(Attr(pt, "x")) is not { } x || resolve(Attr(pt, "y")) is not { } y) return null;
                values.Add((x, y));
            }
            switch (c.Name.LocalName) {
                case "moveTo" when values.Count == 1: pen = values[0]; start = pen; started = true; segments.Add(new(DrawingMlSegmentKind.MoveTo, [P(pen)])); break;
                case "lnTo" when values.Count == 1: OpenStart(); pen = values[0]; segments.Add(new(DrawingMlSegmentKind.LineTo, [P(pen)])); break;
                case "cubicBezTo" when values.Count == 3: OpenStart(); segments.Add(new(DrawingMlSegmentKind.CubicTo, [P(values[0]), P(values[1]), P(values[2])])); pen = values[2]; break;
                case "quadBezTo" when values.Count == 2:
                    // DrawingML stores quadratic points c and end. One cubic is exactly equivalent and deterministic.
                    OpenStart();
                    var (quad, end) = (values[0], values[1]);
                    // Degree elevation places each cubic control point two thirds of the way from
                    // an end toward the quadratic control; e.g. pen (0,0), control (3,0) and end
                    // (3,3) give (2,0) and (3,1).
                    var c1 = (pen.X + 2.0 / 3 * (quad.X - pen.X), pen.Y + 2.0 / 3 * (quad.Y - pen.Y));
                    var c2 = (end.X + 2.0 / 3 * (quad.X - end.X), end.Y + 2.0 / 3 * (quad.Y - end.Y));
                    segments.Add(new(DrawingMlSegmentKind.CubicTo, [P(c1), P(c2), P(end)])); pen = end; break;
                case "arcTo":
                    if (resolve(Attr(c, "wR")) is not { } rx || resolve(Attr(c, "hR")) is not { } ry || resolve(Attr(c, "stAng")) is not { } st
                        || resolve(Attr(c, "swAng")) is not { } sw) return null;
                    OpenStart(); pen = Arc(segments, pen, rx, ry, st, sw, P); break;
                case "close":
                    if (!started) break;
                    segments.Add(new(DrawingMlSegmentKind.Close, []));
                    pen = start; started = false; break;
                // Any other element, or a known command with the wrong number of points, rejects
                // the whole path.
                default:
                    return null;
            }
        }
        return segments;
    }

    /// <summary>
    /// Appends the arc as cubics and returns the new pen in definition units. Here a and b are the
    /// radii, start and sweep are in 60000ths of a degree, and output scales each emitted point.
    /// </summary>
    private static (double X, double Y) Arc(List<DrawingMlSegment> segments, (double X, double Y) pen,
        double a, double b, double start, double sweep,
        Func<(double X, double Y), (double X, double Y)> output)
    {
        // Authored angles are measured on a circle and mapped onto the parametric angle of the ellipse.
        var s = start / 60_000d * Math.PI / 180;
        var e = (start + sweep) / 60_000d * Math.PI / 180;
        double Aspect(double angle, double u, double v)
        {
            if (u == 0 || v == 0) return angle;
            var adjusted = Math.Atan2(u * Math.Sin(angle), v * Math.Cos(angle));
            // Atan2 returns a value in (−π, π], and adding the nearest whole number of turns keeps
            // the mapped angle on the same turn as the authored one, so long sweeps keep their
            // length and sign.
            return adjusted + 2 * Math.PI * Math.Round((angle - adjusted) / (2 * Math.PI));
        }
        var startAngle = Aspect(s, a, b);
        var d = Aspect(e, a, b) - startAngle;
        // Sweeps of a full turn or more that map short of one turn are raised to exactly one turn
        // in the sweep's direction; longer ones keep their length.
        if (Math.Abs(sweep) >= FullCircle && Math.Abs(d) < 2 * Math.PI) d = Math.Sign(sweep) * 2 * Math.PI;
        // The pen lies on the ellipse at the start angle; the centre follows from it.
        var cx = pen.X - a * Math.Cos(startAngle);
        var cy = pen.Y - b * Math.Sin(startAngle);
        (double X, double Y) PointAt(double r) => (cx + a * Math.Cos(r), cy + b * Math.Sin(r));
        if (d == 0) return pen;
        // One cubic per started quarter turn, at most eight.
        var n = (int)Math.Clamp(Math.Ceiling(Math.Abs(d) / (Math.PI / 2) - ArcTolerance), 1, 8);
        var current = pen;
        var st = startAngle;
        var k = d / n;
        // This is the tangent length of the standard cubic arc fit, about 0.5523 of the radius for
        // a quarter turn.
        var length = 4.0 / 3 * Math.Tan(k / 4);
        for (var i = 0; i < n; i++) {
            var end = st + k;
            var p = PointAt(end);
            // Control points leave each end along the ellipse tangent (−a·sin θ, b·cos θ), scaled
            // by that length. The first step starts from the pen, which lies on the ellipse by
            // construction.
            var d1 = (current.X - length * a * Math.Sin(st), current.Y + length * b * Math.Cos(st));
            var d2 = (p.X + length * a * Math.Sin(end), p.Y - length * b * Math.Cos(end));
            segments.Add(new DrawingMlSegment(DrawingMlSegmentKind.CubicTo, [output(d1), output(d2), output(p)])); current = p;
            st = end;
        }
        return current;
    }
}
