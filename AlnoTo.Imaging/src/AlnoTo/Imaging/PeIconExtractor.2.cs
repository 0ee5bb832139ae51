/*
 * Reads icon groups out of the bytes of a PE image and rebuilds each one as standalone ICO file
 * bytes. ExtractGroups first validates the headers and maps the resource directory RVA to a file
 * offset using the section table. It then finds the type-14 and type-3 subdirectories in the
 * resource root and indexes icon images by numeric id. For each group entry it reads the group
 * blob, and BuildIco resolves the member ids, wraps each image for IcoDecoder and re-encodes the
 * set with IcoEncoder. Groups that cannot be assembled are skipped, and the call throws only when
 * none succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlnoTo.Imaging;

/// <summary>
/// Holt die eingebetteten Symbolgruppen (RT_GROUP_ICON = 14 und RT_ICON = 3) aus einer PE-Datei —
/// also einer <c>.exe</c> oder einer <c>.dll</c>, PE32 wie PE32+.
///
/// Den PE-Kopf (DOS-Kopf, <c>IMAGE_FILE_HEADER</c>, optionaler Kopf, Sektionstabelle) liest diese Klasse selbst, um den
/// Ressourcenabschnitt zu finden. Jedes RT_ICON-Bild wird als einzelnes <c>ICONDIR</c>-Stück verpackt und von
/// <see cref="IcoDecoder"/> gelesen; <see cref="IcoEncoder"/> schreibt die Gruppe als echte Datei zurück.
///
/// Beide Bäume werden vollständig durchlaufen:
///   <c>verzeichnis[RT_GROUP_ICON (14)] → / (Symbol) → / (Sprache) → Datenblatt → RVA/Länge</c>
///   <c>verzeichnis[RT_ICON (3)] → / (Bild Id) → / (Sprache) → Datenblatt → RVA/Länge</c>
/// Unterverzeichnis: <c>0x80000000 | (Versatz vom Anfang des Ressourcenabschnitts)</c>;
/// ohne Hochbit: Versatz des Datenblatt-Eintrags vom Anfang des Ressourcenabschnitts.
/// </summary>
public static class PeIconExtractor
{
    /// <summary>
    /// These ids are compared with the plain numeric name field of root entries; named root entries
    /// never match.
    /// </summary>
    private const int RtIcon = 3, RtGroupIcon = 14;

    /// <summary>
    /// Id is the numeric resource id, or -1 when the group is named, in which case Name holds the
    /// decoded string; Ico holds the complete file produced by IcoEncoder.
    /// </summary>
    public sealed record PeIconGroup(int Id, string? Name, byte[] Ico);

    /// <summary>
    /// Picks the group with the longest encoded byte array, not the largest pixel size; ties keep
    /// the earlier group because OrderByDescending is stable, and First never sees an empty list
    /// because ExtractGroups throws instead.
    /// </summary>
    public static byte[] ExtractLargestGroupAsIco(ReadOnlyMemory<byte> pe) =>
        ExtractAllGroups(pe).OrderByDescending(g => g.Length).First();

    /// <summary>
    /// Drops id and name but keeps the order in which the group directory lists its entries.
    /// </summary>
    public static IReadOnlyList<byte[]> ExtractAllGroups(ReadOnlyMemory<byte> pe) =>
        ExtractGroups(pe).Select(g => g.Ico).ToList();

    /// <summary>Die Gruppen <b>mitsamt Kennung (oder Name)</b> — ein Eintrag je RT_GROUP_ICON-Gruppe. Benannte Gruppen
    /// tragen die Kennung -1; Gruppen, die sich nicht zusammensetzen lassen, werden übergangen.</summary>
    public static IReadOnlyList<PeIconGroup> ExtractGroups(ReadOnlyMemory<byte> pe)
    {
        var span = pe.Span;
        var located = LocateResourceDirectory(span);
        var resourceBase = located.ResourceBase;
        var sections = located.Sections;

        // Both trees are required, so a file lacking either throws here rather than yielding an
        // empty list.
        var groupDir = FindTypeSubdirectory(span, resourceBase, RtGroupIcon)
            ?? throw new InvalidDataException("PE: keine RT_GROUP_ICON-Ressourcen im Baum.");
        var iconDir = FindTypeSubdirectory(span, resourceBase, RtIcon)
            ?? throw new InvalidDataException("PE: keine RT_ICON-Ressourcen im Baum.");
        // Built once so that each group's member lookup is a dictionary hit instead of a fresh
        // tree walk.
        var iconLeavesById = IndexLeavesById(span, resourceBase, iconDir);
        var groupEntries = AllGroupEntries(span, resourceBase, groupDir);
        var groups = new List<PeIconGroup>();
        foreach (var (id, name, groupLeaf) in groupEntries)
        {
            var (groupRva, groupSize) = ReadDataEntry(span, groupLeaf);
            var groupOffset = RvaToFileOffset(sections, groupRva);
            // The sum is int plus uint, which C# evaluates as long, so a huge size cannot wrap
            // around and pass the check; a group outside the file is skipped.
            if (groupOffset < 0 || groupOffset + groupSize > span.Length) continue;
            try { groups.Add(new PeIconGroup(id, name, BuildIco(pe.Slice(groupOffset, (int)groupSize).Span, span, sections, iconLeavesById))); }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException) { }
        }
        if (groups.Count == 0)
            throw new InvalidDataException("PE: keine gueltige Symbolgruppe zusammensetzbar.");
        return groups;
    }

    private static (int ResourceBase, List<(uint Rva, uint VirtualSize, uint Raw, uint RawSize)> Sections) LocateResourceDirectory(
        ReadOnlySpan<byte> span)
    {
        if (span.Length < 0x40 || span[0] != 0x4D || span[1] != 0x5A)
            throw new InvalidDataException("PE: kein DOS-Kopf ('MZ').");
        // e_lfanew sits at 0x3C and is read as signed, so values at or above 0x80000000 become
        // negative and are rejected below.
        var peOffset = ReadI32(span, 0x3C);
        // 24 bytes cover the 4-byte signature plus the 20-byte COFF header, whose fields are read
        // next.
        if (peOffset < 0 || peOffset + 24L > span.Length)
            throw new InvalidDataException("PE: unbrauchbarer e_lfanew-Versatz.");
        if (span[peOffset] != 0x50 || span[peOffset + 1] != 0x45 || span[peOffset + 2] != 0x00 || span[peOffset + 3] != 0x00)
            throw new InvalidDataException("PE: keine PE-Signatur ('PE\\0\\0').");

        var coff = peOffset + 4;
        var sectionCount = ReadU16(span, coff + 2);
        var optionalSize = ReadU16(span, coff + 16);
        var optionalStart = coff + 20;
        // At least two bytes are needed to read the magic word; the declared size must also fit in
        // the file.
        if (optionalSize < 2 || optionalStart + optionalSize > span.Length)
            throw new InvalidDataException("PE: unbrauchbarer optionaler Kopf.");

        var magic = ReadU16(span, optionalStart);
        // The fields before the data directories are 16 bytes longer in PE32+, hence 0x70 instead
        // of 0x60.
        int dataDirStart = magic == 0x010B ? optionalStart + 0x60
                         : magic == 0x020B ? optionalStart + 0x70
                         : throw new InvalidDataException("PE: unbekannte Kopf-Kennung (weder PE32 noch PE32+).");

        // Each data directory entry is 8 bytes (RVA, size), so entry 2 starts 16 bytes in.
        var resourceEntry = dataDirStart + 2 * 8;        // Verzeichniseintrag 2 = Ressourcen
        // The entry must lie both inside the file and inside the declared optional header, since a
        // short header may omit it.
        if (resourceEntry + 8 > span.Length || resourceEntry + 8 > optionalStart + optionalSize)
            throw new InvalidDataException("PE: das Datenverzeichnis ist zu kurz fuer Ressourcen.");
        var resourceRva = ReadU32(span, resourceEntry);
        var resourceSize = ReadU32(span, resourceEntry + 4);
        if (resourceRva == 0 || resourceSize == 0)
            throw new InvalidDataException("PE: keine Ressourcen eingebettet.");

        // The section table follows the declared optional header size rather than a fixed size.
        var sectionStart = optionalStart + optionalSize;
        var sections = ReadSections(span, sectionStart, sectionCount);

        var resourceBase = RvaToFileOffset(sections, resourceRva);
        if (resourceBase < 0 || resourceBase >= span.Length)
            throw new InvalidDataException("PE: die Ressourcen-RVA liegt in keiner Sektion.");
        return (resourceBase, sections);
    }

    private static List<(uint Rva, uint VirtualSize, uint Raw, uint RawSize)> ReadSections(
        ReadOnlySpan<byte> span, int start, int count)
    {
        var sections = new List<(uint Rva, uint VirtualSize, uint Raw, uint RawSize)>();
        for (var i = 0; i < count; i++)
        {
            // Section headers are 40 bytes with VirtualSize at 8, VirtualAddress at 12,
            // SizeOfRawData at 16 and PointerToRawData at 20; a truncated table stops silently and
            // keeps the sections read so far.
            var o = start + i * 40;
            if (o + 40 > span.Length) break;
            var virtualSize = ReadU32(span, o + 8);
            var virtualAddress = ReadU32(span, o + 12);
            var rawSize = ReadU32(span, o + 16);
            var rawPointer = ReadU32(span, o + 20);
            sections.Add((virtualAddress, virtualSize, rawPointer, rawSize));
        }
        return sections;
    }

    private static int RvaToFileOffset(
        IReadOnlyList<(uint Rva, uint VirtualSize, uint Raw, uint RawSize)> sections, uint rva)
    {
        foreach (var (sectionRva, virtualSize, raw, rawSize) in sections)
        {
            // The larger of the two sizes bounds the section; e.g. RVA 0x1000, sizes 0x200/0x400,
            // raw 0x600: RVA 0x1300 lies inside and maps to 0x600 + 0x300 = 0x900.
            var span = Math.Max(virtualSize, rawSize);
            if (rva >= sectionRva && rva < sectionRva + span)
                return (int)(raw + (rva - sectionRva));
        }
        // -1 signals "in no section"; every caller checks for a negative result.
        return -1;
    }

    /// <summary>
    /// A directory is a 16-byte header with the named-entry count at 12 and the id-entry count at
    /// 14, followed by 8-byte entries; e.g. entry 0x0000000E with data 0x80000048 yields
    /// resourceBase + 0x48.
    /// </summary>
    private static int? FindTypeSubdirectory(ReadOnlySpan<byte> span, int resourceBase, int typeId)
    {
        if (resourceBase + 16L > span.Length) return null;
        var named = ReadU16(span, resourceBase + 12);
        var id = ReadU16(span, resourceBase + 14);
        var entries = resourceBase + 16;
        for (var i = 0; i < named + id; i++)
        {
            var o = entries + i * 8;
            if (o + 8L > span.Length) break;
            var nameField = ReadU32(span, o);
            if ((nameField & 0x80000000u) != 0 || (int)nameField != typeId) continue;
            var dataOffset = ReadU32(span, o + 4);
            // A matching type entry that points straight at data instead of a subdirectory is
            // treated as absent.
            if ((dataOffset & 0x80000000u) == 0) return null;
            return resourceBase + ((int)dataOffset & 0x7FFFFFFF);
        }
        return null;
    }

    /// <summary>Gruppeninneres (Kennung + Name) — ein Eintrag je RT_GROUP_ICON-Gruppe; benannte Gruppen erhalten die Kennung -1.</summary>
    private static List<(int Id, string? Name, int GroupLeaf)> AllGroupEntries(ReadOnlySpan<byte> span, int resourceBase, int nameDirOffset)
    {
        var list = new List<(int Id, string? Name, int GroupLeaf)>();
        if (nameDirOffset + 16L > span.Length) return list;
        var n = ReadU16(span, nameDirOffset + 12);
        var i = ReadU16(span, nameDirOffset + 14);
        var entries = nameDirOffset + 16;
        for (var k = 0; k < n + i; k++)
        {
            var o = entries + k * 8;
            if (o + 8L > span.Length) break;
            // Despite its name, this is the entry's offset field, not an id.
            var id = ReadU32(span, o + 4);
            if ((id & 0x80000000u) == 0) continue;            // Eintrag muss auf ein Sprachverzeichnis zeigen
            var langDir = resourceBase + ((int)id & 0x7FFFFFFF);
            // Only the first language variant of each group is used.
            var leaf = FirstLeaf(span, resourceBase, langDir);
            if (leaf < 0) continue;
            var nameField = ReadU32(span, o);
            if ((nameField & 0x80000000u) != 0)
                list.Add((-1, ReadResourceName(span, resourceBase, nameField), leaf));
            else
                list.Add(((int)nameField, null, leaf));
        }
        return list;
    }

    /// <summary>Ressourcenname: Länge + UTF-16-Worte; liegt er außerhalb der Datei, bleibt der Name null.</summary>
    private static string? ReadResourceName(ReadOnlySpan<byte> span, int resourceBase, uint nameField)
    {
        // The name offset is relative to the resource base, with the high flag bit masked off.
        var o = resourceBase + ((int)nameField & 0x7FFFFFFF);
        if (o < 0 || o + 2L > span.Length) return null;
        var len = ReadU16(span, o);
        // The length counts UTF-16 code units, so the string needs len * 2 bytes after the 2-byte
        // length.
        if (o + 2L + len * 2 > span.Length) return null;
        var chars = new char[len];
        // Each char is built from one little-endian 16-bit word, without surrogate validation.
        for (var i = 0; i < len; i++) chars[i] = (char)ReadU16(span, o + 2 + i * 2);
        return new string(chars);
    }

    /// <summary>
    /// Maps each numeric RT_ICON id to the file offset of its first language's data entry; if an id
    /// repeats, the later entry overwrites the earlier one.
    /// </summary>
    private static Dictionary<int, int> IndexLeavesById(ReadOnlySpan<byte> span, int resourceBase, int nameDirOffset)
    {
        var map = new Dictionary<int, int>();
        if (nameDirOffset + 16L > span.Length) return map;
        var n = ReadU16(span, nameDirOffset + 12);
        var i = ReadU16(span, nameDirOffset + 14);
        var entries = nameDirOffset + 16;
        for (var k = 0; k < n + i; k++)
        {
            var o = entries + k * 8;
            if (o + 8L > span.Length) break;
            var nameField = ReadU32(span, o);
            if ((nameField & 0x80000000u) != 0) continue;     // benannte Bilder übergehen, nur numerische Kennungen zählen
            var id = ReadU32(span, o + 4);
            if ((id & 0x80000000u) == 0) continue;
            var langDir = resourceBase + ((int)id & 0x7FFFFFFF);
            var leaf = FirstLeaf(span, resourceBase, langDir);
            if (leaf >= 0) map[(int)nameField] = leaf;
        }
        return map;
    }

    /// <summary>Folgt stets dem ersten Eintrag abwärts: gesetztes Hochbit = Unterverzeichnis (<c>0x80000000 | Versatz ab Ressourcenanfang</c>),
    /// sonst der Versatz des Datenblatt-Eintrags ab Ressourcenanfang.</summary>
    private static int FirstLeaf(ReadOnlySpan<byte> span, int resourceBase, int dirOffset)
    {
        // Remembering visited directory offsets turns a cyclic subdirectory chain into -1 instead
        // of an endless loop.
        var visited = new HashSet<int>();
        while (true)
        {
            if (dirOffset + 16L > span.Length || !visited.Add(dirOffset)) return -1;
            var n = ReadU16(span, dirOffset + 12);
            var i = ReadU16(span, dirOffset + 14);
            // An empty directory has no first entry to follow.
            if (n + i == 0) return -1;
            var entries = dirOffset + 16;
            if (entries + 8L > span.Length) return -1;
            var dataOffset = ReadU32(span, entries + 4);
            if ((dataOffset & 0x80000000u) != 0)
            {
                dirOffset = resourceBase + ((int)dataOffset & 0x7FFFFFFF);
                continue;
            }
            // The returned offset points at a data entry, whose RVA and size ReadDataEntry reads.
            return resourceBase + (int)dataOffset;
        }
    }

    private static (uint Rva, uint Size) ReadDataEntry(ReadOnlySpan<byte> span, int offset)
    {
        // An out-of-range entry yields RVA 0 and size 0 rather than throwing.
        if (offset + 8L > span.Length) return (0, 0);
        return (ReadU32(span, offset), ReadU32(span, offset + 4));
    }

    private static byte[] BuildIco(ReadOnlySpan<byte> group,
        ReadOnlySpan<byte> pe,
        IReadOnlyList<(uint Rva, uint VirtualSize, uint Raw, uint RawSize)> sections,
        IReadOnlyDictionary<int, int> iconLeavesById)
    {
        // The group blob has a 6-byte header with the image count at offset 4, followed by 14-byte
        // entries.
        if (group.Length < 6) throw new InvalidDataException("PE: die Symbolgruppe ist zu kurz.");
        var imageCount = group[4] | (group[5] << 8);
        // e.g. a count of 3 needs at least 6 + 3 * 14 = 48 bytes.
        if (imageCount <= 0 || 6 + imageCount * 14 > group.Length) throw new InvalidDataException("PE: unbrauchbare Anzahl Symbole in der Gruppe.");
        var images = new List<IconImage>();
        for (var i = 0; i < imageCount; i++)
        {
            var entry = 6 + i * 14;
            // The last two bytes of each 14-byte entry hold the RT_ICON id that links to the image
            // data.
            var iconId = group[entry + 12] | (group[entry + 13] << 8);
            // Members with no matching RT_ICON image are skipped instead of failing the whole
            // group.
            if (!iconLeavesById.TryGetValue(iconId, out var leaf)) continue;
            var (rva, size) = ReadDataEntry(pe, leaf);
            var offset = RvaToFileOffset(sections, rva);
            if (offset < 0 || offset + size > pe.Length) continue;
            var block = pe.Slice(offset, (int)size);
            try
            {
                var decoded = IcoDecoder.Decode(WrapAsSingleIco(block));
                images.Add(new IconImage(decoded, 0, 0));
            }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException) { }
        }
        if (images.Count == 0) throw new InvalidDataException("PE: keine lesbaren Symbolbilder in der Gruppe.");
        return IcoEncoder.Encode(images, null);
    }

    /// <summary>
    /// Prepends a 6-byte ICONDIR (reserved 0, type 1, count 1) and one 16-byte directory entry with
    /// width, height and colour count left zero, 1 plane, 32 bits per pixel, the block length, and
    /// data offset 22, so the raw RT_ICON bytes read like a one-image ICO file.
    /// </summary>
    private static byte[] WrapAsSingleIco(ReadOnlySpan<byte> block)
    {
        var blob = new byte[22 + block.Length];
        blob[2] = 1;
        blob[4] = 1;
        WriteU16(blob, 10, 1);
        WriteU16(blob, 12, 32);
        WriteU32(blob, 14, (uint)block.Length);
        WriteU32(blob, 18, 22);
        block.CopyTo(blob.AsSpan(22));
        return blob;
    }

    /// <summary>
    /// Writes little-endian, low byte first, matching the ICO layout.
    /// </summary>
    private static void WriteU16(byte[] buffer, int at, ushort value)
    {
        buffer[at] = (byte)value;
        buffer[at + 1] = (byte)(value >> 8);
    }

    private static void WriteU32(byte[] buffer, int at, uint value)
    {
        buffer[at] = (byte)value;
        buffer[at + 1] = (byte)(value >> 8);
        buffer[at + 2] = (byte)(value >> 16);
        buffer[at + 3] = (byte)(value >> 24);
    }

    private static ushort ReadU16(ReadOnlySpan<byte> span, int at) =>
        (ushort)(span[at] | (span[at + 1] << 8));

    /// <summary>
    /// Assembles a little-endian value; callers must bounds-check first, since the span indexer
    /// throws on overrun.
    /// </summary>
    private static uint ReadU32(ReadOnlySpan<byte> span, int at) =>
        span[at] | ((uint)span[at + 1] << 8) | ((uint)span[at + 2] << 16) | ((uint)span[at + 3] << 24);

    /// <summary>
    /// Reinterprets the unsigned value, so values from 0x80000000 upward come out negative.
    /// </summary>
    private static int ReadI32(ReadOnlySpan<byte> span, int at) => (int)ReadU32(span, at);
}
