namespace AlnoTo.Grafik;

/// <summary>Art eines Pfadsegments von <see cref="SvgPathParser"/>.</summary>
public enum SvgSegmentKind
{
    MoveTo,
    LineTo,
    CurveTo,
    Close
}

/// <summary>
/// Ein geparstes Pfadsegment — Absolutkoordinaten, kubisch normiert.
/// <see cref="SvgSegmentKind.MoveTo"/> und
/// <see cref="SvgSegmentKind.LineTo"/> tragen den Zielpunkt in
/// <see cref="X"/>/<see cref="Y"/>; <see cref="SvgSegmentKind.CurveTo"/>
/// zusaetzlich die zwei Kontrollpunkte <see cref="X1"/>/<see cref="Y1"/>
/// und <see cref="X2"/>/<see cref="Y2"/>; <see cref="SvgSegmentKind.Close"/>
/// schliesst die Teilstrecke (fuehrt zum Anfang ihres
/// <c>M</c>-Segments zurueck).
/// </summary>
public readonly record struct SvgPathSegment(
    SvgSegmentKind Kind,
    double X1 = 0,
    double Y1 = 0,
    double X2 = 0,
    double Y2 = 0,
    double X = 0,
    double Y = 0)
{
    /// <summary>Das Schliess-Segment (ohne Daten).</summary>
    public static SvgPathSegment ClosePath { get; } = new(SvgSegmentKind.Close);

    /// <summary>
    /// Move and Line leave X1 to Y2 at zero; only CurveTo fills them.
    /// </summary>
    public static SvgPathSegment Move(double x, double y) => new(SvgSegmentKind.MoveTo, X: x, Y: y);

    public static SvgPathSegment Line(double x, double y) => new(SvgSegmentKind.LineTo, X: x, Y: y);

    /// <summary>
    /// The arguments come in this order: first control point, second control point, end point. This
    /// matches the record's field order.
    /// </summary>
    public static SvgPathSegment Curve(double x1, double y1, double x2, double y2, double x, double y)
        => new(SvgSegmentKind.CurveTo, x1, y1, x2, y2, x, y);
}
