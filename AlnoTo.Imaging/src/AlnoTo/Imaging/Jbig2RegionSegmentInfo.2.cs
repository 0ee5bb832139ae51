/*
 * Parses the 17-byte header shared by JBIG2 region segments: big-endian width, height, X and Y,
 * then one flag byte whose low three bits give the combination operator. Read advances the
 * caller's offset past the header.
 */
namespace AlnoTo.Imaging;

/// <summary>Gemeinsamer Kopf der JBIG2-Regionsegmente (T.88/7.4.1).</summary>
public sealed record Jbig2RegionSegmentInfo(uint Width, uint Height, int X, int Y, byte Flags)
{
    /// <summary>Kombinationsoperator der Region (untere drei Flagbits).</summary>
    public int CombinationOperator => Flags & 7;

    /// <summary>Liest den Regionskopf an der Position <paramref name="offset"/>.</summary>
    public static Jbig2RegionSegmentInfo Read(ReadOnlySpan<byte> data, ref int offset)
    {
        // The bounds check is computed in long, so a large offset cannot overflow it.
        if (offset < 0 || offset + 17L > data.Length) throw new InvalidDataException("JBIG2-Regionsinfo ist unvollstaendig.");
        uint width = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(data.Slice(offset, 4));
        uint height = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(data.Slice(offset + 4, 4));
        uint x = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(data.Slice(offset + 8, 4));
        uint y = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(data.Slice(offset + 12, 4));
        byte flags = data[offset + 16];
        offset += 17;
        // X and Y are reinterpreted as signed, so 0xFFFFFFFF becomes -1; width and height stay
        // unsigned.
        return new Jbig2RegionSegmentInfo(width, height, unchecked((int)x), unchecked((int)y), flags);
    }
}
