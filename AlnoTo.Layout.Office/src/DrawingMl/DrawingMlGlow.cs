namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>
/// Glow around a shape's outline with a single radius, described by DrawingML
/// <c>&lt;a:glow&gt;</c> parameters.
/// </summary>
public sealed record DrawingMlGlow(double RadiusPt, string ColorHex, double Alpha);
