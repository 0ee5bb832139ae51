namespace AlnoTo.Pdf.Rendering;

/// <summary>
/// Represents the path display op class.
/// </summary>
public sealed record PathDisplayOp(
    System.Collections.Generic.IReadOnlyList<DisplaySubpath> Subpaths,
    AlnoTo.Pdf.Content.PathPaint Paint,
    int ZIndex,
    int OperationIndex,
    string? XObjectPath,
    DisplayGraphicsState State) : DisplayOp(ZIndex, OperationIndex, XObjectPath, State)
{
    /// <summary>
    /// Gets the kind.
    /// </summary>
    public override DisplayOpKind Kind => DisplayOpKind.Path;
}
