using System.Buffers.Binary;
using System.Text;

namespace AlnoTo.Fonts;

/// <summary>Writes classic Mac OS sfnt-storage <c>.dfont</c> containers, the inverse of <see cref="DfontReader"/> — byte-determinate and lossless round-trip.</summary>
public static class DfontWriter
{
    // Container: [dataOffset:u32=16][mapOffset:u32][dataLength:u32][mapLength:u32]; classic map header:
    // [16-byte header copy][next-map handle u32][fileRef u16][attr u16][typeListOffset u16][nameListOffset u16]
    // then the type count, 8-byte resource type entries, 12-byte reference entries, and name list.
    private const int ContainerHeaderSize = 16;
    /// <summary>
    /// 16 (header copy) + 4 (handle) + 2 (file ref) + 2 (attributes) + 2 (type list offset) + 2
    /// (name list offset) = 28. The type list starts right after this header.
    /// </summary>
    private const int ResourceMapHeaderSize = 28;

    /// <summary>Wraps each stream in an <c>'sfnt'</c> resource with sequential ids <c>128, 129, …</c> and an empty name.
    /// Equivalent to <see cref="WriteResources"/> with <c>new MacResource("sfnt", 128 + i, "", font)</c> per font.</summary>
    /// <param name="sfntFonts">Non-empty list of complete sfnt streams (TrueType <c>0x00010000</c> / <c>true</c> / OpenType <c>OTTO</c>
    /// / legacy <c>typ1</c>/<c>ttcf</c>), none empty. Every stream is emitted; the data section holds 4 length bytes + padded data per stream.</param>
    /// <returns>The container bytes; re-reading yields each stream back with its input data bit-identical, ids 128+i, empty names, type <c>sfnt</c>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="sfntFonts"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException"><paramref name="sfntFonts"/> is empty or contains an empty entry.</exception>
    public static byte[] Write(IReadOnlyList<byte[]> sfntFonts)
    {
        ArgumentNullException.ThrowIfNull(sfntFonts);
        if (sfntFonts.Count == 0)
            throw new ArgumentException("At least one sfnt font is required.", nameof(sfntFonts));
        var resources = new List<MacResource>(sfntFonts.Count);
        for (int i = 0; i < sfntFonts.Count; i++)
        {
            if (sfntFonts[i] == null || sfntFonts[i].Length == 0)
                throw new ArgumentException("A font entry is null or empty.", nameof(sfntFonts));
            // Ids run 128 + i, so the third font gets id 130.
            resources.Add(new MacResource("sfnt", (short)(128 + i), string.Empty, sfntFonts[i]));
        }
        return WriteResources(resources);
    }

    /// <summary>Writes arbitrary Mac resources into a classic sfnt-storage dfont. Resources are grouped by type in map order; within a type,
    /// map order is the order encountered in <paramref name="resources"/>. Caller owns type/id uniqueness and bit-exact data.</summary>
    /// <param name="resources">Resources to write; every entry must have a <see cref="MacResource.Type"/> of exactly 4 characters
    /// (<see cref="MacResource.Name"/> may be empty; name lengths are byte-limited to 255).</param>
    /// <returns>The container bytes.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="resources"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException"><paramref name="resources"/> is empty, or an entry is null or its Type is not 4 characters,
    /// or a non-empty Name exceeds 255 bytes (names are encoded as single-byte ASCII).</exception>
    public static byte[] WriteResources(IReadOnlyList<MacResource> resources)
    {
        ArgumentNullException.ThrowIfNull(resources);
        if (resources.Count == 0)
            throw new ArgumentException("At least one resource is required.", nameof(resources));
        foreach (var r in resources)
            if (r == null || r.Type is not { Length: 4 })
                throw new ArgumentException("Resource Type must be exactly 4 ASCII characters.", nameof(resources));

        // Group by type, preserving first-occurrence order; order[] is the map-order flattening.
        var groups = new List<(string Type, List<MacResource> Members)>();
        foreach (var r in resources)
        {
            // Find returns the default tuple when nothing matches, and its null Members is the
            // not-found signal. g is a copy, but it shares the list, so Add lands in the stored
            // group.
            var g = groups.Find(t => t.Type == r.Type);
            if (g.Members == null) { g = (r.Type, new List<MacResource>()); groups.Add(g); }
            g.Members.Add(r);
        }
        // Each type's references must be contiguous, because a type entry addresses them with only
        // one offset and a count.
        var order = new List<MacResource>();
        foreach (var (_, members) in groups) order.AddRange(members);

        // Data section: each resource = 4-byte length + data padded to a 4-byte boundary.
        var dataOffsets = new int[order.Count];
        using var dataSection = new MemoryStream();
        for (int i = 0; i < order.Count; i++)
        {
            // Offsets are relative to the data section, which the reader adds to the header's data
            // offset of 16. For example, a 5-byte first resource takes 4 + 5 = 9 bytes, padded to
            // 12, so the next offset is 12.
            dataOffsets[i] = (int)dataSection.Length;
            WriteU32(dataSection, (uint)order[i].Data.Length);
            dataSection.Write(order[i].Data);
            while (dataSection.Length % 4 != 0) dataSection.WriteByte(0);
        }
        int dataLength = (int)dataSection.Length;
        // The data section is padded to a multiple of 4, so the map always starts 4-aligned.
        int mapOffset = ContainerHeaderSize + dataLength;

        // Name list; -1 marks "no name" and is written as 0xFFFF.
        var nameOffsets = new int[order.Count];
        using var nameList = new MemoryStream();
        for (int i = 0; i < order.Count; i++)
        {
            // Null or empty names get no name-list entry.
            if (string.IsNullOrEmpty(order[i].Name)) { nameOffsets[i] = -1; continue; }
            byte[] bytes = Encoding.ASCII.GetBytes(order[i].Name);
            if (bytes.Length > 255) throw new ArgumentException("Resource names must be at most 255 bytes.", nameof(resources));
            nameOffsets[i] = (int)nameList.Length;
            nameList.WriteByte((byte)bytes.Length);
            nameList.Write(bytes);
        }

        using var map = new MemoryStream();
        map.Write(new byte[16]);                                   // 16-byte copy of the container header, left zero
        map.Write(new byte[4]);                                    // handle to next resource map placeholder
        map.Write(new byte[2]);                                    // resource file ref
        map.Write(new byte[2]);                                    // attributes
        // This is the 2-byte count plus 8 bytes per type. For example, 2 types give 18.
        int typeListLength = 2 + groups.Count * 8;
        WriteU16(map, ResourceMapHeaderSize);                      // resource type list offset
        // For example, one type with one resource gives 28 + 10 + 12 = 50.
        WriteU16(map, ResourceMapHeaderSize + typeListLength + order.Count * 12); // name list offset
        // This is stored as the count minus one. Resources are non-empty, so there is at least one
        // group and the value is never -1.
        WriteU16(map, groups.Count - 1);

        // Reference lists follow the type list directly, and their offsets are counted from the
        // type list start, as the reader expects.
        int refListOffset = typeListLength;
        foreach (var (type, members) in groups)
        {
            map.Write(Encoding.ASCII.GetBytes(type));
            WriteU16(map, members.Count - 1);
            WriteU16(map, refListOffset);
            refListOffset += members.Count * 12;
        }
        for (int i = 0; i < order.Count; i++)
        {
            // A negative id keeps its bit pattern through the ushort cast, and the reader casts it
            // back to short.
            WriteU16(map, order[i].Id);
            WriteU16(map, nameOffsets[i] < 0 ? 0xFFFF : nameOffsets[i]);
            // The attribute byte is written as zero.
            map.WriteByte(0);
            int dataRel = dataOffsets[i];
            if (dataRel > 0xFFFFFF) throw new ArgumentException("Resource data exceeds the 24-bit offset limit.", nameof(resources));
            map.WriteByte((byte)((dataRel >> 16) & 0xFF));
            map.WriteByte((byte)((dataRel >> 8) & 0xFF));
            map.WriteByte((byte)(dataRel & 0xFF));
            map.Write(new byte[4]);
        }

        map.Write(nameList.ToArray());
        int mapLength = (int)map.Length;

        var header = new byte[16];
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(0), ContainerHeaderSize);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(4), (uint)mapOffset);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(8), (uint)dataLength);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(12), (uint)mapLength);
        // The layout is header, data section, then map. Because mapOffset = 16 + dataLength, the
        // three copies fill the output with no gaps.
        var output = new byte[16 + dataLength + mapLength];
        header.CopyTo(output, 0);
        dataSection.ToArray().CopyTo(output, 16);
        map.ToArray().CopyTo(output, mapOffset);
        return output;
    }

    private static void WriteU32(Stream s, uint value)
    {
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(b, value);
        s.Write(b);
    }

    private static void WriteU16(Stream s, int value)
    {
        Span<byte> b = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(b, (ushort)value);
        s.Write(b);
    }
}
