using System.Buffers.Binary;

namespace AlnoTo.Fonts;

/// <summary>
/// Glyph-subsetting closure over the full composite-glyph component graph, and the
/// subset rebuild of a TrueType/OpenType font.
/// </summary>
public static class TrueTypeSubsetter
{
    /// <summary>
    /// Glyph ids transitively referenced by <paramref name="usedGlyphIds"/> through composite
    /// glyph components, plus .notdef. Ids outside the font's glyph count are ignored.
    /// </summary>
    public static SortedSet<int> ComputeClosure(TrueTypeFont font, IEnumerable<int> usedGlyphIds)
    {
        ArgumentNullException.ThrowIfNull(font); ArgumentNullException.ThrowIfNull(usedGlyphIds);
        var closure = new SortedSet<int>(); var stack = new Stack<int>();
        // Range-checked ids are pushed only on their first insertion, so cycles or repeats in the
        // component graph still end.
        void Add(int g) { if (g >= 0 && g < font.GlyphCount && closure.Add(g)) stack.Push(g); }
        Add(0);                                                    // .notdef always carried
        foreach (var g in usedGlyphIds) Add(g);
        while (stack.Count > 0)
        {
            var g = stack.Pop();
            foreach (var comp in font.CompositeComponents(g)) Add(comp);
        }
        return closure;
    }

    // Tables left out of the subset: the layout tables, and the tables holding per-glyph
    // arrays that are not rebuilt for the new glyph ids.
    internal static readonly HashSet<string> DroppedLayoutTables =
        new(StringComparer.Ordinal) { "GPOS", "GSUB", "GDEF", "BASE", "JSTF", "kern" };

    internal static readonly HashSet<string> DroppedGlyphIndexedTables =
        new(StringComparer.Ordinal) { "hdmx", "LTSH", "vmtx", "vhea" };

    /// <summary>The subset font bytes and the map from original glyph ids to subset glyph ids.</summary>
    public readonly record struct SubsetResult(byte[] Bytes, IReadOnlyDictionary<int, int> GlyphMap);

    /// <summary>
    /// Subset: kept glyphs renumbered (.notdef = 0, ascending original order), glyf/loca
    /// rebuilt with composite-component gid rewriting, dropped tables left out, and the full
    /// directory rewritten sorted. <see cref="SubsetWithMap"/> additionally reports the id map.
    /// Malformed source glyf data returns the source bytes unchanged.
    /// </summary>
    public static byte[] Subset(TrueTypeFont font, IEnumerable<int> usedGlyphIds) =>
        SubsetWithMap(font, usedGlyphIds).Bytes;

    /// <inheritdoc cref="Subset"/>
    /// <remarks>CFF-outline fonts go through the CFF subsetter. Fonts without glyf/loca, and any
    /// failure while subsetting, return the source bytes unchanged under an identity map over
    /// the closure.</remarks>
    public static SubsetResult SubsetWithMap(TrueTypeFont font, IEnumerable<int> usedGlyphIds)
    {
        ArgumentNullException.ThrowIfNull(font); ArgumentNullException.ThrowIfNull(usedGlyphIds);
        // Materialized once, because it is enumerated again by each closure computation on both
        // the subset and the fallback paths.
        var used = usedGlyphIds as IReadOnlyCollection<int> ?? usedGlyphIds.ToList();
        if (font.HasCffOutlines)
        {
            try { return new(CffSubsetter.Subset(font, used), Identity(font, used)); }
            catch { return new(font.Bytes.ToArray(), Identity(font, used)); }
        }
        if (!font.TryGetTable("glyf", out _, out _) || !font.TryGetTable("loca", out _, out _))
            return new(font.Bytes.ToArray(), Identity(font, used));
        try { return Rebuild(font, used); }
        catch { return new(font.Bytes.ToArray(), Identity(font, used)); }
    }

    /// <summary>
    /// The fallback paths return the source bytes, so every glyph keeps its original id.
    /// </summary>
    private static Dictionary<int, int> Identity(
        TrueTypeFont font, IEnumerable<int> usedGlyphIds)
    {
        var map = new Dictionary<int, int>();
        foreach (var gid in ComputeClosure(font, usedGlyphIds)) map[gid] = gid;
        return map;
    }

    private static SubsetResult Rebuild(TrueTypeFont font, IEnumerable<int> usedGlyphIds)
    {
        // New ids in ascending original-gid order (.notdef stays 0 — 0 is the minimum).
        var closure = ComputeClosure(font, usedGlyphIds).ToArray();
        int n = closure.Length;
        var oldToNew = new Dictionary<int, int>(n);
        // Closure is sorted ascending, so position i is the new id, and .notdef (0) stays 0.
        for (int i = 0; i < n; i++) oldToNew[closure[i]] = i;
        var fullSpan = font.Bytes.Span;

        // Rebuild glyf/loca.
        using var glyfStream = new MemoryStream();
        var glyfOffsets = new int[n + 1];
        for (int i = 0; i < n; i++)
        {
            // The offset is recorded before writing, so a glyph with no outline gets the same
            // offset as the next one and a zero length in loca.
            glyfOffsets[i] = (int)glyfStream.Length;
            int old = closure[i];
            bool hasGlyph = font.TryGlyphLocation(old, out int loff, out int llen);
            if (hasGlyph && llen > 0)
            {
                var glyph = fullSpan.Slice(loff, llen).ToArray();
                RewriteCompositeComponentsIfAny(glyph, oldToNew);
                glyfStream.Write(glyph);
                // Keeps every glyph's offset in the rebuilt glyf even.
                if (glyph.Length % 2 != 0) glyfStream.WriteByte(0);  // pad to an even length
            }
        }
        // The extra final entry marks the end of glyf, so each glyph's length is the next offset
        // minus its own.
        glyfOffsets[n] = (int)glyfStream.Length;

        // loca always in the long (4-byte) format; head.indexToLocFormat is set to 1 on reassembly.
        var newGlyf = glyfStream.ToArray();
        var newLoca = new byte[((n + 1)) * 4];
        // Each loca entry is an unsigned 32-bit byte offset into the new glyf.
        for (int i = 0; i <= n; i++) BinaryPrimitives.WriteUInt32BigEndian(newLoca.AsSpan(i * 4), (uint)glyfOffsets[i]);

        // hmtx — one full longHorMetric per kept glyph.
        var newHmtx = new byte[n * 4];
        for (int i = 0; i < n; i++)
        {
            int old = closure[i];
            int advance = font.AdvanceWidth(old);
            short lsb = font.LeftSideBearing(old);
            BinaryPrimitives.WriteUInt16BigEndian(newHmtx.AsSpan(i * 4), (ushort)advance);
            BinaryPrimitives.WriteInt16BigEndian(newHmtx.AsSpan(i * 4 + 2), lsb);
        }

        // cmap — the font's entries whose glyph is kept, renumbered; entries that land on
        // .notdef are left out.
        var remapped = new SortedDictionary<int, int>();
        foreach (var (cp, oldGid) in font.CmapEntries)
        {
            // Codepoints without an entry already resolve to .notdef, so mappings to new id 0 add
            // nothing.
            if (oldToNew.TryGetValue(oldGid, out var newGid) && newGid != 0) remapped[cp] = newGid;
        }
        var newCmap = BuildCmapTable(remapped);

        var newBytes = Reassemble(font, newGlyf, newLoca, n, newHmtx, newCmap);
        return new(newBytes, oldToNew);
    }

    // Rewrite the component glyph ids of a composite glyph through the map. No-op for
    // simple glyphs.
    // ArgsAreWords/WeHaveAScale/MoreComponents/WeHaveXY/WeHaveTwoByTwo per composite-glyph
    // flags.
    private const ushort ArgsAreWords    = 1 << 0;
    private const ushort WeHaveAScale    = 1 << 3;
    private const ushort MoreComponents  = 1 << 5;
    private const ushort WeHaveXY        = 1 << 6;
    private const ushort WeHaveTwoByTwo  = 1 << 7;

    private static void RewriteCompositeComponentsIfAny(
        byte[] glyphBytes, Dictionary<int, int> oldToNew)
    {
        // Ten bytes is the glyph header (numberOfContours and the bounding box), and components
        // start after it.
        if (glyphBytes.Length < 10) return;
        short numContours = BinaryPrimitives.ReadInt16BigEndian(glyphBytes);
        if (numContours >= 0) return;            // simple glyph; nothing to rewrite
        var span = glyphBytes.AsSpan();
        int pos = 10, loop = 0;
        // Each component starts with a 4-byte flags and glyphIndex header. The cap of 64 ends the
        // walk on malformed data that never clears MoreComponents.
        while (pos + 4 <= span.Length && ++loop <= 64)
        {
            ushort flags = BinaryPrimitives.ReadUInt16BigEndian(span[pos..]);
            ushort oldGid = BinaryPrimitives.ReadUInt16BigEndian(span[(pos + 2)..]);
            // Only the copied glyph bytes are changed here, and the font's own buffer is left
            // alone.
            if (oldToNew.TryGetValue(oldGid, out var newGid))
                BinaryPrimitives.WriteUInt16BigEndian(span[(pos + 2)..], (ushort)newGid);
            pos += 4;
            pos += (flags & ArgsAreWords) != 0 ? 4 : 2;          // argument1/2 width
            if ((flags & WeHaveAScale) != 0)        pos += 2;    // 1 F2Dot14
            else if ((flags & WeHaveXY) != 0)       pos += 4;    // 2 × F2Dot14
            else if ((flags & WeHaveTwoByTwo) != 0) pos += 8;    // 4 × F2Dot14
            if ((flags & MoreComponents) == 0) break;
        }
    }

    // cmap with two subtables: format 4 under (platform 3, encoding 1) for the BMP
    // codepoints outside the surrogate range, and format 12 under (platform 3, encoding 10)
    // for all entries.
    private static byte[] BuildCmapTable(SortedDictionary<int, int> entries)
    {
        var bmp = new SortedDictionary<int, int>();
        foreach (var (cp, gid) in entries)
        {
            // Format 4 covers only the BMP, and the surrogate code units are not characters, so
            // they are skipped.
            if (cp is not ((>= 0 and <= 0xD7FF) or (>= 0xE000 and <= 0xFFFF))) continue;
            bmp[cp] = gid;
        }

        var f4 = BuildFormat4(bmp);
        var f12 = BuildFormat12(entries);
        // Four bytes of cmap header plus two 8-byte encoding records puts the first subtable at
        // offset 20.
        int f4Off = 4 + 2 * 8;
        int f12Off = f4Off + f4.Length;
        var cmap = new byte[f12Off + f12.Length];
        BinaryPrimitives.WriteUInt16BigEndian(cmap.AsSpan(0), 0);   // version
        BinaryPrimitives.WriteUInt16BigEndian(cmap.AsSpan(2), 2);   // numTables
        BinaryPrimitives.WriteUInt16BigEndian(cmap.AsSpan(4), 3);   // platform 3
        BinaryPrimitives.WriteUInt16BigEndian(cmap.AsSpan(6), 1);   // encoding 1
        BinaryPrimitives.WriteUInt32BigEndian(cmap.AsSpan(8), (uint)f4Off);
        BinaryPrimitives.WriteUInt16BigEndian(cmap.AsSpan(12), 3);  // platform 3
        BinaryPrimitives.WriteUInt16BigEndian(cmap.AsSpan(14), 10); // encoding 10
        BinaryPrimitives.WriteUInt32BigEndian(cmap.AsSpan(16), (uint)f12Off);
        f4.CopyTo(cmap.AsSpan(f4Off));
        f12.CopyTo(cmap.AsSpan(f12Off));
        return cmap;
    }

    // cmap format 4 (BMP). One segment per codepoint with `gid = code + idDelta`, followed
    // by the required closing segment for U+FFFF mapping to gid 0.
    private static byte[] BuildFormat4(SortedDictionary<int, int> bmpEntries)
    {
        // The 16-bit length field allows at most 8189 segments (16 + 8 × 8189 bytes), so only the
        // lowest codepoints that fit are kept here; the format 12 subtable still maps every entry.
        var codes = bmpEntries.Keys.Take((65535 - 16) / 8 - 1).ToArray();
        // The extra segment is the closing U+FFFF segment.
        int segCount = codes.Length + 1;
        int segCountX2 = segCount * 2;
        // Example: 5 segments gives floor(log2 5) = 2, so searchRange 8, entrySelector 2 and
        // rangeShift 10 - 8 = 2.
        int searchRangePow = 2 * (int)Math.Pow(2, Math.Floor(Math.Log2(Math.Max(1, segCount))));
        int entrySelector = (int)Math.Floor(Math.Log2(Math.Max(1, segCount)));
        int rangeShift = segCountX2 - searchRangePow;
        int headerLen = 14;
        int endCodeOff = headerLen;
        // The extra 2 bytes are the reservedPad word between the endCode and startCode arrays.
        int startCodeOff = endCodeOff + segCountX2 + 2;
        int idDeltaOff = startCodeOff + segCountX2;
        int idRangeOffOffset = idDeltaOff + segCountX2;
        // Example: 4 codepoints gives 5 segments and 14 + 4 × 10 + 2 = 56 bytes.
        int length = idRangeOffOffset + segCountX2;
        var b = new byte[length];
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(0), 4);            // format
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(2), (ushort)length);
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(4), 0);            // language
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(6), (ushort)segCountX2);
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(8), (ushort)searchRangePow);
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(10), (ushort)entrySelector);
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(12), (ushort)rangeShift);
        for (int i = 0; i < codes.Length; i++)
        {
            int cp = codes[i], gid = bmpEntries[cp];
            BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(endCodeOff + i * 2), (ushort)cp);
            BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(startCodeOff + i * 2), (ushort)cp);
            // idDelta is stored modulo 65536, so gid 3 for U+0041 gives 3 - 65 = -62, stored as
            // 0xFFC2. Lookup adds it back with the same wrap.
            BinaryPrimitives.WriteInt16BigEndian(b.AsSpan(idDeltaOff + i * 2), (short)(gid - cp & 0xFFFF));
            BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(idRangeOffOffset + i * 2), 0);
        }
        int last = codes.Length;
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(endCodeOff + last * 2), 0xFFFF);
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(startCodeOff + last * 2), 0xFFFF);
        // The closing segment maps U+FFFF with idDelta 1, and 0xFFFF + 1 wraps modulo 65536 to gid
        // 0.
        BinaryPrimitives.WriteInt16BigEndian(b.AsSpan(idDeltaOff + last * 2), 1);   // gid 0
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(idRangeOffOffset + last * 2), 0);
        return b;
    }

    // cmap format 12 (full Unicode): one group per entry, each mapping a single codepoint
    // to its glyph id.
    private static byte[] BuildFormat12(SortedDictionary<int, int> entries)
    {
        int n = entries.Count;
        int headerLen = 16;
        // Example: 3 entries gives 16 + 3 × 12 = 52 bytes.
        int length = headerLen + n * 12;
        var b = new byte[length];
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(0), 12);            // format
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(2), 0);             // reserved
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(4), (uint)length);
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(8), 0);             // language
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(12), (uint)n);
        int i = 0;
        foreach (var (cp, gid) in entries)
        {
            int off = headerLen + i * 12;
            BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(off), (uint)cp);
            BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(off + 4), (uint)cp);
            BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(off + 8), (uint)gid);
            i++;
        }
        return b;
    }

    private static byte[] Reassemble(
        TrueTypeFont font, byte[] newGlyf, byte[] newLoca, int newGlyphCount, byte[] newHmtx, byte[] newCmap)
    {
        var fullSpan = font.Bytes.Span;
        // Stage the new table set in sfnt directory order (tag ascending).
        var replacements = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var tag in font.TableTags)
        {
            if (DroppedLayoutTables.Contains(tag) || DroppedGlyphIndexedTables.Contains(tag)) continue;
            if (tag == "glyf") { replacements["glyf"] = newGlyf; continue; }
            if (tag == "loca") { replacements["loca"] = newLoca; continue; }
            if (tag == "cmap") { replacements["cmap"] = newCmap; continue; }
            // Tables whose directory entry falls outside the file are left out rather than copied.
            if (!font.TryGetTable(tag, out int off, out int len) || off < 0 || off + len > fullSpan.Length) continue;
            var bytes = fullSpan.Slice(off, len).ToArray();
            if (tag == "head" && bytes.Length >= 52)
            {
                BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(8), 0);   // checkSumAdjustment placeholder
                // Matches the 4-byte loca written by Rebuild.
                BinaryPrimitives.WriteInt16BigEndian(bytes.AsSpan(50), 1);   // indexToLocFormat = long
            }
            else if (tag == "maxp" && bytes.Length >= 6)
            {
                // numGlyphs must equal the number of kept glyphs for the rebuilt loca and hmtx to
                // be read correctly.
                BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(4), (ushort)newGlyphCount);
            }
            else if (tag == "hhea" && bytes.Length >= 36)
            {
                // numberOfHMetrics equals the glyph count because the new hmtx has a full
                // advance/bearing pair for every glyph.
                BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(34), (ushort)newGlyphCount);
            }
            else if (tag == "hmtx")
            {
                bytes = newHmtx;
            }
            else if (tag == "post" && bytes.Length >= 32)
            {
                // post v3.0 — glyph name data dropped; keep the 32-byte header and
                // write version=3.0.
                bytes = bytes[..32];
                // Version 3.0 carries no glyph names, so no per-glyph name data has to be
                // remapped.
                BinaryPrimitives.WriteUInt32BigEndian(bytes, 0x00030000);
            }
            replacements[tag] = bytes;
        }

        int tableCount = replacements.Count;
        // 12-byte offset table plus one 16-byte record per table, and table data starts right
        // after.
        int directoryEnd = 12 + tableCount * 16;
        var offsets = new Dictionary<string, int>(StringComparer.Ordinal);
        int cursor = directoryEnd;
        foreach (var (tag, b) in replacements)
        {
            offsets[tag] = cursor;
            // Tables start on 4-byte boundaries, and the recorded length stays unpadded.
            cursor += Align4(b.Length);
        }
        // The fresh array is zero-filled, so the padding between 4-aligned tables is zero and adds
        // nothing to the checksums.
        var result = new byte[cursor];
        BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(0), 0x00010000);
        BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(4), (ushort)tableCount);
        // Example: 12 tables gives entrySel 3, searchRange 128 and rangeShift 192 - 128 = 64.
        int entrySel = (int)Math.Floor(Math.Log2(tableCount));
        int range = (1 << entrySel) * 16;
        BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(6), (ushort)range);
        BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(8), (ushort)entrySel);
        BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(10), (ushort)(tableCount * 16 - range));
        int writePos = 12;
        foreach (var (tag, b) in replacements)
        {
            int dataOff = offsets[tag];
            b.CopyTo(result.AsSpan(dataOff));
            System.Text.Encoding.ASCII.GetBytes(tag).CopyTo(result.AsSpan(writePos));
            // head is still staged with checkSumAdjustment zero, so its directory checksum leaves
            // the adjustment out, and the later whole-file sum sees the same zero.
            BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(writePos + 4), Checksum(b));
            BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(writePos + 8), (uint)offsets[tag]);
            BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(writePos + 12), (uint)b.Length);
            writePos += 16;
        }
        if (offsets.TryGetValue("head", out var announceOff))
        {
            // head checkSumAdjustment: 0xB1B0AFBA - sum(file-as-u32-be, with the
            // checkSumAdjustment field zero). Computed after every other write.
            uint fileSum = Checksum(result);
            uint adj = 0xB1B0AFBAu - fileSum;
            BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(announceOff + 8), adj);
        }
        return result;
    }

    private static int Align4(int n) => (n + 3) & ~3;

    // Wrapping sum of big-endian u32 words, the last partial word zero-padded.
    private static uint Checksum(ReadOnlySpan<byte> data)
    {
        uint sum = 0;
        int i = 0;
        for (; i + 4 <= data.Length; i += 4) sum += BinaryPrimitives.ReadUInt32BigEndian(data[i..]);
        if (i < data.Length)
        {
            Span<byte> last = stackalloc byte[4];
            data[i..].CopyTo(last);
            sum += BinaryPrimitives.ReadUInt32BigEndian(last);
        }
        return sum;
    }
}
