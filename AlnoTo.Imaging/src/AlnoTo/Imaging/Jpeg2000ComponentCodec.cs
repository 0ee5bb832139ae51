using System;
using System.Collections.Generic;

namespace AlnoTo.Imaging;

/// <summary>
/// Bit writer with bit stuffing: after an 0xff byte, the next byte carries 7 bits.
/// </summary>
public sealed class Jpeg2000PacketBitWriter
{
    private readonly List<byte> buffer = new();
    private byte currentByte;
    private int bitPosition = 7;
    private bool bitStuffing;

    public void WriteBit(int bit)
    {
        if((bit & 1) != 0) {
            currentByte |= (byte)(1 << bitPosition);
        }
        bitPosition--;
        if(bitPosition >= 0) {
            return;
        }

        buffer.Add(currentByte);
        // A byte that follows 0xff gets only 7 bits, so its top bit always stays zero and it is
        // below 0x80.
        bitStuffing = currentByte == 0xff;
        currentByte = 0;
        bitPosition = bitStuffing ? 6 : 7;
    }

    public byte[] Finish()
    {
        // A byte with no bits written yet is not emitted; a partly filled byte is flushed with its
        // unused low bits zero. After a final 0xff the stuffing zero byte is still emitted.
        int zeroBitPosition = bitStuffing ? 6 : 7;
        if(bitPosition != zeroBitPosition || bitStuffing) {
            buffer.Add(currentByte);
        }

        return buffer.ToArray();
    }
}

/// <summary>
/// Bit reader for packet headers with bit stuffing after 0xff bytes.
/// </summary>
public sealed class Jpeg2000PacketBitReader
{
    private readonly byte[] data;
    private int position;
    private byte currentByte;
    private bool previousWasFF;
    private int bitPosition = -1;

    public Jpeg2000PacketBitReader(byte[] data, int offset = 0)
    {
        if(data == null) {
            throw new ArgumentNullException(nameof(data));
        }
        this.data = data;
        position = offset;
    }

    public int ReadBit()
    {
        if(bitPosition < 0) {
            bool wasFF = previousWasFF;
            // Past the end of the data the reader yields zero bits rather than throwing.
            currentByte = position < data.Length ? data[position++] : (byte)0;
            previousWasFF = currentByte == 0xff;
            // Mirrors the writer: the byte after 0xff carries only its low 7 bits.
            bitPosition = wasFF ? 6 : 7;
        }

        int bit = (currentByte >> bitPosition) & 1;
        bitPosition--;
        return bit;
    }

    public int ReadBits(int count)
    {
        int value = 0;
        for(int index = 0; index < count; index++) {
            value = (value << 1) | ReadBit();
        }
        return value;
    }

    /// <summary>
    /// Index of the next unread byte; once any bit of a byte is read, that whole byte counts as
    /// consumed. The stuffing zero byte after a final 0xff belongs to the header.
    /// </summary>
    public int BytePosition => previousWasFF ? position + 1 : position;

    /// <summary>
    /// Drops the rest of the current byte but keeps the 0xff state, so a byte after 0xff still
    /// yields 7 bits.
    /// </summary>
    public void AlignToByte() => bitPosition = -1;
}

/// <summary>Variable-length encoding of the number of coding passes in a packet header.</summary>
public static class Jpeg2000PacketHeader
{
    /// <summary>Writes the number of new coding passes terminated in a codeword segment.</summary>
    public static void EncodeNumPasses(Jpeg2000PacketBitWriter writer, int passes)
    {
        if(writer == null) {
            throw new ArgumentNullException(nameof(writer));
        }
        if(passes < 1 || passes > 164) {
            throw new ArgumentOutOfRangeException(nameof(passes));
        }
        // Codes: 1 is 0, 2 is 10, 3 to 5 are 11 plus 2 bits, 6 to 36 are 1111 plus 5 bits, and 37
        // to 164 are 1111 11111 plus 7 bits. For example, 4 is 1101.
        if(passes == 1) {
            writer.WriteBit(0);
        } else if(passes == 2) {
            writer.WriteBit(1);
            writer.WriteBit(0);
        } else if(passes <= 5) {
            writer.WriteBit(1);
            writer.WriteBit(1);
            WriteBits(writer, passes - 3, 2);
        } else {
            writer.WriteBit(1);
            writer.WriteBit(1);
            writer.WriteBit(1);
            writer.WriteBit(1);
            if(passes <= 36) {
                WriteBits(writer, passes - 6, 5);
            } else {
                WriteBits(writer, 31, 5);
                WriteBits(writer, passes - 37, 7);
            }
        }
    }

    /// <summary>Reads the number of new coding passes terminated in a codeword segment.</summary>
    public static int DecodeNumPasses(Jpeg2000PacketBitReader reader)
    {
        if(reader == null) {
            throw new ArgumentNullException(nameof(reader));
        }
        if(reader.ReadBit() == 0) {
            return 1;
        }
        if(reader.ReadBit() == 0) {
            return 2;
        }
        int prefix = reader.ReadBits(2);
        // A 2-bit value of 3 escapes to the 5-bit range, which is why the encoder writes four ones
        // for 6 and above.
        if(prefix != 3) {
            return 3 + prefix;
        }
        int value = reader.ReadBits(5);
        // Likewise, 31 escapes to the 7-bit range, which tops out at 37 + 127 = 164.
        if(value != 31) {
            return 6 + value;
        }
        return 37 + reader.ReadBits(7);
    }

    private static void WriteBits(Jpeg2000PacketBitWriter writer, int value, int count)
    {
        for(int bit = count - 1; bit >= 0; bit--) {
            writer.WriteBit((value >> bit) & 1);
        }
    }
}
