using System;
using System.Buffers.Binary;
using System.IO;

namespace AlnoTo.Imaging;

/// <summary>
/// Parsed JBIG2 segment header: segment number, flags, type of data, the segments this one
/// refers back to, page association, the length of its data part and of the header itself.
/// </summary>
public sealed record Jbig2SegmentHeader(
    uint SegmentNumber,
    byte Flags,
    int Type,
    uint[] ReferredToSegments,
    long PageAssociation,
    uint DataLength,
    int HeaderLength);

/// <summary>
/// Parses the embedded segment headers of a raw JBIG2 stream, as found inside a
/// <c>/Filter /JBIG2Decode</c> PDF stream (the <c>/JBIG2Globals</c> stream, when present,
/// holds segments with the same wire format).
/// </summary>
public static class Jbig2SegmentReader {
    /// <summary>Parses one segment header starting exactly at <paramref name="offset"/>.</summary>
    public static Jbig2SegmentHeader ReadHeader(ReadOnlySpan<byte> data, int offset) {
        int position = offset;
        uint segmentNumber = ReadUInt32(data, ref position);
        byte flags = ReadUInt8(data, ref position);
        int type = flags & 0x3F;
        // Flag bit 6 selects a 4-byte page association; otherwise it is 1 byte.
        int pageAssociationSize = (flags & 0x40) != 0 ? 4 : 1;

        // This peeks without advancing, because in the long form this byte is the first of a
        // 4-byte field.
        byte referenceFlags = ReadUInt8(data, position);
        int referredToCount;
        // Top three bits of 7 select the long form: a 32-bit field whose low 29 bits are the
        // count, followed by the retain bytes.
        if (referenceFlags >> 5 == 7) {
            referredToCount = checked((int)(ReadUInt32(data, ref position) & 0x1FFFFFFF));
            // There is one retain bit per referred segment plus one for this segment, rounded up
            // to whole bytes. A count of 10 gives 11 bits, which is 2 bytes.
            int retainBytes = (referredToCount + 8) / 8;
            // This check runs before skipping, so a truncated header raises InvalidDataException
            // and not an out-of-range error.
            EnsureAvailable(data, position, retainBytes);
            position += retainBytes;
        } else {
            // In the short form the count and retain bits share this one byte, so only one byte is
            // consumed.
            referredToCount = referenceFlags >> 5;
            position += 1;
        }

        // Referred-to numbers are sized by this segment's number: up to 256 uses 1 byte, up to
        // 65536 uses 2 bytes, and anything larger uses 4.
        int referredSegmentSize = segmentNumber <= 256 ? 1 : segmentNumber <= 65536 ? 2 : 4;
        uint[] referredToSegments = new uint[referredToCount];
        for (int index = 0; index < referredToCount; index++) {
            referredToSegments[index] = referredSegmentSize switch {
                1 => ReadUInt8(data, ref position),
                2 => ReadUInt16(data, ref position),
                _ => ReadUInt32(data, ref position),
            };
        }

        long pageAssociation = pageAssociationSize == 1 ? ReadUInt8(data, ref position) : ReadUInt32(data, ref position);
        uint dataLength = ReadUInt32(data, ref position);
        // HeaderLength is the number of bytes consumed, so the data part starts at offset +
        // HeaderLength.
        return new Jbig2SegmentHeader(segmentNumber, flags, type, referredToSegments, pageAssociation, dataLength, position - offset);
    }

    private static void EnsureAvailable(ReadOnlySpan<byte> data, int offset, int byteCount) {
        // The sum is taken in long so a large byteCount cannot wrap past the length check.
        if (offset < 0 || byteCount < 0 || (long)offset + byteCount > data.Length) throw new InvalidDataException("Truncated JBIG2 segment header.");
    }

    private static byte ReadUInt8(ReadOnlySpan<byte> data, int offset) {
        EnsureAvailable(data, offset, 1);
        return data[offset];
    }

    private static byte ReadUInt8(ReadOnlySpan<byte> data, ref int offset) {
        EnsureAvailable(data, offset, 1);
        return data[offset++];
    }

    private static uint ReadUInt16(ReadOnlySpan<byte> data, ref int offset) {
        EnsureAvailable(data, offset, 2);
        uint value = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(offset, 2));
        offset += 2;
        return value;
    }

    private static uint ReadUInt32(ReadOnlySpan<byte> data, ref int offset) {
        EnsureAvailable(data, offset, 4);
        uint value = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(offset, 4));
        offset += 4;
        return value;
    }
}
