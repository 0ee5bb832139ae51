namespace AlnoTo.Grafik;

/// <summary>
/// Ein normalisiertes SVG-Pfad-Segment (absolut, nur kubische Kurven) — die bewusst kleine
/// Untermenge aus MoveTo, LineTo, CurveTo und Close; Bögen werden über <see cref="SvgArc"/>
/// in diese Segmente zerlegt.
/// </summary>
public readonly record struct SvgPathSegment(
    SvgSegmentKind Kind, double X1 = 0, double Y1 = 0, double X2 = 0, double Y2 = 0, double X = 0, double Y = 0)
{
    /// <summary>
    /// Move and Line use only X and Y. The control fields stay 0.
    /// </summary>
    public static SvgPathSegment Move(double x, double y) => new(SvgSegmentKind.MoveTo, X: x, Y: y);
    public static SvgPathSegment Line(double x, double y) => new(SvgSegmentKind.LineTo, X: x, Y: y);
    public static SvgPathSegment Curve(double x1, double y1, double x2, double y2, double x, double y) =>
        new(SvgSegmentKind.CurveTo, x1, y1, x2, y2, x, y);
    /// <summary>
    /// Close carries no coordinates, so all its fields are 0.
    /// </summary>
    public static SvgPathSegment ClosePath { get; } = new(SvgSegmentKind.Close);
}
