using AlnoTo.Imaging;

namespace Wellavik.PDFTools.ImageConversion;

/// <summary>
/// Converts image files between the formats of <see cref="ImageFormat"/>.
/// </summary>
public static class ImageConverter
{
    /// <summary>Decodes an image file of any format the imaging part reads to RGBA.</summary>
    /// <param name="data">The bytes of the image file.</param>
    /// <returns>The decoded image.</returns>
    /// <exception cref="InvalidDataException">The format is unknown or the file is damaged.</exception>
    public static RgbaImage ToRgba(ReadOnlyMemory<byte> data) => Rasterbild.Erkenne(data.Span) switch
    {
        // The imaging part's Dekodiere leaves PNG to PngDecoder.
        Rasterformat.Png => PngDecoder.Decode(data.Span),
        var format => Rasterbild.Dekodiere(format, data),
    };
}
