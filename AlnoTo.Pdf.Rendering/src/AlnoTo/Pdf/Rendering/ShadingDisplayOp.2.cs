using AlnoTo.Pdf.Content;

namespace AlnoTo.Pdf.Rendering;

/// <summary>
/// Renderable when the shading is used via the <c>sh</c> operator or a shading-type pattern fill
/// (PDF 32000-1 §8.7.4.3 / §8.7.4.2). Carries the resource name, the pattern flag, the current
/// transformation matrix, and the fill region together with its fill rule.
/// </summary>
public sealed record ShadingDisplayOp(
    string ResourceName,
    bool FromPattern,
    TextMatrix Ctm,
    IReadOnlyList<DisplaySubpath> FillRegion,
    bool FillEvenOdd,
    int ZIndex,
    int OperationIndex,
    string? XObjectPath,
    DisplayGraphicsState State)
    : DisplayOp(ZIndex, OperationIndex, XObjectPath, State)
{
    /// <summary>
    /// Kind is Shading for both direct sh use and pattern fills; only FromPattern tells the two
    /// apart.
    /// </summary>
    public override DisplayOpKind Kind => DisplayOpKind.Shading;
}
