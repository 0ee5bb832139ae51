using AlnoTo.Grafik;

namespace AlnoTo.Layout.Svg;

// ╔════════════════════════════════════════════════════════════════════════════════╗
// ║  Verlauf des SvgGrafen.                                                        ║
// ╚════════════════════════════════════════════════════════════════════════════════╝
/// <summary>Ein ausgewerteter <c>linearGradient</c>/<c>radialGradient</c> mit aufgelösten Stopps und Referenzvererbung.</summary>
public sealed partial class SvgGradient
{
    private readonly bool radial; private readonly IReadOnlyList<SvgGradientStop> stops;
    private readonly bool objectBoundingBox; private readonly SvgMatrix gradientTransform;
    private readonly SvgSpreadMethod spread;
    // Linear (x1,y1,x2,y2; Radial: cx,cy,r,fx,fy), je Attribut entlang der href-Kette aufgelöst:
    // https://www.w3.org/TR/SVG11/pservers.html#LinearGradientElement
    // https://www.w3.org/TR/SVG11/pservers.html#RadialGradientElement
    private readonly string? x1, y1, x2, y2; private readonly string? cx, cy, rr, fx, fy;

    /// <summary>
    /// Bounds both the href chain and the currentColor walk through ancestors.
    /// </summary>
    private const int MaxChainLength = 32;
    /// <summary>
    /// More tiles would multiply the stop count. Past this limit the shading falls back to pad.
    /// </summary>
    private const int MaxTiles = 64;

    private SvgGradient(bool radial, IReadOnlyList<SvgGradientStop> stops, bool objectBoundingBox, SvgMatrix gradientTransform, SvgSpreadMethod spread,
        string? x1, string? y1, string? x2, string? y2, string? cx, string? cy, string? rr, string? fx, string? fy)
    { this.radial = radial; this.stops = stops; this.objectBoundingBox = objectBoundingBox; this.gradientTransform = gradientTransform; this.spread = spread;
      this.x1 = x1; this.y1 = y1; this.x2 = x2; this.y2 = y2; this.cx = cx; this.cy = cy; this.rr = rr; this.fx = fx; this.fy = fy; }

    /// <summary>Ob es ein radialer Verlauf ist (sonst linear).</summary>
    public bool Radial => radial;
    /// <summary>Die aufgelösten Stopps (Offsets monoton auf [0,1] geklemmt).</summary>
    public IReadOnlyList<SvgGradientStop> Stops => stops;
    /// <summary>Ob die Koordinaten in Füllfeld-Anteilen (<c>objectBoundingBox</c>) zu deuten sind (sonst Benutzereinheiten).</summary>
    public bool ObjectBoundingBox => objectBoundingBox;
    /// <summary>Die <c>gradientTransform</c> des Elements.</summary>
    public SvgMatrix Transform => gradientTransform;
    /// <summary><c>spreadMethod</c> (<c>pad</c>/<c>reflect</c>/<c>repeat</c>) — steuert das Verhalten außerhalb der [0,1]-Stopp-Spanne.</summary>
    public SvgSpreadMethod Spread => spread;

    /// <summary>Ob der Verlauf mindestens einen durchsichtigen Stopp enthält.</summary>
    public bool HasTransparentStop => stops.Any(static s => s.Opacity < 1.0);

    /// <summary>Löst ein <c>linearGradient</c>-/<c>radialGradient</c>-Element — erbt fehlende Attribute (<c>gradientUnits</c>, Koordinaten, Stopps) entlang der <c>href</c>-Kette über <paramref name="byId"/>.</summary>
    public static SvgGradient? Resolve(SvgElement element, IReadOnlyDictionary<string, SvgElement> byId)
    {
        // Die href-Kette [Element, href1, href2, …] einmal vorausberechnet; die
        // Attributsuche läuft sie je Eigenschaft bis zur ersten Fundstelle ab.
        var chain = new List<SvgElement> { element };
        // Reference equality stops a cycle of hrefs at the first repeat, and MaxChainLength bounds
        // the walk. An href that is not "#id", names no known element, or points at a non-gradient
        // ends the chain.
        var visited = new HashSet<SvgElement>(ReferenceEqualityComparer.Instance) { element };
        var cur = element;
        while (chain.Count < MaxChainLength
               && (cur.Attribute(SvgAttributeSpec.Href)?.Trim() is { Length: > 1 } h)
               && h.StartsWith('#') && byId.TryGetValue(h[1..], out var target)
               && IsGradient(target) && visited.Add(target))
        { chain.Add(target); cur = target; }   // Zyklen brechen die Kette ab.

        // Kind-<stop>s: das erste Element der Kette mit Stopps zählt.
        var own = new List<SvgGradientStop>();
        // Stops are taken whole from the first element in the chain that has any. They are never
        // merged across elements.
        foreach (var e in chain)
        {
            var sibling = GradientStops(e);
            if (sibling.Count > 0) { own = sibling; break; }
        }
        // Anything other than the exact value userSpaceOnUse, including a missing or unknown
        // attribute, selects objectBoundingBox.
        var units = string.Equals(Find(SvgAttributeSpec.GradientUnits), SvgAttributeSpec.ValueUserSpaceOnUse,
            StringComparison.Ordinal) is false;
        var transform = SvgTransformParser.Parse(Find(SvgAttributeSpec.GradientTransform));
        var spread = Find(SvgAttributeSpec.SpreadMethod) switch
        {
            SvgAttributeSpec.ValueReflect => SvgSpreadMethod.Reflect,
            SvgAttributeSpec.ValueRepeat => SvgSpreadMethod.Repeat,
            _ => SvgSpreadMethod.Pad,      // „pad“ (Vorgabewert) und unbekannte Werte
        };
        return new SvgGradient(string.Equals(element.Name, SvgElementSpec.RadialGradient, StringComparison.Ordinal),
            own, units, transform, spread,
            Find(SvgAttributeSpec.X1), Find(SvgAttributeSpec.Y1), Find(SvgAttributeSpec.X2), Find(SvgAttributeSpec.Y2),
            Find(SvgAttributeSpec.Cx), Find(SvgAttributeSpec.Cy), Find(SvgAttributeSpec.R), Find(SvgAttributeSpec.Fx), Find(SvgAttributeSpec.Fy));
        string? Find(string name)   // Element → href-Ziele (Reihenfolge der Kette)
        {
            foreach (var e in chain) { var v = e.Attribute(name); if (v is { Length: > 0 }) return v; }
            return null;
        }
    }

    /// <summary>Ob das Element einen Verlauf definiert (nicht nur eine <c>href</c>-Verknüpfung führt).</summary>
    public static bool IsGradient(SvgElement element) =>
        string.Equals(element.Name, SvgElementSpec.LinearGradient, StringComparison.Ordinal)
        || string.Equals(element.Name, SvgElementSpec.RadialGradient, StringComparison.Ordinal);

    /// <summary>Baut einen <see cref="Farbraum.Rgb"/>-<see cref="Verlauf"/>; mit <paramref name="alphaChannel"/> einen <see cref="Farbraum.Grau"/>-Verlauf aus den <c>stop-opacity</c>-Werten (Soft Mask), dessen Wert der Deckkraft entspricht. <paramref name="fillBox"/> ist die Füllbox, über die <c>repeat</c>/<c>reflect</c> gekachelt werden.</summary>
    public Verlauf? BuildShading(double viewportWidth, double viewportHeight, (double X, double Y, double W, double H)? fillBox, out bool spreadApproximated, bool alphaChannel = false)
    {
        spreadApproximated = false;
        // Fewer than two stops leave nothing to shade. A single stop is available through
        // SingleStopColor.
        if (stops.Count < 2) return null;   // SVG gilt als „none“
        // Under objectBoundingBox coordinates are box fractions, so lengths resolve against 1
        // instead of the viewport size.
        var width = objectBoundingBox ? 1.0 : viewportWidth;
        var height = objectBoundingBox ? 1.0 : viewportHeight;
        // userSpaceOnUse-r% = normierte Viewport-Diagonale.
        var diagonal = objectBoundingBox ? 1.0 :
            System.Math.Sqrt((viewportWidth * viewportWidth + viewportHeight * viewportHeight) / 2.0);
        // In the alpha channel each stop carries a single component, its opacity, matching the
        // grey colour space chosen below.
        var tagged = BaseStops(stops.Select(s => alphaChannel
            ? (s.Offset, new double[] { s.Opacity })
            : (s.Offset, new double[] { s.Red, s.Green, s.Blue })).ToList());
        var colorstops = tagged.Select(static s => new ColorStop(s.Offset, s.Color)).ToList();
        var gradientColorSpace = alphaChannel ? Farbraum.Grau : Farbraum.Rgb;
        var stopBox = Box(fillBox);
        if (!radial)
        {
            var lx1 = SvgLength.ParseUserUnitsOrDefault(x1, width, 0); var ly1 = SvgLength.ParseUserUnitsOrDefault(y1, height, 0);
            var lx2 = SvgLength.ParseUserUnitsOrDefault(x2, width, width); var ly2 = SvgLength.ParseUserUnitsOrDefault(y2, height, 0);
            // https://www.w3.org/TR/SVG11/pservers.html#LinearGradients — Start = Ziel → kein Verlauf.
            if (lx1 == lx2 && ly1 == ly2) return null;
            // https://www.w3.org/TR/SVG11/pservers.html#LinearGradients — unbekanntes spreadMethod ⇒ pad.
            if (spread is SvgSpreadMethod.Pad) return Verlauf.Achse(lx1, ly1, lx2, ly2, gradientColorSpace, colorstops, true, true);
            if (TryTileAxis(lx1, ly1, lx2, ly2, stopBox, tagged, out var nx1, out var ny1, out var nx2, out var ny2, out var tiled))
                return Verlauf.Achse(nx1, ny1, nx2, ny2, gradientColorSpace, tiled, true, true);
            // Reached when the box is unavailable or the tiles would exceed MaxTiles. Output falls
            // back to pad, and the caller learns this through spreadApproximated.
            spreadApproximated = true;   // Box unauflösbar ⇒ pad
            return Verlauf.Achse(lx1, ly1, lx2, ly2, gradientColorSpace, colorstops, true, true);
        }
        var rcx = SvgLength.ParseUserUnitsOrDefault(cx, width, 0.5 * width); var rcy = SvgLength.ParseUserUnitsOrDefault(cy, height, 0.5 * height);
        var r = SvgLength.ParseUserUnitsOrDefault(rr, diagonal, 0.5 * diagonal);
        var rfx = SvgLength.ParseUserUnitsOrDefault(fx, width, rcx); var rfy = SvgLength.ParseUserUnitsOrDefault(fy, height, rcy);
        if (r <= 0) return null;   // SVG gilt als „none“
        // Brennpunkt in den Kreis klemmen.
        var dx = rfx - rcx; var dy = rfy - rcy; var dist = System.Math.Sqrt(dx * dx + dy * dy);
        const double focusLimit = 0.999;
        // Keeps the focus strictly inside the circle. Example: r = 10 with the focus 20 away from
        // the centre moves it to 9.99 along the same direction.
        if (dist > r * focusLimit) { var ratio = r * focusLimit / dist; rfx = rcx + dx * ratio; rfy = rcy + dy * ratio; }
        // https://www.w3.org/TR/SVG11/pservers.html#RadialGradientElement
        if (spread is SvgSpreadMethod.Pad) return Verlauf.Kreis(rfx, rfy, 0, rcx, rcy, r, gradientColorSpace, colorstops, true, true);
        if (TryTileRadial(rcx, rcy, r, stopBox, tagged, out var tileR, out var tiledRadial))
            return Verlauf.Kreis(rfx, rfy, 0, rfx + (rcx - rfx) * tileR / r, rfy + (rcy - rfy) * tileR / r, tileR, gradientColorSpace, tiledRadial, true, true);
        spreadApproximated = true;   // Box unauflösbar oder zu viele Kacheln ⇒ pad
        return Verlauf.Kreis(rfx, rfy, 0, rcx, rcy, r, gradientColorSpace, colorstops, true, true);
    }

    /// <summary>Baut einen Pro-Pixel-Auswerter; <paramref name="fillBox"/> (X, Y, Breite, Höhe) ist die Füllbox für <c>objectBoundingBox</c>.</summary>
    public SvgGradientSampler? BuildSampler(double viewportWidth, double viewportHeight, (double X, double Y, double W, double H) fillBox)
    {
        if (stops.Count < 2) return null;
        var width = objectBoundingBox ? 1.0 : viewportWidth;
        var height = objectBoundingBox ? 1.0 : viewportHeight;
        var diagonal = objectBoundingBox ? 1.0 :
            System.Math.Sqrt((viewportWidth * viewportWidth + viewportHeight * viewportHeight) / 2.0);
        var units = objectBoundingBox
            ? SvgMatrix.Translate(fillBox.X, fillBox.Y).Concat(SvgMatrix.Scale(fillBox.W, fillBox.H))
            : SvgMatrix.Identity;
        // Maps user-space points into gradient space. A singular matrix, for example a zero-width
        // fill box under objectBoundingBox, yields no sampler.
        if (!units.Concat(gradientTransform).TryInvert(out var toGradient)) return null;
        var sampled = SamplerStops();
        if (!radial)
            return SvgGradientSampler.CreateLinear(toGradient, spread, sampled,
                SvgLength.ParseUserUnitsOrDefault(x1, width, 0), SvgLength.ParseUserUnitsOrDefault(y1, height, 0),
                SvgLength.ParseUserUnitsOrDefault(x2, width, width), SvgLength.ParseUserUnitsOrDefault(y2, height, 0));
        var rcx = SvgLength.ParseUserUnitsOrDefault(cx, width, 0.5 * width); var rcy = SvgLength.ParseUserUnitsOrDefault(cy, height, 0.5 * height);
        var r = SvgLength.ParseUserUnitsOrDefault(rr, diagonal, 0.5 * diagonal);
        var rfx = SvgLength.ParseUserUnitsOrDefault(fx, width, rcx); var rfy = SvgLength.ParseUserUnitsOrDefault(fy, height, rcy);
        return SvgGradientSampler.CreateRadial(toGradient, spread, sampled, rcx, rcy, r, rfx, rfy);
    }

    // ── repeat/reflect: Kacheln über die Füllbox ────────────────────

    /// <summary>Ergänzt Randstopps: erster Offset &gt; 0 ⇒ Stopp bei 0, letzter Offset &lt; 1 ⇒ Stopp bei 1 (jeweils mit der Randfarbe).</summary>
    private static List<(double Offset, double[] Color)> BaseStops(List<(double Offset, double[] Color)> stops)
    {
        // Tiling packs each copy into exactly 1/n of the range, so the base stops must span 0 to
        // 1. The edge colour is repeated so the added segment looks like pad. The same list is
        // changed and returned; it needs at least one stop.
        if (stops[0].Offset > 0) stops.Insert(0, (0, stops[0].Color));
        if (stops[^1].Offset < 1) stops.Add((1, stops[^1].Color));
        return stops;
    }

    // https://www.w3.org/TR/SVG11/pservers.html#InterpolationMethods — die Linear-
    // kacheln (spreadMethod repeat/reflect; Box unauflösbar ⇒ pad).
    private bool TryTileAxis(double f, double g, double h, double i, (double X0, double Y0, double X1, double Y1)? box,
        List<(double Offset, double[] Color)> baseStops, out double x1, out double y1, out double x2, out double y2,
        out List<ColorStop> tiled)
    {
        (x1, y1, x2, y2, tiled) = (f, g, h, i, []);
        if (box is not { } b) return false;
        var vx = h - f; var vy = i - g; var l2 = vx * vx + vy * vy;
        if (l2 <= 0) return false;
        var u0 = double.MaxValue; var u1 = double.MinValue;
        foreach (var (x, y) in new[] { (b.X0, b.Y0), (b.X1, b.Y0), (b.X1, b.Y1), (b.X0, b.Y1) })
        { var u = ((x - f) * vx + (y - g) * vy) / l2; u0 = System.Math.Min(u0, u); u1 = System.Math.Max(u1, u); }
        // Corners project to u along the axis, with 0 and 1 at its ends. Example: u from -1.5 to
        // 2.3 gives lo = 2 tiles before, hi = ceil(1.3) = 2 after and n = 5, so the axis starts 2
        // lengths earlier and ends 2 later.
        var lo = System.Math.Max(0, (int)System.Math.Ceiling(-u0)); var hi = System.Math.Max(0, (int)System.Math.Ceiling(u1 - 1));
        var n = lo + 1 + hi;
        if (n > MaxTiles) return false;
        // Widening the axis by whole axis lengths keeps the base tile at its original position.
        x1 = f - lo * vx; y1 = g - lo * vy; x2 = h + hi * vx; y2 = i + hi * vy;
        tiled = Tile(baseStops, n, lo);
        return true;
    }

    // https://www.w3.org/TR/SVG11/pservers.html#RadialGradients — Radialkacheln:
    // der Radius wächst auf n·r, bis der Kreis die Box abdeckt.
    private bool TryTileRadial(double cx0, double cy0, double r, (double X0, double Y0, double X1, double Y1)? box,
        List<(double Offset, double[] Color)> baseStops, out double rOut, out List<ColorStop> tiled)
    {
        rOut = r; tiled = [];
        if (box is not { } b || r <= 0) return false;
        var far = 0.0;
        foreach (var (x, y) in new[] { (b.X0, b.Y0), (b.X1, b.Y0), (b.X1, b.Y1), (b.X0, b.Y1) })
            far = System.Math.Max(far, System.Math.Sqrt((x - cx0) * (x - cx0) + (y - cy0) * (y - cy0)));
        // Number of radii needed to reach the farthest box corner. Example: a corner at 2.5·r
        // gives ceil(1.5) + 1 = 3, so the circle grows to 3·r and holds three tiles of stops.
        // Corners within r still give one tile.
        var n = System.Math.Max(0, (int)System.Math.Ceiling(far / r - 1)) + 1;
        if (n > MaxTiles) return false;
        rOut = n * r; tiled = Tile(baseStops, n, 0);
        return true;
    }

    /// <summary>Kachelt die Stopps in n gleiche Intervalle; die Kachel <paramref name="lo"/> ist die Grundkachel.
    /// Reflect spiegelt die ungeraden Kacheln (Offset 1−c).</summary>
    private List<ColorStop> Tile(List<(double Offset, double[] Color)> baseStops, int n, int lo)
    {
        var reflect = spread == SvgSpreadMethod.Reflect;
        var t = new List<ColorStop>(n * baseStops.Count);
        for (var k = 0; k < n; k++)
        {
            // C# remainder keeps the sign, so i = -1 gives -1 % 2 = -1, and adding 2 and reducing
            // again yields 1. Tiles on both sides of the base tile (i = 0) are therefore mirrored
            // alternately.
            var i = k - lo; var refl = reflect && ((i % 2) + 2) % 2 == 1;
            var baseLength = (double)k / n; var intervalLength = 1.0 / n;
            foreach (var (o, c) in refl ? Enumerable.Reverse(baseStops) : baseStops)
            {
                var cc = refl ? 1 - o : o;
                // The clamp keeps rounding at tile edges within [0,1]. Example: n = 3, k = 1 maps
                // offset 0.5 to 1/3 + 0.5/3 = 0.5.
                t.Add(new ColorStop(System.Math.Clamp(baseLength + cc * intervalLength, 0, 1), c));
            }
        }
        return t;
    }

    /// <summary>RGB-Farbe eines Verlaufs mit genau einem Stopp; <c>null</c> sonst.</summary>
    public SvgPaint? SingleStopColor => stops.Count == 1
        ? SvgPaint.Rgb(stops[0].Red, stops[0].Green, stops[0].Blue) : null;

    /// <summary>Farbpunkte des Elements; <c>offset</c>/<c>stop-color</c>/<c>stop-opacity</c> direkt
    /// oder in einem inline-<c>style</c> an jedem <c>stop</c>;
    /// überschreibt der <c>style</c> ein Präsentationsattribut, gilt der <c>style</c>-Wert
    /// (CSS schlägt Präsentationsattribute).</summary>
    // https://www.w3.org/TR/SVG11/pservers.html#GradientStops
    private static List<SvgGradientStop> GradientStops(SvgElement element)
    {
        var result = new List<SvgGradientStop>();
        var previous = 0.0;   // offsets clamp monotonically inside the [0,1] axis
        foreach (var child in element.Children)
            if (string.Equals(child.Name, SvgElementSpec.Stop, StringComparison.Ordinal))
            {
                var style = StopStyle(child);
                var offset = ParseNumber(StopAttribute(child, style, SvgAttributeSpec.Offset), 0);
                // Offsets never decrease, because each is clamped into [previous, 1]. Example:
                // 0.5, 0.3, 1.2 become 0.5, 0.5, 1.0, and a negative first offset becomes 0.
                offset = System.Math.Clamp(offset, previous, 1);
                previous = offset;
                // Grafikstil-Keywords (none/context-*/paint-server) sind für
                // <stop-color> Syntaxfehler — Lenient-Fallback Schwarz.
                var paint = StopPaint(StopAttribute(child, style, SvgAttributeSpec.StopColor), child);
                var opacity = System.Math.Clamp(ParseNumber(StopAttribute(child, style, SvgAttributeSpec.StopOpacity), 1), 0, 1);
                result.Add(new SvgGradientStop(offset, paint.Red, paint.Green, paint.Blue, opacity));
            }
        return result;
    }

    /// <summary>Zerlegt das inline-<c>style</c>-Attribut eines Elements in ein Wörterbuch.</summary>
    private static Dictionary<string, string> StopStyle(SvgElement element)
    {
        var styleAttr = element.Attribute(SvgAttributeSpec.Style);
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (styleAttr is null) return result;
        // Entries without a colon, or with the colon first, are skipped. A repeated property keeps
        // its last value, and names are compared case-sensitively.
        foreach (var part in styleAttr.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var colon = part.IndexOf(':', StringComparison.Ordinal);
            if (colon > 0) result[part[..colon].Trim()] = part[(colon + 1)..].Trim();
        }
        return result;
    }

    /// <summary><paramref name="name"/>-Wert des <c>style</c>, sonst das Präsentationsattribut.</summary>
    private static string? StopAttribute(SvgElement element, Dictionary<string, string> style, string name)
        => style.TryGetValue(name, out var v) ? v : element.Attribute(name);

    // <stop-color> kennt keine Grafikstil-Keywords (none/context-*/paint-server);
    // Keywords und unparsbare Farben ergeben Schwarz. currentColor folgt der
    // color-Eigenschaft des Stops bzw. seiner Vorfahren.
    // https://www.w3.org/TR/SVG11/pservers.html#GradientStopElement
    private static SvgPaint StopPaint(string? text, SvgElement host)
    {
        var current = host;
        // currentColor takes the color property of the stop, else of the parent, the grandparent,
        // and so on, for at most MaxChainLength steps. Running out of parents yields black.
        for (var step = 0; step < MaxChainLength; step++)
        {
            if (!string.Equals(text?.Trim(), SvgAttributeSpec.ValueCurrentColor, StringComparison.OrdinalIgnoreCase))
                break;
            if (current is null) return SvgPaint.Black;
            var curStyle = StopStyle(current);
            text = StopAttribute(current, curStyle, "color") ?? text;
            current = current.Parent;
        }
        if (text is null) return SvgPaint.Black;   // SVG 1.1: stop-color-Vorgabe
        try
        {
            var paint = SvgPaintParser.Parse(text);
            // Any parse result that is not a plain colour falls back to black, as does text that
            // fails to parse.
            return paint.Kind == SvgPaintKind.Color ? paint : SvgPaint.Black;
        }
        catch (InvalidDataException) { return SvgPaint.Black; }
    }

    private static double ParseNumber(string? text, double fallback)
    {
        if (text is null) return fallback;
        try
        {
            var v = SvgLength.ParseUserUnits(text, 1);
            // NaN and infinite results count as unparsable and use the fallback.
            return double.IsFinite(v) ? v : fallback;
        }
        catch (InvalidDataException) { return fallback; }
    }
}
