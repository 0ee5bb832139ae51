/*
 * Reads and writes Mac resource maps in dfont form. The reader checks the 16-byte big-endian
 * header (data offset, map offset, data length, map length), then walks the map's type list and
 * each type's reference list, copying every resource's length-prefixed data and optional
 * Pascal-string name; ReadFonts keeps only "sfnt" entries. The writer groups resources by type in
 * first-seen order and lays out header, 4-byte-aligned data section and map using the 28-byte map
 * header, count-minus-one fields, 24-bit data offsets and 0xFFFF "no name" marker that the reader
 * expects. Range errors while reading are reported as InvalidDataException.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace AlnoTo.Fonts;

/// <summary>
/// Liest die macOS-Ressourcenbehaelter in ihrer ueblichen "dfont"-Form;
/// die <c>sfnt</c>-Ressourcen werden dann ausgelesen.
/// </summary>
public static class DfontReader
{
    /// <summary>Prueft Kopf und Sprungmarken der Ressourcenkarte.</summary>
    public static bool LooksLikeDfont(ReadOnlySpan<byte> bytes)
    {
        // The header is four big-endian 32-bit fields, so fewer than 16 bytes cannot hold one.
        if (bytes.Length < 16)
        {
            return false;
        }

        var off = ReadU32(bytes, 0);
        var map = ReadU32(bytes, 4);
        var dataLen = ReadU32(bytes, 8);
        var mapLen = ReadU32(bytes, 12);
        // Sums are taken in ulong so they cannot wrap: with off 8 and dataLen 0xFFFFFFFC a uint
        // sum would wrap to 4 and pass. mapLen 30 is the 28-byte map header plus the 2-byte type
        // count.
        return off <= bytes.Length &&
               map <= bytes.Length &&
               (ulong)off + dataLen <= (ulong)bytes.Length &&
               (ulong)map + mapLen <= (ulong)bytes.Length &&
               mapLen >= 30 &&
               dataLen != 0;
    }

    /// <summary>
    /// Liest alle unkomprimierten <c>sfnt</c>-Ressourcen einer gueltigen Ressourcenkarte.
    /// </summary>
    public static IReadOnlyList<byte[]> ReadFonts(ReadOnlySpan<byte> bytes)
    {
        // The header check cannot vouch for offsets inside the map, so slices and indexes that run
        // past the buffer throw range exceptions, which are rewrapped as InvalidDataException; an
        // InvalidDataException thrown by the core passes through unchanged.
        if (!LooksLikeDfont(bytes))
        {
            throw new InvalidDataException(
                "Die Bytes tragen keine gueltige dfont-Ressourcenkarte.");
        }

        try
        {
            return ReadFontsCore(bytes);
        }
        catch (Exception ex) when (
            ex is ArgumentOutOfRangeException or
                  IndexOutOfRangeException or
                  ArgumentException)
        {
            throw new InvalidDataException(
                "Die dfont-Ressourcenkarte ist beschaedigt.", ex);
        }
    }

    /// <summary>
    /// Keeps resources whose type is exactly "sfnt" (ordinal, case-sensitive) in map order and
    /// discards the rest.
    /// </summary>
    private static IReadOnlyList<byte[]> ReadFontsCore(ReadOnlySpan<byte> bytes)
    {
        var fonts = new List<byte[]>();
        var resources = ReadResourcesCore(bytes);
        for (var typeIndex = 0; typeIndex < resources.Count; typeIndex++)
        {
            var resource = resources[typeIndex];
            if (resource.Type == "sfnt")
            {
                fonts.Add(resource.Data);
            }
        }

        return fonts;
    }

    /// <summary>Liest alle unkomprimierten Ressourcen einer gueltigen Ressourcenkarte.</summary>
    public static IReadOnlyList<MacResource> ReadResources(ReadOnlySpan<byte> bytes)
    {
        if (!LooksLikeDfont(bytes))
        {
            throw new InvalidDataException(
                "Die Bytes tragen keine gueltige dfont-Ressourcenkarte.");
        }

        try
        {
            return ReadResourcesCore(bytes);
        }
        catch (Exception ex) when (
            ex is ArgumentOutOfRangeException or
                  IndexOutOfRangeException or
                  ArgumentException)
        {
            throw new InvalidDataException(
                "Die dfont-Ressourcenkarte ist beschaedigt.", ex);
        }
    }

    private static List<MacResource> ReadResourcesCore(ReadOnlySpan<byte> bytes)
    {
        var dataOffset = (int)ReadU32(bytes, 0);
        var mapOffset = (int)ReadU32(bytes, 4);
        // Bytes 24 and 26 of the map hold the type-list and name-list offsets, both relative to
        // the map start; in the writer's layout the type list sits at map + 28.
        var typeListOffset = mapOffset + ReadU16(bytes, mapOffset + 24);
        var nameListOffset = mapOffset + ReadU16(bytes, mapOffset + 26);
        var rawTypeCount = ReadU16(bytes, typeListOffset);
        // Counts are stored minus one: raw 0 means one type, raw 2 means three, and 0xFFFF is read
        // as none.
        var typeCount = rawTypeCount == UInt16.MaxValue
            ? 0
            : rawTypeCount + 1;
        var fonts = new List<MacResource>();
        var referenceOffset = typeListOffset + 2;
        for (var type = 0; type < typeCount; type++)
        {
            // Each type entry is 8 bytes: 4-byte type, count minus one, and reference-list offset
            // relative to the type list; referenceOffset steps by 8 at the loop end. Non-ASCII
            // type bytes decode as '?'.
            var typeName = Encoding.ASCII.GetString(
                bytes.Slice(referenceOffset, 4));
            var rawResourceCount = ReadU16(bytes, referenceOffset + 4);
            var resourceCount = rawResourceCount == UInt16.MaxValue
                ? 0
                : rawResourceCount + 1;
            var listOffset = typeListOffset +
                             ReadU16(bytes, referenceOffset + 6);
            for (var resource = 0; resource < resourceCount; resource++)
            {
                // References are 12 bytes: id, name offset, one attribute byte that is skipped,
                // 24-bit data offset and a 4-byte handle.
                var reference = listOffset + resource * 12;
                // Ids are signed, so 0xFF80 reads as -128.
                var id = unchecked((short)ReadU16(bytes, reference));
                var rawNameOffset = ReadU16(bytes, reference + 2);
                // Big-endian 24-bit offset relative to the data section; bytes 00 01 10 give 272.
                var dataRelativeOffset = (uint)bytes[reference + 5] << 16 |
                                         (uint)bytes[reference + 6] << 8 |
                                         bytes[reference + 7];
                var dataOffsetAbsolute = dataOffset + (int)dataRelativeOffset;
                // Each data entry starts with a 4-byte length; a value of 2^31 or more turns
                // negative in the int cast and is rejected, as is data running past the end, with
                // the type named in the message.
                var resourceLength = (int)ReadU32(bytes, dataOffsetAbsolute);
                if (resourceLength < 0 ||
                    dataOffsetAbsolute + 4 + resourceLength > bytes.Length)
                {
                    throw new InvalidDataException(
                        $"Eine {typeName}-Ressource zeigt ausserhalb der Datei.");
                }

                var name = string.Empty;
                // 0xFFFF marks an unnamed resource. A name is a length byte followed by that many
                // bytes, located relative to the name list; a name falling outside the buffer
                // leaves it empty instead of failing.
                if (rawNameOffset != UInt16.MaxValue)
                {
                    var nameOffset = nameListOffset + rawNameOffset;
                    if (nameOffset >= 0 && nameOffset < bytes.Length)
                    {
                        var nameLength = bytes[nameOffset];
                        if (nameOffset + 1 + nameLength <= bytes.Length)
                        {
                            name = MacRomanText(bytes.Slice(
                                nameOffset + 1,
                                nameLength));
                        }
                    }
                }

                // ToArray copies the data, so the results stay valid after the input span is gone.
                fonts.Add(new MacResource(
                    typeName,
                    id,
                    name,
                    bytes.Slice(
                        dataOffsetAbsolute + 4,
                        resourceLength).ToArray()));
            }

            referenceOffset += 8;
        }

        return fonts;
    }

    /// <summary>
    /// Each byte is decoded on its own through the "MacRomanEncoding" table; any byte TryDecode
    /// cannot map becomes '?'.
    /// </summary>
    private static string MacRomanText(ReadOnlySpan<byte> bytes)
    {
        var text = new StringBuilder(bytes.Length);
        foreach (var candidate in bytes)
        {
            text.Append(StandardEncodings.TryDecode(
                "MacRomanEncoding",
                candidate,
                out var mapped)
                ? mapped
                : '?');
        }

        return text.ToString();
    }

    /// <summary>
    /// Both helpers read big-endian; an offset past the end or too few remaining bytes throws
    /// ArgumentOutOfRangeException, which the public readers convert.
    /// </summary>
    private static ushort ReadU16(ReadOnlySpan<byte> b, int at)
        => BinaryPrimitives.ReadUInt16BigEndian(b.Slice(at));

    private static uint ReadU32(ReadOnlySpan<byte> b, int at)
        => BinaryPrimitives.ReadUInt32BigEndian(b.Slice(at));
}

/// <summary>
/// Baut eine klassische Mac-Ressourcenkarte fuer einen oder mehrere sfnt-Faces.
/// Die Datei ist eine Datengabel wie beim Original; die Ressourcen heissen "sfnt",
/// id ab 128.
/// </summary>
public static class DfontWriter
{
    /// <summary>
    /// The data section begins right after the 16-byte file header; the same value goes into the
    /// header's first field.
    /// </summary>
    private const int DataOffset = 16;
    /// <summary>
    /// 16-byte header copy + 4-byte handle + 2-byte reference number + 2-byte attributes + two
    /// 2-byte list offsets = 28, which also becomes the type-list offset.
    /// </summary>
    private const int FixedMapHeaderLength = 28;

    /// <summary>Schreibt die Schriften als Ressourcen vom Typ "sfnt" (128, 129, ...).</summary>
    public static byte[] Write(IReadOnlyList<byte[]> sfntFonts)
    {
        // Assigns consecutive ids from 128 by position, e.g. three fonts get 128, 129 and 130, all
        // without names; a null or empty font entry is rejected before anything is written.
        ArgumentNullException.ThrowIfNull(sfntFonts);
        if (sfntFonts.Count == 0)
        {
            throw new ArgumentException(
                "Mindestens eine sfnt-Schrift wird gebraucht.",
                nameof(sfntFonts));
        }

        var resources = new List<MacResource>(sfntFonts.Count);
        for (var i = 0; i < sfntFonts.Count; i++)
        {
            if (sfntFonts[i] == null || sfntFonts[i].Length == 0)
            {
                throw new ArgumentException(
                    "Eine sfnt-Ressource darf nicht leer sein.",
                    nameof(sfntFonts));
            }

            resources.Add(new MacResource(
                "sfnt",
                (short)(128 + i),
                string.Empty,
                sfntFonts[i]));
        }

        return WriteResources(resources);
    }

    /// <summary>Schreibt getypte Mac-Ressourcen in eine unkomprimierte dfont-Karte.</summary>
    public static byte[] WriteResources(IReadOnlyList<MacResource> resources)
    {
        ArgumentNullException.ThrowIfNull(resources);
        if (resources.Count == 0)
        {
            throw new ArgumentException(
                "Mindestens eine Ressource wird gebraucht.",
                nameof(resources));
        }

        foreach (var resource in resources)
        {
            // A null Type fails here too, because null?.Length is null and therefore not equal to
            // 4.
            if (resource is null || resource.Type?.Length != 4)
            {
                throw new ArgumentException(
                    "Jede Ressource braucht einen vierstelligen Typ.",
                    nameof(resources));
            }
        }

        // Typen in der Reihenfolge ihres ersten Auftretens gruppieren.
        var typeGroups = new List<(string Type, List<MacResource> Items)>();
        foreach (var resource in resources)
        {
            // Find returns a default tuple with null Items when the type is new. The Items list is
            // shared by reference, so adding through the copied tuple updates the stored group.
            var group = typeGroups.Find(t => t.Type == resource.Type);
            if (group.Items == null)
            {
                group = (resource.Type, new List<MacResource>());
                typeGroups.Add(group);
            }

            group.Items.Add(resource);
        }

        // 1. Datenabschnitt: je Ressource 4-Byte-Laenge + Daten, 4-Byte ausgerichtet.
        var ordered = new List<MacResource>();
        // Each type entry points to one contiguous run of references, so resources are reordered
        // by group: [sfnt A, FOND B, sfnt C] becomes [A, C, B].
        foreach (var (_, items) in typeGroups)
        {
            ordered.AddRange(items);
        }

        var dataOffsets = new int[ordered.Count];
        using var dataSection = new MemoryStream();
        for (var i = 0; i < ordered.Count; i++)
        {
            // Offsets are relative to the data section, as the reader expects. Each entry is
            // padded to 4 bytes: 5 data bytes take 4 + 5 = 9 bytes, padded to 12, so the next
            // offset is 12.
            dataOffsets[i] = (int)dataSection.Length;
            WriteU32Be(dataSection, (uint)ordered[i].Data.Length);
            dataSection.Write(ordered[i].Data);
            while (dataSection.Length % 4 != 0)
            {
                dataSection.WriteByte(0);
            }
        }

        var dataLength = (int)dataSection.Length;
        var mapOffset = DataOffset + dataLength;

        // 2. Namensabschnitt: je benannter Ressource ein Pascal-String.
        var nameOffsets = new int[ordered.Count];
        using var nameSection = new MemoryStream();
        for (var i = 0; i < ordered.Count; i++)
        {
            // -1 marks a missing name and is written as 0xFFFF in the reference.
            if (string.IsNullOrEmpty(ordered[i].Name))
            {
                nameOffsets[i] = -1;
                continue;
            }

            // ASCII encoding turns non-ASCII characters into '?'; the single length byte limits a
            // name to 255 bytes.
            var nameBytes = Encoding.ASCII.GetBytes(ordered[i].Name);
            if (nameBytes.Length > 255)
            {
                throw new ArgumentException(
                    "Ein Ressourcen-Name ist laenger als 255 Zeichen.",
                    nameof(resources));
            }

            nameOffsets[i] = (int)nameSection.Length;
            nameSection.WriteByte((byte)nameBytes.Length);
            nameSection.Write(nameBytes);
        }

        // 3. Ressourcenkarte: Kopf, je Typ [type][count-1][offset], je Ressource
        //    [id][nameOffset][attrs][24-Bit-DataOffset][handle], Namensabschnitt.
        using var mapSection = new MemoryStream();
        // These 16 bytes, where a header copy would go, stay zero; the reader never reads them.
        mapSection.Write(new byte[DataOffset]);             // Kopfkopie, bleibt leer.
        mapSection.Write(new byte[4]);                      // Map-Handle.
        mapSection.Write(new byte[2]);                      // In-File-RefCount.
        mapSection.Write(new byte[2]);                      // Ressourcen-Attribute.

        // Name-list offset = 28 + type list + 12 per reference; one type with two resources gives
        // 28 + 10 + 24 = 62.
        var typeListLength = 2 + typeGroups.Count * 8;
        WriteU16Be(mapSection, FixedMapHeaderLength);       // Typlist-Offset.
        WriteU16Be(
            mapSection,
            FixedMapHeaderLength + typeListLength + ordered.Count * 12);
        WriteU16Be(mapSection, typeGroups.Count - 1);

        // Reference-list offsets are relative to the type list start, so the first begins right
        // after it: with groups of 2 and 1 the offsets are 18 and 18 + 24 = 42.
        var refListOffset = typeListLength;
        foreach (var (typeName, items) in typeGroups)
        {
            mapSection.Write(Encoding.ASCII.GetBytes(typeName));
            WriteU16Be(mapSection, items.Count - 1);
            WriteU16Be(mapSection, refListOffset);
            refListOffset += items.Count * 12;
        }

        // References follow ordered, which was built from typeGroups in the same order, so each
        // type's run lines up with its entry.
        for (var i = 0; i < ordered.Count; i++)
        {
            // A negative id keeps its bit pattern through the ushort cast, -1 becoming 0xFFFF, and
            // the reader's short cast restores it.
            WriteU16Be(mapSection, ordered[i].Id);
            WriteU16Be(mapSection, nameOffsets[i] < 0 ? 0xFFFF : nameOffsets[i]);
            mapSection.WriteByte(0);                        // Attribute.
            var off = dataOffsets[i];
            // Only the entry's start offset must fit in 24 bits, i.e. be at most 16,777,215.
            if (off > 0xFFFFFF)
            {
                throw new ArgumentException(
                    "Die Ressourcendaten sind zu gross fuer 24-Bit-Offsets.",
                    nameof(resources));
            }

            mapSection.WriteByte((byte)((off >> 16) & 0xFF));
            mapSection.WriteByte((byte)((off >> 8) & 0xFF));
            mapSection.WriteByte((byte)(off & 0xFF));
            mapSection.Write(new byte[4]);                  // Handle.
        }

        mapSection.Write(nameSection.ToArray());

        var mapLength = (int)mapSection.Length;

        // 4. Kopf setzen und Datei zusammensetzen.
        var header = new byte[DataOffset];
        // Each resource adds at least 4 length bytes, so dataLength is nonzero, and the map is at
        // least 28 + 10 + 12 = 50 bytes, so the output passes LooksLikeDfont.
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(0), DataOffset);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(4), (uint)mapOffset);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(8), (uint)dataLength);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(12), (uint)mapLength);

        // Layout: header, data at 16, map at 16 + dataLength; the three regions do not overlap.
        var file = new byte[DataOffset + dataLength + mapLength];
        header.CopyTo(file, 0);
        dataSection.ToArray().CopyTo(file, DataOffset);
        mapSection.ToArray().CopyTo(file, mapOffset);
        return file;
    }

    private static void WriteU32Be(Stream s, uint value)
    {
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(b, value);
        s.Write(b);
    }

    /// <summary>
    /// Only the low 16 bits of value are written.
    /// </summary>
    private static void WriteU16Be(Stream s, int value)
    {
        Span<byte> b = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(b, (ushort)value);
        s.Write(b);
    }
}
