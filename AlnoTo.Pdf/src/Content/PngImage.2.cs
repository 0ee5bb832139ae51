/*
 * Turns PNG data into PDF image XObjects along two paths. Parse reads the chunks. If the PNG has
 * no alpha channel, no transparency chunk and no interlacing, it keeps the IDAT bytes for
 * BuildXObject to embed under FlateDecode with PNG predictors. Otherwise it decodes the pixels
 * once into PngDecodedSamples. FromSamples takes the decoded path directly from caller-supplied
 * 8-bit samples. Embed writes a decoded image with alpha as two indirect objects, a color image
 * and a gray image referenced as its SMask, both compressed by Deflate; any other image becomes a
 * single object.
 */
using System.IO.Compression;
using AlnoTo.Imaging;
using AlnoTo.Pdf.Objects;
namespace AlnoTo.Pdf.Content;
/// <summary>PNGs ohne Alphakanal, Transparenzangabe und Interlacing
/// werden unver&#228;ndert eingebunden (FlateDecode); alle &#252;brigen
/// PNGs werden dekodiert und als Farbbild mit einem Graustufen-SMask
/// f&#252;r den Alphakanal abgelegt.</summary>
public sealed class PngImage : IRasterImage
{
    public const int MaxPixels = 64000000;
    /// <summary>
    /// Compressed IDAT payload that BuildXObject embeds unchanged; it is left empty whenever
    /// _decoded is set, since those images never read it.
    /// </summary>
    private readonly byte[] _idat;
    /// <summary>
    /// RGB triples for Indexed color spaces; for images from FromSamples it is samples.Palette,
    /// which may be null unless the color space is Indexed.
    /// </summary>
    private readonly byte[] _palette;
    /// <summary>Decoded samples for PNGs that cannot be embedded
    /// unchanged; null when the IDAT data is embedded as is.</summary>
    private readonly PngDecodedSamples? _decoded;
    private PngImage(int width, int height, int bitDepth, int colorType,
        byte[] idat, byte[] palette, PngDecodedSamples? decoded)
    {
        Width = width;
        Height = height;
        BitDepth = bitDepth;
        ColorType = colorType;
        _idat = idat;
        _palette = palette;
        _decoded = decoded;
    }
    public int Width { get; }
    public int Height { get; }
    public int BitDepth { get; }
    public int ColorType { get; }
    public bool IsDecoded => _decoded != null;
    public static PngImage Parse(ReadOnlyMemory<byte> data)
    {
        var png = PngDecoder.ReadChunks(data.Span);
        // 4 (Grau+A) und 6 (RGBA) tragen Alpha im Pixelstrom.
        if (png.ColorType is 4 or 6
            || png.Transparency != null
            || png.Interlaced)
        {
            // The interlace flag, palette and transparency table go to the decoder together with
            // the IDAT; the decoded samples take the IDAT's place, so the stored _idat is empty.
            var decoded = Decode(png.Idat, png.Width, png.Height, png.BitDepth,
                png.ColorType, png.Interlaced, png.Palette, png.Transparency);
            return new PngImage(png.Width, png.Height, png.BitDepth, png.ColorType,
                Array.Empty<byte>(), png.Palette, decoded);
            // Alpha, a palette with transparency entries, and interlaced
            // images are decoded and re-emitted as direct color data.
        }

        // Any other PNG without a transparency chunk and without interlacing keeps its IDAT bytes
        // as they are, with no inflating or re-encoding.
        return new PngImage(png.Width, png.Height, png.BitDepth, png.ColorType,
            png.Idat, png.Palette, null);
    }
    public PngDecodedSamples DecodeSamples()
    {
        // Without stored samples, the image came from the raw path of Parse, which only takes
        // non-interlaced PNGs without transparency. Passing false and null therefore reproduces
        // that PNG's settings for the decoder.
        return _decoded ?? Decode(_idat, Width, Height, BitDepth, ColorType,
            false, _palette, null);
    }
    /// <summary>Builds an image from raw samples in the PDF component
    /// layout (RGB triples, palette indices or single-component gray
    /// samples).</summary>
    public static PngImage FromSamples(PngDecodedSamples samples)
    {
        ArgumentNullException.ThrowIfNull(samples);
        // The product is computed in long so large sizes cannot overflow int before the
        // comparison; 50000 by 50000 RGB gives 7,500,000,000 bytes. A 2 by 2 RGB image needs 12
        // bytes, and a 2 by 2 gray or indexed image needs 4.
        var expectedColorBytes = (long)samples.Width * samples.Height
            * samples.ComponentCount;
        if (samples.Color.Length != expectedColorBytes)
            throw new ArgumentException(
                $"Erwartet {expectedColorBytes} Farb-Sample-Bytes, erhalten {samples.Color.Length}.",
                nameof(samples));
        if (samples.Alpha != null
            && samples.Alpha.Length != (long)samples.Width * samples.Height)
            throw new ArgumentException(
                "Der Alphakanal hat nicht genau einen Wert je Pixel.",
                nameof(samples));
        if (samples.ColorSpace == PngColorSpace.Indexed)
        {
            // The palette must hold whole RGB triples, because IndexedColorSpace derives the
            // highest index from its length.
            if (samples.Palette == null || samples.Palette.Length == 0
                || samples.Palette.Length % 3 != 0)
                throw new ArgumentException(
                    "Ein Palettenbild braucht eine RGB-Farbtabelle (3 Bytes je Eintrag).",
                    nameof(samples));
        }
        // PNG color type numbers are reused so ColorType reads the same for parsed and constructed
        // images: 2 for RGB, 3 for palette, 0 for gray.
        var colorType = samples.ColorSpace switch
        {
            PngColorSpace.Rgb => 2,
            PngColorSpace.Indexed => 3,
            _ => 0,
        };

        // Bit depth is fixed at 8 because the samples hold one byte per component. The IDAT stays
        // empty and the samples serve as the decoded state.
        return new PngImage(samples.Width, samples.Height, 8, colorType,
            Array.Empty<byte>(), samples.Palette, samples);
    }
    public PdfStream BuildXObject()
    {
        // Decoded images are written here without an SMask; only Embed adds the alpha object and
        // the reference to it.
        if (_decoded != null)
        {
            return BuildDecodedColorStream(_decoded, null);
        }

        // Colors tells the predictor how many components each pixel has: 3 for RGB, and 1 for gray
        // and for palette indices. With Predictor 15, each IDAT row starts with a PNG filter byte,
        // so a 100-pixel-wide 8-bit RGB row is 1 + 300 bytes. The reader undoes the filter using
        // Colors, BitsPerComponent and Columns.
        var components = ColorType == 2 ? 3 : 1;
        // A raw palette cannot carry alpha or a transparency table;
        // those paths are always decoded into samples.
        PdfObject colorSpace = ColorType switch
        {
            2 => new PdfName("DeviceRGB"),
            3 => IndexedColorSpace(_palette),
            _ => new PdfName("DeviceGray"),
        };
        return new PdfStream(new PdfDictionary
        {
            ["Type"] = new PdfName("XObject"),
            ["Subtype"] = new PdfName("Image"),
            ["Width"] = new PdfInteger(Width),
            ["Height"] = new PdfInteger(Height),
            ["ColorSpace"] = colorSpace,
            ["BitsPerComponent"] = new PdfInteger(BitDepth),
            ["Filter"] = new PdfName("FlateDecode"),
            ["DecodeParms"] = new PdfDictionary
            {
                ["Predictor"] = new PdfInteger(15),
                ["Colors"] = new PdfInteger(components),
                ["BitsPerComponent"] = new PdfInteger(BitDepth),
                ["Columns"] = new PdfInteger(Width),
            },
        }, _idat);
    }
    /// <summary>Embeds the image data and, if present, its gray SMask
    /// as indirect objects.</summary>
    public EmbeddedImage Embed(int firstObjectNumber)
    {
        // Without alpha a single object is enough, and the next free number is firstObjectNumber +
        // 1.
        if (_decoded == null || _decoded.Alpha == null)
        {
            var onlyId = new PdfObjectId(firstObjectNumber, 0);
            return new EmbeddedImage(
                new PdfReference(onlyId.Number, 0),
                new[] { (onlyId, (PdfObject)BuildXObject()) },
                firstObjectNumber + 1);
        }

        // Object firstObjectNumber holds the color image, and object firstObjectNumber + 1 holds
        // the alpha stream that its SMask refers to. For firstObjectNumber 10, the reference is 10
        // 0 R, the color image carries SMask 11 0 R, and NextObjectNumber is 12.
        var alphaId = new PdfObjectId(firstObjectNumber, 0);
        var colorId = new PdfObjectId(firstObjectNumber + 1, 0);
        // The alpha image has no SMask of its own and is always 8-bit DeviceGray, with one byte
        // per pixel.
        var alphaStream = new PdfStream(
            new PdfDictionary
            {
                ["Type"] = new PdfName("XObject"),
                ["Subtype"] = new PdfName("Image"),
                ["Width"] = new PdfInteger(Width),
                ["Height"] = new PdfInteger(Height),
                ["ColorSpace"] = new PdfName("DeviceGray"),
                ["BitsPerComponent"] = new PdfInteger(8),
                ["Filter"] = new PdfName("FlateDecode"),
            },
            Deflate(_decoded.Alpha));
        var colorStream = BuildDecodedColorStream(_decoded, new PdfReference(colorId.Number, 0));
        return new EmbeddedImage(
            new PdfReference(alphaId.Number, 0),
            new (PdfObjectId Id, PdfObject Value)[]
            {
                (alphaId, colorStream), (colorId, alphaStream),
            },
            firstObjectNumber + 2);
    }
    /// <summary>
    /// BuildXObject calls this without an SMask, and Embed passes the reference to the alpha
    /// object. The color bytes are deflated again on every call.
    /// </summary>
    private static PdfStream BuildDecodedColorStream(PngDecodedSamples decoded, PdfReference? smask)
    {
        PdfObject colorSpace = decoded.ColorSpace switch
        {
            PngColorSpace.Rgb => new PdfName("DeviceRGB"),
            PngColorSpace.Indexed => IndexedColorSpace(decoded.Palette),
            _ => new PdfName("DeviceGray"),
        };
        var dictionary = new PdfDictionary
        {
            ["Type"] = new PdfName("XObject"),
            ["Subtype"] = new PdfName("Image"),
            ["Width"] = new PdfInteger(decoded.Width),
            ["Height"] = new PdfInteger(decoded.Height),
            ["ColorSpace"] = colorSpace,
            ["BitsPerComponent"] = new PdfInteger(8),
            ["Filter"] = new PdfName("FlateDecode"),
        };
        if (smask != null)
            dictionary["SMask"] = smask;
        return new PdfStream(dictionary, Deflate(decoded.Color));
    }
    /// <summary>
    /// The highest valid index is the entry count minus one: a 768-byte palette has 256 entries and
    /// gives 255, while a 6-byte palette gives 1. The palette bytes follow as the string lookup
    /// table.
    /// </summary>
    private static PdfArray IndexedColorSpace(byte[] palette)
    {
        return new PdfArray
        {
            new PdfName("Indexed"),
            new PdfName("DeviceRGB"),
            new PdfInteger(palette.Length / 3 - 1),
            new PdfString(palette, false),
        };
    }
    private static PngDecodedSamples Decode(byte[] idat, int width, int height,
        int bitDepth, int colorType, bool interlaced, byte[] palette,
        byte[]? transparency)
    {
        // Decoding is done by the imaging decoder; only the mapping of
        // the color type to a color space happens here.
        var samples = PngDecoder.DecodeSamples(new PngChunks(
            width, height, bitDepth, colorType, interlaced, palette,
            transparency, idat));
        // Color types 2 and 6 map to RGB and 3 maps to Indexed. Every other type, including 0 and
        // 4, maps to gray, with any alpha carried separately in samples.Alpha.
        var colorSpace = colorType switch
        {
            2 or 6 => PngColorSpace.Rgb,
            3 => PngColorSpace.Indexed,
            _ => PngColorSpace.Gray,
        };
        return new PngDecodedSamples(samples.Width, samples.Height, colorSpace,
            samples.Color, samples.Alpha, samples.Palette);
    }
    private static byte[] Deflate(byte[] data)
    {
        using var memory = new MemoryStream();
        // The zlib format, with its header and checksum, is what FlateDecode expects. leaveOpen
        // keeps memory usable after the compressor is disposed. Disposal at the end of this block
        // flushes the final deflate block, so ToArray must come after it.
        using (var zlib = new ZLibStream(memory, CompressionLevel.Optimal,
            leaveOpen: true))
            zlib.Write(data, 0, data.Length);
        return memory.ToArray();
    }
}
