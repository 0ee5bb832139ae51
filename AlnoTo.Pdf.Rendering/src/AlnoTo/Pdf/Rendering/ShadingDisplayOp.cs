using System.Collections.Generic;
using AlnoTo.Pdf.Content;

namespace AlnoTo.Pdf.Rendering;

/// <summary>
/// sh / pattern-fill of a shading. <paramref name="FillRegion"/> holds the
/// subpaths of the fill region and <paramref name="FillEvenOdd"/> its fill rule.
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
	DisplayGraphicsState State) : DisplayOp(ZIndex, OperationIndex, XObjectPath, State)
{
	/// <summary>
	/// Always Shading for both sh and pattern fills; only FromPattern tells the two apart, so Kind
	/// alone cannot.
	/// </summary>
	public override DisplayOpKind Kind => DisplayOpKind.Shading;
}
