namespace AlnoTo.Barcode;

/// <summary>
/// Describes a barcode placed on a page: its module size, dimensions and print properties.
/// </summary>
/// <param name="ModuleSize">The size of a single module.</param>
/// <param name="Width">The width of the barcode.</param>
/// <param name="Height">The height of the barcode.</param>
/// <param name="HasQuietZone">Whether a quiet zone surrounds the barcode.</param>
/// <param name="Contrast">The contrast between the dark and light modules.</param>
/// <param name="IsInverted">Whether the barcode is printed light on dark.</param>
/// <param name="HasTransparentBackground">Whether the barcode has a transparent background.</param>
public readonly record struct PlacedBarcode(
	double ModuleSize,
	double Width,
	double Height,
	bool HasQuietZone,
	double Contrast,
	bool IsInverted,
	bool HasTransparentBackground)
{
	/// <summary>
	/// Contrast below this counts as low, but only when the background is not transparent; on a
	/// transparent background contrast is never judged.
	/// </summary>
	public const double MinimumContrast = 0.4;

	public bool HasLowContrast => !HasTransparentBackground && Contrast < MinimumContrast;

	/// <summary>
	/// Questionable when contrast is low, or when an opaque symbol is printed light on dark; a
	/// transparent background is never flagged.
	/// </summary>
	public bool IsQuestionable => HasLowContrast || (!HasTransparentBackground && IsInverted);
}
