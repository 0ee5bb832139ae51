/*
 * Builds small 8-bit RGB PNGs for the image tests and decodes them back. Pixels come from a
 * callback, and each row is prefixed with filter byte 0. All rows are zlib-compressed into one
 * IDAT, and Chunk writes each chunk as a big-endian length, then type, body and a CRC-32 over type
 * and body. Rgb reads pixels back through the library's own PNG decoder.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using AlnoTo.Pdf.Content;

namespace AlnoTo.Layout.Pdf.Tests;

/// <summary>Small PNG images made by the tests, and their pixels read back.</summary>
internal static class TestImages
{
    public static byte[] Png2x1((byte R, byte G, byte B) left, (byte R, byte G, byte B) right) =>
        Png(2, 1, (x, _) => x == 0 ? left : right);

    public static byte[] Png(int width, int height, Func<int, int, (byte R, byte G, byte B)> pixel)
    {
        var rows = new MemoryStream();
        for (int y = 0; y < height; y++)
        {
            // Filter type 0 leaves the row's bytes unchanged.
            rows.WriteByte(0);
            for (int x = 0; x < width; x++)
            {
                var (r, g, b) = pixel(x, y);
                rows.Write([r, g, b]);
            }
        }
        byte[] row = rows.ToArray();
        var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10]);
        // IHDR holds width, height, bit depth and colour type. Its last three bytes (compression,
        // filter and interlace) stay 0.
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; // bit depth
        header[9] = 2; // truecolour
        Chunk(png, "IHDR", header);
        var data = new MemoryStream();
        // The ZLibStream must be disposed before data.ToArray so the compressed tail is flushed,
        // and leaveOpen keeps data readable afterwards.
        using (var z = new ZLibStream(data, CompressionLevel.Optimal, leaveOpen: true)) z.Write(row);
        Chunk(png, "IDAT", data.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    public static byte[] Rgb(byte[] png) => PngImage.Parse(png).DecodeSamples().Color;

    private static void Chunk(Stream png, string type, byte[] body)
    {
        var length = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, body.Length);
        png.Write(length);
        byte[] typeAndBody = [.. Encoding.ASCII.GetBytes(type), .. body];
        png.Write(typeAndBody);
        var crc = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(crc, Crc(typeAndBody));
        png.Write(crc);
    }

    /// <summary>
    /// This is the bitwise reflected CRC-32 that PNG uses: start at all ones, process eight bits
    /// per byte, then invert at the end.
    /// </summary>
    private static uint Crc(byte[] bytes)
    {
        uint c = 0xFFFFFFFF;
        foreach (byte b in bytes)
        {
            c ^= b;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        }
        return ~c;
    }
}
