namespace AlnoTo.Pdf.Content;

/// <summary>
/// Vollständig dekodierte PNG-Abtastwerte: Grau oder Farbe mit optionalem Alphakanal bzw.
/// Palettenindizes samt Palette.
/// </summary>
public sealed record PngDecodedSamples(
	int Width,
	int Height,
	PngColorSpace ColorSpace,
	byte[] Color,
	byte[] Alpha,
	byte[] Palette)
{
	/// <summary>Anzahl der Komponenten je Pixel in den Farbdaten (3 für RGB, sonst 1).</summary>
	public int ComponentCount => ColorSpace == PngColorSpace.Rgb ? 3 : 1;
}
