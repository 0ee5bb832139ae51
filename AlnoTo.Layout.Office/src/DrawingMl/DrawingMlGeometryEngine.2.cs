/*
 * Loads an embedded catalog of DrawingML preset shape definitions and evaluates one definition at
 * a given shape size into scaled geometry. Evaluate builds a guide table in order: adjust values
 * (live overrides first), then derived guides. Each formula token is resolved through Formula and
 * Resolve against that table and the built-in guides. The text rectangle, connection sites and
 * paths are then resolved against the finished table, with BuildPath and AppendArc turning every
 * drawing command into move, line, cubic or close segments. Flatten later samples those segments
 * into polylines, so any failure in the pipeline surfaces as a null geometry rather than a partial
 * one.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>
/// DrawingML preset-geometry engine.
///
/// Turns the embedded preset-definition catalog (<c>presetShapeDefinitions.xml</c>) into renderable
/// <see cref="DrawingMlShapeGeometry"/>. It reads the <c>avLst</c> defaults and evaluates the
/// <c>gd</c> formula grammar with the built-in guides. It then builds the text rectangle, the
/// connection sites and the paths, with quadratic and arc commands converted to cubic segments.
/// </summary>
public static class DrawingMlGeometryEngine
{
    /// <summary>Catalog preset names.</summary>
    public static IReadOnlyCollection<string> PresetNames { get { return (IReadOnlyCollection<string>)Presets.Value.Keys; } }

    /// <summary>
    /// Raw <c>presetShapeDefinitions.xml</c> definition of a named preset (with its
    /// <c>avLst</c> defaults), or <c>null</c> for an unknown name.
    /// </summary>
    public static XElement Preset(string name)
    {
        XElement definition;
        // The null check comes first because a dictionary lookup with a null key throws instead of
        // returning false.
        return name is null || !Presets.Value.TryGetValue(name, out definition) ? null : definition;
    }

    /// <summary>
    /// Evaluates a definition at a given size. Guides come from <c>avLst</c>, overridden by the
    /// shape's live adjustment values, then from the derived <c>gdLst</c>, and the paths follow.
    /// Returns <c>null</c> when the definition cannot be evaluated.
    /// </summary>
    public static DrawingMlShapeGeometry Evaluate(XElement definition,
                                                  IReadOnlyDictionary<String, Double> overrides,
                                                  Double widthEmu, Double heightEmu,
                                                  OutputScale scale, Double width, Double height)
    {
        // A non-finite, zero or negative size becomes 0, so the built-in guides w, h, wd<n> and so
        // on all resolve to 0 rather than propagating NaN or negative extents.
        Double w = Double.IsFinite(widthEmu) && widthEmu > 0 ? widthEmu : 0;
        Double h = Double.IsFinite(heightEmu) && heightEmu > 0 ? heightEmu : 0;
        Dictionary<String, Double> guides = new Dictionary<String, Double>(StringComparer.Ordinal);
        // This closure reads the shared guides dictionary at call time, so the rect, connection
        // and path lookups below see every guide added by both loops.
        Func<String, Double?> val = token => Resolve(token, guides, w, h);
        // Counts only the derived gdLst guides against MaxGuides.
        Int32 guide = 0;
        // Adjust guides are evaluated in document order, so a later default formula can refer to
        // an earlier adjust name.
        foreach (XElement gd in Children(Child(definition, "avLst"), "gd"))
        {
            String name = Attr(gd, "name");
            // A finite live value replaces the default formula; a missing or non-finite override
            // falls back to evaluating fmla.
            if (overrides is not null && overrides.TryGetValue(name, out Double adjusted) && Double.IsFinite(adjusted))
            {
                guides[name] = adjusted;
            }
            else
            {
                Double? value = Formula(Attr(gd, "fmla"), guides, w, h);
                // One unresolvable default makes the whole definition unusable, so evaluation
                // stops with null.
                if (value is not Double resolved) { return null; }
                guides[name] = resolved;
            }
        }
        foreach (XElement gd in Children(Child(definition, "gdLst"), "gd"))
        {
            // Stops at the 4097th derived guide, bounding the work for an oversized definition.
            if (++guide > MaxGuides) { return null; }
            Double? value = Formula(Attr(gd, "fmla"), guides, w, h);
            if (value is not Double resolved) { return null; }
            // A repeated name overwrites the earlier value, and later formulas see the new one.
            guides[Attr(gd, "name")] = resolved;
        }
        // DrawingML text rect l, t, r, b → rectangle [w × h]
        DrawingMlTextRect textRect = new DrawingMlTextRect(0, 0, w * scale.Shape.X, h * scale.Shape.Y);
        XElement rect = Child(definition, "rect");
        if (rect is not null)
        {
            // A missing edge attribute yields an empty token, which Resolve cannot resolve, so a
            // partial rect makes Evaluate return null.
            Double? left = val(Attr(rect, "l")), top = val(Attr(rect, "t"));
            Double? right = val(Attr(rect, "r")), bottom = val(Attr(rect, "b"));
            if (left is not Double l4 || top is not Double t4 || right is not Double r4 || bottom is not Double b4) { return null; }
            textRect = new DrawingMlTextRect(l4 * scale.Shape.X, t4 * scale.Shape.Y, r4 * scale.Shape.X, b4 * scale.Shape.Y);
        }
        List<DrawingMlConnectionSite> cxns = new List<DrawingMlConnectionSite>();
        foreach (XElement cxn in Children(Child(definition, "cxnLst"), "cxn"))
        {
            XElement pos = Child(cxn, "pos");
            if (val(Attr(cxn, "ang")) is not Double ang || val(Attr(pos, "x")) is not Double cxnX || val(Attr(pos, "y")) is not Double cxnY) { return null; }
            // The angle is in 60000ths of a degree, e.g. 5400000 becomes 90 degrees.
            cxns.Add(new DrawingMlConnectionSite(cxnX * scale.Shape.X, cxnY * scale.Shape.Y, ang / 60000.0));
        }
        List<DrawingMlGeometryPath> paths = new List<DrawingMlGeometryPath>();
        foreach (XElement path in Children(Child(definition, "pathLst"), "path"))
        {
            // The path's own coordinate space; a missing or unparsable w falls back to the shape
            // width in EMU.
            Double? pathW = Number(Attr(path, "w"));
            Double pathWValue;
            if (pathW is not Double pathWVal)
            {
                pathWValue = w;
            }
            else
            {
                pathWValue = pathWVal;
            }
            // A zero or negative declared width also falls back to the shape width.
            Double pathWidth = pathWValue > 0 ? pathWValue : w;
            Double? pathH = Number(Attr(path, "h"));
            Double pathHValue;
            if (pathH is not Double pathHVal)
            {
                pathHValue = h;
            }
            else
            {
                pathHValue = pathHVal;
            }
            Double pathHeight = pathHValue > 0 ? pathHValue : h;
            // Reached only when the fallback shape size is itself 0, so there is no space to scale
            // from; the path is skipped rather than failing the shape.
            if (pathWidth <= 0 || pathHeight <= 0) { continue; }
            // path-space → shape-space scale, then shape-space → media-point scale
            (Double sx, Double sy) = scale.Path(pathWidth, pathHeight);
            // Path coordinates are multiplied by sx and sy, e.g. a path w of 21600 maps its full
            // width onto whatever scale.Path returns for that extent.
            List<DrawingMlSegment> segments = BuildPath(path, val, sx, sy);
            // An unresolvable coordinate or unknown command fails the whole shape; a path with no
            // commands is only dropped.
            if (segments is null) { return null; }
            if (segments.Count == 0) { continue; }
            // A missing fill maps to Normal, and a missing stroke or extrusionOk attribute gives
            // an empty string, which counts as true.
            paths.Add(new DrawingMlGeometryPath(
                segments,
                FillOf(Attr(path, "fill")),
                Attr(path, "stroke") is not "0" and not "false",
                Attr(path, "extrusionOk") is not "0" and not "false"));
        }
        // The geometry carries the caller's output width and height, not the EMU size used for the
        // guides.
        return new DrawingMlShapeGeometry(width, height, paths, textRect, cxns);
    }

    /// <summary>
    /// Flattens a path's segments to polylines given a vertex tolerance in point units
    /// (the output medium's flattening precision). Closed sub-paths are explicit flags.
    /// </summary>
    public static List<(List<(Double X, Double Y)> Points, Boolean Closed)> Flatten(DrawingMlGeometryPath path, Double tolerance)
    {
        // Each entry pairs a polyline with whether a close command ended it.
        List<(List<(Double X, Double Y)>, Boolean)> result = new List<(List<(Double X, Double Y)>, Boolean)>();
        List<(Double X, Double Y)> current = new List<(Double X, Double Y)>();
        void Flush(Boolean closed)
        {
            // Sub-paths of fewer than two points, such as a lone move, are discarded; a fresh list
            // is always started so flushed polylines are never mutated afterwards.
            if (current.Count >= 2) { result.Add((current, closed)); }
            current = new List<(Double X, Double Y)>();
        }
        (Double X, Double Y) pen = (0, 0);
        foreach (DrawingMlSegment seg in path.Segments)
        {
            switch (seg.Kind)
            {
                case DrawingMlSegmentKind.MoveTo:
                    // A move ends the current polyline as open before starting a new one at the
                    // move point.
                    Flush(false);
                    pen = seg.Points[0];
                    current.Add(pen);
                    break;

                case DrawingMlSegmentKind.LineTo:
                    pen = seg.Points[0];
                    current.Add(pen);
                    break;

                case DrawingMlSegmentKind.CubicTo:
                {
                    (Double X, Double Y) c1 = seg.Points[0], c2 = seg.Points[1], end = seg.Points[2];
                    // Both terms are second differences of the control polygon, measuring how far
                    // the curve bends away from its chord.
                    Double control = Math.Sqrt(Sq(pen.X - 2 * c1.X + c2.X) + Sq(pen.Y - 2 * c1.Y + c2.Y));
                    Double end2 = Math.Sqrt(Sq(c1.X - 2 * c2.X + end.X) + Sq(c1.Y - 2 * c2.Y + end.Y));
                    // Steps are ceil(sqrt(0.75 × bend / tolerance)) clamped to 1..512; e.g. bend
                    // 100 and tolerance 0.25 give sqrt(300) ≈ 17.3, so 18 steps. A zero or
                    // negative tolerance is floored at 1e-12, which drives the count to the 512
                    // cap.
                    Int32 steps = (Int32)Math.Clamp(
                        Math.Ceiling(Math.Sqrt(0.75 * Math.Max(control, end2) / Math.Max(tolerance, 1e-12))),
                        1, 512);
                    // Sampling starts at i = 1 because the pen point is already the polyline's
                    // last vertex.
                    for (Int32 i = 1; i <= steps; i++)
                    {
                        Double t = (Double)i / steps, u = 1 - t;
                        current.Add((u * u * u * pen.X + 3 * u * u * t * c1.X + 3 * u * t * t * c2.X + t * t * t * end.X,
                                     u * u * u * pen.Y + 3 * u * u * t * c1.Y + 3 * u * t * t * c2.Y + t * t * t * end.Y));
                    }
                    // The final sample is replaced by the exact end point so rounding in the cubic
                    // sum cannot leave a gap before the next segment.
                    current[current.Count - 1] = end;
                    pen = end;
                    break;
                }

                case DrawingMlSegmentKind.Close:
                {
                    (Double X, Double Y) start = current.Count > 0 ? current[0] : pen;
                    Flush(true);
                    pen = start;
                    break;
                }
            }
        }
        // A trailing sub-path without a close command is kept as open.
        Flush(false);
        return result;
    }

    /// <summary>Scale from path guide space → shape points, scale from shape points → media points.</summary>
    public readonly record struct OutputScale(Func<Double, Double, (Double X, Double Y)> Path, (Double X, Double Y) Shape);

    /// <summary>
    /// 12700 EMU per point, i.e. 914400 per inch over 72 points.
    /// </summary>
    public const Double EmuPerPoint = 12700.0;
    /// <summary>
    /// One full turn in the 60000ths-of-a-degree units used by angle guides, 21,600,000.
    /// </summary>
    const Double FullCircle = 360.0 * 60000;
    const String ResourceName = "AlnoTo.Layout.Office.DrawingMl.presetShapeDefinitions.xml";
    /// <summary>
    /// Upper bound on derived guides evaluated per definition.
    /// </summary>
    const Int32 MaxGuides = 4096;

    /// <summary>
    /// The catalog is parsed once, on first use of PresetNames or Preset.
    /// </summary>
    static readonly Lazy<IReadOnlyDictionary<String, XElement>> Presets =
        new Lazy<IReadOnlyDictionary<String, XElement>>(LoadPresets);

    /// <summary>
    /// Draw-path builder. Scales path-space points to the output (<paramref name="sx"/> horizontal,
    /// <paramref name="sy"/> vertical) and converts quadBezTo and arcTo to cubic segments.
    /// Returns <c>null</c> if a formula can't be resolved or a command is unknown.
    /// </summary>
    private static List<DrawingMlSegment> BuildPath(XElement path, Func<String, Double?> val,
                                                    Double sx, Double sy)
    {
        (Double X, Double Y) Point((Double X, Double Y) p) => (p.X * sx, p.Y * sy);
        (Double X, Double Y)?[] Points(XElement e) => Children(e, "pt").Select(pt => val(Attr(pt, "x")) is { } x && val(Attr(pt, "y")) is { } y ? ((Double X, Double Y)?)(x, y) : null).ToArray();

        // Pen and start stay in path guide space; only emitted points go through Point, so later
        // relative steps such as arcs use unscaled coordinates.
        List<DrawingMlSegment> segments = new List<DrawingMlSegment>();
        (Double X, Double Y) pen = (0, 0), start = (0, 0);
        // Whether a sub-path is in progress; drawing commands need one.
        Boolean open = false;
        // Inserts a move at the current pen when a drawing command comes first or follows a close,
        // so the output always opens each sub-path with MoveTo.
        void MoveImplied()
        {
            if (!open)
            {
                segments.Add(new DrawingMlSegment(DrawingMlSegmentKind.MoveTo, new[] { Point(pen) }));
                start = pen;
                open = true;
            }
        }

        // Every child element is treated as a command, so any element name not handled below fails
        // the path.
        foreach (XElement command in path.Elements())
        {
            (Double X, Double Y)?[] raw = Points(command);
            // Any point with an unresolvable coordinate fails the path; commands without pt
            // children, such as arcTo and close, pass with an empty array.
            if (raw.Length > 0 && raw.Any(p => p is null)) { return null; }
            (Double X, Double Y)[] points = raw.Select(p => p!.Value).ToArray();
            switch (command.Name.LocalName)
            {
                case "moveTo":
                    if (points.Length != 1) { return null; }
                    pen = points[0]; start = pen; open = true;
                    segments.Add(new DrawingMlSegment(DrawingMlSegmentKind.MoveTo, new[] { Point(pen) }));
                    break;

                case "lnTo":
                    if (points.Length != 1) { return null; }
                    MoveImplied(); pen = points[0];
                    segments.Add(new DrawingMlSegment(DrawingMlSegmentKind.LineTo, new[] { Point(pen) }));
                    break;

                case "cubicBezTo":
                    if (points.Length != 3) { return null; }
                    MoveImplied();
                    segments.Add(new DrawingMlSegment(DrawingMlSegmentKind.CubicTo,
                        new[] { Point(points[0]), Point(points[1]), Point(points[2]) }));
                    pen = points[2];
                    break;

                case "quadBezTo":
                    if (points.Length != 2) { return null; }
                    MoveImplied();
                    {
                        (Double X, Double Y) control = points[0], end = points[1];
                        (Double X, Double Y) c1 = (pen.X + 2.0 / 3 * (control.X - pen.X), pen.Y + 2.0 / 3 * (control.Y - pen.Y));
                        (Double X, Double Y) c2 = (end.X + 2.0 / 3 * (control.X - end.X), end.Y + 2.0 / 3 * (control.Y - end.Y));
                        segments.Add(new DrawingMlSegment(DrawingMlSegmentKind.CubicTo, new[] { Point(c1), Point(c2), Point(end) }));
                        pen = end;
                    }
                    break;

                case "arcTo":
                    // The arc has no end point of its own: it starts at the current pen, which is
                    // taken to lie on the ellipse at stAng.
                    if (val(Attr(command, "wR")) is not { } arcWR || val(Attr(command, "hR")) is not { } arcHR ||
                        val(Attr(command, "stAng")) is not { } startRaw || val(Attr(command, "swAng")) is not { } swingRaw) { return null; }
                    MoveImplied();
                    // Point is passed so the cubic pieces are scaled for output while the returned
                    // pen stays in guide space.
                    pen = AppendArc(segments, pen, arcWR, arcHR, startRaw, swingRaw, Point);
                    break;

                case "close":
                    // A close with no open sub-path adds nothing, so repeated closes produce a
                    // single Close segment.
                    if (!open) { continue; }
                    segments.Add(new DrawingMlSegment(DrawingMlSegmentKind.Close, Array.Empty<(Double, Double)>()));
                    pen = start; open = false;
                    break;

                default:
                    return null;
            }
        }
        return segments;
    }

    /// <summary>Appends cubic pieces of at most 90° for a guide-space ellipse arc and returns the new pen.</summary>
    private static (Double X, Double Y) AppendArc(List<DrawingMlSegment> segments, (Double X, Double Y) pen,
                                                 Double wR, Double hR, Double stAng, Double swAng,
                                                 Func<(Double X, Double Y), (Double X, Double Y)> output)
    {
        // Both angles convert from 60000ths of a degree to radians; the second is the absolute end
        // angle, start plus sweep.
        Double startRad = stAng / 60000.0 * Math.PI / 180, swingRad = (stAng + swAng) / 60000.0 * Math.PI / 180;
        // DrawingML angles are visual angles on the ellipse, so both ends are mapped to parametric
        // angles before sampling.
        Double a0 = Parametric(startRad, wR, hR);
        Double delta = Parametric(swingRad, wR, hR) - a0;
        // A sweep of a full turn or more can map to nearly the same parametric angle at both ends,
        // so the difference can fall short of a turn. It is then raised to one full turn in the
        // sweep's direction.
        if (Math.Abs(swAng) >= FullCircle && Math.Abs(delta) < 2 * Math.PI) { delta = Math.Sign(swAng) * 2 * Math.PI; }
        // The centre is placed so that the pen lies on the ellipse at parametric angle a0.
        Double cx = pen.X - wR * Math.Cos(a0), cy = pen.Y - hR * Math.Sin(a0);
        // A zero sweep adds no segments and leaves the pen where it was.
        if (delta == 0) { return pen; }
        (Double X, Double Y) At(Double t) => (cx + wR * Math.Cos(t), cy + hR * Math.Sin(t));
        // One piece per 90 degrees, capped at 8; the 1e-9 keeps an exact quarter turn at one piece
        // instead of two, e.g. 180 degrees gives 2 pieces and 270 gives 3.
        Int32 pieces = (Int32)Math.Clamp(Math.Ceiling(Math.Abs(delta) / (Math.PI / 2) - 1e-9), 1, 8);
        // k = 4/3·tan(step/4) is the usual cubic arc handle length; a quarter turn gives about
        // 0.5523 of the radius.
        Double step = delta / pieces, k = 4.0 / 3 * Math.Tan(step / 4);

        Double t0 = a0;
        (Double X, Double Y) penAt = pen;
        for (Int32 index = 0; index < pieces; index++)
        {
            Double t1 = t0 + step;
            (Double X, Double Y) q = At(t1);
            (Double X, Double Y) c1 = (penAt.X - k * wR * Math.Sin(t0), penAt.Y + k * hR * Math.Cos(t0));
            (Double X, Double Y) c2 = (q.X + k * wR * Math.Sin(t1), q.Y - k * hR * Math.Cos(t1));
            segments.Add(new DrawingMlSegment(DrawingMlSegmentKind.CubicTo, new[] { output(c1), output(c2), output(q) }));
            // Each piece begins at the previous piece's exact end point, so the pieces join
            // without gaps.
            penAt = q;
            t0 = t1;
        }
        return penAt;
    }

    /// <summary>Maps a visual ellipse angle to its parametric angle, kept within the same turn.</summary>
    private static Double Parametric(Double visual, Double wR, Double hR)
    {
        // A zero radius leaves the angle unchanged instead of calling Atan2 with a zero term.
        if (wR == 0 || hR == 0) { return visual; }
        // For the point at visual angle θ, tan t = (wR/hR)·tan θ; e.g. θ = 45°, wR = 2, hR = 1
        // gives t = atan 2 ≈ 63.4°.
        Double parametric = Math.Atan2(wR * Math.Sin(visual), hR * Math.Cos(visual));
        // Atan2 returns a value in −π..π, so whole turns are added to bring the result nearest the
        // visual angle, keeping sweeps past 180 degrees in the right turn.
        return parametric + (2 * Math.PI) * Math.Round((visual - parametric) / (2 * Math.PI));
    }

    /// <summary>
    /// Evaluates a guide formula (operator followed by its arguments). Returns <c>null</c> for an
    /// unknown operator, a wrong argument count, an unresolved argument or a non-finite result.
    /// </summary>
    public static Double? Formula(String formula, IReadOnlyDictionary<String, Double> guides, Double w, Double h)
    {
        // An empty or all-space formula, including one from a missing fmla attribute, yields null.
        String[] tokens = formula.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0) { return null; }
        Double[] input = new Double[tokens.Length - 1];
        for (Int32 index = 1; index < tokens.Length; index++)
        {
            // Arguments are resolved in order, and any unresolvable token fails the whole formula.
            Double? value = Resolve(tokens[index], guides, w, h);
            if (value is null) { return null; }
            input[index - 1] = value.Value;
        }
        Int32 arity = Arity(tokens[0]);
        // Surplus arguments beyond the operator's arity are dropped, e.g. "+- a b c d" uses only
        // a, b and c; too few arguments fail the guards below.
        if (arity > 0 && input.Length > arity) { input = input[..arity]; }

        // A zero divisor yields 0 rather than infinity.
        static Double Div(Double top, Double bottom) => bottom == 0 ? 0 : top / bottom;
        static Double Rad(Double angle) => angle / 60000.0 * Math.PI / 180;
        // at2 takes x then y and returns 60000ths of a degree; cat2 and sat2 scale their first
        // argument by the cosine or sine of atan2(z, y); mod is a three-term vector length; pin
        // clamps its middle argument between the first and third; ?: picks the second argument
        // only when the first is strictly positive; sqrt of a negative is null.
        Double? result = tokens[0] switch
        {
            "val" when input.Length == 1 => input[0],
            "*/" when input.Length == 3 => Div(input[0] * input[1], input[2]),
            "+-" when input.Length == 3 => input[0] + input[1] - input[2],
            "+/" when input.Length == 3 => Div(input[0] + input[1], input[2]),
            "?:" when input.Length == 3 => input[0] > 0 ? input[1] : input[2],
            "abs" when input.Length == 1 => Math.Abs(input[0]),
            "at2" when input.Length == 2 => Math.Atan2(input[1], input[0]) * 180.0 / Math.PI * 60000.0,
            "cat2" when input.Length == 3 => input[0] * Math.Cos(Math.Atan2(input[2], input[1])),
            "cos" when input.Length == 2 => input[0] * Math.Cos(Rad(input[1])),
            "max" when input.Length == 2 => Math.Max(input[0], input[1]),
            "min" when input.Length == 2 => Math.Min(input[0], input[1]),
            "mod" when input.Length == 3 => Math.Sqrt(input[0] * input[0] + input[1] * input[1] + input[2] * input[2]),
            "pin" when input.Length == 3 => input[1] < input[0] ? input[0] : input[1] > input[2] ? input[2] : input[1],
            "sat2" when input.Length == 3 => input[0] * Math.Sin(Math.Atan2(input[2], input[1])),
            "sin" when input.Length == 2 => input[0] * Math.Sin(Rad(input[1])),
            "sqrt" when input.Length == 1 => input[0] < 0 ? null : Math.Sqrt(input[0]),
            "tan" when input.Length == 2 => input[0] * Math.Tan(Rad(input[1])),
            _ => null,
        };
        // Rejects NaN and infinities, e.g. tan near 90 degrees.
        return result is Double finite && Double.IsFinite(finite) ? finite : null;
    }

    /// <summary>
    /// An arity of 0 marks an unknown operator and disables argument trimming.
    /// </summary>
    private static Int32 Arity(String op) => op switch
    {
        "val" or "abs" or "sqrt" => 1,
        "at2" or "cos" or "max" or "min" or "sin" or "tan" => 2,
        "mod" or "pin" or "sat2" or "cat2" or "*/" or "+-" or "+/" or "?:" => 3,
        _ => 0,
    };

    /// <summary>
    /// Resolves a formula token: literal number, previously-computed guide, or a built-in guide
    /// (<c>w/h</c>, <c>l/t/r/b</c>, <c>hc/vc</c>, <c>ss/ls</c>, <c>wd&lt;n&gt;</c>, <c>hd&lt;n&gt;</c>,
    /// <c>ssd&lt;n&gt;</c> and the angle guides <c>[k]cd&lt;n&gt;</c>).
    /// </summary>
    public static Double? Resolve(String token, IReadOnlyDictionary<String, Double> guides, Double w, Double h)
    {
        // Literals are tried first, then computed guides, so a defined guide named like a
        // built-in, such as w, shadows the built-in.
        if (Number(token) is Double literal) { return literal; }
        if (guides.TryGetValue(token, out Double value)) { return value; }
        // s is the short side and l the long side.
        Double cx = w / 2, cy = h / 2, s = Math.Min(w, h), l = Math.Max(w, h);
        switch (token)
        {
            case "w": return w;
            case "h": return h;
            // The shape box always starts at the origin.
            case "l": case "t": return 0;
            case "r": return w;
            case "b": return h;
            case "hc": return cx;
            case "vc": return cy;
            case "ss": return s;
            case "ls": return l;
        }
        // Divided guides wd<n>, hd<n>, ssd<n>.
        if (Divisor(token, "wd") is Int32 wd) { return w / wd; }
        // Divisor rejects a zero or missing number, so these divisions never divide by zero; e.g.
        // hd4 with height 800 gives 200.
        if (Divisor(token, "hd") is Int32 hd) { return h / hd; }
        if (Divisor(token, "ssd") is Int32 ssd) { return s / ssd; }
        // Angle guides [k]cd<n>: k full circles divided by n.
        Int32 cdAt = token.IndexOf("cd", StringComparison.Ordinal);
        // The first "cd" splits the token into a multiplier and a divisor, e.g. 3cd4 gives 3 ×
        // 21,600,000 / 4 = 16,200,000 (270 degrees) and cd8 gives 2,700,000 (45 degrees).
        if (cdAt >= 0)
        {
            if (Divisor(token.Substring(cdAt), "cd") is Int32 cd)
            {
                // A prefix that is not plain digits parses as 0 and is rejected below.
                Int32 multiple = cdAt == 0 ? 1 : Int32.TryParse(token.Substring(0, cdAt), NumberStyles.None, CultureInfo.InvariantCulture, out Int32 k) ? k : 0;
                if (multiple <= 0) { return null; }
                return FullCircle * multiple / cd;
            }
        }
        return null;
    }

    /// <summary>
    /// Parses a guide name like <c>&quot;wd6&quot;</c> to its divisor (6). Returns <c>null</c> if
    /// it is not the prefix followed by a positive integer.
    /// </summary>
    private static Int32? Divisor(String token, String prefix)
    {
        // NumberStyles.None allows only digits, so signs, spaces and decimal points all fail, as
        // does a bare prefix with no number.
        if (!token.StartsWith(prefix, StringComparison.Ordinal) || token.Length <= prefix.Length ||
            !Int32.TryParse(token.AsSpan(prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out Int32 value) || value <= 0) { return null; }
        return value;
    }

    /// <summary>
    /// A missing or unrecognised fill value falls back to Normal.
    /// </summary>
    private static DrawingMlPathFill FillOf(String raw) => raw switch
    {
        "none" => DrawingMlPathFill.None,
        "lighten" => DrawingMlPathFill.Lighten,
        "lightenLess" => DrawingMlPathFill.LightenLess,
        "darken" => DrawingMlPathFill.Darken,
        "darkenLess" => DrawingMlPathFill.DarkenLess,
        _ => DrawingMlPathFill.Normal,
    };

    /// <summary>Loads the embedded definition catalog keyed by preset name.</summary>
    private static IReadOnlyDictionary<String, XElement> LoadPresets()
    {
        // An absent resource leaves the catalog empty, so every Preset lookup returns null and
        // PresetNames is empty.
        Dictionary<String, XElement> presets = new Dictionary<String, XElement>(StringComparer.Ordinal);
        using Stream stream = typeof(DrawingMlGeometryEngine).Assembly.GetManifestResourceStream(ResourceName);
        if (stream is null) { return presets; }
        // With DtdProcessing.Prohibit, a document type declaration in the resource makes loading
        // throw an XmlException.
        XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        using XmlReader reader = XmlReader.Create(stream, settings);
        foreach (XElement entry in XElement.Load(reader).Elements())
        {
            // Each root child is keyed by its local name; a repeated name keeps the later entry.
            presets[entry.Name.LocalName] = entry;
        }
        return presets;
    }

    private static Double Sq(Double v) => v * v;

    private static Double? Number(String raw)
    {
        // The first-character test rejects tokens that TryParse would otherwise accept, such as
        // ones with leading spaces or names like NaN and Infinity, so guide names fall through to
        // lookup; exponents such as 1e3 still parse.
        if (raw.Length == 0 || (!Char.IsDigit(raw[0]) && raw[0] != '+' && raw[0] != '-' && raw[0] != '.') ||
            !Double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out Double value) || !Double.IsFinite(value)) { return null; }
        return value;
    }
    /// <summary>
    /// Matches by local name, ignoring namespaces; a null element or missing attribute yields an
    /// empty string, never null.
    /// </summary>
    private static String Attr(XElement element, String localName) =>
        element?.Attributes().FirstOrDefault(a => a.Name.LocalName == localName)?.Value ?? String.Empty;
    /// <summary>
    /// A null parent yields null, so chained lookups on absent elements do not throw.
    /// </summary>
    private static XElement Child(XElement parent, String localName) => parent?.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
    /// <summary>
    /// A null parent yields an empty sequence, so loops over absent lists simply do nothing.
    /// </summary>
    private static IEnumerable<XElement> Children(XElement parent, String localName) => parent?.Elements().Where(e => e.Name.LocalName == localName) ?? Array.Empty<XElement>();
}
