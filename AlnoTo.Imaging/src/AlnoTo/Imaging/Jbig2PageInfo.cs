/*
 * Parses page information segment data, taking the width and height as big-endian 32-bit values
 * and the default pixel from one flag bit.
 */
using System.Buffers.Binary;

namespace AlnoTo.Imaging;

public sealed record Jbig2PageInfo(
    uint Width,
    uint Height,
    int DefaultPixel)
{
    public static Jbig2PageInfo Read(ReadOnlySpan<byte> data)
    {
        // Seventeen bytes are required because the flags byte sits at offset 16, while bytes 8 to
        // 15 are not read.
        if (data.Length < 17)
        {
            throw new InvalidDataException("JBIG2 page information segment is too short.");
        }

        uint width = BinaryPrimitives.ReadUInt32BigEndian(data[..4]);
        uint height = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(4, 4));
        byte flags = data[16];
        return new Jbig2PageInfo(width, height, (flags >> 2) & 1);
    }
}
