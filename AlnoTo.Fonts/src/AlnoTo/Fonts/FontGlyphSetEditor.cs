namespace AlnoTo.Fonts;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>Glyph selection and merge: the TrueType analog of CFF2 <c>ExtractSubset</c>/<c>MergeFonts</c>.
/// Selections are <b>original-GID</b> based (what the schema stores per <c>UsedGlyph</c>); output uses dense GIDs.
/// <para>Apply order: <c>ExtractSubset → FontPostNames.SetNames → FontCmapEditor.SetCmap</c> — names are written under
/// <em>dense</em> GIDs, remapped cmap entries target dense GIDs.</para></summary>
public static class FontGlyphSetEditor
{
    /// <summary>Subset <paramref name="font"/> to the closure of <paramref name="glyphIds"/> (dense GIDs, .notdef=0), optionally renaming
    /// surviving glyphs (by their ORIGINAL GID → PDF <c>/Widths</c> name) and/or remapping their Unicode cmap codepoints to ORIGINAL GIDs.
    /// Returns the standalone subset TrueType bytes.</summary>
    public static byte[] ExtractSubset(TrueTypeFont font, IEnumerable<int> glyphIds,
        IReadOnlyDictionary<int, string>? renameByOriginalGid = null,
        IReadOnlyDictionary<int, int>? remapCodepointToOriginalGid = null)
    {
        // Selections are original GIDs. Everything below converts them to dense GIDs through the
        // subsetter's original→dense map.
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(glyphIds);

        // GlyphMap holds only the glyphs that survived the closure. .notdef is dense 0.
        var subset = TrueTypeSubsetter.SubsetWithMap(font, glyphIds);
        var bytes = subset.Bytes;

        if (renameByOriginalGid is { Count: > 0 })
        {
            // Renames for original GIDs outside the closure are dropped without error.
            var byDense = new Dictionary<int, string>();
            foreach (var (orig, name) in renameByOriginalGid)
                if (subset.GlyphMap.TryGetValue(orig, out var dense))
                    byDense[dense] = name;
            // Each edit re-parses the bytes from the previous step. Names go first, so the cmap
            // step works on the renamed font.
            if (byDense.Count > 0)
                bytes = FontPostNames.SetNames(TrueTypeFont.Parse(bytes), byDense);
        }
        if (remapCodepointToOriginalGid is { Count: > 0 })
        {
            var byDense = new Dictionary<int, int>();
            // Several code points may land on the same dense GID. Entries whose original GID did
            // not survive are dropped.
            foreach (var (cp, orig) in remapCodepointToOriginalGid)
                if (subset.GlyphMap.TryGetValue(orig, out var dense))
                    byDense[cp] = dense;
            if (byDense.Count > 0)
                bytes = FontCmapEditor.SetCmap(TrueTypeFont.Parse(bytes), byDense, CmapEditFormat.Format4);
        }
        return bytes;
    }

    /// <summary>Merge subsets of several fonts (same <c>unitsPerEm</c>) into ONE font with a fresh dense GID space. Entry 0 takes its GID 0
    /// (.notdef); each source contributes the closure of its selection in order. The cmap merges Unicode→new dense gid (later
    /// sources win ties); metric/structural tables other than the glyph tables come from source 0, with
    /// <c>maxp.numGlyphs</c>, <c>hhea.numberOfHMetrics</c> and <c>head.indexToLocFormat</c> patched to the merged font.</summary>
    public static byte[] Merge(IReadOnlyList<MergeSource> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);
        // There is no source 0 to take .notdef and the metadata tables from.
        if (sources.Count == 0) throw new ArgumentException("No merge sources.", nameof(sources));
        var unitsPerEm = sources[0].Font.UnitsPerEm;
        foreach (var s in sources)
        {
            // Outlines and metrics are copied unscaled, so differing unitsPerEm would mix design
            // units.
            if (s.Font.UnitsPerEm != unitsPerEm) throw new ArgumentException("All sources must share unitsPerEm.", nameof(sources));
            // Only glyf records are copied and remapped. CFF outlines have no place in the merged
            // font.
            if (s.Font.HasCffOutlines || !s.Font.TryGetTable("glyf", out _, out _) || !s.Font.TryGetTable("loca", out _, out _))
                throw new ArgumentException("Merge requires TrueType sources (glyf/loca).", nameof(sources));
        }

        using var glyfStream = new MemoryStream();
        // loca starts at 0 and gets one end offset per glyph, so it ends with numGlyphs + 1
        // entries.
        var newLoca = new List<int> { 0 };       // prefix sums, dense merged space
        var newHmtx = new List<(int AdvanceWidth, int Lsb)>();
        var newCmap = new SortedDictionary<int, int>();
        var total = 0;
        foreach (var src in sources)
        {
            var (font, ids) = src;
            // Every source contributes its own .notdef slot. Only source 0's lands at dense 0.
            var ordered = TrueTypeSubsetter.ComputeClosure(font, ids).ToArray();       // .notdef first, then ascending
            var localToDense = new Dictionary<int, int>();
            // Dense GIDs continue the running total. If source 0's closure has 5 glyphs (0..4),
            // source 1's first glyph is 5.
            for (var i = 0; i < ordered.Length; i++) localToDense[ordered[i]] = total + i;
            var fontSpan = font.Bytes.Span;
            foreach (var oldGid in ordered)
            {
                // Empty glyphs write no bytes. They still get a loca entry equal to the previous
                // one and an hmtx entry, so indices stay aligned.
                if (font.TryGlyphLocation(oldGid, out var start, out var size) && size > 0)
                {
                    var record = fontSpan.Slice(start, size).ToArray();
                    // Component references point at this source's old GIDs. They are rewritten
                    // with this source's map only.
                    RemapComponents(record, localToDense);
                    glyfStream.Write(record);
                    if (record.Length % 2 != 0) glyfStream.WriteByte((byte)0);   // keep glyph starts 2-byte aligned
                }
                newLoca.Add((int)glyfStream.Length);
                newHmtx.Add((font.AdvanceWidth(oldGid), font.LeftSideBearing(oldGid)));
            }
            foreach (var (cp, oldGid) in font.CmapEntries)
                if (localToDense.TryGetValue(oldGid, out var nd) && nd != 0) newCmap[cp] = nd;
            total += ordered.Length;
        }

        var glyfBytes = glyfStream.ToArray();
        var numGlyphs = total;
        // Long loca uses 4 bytes per offset. This matches the indexToLocFormat = 1 patch in head.
        // For 3 glyphs it is 16 bytes.
        var locaV1 = new byte[(numGlyphs + 1) * 4];
        for (var i = 0; i <= numGlyphs; i++) BinaryPrimitives.WriteUInt32BigEndian(locaV1.AsSpan(i * 4), (uint)newLoca[i]);
        // Every glyph gets a full advance/lsb pair. That is why numberOfHMetrics is patched to
        // numGlyphs and no trailing lsb array is written.
        var hmtxV1 = new byte[numGlyphs * 4];
        for (var i = 0; i < numGlyphs; i++)
        {
            BinaryPrimitives.WriteUInt16BigEndian(hmtxV1.AsSpan(i * 4), (ushort)Math.Clamp(newHmtx[i].AdvanceWidth, 0, 0xFFFF));
            BinaryPrimitives.WriteInt16BigEndian(hmtxV1.AsSpan(i * 4 + 2), (short)Math.Clamp(newHmtx[i].Lsb, short.MinValue, short.MaxValue));
        }
        var cmapFiltered = new Dictionary<int, int>();
        // Format 4 holds only 16-bit code points, so supplementary-plane entries are dropped.
        foreach (var kv in newCmap) if (kv.Key >= 0 && kv.Key <= 0xFFFF) cmapFiltered[kv.Key] = kv.Value;
        // With no mappable code points the merged font has no cmap table at all.
        byte[]? cmapTable = cmapFiltered.Count > 0 ? FontCmapEditor.BuildFormat4(cmapFiltered) : null;

        var meta = sources[0].Font;            // hhea/vhea/OS2/name/post/gasp/kern… — advertised shapes are patched
        var tags = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var tag in meta.TableTags)
        {
            // These tables are rebuilt above or excluded by the subsetter. All other tables are
            // copied from source 0.
            if (TrueTypeSubsetter.DroppedTableTags.Contains(tag) || tag == "glyf" || tag == "loca" || tag == "hmtx" || tag == "cmap") continue;
            if (!meta.TryGetTable(tag, out var offset, out var length) || offset < 0) continue;
            var data = meta.Bytes.Span.Slice(offset, length).ToArray();
            // Byte 34 of hhea is numberOfHMetrics, byte 4 of maxp is numGlyphs, and byte 50 of
            // head is indexToLocFormat.
            if (tag == "hhea" && data.Length >= 36) BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(34), (ushort)numGlyphs);   // numberOfHMetrics
            else if (tag == "maxp" && data.Length >= 6) BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(4), (ushort)numGlyphs);
            else if (tag == "head" && data.Length >= 52) BinaryPrimitives.WriteInt16BigEndian(data.AsSpan(50), (short)1);  // long loca
            tags[tag] = data;
        }
        tags["glyf"] = glyfBytes;
        tags["loca"] = locaV1;
        tags["hmtx"] = hmtxV1;
        if (cmapTable is not null)
        {
            // The cmap header is version 0 and numTables 1. The single record is platform 3 /
            // encoding 1 with offset 12, which is the 4-byte header plus one 8-byte record.
            var withHeader = new byte[12 + cmapTable.Length];
            BinaryPrimitives.WriteUInt16BigEndian(withHeader.AsSpan(0), 0);
            BinaryPrimitives.WriteUInt16BigEndian(withHeader.AsSpan(2), 1);
            BinaryPrimitives.WriteUInt16BigEndian(withHeader.AsSpan(4), 3);
            BinaryPrimitives.WriteUInt16BigEndian(withHeader.AsSpan(6), 1);
            BinaryPrimitives.WriteUInt32BigEndian(withHeader.AsSpan(8), 12);
            cmapTable.CopyTo(withHeader.AsSpan(12));
            tags["cmap"] = withHeader;
        }
        // 0x00010000 is the sfnt version for TrueType outlines.
        return SfntWriter.Write(0x00010000u, tags.Select(kv => (kv.Key, kv.Value)).ToList());
    }

    // In-place remap of composite-glyph component gids (per-component map, unmapped/out-of-range stay).
    private static void RemapComponents(byte[] record, Dictionary<int, int> localToDense)
    {
        // A negative numberOfContours marks a composite glyph. Components start after the 10-byte
        // glyph header.
        if (record.Length < 10 || BinaryPrimitives.ReadInt16BigEndian(record) >= 0) return;   // simple or invalid
        var span = record.AsSpan();
        const ushort arg1and2AreWords = 0x0001, moreComponents = 0x0020, weHaveAScale = 0x0008,
            weHaveAnXAndYScale = 0x0040, weHaveATwoByTwo = 0x0080;
        var i = 10;
        var guard = 0;
        // Each component needs at least flags and glyphIndex (4 bytes). Walks stop after 64
        // components.
        while (i + 4 <= span.Length && ++guard <= 64)
        {
            var flags = BinaryPrimitives.ReadUInt16BigEndian(span[i..]);
            var component = BinaryPrimitives.ReadUInt16BigEndian(span[(i + 2)..]);
            // GIDs absent from the map are left unchanged.
            if (localToDense.TryGetValue(component, out var dense))
                BinaryPrimitives.WriteUInt16BigEndian(span[(i + 2)..], (ushort)dense);
            i += 4;
            // The two offset/point arguments take 2 bytes each as words, otherwise 1 byte each.
            i += (flags & arg1and2AreWords) != 0 ? 4 : 2;
            // A transform is 1, 2 or 4 F2Dot14 values, which is 2, 4 or 8 bytes.
            if ((flags & weHaveAScale) != 0) i += 2;
            else if ((flags & weHaveAnXAndYScale) != 0) i += 4;
            else if ((flags & weHaveATwoByTwo) != 0) i += 8;
            // Without MORE_COMPONENTS this is the last component.
            if ((flags & moreComponents) == 0) break;
        }
    }

    /// <summary>One merge input: a font and the original GIDs to take from it.</summary>
    public readonly record struct MergeSource(TrueTypeFont Font, IReadOnlyList<int> GlyphIds);
}
