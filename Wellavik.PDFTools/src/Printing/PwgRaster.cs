/*
 * Decodes PWG and URF raster streams into uncompressed pixel pages and turns them into a PDF.
 * ReadPages picks the format from the magic bytes, then reads one header after another. Each
 * header is followed by a call to Unpack, which decodes that page's packed rows and advances the
 * shared offset by reference, so that the next header is read right after the page data.
 * PwgRasterToPdf.Convert encodes each decoded page as a PNG. It places the image over a whole page
 * whose size in points comes from pixels and dpi.
 */
using System.Buffers.Binary;
using System.IO;
using AlnoTo.Imaging;

namespace Wellavik.PDFTools.Printing;

/// <summary>Eine entpackte Rasterseite: Pixel je Zeile, 1 (Grau) oder 3 (RGB) Bytes je Pixel.</summary>
internal sealed record PwgRasterPage(int Width, int Height, int DpiX, int DpiY, PwgRasterColorSpace ColorSpace, byte[] Pixels);

/// <summary>
/// Liest PWG-Raster (PWG 5102.4, "RaS2") und Apple-Raster (URF, "UNIRAST") mit 8 Bit je Farbe
/// in Grau, Schwarz (invertiert zu Grau) oder RGB. Beide packen Zeilen gleich: ein Byte
/// Zeilenwiederholung, dann Laeufe (0–127: ein Pixel n+1-mal, 129–255: 257−n Pixel woertlich,
/// 128: Rest der Zeile weiss).
/// </summary>
internal static class PwgRaster
{
    /// <summary>
    /// Size of each page header; it follows the 4-byte sync word and each preceding page's data.
    /// </summary>
    private const int PwgHeaderLength = 1796;
    private const int UrfHeaderLength = 32;

    public static bool IsPwgRaster(ReadOnlySpan<byte> data) => data.StartsWith("RaS2"u8);

    public static bool IsUrf(ReadOnlySpan<byte> data) => data.StartsWith("UNIRAST\0"u8);

    public static IReadOnlyList<PwgRasterPage> ReadPages(ReadOnlySpan<byte> data)
    {
        var pages = new List<PwgRasterPage>();
        if (IsPwgRaster(data))
        {
            // Skips the "RaS2" sync word.
            int at = 4;
            // Stops when less than a full header remains, so trailing bytes shorter than a header
            // are ignored.
            while (at + PwgHeaderLength <= data.Length)
            {
                ReadOnlySpan<byte> header = data.Slice(at, PwgHeaderLength);
                // All header fields are big-endian 32-bit values at fixed offsets.
                int dpiX = (int)U32(header, 276), dpiY = (int)U32(header, 280);
                int width = (int)U32(header, 372), height = (int)U32(header, 376);
                int bitsPerColor = (int)U32(header, 384), bitsPerPixel = (int)U32(header, 388);
                int colorOrder = (int)U32(header, 396), space = (int)U32(header, 400);
                // The offset has to point past the header before Unpack starts reading row data.
                at += PwgHeaderLength;
                (PwgRasterColorSpace colorSpace, bool invert) = space switch
                {
                    0 or 18 => (PwgRasterColorSpace.Gray, false),
                    3 => (PwgRasterColorSpace.Gray, true),
                    1 or 19 or 20 => (PwgRasterColorSpace.Rgb, false),
                    _ => throw new InvalidDataException($"PWG-Raster: Farbraum {space} wird nicht unterstuetzt."),
                };
                int channels = colorSpace == PwgRasterColorSpace.Rgb ? 3 : 1;
                // Only 8 bits per color in chunky order is decoded: 8 bits per pixel for gray, 24
                // for RGB.
                if (bitsPerColor != 8 || bitsPerPixel != 8 * channels || colorOrder != 0)
                    throw new InvalidDataException($"PWG-Raster: {bitsPerColor} Bit je Farbe / {bitsPerPixel} Bit je Pixel werden nicht unterstuetzt.");
                pages.Add(new PwgRasterPage(width, height, dpiX, dpiY, colorSpace, Unpack(data, ref at, width, height, channels, invert)));
            }
        }
        else if (IsUrf(data))
        {
            // Skips the 8-byte "UNIRAST\0" magic plus the 4 following bytes.
            int at = 12;
            while (at + UrfHeaderLength <= data.Length)
            {
                ReadOnlySpan<byte> header = data.Slice(at, UrfHeaderLength);
                // The first two header bytes hold bits per pixel and color space.
                int bitsPerPixel = header[0], space = header[1];
                // URF has a single resolution, used for both axes.
                int width = (int)U32(header, 12), height = (int)U32(header, 16), dpi = (int)U32(header, 20);
                at += UrfHeaderLength;
                (PwgRasterColorSpace colorSpace, int channels) = (space, bitsPerPixel) switch
                {
                    (0 or 4, 8) => (PwgRasterColorSpace.Gray, 1),
                    (1, 24) => (PwgRasterColorSpace.Rgb, 3),
                    _ => throw new InvalidDataException($"URF: Farbraum {space} mit {bitsPerPixel} Bit je Pixel wird nicht unterstuetzt."),
                };
                pages.Add(new PwgRasterPage(width, height, dpi, dpi, colorSpace, Unpack(data, ref at, width, height, channels, invert: false)));
            }
        }
        else
        {
            throw new InvalidDataException("Weder PWG-Raster noch URF.");
        }
        return pages;
    }

    /// <summary>
    /// Decodes height rows of width times channels bytes. On return, the offset points just after
    /// the page's last packed row.
    /// </summary>
    private static byte[] Unpack(ReadOnlySpan<byte> data, ref int at, int width, int height, int channels, bool invert)
    {
        // The long multiplication rejects sizes whose byte count would overflow an int.
        if (width <= 0 || height <= 0 || (long)width * height * channels > int.MaxValue)
            throw new InvalidDataException("Rasterseite mit ungueltiger Groesse.");
        int lineBytes = width * channels;
        byte[] pixels = new byte[lineBytes * height];
        int row = 0;
        while (row < height)
        {
            if (at >= data.Length) throw new InvalidDataException("Rasterdaten enden vor der letzten Zeile.");
            // A repeat byte n means the decoded line is used n+1 times, so 0 writes it once.
            int repeat = data[at++] + 1;
            byte[] line = new byte[lineBytes];
            int x = 0;
            while (x < lineBytes)
            {
                if (at >= data.Length) throw new InvalidDataException("Rasterdaten enden mitten in einer Zeile.");
                int code = data[at++];
                if (code == 128)
                {
                    // Inverted (black) pages fill with 0 here, because the later inversion turns 0
                    // into white 255.
                    line.AsSpan(x).Fill(invert ? (byte)0 : (byte)255);
                    x = lineBytes;
                }
                else if (code < 128)
                {
                    // A repeat run reads one pixel and writes it code+1 times: code 2 with RGB
                    // writes 3 pixels, 9 bytes, from 3 input bytes.
                    int count = (code + 1) * channels;
                    if (at + channels > data.Length || x + count > lineBytes) throw new InvalidDataException("Rasterlauf ueber das Zeilenende.");
                    for (int k = 0; k < count; k += channels) data.Slice(at, channels).CopyTo(line.AsSpan(x + k));
                    at += channels;
                    x += count;
                }
                else
                {
                    // A literal run copies 257-code pixels: 255 gives 2 pixels, and 129 gives 128.
                    int count = (257 - code) * channels;
                    if (at + count > data.Length || x + count > lineBytes) throw new InvalidDataException("Rasterlauf ueber das Zeilenende.");
                    data.Slice(at, count).CopyTo(line.AsSpan(x));
                    at += count;
                    x += count;
                }
            }
            // Inversion runs on the decoded line, before it is copied into the page.
            if (invert)
            {
                for (int k = 0; k < line.Length; k++) line[k] = (byte)(255 - line[k]);
            }
            // Repeats that would go past the last row are dropped instead of raising an error.
            for (int r = 0; r < repeat && row < height; r++, row++)
                line.CopyTo(pixels, row * lineBytes);
        }
        return pixels;
    }

    private static uint U32(ReadOnlySpan<byte> span, int offset) => BinaryPrimitives.ReadUInt32BigEndian(span.Slice(offset, 4));
}

/// <summary>Setzt jede Rasterseite als Bild auf eine PDF-Seite in ihrer Druckgroesse (Pixel / dpi × 72 pt).</summary>
internal static class PwgRasterToPdf
{
    public static ReadOnlyMemory<byte> Convert(ReadOnlyMemory<byte> raster)
    {
        IReadOnlyList<PwgRasterPage> pages = PwgRaster.ReadPages(raster.Span);
        // A stream with a valid magic but no complete page header yields no pages and is rejected
        // here.
        if (pages.Count == 0) throw new InvalidDataException("Die Rasterdaten enthalten keine Seite.");
        AlnoTo.Layout.Pdf.PdfDocumentBuilder builder = new();
        foreach (PwgRasterPage page in pages)
        {
            int channels = page.ColorSpace == PwgRasterColorSpace.Rgb ? 3 : 1;
            byte[] png = PngEncoder.WriteTrueColor(page.Width, page.Height, page.Pixels, channels);
            // Points are pixels × 72 / dpi, with 300 dpi assumed when the header gives 0. For
            // example, 2550 px at 300 dpi gives 612 pt.
            double width = page.Width * 72.0 / (page.DpiX > 0 ? page.DpiX : 300);
            double height = page.Height * 72.0 / (page.DpiY > 0 ? page.DpiY : 300);
            AlnoTo.Layout.Pdf.PageCanvas canvas = builder.AddPage(AlnoTo.Layout.PageSize.Custom(width, height));
            // The image is drawn over the full page, with no margin.
            canvas.DrawImageInFrame(png, 0, 0, width, height);
        }
        return builder.Build();
    }
}
