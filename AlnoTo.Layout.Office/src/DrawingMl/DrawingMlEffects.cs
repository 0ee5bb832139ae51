namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>
/// Outer-shadow effect in the shape of DrawingML's <c>&lt;a:outerShdw&gt;</c>.
/// </summary>
/// <param name="DistancePt">Offset distance of the shadow, in points.</param>
/// <param name="DirectionDeg">Direction of the shadow offset, in degrees.</param>
/// <param name="BlurPt">Blur radius, in points.</param>
/// <param name="ColorHex">Six-character RGB hex (e.g. <c>"808080"</c>).</param>
/// <param name="Alpha">Opacity of the shadow color.</param>
/// <param name="ScaleX">Horizontal scale (1.0 = unscaled).</param>
/// <param name="ScaleY">Vertical scale (1.0 = unscaled).</param>
/// <param name="Alignment">Rectangle alignment as DrawingML's short codes (<c>"b"</c>, <c>"br"</c>, <c>"tl"</c>, etc.).</param>
/// <param name="RotatesWithShape">Whether the shadow rotates together with the shape.</param>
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

/// <summary>
/// Glow effect in the shape of DrawingML's <c>&lt;a:glow&gt;</c>.
/// </summary>
/// <param name="RadiusPt">Glow radius, in points.</param>
/// <param name="ColorHex">Six-character RGB hex (e.g. <c>"C00000"</c>).</param>
/// <param name="Alpha">Opacity of the glow color.</param>
public sealed record DrawingMlGlow(double RadiusPt, string ColorHex, double Alpha);

/// <summary>
/// Reflection effect in the shape of DrawingML's <c>&lt;a:reflection&gt;</c>.
/// </summary>
/// <param name="DistancePt">Gap between the shape and its mirrored copy, in points.</param>
/// <param name="StartAlpha">Opacity where the reflection starts.</param>
/// <param name="StartPosition">Position where the fade starts.</param>
/// <param name="EndAlpha">Opacity where the reflection ends.</param>
/// <param name="EndPosition">Position where the fade ends.</param>
/// <param name="BlurPt">Blur radius applied to the mirrored copy, in points.</param>
public sealed record DrawingMlReflection(
    double DistancePt,
    double StartAlpha,
    double StartPosition,
    double EndAlpha,
    double EndPosition,
    double BlurPt);

/// <summary>
/// One bevel edge of a 3-D shape, in the shape of DrawingML's <c>CT_Bevel</c>.
/// </summary>
/// <param name="WidthPt">Bevel width, in points.</param>
/// <param name="HeightPt">Bevel height, in points.</param>
/// <param name="Preset">DrawingML bevel preset name — e.g. <c>"circle"</c>, <c>"angle"</c>, <c>"convex"</c>, <c>"softRound"</c>.</param>
public sealed record DrawingMlBevel(double WidthPt, double HeightPt, string Preset);

/// <summary>
/// 3-D shape properties in the shape of DrawingML's <c>&lt;a:sp3d&gt;</c>:
/// top and bottom bevels, extrusion depth and color, and a contour edge.
/// </summary>
/// <param name="Camera">Preset camera name, or null when none is set.</param>
/// <param name="TopBevel">Top edge bevel, or null when there is none.</param>
/// <param name="BottomBevel">Bottom edge bevel, or null when there is none.</param>
/// <param name="ExtrusionPt">Extrusion depth, in points.</param>
/// <param name="ExtrusionHex">Six-character RGB hex of the extrusion color.</param>
/// <param name="ContourPt">Contour edge width, in points.</param>
/// <param name="ContourHex">Six-character RGB hex of the contour edge color.</param>
public sealed record DrawingMlShape3D(
    string? Camera,
    DrawingMlBevel? TopBevel,
    DrawingMlBevel? BottomBevel,
    double ExtrusionPt,
    string ExtrusionHex,
    double ContourPt,
    string ContourHex);
