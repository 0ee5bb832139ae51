/*
 * Rebuilds plain glyf and loca bytes from a transformed glyf table. SplitStreams reads a 36-byte
 * header of counts and sizes, then cuts the rest into sub-streams, each wrapped in a bounded
 * ByteSource. It walks the glyphs in index order, drawing contour counts, point counts, flags,
 * coordinates, components, boxes and instructions from their own streams. Simple glyphs go through
 * WriteSimpleGlyph and composites through WriteCompositeGlyph, and the recorded offsets become
 * loca via BuildLoca. Each ByteSource advances independently, so the glyphs must be consumed in
 * order for the streams to stay aligned.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using Resources;

namespace Cff2Charstrings;
#nullable enable

/// <summary>Rebuilds glyf and loca tables from the transformed glyf stream layout.</summary>
internal static class TableTransformDecoder
{
    public static (byte[] glyf, byte[] loca, int indexFormat) SplitStreams(byte[] data)
    {
        Span<byte> span = data.AsSpan();
        // Header fields: option flags at offset 2, glyph count at 4, index format at 6, then seven
        // 32-bit stream sizes from 8 through 32.
        int numGlyphs = ReadU16(span, 4);
        int indexFormat = ReadU16(span, 6);
        int nContourStreamSize = (int)ReadU32(span, 8);
        int nPointsStreamSize = (int)ReadU32(span, 12);
        int flagStreamSize = (int)ReadU32(span, 16);
        int glyphStreamSize = (int)ReadU32(span, 20);
        int compositeStreamSize = (int)ReadU32(span, 24);
        int bboxStreamSize = (int)ReadU32(span, 28);
        int instructionStreamSize = (int)ReadU32(span, 32);
        ushort optionFlags = ReadU16(span, 2);
        int offset = 36;
        // The streams follow the header back to back in this fixed order, and each ByteSource
        // reads only within its own range.
        ByteSource nContourStream = new(data, offset, nContourStreamSize);
        offset += nContourStreamSize;
        ByteSource nPointsStream = new(data, offset, nPointsStreamSize);
        offset += nPointsStreamSize;
        ByteSource flagStream = new(data, offset, flagStreamSize);
        offset += flagStreamSize;
        ByteSource glyphStream = new(data, offset, glyphStreamSize);
        offset += glyphStreamSize;
        ByteSource compositeStream = new(data, offset, compositeStreamSize);
        offset += compositeStreamSize;
        int bboxBitmapOffset = offset;
        // One bit per glyph, padded to whole 4-byte words: 10 glyphs need 4 bytes.
        int bitmapSize = ((numGlyphs + 31) >> 5) << 2;
        // The bbox stream opens with the per-glyph bitmap, and only the bytes after it hold box
        // values.
        ByteSource bboxStream = new(data, offset + bitmapSize, bboxStreamSize - bitmapSize);
        Span<byte> bboxBitmap = data.AsSpan(bboxBitmapOffset, bitmapSize);
        // Advances past the whole bbox stream, bitmap included.
        offset += bboxStreamSize;
        ByteSource instructionStream = new(data, offset, instructionStreamSize);
        offset += instructionStreamSize;
        ReadOnlySpan<byte> overlapBitmap = ReadOnlySpan<byte>.Empty;
        // Bit 0 of the option flags means an overlap bitmap of one bit per glyph, rounded up to
        // whole bytes, follows the instruction stream.
        if ((optionFlags & 1) != 0) { overlapBitmap = data.AsSpan(offset, (numGlyphs + 7) / 8); }
        using var output = new MemoryStream();
        int[] locaOffsets = new int[numGlyphs + 1];
        for (int glyph = 0; glyph < numGlyphs; glyph++)
        {
            // The start offset is recorded before anything is written, so an empty glyph ends
            // where it starts.
            locaOffsets[glyph] = (int)output.Length;
            short numContours = (short)nContourStream.ReadUInt16();
            // Bits are read most significant first: glyph 9 is bit 0x40 of byte 1.
            bool hasBbox = (bboxBitmap[glyph >> 3] & (0x80 >> (glyph & 7))) != 0;
            // An empty glyph writes no bytes and reads nothing further from the other streams.
            if (numContours == 0) { continue; }
            if (numContours > 0)
            {
                bool overlap = !overlapBitmap.IsEmpty && (overlapBitmap[glyph >> 3] & (0x80 >> (glyph & 7))) != 0;
                WriteSimpleGlyph(output, numContours, nPointsStream, flagStream, glyphStream, instructionStream, hasBbox, bboxStream, overlap);
            }
            else
            { WriteCompositeGlyph(output, compositeStream, glyphStream, instructionStream, bboxStream); }
            // Each glyph is padded to an even length so the halved offsets of short loca stay
            // exact.
            if ((output.Length & 1) != 0) { output.WriteByte(0); }
        }
        locaOffsets[numGlyphs] = (int)output.Length;
        // Short offsets cannot address more than 0x1FFFF bytes.
        if (indexFormat == 0 && locaOffsets[numGlyphs] > 131071) { indexFormat = 1; }
        byte[] loca = BuildLoca(locaOffsets, indexFormat);
        return (output.ToArray(), loca, indexFormat);
    }

    private static void WriteSimpleGlyph(MemoryStream output, short numContours, ByteSource nPointsStream, ByteSource flagStream, ByteSource glyphStream, ByteSource instructionStream, bool hasBbox, ByteSource bboxStream, bool overlapSimple)
    {
        // Per-contour point counts become cumulative end indices: counts 4 and 3 give endPoints 3
        // and 6.
        int[] endPoints = new int[numContours];
        int numPoints = 0;
        for (int i = 0; i < numContours; i++)
        {
            numPoints += nPointsStream.Read255UInt16();
            endPoints[i] = numPoints - 1;
        }
        int[] xs = new int[numPoints];
        int[] ys = new int[numPoints];
        bool[] onCurve = new bool[numPoints];
        int x = 0, y = 0;
        for (int i = 0; i < numPoints; i++)
        {
            // A clear high bit means on-curve; the low 7 bits choose how DecodeTriplet reads the
            // delta.
            byte flag = flagStream.ReadByte();
            onCurve[i] = (flag & 0x80) == 0;
            DecodeTriplet(flag & 0x7F, glyphStream, out int dx, out int dy);
            // Deltas accumulate into absolute coordinates, which the bbox fallback needs and which
            // are turned back into deltas on output.
            x += dx;
            y += dy;
            xs[i] = x;
            ys[i] = y;
        }
        // The instruction length comes from the glyph stream, but the instruction bytes come from
        // the instruction stream.
        int instructionLength = glyphStream.Read255UInt16();
        byte[] instructions = instructionStream.ReadBytes(instructionLength);
        short xMin, yMin, xMax, yMax;
        // An explicit box takes priority; otherwise the box is computed from the points, and a
        // glyph with no points gets zeros.
        if (hasBbox)
        {
            xMin = (short)bboxStream.ReadUInt16();
            yMin = (short)bboxStream.ReadUInt16();
            xMax = (short)bboxStream.ReadUInt16();
            yMax = (short)bboxStream.ReadUInt16();
        }
        else if (numPoints > 0)
        {
            xMin = (short)Min(xs);
            yMin = (short)Min(ys);
            xMax = (short)Max(xs);
            yMax = (short)Max(ys);
        }
        else
        { xMin = yMin = xMax = yMax = 0; }
        WriteInt16(output, numContours);
        WriteInt16(output, xMin);
        WriteInt16(output, yMin);
        WriteInt16(output, xMax);
        WriteInt16(output, yMax);
        for (int i = 0; i < numContours; i++) { WriteUInt16(output, (ushort)endPoints[i]); }
        WriteUInt16(output, (ushort)instructionLength);
        output.Write(instructions);
        for (int i = 0; i < numPoints; i++)
        {
            // Only the on-curve bit is set, so every point writes full 16-bit x and y deltas with
            // no short or repeat encoding.
            byte flag = (byte)(onCurve[i] ? 1 : 0);
            // The overlap bit goes on the first point's flag only.
            if (i == 0 && overlapSimple) { flag |= 0x40; }
            output.WriteByte(flag);
        }
        int previous = 0;
        for (int i = 0; i < numPoints; i++)
        {
            WriteInt16(output, (short)(xs[i] - previous));
            previous = xs[i];
        }
        previous = 0;
        for (int i = 0; i < numPoints; i++)
        {
            WriteInt16(output, (short)(ys[i] - previous));
            previous = ys[i];
        }
    }

    private static void WriteCompositeGlyph(MemoryStream output, ByteSource compositeStream, ByteSource glyphStream, ByteSource instructionStream, ByteSource bboxStream)
    {
        // A composite always reads its box from the bbox stream, whatever its bitmap bit says.
        short xMin = (short)bboxStream.ReadUInt16();
        short yMin = (short)bboxStream.ReadUInt16();
        short xMax = (short)bboxStream.ReadUInt16();
        short yMax = (short)bboxStream.ReadUInt16();
        // A contour count of -1 marks a composite glyph.
        WriteInt16(output, -1);
        WriteInt16(output, xMin);
        WriteInt16(output, yMin);
        WriteInt16(output, xMax);
        WriteInt16(output, yMax);
        bool haveInstructions = false;
        bool moreComponents;
        do
        {
            int flags = compositeStream.ReadUInt16();
            int glyphIndex = compositeStream.ReadUInt16();
            WriteUInt16(output, (ushort)flags);
            WriteUInt16(output, (ushort)glyphIndex);
            // Flag bit 0 selects 16-bit arguments (4 bytes) over byte arguments (2 bytes).
            int argumentSize = (flags & 1) != 0 ? 4 : 2;
            output.Write(compositeStream.ReadBytes(argumentSize));
            // Transform size is checked in this order: bit 3 means one scale (2 bytes), bit 6
            // separate x and y scales (4 bytes), bit 7 a 2x2 matrix (8 bytes).
            if ((flags & 8) != 0) { output.Write(compositeStream.ReadBytes(2)); }
            else if ((flags & 64) != 0) { output.Write(compositeStream.ReadBytes(4)); }
            else if ((flags & 128) != 0) { output.Write(compositeStream.ReadBytes(8)); }
            // Bit 8 on any component means instructions follow the last component; bit 5 means
            // another component follows.
            haveInstructions |= (flags & 256) != 0;
            moreComponents = (flags & 32) != 0;
        } while (moreComponents);
        if (haveInstructions)
        {
            int instructionLength = glyphStream.Read255UInt16();
            byte[] instructions = instructionStream.ReadBytes(instructionLength);
            WriteUInt16(output, (ushort)instructionLength);
            output.Write(instructions);
        }
    }

    /// <summary>
    /// Format 0 writes offset/2 as 16 bits, so offset 200 is stored as 100; format 1 writes the
    /// full offset as 32 bits. The array holds numGlyphs+1 entries.
    /// </summary>
    private static byte[] BuildLoca(int[] offsets, int indexFormat)
    {
        if (indexFormat == 0)
        {
            byte[] shortLoca = new byte[offsets.Length * 2];
            for (int i = 0; i < offsets.Length; i++)
            { BinaryPrimitives.WriteUInt16BigEndian(shortLoca.AsSpan(i * 2), (ushort)(offsets[i] / 2)); }
            return shortLoca;
        }
        byte[] longLoca = new byte[offsets.Length * 4];
        for (int i = 0; i < offsets.Length; i++)
        { BinaryPrimitives.WriteUInt32BigEndian(longLoca.AsSpan(i * 4), (uint)offsets[i]); }
        return longLoca;
    }

    // Decodes one point delta from the glyph stream according to its flag byte.
    private static void DecodeTriplet(int flag, ByteSource stream, out int dx, out int dy)
    {
        // Flags 0 to 9 carry a y-only delta in one byte, with high bits taken from the flag.
        // Example: flag 5 with byte 20 gives dy = +((4<<7)+20) = 532.
        if (flag < 10)
        {
            byte b = stream.ReadByte();
            dx = 0;
            dy = Sign(flag) * (((flag & 14) << 7) + b);
            return;
        }
        // Flags 10 to 19 use the same scheme for x, offset by 10.
        if (flag < 20)
        {
            byte b = stream.ReadByte();
            dx = Sign(flag) * ((((flag - 10) & 14) << 7) + b);
            dy = 0;
            return;
        }
        // Flags 20 to 83 split one byte into two nibbles. The sign of dx comes from flag bit 0 and
        // the sign of dy from bit 1. Example: flag 21 with byte 0x35 gives f = 1, dx = +(1+3) = 4
        // and dy = -(1+5) = -6.
        if (flag < 84)
        {
            byte b = stream.ReadByte();
            int f = flag - 20;
            dx = Sign(flag) * (1 + (f & 48) + (b >> 4));
            dy = Sign(flag >> 1) * (1 + ((f & 12) << 2) + (b & 15));
            return;
        }
        // Flags 84 to 119 use one byte per axis plus 1, with the high part taken from f/12 for x
        // and (f%12)>>2 for y.
        if (flag < 120)
        {
            byte b0 = stream.ReadByte();
            byte b1 = stream.ReadByte();
            int f = flag - 84;
            dx = Sign(flag) * (1 + ((f / 12) << 8) + b0);
            dy = Sign(flag >> 1) * (1 + (((f % 12) >> 2) << 8) + b1);
            return;
        }
        // Flags 120 to 123 pack two 12-bit magnitudes into three bytes.
        if (flag < 124)
        {
            byte b0 = stream.ReadByte();
            byte b1 = stream.ReadByte();
            byte b2 = stream.ReadByte();
            dx = Sign(flag) * ((b0 << 4) + (b1 >> 4));
            dy = Sign(flag >> 1) * (((b1 & 15) << 8) + b2);
            return;
        }
        // Flags 124 to 127 carry full 16-bit magnitudes for both axes.
        byte c0 = stream.ReadByte();
        byte c1 = stream.ReadByte();
        byte c2 = stream.ReadByte();
        byte c3 = stream.ReadByte();
        dx = Sign(flag) * ((c0 << 8) + c1);
        dy = Sign(flag >> 1) * ((c2 << 8) + c3);
    }

    private static int Min(int[] values)
    {
        // Assumes a non-empty array; WriteSimpleGlyph calls this only when numPoints > 0.
        int min = values[0];
        foreach (int value in values) { if (value < min) { min = value; } }
        return min;
    }

    private static int Max(int[] values)
    {
        int max = values[0];
        foreach (int value in values) { if (value > max) { max = value; } }
        return max;
    }

    private static void WriteInt16(MemoryStream output, short value)
    {
        output.WriteByte((byte)(value >> 8));
        output.WriteByte((byte)value);
    }

    private static void WriteUInt16(MemoryStream output, ushort value)
    {
        output.WriteByte((byte)(value >> 8));
        output.WriteByte((byte)value);
    }

    private static ushort ReadU16(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt16BigEndian(data.Slice(offset));

    private static uint ReadU32(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt32BigEndian(data.Slice(offset));

    /// <summary>
    /// Odd means positive: Sign(3) = 1 and Sign(4) = -1.
    /// </summary>
    internal static int Sign(int flag) => (flag & 1) == 0 ? -1 : 1;

    /// <summary>Bounded big-endian reader over one sub-stream of the transformed data.</summary>
    private sealed class ByteSource
    {
        /// <summary>
        /// The position only moves forward, and reading past end throws instead of running into the
        /// next stream.
        /// </summary>
        private byte[] data;
        private int position;
        private readonly int end;

        public ByteSource(byte[] data, int offset, int length)
        {
            this.data = data;
            position = offset;
            end = offset + length;
        }

        public byte ReadByte()
        {
            if (position >= end) { throw new InvalidDataException(Messages.ts()); }
            return data[position++];
        }

        /// <summary>
        /// Operands are evaluated left to right, so the high byte is read first.
        /// </summary>
        public int ReadUInt16() => ReadByte() << 8 | ReadByte();

        public byte[] ReadBytes(int count)
        {
            if (count < 0 || position + count > end) { throw new InvalidDataException(Messages.ts()); }
            byte[] result = data[position..(position + count)];
            position += count;
            return result;
        }

        /// <summary>
        /// Codes below 253 are literal values. Code 253 prefixes a 16-bit value, 255 adds 253 to
        /// the next byte and 254 adds 506. Example: 254 followed by 10 gives 516.
        /// </summary>
        public int Read255UInt16()
        {
            byte code = ReadByte();
            return code switch
            {
                253 => ReadUInt16(),
                255 => ReadByte() + 253,
                254 => ReadByte() + 506,
                _ => code,
            };
        }
    }
}
