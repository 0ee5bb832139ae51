namespace AlnoTo.Fonts;

/// <summary>
/// Edits advance widths and left side bearings.
/// </summary>
public static class FontMetricsEditor
{
    /// <summary>Represents the glyph metric.</summary>
    /// <param name="AdvanceWidth">The advance width in font units.</param>
    /// <param name="LeftSideBearing">The left side bearing in font units.</param>
    public readonly record struct GlyphMetric(int AdvanceWidth, int LeftSideBearing);

    /// <summary>Replaces the advance widths and left side bearings in the 'hmtx' table.</summary>
    /// <param name="font">The font face to process.</param>
    /// <param name="overrides">The overrides to apply.</param>
    /// <returns>The resulting array of values.</returns>
    public static byte[] SetMetrics(TrueTypeFont font, IReadOnlyDictionary<int, GlyphMetric> overrides)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(overrides);
        int count = font.GlyphCount;
        // Every glyph gets a full 4-byte entry with no trailing bearing array, so the number of
        // h-metrics must equal the glyph count.
        byte[] hmtx = new byte[count * 4];
        for (int gid = 0; gid < count; gid++)
        {
            int advance, side;
            // Override keys outside 0 to count - 1 are never looked up and so have no effect.
            if (overrides.TryGetValue(gid, out GlyphMetric value))
            {
                advance = value.AdvanceWidth;
                side = value.LeftSideBearing;
            }
            else
            {
                advance = font.AdvanceWidth(gid);
                side = font.LeftSideBearing(gid);
            }
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(hmtx.AsSpan(gid * 4), (ushort)Math.Clamp(advance, 0, 0xFFFF));
            System.Buffers.Binary.BinaryPrimitives.WriteInt16BigEndian(hmtx.AsSpan(gid * 4 + 2), (short)Math.Clamp(side, short.MinValue, short.MaxValue));
        }
        // Offset 34 of 'hhea' holds numberOfHMetrics, which has to match the rebuilt 'hmtx'.
        byte[] hhea = PatchNumberOfHMetrics(font, count);
        return FontTableEditing.Rebuild(font, new Dictionary<string, byte[]>(StringComparer.Ordinal)
        {
            ["hmtx"] = hmtx,
            ["hhea"] = hhea,
        });
    }

    /// <summary>Represents a vertical glyph metric in the 'vmtx' table.</summary>
    /// <param name="AdvanceHeight">The top-down advance in font units.</param>
    /// <param name="TopSideBearing">The distance from the text's top edge at Y=0 to the top of the glyph.</param>
    public readonly record struct VerticalMetric(int AdvanceHeight, int TopSideBearing);

    /// <summary>Reads the vertical metric of a glyph.</summary>
    /// <param name="font">The font face to process.</param>
    /// <param name="glyphId">The glyph id.</param>
    /// <returns>The resulting metric.</returns>
    public static VerticalMetric ReadVerticalMetric(TrueTypeFont font, int glyphId)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentOutOfRangeException.ThrowIfNegative(glyphId);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(glyphId, font.GlyphCount);
        // Stored vertical metrics take precedence; values are derived from the glyph bounds only
        // when none are usable.
        return LiesSenkrecht(font, glyphId) ?? Vorgabe(font, glyphId);
    }

    /// <summary>
    /// Replaces the vertical metrics. A file without a 'vmtx' table receives one, because
    /// that is what defines vertical script; a nearly written-out vertical type face is thus
    /// continued. The values of the 'vhea' derive from the glyphs themselves.
    /// </summary>
    /// <param name="font">The font face to process.</param>
    /// <param name="overrides">The overrides to apply.</param>
    /// <returns>The resulting array of values.</returns>
    public static byte[] SetVerticalMetrics(TrueTypeFont font, IReadOnlyDictionary<int, VerticalMetric> overrides)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(overrides);
        // All ids are checked before any bytes are built, so one bad key fails the whole call.
        foreach (int gid in overrides.Keys)
        {
            if (gid < 0 || gid >= font.GlyphCount)
            {
                throw new ArgumentOutOfRangeException(nameof(overrides), $"Die Glyph-ID {gid} liegt ausserhalb der Schrift.");
            }
        }
        int count = font.GlyphCount;
        byte[] vmtx = new byte[count * 4];
        // These sentinels mark "no glyph had bounds"; the header writes below then store 0 for
        // those fields instead.
        int advanceMax = 0, oberMin = int.MaxValue, untenMin = int.MaxValue, obenMax = int.MinValue;
        GlyphBoundsReader grenzen = GlyphBoundsReader.Create(font);
        for (int gid = 0; gid < count; gid++)
        {
            VerticalMetric wert = overrides.TryGetValue(gid, out VerticalMetric angepasst)
                ? angepasst
                : ReadVerticalMetric(font, gid);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(vmtx.AsSpan(gid * 4), (ushort)Math.Clamp(wert.AdvanceHeight, 0, 0xFFFF));
            System.Buffers.Binary.BinaryPrimitives.WriteInt16BigEndian(vmtx.AsSpan(gid * 4 + 2), (short)Math.Clamp(wert.TopSideBearing, short.MinValue, short.MaxValue));
            advanceMax = Math.Max(advanceMax, wert.AdvanceHeight);
            // Glyphs without bounds or with zero height are left out of the extents, so empty
            // glyphs cannot pull the minimums down.
            if (grenzen.TryGetBounds(gid, out GlyphBounds kasten) && kasten.YMax > kasten.YMin)
            {
                int hoehe = kasten.YMax - kasten.YMin;
                oberMin = Math.Min(oberMin, wert.TopSideBearing);
                // Bottom side bearing is the advance minus the top bearing minus the glyph height;
                // for example, 1000 - 100 - 700 = 200.
                untenMin = Math.Min(untenMin, wert.AdvanceHeight - wert.TopSideBearing - hoehe);
                obenMax = Math.Max(obenMax, wert.TopSideBearing + hoehe);
            }
        }
        // An existing 'vhea' keeps its ascender, descender and caret fields; only the extents and
        // the count are rewritten.
        byte[] vhea = font.TryGetTable("vhea", out int beginn, out int groesse) && beginn >= 0 && groesse >= 36 && beginn + groesse <= font.Bytes.Length
            ? font.Bytes.Span.Slice(beginn, groesse).ToArray()
            : NeueVhea(font);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(vhea.AsSpan(10), (ushort)Math.Clamp(advanceMax, 0, 0xFFFF));
        System.Buffers.Binary.BinaryPrimitives.WriteInt16BigEndian(vhea.AsSpan(12), (short)Math.Clamp(oberMin == int.MaxValue ? 0 : oberMin, short.MinValue, short.MaxValue));
        System.Buffers.Binary.BinaryPrimitives.WriteInt16BigEndian(vhea.AsSpan(14), (short)Math.Clamp(untenMin == int.MaxValue ? 0 : untenMin, short.MinValue, short.MaxValue));
        System.Buffers.Binary.BinaryPrimitives.WriteInt16BigEndian(vhea.AsSpan(16), (short)Math.Clamp(obenMax == int.MinValue ? 0 : obenMax, short.MinValue, short.MaxValue));
        // Every glyph was written as a long entry, so the count equals the glyph count.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(vhea.AsSpan(34), (ushort)count);
        return FontTableEditing.Rebuild(font, new Dictionary<string, byte[]>(StringComparer.Ordinal)
        {
            ["vhea"] = vhea,
            ["vmtx"] = vmtx,
        });
    }

    /// <summary>
    /// Reads a vertical metric from the 'vhea' and 'vmtx' tables, or returns null if the
    /// type face has none or they are unusable.
    /// </summary>
    private static VerticalMetric? LiesSenkrecht(TrueTypeFont font, int gid)
    {
        if (!font.TryGetTable("vhea", out int beginn, out int groesse)
            || !font.TryGetTable("vmtx", out int vmtxStart, out int vmtxLaenge)
            || beginn < 0 || groesse < 36 || beginn + groesse > font.Bytes.Length
            || vmtxStart < 0 || vmtxStart + vmtxLaenge > font.Bytes.Length)
        {
            return null;
        }
        ReadOnlySpan<byte> b = font.Bytes.Span;
        ushort anzahl = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(b[(beginn + 34)..]);
        // Zero long entries, or more than the table can hold, makes the vertical data unusable, so
        // the caller falls back to values derived from the glyph bounds.
        if (anzahl == 0 || anzahl * 4 > vmtxLaenge)
        {
            return null;
        }
        // Glyphs at or beyond the long-metric count share the last long entry's advance, as in the
        // sfnt layout; for example, with 3 long entries glyph 7 uses entry 2.
        int index = Math.Min(gid, anzahl - 1);
        ushort advance = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(b[(vmtxStart + index * 4)..]);
        // Past the long entries, top side bearings come from the trailing int16 array; an index
        // beyond the table's length yields 0.
        int top = gid < anzahl
            ? System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(b[(vmtxStart + gid * 4 + 2)..])
            : (vmtxStart + anzahl * 4 + (gid - anzahl) * 2 is int s && s + 2 <= vmtxStart + vmtxLaenge
                ? System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(b[s..])
                : 0);
        return new VerticalMetric(advance, top);
    }

    /// <summary>Specifies the vertical metric by the ascent and the height of the glyph.</summary>
    /// <param name="font">The font face to process.</param>
    /// <param name="gid">The glyph id.</param>
    /// <returns>The resulting metric.</returns>
    private static VerticalMetric Vorgabe(TrueTypeFont font, int gid)
    {
        // For example, with Ascent 800 and YMax 700 the top bearing is 100; an empty glyph gets 0.
        int advance = font.Ascent - font.Descent;
        GlyphBounds kasten = GlyphBoundsReader.Create(font).TryGetBounds(gid, out GlyphBounds b) && b.YMax > b.YMin ? b : default;
        int top = kasten.YMax > kasten.YMin ? font.Ascent - kasten.YMax : 0;
        return new VerticalMetric(advance, top);
    }

    private static byte[] NeueVhea(TrueTypeFont font)
    {
        byte[] vhea = new byte[36];
        // This is the version field in 16.16 fixed point.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(vhea, 0x00011000u);
        // The ascender and descender are set to plus and minus half an em, for example 500 and
        // -500 at 1000 units per em.
        short voreinstellung = (short)(font.UnitsPerEm / 2);
        System.Buffers.Binary.BinaryPrimitives.WriteInt16BigEndian(vhea.AsSpan(4), voreinstellung);
        System.Buffers.Binary.BinaryPrimitives.WriteInt16BigEndian(vhea.AsSpan(6), (short)-voreinstellung);
        System.Buffers.Binary.BinaryPrimitives.WriteInt16BigEndian(vhea.AsSpan(8), 0);
        // A rise of 0 and a run of 1 give a horizontal caret for vertical text.
        System.Buffers.Binary.BinaryPrimitives.WriteInt16BigEndian(vhea.AsSpan(18), 0);
        System.Buffers.Binary.BinaryPrimitives.WriteInt16BigEndian(vhea.AsSpan(20), 1);
        return vhea;
    }

    /// <summary>Adjusts the number of hmetrics in the header.</summary>
    /// <param name="font">The font face to process.</param>
    /// <param name="numberOfHMetrics">The number of h metrics.</param>
    /// <returns>The resulting array of values.</returns>
    /// <exception cref="System.IO.InvalidDataException">The 'hhea' table is missing or too short.</exception>
    private static byte[] PatchNumberOfHMetrics(TrueTypeFont font, int numberOfHMetrics)
    {
        // At least 36 bytes are required because the count is written at offset 34.
        if (!font.TryGetTable("hhea", out int off, out int len) || off < 0 || len < 36)
        {
            throw new System.IO.InvalidDataException("sfnt: 'hhea'-Tabelle fehlt oder ist zu kurz.");
        }
        byte[] hhea = font.Bytes.Span.Slice(off, len).ToArray();
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(hhea.AsSpan(34), (ushort)numberOfHMetrics);
        return hhea;
    }

    /// <summary>Replaces the kerning pairs (horizontal pair kerning, 'kern' format 0).</summary>
    /// <param name="font">The font face to process.</param>
    /// <param name="pairs">The pairs to process.</param>
    /// <returns>The resulting array of values.</returns>
    public static byte[] SetKerningPairs(TrueTypeFont font, IReadOnlyDictionary<(int Left, int Right), int> pairs)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(pairs);
        // Pairs are ordered by left id and then right id, which format 0 requires for its binary
        // search. Pairs with a zero value are dropped.
        var eintraege = pairs.Where(kv => kv.Value != 0).OrderBy(kv => (uint)((kv.Key.Left << 16) | (ushort)kv.Key.Right)).ToList();
        int n = eintraege.Count;
        // This finds the largest power of two not above n. For n = 10 it gives searchRange 8 * 6 =
        // 48, entrySelector 3 and rangeShift 60 - 48 = 12.
        int junk = 1, log2 = 0;
        while (junk * 2 <= n)
        {
            junk *= 2;
            log2++;
        }
        junk = n == 0 ? 0 : junk * 6;
        int rest = n * 6 - junk;
        // The subtable is a 6-byte header, an 8-byte search header and 6 bytes per pair. The 4
        // extra bytes hold the table header.
        int tabellenLaenge = 14 + n * 6;
        byte[] kern = new byte[4 + tabellenLaenge];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(kern.AsSpan(0), 0); // Version 0
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(kern.AsSpan(2), 1); // Anzahl
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(kern.AsSpan(4), 0); // Tabellen-Version 0
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(kern.AsSpan(6), (ushort)tabellenLaenge);
        // The low bit marks horizontal kerning and the high byte holds format 0.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(kern.AsSpan(8), 0x0001); // horizontal, Format 0
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(kern.AsSpan(10), (ushort)n);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(kern.AsSpan(12), (ushort)junk);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(kern.AsSpan(14), (ushort)log2);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(kern.AsSpan(16), (ushort)rest);
        int j = 18;
        foreach (var eintrag in eintraege)
        {
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(kern.AsSpan(j), (ushort)eintrag.Key.Left);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(kern.AsSpan(j + 2), (ushort)eintrag.Key.Right);
            System.Buffers.Binary.BinaryPrimitives.WriteInt16BigEndian(kern.AsSpan(j + 4), (short)Math.Clamp(eintrag.Value, short.MinValue, short.MaxValue));
            j += 6;
        }
        return FontTableEditing.Rebuild(font, new Dictionary<string, byte[]>(StringComparer.Ordinal) { ["kern"] = kern });
    }
}
