using AlnoTo.Imaging;
using AlnoTo.Pdf.Objects;
namespace AlnoTo.Pdf.Content;
/// <summary>Erkennt das Format einer Rastergrafik und liefert das
/// passende Bild: JPEG, PNG und TIFF haben eigene Bildklassen; alle
/// &#252;brigen Formate werden gem&#228;&#223; <c>AlnoTo.Imaging</c> in
/// RGBA dekodiert und als PNG-Bild aus RGB-Samples mit optionalem
/// Alphakanal abgelegt.</summary>
public static class RasterImage
{
    public static IRasterImage Parse(ReadOnlyMemory<byte> data)
    {
        var format = Rasterbild.Erkenne(data.Span);
        return format switch
        {
            Rasterformat.Jpeg => JpegImage.Parse(data),
            Rasterformat.Png => PngImage.Parse(data),
            Rasterformat.Tiff => TiffImage.Parse(data),
            _ => FromRgba(Rasterbild.Dekodiere(format, data)),
        };
    }
    /// <summary>
    /// Splits RGBA into RGB triples and a separate alpha array with one byte per pixel. The alpha
    /// array is kept only if some pixel is not fully opaque (0xFF). Fully opaque images therefore
    /// embed as a single object without an SMask.
    /// </summary>
    private static IRasterImage FromRgba(RgbaImage image)
    {
        var pixelCount = image.Width * image.Height;
        var pixels = image.Pixels;
        var color = new byte[pixelCount * 3];
        var alpha = new byte[pixelCount];
        var hasAlpha = false;
        for (var i = 0; i < pixelCount; i++)
        {
            color[i * 3] = pixels[i * 4];
            color[i * 3 + 1] = pixels[i * 4 + 1];
            color[i * 3 + 2] = pixels[i * 4 + 2];
            var value = pixels[i * 4 + 3];
            alpha[i] = value;
            // Any single pixel below 0xFF is enough to keep the whole mask.
            hasAlpha |= value != 0xFF;
        }

        return PngImage.FromSamples(new PngDecodedSamples(
            image.Width, image.Height, PngColorSpace.Rgb, color,
            hasAlpha ? alpha : null, null));
    }
}
