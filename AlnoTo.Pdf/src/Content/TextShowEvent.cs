using System.Runtime.CompilerServices;

namespace AlnoTo.Pdf.Content;

/// <summary>
/// One show-text execution (a Tj/'/"/TJ string, possibly inside a form XObject):
/// where the glyphs were painted (x,y in device space), at what size/scale, with
/// which font, and how far the text pointer advanced (raw text-space width).
/// </summary>
public readonly record struct TextShowEvent(
    byte[] Bytes,
    double X,
    double Y,
    double FontSize,
    string FontResource,
    double HorizontalScale,
    int OperationIndex,
    double AdvanceWidth,
    string? XObjectPath = null,
    double EffectiveFontSize = 0);
