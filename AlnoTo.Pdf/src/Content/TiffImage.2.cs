using AlnoTo.Imaging;
using AlnoTo.Pdf.Colors;
using AlnoTo.Pdf.Objects;
using AlnoTo.Kompression;

namespace AlnoTo.Pdf.Content;

/// <summary>Ein TIFF-Rasterbild, einbettbar als PDF-Image-XObject.</summary>
public sealed class TiffImage : IRasterImage
{
    private readonly TiffBild _bild;
    /// <summary>Obergrenze der Pixelzahl (Dekompressionsbombenschutz).</summary>
    public const int MaxPixels = 64_000_000;

    private TiffImage(TiffBild bild) => _bild = bild;

    /// <inheritdoc />
    public int Width => _bild.Width;
    /// <inheritdoc />
    public int Height => _bild.Height;
    /// <summary>Farbraum des Bildes.</summary>
    public TiffColorSpace ColorSpace => _bild.ColorSpace;
    /// <inheritdoc />
    public int BitsPerSample => _bild.BitsPerSample;
    /// <inheritdoc />
    public int ComponentCount => _bild.ComponentCount;
    /// <summary>
    /// Die reinen Bilddaten (interleaved, unkomprimiert).
    /// </summary>
    public System.ReadOnlyMemory<byte> Samples => _bild.Samples;
    /// <summary>Palette des Bildes (RGB-Tripel, bei indizierten Bildern).</summary>
    public System.ReadOnlyMemory<byte> Palette => _bild.Palette;

    /// <summary>Erzeugt ein Bild aus bereits dekodierten Samples.</summary>
    public static TiffImage FromSamples(int width, int height,
                                        TiffColorSpace colorSpace,
                                        byte[] samples, byte[]? palette) =>
        new TiffImage(TiffBild.FromSamples(width, height, colorSpace, samples, palette));

    /// <summary>Liest ein TIFF-Bild aus den übergebenen Bytes.</summary>
    /// <returns>Ein neues Objekt, das vom Aufrufer weiterverwendet wird.</returns>
    public static TiffImage Parse(System.ReadOnlyMemory<byte> data) =>
        new TiffImage(TiffBild.Parse(data));

    /// <summary>
    /// Baut das XObject-Stream-Objekt (Filter FlateDecode, keine eigene
    /// Image-Dictionary-Objektnummer-Allokation).
    /// </summary>
    /// <returns>Ein neues Objekt, das vom Aufrufer weiterverwendet wird.</returns>
    public PdfStream BuildXObject()
    {
        // The palette is copied on every call, also for images that do not use it.
        PdfObject colorSpace; byte[] paletteBytes = _bild.Palette.ToArray();
        switch (ColorSpace)
        {
            case TiffColorSpace.Rgb:   colorSpace = new PdfName("DeviceRGB"); break;
            case TiffColorSpace.Cmyk:  colorSpace = new PdfName("DeviceCMYK"); break;
            // Indexed → /Indexed-Farbraum (PDF 1.7 §8.6.6.3) — das Bild
            // bleibt als Sample-Indizes kompakt, die Palette liegt als
            // String im Farbraum-Array.
            case TiffColorSpace.Indexed:
                // The highest palette index is the number of triples minus one: a 768-byte palette
                // gives 255, and a trailing partial triple is dropped by integer division.
                colorSpace = new PdfArray
                {
                    new PdfName("Indexed"), new PdfName("DeviceRGB"),
                    new PdfInteger(paletteBytes.Length / 3 - 1),
                    new PdfString(paletteBytes, false)
                };
                break;
            // Every other colour space, grayscale included, is written as DeviceGray.
            default:
                colorSpace = new PdfName("DeviceGray");
                break;
        }
        // Samples are deflated unchanged with no DecodeParms, so Width, Height, BitsPerComponent
        // and the colour space must describe their exact layout.
        return new PdfStream(
            new PdfDictionary
            {
                ["Type"] = new PdfName("XObject"),
                ["Subtype"] = new PdfName("Image"),
                ["Width"] = new PdfInteger(Width),
                ["Height"] = new PdfInteger(Height),
                ["ColorSpace"] = colorSpace,
                ["BitsPerComponent"] = new PdfInteger(BitsPerSample),
                ["Filter"] = new PdfName("FlateDecode")
            },
            Zlib.Deflate(_bild.Samples.Span));
    }

    /// <inheritdoc />
    /// <returns>Das eingebettete Bild samt der zu schreibenden Objekte.</returns>
    public EmbeddedImage Embed(int firstObjectNumber)
    {
        // Only one object is written, so the next free number is first + 1; the reference uses
        // generation 0.
        var refId = new PdfObjectId(firstObjectNumber, 0);
        return new EmbeddedImage(
            new PdfReference(refId.Number, 0),
            new[] { ((PdfObjectId, PdfObject))(refId, BuildXObject()) },
            firstObjectNumber + 1);
    }
}
