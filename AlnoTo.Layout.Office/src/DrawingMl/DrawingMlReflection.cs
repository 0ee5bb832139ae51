namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>
/// Reflection of the shape, described by DrawingML <c>&lt;a:reflection&gt;</c> parameters.
/// </summary>
/// <param name="DistancePt">Distance (gap) between the shape and its reflection, in points.</param>
/// <param name="StartAlpha">Reflection intensity at its start, in [0,1].</param>
/// <param name="StartPosition">Where the reflection starts fading, in [0,1] of the reflection's length.</param>
/// <param name="EndAlpha">Reflection intensity at its end, in [0,1].</param>
/// <param name="EndPosition">Where the reflection finishes fading, in [0,1].</param>
/// <param name="BlurPt">Blur radius of the reflection, in points.</param>
public sealed record DrawingMlReflection(
    double DistancePt,
    double StartAlpha,
    double StartPosition,
    double EndAlpha,
    double EndPosition,
    double BlurPt);
