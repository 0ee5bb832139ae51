namespace AlnoTo.Pdf.Rendering;

/// <summary>
/// Display graphics state.
/// </summary>
/// <param name="Ctm">The Ctm.</param>
/// <param name="FillColor">The fill color.</param>
/// <param name="StrokeColor">The stroke color.</param>
/// <param name="LineWidth">The line width.</param>
/// <param name="LineCap">The line cap.</param>
/// <param name="LineJoin">The line join.</param>
/// <param name="DashArray">The dash array.</param>
/// <param name="DashPhase">The dash phase.</param>
/// <param name="FillAlpha">The fill alpha.</param>
/// <param name="StrokeAlpha">The stroke alpha.</param>
/// <param name="BlendMode">The blend mode.</param>
/// <param name="TextRenderMode">The text render mode.</param>
/// <param name="Clip">The clip.</param>
/// <param name="OverprintFill">The overprint fill.</param>
/// <param name="OverprintStroke">The overprint stroke.</param>
/// <param name="OverprintMode">The overprint mode.</param>
/// <param name="SoftMask">The soft mask.</param>
public sealed record DisplayGraphicsState(
    AlnoTo.Pdf.Content.TextMatrix Ctm,
    DisplayColor FillColor,
    DisplayColor StrokeColor,
    double LineWidth,
    DisplayLineCap LineCap,
    DisplayLineJoin LineJoin,
    System.Collections.Generic.IReadOnlyList<double> DashArray,
    double DashPhase,
    double FillAlpha,
    double StrokeAlpha,
    string BlendMode,
    int TextRenderMode,
    System.Collections.Generic.IReadOnlyList<DisplayClipPath> Clip,
    bool OverprintFill = false,
    bool OverprintStroke = false,
    int OverprintMode = 0,
    DisplaySoftMask? SoftMask = null);
