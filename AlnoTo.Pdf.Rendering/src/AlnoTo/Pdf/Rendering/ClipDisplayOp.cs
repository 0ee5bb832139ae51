namespace AlnoTo.Pdf.Rendering;

/// <summary>
/// W / W* clip operation.
/// The op records the path that defines the clip region.
/// </summary>
public sealed record ClipDisplayOp(
	DisplayClipPath ClipPath,
	int ZIndex,
	int OperationIndex,
	string? XObjectPath,
	DisplayGraphicsState State) : DisplayOp(ZIndex, OperationIndex, XObjectPath, State)
{
	/// <summary>
	/// Always Clip; the region itself comes only from ClipPath.
	/// </summary>
	public override DisplayOpKind Kind => DisplayOpKind.Clip;
}
