/*
 * Parses one JBIG2 segment header from a byte span at a given offset and reads all multi-byte
 * fields big-endian. ReadHeader moves a cursor through the segment number, flags, referred-to
 * count and list, page association and data length, then records how many bytes it used. Every
 * read goes through Require, so a truncated header raises InvalidDataException instead of reading
 * out of range.
 */
namespace AlnoTo.Imaging;

using System;
using System.Buffers.Binary;
using System.IO;

public sealed record Jbig2SegmentHeader(
    uint SegmentNumber,
    byte Flags,
    int Type,
    uint[] ReferredToSegments,
    long PageAssociation,
    uint DataLength,
    int HeaderLength);

public static class Jbig2SegmentReader
{
    public static Jbig2SegmentHeader ReadHeader(ReadOnlySpan<byte> data, int offset)
    {
        int p = offset;
        uint number = ReadU32(data, ref p);
        byte flags = ReadU8(data, ref p);
        int type = flags & 0x3F;
        // Flag bit 0x40 selects a four-byte page association instead of one byte.
        int pageAssocSize = (flags & 0x40) != 0 ? 4 : 1;
        // The byte is only peeked because the short form uses its top three bits, while the long
        // form rereads it as the first byte of a 32-bit word.
        byte counts = Peek(data, p);
        int referredCount;
        if ((counts >> 5) == 7)
        {
            // T.88: extended reference count is 29 bits and followed by retain bits.
            referredCount = checked((int)(ReadU32(data, ref p) & 0x1FFFFFFF));
            // Retention bits cover the segment itself plus each referred segment, rounded up to
            // whole bytes: 20 references need (20 + 8) / 8 = 3 bytes.
            int retainBytes = (referredCount + 8) / 8;
            Require(data, p, retainBytes); p += retainBytes;
        }
        else
        {
            referredCount = counts >> 5;
            p++;
        }

        // The width of each referred number follows this segment's own number: number 300 uses two
        // bytes per reference and 70000 uses four.
        int referredSize = number <= 256 ? 1 : number <= 65536 ? 2 : 4;
        // The check comes before the allocation, so a huge declared count in a short buffer fails
        // without creating a large array.
        if ((long)referredCount * referredSize > data.Length - (long)p)
        {
            throw new InvalidDataException("JBIG2-Segmentkopf endet vor seinen Daten.");
        }
        uint[] referred = new uint[referredCount];
        for (int i = 0; i < referredCount; i++)
        {
            referred[i] = referredSize switch
            {
                1 => ReadU8(data, ref p),
                2 => ReadU16(data, ref p),
                _ => ReadU32(data, ref p)
            };
        }
        long association = pageAssocSize == 1 ? ReadU8(data, ref p) : ReadU32(data, ref p);
        uint length = ReadU32(data, ref p);
        // HeaderLength is the number of bytes consumed, so offset plus HeaderLength is where the
        // segment data begins.
        return new Jbig2SegmentHeader(number, flags, type, referred, association, length, p - offset);
    }

    private static void Require(ReadOnlySpan<byte> data, int p, int need)
    {
        // The long sum avoids int overflow when p is close to int.MaxValue.
        if (p < 0 || need < 0 || (long)p + need > data.Length)
        {
            throw new InvalidDataException("JBIG2-Segmentkopf endet vor seinen Daten.");
        }
    }

    private static byte Peek(ReadOnlySpan<byte> data, int p)
    {
        Require(data, p, 1); return data[p];
    }
    private static byte ReadU8(ReadOnlySpan<byte> data, ref int p)
    {
        Require(data, p, 1); return data[p++];
    }
    private static uint ReadU16(ReadOnlySpan<byte> data, ref int p)
    {
        Require(data, p, 2);
        ushort value = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(p, 2)); p += 2; return value;
    }
    private static uint ReadU32(ReadOnlySpan<byte> data, ref int p)
    {
        Require(data, p, 4);
        uint value = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(p, 4)); p += 4; return value;
    }
}
