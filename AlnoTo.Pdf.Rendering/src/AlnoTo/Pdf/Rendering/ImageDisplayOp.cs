using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Rendering;

/// <summary>
/// Paint a raster image. The unit square in image-space (0,0)-(1,1)
/// is mapped into device-space via <paramref name="DeviceMatrix"/>.
/// </summary>
public sealed record ImageDisplayOp(
	string ResourceName,
	bool Inline,
	TextMatrix DeviceMatrix,
	PdfDictionary? InlineDictionary,
	int ZIndex,
	int OperationIndex,
	string? XObjectPath,
	DisplayGraphicsState State) : DisplayOp(ZIndex, OperationIndex, XObjectPath, State)
{
	/// <summary>
	/// Always Image, whether Inline is true or false; an inline image is told apart only by Inline
	/// and InlineDictionary.
	/// </summary>
	public override DisplayOpKind Kind => DisplayOpKind.Image;
}
