/*
 * Writes and reads the variable-length pass count of a packet header. EncodeNumPasses and
 * DecodeNumPasses must agree bit for bit, since a wrong field width shifts every later header bit.
 */
namespace AlnoTo.Imaging;

/// <summary>
/// Codec of the packet header value "number of coding passes": one bit,
/// "10", "11" plus two bits, "1111" plus five bits, or "1111 11111" plus
/// seven bits from 37 on.
/// </summary>
public static class Jpeg2000PacketHeader
{
    public static void EncodeNumPasses(Jpeg2000PacketBitWriter writer, int passes)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // The longest code adds 37 to a 7-bit field, so 37 + 127 = 164 is the top.
        if (passes is < 1 or > 164)
            throw new ArgumentOutOfRangeException(nameof(passes));
        if (passes == 1) { writer.WriteBit(0); return; }
        if (passes == 2) { writer.WriteBit(1); writer.WriteBit(0); return; }
        if (passes <= 5)
        {
            writer.WriteBit(1); writer.WriteBit(1);
            WriteBits(writer, passes - 3, 2);
            return;
        }
        writer.WriteBit(1); writer.WriteBit(1); writer.WriteBit(1); writer.WriteBit(1);
        if (passes <= 36) { WriteBits(writer, passes - 6, 5); return; }
        WriteBits(writer, 31, 5);
        WriteBits(writer, passes - 37, 7);
    }

    public static int DecodeNumPasses(Jpeg2000PacketBitReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        if (reader.ReadBit() == 0) return 1;
        if (reader.ReadBit() == 0) return 2;
        // An all-ones field escapes to the next, wider one. Bits 1110 give 3 + 2 = 5, while 1111
        // followed by 11111 reads seven more bits.
        var two = reader.ReadBits(2);
        if (two != 3) return 3 + two;
        var five = reader.ReadBits(5);
        if (five != 31) return 6 + five;
        return 37 + reader.ReadBits(7);
    }

    private static void WriteBits(Jpeg2000PacketBitWriter writer, int value, int count)
    {
        for (var i = count - 1; i >= 0; i--)
            writer.WriteBit((value >> i) & 1);
    }
}
