namespace AlnoTo.Pdf.Rendering;

/// <summary>
/// Represents the display op class.
/// </summary>
public abstract record DisplayOp(
    int ZIndex,
    int OperationIndex,
    string? XObjectPath,
    DisplayGraphicsState State)
{
    /// <summary>
    /// Gets the kind.
    /// </summary>
    public abstract DisplayOpKind Kind { get; }
}
