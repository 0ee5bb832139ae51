/*
 * Wraps a TiffBild, built from raw samples or parsed bytes, and turns it into a deflated image
 * XObject stream. BuildXObject chooses the color space entry, fills the stream dictionary and
 * compresses the samples. Embed gives that stream one object number.
 */
using System;
using AlnoTo.Imaging;
using AlnoTo.Kompression;
using AlnoTo.Pdf.Objects;
using Resources;

namespace AlnoTo.Pdf.Content;

/// <summary>TIFF-Bild, eingebettet als Flate-komprimiertes <c>Image</c>-XObject.</summary>
public sealed class TiffImage : IRasterImage
{
    /// <summary>
    /// Every public property reads straight through to this wrapped image.
    /// </summary>
    private readonly TiffBild _b;

    /// <summary>Obergrenze der Pixelzahl (64 Mpx).</summary>
    public const int MaxPixels = 64_000_000;

    /// <summary>
    /// Private, so instances come only from FromSamples or Parse.
    /// </summary>
    private TiffImage(TiffBild b) => _b = b;

    /// <inheritdoc />
    public int Width => _b.Width;

    /// <inheritdoc />
    public int Height => _b.Height;

    /// <summary>Der Farbraum.</summary>
    public TiffColorSpace ColorSpace => _b.ColorSpace;

    /// <summary>Bits je Komponente.</summary>
    public int BitsPerSample => _b.BitsPerSample;

    /// <summary>Die Komponentenzahl.</summary>
    public int ComponentCount => _b.ComponentCount;

    /// <summary>Die Abtastwerte.</summary>
    public ReadOnlyMemory<byte> Samples => _b.Samples;

    /// <summary>Die Farbtabelle, nur bei <see cref="TiffColorSpace.Palette"/>.</summary>
    public ReadOnlyMemory<byte> Palette => _b.Palette;

    /// <summary>Ein Bild aus Abtastwerten anlegen.</summary>
    public static TiffImage FromSamples(int width, int height, TiffColorSpace colorSpace, byte[] samples, byte[]? palette = null)
        => new(TiffBild.FromSamples(width, height, colorSpace, samples, palette));

    /// <summary>Ein TIFF-Bild zerlegen.</summary>
    public static TiffImage Parse(ReadOnlyMemory<byte> data) => new(TiffBild.Parse(data));

    /// <summary>Das fertige <c>Image</c>-XObject.</summary>
    public PdfStream BuildXObject()
    {
        // The palette is copied once so its length and bytes come from the same array.
        var palette = _b.Palette.ToArray();
        // For Palette, the third entry is the table length divided by 3, minus 1: a 768-byte table
        // gives 255 and an empty one gives -1. Any ColorSpace other than Rgb, Cmyk or Palette
        // falls to the default name.
        PdfObject colorSpace = ColorSpace switch
        {
            TiffColorSpace.Rgb => new PdfName(StringTable.em()),
            TiffColorSpace.Cmyk => new PdfName(StringTable.eN()),
            TiffColorSpace.Palette => new PdfArray
            {
                new PdfName(StringTable.gI()),
                new PdfName(StringTable.em()),
                new PdfInteger(palette.Length / 3 - 1),
                new PdfString(palette, false)
            },
            _ => new PdfName(StringTable.eM())
        };
        var dictionary = new PdfDictionary
        {
            [StringTable.i()] = new PdfName(StringTable.Df()),
            [StringTable.Cz()] = new PdfName(StringTable.gc()),
            [StringTable.gD()] = new PdfInteger(Width),
            [StringTable.gd()] = new PdfInteger(Height),
            [StringTable.Dh()] = colorSpace,
            [StringTable.ga()] = new PdfInteger(BitsPerSample),
            [StringTable.n()] = new PdfName(StringTable.Da())
        };
        // The stream holds the Zlib-deflated samples, not the raw ones.
        return new PdfStream(dictionary, Zlib.Deflate(_b.Samples.Span));
    }

    /// <inheritdoc />
    public EmbeddedImage Embed(int firstObjectNumber)
    {
        var id = new PdfObjectId(firstObjectNumber, 0);
        // The image takes firstObjectNumber with generation 0 and adds exactly one object, so the
        // next free number is firstObjectNumber + 1.
        return new EmbeddedImage(new PdfReference(id.Number, 0), [(id, BuildXObject())], firstObjectNumber + 1);
    }
}
