/*
 * Immutable values hold graphics parameters: transform, colours, stroke style, alphas, blend mode,
 * text render mode, a list of clip paths, overprint settings and an optional soft mask that has
 * its own display list.
 */
using AlnoTo.Pdf.Content;

namespace AlnoTo.Pdf.Rendering;

public sealed class DisplaySoftMask(
    DisplayList maskList,
    bool luminosity)
{
    public DisplayList MaskList { get; } = maskList;

    public bool Luminosity { get; } = luminosity;
}

public sealed record DisplayGraphicsState(
    TextMatrix Ctm,
    DisplayColor FillColor,
    DisplayColor StrokeColor,
    double LineWidth,
    DisplayLineCap LineCap,
    DisplayLineJoin LineJoin,
    IReadOnlyList<double> DashArray,
    double DashPhase,
    double FillAlpha,
    double StrokeAlpha,
    string BlendMode,
    int TextRenderMode,
    IReadOnlyList<DisplayClipPath> Clip,
    bool OverprintFill = false,
    bool OverprintStroke = false,
    int OverprintMode = 0,
    DisplaySoftMask? SoftMask = null);
