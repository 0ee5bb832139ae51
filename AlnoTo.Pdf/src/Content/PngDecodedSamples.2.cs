namespace AlnoTo.Pdf.Content;
/// <summary>A PNG reduced to PDF-style samples: interleaved color
/// components, an optional alpha channel with one byte per pixel, and
/// for palette-based images the palette, so the backend can embed them
/// as Indexed color spaces.
/// </summary>
public sealed record PngDecodedSamples(
    int Width,
    int Height,
    PngColorSpace ColorSpace,
    byte[] Color,
    byte[]? Alpha,
    byte[]? Palette)
{
    /// <summary>
    /// Indexed images store one palette index per pixel and gray one sample per pixel; only RGB
    /// stores three components.
    /// </summary>
    public int ComponentCount => ColorSpace == PngColorSpace.Rgb ? 3 : 1;
}
