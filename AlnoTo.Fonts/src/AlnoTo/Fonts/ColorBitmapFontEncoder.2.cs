/*
 * Builds colour bitmap tables from ready-made PNG glyph images and swaps them into the font
 * through ColorFontEncoder.ReplaceTables. There are two paths: CBLC/CBDT together, or sbix. Each
 * single-strike overload validates its arguments and wraps them into a one-element strike list.
 * For CBDT, BuildCbdt writes the image data first and returns, per strike, the glyph range, the
 * strike's start inside CBDT and its offset array. BuildCblc consumes those results in the same
 * order to write the index. For sbix, each strike is built separately and then concatenated behind
 * a header of strike offsets, with every integer written big-endian.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlnoTo.Fonts;

/// <summary>
/// Baut Farbschrift-Tabellen fuer eine vorhandene <see cref="TrueTypeFont"/>: die PNG-Bitmaps
/// werden NICHT angefasst, sie werden als fertiges PNG eingebettet und vom Geraet dekodiert.
/// <para>
/// <b>CBDT/CBLC</b> (Google/Android): je Aufloesungsstufe eine BitmapSize-Zeile mit einer
/// Index-Subtabelle (Indexformat 1, Bildformat 17), siehe
/// <see cref="EncodeCbdt(TrueTypeFont, IReadOnlyList{ColorBitmapStrike})"/>.
/// </para>
/// <para>
/// <b>sbix</b> (Apple): je Aufloesungsstufe (ppem) ein eigener Strike, siehe
/// <see cref="EncodeSbix(TrueTypeFont, IReadOnlyList{ColorBitmapStrike})"/>.
/// </para>
/// </summary>
public static class ColorBitmapFontEncoder
{
    /// <summary>
    /// Single strike with separate horizontal and vertical ppem; the strike-list overload always
    /// uses one Ppem for both axes.
    /// </summary>
    public static byte[] EncodeCbdt(TrueTypeFont font, IReadOnlyDictionary<int, ColorBitmapGlyphSpec> glyphs, int ppemX, int ppemY)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(glyphs);
        if (glyphs.Count == 0)
            throw new ArgumentException("Mindestens ein Glyph mit Bild wird gebraucht.", nameof(glyphs));
        if (ppemX <= 0 || ppemY <= 0)
            throw new ArgumentException("ppemX/ppemY muessen positiv sein.", nameof(ppemX));
        if (ppemX > 255 || ppemY > 255)
            throw new ArgumentException("ppemX/ppemY passen in CBLC in ein Byte (hoechstens 255).", nameof(ppemX));
        foreach (var gid in glyphs.Keys)
        {
            if (gid < 0 || gid >= font.GlyphCount)
                throw new ArgumentException($"Glyph-ID {gid} liegt ausserhalb der Schrift (GlyphCount={font.GlyphCount}).", nameof(glyphs));
        }

        // A one-element list, so the multi-strike builders handle this case unchanged.
        return EncodeCbdtStufen(font, new[] { (ppemX, ppemY, glyphs) });
    }

    /// <summary>
    /// The maximum is 255 because CBLC stores ppem in one byte per axis.
    /// </summary>
    public static byte[] EncodeCbdt(TrueTypeFont font, IReadOnlyList<ColorBitmapStrike> strikes)
    {
        ArgumentNullException.ThrowIfNull(font);
        PruefeStufen(font, strikes, maxPpem: 255);

        return EncodeCbdtStufen(font, strikes.Select(s => (s.Ppem, s.Ppem, s.Glyphs)).ToList());
    }

    private static byte[] EncodeCbdtStufen(TrueTypeFont font, IReadOnlyList<(int PpX, int PpY, IReadOnlyDictionary<int, ColorBitmapGlyphSpec> Glyphs)> stufen)
    {
        (var cbdt, var indizes) = BuildCbdt(stufen);
        var cblc = BuildCblc(stufen, indizes);
        return ColorFontEncoder.ReplaceTables(font, ("CBLC", cblc), ("CBDT", cbdt));
    }

    /// <summary>
    /// Enforces the rules both builders rely on: at least one strike, no two strikes with the same
    /// Ppem, each strike has a non-empty glyph map, ppem lies in 1..maxPpem, and every glyph ID
    /// lies in 0..GlyphCount-1.
    /// </summary>
    private static void PruefeStufen(TrueTypeFont font, IReadOnlyList<ColorBitmapStrike> strikes, int maxPpem)
    {
        ArgumentNullException.ThrowIfNull(strikes);
        if (strikes.Count == 0)
            throw new ArgumentException("Mindestens eine Aufloesungsstufe wird gebraucht.", nameof(strikes));
        if (strikes.Select(s => s.Ppem).Distinct().Count() != strikes.Count)
            throw new ArgumentException("Zwei Aufloesungsstufen haben dieselbe Pixelgroesse.", nameof(strikes));
        foreach (var s in strikes)
        {
            ArgumentNullException.ThrowIfNull(s);
            ArgumentNullException.ThrowIfNull(s.Glyphs);
            if (s.Glyphs.Count == 0)
                throw new ArgumentException($"Die Stufe {s.Ppem} ppem traegt keine Glyphe.", nameof(strikes));
            if (s.Ppem <= 0 || s.Ppem > maxPpem)
                throw new ArgumentException($"Die Pixelgroesse {s.Ppem} liegt ausserhalb 1..{maxPpem}.", nameof(strikes));
            // Throws on the first out-of-range ID found.
            foreach (var gid in s.Glyphs.Keys.Where(g => g < 0 || g >= font.GlyphCount))
                throw new ArgumentException($"Glyph-ID {gid} liegt ausserhalb der Schrift (GlyphCount={font.GlyphCount}).", nameof(strikes));
        }
    }

    public static byte[] EncodeSbix(TrueTypeFont font, IReadOnlyDictionary<int, ColorBitmapGlyphSpec> glyphs, int ppem)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(glyphs);
        if (glyphs.Count == 0)
            throw new ArgumentException("Mindestens ein Glyph mit Bild wird gebraucht.", nameof(glyphs));
        if (ppem <= 0)
            throw new ArgumentException("ppem muss positiv sein.", nameof(ppem));
        foreach (var gid in glyphs.Keys)
        {
            if (gid < 0 || gid >= font.GlyphCount)
                throw new ArgumentException($"Glyph-ID {gid} liegt ausserhalb der Schrift (GlyphCount={font.GlyphCount}).", nameof(glyphs));
        }

        return EncodeSbix(font, new[] { new ColorBitmapStrike(ppem, glyphs) });
    }

    /// <summary>
    /// Wie <see cref="EncodeCbdt(TrueTypeFont, IReadOnlyList{ColorBitmapStrike})"/>, mehrere ppem
    /// als getrennte sbix-Strikes.
    /// </summary>
    public static byte[] EncodeSbix(TrueTypeFont font, IReadOnlyList<ColorBitmapStrike> strikes)
    {
        ArgumentNullException.ThrowIfNull(font);
        // sbix stores ppem as a 16-bit value, hence 65535.
        PruefeStufen(font, strikes, maxPpem: 65535);

        var sbix = BuildSbix(strikes, font.GlyphCount);
        return ColorFontEncoder.ReplaceTables(font, ("sbix", sbix));
    }

    // ------------------------------------------------------------- CBDT

    private static (byte[] Cbdt, List<(int FirstGlyph, int LastGlyph, uint CblcOffset, uint[] Offsets)> Indizes) BuildCbdt(
        IReadOnlyList<(int PpX, int PpY, IReadOnlyDictionary<int, ColorBitmapGlyphSpec> Glyphs)> stufen)
    {
        // The CBDT header is 4 bytes, so the first strike's data begins at offset 4.
        using var ms = new MemoryStream();
        WriteU16(ms, 3); // majorVersion
        WriteU16(ms, 0); // minorVersion

        var indizes = new List<(int FirstGlyph, int LastGlyph, uint CblcOffset, uint[] Offsets)>();
        foreach (var (_, _, glyphs) in stufen)
        {
            var first = glyphs.Keys.Min();
            var last = glyphs.Keys.Max();
            // Absolute position in CBDT; BuildCblc writes it as imageDataOffset, and the glyph
            // offsets below are relative to it.
            var subTableStart = (uint)ms.Length; // Lage ab Anfang der CBDT-Tabelle
            // One entry per glyph ID in first..last plus an end marker; for keys {5,7} that gives
            // 4 entries.
            var offsets = new uint[last - first + 2];

            for (int gid = first; gid <= last; gid++)
            {
                // A glyph ID without an image writes no bytes, so it gets the same offset as the
                // next glyph and its length reads as zero; with keys {5,7}, glyph 6 and glyph 7
                // share an offset.
                offsets[gid - first] = (uint)(ms.Length - subTableStart);
                if (glyphs.TryGetValue(gid, out var spec))
                {
                    ArgumentNullException.ThrowIfNull(spec.ImageBytes);
                    (var w, var h) = PngHeaderReader.ReadSize(spec.ImageBytes);
                    // smallGlyphMetrics (Format 17): height, width (Byte), bearingX/Y (sbyte), advance (Byte),
                    // danach dataLen (UInt32) und das PNG.
                    ms.WriteByte((byte)Math.Clamp(h, 0, 255));
                    // Width and height are clamped into a byte; a wider PNG is still embedded
                    // whole, but its metrics saturate at 255.
                    ms.WriteByte((byte)Math.Clamp(w, 0, 255));
                    // The unchecked cast keeps the two's-complement bit pattern of the signed
                    // bearing.
                    ms.WriteByte(unchecked((byte)spec.BearingX));
                    ms.WriteByte(unchecked((byte)spec.BearingY));
                    ms.WriteByte(spec.Advance);
                    WriteU32(ms, (uint)spec.ImageBytes.Length); // dataLen = PNG-Laenge
                    ms.Write(spec.ImageBytes);
                }
            }

            // The end marker lets a reader take each glyph's length as the difference between
            // consecutive offsets.
            offsets[offsets.Length - 1] = (uint)(ms.Length - subTableStart);
            indizes.Add((first, last, subTableStart, offsets));
        }
        return (ms.ToArray(), indizes);
    }

    private static byte[] BuildCblc(
        IReadOnlyList<(int PpX, int PpY, IReadOnlyDictionary<int, ColorBitmapGlyphSpec> Glyphs)> stufen,
        List<(int FirstGlyph, int LastGlyph, uint CblcOffset, uint[] Offsets)> indizes)
    {
        // Precomputes where each strike's index data will land. The header is 8 bytes, and each
        // BitmapSize record is 48 bytes: 16 bytes of fields, 2×12 bytes of line metrics and 8
        // bytes of ranges. Each strike then takes an 8-byte array entry, an 8-byte subtable header
        // and 4 bytes per offset. With two strikes and 4 offsets in the first, they start at 104
        // and 136.
        var indexLateStart = new int[stufen.Count];
        int posLate = 8 + 48 * stufen.Count;
        for (int i = 0; i < stufen.Count; i++)
        {
            indexLateStart[i] = posLate;
            posLate += 16 + indizes[i].Offsets.Length * 4;
        }

        using var ms = new MemoryStream();
        WriteU16(ms, 3); // majorVersion
        WriteU16(ms, 0); // minorVersion
        WriteU32(ms, (uint)stufen.Count);

        for (int i = 0; i < stufen.Count; i++)
        {
            (int ppX, int ppY, _) = stufen[i];
            (_, _, _, uint[] offsets) = indizes[i];
            (int first, int last, _, _) = indizes[i];

            // Points at this strike's array entry; the second loop must write the entries in this
            // same order for the positions to match.
            WriteU32(ms, (uint)indexLateStart[i]);
            // Size of the array entry plus its subtable, matching the step added to posLate.
            WriteU32(ms, (uint)(16 + offsets.Length * 4));
            WriteU32(ms, 1u); // numberOfIndexSubTables
            WriteU32(ms, 0u); // reserved

            // Horizontal and vertical line metrics, both left as zeros.
            WriteSbitLineMetrics(ms);
            WriteSbitLineMetrics(ms);

            WriteU16(ms, (ushort)first);
            WriteU16(ms, (ushort)last);
            // The clamp changes nothing after validation, since ppem is already limited to 1..255.
            ms.WriteByte((byte)Math.Clamp(ppX, 0, 255));
            ms.WriteByte((byte)Math.Clamp(ppY, 0, 255));
            // bitDepth 32 (Farbbitmaps), flags horizontal-Metrics
            ms.WriteByte(32);
            ms.WriteByte(1);
        }

        // Je Stufe ein Eintrag im IndexSubTableArray, direkt gefolgt von seiner Index-Subtabelle.
        for (int i = 0; i < stufen.Count; i++)
        {
            (int first, int last, uint blOff, uint[] offsets) = indizes[i];

            WriteU16(ms, (ushort)first);
            WriteU16(ms, (ushort)last);
            // The array entry itself is 8 bytes, and its subtable follows immediately.
            WriteU32(ms, 8u);     // additionalOffsetToIndexSubtable: direkt hinter dem Array-Eintrag
            WriteU16(ms, 1);      // indexFormat
            WriteU16(ms, 17);     // imageFormat
            // The strike's start in CBDT, to which the offsets below are added.
            WriteU32(ms, blOff);  // imageDataOffset im CBDT
            foreach (var o in offsets)
                WriteU32(ms, o);
        }
        return ms.ToArray();
    }

    private static void WriteSbitLineMetrics(MemoryStream ms)
    {
        for (int i = 0; i < 12; i++)
            ms.WriteByte(0);
    }

    // ------------------------------------------------------------- sbix

    private static byte[] BuildSbix(IReadOnlyList<ColorBitmapStrike> strikes, int glyphCount)
    {
        // Strikes are laid out in ascending ppem, whatever order the caller passed.
        var stufenTabellen = strikes.OrderBy(s => s.Ppem).Select(s => BuildSbixStrike(s.Glyphs, glyphCount, s.Ppem)).ToList();
        using var ms = new MemoryStream();
        WriteU16(ms, 1); // version
        WriteU16(ms, 1); // flags: Bit 0 gesetzt
        WriteU32(ms, (uint)stufenTabellen.Count);
        // The header is 8 bytes plus one 4-byte offset per strike, so the first strike starts at 8
        // + 4n, measured from the table start.
        var pos = 8 + 4 * stufenTabellen.Count;
        foreach (var t in stufenTabellen) { WriteU32(ms, (uint)pos); pos += t.Length; }
        foreach (var t in stufenTabellen) ms.Write(t);
        return ms.ToArray();
    }

    private static byte[] BuildSbixStrike(IReadOnlyDictionary<int, ColorBitmapGlyphSpec> glyphs, int glyphCount, int ppem)
    {
        using var ms = new MemoryStream();
        // Safe as a ushort because validation limits ppem to 65535.
        WriteU16(ms, (ushort)ppem);
        WriteU16(ms, 72); // resolution
        // sbix needs an offset for every glyph in the font plus an end marker, not just for the
        // glyphs that carry images.
        var offsets = new uint[glyphCount + 1];
        int baseLate = (int)ms.Position;
        var zeroOffsets = new byte[(glyphCount + 1) * 4];
        // Zeros reserve room for the offset array; the real values are patched in once the block
        // sizes are known.
        ms.Write(zeroOffsets);
        var blocks = new byte[glyphCount][];
        for (int gid = 0; gid < glyphCount; gid++)
        {
            if (glyphs.TryGetValue(gid, out var spec))
            {
                ArgumentNullException.ThrowIfNull(spec.ImageBytes);
                using var block = new MemoryStream();
                // Negative offsets keep their two's-complement bits through the ushort cast.
                WriteU16(block, (ushort)spec.OffsetX);
                WriteU16(block, (ushort)spec.OffsetY);
                // PNG als 'png '-Tag
                block.Write("png "u8);
                block.Write(spec.ImageBytes);
                blocks[gid] = block.ToArray();
            }
            else
            {
                // An empty block gives equal consecutive offsets, marking the glyph as having no
                // image.
                blocks[gid] = Array.Empty<byte>();
            }
        }
        // Offsets are measured from the strike start: glyphCount 3 puts the data at 4 + 16 = 20,
        // and a 100-byte block for glyph 0 gives offsets 20, 120, 120, 120.
        int dataLate = baseLate + (glyphCount + 1) * 4;
        for (int gid = 0; gid < glyphCount; gid++)
        {
            offsets[gid] = (uint)(dataLate);
            dataLate += blocks[gid].Length;
        }
        offsets[glyphCount] = (uint)(dataLate);
        foreach (var t in blocks) ms.Write(t);
        var arr = ms.ToArray();
        // Overwrites the reserved zeros in place; the final array length stays the same.
        for (int i = 0; i < offsets.Length; i++)
            BinaryPrimitives.WriteUInt32BigEndian(arr.AsSpan(baseLate + i * 4, 4), offsets[i]);
        return arr;
    }

    /// <summary>
    /// All table integers are big-endian, as OpenType requires.
    /// </summary>
    private static void WriteU16(Stream s, ushort value)
    {
        Span<byte> b = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(b, value);
        s.Write(b);
    }

    private static void WriteU32(Stream s, uint value)
    {
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(b, value);
        s.Write(b);
    }
}
