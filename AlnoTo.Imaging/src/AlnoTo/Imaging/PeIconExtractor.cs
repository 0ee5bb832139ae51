using System.Buffers.Binary;

namespace AlnoTo.Imaging;

/// <summary>
/// Reads icon-group resources out of a PE (EXE / DLL) file embedded as <c>RT_ICON</c>/<c>RT_GROUP_ICON</c>
/// and reassembles each group into a standalone ICO.
/// </summary>
public static class PeIconExtractor
{
    private const int RtIcon = 3;

    private const int RtGroupIcon = 14;

    /// <summary>
    /// Returns the ICO bytes for the largest icon group in a PE, measured by the size of its reassembled ICO.
    /// Throws <see cref="InvalidDataException"/> if the PE has no icon groups at all.
    /// </summary>
    public static byte[] ExtractLargestGroupAsIco(ReadOnlyMemory<byte> pe)
    {
        // Order is stable, so on equal lengths the earliest group in directory order wins.
        // ExtractAllGroups throws on zero groups, so First always has an element.
        return ExtractAllGroups(pe).OrderByDescending(i => i.Length).First();
    }

    /// <summary>
    /// Returns an ICO for every icon group found in a PE, in resource-directory order. Throws
    /// <see cref="InvalidDataException"/> if the PE is malformed or has no valid groups at all; an individual
    /// corrupt entry inside an otherwise-fine group is just skipped. For most EXEs (a single main icon) this
    /// returns a single-element list.
    /// </summary>
    public static IReadOnlyList<byte[]> ExtractAllGroups(ReadOnlyMemory<byte> pe)
    {
        return ExtractGroups(pe).Select(g => g.Ico).ToList();
    }

    /// <summary>
    /// Like <see cref="ExtractAllGroups"/>, but each group carries its resource ID and resource name (when it
    /// has one) alongside its ICO bytes. Use this rather than threading the PE bytes through a second pass to
    /// recover the id.
    /// </summary>
    public static IReadOnlyList<PeIconGroup> ExtractGroups(ReadOnlyMemory<byte> pe)
    {
        ReadOnlySpan<byte> span = pe.Span;

        (int resourceOffset, List<(uint VirtualAddress, uint VirtualSize, uint RawDataPointer, uint RawDataSize)> sections) =
            ParsePeHeader(span);

        int groupIconDirOffset = FindResourceTypeDirectory(span, resourceOffset, RtGroupIcon);
        if (groupIconDirOffset < 0)
        {
            throw new InvalidDataException(
                "No .rsrc section found — the EXE has no resource table to extract an icon from.");
        }

        // Both type directories are required. A PE with groups but no RT_ICON directory fails as a
        // whole.
        int iconDirOffset = FindResourceTypeDirectory(span, resourceOffset, RtIcon);
        if (iconDirOffset < 0)
        {
            throw new InvalidDataException("No RT_ICON icon-leaf directory found in the EXE — no icons embedded.");
        }

        // Numeric RT_ICON id -> file offset of its data entry, built once for all groups.
        Dictionary<int, int> iconLeavesById = BuildIconLeafLookup(span, resourceOffset, iconDirOffset);

        List<(int Id, string? Name, int DataEntryOffset)> topLevelEntries =
            EnumerateDirectoryEntries(span, resourceOffset, groupIconDirOffset);

        List<PeIconGroup> groups = [];
        foreach ((int id, string? name, int dataEntryOffset) in topLevelEntries)
        {
            (uint rva, uint size) = ReadDataEntryRef(span, dataEntryOffset);
            int fileOffset = RvaToFileOffset(sections, rva);
            // fileOffset + size is computed as long (int plus uint), so a huge size cannot wrap
            // past the check. Passing it also makes the (int)size cast below lossless.
            if (fileOffset < 0 || fileOffset + size > span.Length)
            {
                continue;
            }

            // Only these two exception types mark a group as corrupt. Any other exception
            // propagates to the caller.
            try
            {
                ReadOnlyMemory<byte> groupBytes = pe.Slice(fileOffset, (int)size);
                var group = new PeIconGroup(
                    Id: id,
                    Name: name,
                    Ico: ReassembleGroupDirectory(
                        groupBytes.Span, span, sections, iconLeavesById));
                groups.Add(group);
            }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
            {
                // Skip a corrupt group, keep going with the rest.
            }
        }

        // Reached when every group was out of range or failed to reassemble.
        if (groups.Count == 0)
        {
            throw new InvalidDataException(
                "No valid icon groups found in the EXE's resource directory — every group entry failed to parse.");
        }

        return groups;
    }

    // === PE parsing: PE signature -> COFF header -> optional header -> data directory -> RVA->offset sections

    private static (int ResourceOffset, List<(uint VirtualAddress, uint VirtualSize, uint RawDataPointer, uint RawDataSize)> Sections)
        ParsePeHeader(ReadOnlySpan<byte> pe)
    {
        // 64 bytes is the DOS header, which holds e_lfanew at offset 60.
        if (pe.Length < 64 || pe[0] != 'M' || pe[1] != 'Z')
        {
            throw new InvalidDataException("Input isn't an MZ/PE file.");
        }

        // e_lfanew is read signed, so a value with the high bit set comes back negative and is
        // rejected. The 24 bytes cover the 4-byte signature plus the 20-byte COFF header read
        // below.
        int peOffset = ReadInt32Le(pe, 60);
        if (peOffset < 0 || peOffset + 24L > pe.Length)
        {
            throw new InvalidDataException("PE signature offset is out of range.");
        }

        // "PE\0\0".
        if (pe[peOffset] != 'P' || pe[peOffset + 1] != 'E' || pe[peOffset + 2] != '\0' || pe[peOffset + 3] != '\0')
        {
            throw new InvalidDataException("Invalid PE signature.");
        }

        int coffOffset = peOffset + 4;
        ushort numberOfSections = ReadUInt16Le(pe, coffOffset + 2);
        ushort sizeOfOptionalHeader = ReadUInt16Le(pe, coffOffset + 16);
        int optionalOffset = coffOffset + 20;
        // At least 2 bytes are needed for the magic read next.
        if (sizeOfOptionalHeader < 2 || optionalOffset + sizeOfOptionalHeader > pe.Length)
        {
            throw new InvalidDataException("PE optional header size is out of range.");
        }

        ushort optMagic = ReadUInt16Le(pe, optionalOffset);
        int dataDirOffset;
        if (optMagic == 0x10B) // PE32
        {
            dataDirOffset = optionalOffset + 96;
        }
        else if (optMagic == 0x20B) // PE32+
        {
            // PE32+ drops BaseOfData and widens ImageBase and the four stack/heap sizes to 8
            // bytes. That pushes the data directory 16 bytes past its PE32 position.
            dataDirOffset = optionalOffset + 112;
        }
        else
        {
            throw new InvalidDataException("Unsupported PE optional-header magic.");
        }

        // Resource table is data-directory entry 2 (Export=0, Import=1, Resource=2).
        int resourceEntry = dataDirOffset + 16;
        // The entry must lie inside the declared optional header, otherwise these bytes already
        // belong to the section table.
        if (resourceEntry + 8 > pe.Length || resourceEntry + 8 > optionalOffset + sizeOfOptionalHeader)
        {
            throw new InvalidDataException("PE data directory has no resource entry.");
        }

        uint resourceRva = ReadUInt32Le(pe, resourceEntry);
        uint resourceSize = ReadUInt32Le(pe, resourceEntry + 4);
        if (resourceRva == 0 || resourceSize == 0)
        {
            throw new InvalidDataException("PE has no resource table (empty data directory entry).");
        }

        int sectionHeadersOffset = optionalOffset + sizeOfOptionalHeader;
        List<(uint VirtualAddress, uint VirtualSize, uint RawDataPointer, uint RawDataSize)> sections =
            ParseSections(pe, sectionHeadersOffset, numberOfSections);

        int resourceFileOffset = RvaToFileOffset(sections, resourceRva);
        if (resourceFileOffset < 0 || resourceFileOffset >= pe.Length)
        {
            throw new InvalidDataException("Resource RVA doesn't map to a file offset within the PE.");
        }

        return (resourceFileOffset, sections);
    }

    private static List<(uint VirtualAddress, uint VirtualSize, uint RawDataPointer, uint RawDataSize)> ParseSections(
        ReadOnlySpan<byte> pe, int offset, int count)
    {
        List<(uint, uint, uint, uint)> sections = [];
        for (int i = 0; i < count; i++)
        {
            // Section headers are 40 bytes each. A truncated table ends the list early rather than
            // throwing, so RVAs in missing sections simply fail to map.
            int secOff = offset + i * 40;
            if (secOff + 40L > pe.Length)
            {
                break;
            }

            uint virtualSize = ReadUInt32Le(pe, secOff + 8);
            uint virtualAddress = ReadUInt32Le(pe, secOff + 12);
            uint rawSize = ReadUInt32Le(pe, secOff + 16);
            uint rawPointer = ReadUInt32Le(pe, secOff + 20);
            sections.Add((virtualAddress, virtualSize, rawPointer, rawSize));
        }

        return sections;
    }

    private static int RvaToFileOffset(
        IReadOnlyList<(uint VirtualAddress, uint VirtualSize, uint RawDataPointer, uint RawDataSize)> sections, uint rva)
    {
        foreach ((uint va, uint vs, uint rawPtr, uint rawSize) in sections)
        {
            // The larger of the virtual and raw sizes bounds the section. For example, va 0x2000,
            // rawPtr 0x600 and rva 0x2010 map to file offset 0x610. A sum of 2^31 or more casts to
            // a negative int, which every caller rejects.
            uint size = Math.Max(vs, rawSize);
            if (rva >= va && rva < va + size)
            {
                return (int)(rawPtr + (rva - va));
            }
        }

        return -1;
    }

    // === Resource directory walk: each directory has a 16-byte header (named and id entry counts at +12/+14)
    //     followed by 8-byte entries (name/id + offset). A set high bit on the offset marks a sub-directory,
    //     otherwise it points at a 16-byte data entry holding the (RVA, size) of the resource blob. All offsets
    //     are relative to the start of the resource section.

    /// <summary>
    /// Finds the numeric type entry <paramref name="typeId"/> in the root resource directory and returns the file
    /// offset of its sub-directory, or -1 if it's missing or isn't a sub-directory.
    /// </summary>
    private static int FindResourceTypeDirectory(ReadOnlySpan<byte> pe, int resourceOffset, int typeId)
    {
        if (resourceOffset + 16L > pe.Length)
        {
            return -1;
        }

        ushort namedEntries = ReadUInt16Le(pe, resourceOffset + 12);
        ushort idEntries = ReadUInt16Le(pe, resourceOffset + 14);
        int firstEntryOffset = resourceOffset + 16;

        for (int i = 0; i < namedEntries + idEntries; i++)
        {
            int entryOffset = firstEntryOffset + i * 8;
            if (entryOffset + 8L > pe.Length)
            {
                break;
            }

            uint resourceType = ReadUInt32Le(pe, entryOffset);
            // A set high bit means the entry is named, so it can never match a numeric type id.
            if ((resourceType & 0x80000000) == 0 && (int)resourceType == typeId)
            {
                uint target = ReadUInt32Le(pe, entryOffset + 4);
                // A type entry pointing straight at a data entry is treated the same as a missing
                // type.
                if ((target & 0x80000000) == 0)
                {
                    return -1;
                }

                return resourceOffset + ((int)target & 0x7FFFFFFF);
            }
        }

        return -1;
    }

    /// <summary>
    /// Lists the entries of a type directory that lead to a data entry: numeric ones with their id and no name,
    /// named ones with id -1 and their name, each with the file offset of the first data entry below it.
    /// </summary>
    private static List<(int Id, string? Name, int DataEntryOffset)> EnumerateDirectoryEntries(
        ReadOnlySpan<byte> pe, int resourceOffset, int dirOffset)
    {
        List<(int Id, string? Name, int DataEntryOffset)> entries = [];
        if (dirOffset < 0 || dirOffset + 16L > pe.Length)
        {
            return entries;
        }

        ushort namedEntries = ReadUInt16Le(pe, dirOffset + 12);
        ushort idEntries = ReadUInt16Le(pe, dirOffset + 14);
        int firstEntryOffset = dirOffset + 16;

        for (int i = 0; i < namedEntries + idEntries; i++)
        {
            int entryOffset = firstEntryOffset + i * 8;
            if (entryOffset + 8L > pe.Length)
            {
                break;
            }

            uint target = ReadUInt32Le(pe, entryOffset + 4);
            if ((target & 0x80000000) == 0)
            {
                continue;
            }

            int subDirOffset = resourceOffset + ((int)target & 0x7FFFFFFF);
            // Only the first leaf below each name is taken, so when a group exists in several
            // languages just one is used.
            int dataEntryOffset = FindFirstLeaf(pe, resourceOffset, subDirOffset);
            if (dataEntryOffset < 0)
            {
                continue;
            }

            uint nameOrId = ReadUInt32Le(pe, entryOffset);
            if ((nameOrId & 0x80000000) != 0)
            {
                // Named groups get id -1 so callers can tell them apart from numeric ids, which
                // are never negative here.
                entries.Add((-1, ReadResourceName(pe, resourceOffset, nameOrId), dataEntryOffset));
            }
            else
            {
                entries.Add(((int)nameOrId, null, dataEntryOffset));
            }
        }

        return entries;
    }

    /// <summary>
    /// Reads a resource name: a WORD length followed by that many UTF-16 code units.
    /// </summary>
    private static string? ReadResourceName(ReadOnlySpan<byte> pe, int resourceOffset, uint nameField)
    {
        int nameOffset = resourceOffset + ((int)nameField & 0x7FFFFFFF);
        if (nameOffset < 0 || nameOffset + 2L > pe.Length)
        {
            return null;
        }

        ushort length = ReadUInt16Le(pe, nameOffset);
        // length is at most 65535, so length * 2 cannot overflow. The 2L keeps the whole sum in
        // long.
        if (nameOffset + 2L + length * 2 > pe.Length)
        {
            return null;
        }

        char[] chars = new char[length];
        for (int i = 0; i < length; i++)
        {
            // Code units are copied as-is, with no check for unpaired surrogates.
            chars[i] = (char)ReadUInt16Le(pe, nameOffset + 2 + i * 2);
        }

        return new string(chars);
    }

    /// <summary>
    /// Builds a numeric RT_ICON id → data-entry file offset lookup by walking the RT_ICON type directory once,
    /// so groups don't re-walk that tree for every icon they reference. Named icons are skipped.
    /// </summary>
    private static Dictionary<int, int> BuildIconLeafLookup(
        ReadOnlySpan<byte> pe, int resourceOffset, int iconDirOffset)
    {
        Dictionary<int, int> cache = [];
        if (iconDirOffset < 0 || iconDirOffset + 16L > pe.Length)
        {
            return cache;
        }

        ushort namedEntries = ReadUInt16Le(pe, iconDirOffset + 12);
        ushort idEntries = ReadUInt16Le(pe, iconDirOffset + 14);
        int firstEntryOffset = iconDirOffset + 16;

        for (int i = 0; i < namedEntries + idEntries; i++)
        {
            int entryOffset = firstEntryOffset + i * 8;
            if (entryOffset + 8L > pe.Length)
            {
                break;
            }

            uint iconId = ReadUInt32Le(pe, entryOffset);
            // Group entries reference icons only by numeric id, so named RT_ICON entries could
            // never be looked up.
            if ((iconId & 0x80000000) != 0)
            {
                continue;
            }

            uint target = ReadUInt32Le(pe, entryOffset + 4);
            if ((target & 0x80000000) == 0)
            {
                continue;
            }

            int subDirOffset = resourceOffset + ((int)target & 0x7FFFFFFF);
            int dataEntryOffset = FindFirstLeaf(pe, resourceOffset, subDirOffset);
            if (dataEntryOffset >= 0)
            {
                // On a duplicate id the later entry overwrites the earlier one.
                cache[(int)iconId] = dataEntryOffset;
            }
        }

        return cache;
    }

    /// <summary>
    /// Follows the first entry of each directory level down to a data entry and returns its file offset,
    /// or -1 if a directory is empty, out of range, or already visited on the way down.
    /// </summary>
    private static int FindFirstLeaf(ReadOnlySpan<byte> pe, int resourceOffset, int dirOffset)
    {
        // Revisiting a directory offset means the sub-directory links form a loop. Without this
        // set, a crafted loop would never terminate.
        HashSet<int> visited = [];
        while (true)
        {
            if (dirOffset < 0 || dirOffset + 16L > pe.Length || !visited.Add(dirOffset))
            {
                return -1;
            }

            ushort namedEntries = ReadUInt16Le(pe, dirOffset + 12);
            ushort idEntries = ReadUInt16Le(pe, dirOffset + 14);
            if (namedEntries + idEntries == 0)
            {
                return -1;
            }

            int firstEntryOffset = dirOffset + 16;
            if (firstEntryOffset + 8L > pe.Length)
            {
                return -1;
            }

            uint target = ReadUInt32Le(pe, firstEntryOffset + 4);
            if ((target & 0x80000000) != 0)
            {
                dirOffset = resourceOffset + ((int)target & 0x7FFFFFFF);
                continue;
            }

            // A data-entry offset is not range-checked here. ReadDataEntryRef returns (0, 0) for
            // one outside the file.
            return resourceOffset + (int)target;
        }
    }

    /// <summary>
    /// Reads the (RVA, size) pair of a resource data entry, or (0, 0) if it lies outside the file.
    /// </summary>
    private static (uint Rva, uint Size) ReadDataEntryRef(ReadOnlySpan<byte> pe, int dataEntryOffset)
    {
        if (dataEntryOffset < 0 || dataEntryOffset + 8L > pe.Length)
        {
            return (0, 0);
        }

        return (ReadUInt32Le(pe, dataEntryOffset), ReadUInt32Le(pe, dataEntryOffset + 4));
    }

    // === Icon group assembly =============================================
    // The RT_GROUP_ICON blob is a 6-byte ICONDIR followed by 14-byte entries whose last WORD is the id of the
    // RT_ICON resource holding that image. Each referenced image is wrapped in a single-entry ICO, decoded,
    // and the decoded images are encoded together into one ICO.

    private static byte[] ReassembleGroupDirectory(
        ReadOnlySpan<byte> groupBytes,
        ReadOnlySpan<byte> pe,
        IReadOnlyList<(uint VirtualAddress, uint VirtualSize, uint RawDataPointer, uint RawDataSize)> sections,
        IReadOnlyDictionary<int, int> iconLeavesById)
    {
        if (groupBytes.Length < 6)
        {
            throw new InvalidDataException("RT_GROUP_ICON entry is too small to hold an ICO directory.");
        }

        int entryCount = groupBytes[4] | (groupBytes[5] << 8); // ICONDIR.idCount
        // At most 65535 entries times 14 bytes fits in an int. A zero count is rejected like an
        // overflowing one.
        if (entryCount <= 0 || 6 + entryCount * 14 > groupBytes.Length)
        {
            throw new InvalidDataException(
                "RT_GROUP_ICON entry declares more entries than fit in the payload.");
        }

        // Only icons that resolve to a real RT_ICON leaf in the PE make it into the output; the rest are skipped.
        List<IconImage> images = [];
        for (int i = 0; i < entryCount; i++)
        {
            int groupEntryOffset = 6 + i * 14;
            // Group entries are 14 bytes, not the 16 of an ICO directory entry: the last field is
            // a WORD RT_ICON id rather than a DWORD file offset, so bytes 12–13 hold the id.
            int wordIcon = groupBytes[groupEntryOffset + 12] | (groupBytes[groupEntryOffset + 13] << 8);

            if (!iconLeavesById.TryGetValue(wordIcon, out int leafOffset))
            {
                continue; // Skip unknown icons.
            }

            (uint rva, uint size) = ReadDataEntryRef(pe, leafOffset);
            int fileOffset = RvaToFileOffset(sections, rva);
            if (fileOffset < 0 || fileOffset + size > pe.Length)
            {
                continue;
            }

            try
            {
                byte[] rawIcoBytes = WrapAsIco(pe.Slice(fileOffset, (int)size));
                RgbaImage raw = IcoDecoder.Decode(rawIcoBytes);
                images.Add(new IconImage(raw, 0, 0));
            }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
            {
                // Skip.
            }
        }

        // A group where every entry is unreadable has nothing to extract — refuse up front rather than
        // handing IcoEncoder.Encode an empty set.
        if (images.Count == 0)
        {
            throw new InvalidDataException("RT_GROUP_ICON has no resolvable icon entries.");
        }

        return IcoEncoder.Encode(images, null);
    }

    private static byte[] WrapAsIco(ReadOnlySpan<byte> imageBytes)
    {
        // 22 bytes is the 6-byte header plus one 16-byte entry, so a 1000-byte image yields a
        // 1022-byte container. Width and height bytes stay 0, and planes and bit count are fixed
        // values, not read from the image.
        var container = new byte[22 + imageBytes.Length];
        container[2] = 1; // ICO
        container[4] = 1; // Image count — a single entry.
        WriteUInt16Le(container, 10, 1); // Colour planes.
        WriteUInt16Le(container, 12, 32); // Bits per pixel.
        WriteUInt32Le(container, 14, (uint)imageBytes.Length); // Image payload size.
        WriteUInt32Le(container, 18, 22); // Payload starts right after the header and the entry.
        imageBytes.CopyTo(container.AsSpan(22));
        return container;
    }

    // === Little-endian readers ===========================================

    private static void WriteUInt16Le(byte[] buffer, int offset, ushort v)
    {
        buffer[offset] = (byte)v;
        buffer[offset + 1] = (byte)(v >> 8);
    }

    private static void WriteUInt32Le(byte[] buffer, int offset, uint v)
    {
        buffer[offset] = (byte)v;
        buffer[offset + 1] = (byte)(v >> 8);
        buffer[offset + 2] = (byte)(v >> 16);
        buffer[offset + 3] = (byte)(v >> 24);
    }

    private static ushort ReadUInt16Le(ReadOnlySpan<byte> pe, int offset)
    {
        return (ushort)(pe[offset] | (pe[offset + 1] << 8));
    }

    private static uint ReadUInt32Le(ReadOnlySpan<byte> pe, int offset)
    {
        // Shifting the top byte into bit 31 yields a negative int. The uint cast restores the
        // original bit pattern.
        return (uint)(pe[offset] | (pe[offset + 1] << 8) | (pe[offset + 2] << 16) | (pe[offset + 3] << 24));
    }

    private static int ReadInt32Le(ReadOnlySpan<byte> pe, int offset)
    {
        return (int)ReadUInt32Le(pe, offset);
    }

    /// <summary>
    /// One icon group extracted from a PE: its numeric resource id (-1 for a named group), its resource name
    /// (null for a numeric group), and the reassembled ICO bytes.
    /// </summary>
    public sealed record class PeIconGroup(int Id, string? Name, byte[] Ico);
}
