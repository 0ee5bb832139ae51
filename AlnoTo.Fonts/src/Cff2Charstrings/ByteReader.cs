/*
 * Wraps a slice of font bytes so that every offset is relative to the table start, and reads
 * big-endian 16-bit values from it. Any read or check that would leave the slice throws
 * InvalidDataException. Parsers call CheckOffset and CheckCount before they loop over records.
 */
using System;
using System.IO;
using AlnoTo.Fonts;

namespace Cff2Charstrings;

internal sealed class ByteReader {
    private readonly ReadOnlyMemory<byte> _data;

    internal ByteReader(ReadOnlyMemory<byte> data, int start, int length) {
        if (start < 0 || length < 0 || start > data.Length || start + length > data.Length) {
            throw new InvalidDataException("Table extends beyond TrueType data.");
        }

        // After slicing, offset 0 is the first byte of the table.
        _data = data.Slice(start, length);
    }

    internal int Length => _data.Length;

    internal ushort ReadUInt16(int offset) {
        if (offset < 0 || offset + 2 > _data.Length) {
            throw new InvalidDataException("MathConstants reader offset is out of bounds.");
        }

        return System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(_data.Span[offset..]);
    }

    internal short ReadInt16(int offset) {
        if (offset < 0 || offset + 2 > _data.Length) {
            throw new InvalidDataException("MathConstants reader offset is out of bounds.");
        }

        return System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(_data.Span[offset..]);
    }

    /// <summary>
    /// The signed 16-bit value is read first, then the unsigned 16-bit field at offset + 2.
    /// </summary>
    internal MathValueRecord ReadValueRecord(int offset) => new(ReadInt16(offset), ReadUInt16(offset + 2));

    /// <summary>
    /// At least one byte must exist at the offset, and it is returned unchanged so callers can use
    /// the check inline.
    /// </summary>
    internal int CheckOffset(int offset) {
        if (offset < 0 || offset >= _data.Length) {
            throw new InvalidDataException("MathConstants target offset is out of bounds.");
        }

        return offset;
    }

    internal int CheckCount(int listOffset, int count, int elementSize) {
        // The multiplication is done in long so a large count cannot overflow; for example,
        // listOffset 4, count 3 and size 4 need a Length of at least 16.
        if (listOffset < 0 || count < 0 || elementSize <= 0 || listOffset > _data.Length || (long)count * elementSize > _data.Length - listOffset) {
            throw new InvalidDataException("MathConstants count exceeds available data.");
        }

        return count;
    }
}
