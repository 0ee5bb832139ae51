namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>
/// 3D bevel face — width/height of the beveled edge plus its preset
/// (e.g. "circle", "angle", "softRound"), as used by <c>&lt;a:bevelT&gt;</c> /
/// <c>&lt;a:bevelB&gt;</c>. <c>Preset</c> mirrors the DrawingML ST_BevelPresetType enum as a
/// free string, the same way <see cref="DrawingMlShadow.Alignment"/> mirrors ST_RectAlignment.
/// </summary>
public sealed record DrawingMlBevel(double WidthPt, double HeightPt, string Preset);

/// <summary>
/// 3D scene + shape3d — a camera preset (<c>&lt;a:scene3d&gt;</c>) plus bevel
/// top/bottom, extrusion depth and contour (<c>&lt;a:sp3d&gt;</c>). <c>Camera</c> mirrors the
/// DrawingML ST_PresetCameraType enum as a free string ("isometricTopUp", "orthographicFront",
/// …), the same pattern as <see cref="DrawingMlBevel.Preset"/>.
/// </summary>
public sealed record DrawingMlShape3D(
    string? Camera,
    DrawingMlBevel TopBevel,
    DrawingMlBevel BottomBevel,
    double ExtrusionPt,
    string? ExtrusionHex,
    double ContourPt,
    string? ContourHex);
