using System.Buffers.Binary;
using Cff2Charstrings;

namespace AlnoTo.Fonts;

    /// <summary>
    /// Sets a font's <c>cmap</c> (the mapping from character codes to glyph ids) wholesale. Matching glyphs to mappings is
    /// the caller's job. The new <c>cmap</c> replaces any existing one and becomes its only (Windows Unicode) encoding
    /// record.
    /// </summary>
public static class FontCmapEditor
    {
    /// <param name="mapping">Code point (Unicode scalar value, or 0–0xFFFF for <see cref="CmapEditFormat.Format4"/> / <see cref="CmapEditFormat.Format6"/>) → glyph id.</param>
        public static byte[] SetCmap(TrueTypeFont font, IReadOnlyDictionary<int, int> mapping, CmapEditFormat format)
        {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(mapping);
        // An empty mapping is rejected here; BuildFormat6 would otherwise throw from Min(), and
        // format 4 would hold only the terminating segment.
        if (mapping.Count == 0)
            {
            throw new ArgumentException("The mapping is empty.", nameof(mapping));
            }

        byte[] body = format switch
        {
            CmapEditFormat.Format4 => BuildFormat4(mapping),
    CmapEditFormat.Format6 => BuildFormat6(mapping),
            CmapEditFormat.Format12 => BuildFormat12(mapping),
    _ => throw new ArgumentOutOfRangeException(nameof(format), format, "Unknown cmap edit format."),
        };

        int platformId, encodingId;
        // Only format 12 can carry code points above U+FFFF, so it gets encoding 10; formats 4 and
        // 6 are BMP-only and get encoding 1.
        if (format == CmapEditFormat.Format12)
            {
            platformId = 3;
            encodingId = 10; // Windows, Unicode full repertoire.
            }
        else
            {
            platformId = 3;
            encodingId = 1; // Windows, Unicode BMP.
            }

    // The cmap header is 4 bytes (version, record count) plus one 8-byte encoding record, so the
    // sub-table starts at 12; a 40-byte body gives a 52-byte table.
    var subtable = new byte[12 + body.Length];
        BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(0), 0);
 // version
 BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(2), 1);
 // number of encoding records
 BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(4), (ushort)platformId);
        BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(6), (ushort)encodingId);
        BinaryPrimitives.WriteUInt32BigEndian(subtable.AsSpan(8), 12u); // offset to the sub-table
 body.CopyTo(subtable.AsSpan(12));

        return FontMerger.Merge(font, new Dictionary<string, byte[]>(StringComparer.Ordinal) { ["cmap"] = subtable });
        }

    /// <summary>Builds a cmap format-4 (segment mapping to delta values) sub-table for the BMP code points in <paramref name="mapping"/>.</summary>
        internal static byte[] BuildFormat4(IReadOnlyDictionary<int, int> mapping)
        {
        foreach (int key in mapping.Keys)
            {
            if (key is < 0 or > 0xFFFF)
                {
                throw new ArgumentException(
                    $"A cmap format 4 table covers only the Basic Multilingual Plane (U+0000–U+FFFF); U+{key} is out of range.",
                    nameof(mapping));
                }
            }

    // Format 4 segments must ascend by code, hence the sort; each code point becomes its own
    // segment, with no merging of runs.
    int[] codes = mapping.Keys.OrderBy(k => k).ToArray();
        int segCount = codes.Length + 1; // the codes plus the terminating 0xFFFF segment
        int segCountX2 = segCount * 2;
        int searchRange = 1, entrySelector = 0;
        // searchRange is twice the largest power of two not above segCount. For 4 codes, segCount
        // 5 gives power 4, entrySelector 2, searchRange 8 and rangeShift 10 − 8 = 2.
        while (searchRange * 2 <= segCount)
            {
            searchRange *= 2;
            entrySelector++;
            }

        searchRange *= 2;
        int rangeShift = segCountX2 - searchRange;

        // The 14-byte header is followed by endCode, a 2-byte reservedPad, startCode, idDelta and
        // idRangeOffset, each 2 × segCount bytes.
        int subtableLength = 14 + segCountX2 + 2 + segCountX2 + segCountX2 + segCountX2; // header + 4 arrays
        if (subtableLength > 0xFFFF)
            {
            throw new ArgumentException("The mapping has too many code points for a cmap format 4 table (65535-byte limit).", nameof(mapping));
            }

        var data = new byte[subtableLength];
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(0), 4);
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(2), (ushort)subtableLength);
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(4), 0); // language (as-in-cmap)
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(6), (ushort)segCountX2);
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(8), (ushort)searchRange);
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(10), (ushort)entrySelector);
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(12), (ushort)rangeShift);

        int endCodeAt = 14;
        int startCodeAt = endCodeAt + segCountX2 + 2; // + reservedPad
        int idDeltaAt = startCodeAt + segCountX2;
        int idRangeOffsetAt = idDeltaAt + segCountX2;
        for (int i = 0; i < codes.Length; i++)
            {
            int code = codes[i];
            int gid = mapping[code];
            BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(endCodeAt + i * 2), (ushort)code);
            BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(startCodeAt + i * 2), (ushort)code);

            // gid = code + delta (mod 65536) => delta = (gid - code) mod 65536.
            int delta = (gid - code) & 0xFFFF;
            // The masked delta is written as a signed 16-bit value with the same bits; code 0x41
            // mapped to glyph 5 gives 0xFFC4, stored as −60.
            BinaryPrimitives.WriteInt16BigEndian(data.AsSpan(idDeltaAt + i * 2), (short)delta);
            // idRangeOffset 0 means the glyph comes from the delta alone, so no glyphIdArray is
            // written.
            BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(idRangeOffsetAt + i * 2), 0);
            }

        // The mandatory terminating segment: 0xFFFF..0xFFFF (delta 1, idRangeOffset 0).
        int end = codes.Length;
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(endCodeAt + end * 2), 0xFFFF);
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(startCodeAt + end * 2), 0xFFFF);
        BinaryPrimitives.WriteInt16BigEndian(data.AsSpan(idDeltaAt + end * 2), 1);
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(idRangeOffsetAt + end * 2), 0);

        return data;
        }

    /// <summary>Builds a cmap format-6 (trimmed table mapping) sub-table whose first/entryCount cover the full code range.</summary>
        internal static byte[] BuildFormat6(IReadOnlyDictionary<int, int> mapping)
        {
        foreach (int key in mapping.Keys)
            {
            if (key is < 0 or > 0xFFFF)
                {
                throw new ArgumentException(
                    $"A cmap format 6 table covers only the Basic Multilingual Plane (U+0000–U+FFFF); U+{key} is out of range.",
                    nameof(mapping));
                }
            }

    int first = mapping.Keys.Min();
        int last = mapping.Keys.Max();
        // There is one slot per code from first to last, gaps included; first 0x41 and last 0x5A
        // give 26 slots and a 62-byte table.
        int count = last - first + 1;
        if (10 + count * 2 > 0xFFFF)
            {
            throw new ArgumentException("The code-point range exceeds the cmap format 6 size limit (65535 bytes).", nameof(mapping));
            }

        int length = 10 + count * 2;
        var data = new byte[length];
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(0), 6);
 // format
 BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(2), (ushort)length);
 // length
 BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(4), 0);
 // language
 BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(6), (ushort)first);
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(8), (ushort)count);

        for (int code = first; code <= last; code++)
            {
            int gid = mapping.TryGetValue(code, out int g) ? g : 0; // 0 = unmapped in an as-authored gap
            BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(10 + (code - first) * 2), (ushort)gid);
            }

        return data;
        }

    /// <summary>Builds a cmap format-12 sub-table (one group per code point).</summary>
        internal static byte[] BuildFormat12(IReadOnlyDictionary<int, int> mapping)
        {
        // Groups must ascend by start code, hence the sort.
        int[] codes = mapping.Keys.OrderBy(k => k).ToArray();

            // Full 32-bit repertoire rides fine in format 12.
            int groupCount = codes.Length; // one single-code group per code point (simplest, lossless)
            // The 16-byte header is followed by 12 bytes per group (start code, end code, start
            // glyph); 3 codes give 52 bytes.
            int length = 16 + groupCount * 12;
    var data = new byte[length];
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(0), 12);
 // format
 BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(2), 0);
 // reserved (padding to 32 bits)
 BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(4), (uint)length);
        BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(8), 0); // language
 BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(12), (uint)groupCount);

        int at = 16;
        foreach (int code in codes)
            {
            // Start and end code are equal, so every group covers exactly one code point.
            BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(at), (uint)code);
 BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(at + 4), (uint)code);
 BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(at + 8), (uint)mapping[code]);
 at += 12;
            }

        return data;
        }
    }
