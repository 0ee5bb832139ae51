using AlnoTo.Imaging;
using AlnoTo.Pdf.Objects;
namespace AlnoTo.Pdf.Content;
/// <summary>A JPEG used directly as a PDF image XObject (DCTDecode).
/// The file bytes are embedded unchanged; PDF derives the pixel data
/// from the JPEG stream itself.</summary>
public sealed class JpegImage : IRasterImage
{
    private JpegImage(ReadOnlyMemory<byte> bytes, int width, int height,
        int components, int bitsPerComponent, bool hasAdobeMarker)
    {
        Bytes = bytes;
        Width = width;
        Height = height;
        Components = components;
        BitsPerComponent = bitsPerComponent;
        HasAdobeMarker = hasAdobeMarker;
    }
    public ReadOnlyMemory<byte> Bytes { get; }
    public int Width { get; }
    public int Height { get; }
    public int Components { get; }
    public int BitsPerComponent { get; }
    public bool HasAdobeMarker { get; }
    public static JpegImage Parse(ReadOnlyMemory<byte> data)
    {
        var information = JpegKopf.Lies(data.Span);
        return new JpegImage(data, information.Breite, information.Hoehe,
            information.Komponenten, information.Bits,
            HasAdobeSegment(data.Span));
    }
    /// <summary>Whether an APP14 segment beginning with "Adobe" precedes the scan; the header that
    /// JpegKopf reads does not carry it.</summary>
    private static bool HasAdobeSegment(ReadOnlySpan<byte> data)
    {
        int pos = 2;
        while (pos + 3 < data.Length && data[pos] == 0xFF)
        {
            byte marker = data[pos + 1];
            if (marker == 0xFF) { pos++; continue; }
            if (marker is 0xD9 or 0xDA) break;
            if (marker == 0x01 || marker is >= 0xD0 and <= 0xD7) { pos += 2; continue; }
            int length = (data[pos + 2] << 8) | data[pos + 3];
            if (marker == 0xEE && length >= 7 && pos + 9 <= data.Length && data.Slice(pos + 4, 5).SequenceEqual("Adobe"u8))
                return true;
            pos += 2 + length;
        }
        return false;
    }
    /// <summary>
    /// One component maps to gray and four to CMYK. Every other component count is treated as RGB.
    /// </summary>
    public PdfStream BuildXObject()
    {
        var colorSpace = Components switch
        {
            1 => "DeviceGray",
            4 => "DeviceCMYK",
            _ => "DeviceRGB",
        };

        var dictionary = new PdfDictionary
        {
            ["Type"] = new PdfName("XObject"),
            ["Subtype"] = new PdfName("Image"),
            ["Width"] = new PdfInteger(Width),
            ["Height"] = new PdfInteger(Height),
            ["ColorSpace"] = new PdfName(colorSpace),
            ["BitsPerComponent"] = new PdfInteger(BitsPerComponent),
            ["Filter"] = new PdfName("DCTDecode"),
        };
        // 4-component JPEGs from Photoshop are stored with inverted values;
        // the Adobe marker is the signal to compensate with Decode.
        if (Components == 4 && HasAdobeMarker)
            dictionary["Decode"] = new PdfArray
            {
                new PdfInteger(1), new PdfInteger(0),
                new PdfInteger(1), new PdfInteger(0),
                new PdfInteger(1), new PdfInteger(0),
                new PdfInteger(1), new PdfInteger(0),
            };

        return new PdfStream(dictionary, Bytes);
    }
    /// <summary>One indirect image object; the JPEG bytes are embedded
    /// without being copied.</summary>
    public EmbeddedImage Embed(int firstObjectNumber)
    {
        // Exactly one object is created, so the next free number is firstObjectNumber + 1.
        var id = new PdfObjectId(firstObjectNumber, 0);
        var reference = new PdfReference(id.Number, 0);
        return new EmbeddedImage(reference, new[] { (id, (PdfObject)BuildXObject()) },
            firstObjectNumber + 1);
    }
}
