/*
 * Turns outlines already instanced from a CFF2 variable font into a static OpenType font with CFF
 * outlines. Build takes each glyph's advance from the original font and passes the outlines and
 * advances to BuildCff. BuildCff encodes Type 2 charstrings and lays out the CFF table around a
 * Top DICT of fixed length. The listed tables are copied byte for byte beside it. BuildSfnt sorts
 * the tables, writes the directory with per-table checksums, and then sets head's
 * checkSumAdjustment over the finished file.
 */
using System.Buffers.Binary;

namespace AlnoTo.Fonts;

/// <summary>
/// Baut aus einem CFF2-VF eine statische CFF-OpenType-Schrift fuer einen Instanzpunkt:
/// die bereits festinstanzierten Charstrings werden als <c>CFF </c>-Tabelle
/// verpackt; die Tabellen aus <see cref="KeepTables"/> werden unveraendert uebernommen.
/// </summary>
internal static class Cff2StaticFontBuilder
{
    /// <summary>
    /// Copied unchanged from the original; a table missing in the source is left out.
    /// </summary>
    private static readonly string[] KeepTables = { "head", "hhea", "maxp", "hmtx", "cmap", "name", "OS/2", "post" };

    /// <summary>
    /// Glyph g of the instanced outlines gets the original advance width of the same index. A table
    /// is copied only when its range lies inside the original bytes.
    /// </summary>
    public static byte[] Build(TrueTypeFont original, Cff2InstanceResult instanced)
    {
        int n = instanced.Glyphs.Count;
        int[] advances = new int[n];
        for (int g = 0; g < n; g++) advances[g] = original.AdvanceWidth(g);
        byte[] cff = BuildCff(instanced, advances, original.PostScriptName ?? "Instanced");

        var tables = new List<(string Tag, byte[] Data)>();
        var bytes = original.Bytes.Span;
        foreach (string tag in KeepTables)
            if (original.TryGetTable(tag, out int o, out int l) && o >= 0 && o + l <= bytes.Length)
                tables.Add((tag, bytes.Slice(o, l).ToArray()));
        tables.Add(("CFF ", cff));
        return BuildSfnt(tables);
    }

    // ---- CFF-Aufbau (§3) --------------------------------------------------
    private static byte[] BuildCff(Cff2InstanceResult instanced, int[] advances, string fontName)
    {
        int n = instanced.Glyphs.Count;
        var charStrings = new List<byte[]>(n);
        // CharStrings order follows glyph ID order, pairing outline g with advance g.
        for (int g = 0; g < n; g++) charStrings.Add(EncodeCharString(instanced.Glyphs[g], advances[g]));

        // Strings: g1..g(n-1)
        var strings = new List<byte[]>();
        for (int i = 1; i < n; i++) strings.Add(System.Text.Encoding.ASCII.GetBytes($"g{i}"));

        byte[] nameIdx = EncodeIndex(new[] { System.Text.Encoding.ASCII.GetBytes(SanitizeName(fontName)) });
        byte[] stringIdx = EncodeIndex(strings);
        byte[] gsubrIdx = EncodeIndex(Array.Empty<byte[]>());
        byte[] charset = BuildCharset(n);
        byte[] csIdx = EncodeIndex(charStrings);
        // With an empty Private DICT, nominalWidthX keeps its default of 0, so the width operand
        // in each charstring is the advance itself.
        byte[] privateDict = Array.Empty<byte>();

        // Top-DICT mit Platzreservierung (Offsets sind 29-longints, daher feste Laenge)
        byte[] EncodeTop(int charsetOff, int cs, int pSize, int pOff) => BuildTopDict(charsetOff, cs, pSize, pOff);
        // Every WriteDictInt operand takes 5 bytes, so the Top DICT is always 4 × 5 + 3 = 23 bytes
        // and its INDEX is 2 + 1 + 2 + 23 = 28 bytes. A zeroed copy therefore gives the real
        // length before the offsets are known.
        int dummyLen = EncodeIndex(new[] { EncodeTop(0, 0, 0, 0) }).Length;

        // 4 is the header size. The sums follow the write order below, so both must change
        // together.
        int offCharset = 4 + nameIdx.Length + dummyLen + stringIdx.Length + gsubrIdx.Length;
        int offCs = offCharset + charset.Length;
        int offPriv = offCs + csIdx.Length;
        byte[] top = EncodeIndex(new[] { EncodeTop(offCharset, offCs, privateDict.Length, offPriv) });

        using var ms = new MemoryStream();
        ms.WriteByte(1); ms.WriteByte(0); ms.WriteByte(4); ms.WriteByte(1); // header v1.0, offSize 4
        ms.Write(nameIdx); ms.Write(top); ms.Write(stringIdx); ms.Write(gsubrIdx);
        ms.Write(charset); ms.Write(csIdx); ms.Write(privateDict);
        return ms.ToArray();
    }

    /// <summary>
    /// Keeps printable ASCII 33..126 minus ten delimiter characters; a name left empty, such as one
    /// of only spaces, becomes "Instanced".
    /// </summary>
    private static string SanitizeName(string name)
    {
        string s = new string(name.Where(c => c >= 33 && c <= 126 && c != '[' && c != ']' && c != '(' && c != ')'
                                              && c != '{' && c != '}' && c != '<' && c != '>' && c != '/' && c != '%').ToArray());
        return s.Length > 0 ? s : "Instanced";
    }

    private static byte[] BuildCharset(int glyphCount)
    {
        using var ms = new MemoryStream();
        ms.WriteByte(0); // Format 0
        for (int g = 1; g < glyphCount; g++) // dieselben Custom-SIDs wie die Strings g1..g(n-1)
        {
            // 391 is the first SID after the standard strings, so glyph 1 gets SID 391, the first
            // String INDEX entry "g1", and glyph g gets "g{g}".
            int sid = 391 + (g - 1); // firstCustomStringID
            ms.WriteByte((byte)(sid >> 8));
            ms.WriteByte((byte)(sid & 0xFF));
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Private (18) takes size before offset. Each operand is a five-byte integer, so the DICT
    /// length never depends on the values.
    /// </summary>
    private static byte[] BuildTopDict(int charsetOff, int charStringsOff, int privateSize, int privateOff)
    {
        using var ms = new MemoryStream();
        WriteDictInt(ms, charsetOff); ms.WriteByte(15); // charset
        WriteDictInt(ms, charStringsOff); ms.WriteByte(17); // CharStrings
        WriteDictInt(ms, privateSize); WriteDictInt(ms, privateOff); ms.WriteByte(18); // Private
        return ms.ToArray();
    }

    private static void WriteDictInt(MemoryStream ms, int value)
    {
        ms.WriteByte(29);
        ms.WriteByte((byte)(value >> 24));
        ms.WriteByte((byte)(value >> 16));
        ms.WriteByte((byte)(value >> 8));
        ms.WriteByte((byte)value);
    }

    /// <summary>
    /// Emits relative operands: x and y hold the current point, and each curve control point is
    /// relative to the previous one. The advance goes first as the width operand before the first
    /// rmoveto (21), or alone before endchar (14) when no Move occurs. Example: a move from (0, 0)
    /// to (100, 200) with advance 500 writes 500, 100, 200, rmoveto.
    /// </summary>
    private static byte[] EncodeCharString(Cff2GlyphOutline glyph, int advance)
    {
        using var ms = new MemoryStream();
        int x = 0, y = 0;
        bool first = true;

        void Value(int v) => EncodeNumber(ms, v);
        foreach (var cmd in glyph.Commands)
        {
            switch (cmd.Kind)
            {
                case Cff2PathKind.Move:
                    (int mx, int my) = Round(cmd.Points[0]);
                    if (first) { Value(advance); first = false; }
                    Value(mx - x); Value(my - y); ms.WriteByte(21); x = mx; y = my;
                    break;
                case Cff2PathKind.Line:
                    (int lx, int ly) = Round(cmd.Points[0]);
                    Value(lx - x); Value(ly - y); ms.WriteByte(5); x = lx; y = ly;
                    break;
                case Cff2PathKind.Curve:
                    (int c1x, int c1y) = Round(cmd.Points[0]);
                    (int c2x, int c2y) = Round(cmd.Points[1]);
                    (int ex, int ey) = Round(cmd.Points[2]);
                    Value(c1x - x); Value(c1y - y);
                    Value(c2x - c1x); Value(c2y - c1y);
                    Value(ex - c2x); Value(ey - c2y);
                    ms.WriteByte(8); x = ex; y = ey;
                    break;
                // Nothing is written: a Type 2 subpath closes implicitly at the next rmoveto or at
                // endchar.
                case Cff2PathKind.Close:
                    break;
            }
        }
        if (first) Value(advance); // nur Advance bei leerem Glyph
        ms.WriteByte(14); // endchar
        return ms.ToArray();
    }

    /// <summary>
    /// Halves round up toward positive infinity: 2.5 gives 3, and -2.5 gives -2.
    /// </summary>
    private static (int, int) Round((double x, double y) p) => ((int)Math.Floor(p.x + 0.5), (int)Math.Floor(p.y + 0.5));

    /// <summary>
    /// Chooses the shortest Type 2 number form. Example: 500 minus 108 is 392, written as 247 + 1 =
    /// 248, then 136. -500 gives 252, 136, and 2000 takes the three-byte form 28, 0x07, 0xD0.
    /// </summary>
    private static void EncodeNumber(MemoryStream ms, int v)
    {
        if (v >= -107 && v <= 107) { ms.WriteByte((byte)(v + 139)); return; }
        if (v >= 108 && v <= 1131)
        {
            v -= 108;
            ms.WriteByte((byte)((v >> 8) + 247));
            ms.WriteByte((byte)(v & 0xFF));
            return;
        }
        if (v >= -1131 && v <= -108)
        {
            v = -v - 108;
            ms.WriteByte((byte)((v >> 8) + 251));
            ms.WriteByte((byte)(v & 0xFF));
            return;
        }
        if (v >= short.MinValue && v <= short.MaxValue)
        {
            ms.WriteByte(28);
            ms.WriteByte((byte)(v >> 8));
            ms.WriteByte((byte)(v & 0xFF));
            return;
        }
        // 32-bit-Wert im 16.16-Format = v Einheiten
        ms.WriteByte(255);
        int fixval = v * 65536;
        ms.WriteByte((byte)(fixval >> 24));
        ms.WriteByte((byte)(fixval >> 16));
        ms.WriteByte((byte)(fixval >> 8));
        ms.WriteByte((byte)fixval);
    }

    /// <summary>
    /// Writes a CFF INDEX: a 16-bit count, the smallest offSize holding the last offset (total + 1,
    /// since offsets start at 1), count + 1 offsets, then the data. Objects of 3 and 5 bytes give
    /// offsets 1, 4, 9 with offSize 1. An empty list yields only the two count bytes.
    /// </summary>
    private static byte[] EncodeIndex(IReadOnlyList<byte[]> objects)
    {
        using var ms = new MemoryStream();
        int count = objects.Count;
        ms.WriteByte((byte)(count >> 8));
        ms.WriteByte((byte)(count & 0xFF));
        if (count == 0) return ms.ToArray();

        int total = objects.Sum(o => o.Length);
        int offSize = total + 1 <= 0xFF ? 1 : total + 1 <= 0xFFFF ? 2 : total + 1 <= 0xFFFFFF ? 3 : 4;
        ms.WriteByte((byte)offSize);
        int off = 1;
        WriteOffset(ms, off, offSize);
        foreach (var o in objects) { off += o.Length; WriteOffset(ms, off, offSize); }
        foreach (var o in objects) ms.Write(o);
        return ms.ToArray();
    }

    private static void WriteOffset(MemoryStream ms, int value, int offSize)
    {
        for (int i = offSize - 1; i >= 0; i--) ms.WriteByte((byte)(value >> (i * 8)));
    }

    // ---- SFNT-Aufbau (§2) -------------------------------------------------
    private static byte[] BuildSfnt(List<(string Tag, byte[] Data)> tables)
    {
        // Sorted in place by ordinal tag order, as the table directory requires.
        tables.Sort((a, b) => string.CompareOrdinal(a.Tag, b.Tag));
        int numTables = tables.Count;
        int searchRange = 1, entrySelector = 0;
        // Example: with 9 tables, searchRange becomes 8 × 16 = 128, entrySelector 3, and
        // rangeShift 144 − 128 = 16.
        while (searchRange * 2 <= numTables) { searchRange *= 2; entrySelector++; }
        searchRange *= 16;
        int rangeShift = numTables * 16 - searchRange;

        int dirEnd = 12 + numTables * 16;
        var offsets = new int[numTables];
        int pos = dirEnd;
        for (int i = 0; i < numTables; i++)
        {
            offsets[i] = pos;
            // Tables start on 4-byte boundaries; the padding stays zero because the new array is
            // zero-filled.
            pos += Align4(tables[i].Data.Length);
        }

        var buf = new byte[pos];
        buf[0] = (byte)'O'; buf[1] = (byte)'T'; buf[2] = (byte)'T'; buf[3] = (byte)'O';
        BinaryPrimitives.WriteUInt16BigEndian(buf.AsSpan(4), (ushort)numTables);
        BinaryPrimitives.WriteUInt16BigEndian(buf.AsSpan(6), (ushort)searchRange);
        BinaryPrimitives.WriteUInt16BigEndian(buf.AsSpan(8), (ushort)entrySelector);
        BinaryPrimitives.WriteUInt16BigEndian(buf.AsSpan(10), (ushort)rangeShift);

        int rec = 12;
        for (int i = 0; i < numTables; i++)
        {
            string tag = tables[i].Tag.PadRight(4).Substring(0, 4);
            buf[rec] = (byte)tag[0]; buf[rec + 1] = (byte)tag[1]; buf[rec + 2] = (byte)tag[2]; buf[rec + 3] = (byte)tag[3];
            tables[i].Data.CopyTo(buf, offsets[i]);
            // head's checkSumAdjustment at offset 8 must be zero when head's own checksum is
            // taken.
            if (tables[i].Tag == "head") BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(offsets[i] + 8), 0);
            BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(rec + 4), Checksum(buf, offsets[i], tables[i].Data.Length));
            BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(rec + 8), (uint)offsets[i]);
            BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(rec + 12), (uint)tables[i].Data.Length);
            rec += 16;
        }

        // checkSumAdjustment in head
        int headIdx = tables.FindIndex(t => t.Tag == "head");
        if (headIdx >= 0)
        {
            int h = offsets[headIdx];
            BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(h + 8), 0);
            uint whole = Checksum(buf, 0, buf.Length);
            // The file sum is taken with the field at zero, and the stored value is 0xB1B0AFBA
            // minus that sum.
            BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(h + 8), 0xB1B0AFBA - whole);
        }
        return buf;
    }

    private static int Align4(int n) => (n + 3) & ~3;

    /// <summary>
    /// Adds the region as big-endian 32-bit words into a uint sum. Bytes past length count as zero,
    /// so a 6-byte table gives two words, the second ending in two zero bytes.
    /// </summary>
    private static uint Checksum(byte[] buf, int start, int length)
    {
        uint sum = 0;
        int end = start + Align4(length);
        for (int i = start; i < end; i += 4)
        {
            uint v = 0;
            for (int k = 0; k < 4; k++)
            {
                v <<= 8;
                if (i + k < start + length) v |= buf[i + k];
            }
            sum += v;
        }
        return sum;
    }
}
