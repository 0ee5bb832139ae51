/*
 * Reads a PNG's pixel width and height from its fixed header, after checking the 8-byte signature
 * and that the first chunk at offset 12 is IHDR, whose big-endian width and height sit at offsets
 * 16 and 20.
 */
using System.Buffers.Binary;

namespace Cff2Charstrings;

internal static class PngHeaderReader
{
    public static (int Breite, int Höhe) ReadPngSize(ReadOnlySpan<byte> png)
    {
        if (png.Length < 24)
        {
            throw new ArgumentException(Resources.Messages.gD(), nameof(png));
        }

        ReadOnlySpan<byte> signatur = [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10];
        if (!png[..8].SequenceEqual(signatur) || !png.Slice(12, 4).SequenceEqual("IHDR"u8))
        {
            throw new ArgumentException(Resources.Messages.gE(), nameof(png));
        }

        var breite = BinaryPrimitives.ReadUInt32BigEndian(png.Slice(16, 4));
        var höhe = (int)BinaryPrimitives.ReadUInt32BigEndian(png.Slice(20, 4));
        // Casting to int turns sizes above int.MaxValue negative, so the same check rejects them
        // along with zero.
        if ((int)breite <= 0 || höhe <= 0)
        {
            throw new ArgumentException(Resources.Messages.ge(), nameof(png));
        }

        return ((int)breite, höhe);
    }
}
