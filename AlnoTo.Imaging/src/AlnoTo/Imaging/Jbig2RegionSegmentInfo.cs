namespace AlnoTo.Imaging;

using System.Buffers.Binary;

/// <summary>
/// Region-Segment-Informationsfeld der JBIG2-Region-Segmente, T.88 7.4.1.
/// </summary>
/// <param name="Width">Breite in Pixeln (32-Bit).</param>
/// <param name="Height">Höhe in Pixeln.</param>
/// <param name="X">Horizontaler Versatz in der Seite.</param>
/// <param name="Y">Vertikaler Versatz in der Seite.</param>
/// <param name="Flags">Kombinationsoperator in den unteren 3 Bits.</param>
public sealed record class Jbig2RegionSegmentInfo(uint Width, uint Height, int X, int Y, byte Flags)
{
    /// <summary>Kombinationsoperator (0=OR 1=AND 2=XOR 3=XNOR 4=ersetzen).</summary>
    public int CombinationOperator => this.Flags & 0x07;

    /// <summary>Liest das 17-Byte-Feld ab <paramref name="p"/> und rückt den Zeiger weiter.</summary>
    public static Jbig2RegionSegmentInfo Read(ReadOnlySpan<byte> data, ref int p)
    {
        // The long sum keeps p near int.MaxValue from overflowing. The field is 17 bytes: width,
        // height, X and Y at 4 bytes each, then 1 flags byte.
        if (p < 0 || (p + 17L) > data.Length)
        {
            throw new InvalidDataException("JBIG2: Region-Informationsfeld abgeschnitten.");
        }

        var w = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(p, 4));
        var h = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(p + 4, 4));
        // X and Y are read unsigned and reinterpreted as signed, so 0xFFFFFFFF becomes -1.
        uint x = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(p + 8, 4));
        uint y = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(p + 12, 4));
        var f = data[p + 16];
        // p moves only after every read has succeeded, so it is unchanged when this throws.
        p += 17;
        return new Jbig2RegionSegmentInfo(w, h, (int)x, (int)y, f);
    }
}
