using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlnoTo.Fonts;

/// <summary>
/// Reads and writes glyph metrics: horizontal advance width and left side bearing in the
/// font's <c>hmtx</c> table with its <c>hhea</c> summary, vertical advance height and top
/// side bearing in <c>vmtx</c> with its <c>vhea</c> summary, and kerning pairs.
/// </summary>
public static class FontMetricsEditor
{
    /// <summary>
    /// A requested metric change for one glyph.
    /// </summary>
    /// <param name="AdvanceWidth">New <c>advanceWidth</c> value.</param>
    /// <param name="LeftSideBearing">New <c>leftSideBearing</c> value.</param>
    public readonly record struct GlyphMetric(int AdvanceWidth, int LeftSideBearing);

    /// <summary>
    /// Vertical metrics of one glyph.
    /// </summary>
    /// <param name="AdvanceHeight">The <c>advanceHeight</c> value.</param>
    /// <param name="TopSideBearing">The <c>topSideBearing</c> value.</param>
    public readonly record struct VerticalMetric(int AdvanceHeight, int TopSideBearing);

    /// <summary>
    /// Returns a copy of <paramref name="font"/> with the requested horizontal metrics
    /// applied. Untouched glyphs keep their original values.
    /// </summary>
    /// <param name="font">The source font.</param>
    /// <param name="overrides">
    /// Map from 0-based font glyph index to replacement metrics.
    /// </param>
    /// <returns>Bytes of the modified font.</returns>
    public static byte[] SetMetrics(TrueTypeFont font, IReadOnlyDictionary<int, GlyphMetric> overrides)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(overrides);

        int glyphCount = font.GlyphCount;
        // One full 4-byte record per glyph is written, and none of the shorter trailing
        // bearing-only entries, so hhea must declare every glyph as a long metric.
        byte[] hmtx = new byte[glyphCount * 4];
        for (int glyph = 0; glyph < glyphCount; glyph++)
        {
            int advance;
            int lsb;
            if (overrides.TryGetValue(glyph, out GlyphMetric metric))
            {
                advance = metric.AdvanceWidth;
                lsb = metric.LeftSideBearing;
            }
            else
            {
                advance = font.AdvanceWidth(glyph);
                lsb = font.LeftSideBearing(glyph);
            }

            // Values outside the field range are clamped rather than wrapped. For example, an
            // advance of -5 is stored as 0 and 70000 is stored as 65535.
            BinaryPrimitives.WriteUInt16BigEndian(hmtx.AsSpan(glyph * 4), (ushort)Math.Clamp(advance, 0, ushort.MaxValue));
            BinaryPrimitives.WriteInt16BigEndian(hmtx.AsSpan((glyph * 4) + 2), (short)Math.Clamp(lsb, short.MinValue, short.MaxValue));
        }

        byte[] hhea = RewriteHheaNumberOfHMetrics(font, glyphCount);

        return FontMerger.Merge(font, new Dictionary<string, byte[]>(StringComparer.Ordinal)
        {
            [FontTableNames.Hmtx] = hmtx,
            [FontTableNames.Hhea] = hhea,
        });
    }

    /// <summary>
    /// Reads a glyph's vertical advance height and top side bearing, from its <c>vmtx</c>
    /// metrics when the font has a <c>vmtx</c> table, falling back to ascent, descent, and
    /// the glyph's own vertical extent.
    /// </summary>
    /// <param name="font">The font to read from.</param>
    /// <param name="glyphId">Zero-based glyph identifier.</param>
    /// <exception cref="ArgumentOutOfRangeException">The glyph identifier is out of range.</exception>
    public static VerticalMetric ReadVerticalMetric(TrueTypeFont font, int glyphId)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentOutOfRangeException.ThrowIfNegative(glyphId);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(glyphId, font.GlyphCount);

        if (TryReadVmtx(font, glyphId) is VerticalMetric fromVmtx)
        {
            return fromVmtx;
        }

        return FallbackVerticalMetric(font, glyphId);
    }

    /// <summary>
    /// Returns a copy of <paramref name="font"/> with the requested vertical metrics
    /// applied. The <c>vmtx</c> table is rewritten covering every glyph and the <c>vhea</c>
    /// summary fields are updated; a font that has no usable <c>vhea</c> table gets one
    /// synthesized.
    /// </summary>
    /// <param name="font">The source font.</param>
    /// <param name="overrides">Map from 0-based glyph index to replacement vertical metrics.</param>
    /// <returns>Bytes of the modified font.</returns>
    public static byte[] SetVerticalMetrics(TrueTypeFont font, IReadOnlyDictionary<int, VerticalMetric> overrides)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(overrides);

        // Out-of-range keys throw before any table is built. SetMetrics instead never looks up
        // keys outside 0..glyphCount-1, so it ignores them.
        foreach (int glyph in overrides.Keys)
        {
            if (glyph < 0 || glyph >= font.GlyphCount)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(overrides),
                    $"glyph id {glyph} is outside the font glyph range.");
            }
        }

        int glyphCount = font.GlyphCount;
        byte[] vmtx = new byte[glyphCount * 4];
        int maxAdvanceHeight = 0;
        int minTopSideBearing = int.MaxValue;
        int minBottomSideBearing = int.MaxValue;
        int maxExtentMax = int.MinValue;
        GlyphBoundsReader bounds = GlyphBoundsReader.Create(font);
        for (int glyph = 0; glyph < glyphCount; glyph++)
        {
            // Glyphs without an override keep what the source font reports, read from its vmtx or
            // derived by the fallback.
            VerticalMetric vertical = overrides.TryGetValue(glyph, out VerticalMetric supplied)
                ? supplied
                : ReadVerticalMetric(font, glyph);
            BinaryPrimitives.WriteUInt16BigEndian(
                vmtx.AsSpan(glyph * 4),
                (ushort)Math.Clamp(vertical.AdvanceHeight, 0, ushort.MaxValue));
            BinaryPrimitives.WriteInt16BigEndian(
                vmtx.AsSpan((glyph * 4) + 2),
                (short)Math.Clamp(vertical.TopSideBearing, short.MinValue, short.MaxValue));
            maxAdvanceHeight = Math.Max(maxAdvanceHeight, vertical.AdvanceHeight);
            // Glyphs with no outline or zero height still count towards the largest advance, but
            // stay out of the bearing and extent bounds.
            if (bounds.TryGetBounds(glyph, out GlyphBounds glyphBounds) && glyphBounds.YMax > glyphBounds.YMin)
            {
                int glyphHeight = glyphBounds.YMax - glyphBounds.YMin;
                minTopSideBearing = Math.Min(minTopSideBearing, vertical.TopSideBearing);
                // Bottom bearing is the advance left below the glyph. Advance 1000, top bearing
                // 120 and height 700 give 180, and an extent of 820.
                minBottomSideBearing = Math.Min(
                    minBottomSideBearing,
                    vertical.AdvanceHeight - vertical.TopSideBearing - glyphHeight);
                maxExtentMax = Math.Max(maxExtentMax, vertical.TopSideBearing + glyphHeight);
            }
        }

        byte[] vhea;
        // An existing table is copied so that its ascender, descender, line gap and caret fields
        // survive. Only the summary fields below are overwritten.
        if (!font.TryGetTable(FontTableNames.Vhea, out int vheaOffset, out int vheaLength) ||
            vheaOffset < 0 ||
            vheaLength < 36 ||
            vheaOffset + vheaLength > font.Bytes.Length)
        {
            vhea = FabricateVhea(font);
        }
        else
        {
            vhea = font.Bytes.Span.Slice(vheaOffset, vheaLength).ToArray();
        }

        BinaryPrimitives.WriteUInt16BigEndian(vhea.AsSpan(10), (ushort)Math.Clamp(maxAdvanceHeight, 0, ushort.MaxValue));
        // A sentinel still in place means no glyph had a positive height, so 0 is written instead.
        BinaryPrimitives.WriteInt16BigEndian(
            vhea.AsSpan(12),
            (short)Math.Clamp(minTopSideBearing == int.MaxValue ? 0 : minTopSideBearing,
                short.MinValue,
                short.MaxValue));
        BinaryPrimitives.WriteInt16BigEndian(
            vhea.AsSpan(14),
            (short)Math.Clamp(minBottomSideBearing == int.MaxValue ? 0 : minBottomSideBearing,
                short.MinValue,
                short.MaxValue));
        BinaryPrimitives.WriteInt16BigEndian(
            vhea.AsSpan(16),
            (short)Math.Clamp(maxExtentMax == int.MinValue ? 0 : maxExtentMax,
                short.MinValue,
                short.MaxValue));
        // Every glyph got a full 4-byte record above, so the long-metric count must equal the
        // glyph count.
        BinaryPrimitives.WriteUInt16BigEndian(vhea.AsSpan(34), (ushort)glyphCount);

        return FontMerger.Merge(font, new Dictionary<string, byte[]>(StringComparer.Ordinal)
        {
            [FontTableNames.Vhea] = vhea,
            [FontTableNames.Vmtx] = vmtx,
        });
    }

    private static VerticalMetric? TryReadVmtx(TrueTypeFont font, int glyphId)
    {
        if (!font.TryGetTable(FontTableNames.Vhea, out int vheaOffset, out int vheaLength) ||
            !font.TryGetTable(FontTableNames.Vmtx, out int vmtxOffset, out int vmtxLength) ||
            vheaOffset < 0 || vheaLength < 36 || vheaOffset + vheaLength > font.Bytes.Length ||
            vmtxOffset < 0 || vmtxOffset + vmtxLength > font.Bytes.Length)
        {
            return null;
        }

        ReadOnlySpan<byte> data = font.Bytes.Span;
        ushort numOfLongVerMetrics = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(vheaOffset + 34));
        if (numOfLongVerMetrics == 0 || (numOfLongVerMetrics * 4) > vmtxLength)
        {
            return null;
        }

        // Glyphs past numOfLongVerMetrics share the advance of the last long record. With 3 long
        // records, glyph 5 uses record 2.
        int record = Math.Min(glyphId, numOfLongVerMetrics - 1);
        ushort advanceHeight = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(vmtxOffset + (record * 4)));
        int topSideBearing;
        if (glyphId < numOfLongVerMetrics)
        {
            topSideBearing = BinaryPrimitives.ReadInt16BigEndian(data.Slice(vmtxOffset + (glyphId * 4) + 2));
        }
        else
        {
            int tsbOffset = vmtxOffset + (numOfLongVerMetrics * 4) + ((glyphId - numOfLongVerMetrics) * 2);
            // A glyph past the long records takes its bearing from the trailing array of shorts.
            // With 3 long records, glyph 5 reads at vmtxOffset + 12 + 4. A trailing array too
            // short for the glyph yields 0.
            topSideBearing = tsbOffset + 2 <= vmtxOffset + vmtxLength
                ? BinaryPrimitives.ReadInt16BigEndian(data.Slice(tsbOffset))
                : 0;
        }

        return new VerticalMetric(advanceHeight, topSideBearing);
    }

    /// <summary>
    /// Derives a vertical metric from the font's vertical summary fields and the glyph's own
    /// outline extent: advance is <c>ascent - descent</c>, and the top side bearing is the
    /// distance from the ascent to the glyph's top edge.
    /// </summary>
    private static VerticalMetric FallbackVerticalMetric(TrueTypeFont font, int glyphId)
    {
        // Descent is subtracted, so ascent 800 and descent -200 give an advance of 1000. A glyph
        // top of 700 then gives a top bearing of 100, and an empty glyph gives 0.
        int advance = font.Ascent - font.Descent;
        int topSideBearing = GlyphBoundsReader.Create(font).TryGetBounds(glyphId, out GlyphBounds bounds)
            && bounds.YMax > bounds.YMin
            ? font.Ascent - bounds.YMax
            : 0;
        return new VerticalMetric(advance, topSideBearing);
    }

    /// <summary>
    /// Synthesises a default <c>vhea</c> record (half-em ascender and descender, zero line
    /// gap, horizontal caret) for a font that has no vertical header table of its own.
    /// </summary>
    private static byte[] FabricateVhea(TrueTypeFont font)
    {
        byte[] vhea = new byte[36];
        // 0x00011000 is vhea version 1.1. Summary fields and the long-metric count are left zero
        // here because the caller overwrites them.
        BinaryPrimitives.WriteUInt32BigEndian(vhea, 0x0001_1000u);
        // With 1000 units per em, the ascender is 500 and the descender is -500.
        short defaultAdvance = (short)(font.UnitsPerEm / 2);
        BinaryPrimitives.WriteInt16BigEndian(vhea.AsSpan(4), defaultAdvance);
        BinaryPrimitives.WriteInt16BigEndian(vhea.AsSpan(6), (short)-defaultAdvance);
        BinaryPrimitives.WriteInt16BigEndian(vhea.AsSpan(8), 0);
        // A caret rise of 0 over a run of 1 gives a horizontal caret.
        BinaryPrimitives.WriteInt16BigEndian(vhea.AsSpan(18), 0);
        BinaryPrimitives.WriteInt16BigEndian(vhea.AsSpan(20), 1);
        return vhea;
    }

    private static byte[] RewriteHheaNumberOfHMetrics(TrueTypeFont font, int glyphCount)
    {
        if (!font.TryGetTable(FontTableNames.Hhea, out int offset, out int length) || offset < 0 || length < 36)
        {
            throw new InvalidDataException("font does not contain a usable hhea table");
        }

        ReadOnlyMemory<byte> sourceMemory = font.Bytes;
        ReadOnlySpan<byte> hhea = sourceMemory.Span.Slice(offset, length);
        byte[] result = hhea.ToArray();
        // Offset 34 holds numberOfHMetrics. It must match the per-glyph records written to hmtx,
        // or readers would misplace every glyph after the declared count.
        BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(34), (ushort)glyphCount);
        return result;
    }

    /// <summary>
    /// Returns a copy of <paramref name="font"/> with a kerning table holding exactly
    /// <paramref name="pairs"/>: a version-0 header with one format-0 pair subtable whose
    /// entries are (first glyph, second glyph, value).
    /// </summary>
    /// <remarks>
    /// <paramref name="pairs"/> maps ordered glyph pairs (first, second, both 0-based font
    /// glyph indices) to integer advance-width deltas in font units. Pairs whose delta is
    /// zero are dropped.
    /// </remarks>
    public static byte[] SetKerningPairs(TrueTypeFont font, IReadOnlyDictionary<(int First, int Second), int> pairs)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(pairs);

        List<KeyValuePair<(int First, int Second), int>> kept = pairs
            .Where(static kv => kv.Value != 0)
            // Sort by packed (first << 16 | second) for binary search.
            .OrderBy(static kv => ((uint)kv.Key.First << 16) | (ushort)kv.Key.Second)
            .ToList();

        int n = kept.Count;
        int pairSetSize = 1;
        int entrySelector = 0;
        // pairSetSize becomes the largest power of two not above n. For n = 5 that gives 4 with
        // entrySelector 2, then 24 bytes after scaling, and rangeShift 30 - 24 = 6.
        while (pairSetSize * 2 <= n)
        {
            pairSetSize *= 2;
            entrySelector++;
        }

        // Each pair entry is 6 bytes, so the search range is expressed in bytes; no pairs give 0.
        pairSetSize = n == 0 ? 0 : pairSetSize * 6;
        int rangeShift = (n * 6) - pairSetSize;

        // 14 bytes is the 6-byte subtable header plus the 8-byte search header that comes before
        // the pairs.
        int subtableLength = 14 + (n * 6);
        byte[] gpos = new byte[4 + subtableLength];
        BinaryPrimitives.WriteUInt16BigEndian(gpos.AsSpan(0), 0);
        BinaryPrimitives.WriteUInt16BigEndian(gpos.AsSpan(2), 1);
        BinaryPrimitives.WriteUInt16BigEndian(gpos.AsSpan(4), 0);
        BinaryPrimitives.WriteUInt16BigEndian(gpos.AsSpan(6), (ushort)subtableLength);
        // A coverage value of 1 marks a horizontal format-0 subtable.
        BinaryPrimitives.WriteUInt16BigEndian(gpos.AsSpan(8), 1);
        BinaryPrimitives.WriteUInt16BigEndian(gpos.AsSpan(10), (ushort)n);
        BinaryPrimitives.WriteUInt16BigEndian(gpos.AsSpan(12), (ushort)pairSetSize);
        BinaryPrimitives.WriteUInt16BigEndian(gpos.AsSpan(14), (ushort)entrySelector);
        BinaryPrimitives.WriteUInt16BigEndian(gpos.AsSpan(16), (ushort)rangeShift);

        int p = 18;
        foreach (KeyValuePair<(int First, int Second), int> kv in kept)
        {
            // Glyph indices are stored as 16 bits, which matches the packing the sort key uses.
            BinaryPrimitives.WriteUInt16BigEndian(gpos.AsSpan(p), (ushort)kv.Key.First);
            BinaryPrimitives.WriteUInt16BigEndian(gpos.AsSpan(p + 2), (ushort)kv.Key.Second);
            BinaryPrimitives.WriteInt16BigEndian(gpos.AsSpan(p + 4), (short)Math.Clamp(kv.Value, short.MinValue, short.MaxValue));
            p += 6;
        }

        return FontMerger.Merge(font, new Dictionary<string, byte[]>(StringComparer.Ordinal)
        {
            ["kern"] = gpos,
        });
    }
}
