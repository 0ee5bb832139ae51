namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>
/// Outer shadow of a shape, described by DrawingML <c>&lt;a:outerShdw&gt;</c> parameters.
/// </summary>
/// <param name="DistancePt">Offset distance in points.</param>
/// <param name="DirectionDeg">Offset direction (clockwise from 3-o'clock), in degrees.</param>
/// <param name="BlurPt">Blur radius in points.</param>
/// <param name="ColorHex">Shadow color hex.</param>
/// <param name="Alpha">Shadow color alpha in [0,1].</param>
/// <param name="ScaleX">Horizontal size scale factor (1 = unscaled).</param>
/// <param name="ScaleY">Vertical size scale factor (1 = unscaled).</param>
/// <param name="Alignment">Alignment of the shadow relative to the shape — OOXML ST_RectAlignment
/// ("ctr", "b", "tl", …).</param>
/// <param name="RotatesWithShape">Whether the shadow rotates/flips with the shape (maps to
/// <c>rotWithShape</c>).</param>
public sealed record DrawingMlShadow(
    double DistancePt,
    double DirectionDeg,
    double BlurPt,
    string ColorHex,
    double Alpha,
    double ScaleX = 1.0,
    double ScaleY = 1.0,
    string Alignment = "b",
    bool RotatesWithShape = true);
