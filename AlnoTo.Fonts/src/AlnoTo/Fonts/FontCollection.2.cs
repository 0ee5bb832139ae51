/*
 * Reads and writes font collection files, which have a "ttcf" header, a list of offsets, and one
 * table directory per font. Read follows each offset into ReadDirectoryAt, copies that font's
 * tables out of the shared buffer and sorts them by tag. Write first lays out all directories,
 * then a table area in which tables with equal tag and bytes get one shared offset, and finally
 * fills in each directory's header and records. Reading and writing share no state.
 */
using System.Buffers.Binary;

namespace AlnoTo.Fonts;

/// <summary>
/// Liest und schreibt Schriftsammlungen (.ttc).
///
/// Reads the table directories of every font in a collection and writes a
/// collection in which identical tables are stored only once.
/// </summary>
public static class FontCollection
{
    private const uint TtcTag = 0x74746366; // "ttcf"

    /// <summary>
    /// Only the 4-byte tag is checked here, while Read also needs at least 16 bytes before it looks
    /// at anything.
    /// </summary>
    public static bool IsCollection(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 4 && BinaryPrimitives.ReadUInt32BigEndian(bytes) == TtcTag;

    /// <summary>
    /// Liest alle Schriften der Sammlung; eine leere Liste bei ungueltigen Daten.
    ///
    /// Returns each font's sfnt version and its tables, sorted by tag.
    /// </summary>
    public static List<(uint, List<(string, byte[])>)> Read(byte[] ttc)
    {
        var fonts = new List<(uint, List<(string, byte[])>)>();
        if (ttc is null || ttc.Length < 16) return fonts;
        try
        {
            var data = ttc.AsSpan();
            if (BinaryPrimitives.ReadUInt32BigEndian(data) != TtcTag) return fonts;
            var count = checked((int)BinaryPrimitives.ReadUInt32BigEndian(data[8..]));
            // The 12-byte header plus 4 bytes per offset must fit in the buffer; for example, a
            // count of 3 needs at least 24 bytes.
            if (count <= 0 || count > 65536 || 12L + 4L * count > ttc.Length) return fonts;
            for (var index = 0; index < count; index++)
            {
                // The checked cast throws OverflowException for an offset above int.MaxValue; the
                // catch below then drops every font read so far and returns an empty list.
                var offset = checked((int)BinaryPrimitives.ReadUInt32BigEndian(data[(12 + 4 * index)..]));
                var tables = ReadDirectoryAt(ttc, offset, out var sfntVersion);
                // A font whose directory lies out of range or yields no tables is skipped, so the
                // result can hold fewer fonts than count.
                if (tables is null) continue;
                tables.Sort((a, b) => string.CompareOrdinal(a.Item1, b.Item1));
                fonts.Add((sfntVersion, tables));
            }
        }
        catch (Exception ex) when (ex is OverflowException or ArgumentOutOfRangeException)
        {
            return new List<(uint, List<(string, byte[])>)>();
        }
        return fonts;
    }

    private static List<(string, byte[])>? ReadDirectoryAt(byte[] file, int dirOffset, out uint sfntVersion)
    {
        sfntVersion = 0;
        // A directory header is 12 bytes: the sfnt version, numTables, and three search fields
        // that are not read here.
        if (dirOffset < 0 || dirOffset + 12 > file.Length) return null;
        var data = file.AsSpan();
        sfntVersion = BinaryPrimitives.ReadUInt32BigEndian(data[dirOffset..]);
        int numTables = BinaryPrimitives.ReadUInt16BigEndian(data[(dirOffset + 4)..]);
        var tables = new List<(string, byte[])>();
        var record = dirOffset + 12;
        for (var index = 0; index < numTables; index++)
        {
            // A truncated record list ends the loop, and the tables read up to that point are
            // kept.
            if (record + 16 > file.Length) break;
            var tag = System.Text.Encoding.ASCII.GetString(data.Slice(record, 4));
            // These casts are unchecked, so a value above int.MaxValue turns negative, fails the
            // test below, and only that table is skipped. The stored checksum at record+4 is not
            // read.
            var offset = (int)BinaryPrimitives.ReadUInt32BigEndian(data[(record + 8)..]);
            var length = (int)BinaryPrimitives.ReadUInt32BigEndian(data[(record + 12)..]);
            if (offset >= 0 && length >= 0 && (long)offset + length <= file.Length)
                tables.Add((tag, data.Slice(offset, length).ToArray()));
            record += 16;
        }
        return tables.Count != 0 ? tables : null;
    }

    /// <summary>
    /// Schreibt eine Sammlung; gleiche Tabellen (Tag und Inhalt) werden nur einmal abgelegt.
    ///
    /// Writes a collection from each font's sfnt version and tables.
    /// </summary>
    public static byte[] Write(IReadOnlyList<(uint, IReadOnlyList<(string, byte[])>)> fonts)
    {
        // The key covers the tag and the full content, so two tables share storage only when both
        // match.
        static string KeyFor(string tag, byte[] data) => tag + ":" + System.Convert.ToBase64String(data);

        ArgumentNullException.ThrowIfNull(fonts);
        if (fonts.Count == 0)
            throw new ArgumentException("Mindestens eine Schrift ist erforderlich.", nameof(fonts));

        var count = fonts.Count;
        var directoryOffsets = new int[count];
        // Example with two fonts of 10 and 3 tables: the offsets end at 12+8=20, so the first
        // directory is at 20 and takes 172 bytes. The second is at 192 and takes 60 bytes, and the
        // tables start at 252.
        var offset = 12 + 4 * count;
        for (var index = 0; index < count; index++)
        {
            directoryOffsets[index] = offset;
            offset += Align4(12 + 16 * fonts[index].Item2.Count);
        }

        var tableStart = offset;
        var shared = new Dictionary<string, int>();
        using var tableData = new MemoryStream();
        var tableOffsets = new List<int[]>(count);
        for (var index = 0; index < count; index++)
        {
            var tables = fonts[index].Item2;
            var offsets = new int[tables.Count];
            for (var t = 0; t < tables.Count; t++)
            {
                var (tag, data) = tables[t];
                var key = KeyFor(tag, data);
                if (!shared.TryGetValue(key, out var tableOffset))
                {
                    // Offsets count from the start of the file because the body is copied in at
                    // tableStart.
                    tableOffset = tableStart + (int)tableData.Length;
                    tableData.Write(data);
                    while (tableData.Length % 4 != 0) tableData.WriteByte(0);
                    shared[key] = tableOffset;
                }
                offsets[t] = tableOffset;
            }
            tableOffsets.Add(offsets);
        }

        var body = tableData.ToArray();
        var result = new byte[tableStart + body.Length];
        var span = result.AsSpan();
        BinaryPrimitives.WriteUInt32BigEndian(span, TtcTag);
        // This writes a version 1.0 header, which has no signature fields after the offset list.
        BinaryPrimitives.WriteUInt16BigEndian(span[4..], 1);
        BinaryPrimitives.WriteUInt16BigEndian(span[6..], 0);
        BinaryPrimitives.WriteUInt32BigEndian(span[8..], (uint)count);
        for (var index = 0; index < count; index++)
            BinaryPrimitives.WriteUInt32BigEndian(span[(12 + 4 * index)..], (uint)directoryOffsets[index]);

        for (var index = 0; index < count; index++)
        {
            var (sfntVersion, tables) = fonts[index];
            var numTables = tables.Count;
            var searchRange = 1;
            var entrySelector = 0;
            // searchRange is the largest power of two not above numTables, times 16. For example,
            // 10 tables give 8·16=128, entrySelector 3 and rangeShift 160−128=32.
            while (searchRange * 2 <= numTables)
            {
                searchRange *= 2;
                entrySelector++;
            }
            searchRange *= 16;
            var rangeShift = numTables * 16 - searchRange;

            var directory = directoryOffsets[index];
            BinaryPrimitives.WriteUInt32BigEndian(span[directory..], sfntVersion);
            BinaryPrimitives.WriteUInt16BigEndian(span[(directory + 4)..], (ushort)numTables);
            BinaryPrimitives.WriteUInt16BigEndian(span[(directory + 6)..], (ushort)searchRange);
            BinaryPrimitives.WriteUInt16BigEndian(span[(directory + 8)..], (ushort)entrySelector);
            BinaryPrimitives.WriteUInt16BigEndian(span[(directory + 10)..], (ushort)rangeShift);

            var record = directory + 12;
            for (var t = 0; t < numTables; t++)
            {
                var (tag, data) = tables[t];
                // Records are written in the caller's order, and unlike Read, Write does not sort
                // them.
                SfntTables.WriteTag(span[record..], tag);
                BinaryPrimitives.WriteUInt32BigEndian(span[(record + 4)..], SfntTables.Checksum(data));
                BinaryPrimitives.WriteUInt32BigEndian(span[(record + 8)..], (uint)tableOffsets[index][t]);
                BinaryPrimitives.WriteUInt32BigEndian(span[(record + 12)..], (uint)data.Length);
                record += 16;
            }
        }

        body.CopyTo(span[tableStart..]);
        return result;
    }

    /// <summary>
    /// Rounds up to a multiple of 4, so 13 becomes 16 and 16 stays 16.
    /// </summary>
    private static int Align4(int n) => (n + 3) & ~3;
}
