using System.Buffers.Binary;

namespace AlnoTo.Imaging;

/// <summary>
/// One entry of a TIFF image file directory: the tag id, the field type, the value count and the
/// absolute offset of the value bytes (for values that fit into the entry, the offset of the value
/// field inside the entry itself).
/// </summary>
public sealed record TiffTagEntry(int Tag, int Type, long Count, long ValueOffset);

/// <summary>
/// Reads TIFF headers and image file directories (TIFF 6.0 and BigTIFF), and the values of their
/// entries.
/// </summary>
public static class TiffDirectory
{
    /// <summary>Upper bound on the entries of one directory.</summary>
    private const int MaxEntries = 65535;

    /// <summary>
    /// Reads the byte order (II little-endian, MM big-endian), the magic number (42 TIFF,
    /// 43 BigTIFF) and the offset of the first directory.
    /// </summary>
    public static bool TryReadHeader(ReadOnlySpan<byte> span, out bool bigEndian, out long firstOffset, out bool bigTiff)
    {
        bigEndian = false;
        firstOffset = 0;
        bigTiff = false;
        if (span.Length < 8)
        {
            return false;
        }

        if (span[0] == 0x49 && span[1] == 0x49)
        {
            bigEndian = false;
        }
        else if (span[0] == 0x4D && span[1] == 0x4D)
        {
            bigEndian = true;
        }
        else
        {
            return false;
        }

        int magic = ReadUInt16(span, 2, bigEndian);
        if (magic == 42)
        {
            firstOffset = ReadUInt32(span, 4, bigEndian);
            return true;
        }

        // BigTIFF: offset size 8, a reserved zero, then the 8-byte offset of the first directory.
        if (magic == 43 && span.Length >= 16 && ReadUInt16(span, 4, bigEndian) == 8 && ReadUInt16(span, 6, bigEndian) == 0)
        {
            bigTiff = true;
            firstOffset = (long)ReadUInt64(span, 8, bigEndian);
            return true;
        }

        return false;
    }

    /// <summary>As the four-argument form, for classic TIFF only.</summary>
    public static bool TryReadHeader(ReadOnlySpan<byte> span, out bool bigEndian, out long firstOffset)
    {
        return TryReadHeader(span, out bigEndian, out firstOffset, out bool bigTiff) && !bigTiff;
    }

    /// <summary>
    /// Reads the directory at <paramref name="offset"/> into a dictionary by tag id. A later entry
    /// with the same tag replaces an earlier one.
    /// </summary>
    public static Dictionary<int, TiffTagEntry> Read(ReadOnlySpan<byte> span, long offset, bool bigEndian, bool bigTiff = false)
    {
        int countSize = bigTiff ? 8 : 2;
        int entrySize = bigTiff ? 20 : 12;
        int inlineSize = bigTiff ? 8 : 4;
        if (offset < 8 || offset > span.Length - countSize)
        {
            throw new InvalidDataException($"TIFF directory offset {offset} lies outside the file.");
        }

        long count = bigTiff ? (long)ReadUInt64(span, (int)offset, bigEndian) : ReadUInt16(span, (int)offset, bigEndian);
        if (count > MaxEntries || offset + countSize + count * entrySize > span.Length)
        {
            throw new InvalidDataException($"TIFF directory at {offset} with {count} entries runs past the end of the file.");
        }

        var tags = new Dictionary<int, TiffTagEntry>((int)count);
        long position = offset + countSize;
        for (long i = 0; i < count; i++, position += entrySize)
        {
            int p = (int)position;
            int tag = ReadUInt16(span, p, bigEndian);
            int type = ReadUInt16(span, p + 2, bigEndian);
            long valueCount = bigTiff ? (long)ReadUInt64(span, p + 4, bigEndian) : ReadUInt32(span, p + 4, bigEndian);
            int valueField = p + (bigTiff ? 12 : 8);
            long size = TypeSize(type) * valueCount;
            long valueOffset = size <= inlineSize
                ? valueField
                : bigTiff ? (long)ReadUInt64(span, valueField, bigEndian) : ReadUInt32(span, valueField, bigEndian);
            tags[tag] = new TiffTagEntry(tag, type, valueCount, valueOffset);
        }

        return tags;
    }

    /// <summary>The byte size of one value of a TIFF field type; 0 for an unknown type.</summary>
    public static int TypeSize(int type) => type switch
    {
        1 or 2 or 6 or 7 => 1,          // BYTE, ASCII, SBYTE, UNDEFINED
        3 or 8 => 2,                    // SHORT, SSHORT
        4 or 9 or 11 or 13 => 4,        // LONG, SLONG, FLOAT, IFD
        5 or 10 or 12 => 8,             // RATIONAL, SRATIONAL, DOUBLE
        16 or 17 or 18 => 8,            // LONG8, SLONG8, IFD8
        _ => 0,
    };

    /// <summary>
    /// The values of an entry as integers; rationals are divided (integer quotient, 0 for a zero
    /// denominator), floating-point values truncated.
    /// </summary>
    public static long[] ReadValues(ReadOnlySpan<byte> span, TiffTagEntry tag, bool bigEndian)
    {
        int size = TypeSize(tag.Type);
        CheckRange(span, tag, size);
        var values = new long[tag.Count];
        for (int i = 0; i < values.Length; i++)
        {
            int p = (int)(tag.ValueOffset + (long)i * size);
            values[i] = tag.Type switch
            {
                1 or 2 or 7 => span[p],
                6 => (sbyte)span[p],
                3 => ReadUInt16(span, p, bigEndian),
                8 => (short)ReadUInt16(span, p, bigEndian),
                4 or 13 => ReadUInt32(span, p, bigEndian),
                9 => (int)ReadUInt32(span, p, bigEndian),
                5 => ReadUInt32(span, p + 4, bigEndian) is var d and not 0 ? ReadUInt32(span, p, bigEndian) / d : 0,
                10 => (int)ReadUInt32(span, p + 4, bigEndian) is var sd and not 0 ? (int)ReadUInt32(span, p, bigEndian) / sd : 0,
                11 => (long)BitConverter.Int32BitsToSingle((int)ReadUInt32(span, p, bigEndian)),
                12 => (long)BitConverter.Int64BitsToDouble((long)ReadUInt64(span, p, bigEndian)),
                16 or 18 => (long)ReadUInt64(span, p, bigEndian),
                17 => (long)ReadUInt64(span, p, bigEndian),
                _ => 0,
            };
        }

        return values;
    }

    /// <summary>The values of an entry as doubles; integer types are taken as they are.</summary>
    public static double[] ReadRationals(ReadOnlySpan<byte> span, TiffTagEntry entry, bool bigEndian)
    {
        int size = TypeSize(entry.Type);
        CheckRange(span, entry, size);
        var values = new double[entry.Count];
        for (int i = 0; i < values.Length; i++)
        {
            int p = (int)(entry.ValueOffset + (long)i * size);
            switch (entry.Type)
            {
                case 5:
                {
                    uint d = ReadUInt32(span, p + 4, bigEndian);
                    values[i] = d == 0 ? 0 : ReadUInt32(span, p, bigEndian) / (double)d;
                    break;
                }
                case 10:
                {
                    int d = (int)ReadUInt32(span, p + 4, bigEndian);
                    values[i] = d == 0 ? 0 : (int)ReadUInt32(span, p, bigEndian) / (double)d;
                    break;
                }
                case 11:
                    values[i] = BitConverter.Int32BitsToSingle((int)ReadUInt32(span, p, bigEndian));
                    break;
                case 12:
                    values[i] = BitConverter.Int64BitsToDouble((long)ReadUInt64(span, p, bigEndian));
                    break;
                default:
                    values[i] = ReadValues(span, entry with { Count = 1, ValueOffset = p }, bigEndian)[0];
                    break;
            }
        }

        return values;
    }

    /// <summary>The first value of a tag, or <paramref name="fallback"/> when the tag is absent or empty.</summary>
    public static long Scalar(ReadOnlySpan<byte> span, Dictionary<int, TiffTagEntry> tags, int tag, bool bigEndian, long fallback)
    {
        if (!tags.TryGetValue(tag, out TiffTagEntry? entry) || entry.Count < 1)
        {
            return fallback;
        }

        return ReadValues(span, entry with { Count = 1 }, bigEndian)[0];
    }

    /// <summary>The raw value bytes of a tag; empty when the tag is absent.</summary>
    public static byte[] ReadBytes(ReadOnlySpan<byte> span, Dictionary<int, TiffTagEntry> tags, int tag)
    {
        if (!tags.TryGetValue(tag, out TiffTagEntry? entry))
        {
            return [];
        }

        int size = TypeSize(entry.Type);
        CheckRange(span, entry, size);
        return span.Slice((int)entry.ValueOffset, (int)(entry.Count * size)).ToArray();
    }

    public static ushort ReadUInt16(ReadOnlySpan<byte> span, int offset, bool bigEndian)
    {
        var slice = span.Slice(offset, 2);
        return bigEndian ? BinaryPrimitives.ReadUInt16BigEndian(slice) : BinaryPrimitives.ReadUInt16LittleEndian(slice);
    }

    public static uint ReadUInt32(ReadOnlySpan<byte> span, int offset, bool bigEndian)
    {
        var slice = span.Slice(offset, 4);
        return bigEndian ? BinaryPrimitives.ReadUInt32BigEndian(slice) : BinaryPrimitives.ReadUInt32LittleEndian(slice);
    }

    private static ulong ReadUInt64(ReadOnlySpan<byte> span, int offset, bool bigEndian)
    {
        var slice = span.Slice(offset, 8);
        return bigEndian ? BinaryPrimitives.ReadUInt64BigEndian(slice) : BinaryPrimitives.ReadUInt64LittleEndian(slice);
    }

    /// <summary>Refuses an entry whose values run outside the file.</summary>
    private static void CheckRange(ReadOnlySpan<byte> span, TiffTagEntry entry, int size)
    {
        if (entry.Count < 0 || entry.ValueOffset < 0 || entry.Count * size > span.Length - entry.ValueOffset)
        {
            throw new InvalidDataException($"TIFF tag {entry.Tag} ({entry.Count} values) lies outside the file.");
        }
    }
}
