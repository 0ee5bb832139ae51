/*
 * Wraps the MATH table bytes as a slice of the font file and refuses to read outside that slice.
 * U16 and S16 check every two-byte big-endian read. Require checks a sub-table start, and
 * RequireCount checks that an array of records fits before the caller allocates it. Every failure
 * throws InvalidDataException.
 */
namespace AlnoTo.Fonts;

using System.Buffers.Binary;
using System.IO;

/// <summary>
/// Bounds-checked reading of MATH sub-tables: all offsets go through Require,
/// counts through RequireCount, signed values through S16.
/// </summary>
internal sealed class MathReader
{
    private readonly ReadOnlyMemory<byte> _table;

    internal MathReader(ReadOnlyMemory<byte> file, int offset, int length)
    {
        // Both the table's start and its end must fall within the file.
        if (offset < 0 || length < 0 || offset > file.Length || offset + length > file.Length)
        {
            throw new InvalidDataException("MATH: Tabelle liegt ausserhalb der Schriftdatei.");
        }
        // All later offsets are relative to this slice, so offset 0 is the first byte of the MATH
        // table.
        _table = file.Slice(offset, length);
    }

    internal int Length => _table.Length;

    internal ushort U16(int at)
    {
        if (at < 0 || at + 2 > _table.Length)
        {
            throw new InvalidDataException("MATH: Lesezugriff jenseits der Tabelle.");
        }
        return BinaryPrimitives.ReadUInt16BigEndian(_table.Span[at..]);
    }

    internal short S16(int at)
    {
        if (at < 0 || at + 2 > _table.Length)
        {
            throw new InvalidDataException("MATH: Lesezugriff jenseits der Tabelle.");
        }
        return BinaryPrimitives.ReadInt16BigEndian(_table.Span[at..]);
    }

    internal MathValueRecord ValueRecord(int at) =>
        new(S16(at), U16(at + 2));

    /// <summary>
    /// Require only checks that the start lies inside the table. It returns the offset unchanged so
    /// callers can use it inline.
    /// </summary>
    internal int Require(int offset)
    {
        if (offset < 0 || offset >= _table.Length)
        {
            throw new InvalidDataException("MATH: Sub-Tabellen-Offset liegt ausserhalb der Tabelle.");
        }
        return offset;
    }

    /// <summary>
    /// The product is taken as a long so a large count cannot overflow. For example, at 10 with 3
    /// four-byte records needs at least 22 table bytes.
    /// </summary>
    internal int RequireCount(int at, int count, int recordSize)
    {
        if (count < 0 || recordSize <= 0 || at < 0 || at > _table.Length
            || ((long)count * recordSize) > _table.Length - at)
        {
            throw new InvalidDataException("MATH: Eintragszahl passt nicht in die Tabelle.");
        }

        return count;
    }
}
