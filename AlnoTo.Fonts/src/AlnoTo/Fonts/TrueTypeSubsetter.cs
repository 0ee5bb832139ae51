using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace AlnoTo.Fonts;

/// <summary>
/// Produces a new TrueType font containing only the glyphs that the supplied glyph-id set needs. The kept glyphs
/// are renumbered densely in ascending order of their original ids; composite references, cmap and hmtx follow the
/// new numbering. Fonts with CFF outlines are handed to <see cref="CffSubsetter"/>.
/// </summary>
public static class TrueTypeSubsetter
{
    // Composite glyph component flags.
    private const ushort FlagArg1And2AreWords = 0x01; // ARG_1_AND_2_ARE_WORDS
    private const ushort FlagWeHaveAScale = 0x08; // WE_HAVE_A_SCALE
    private const ushort FlagMoreComponents = 0x20; // MORE_COMPONENTS
    private const ushort FlagWeHaveAnXAndYScale = 0x40; // WE_HAVE_AN_X_AND_Y_SCALE
    private const ushort FlagWeHaveATwoByTwo = 0x80; // WE_HAVE_A_TWO_BY_TWO

    /// <summary>
    /// Computes the transitive glyph closure of <paramref name="usedGlyphIds"/> over the composite references
    /// carried by the input font. Glyph 0 (.notdef) is always included; ids outside the font are ignored. The
    /// closure is returned as a sorted set so callers can depend on deterministic ordering.
    /// </summary>
    public static SortedSet<int> ComputeClosure(TrueTypeFont font, IEnumerable<int> usedGlyphIds)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(usedGlyphIds);

        SortedSet<int> closure = new();
        Stack<int> pending = new();

        AddGlyph(0);
        foreach (int glyphId in usedGlyphIds)
        {
            AddGlyph(glyphId);
        }

        while (pending.Count > 0)
        {
            int glyphId = pending.Pop();

            foreach (int componentId in font.CompositeComponents(glyphId))
            {
                AddGlyph(componentId);
            }
        }

        return closure;

        void AddGlyph(int glyphId)
        {
            // The bounds check drops out-of-range ids. Add returns false for a glyph already
            // present, so each glyph is pushed once and cyclic composite references still end the
            // loop.
            if (glyphId >= 0 && glyphId < font.GlyphCount && closure.Add(glyphId))
            {
                pending.Push(glyphId);
            }
        }
    }

    /// <summary>
    /// Subsets <paramref name="font"/> down to the glyphs needed for <paramref name="usedGlyphIds"/> and returns the
    /// new font bytes. See <see cref="SubsetWithMap"/> for details.
    /// </summary>
    public static byte[] Subset(TrueTypeFont font, IEnumerable<int> usedGlyphIds) =>
        SubsetWithMap(font, usedGlyphIds).Bytes;

    /// <summary>
    /// Subsets <paramref name="font"/> down to the glyphs needed for <paramref name="usedGlyphIds"/> and returns the
    /// new font bytes together with a mapping from input glyph ids to output glyph ids. Fonts with CFF outlines are
    /// subset by <see cref="CffSubsetter.Subset"/> and keep their glyph ids. If the font has no glyf/loca tables or
    /// subsetting fails, the input bytes are returned with an identity map over the closure.
    /// </summary>
    public static SubsetResult SubsetWithMap(TrueTypeFont font, IEnumerable<int> usedGlyphIds)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(usedGlyphIds);

        // The ids are materialized once because both the subsetter and the closure enumerate them.
        var usedGlyphIdList = usedGlyphIds as IReadOnlyCollection<int> ?? usedGlyphIds.ToList();

        if (font.HasCffOutlines)
        {
            try
            {
                var cffBytes = CffSubsetter.Subset(font, usedGlyphIdList);
                var cffGlyphMap = CffFileGlyphMap(font, usedGlyphIdList);
                return new SubsetResult(cffBytes, cffGlyphMap);
            }
            catch
            {
                // If the CFF subsetter throws, the input bytes are returned with an identity map
                // over the closure.
                return new SubsetResult(font.Bytes.ToArray(), CffFileGlyphMap(font, usedGlyphIdList));
            }
        }

        // Without both glyf and loca there are no TrueType outlines to rewrite.
        if (!font.TryGetTable("glyf", out _, out _) || !font.TryGetTable("loca", out _, out _))
        {
            return new SubsetResult(font.Bytes.ToArray(), CffFileGlyphMap(font, usedGlyphIdList));
        }

        try
        {
            return SubsetGlyfWithMap(font, usedGlyphIdList);
        }
        catch
        {
            return new SubsetResult(font.Bytes.ToArray(), CffFileGlyphMap(font, usedGlyphIdList));
        }
    }

    private static Dictionary<int, int> CffFileGlyphMap(TrueTypeFont font, IEnumerable<int> usedGlyphIds)
    {
        var map = new Dictionary<int, int>();

        foreach (var glyphId in ComputeClosure(font, usedGlyphIds))
        {
            map[glyphId] = glyphId;
        }

        return map;
    }

    private static SubsetResult SubsetGlyfWithMap(TrueTypeFont font, IEnumerable<int> usedGlyphIds)
    {
        var sortedClosure = ComputeClosure(font, usedGlyphIds).ToArray();
        var outputGlyphCount = sortedClosure.Length;

        var glyphMap = new Dictionary<int, int>(outputGlyphCount);
        for (var i = 0; i < outputGlyphCount; i++)
        {
            // The closure is ascending, so glyph 0 keeps id 0 and the relative order of kept
            // glyphs is preserved.
            glyphMap[sortedClosure[i]] = i;
        }

        var inputBytes = font.Bytes.Span;

        // Build the new glyf table with the closure glyphs in ascending original-id order.
        using var glyfStream = new MemoryStream();

        // Track glyph blob offsets in glyf table output order (slot i <-> sortedClosure[i]).
        var locaSlotOffsets = new int[outputGlyphCount + 1];
        for (var slot = 0; slot < outputGlyphCount; slot++)
        {
            // The offset is recorded before the empty-glyph skip, so an empty glyph gets the same
            // offset as the next slot, giving it zero length.
            locaSlotOffsets[slot] = (int)glyfStream.Length;
            var originalGid = sortedClosure[slot];
            if (!font.TryGlyphLocation(originalGid, out var originalOffset, out var originalLength) || originalLength <= 0)
            {
                // Empty glyph (no outline). Still emit a legal slot - loca entries at its index and next are equal.
                continue;
            }

            var rawBlob = inputBytes.Slice(originalOffset, originalLength).ToArray();
            // RemapCompositeComponents rewrites the copied blob, so the input font bytes are not
            // altered.
            RemapCompositeComponents(rawBlob, glyphMap);

            glyfStream.Write(rawBlob);

            // Pad every glyph blob to an even length.
            if ((rawBlob.Length & 1) != 0)
            {
                // Padding keeps every glyph offset even.
                glyfStream.WriteByte(0);
            }
        }
        locaSlotOffsets[outputGlyphCount] = (int)glyfStream.Length;

        var newGlyf = glyfStream.ToArray();

        // 32-bit (long-form) loca: numGlyphs + 1 uint32s.
        var newLoca = new byte[(outputGlyphCount + 1) * 4];
        for (var slot = 0; slot <= outputGlyphCount; slot++)
        {
            // A negative offset makes the checked cast throw OverflowException. SubsetWithMap
            // catches it and returns the input font unchanged.
            BinaryPrimitives.WriteUInt32BigEndian(newLoca.AsSpan(slot * 4), checked((uint)locaSlotOffsets[slot]));
        }

        // Rebuild hmtx in output glyph-id order, one long metric (advance + lsb) per glyph.
        var newHmtx = new byte[outputGlyphCount * 4];
        for (var slot = 0; slot < outputGlyphCount; slot++)
        {
            var originalGid = sortedClosure[slot];
            // Every glyph gets a full metric, which is why hhea.numOfLongHorMetrics is set to the
            // glyph count.
            var advance = (ushort)font.AdvanceWidth(originalGid);
            var lsb = font.LeftSideBearing(originalGid);
            BinaryPrimitives.WriteUInt16BigEndian(newHmtx.AsSpan(slot * 4), advance);
            BinaryPrimitives.WriteInt16BigEndian(newHmtx.AsSpan(slot * 4 + 2), lsb);
        }

        // Keep every codepoint whose glyph survived, mapped to the glyph's new id; mappings to .notdef are dropped.
        var newCmap = new SortedDictionary<int, int>();
        foreach (var (codepoint, originalGid) in font.CmapEntries)
        {
            // Glyph 0 maps to 0, so this test drops every mapping to .notdef.
            if (glyphMap.TryGetValue(originalGid, out var newGid) && newGid != 0)
            {
                newCmap[codepoint] = newGid;
            }
        }

        var newCmapTable = SerializeCmap(newCmap);

        return new SubsetResult(AssembleSubsetFont(font, newGlyf, newLoca, outputGlyphCount, newHmtx, newCmapTable), glyphMap);
    }

    /// <summary>
    /// Rewrites the component glyph ids of a composite glyph blob through <paramref name="glyphMap"/>. Simple
    /// glyphs and components missing from the map are left unchanged.
    /// </summary>
    private static void RemapCompositeComponents(byte[] glyphBlob, IReadOnlyDictionary<int, int> glyphMap)
    {
        // A glyph is composite only when numberOfContours is negative. Blobs shorter than the
        // 10-byte glyph header are left as they are.
        if (glyphBlob.Length < 10 || BinaryPrimitives.ReadInt16BigEndian(glyphBlob) >= 0)
        {
            return;
        }

        var span = glyphBlob.AsSpan();
        var offset = 10;

        // Walk composite records. Each record is 4 bytes (flags + glyphIndex) followed by arg bytes + optional
        // transform bytes. We need to visit each record to rewrite glyphIndex, so we can't just copy the blob.
        var loopGuard = 0;
        const int MaxRecords = 64;
        // At most MaxRecords records are visited, so the walk is bounded even if MORE_COMPONENTS
        // never clears.
        while (offset + 4 <= span.Length && ++loopGuard <= MaxRecords)
        {
            var flags = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(offset));
            var glyphIndex = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(offset + 2));
            // A component missing from the map keeps its original index.
            if (glyphMap.TryGetValue(glyphIndex, out var newIndex))
            {
                BinaryPrimitives.WriteUInt16BigEndian(span.Slice(offset + 2), (ushort)newIndex);
            }

            var advance = 4;
            // The two arguments take 2 bytes each when ARG_1_AND_2_ARE_WORDS is set, and 1 byte
            // each otherwise.
            advance += (flags & FlagArg1And2AreWords) != 0 ? 4 : 2;
            // Only one transform form is counted, checked in this order: single scale (2 bytes),
            // then x/y scale (4), then 2x2 (8).
            if ((flags & FlagWeHaveAScale) != 0)
            {
                advance += 2;
            }
            else if ((flags & FlagWeHaveAnXAndYScale) != 0)
            {
                advance += 4;
            }
            else if ((flags & FlagWeHaveATwoByTwo) != 0)
            {
                advance += 8;
            }

            offset += advance;
            // Instruction bytes after the last component record are never walked or changed.
            if ((flags & FlagMoreComponents) == 0)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Serializes a codepoint -> glyph id map as a cmap table with two Windows subtables: format 4 (platform 3,
    /// encoding 1) for the BMP codepoints and format 12 (platform 3, encoding 10) for all codepoints.
    /// </summary>
    private static byte[] SerializeCmap(SortedDictionary<int, int> cmap)
    {
        var bmpCmap = new SortedDictionary<int, int>();
        foreach (var (codepoint, gid) in cmap)
        {
            // Format 4 holds BMP codepoints only, surrogates excluded.
            if (codepoint is (>= 0 and <= 0xD7FF) or (>= 0xE000 and <= 0xFFFF))
            {
                bmpCmap[codepoint] = gid;
            }
        }

        var format4Subtable = SerializeFormat4Subtable(bmpCmap);
        // Format 12 receives every codepoint, including the BMP ones that format 4 also holds.
        var format12Subtable = SerializeFormat12Subtable(cmap);

        // cmap outer header: version(2)=0, numTables(2)=2, then two encoding records (8 bytes each).
        var format4Offset = 4 + 2 * 8;
        var format12Offset = format4Offset + format4Subtable.Length;
        var cmapTable = new byte[format12Offset + format12Subtable.Length];
        BinaryPrimitives.WriteUInt16BigEndian(cmapTable.AsSpan(0), 0);
        BinaryPrimitives.WriteUInt16BigEndian(cmapTable.AsSpan(2), 2);
        BinaryPrimitives.WriteUInt16BigEndian(cmapTable.AsSpan(4), 3);
        BinaryPrimitives.WriteUInt16BigEndian(cmapTable.AsSpan(6), 1);
        BinaryPrimitives.WriteUInt32BigEndian(cmapTable.AsSpan(8), (uint)format4Offset);
        BinaryPrimitives.WriteUInt16BigEndian(cmapTable.AsSpan(12), 3);
        BinaryPrimitives.WriteUInt16BigEndian(cmapTable.AsSpan(14), 10);
        BinaryPrimitives.WriteUInt32BigEndian(cmapTable.AsSpan(16), (uint)format12Offset);
        format4Subtable.CopyTo(cmapTable.AsSpan(format4Offset));
        format12Subtable.CopyTo(cmapTable.AsSpan(format12Offset));
        return cmapTable;
    }

    private static byte[] SerializeFormat4Subtable(SortedDictionary<int, int> cmap)
    {
        // Subtable format 4 = header + endCode[] + reservedPad + startCode[] + idDelta[] + idRangeOffset[]. One
        // segment is emitted per codepoint, plus the required 0xFFFF terminator.
        // Only as many codepoints are kept as fit the 16-bit subtable length; format 12 still maps every codepoint.
        var codepoints = cmap.Keys.Take((0xFFFF - 16) / 8 - 1).ToArray();
        var segCount = codepoints.Length + 1; // +1 terminator
        var segCountX2 = segCount * 2;

        // For example, 3 codepoints give segCount 4, searchRange 8, entrySelector 2 and rangeShift
        // 0.
        var searchRange = 2 * (int)Math.Pow(2, Math.Floor(Math.Log2(Math.Max(1, segCount))));
        var entrySelector = (int)Math.Floor(Math.Log2(Math.Max(1, segCount)));
        var rangeShift = segCountX2 - searchRange;

        // Header: format, length, language, segCountX2, searchRange, entrySelector, rangeShift (2 bytes each).
        var arraysBase = 14;
        var endCodeOffset = arraysBase;
        var reservedPadOffset = endCodeOffset + segCountX2;
        var startCodeOffset = reservedPadOffset + 2;
        var idDeltaOffset = startCodeOffset + segCountX2;
        var idRangeOffsetOffset = idDeltaOffset + segCountX2;

        // For 3 codepoints the size is 14 + 8 + 2 + 8 + 8 + 8 = 48 bytes.
        var cmapSubtableSize = idRangeOffsetOffset + segCountX2;
        var cmapSubtable = new byte[cmapSubtableSize];

        BinaryPrimitives.WriteUInt16BigEndian(cmapSubtable.AsSpan(0), 4);
        BinaryPrimitives.WriteUInt16BigEndian(cmapSubtable.AsSpan(2), (ushort)cmapSubtable.Length);
        BinaryPrimitives.WriteUInt16BigEndian(cmapSubtable.AsSpan(4), 0);
        BinaryPrimitives.WriteUInt16BigEndian(cmapSubtable.AsSpan(6), (ushort)segCountX2);
        BinaryPrimitives.WriteUInt16BigEndian(cmapSubtable.AsSpan(8), (ushort)searchRange);
        BinaryPrimitives.WriteUInt16BigEndian(cmapSubtable.AsSpan(10), (ushort)entrySelector);
        BinaryPrimitives.WriteUInt16BigEndian(cmapSubtable.AsSpan(12), (ushort)rangeShift);

        for (var i = 0; i < codepoints.Length; i++)
        {
            var codepoint = codepoints[i];
            var gid = cmap[codepoint];
            BinaryPrimitives.WriteUInt16BigEndian(cmapSubtable.AsSpan(endCodeOffset + i * 2), (ushort)codepoint);
            BinaryPrimitives.WriteUInt16BigEndian(cmapSubtable.AsSpan(startCodeOffset + i * 2), (ushort)codepoint);
            // idDelta is applied modulo 65536, so a negative difference wraps. For example, gid 3
            // at codepoint 0x41 stores 3 - 65 = -62.
            BinaryPrimitives.WriteInt16BigEndian(cmapSubtable.AsSpan(idDeltaOffset + i * 2), (short)((gid - codepoint) & 0xFFFF));
            BinaryPrimitives.WriteUInt16BigEndian(cmapSubtable.AsSpan(idRangeOffsetOffset + i * 2), 0);
        }
        // Terminator segment.
        var terminatorIndex = codepoints.Length;
        BinaryPrimitives.WriteUInt16BigEndian(cmapSubtable.AsSpan(endCodeOffset + terminatorIndex * 2), 0xFFFF);
        BinaryPrimitives.WriteUInt16BigEndian(cmapSubtable.AsSpan(startCodeOffset + terminatorIndex * 2), 0xFFFF);
        // idDelta 1 sends 0xFFFF to glyph 0, since 0xFFFF + 1 wraps to 0 modulo 65536.
        BinaryPrimitives.WriteInt16BigEndian(cmapSubtable.AsSpan(idDeltaOffset + terminatorIndex * 2), (short)1);
        BinaryPrimitives.WriteUInt16BigEndian(cmapSubtable.AsSpan(idRangeOffsetOffset + terminatorIndex * 2), 0);

        return cmapSubtable;
    }

    private static byte[] SerializeFormat12Subtable(SortedDictionary<int, int> cmap)
    {
        // Subtable format 12 = header(16) + one (startCharCode, endCharCode, startGlyphId) group per codepoint.
        var groupCount = cmap.Count;
        // For example, 3 codepoints give 16 + 3 * 12 = 52 bytes.
        var subtableLength = 16 + groupCount * 12;
        var subtable = new byte[subtableLength];

        BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(0), 12);
        BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(2), 0);
        BinaryPrimitives.WriteUInt32BigEndian(subtable.AsSpan(4), (uint)subtableLength);
        BinaryPrimitives.WriteUInt32BigEndian(subtable.AsSpan(8), 0);
        BinaryPrimitives.WriteUInt32BigEndian(subtable.AsSpan(12), (uint)groupCount);

        var group = 0;
        foreach (var (codepoint, gid) in cmap)
        {
            var groupOffset = 16 + group * 12;
            BinaryPrimitives.WriteUInt32BigEndian(subtable.AsSpan(groupOffset), (uint)codepoint);
            BinaryPrimitives.WriteUInt32BigEndian(subtable.AsSpan(groupOffset + 4), (uint)codepoint);
            BinaryPrimitives.WriteUInt32BigEndian(subtable.AsSpan(groupOffset + 8), (uint)gid);
            group++;
        }

        return subtable;
    }

    private static byte[] AssembleSubsetFont(
        TrueTypeFont source,
        byte[] newGlyf,
        byte[] newLoca,
        int outputGlyphCount,
        byte[] newHmtx,
        byte[] newCmap)
    {
        // Replace glyf, loca, cmap and hmtx with the new blobs, update maxp/hhea to the new glyph count, switch head
        // to long loca offsets, copy all other tables verbatim, and leave out the dropped and skipped tables.

        var srcBytes = source.Bytes.Span;
        // Ordinal sorting keeps the table directory in ascending tag order. Offsets and records
        // are both assigned in this same order.
        var sourceTableMap = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);

        foreach (var tag in source.TableTags)
        {
            if (DroppedTableTags.Contains(tag) || SkippedTableTags.Contains(tag)) continue;

            if (tag == "glyf")
            {
                sourceTableMap[tag] = newGlyf;
                continue;
            }

            if (tag == "loca")
            {
                sourceTableMap[tag] = newLoca;
                continue;
            }

            if (tag == "cmap")
            {
                sourceTableMap[tag] = newCmap;
                continue;
            }

            // Tables whose recorded range falls outside the font bytes are left out.
            if (!source.TryGetTable(tag, out var offset, out var length) || offset < 0 || offset + length > srcBytes.Length)
            {
                continue;
            }

            var data = srcBytes.Slice(offset, length).ToArray();

            if (tag == "head" && data.Length >= 52)
            {
                // Zero checkSumAdjustment (bytes 8..11) so it can be recomputed over the new font.
                BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(8), 0);
                // This is set because loca is always written in the 32-bit form built above.
                BinaryPrimitives.WriteInt16BigEndian(data.AsSpan(50), 1); // indexToLocFormat = 1 (32-bit loca)
            }
            else if (tag == "maxp" && data.Length >= 6)
            {
                // maxp.numGlyphs is at offset 4.
                BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(4), (ushort)outputGlyphCount);
            }
            else if (tag == "hhea" && data.Length >= 36)
            {
                // hhea.numOfLongHorMetrics is at offset 34.
                BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(34), (ushort)outputGlyphCount);
            }
            else if (tag == "hmtx") { data = newHmtx; }
            else if (tag == "post" && data.Length >= 32)
            {
                // Keep the first 32 bytes and overwrite the leading four (post version 3, no glyph names).
                data = data[..32];
                BinaryPrimitives.WriteUInt32BigEndian(data, 0x00030000u);
            }

            sourceTableMap[tag] = data;
        }

        var numTables = sourceTableMap.Count;
        var directoryEnd = 12 + numTables * 16;
        var headerPlusDir = directoryEnd;

        // Assign offsets (4-byte aligned).
        var offsets = new Dictionary<string, int>(StringComparer.Ordinal);
        var cursor = headerPlusDir;
        foreach (var (tag, data) in sourceTableMap)
        {
            offsets[tag] = cursor;
            // For example, a 5-byte table takes 8 bytes, and the next table starts 4-byte aligned.
            cursor += PadTo4(data.Length);
        }

        // The new array is zero-filled, so the alignment padding between tables is zero, which the
        // checksums rely on.
        var output = new byte[cursor];

        // Offset table.
        // scalerType = 0x00010000 for TrueType outlines.
        BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(0), 0x00010000);
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(4), (ushort)numTables);

        // Per-OffsetTable.searchRange pow2 rounding.
        var entrySelector = (int)Math.Floor(Math.Log2(numTables));
        var searchRange = (1 << entrySelector) * 16;
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(6), (ushort)searchRange);
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(8), (ushort)entrySelector);
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(10), (ushort)(numTables * 16 - searchRange));

        // Table directory.
        var dirCursor = 12;
        foreach (var (tag, data) in sourceTableMap)
        {
            // Table record: tag(4), checkSum(4), offset(4), length(4).
            data.AsSpan().CopyTo(output.AsSpan(offsets[tag]));
            var tagBytes = System.Text.Encoding.ASCII.GetBytes(tag);
            tagBytes.CopyTo(output.AsSpan(dirCursor));
            // The head checksum here covers a zeroed checkSumAdjustment, because the adjustment is
            // written only after all records are in place.
            BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(dirCursor + 4), ComputeTableChecksum(data));
            BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(dirCursor + 8), (uint)offsets[tag]);
            BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(dirCursor + 12), (uint)data.Length);
            dirCursor += 16;
        }

        // Recompute head.checkSumAdjustment now that every other byte of the output is in place.
        if (offsets.TryGetValue("head", out var headStart))
        {
            // The stored adjustment is 0xB1B0AFBA minus the uint32 sum of the whole font, with
            // wraparound. The whole-font sum must include the zeroed field and every directory
            // record, so this runs last.
            var magic = (uint)0xB1B0AFBA - ComputeTableChecksum(output);
            BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(headStart + 8), magic);
        }

        return output;
    }

    private static int PadTo4(int length) => (length + 3) & ~3;

    private static uint ComputeTableChecksum(ReadOnlySpan<byte> bytes)
    {
        // Sum the data as big-endian uint32 words, padding the tail to a 4-byte boundary with zeros.
        uint sum = 0;
        var offset = 0;
        for (; offset + 4 <= bytes.Length; offset += 4)
        {
            // The sum wraps modulo 2^32 under default unchecked arithmetic.
            sum += BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(offset));
        }
        // For example, a 6-byte input adds one full word plus bytes 4 and 5 followed by two zero
        // bytes.
        if (offset < bytes.Length)
        {
            Span<byte> tail = stackalloc byte[4];
            bytes.Slice(offset).CopyTo(tail);
            sum += BinaryPrimitives.ReadUInt32BigEndian(tail);
        }
        return sum;
    }

    // Tables left out of the subset font.
    internal static readonly HashSet<string> DroppedTableTags = new(StringComparer.Ordinal)
    {
        "CBDT", "CBLC", "CP85", "EBDT", "EBLC", "PLRM",
        "GDEF", "GPOS", "GSUB", "kern", "hdmx", "vhea", "vmtx",
    };

    // Further tables left out of the subset font.
    internal static readonly HashSet<string> SkippedTableTags = new(StringComparer.Ordinal)
    {
        "",
        "cvt ",
        "fpgm",
        "prep",
    };

    /// <summary>
    /// Subset font bytes together with the map from input glyph ids to output glyph ids.
    /// </summary>
    public readonly record struct SubsetResult(byte[] Bytes, IReadOnlyDictionary<int, int> GlyphMap);
}
