namespace AlnoTo.Layout.Pdf;

/// <summary>
/// One imported source page placed on a target page as a Form XObject — what a
/// preflight caller inspects to verify the embedded vector artwork.
/// </summary>
public sealed record PlacedPage(
	string ResourceName,
	int PageIndex,
	PdfPageBox Box,
	double SourceWidth,
	double SourceHeight,
	double DrawnWidthPoints,
	double DrawnHeightPoints,
	int TargetPageIndex)
{
	/// <summary>Horizontal point-per-point factor. 1 means native size, above 1 upscales.</summary>
	public double ScaleX => SourceWidth > 0 ? DrawnWidthPoints / SourceWidth : 0;

	/// <summary>Vertical point-per-point factor. 1 means native size, above 1 upscales.</summary>
	public double ScaleY => SourceHeight > 0 ? DrawnHeightPoints / SourceHeight : 0;
}
