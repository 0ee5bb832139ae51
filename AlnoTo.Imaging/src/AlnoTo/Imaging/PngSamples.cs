/*
 * Result of DecodeSamples: size, colour type, colour samples, optional alpha and palette.
 */
namespace AlnoTo.Imaging
{
	public sealed record PngSamples(int Width, int Height, int ColorType, byte[] Color, byte[]? Alpha, byte[]? Palette);
}
