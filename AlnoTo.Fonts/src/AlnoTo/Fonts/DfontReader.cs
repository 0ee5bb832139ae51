using System.Buffers.Binary;
using System.Text;

namespace AlnoTo.Fonts;

/// <summary>Reads classic Mac OS resources and the sfnt fonts stored in sfnt-storage <c>.dfont</c> containers.</summary>
/// <remarks>Container failures surface as <see cref="InvalidDataException"/> (<see cref="ArgumentOutOfRangeException"/>, <see cref="IndexOutOfRangeException"/>
/// and <see cref="ArgumentException"/> raised while walking the structure are wrapped).</remarks>
public static class DfontReader
{
    /// <summary>Cheap structural sniff for the 16-byte dfont container header; does not parse the resource map.</summary>
    public static bool LooksLikeDfont(ReadOnlySpan<byte> bytes)
    {
        // 16 bytes holds the four big-endian u32 header fields. The map must be at least 30 bytes:
        // the 28-byte map header plus the 2-byte type count.
        if (bytes.Length < 16) return false;
        uint dataOffset = ReadU32(bytes, 0), mapOffset = ReadU32(bytes, 4);
        uint dataLength = ReadU32(bytes, 8), mapLength = ReadU32(bytes, 12);
        // Sums are widened to ulong so they cannot wrap.
        return dataOffset <= (uint)bytes.Length
            && mapOffset <= (uint)bytes.Length
            && (ulong)dataOffset + dataLength <= (ulong)bytes.Length
            && (ulong)mapOffset + mapLength <= (ulong)bytes.Length
            && (mapLength >= 30) && dataLength != 0;
    }

    /// <summary>Materializes every <c>sfnt</c> resource in a container as detached <see cref="byte"/>[]s; all other resources are ignored.</summary>
    /// <param name="bytes">Whole container bytes (header + data section + resource map).</param>
    /// <returns>The sfnt data of each <c>sfnt</c> resource, as detached <see cref="byte"/>[] copies, in map order.</returns>
    /// <exception cref="InvalidDataException">Input does not look like a dfont container, or its structure is corrupt.</exception>
    public static IReadOnlyList<byte[]> ReadFonts(ReadOnlySpan<byte> bytes)
    {
        // Input that fails the sniff gets its own message before any structure is walked.
        if (!LooksLikeDfont(bytes)) throw new InvalidDataException("Data does not look like a dfont container.");
        // Only exceptions from out-of-range reads and slices are wrapped. The InvalidDataException
        // thrown inside the walk passes through unchanged.
        try
        {
            return ReadFontsCore(bytes);
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or IndexOutOfRangeException or ArgumentException)
        {
            throw new InvalidDataException("dfont container structure is corrupt.", ex);
        }
    }

    private static IReadOnlyList<byte[]> ReadFontsCore(ReadOnlySpan<byte> bytes)
    {
        var fonts = new List<byte[]>();
        foreach (var resource in EnumerateResources(bytes))
            if (resource.Type == "sfnt")
                fonts.Add(resource.Data); // already detached copies
        return fonts;
    }

    /// <summary>Materializes every resource in a container as detached <see cref="byte"/>[]s without interpreting per-resource resource data.</summary>
    /// <param name="bytes">Whole container bytes (header + data section + resource map).</param>
    /// <returns>Every resource in map order (types in map order, references in map order within a type).</returns>
    /// <exception cref="InvalidDataException">Input does not look like a dfont container, or its structure is corrupt.</exception>
    public static IReadOnlyList<MacResource> ReadResources(ReadOnlySpan<byte> bytes)
    {
        if (!LooksLikeDfont(bytes)) throw new InvalidDataException("Data does not look like a dfont container.");
        try
        {
            return EnumerateResources(bytes);
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or IndexOutOfRangeException or ArgumentException)
        {
            throw new InvalidDataException("dfont container structure is corrupt.", ex);
        }
    }

    private static List<MacResource> EnumerateResources(ReadOnlySpan<byte> bytes)
    {
        int headerDataOffset = (int)ReadU32(bytes, 0), mapOffset = (int)ReadU32(bytes, 4);
        // Both list offsets are relative to the map start. Reference-list offsets further down are
        // relative to the type list instead.
        int map = mapOffset + U16(bytes, mapOffset + 24);          // resource type list offset (after 16-byte header copy, handle, file ref and attributes)
        int nameList = mapOffset + U16(bytes, mapOffset + 26);
        ushort lastType = U16(bytes, map);
        // Counts are stored minus one, and 0xFFFF means none. For example, a stored 0 means one
        // type.
        int n = lastType == 0xFFFF ? 0 : lastType + 1;

        var list = new List<MacResource>();
        int typePos = map + 2;
        for (int i = 0; i < n; i++)
        {
            string type = Encoding.ASCII.GetString(bytes.Slice(typePos, 4));
            ushort lastRes = U16(bytes, typePos + 4);
            int count = lastRes == 0xFFFF ? 0 : lastRes + 1;
            // This offset is relative to the start of the type list, not the map.
            int refBase = map + U16(bytes, typePos + 6);
            for (int j = 0; j < count; j++)
            {
                // Each reference entry is 12 bytes: id, name offset, attribute byte, 24-bit data
                // offset and a 4-byte handle.
                int rp = refBase + j * 12;
                short id = (short)U16(bytes, rp);
                ushort nameOffset = U16(bytes, rp + 2);
                // The 24-bit offset is relative to the data section start and skips the attribute
                // byte at rp + 4.
                uint dataRel = ((uint)bytes[rp + 5] << 16) | ((uint)bytes[rp + 6] << 8) | bytes[rp + 7];
                int dataAbs = headerDataOffset + (int)dataRel;
                // Each resource's data is a 4-byte big-endian length followed by that many bytes.
                int length = (int)ReadU32(bytes, dataAbs);
                // A stored length of 2^31 or more turns negative after the cast and is rejected
                // here.
                if (length < 0 || dataAbs + 4 + length > bytes.Length)
                    throw new InvalidDataException("Resource '" + type + "' data runs past end of container.");
                string name = string.Empty;
                // 0xFFFF marks an unnamed resource, which reads as an empty string.
                if (nameOffset != 0xFFFF)
                {
                    // Names are a length byte followed by that many bytes. A name lying outside
                    // the buffer leaves the name empty instead of failing.
                    int np = nameList + nameOffset;
                    if (np >= 0 && np < bytes.Length)
                    {
                        byte nl = bytes[np];
                        if (np + 1 + nl <= bytes.Length) name = DecodeMacRoman(bytes.Slice(np + 1, nl));
                    }
                }
                // ToArray on a span window copies exactly once into a fresh byte[].
                list.Add(new MacResource(type, (short)id, name, bytes.Slice(dataAbs + 4, length).ToArray()));
            }
            // Type entries are 8 bytes: the 4-character type, the count minus one, and the
            // reference-list offset.
            typePos += 8;
        }
        return list;
    }

    private static string DecodeMacRoman(ReadOnlySpan<byte> window)
    {
        var sb = new StringBuilder(window.Length);
        foreach (var b in window)
            sb.Append(StandardEncodings.TryDecode(StandardEncodings.MacRoman, b, out var ch) ? ch : '?');
        return sb.ToString();
    }

    private static ushort U16(ReadOnlySpan<byte> b, int offset) =>
        BinaryPrimitives.ReadUInt16BigEndian(b.Slice(offset));

    private static uint ReadU32(ReadOnlySpan<byte> b, int offset) =>
        BinaryPrimitives.ReadUInt32BigEndian(b.Slice(offset));
}
