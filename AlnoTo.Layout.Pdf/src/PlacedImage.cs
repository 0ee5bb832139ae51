namespace AlnoTo.Layout.Pdf;

/// <summary>
/// One image placed on a page — what the caller resizes to raise its DPI.
/// </summary>
public readonly record struct PlacedImage(
	string ResourceName,
	int PixelWidth,
	int PixelHeight,
	double DrawnWidthPoints,
	double DrawnHeightPoints,
	int PageIndex)
{
	/// <summary>Horizontal resolution the image is drawn at, in pixels per inch.</summary>
	public double HorizontalDpi => Dpi(PixelWidth, DrawnWidthPoints);

	/// <summary>Vertical resolution the image is drawn at, in pixels per inch.</summary>
	public double VerticalDpi => Dpi(PixelHeight, DrawnHeightPoints);

	/// <summary>
	/// The lower of the two DPI figures — the one that limits downstream print
	/// checks. Anisotropic placements (the same image stretched differently in
	/// each axis) would otherwise report a deceptively favourable number.
	/// </summary>
	public double EffectiveDpi => Math.Min(HorizontalDpi, VerticalDpi);

	private static double Dpi(int pixels, double pointSize)
	{
		// Non-positive pixel counts and zero, negative, infinite or NaN sizes yield 0, which
		// EffectiveDpi then reports as the minimum.
		if (pixels <= 0 || pointSize <= 0 || !double.IsFinite(pointSize))
			return 0;
		// A point is 1/72 inch: 300 pixels across 72 points gives 300 DPI.
		return pixels / (pointSize / 72.0);
	}
}
