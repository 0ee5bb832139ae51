using AlnoTo.Pdf.Content;

namespace AlnoTo.Pdf.Rendering;

/// <summary>
/// Text show operation. <paramref name="Codes"/> is the raw string-operand bytes
/// in the font's encoding space. <paramref name="RenderMatrix"/> is
/// the rendering-matrix at the time of the show.
/// </summary>
public sealed record TextDisplayOp(
	byte[] Codes,
	TextMatrix RenderMatrix,
	string FontResource,
	double FontSize,
	double HorizontalScale,
	double CharSpacing,
	double WordSpacing,
	int ZIndex,
	int OperationIndex,
	string? XObjectPath,
	DisplayGraphicsState State) : DisplayOp(ZIndex, OperationIndex, XObjectPath, State)
{
	/// <summary>
	/// Fixed for this record type and independent of every field, so a renderer can switch on Kind
	/// instead of type-testing.
	/// </summary>
	public override DisplayOpKind Kind => DisplayOpKind.Text;
}
