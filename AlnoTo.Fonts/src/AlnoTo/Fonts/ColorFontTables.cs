/*
 * Builds COLR version 0 and CPAL tables from layer maps and palettes and puts them into a font's
 * sfnt bytes. Encode and EncodeWithPalettes check their input, write the tables with BuildColr and
 * BuildCpal, and pass them to ReplaceTables. ReplaceTables copies every other table that lies in
 * range and appends the new ones. WithoutTables instead drops tables by tag; ColorFontEditor.Write
 * calls it before re-encoding. All numbers are written big-endian.
 */
using System.Buffers.Binary;

namespace AlnoTo.Fonts;

/// <summary>Eine Farbebene eines Basis-Glyphs in einer COLR-Karte.</summary>
/// <param name="GlyphId">Glyph, der als Ebene gezeichnet wird.</param>
/// <param name="PaletteIndex">Palettenindex; 0xFFFF steht für die aktuelle Textfarbe.</param>
public readonly record struct ColorGlyphLayer(int GlyphId, int PaletteIndex);

/// <summary>
/// Schreibt die Farbtabellen COLR (Version 0) und CPAL in eine Schrift; die übrigen
/// Tabellen bleiben erhalten.
/// </summary>
public static class ColorFontEncoder
{
    /// <summary>
    /// Setzt COLR und CPAL neu; Farbtabellen, die nicht hierher gehören (SVG, CBDT, sbix ...),
    /// bleiben unverändert.
    /// </summary>
    /// <param name="layersByBaseGlyph">Basis-Glyph-ID → Ebenen (unten nach oben).</param>
    /// <param name="palette">Farbwerte in [0,1] je Eintrag (Rot, Grün, Blau, Alpha).</param>
    public static byte[] Encode(TrueTypeFont font,
        IReadOnlyDictionary<int, IReadOnlyList<ColorGlyphLayer>> layersByBaseGlyph,
        IReadOnlyList<(double Red, double Green, double Blue, double Alpha)> palette)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(layersByBaseGlyph);
        ArgumentNullException.ThrowIfNull(palette);
        // Encode does not compare palette indices with the palette length; only EncodeWithPalettes
        // does.
        if (palette.Count == 0)
            throw new ArgumentException("Die Palette darf nicht leer sein.", nameof(palette));
        if (layersByBaseGlyph.Count == 0)
            throw new ArgumentException("Mindestens ein Basis-Glyph mit Ebenen wird gebraucht.", nameof(layersByBaseGlyph));

        var colr = BuildColr(layersByBaseGlyph);
        var cpal = BuildCpal(palette);

        return ReplaceTables(font, [("COLR", colr), ("CPAL", cpal)]);
    }

    /// <summary>
    /// Wie <see cref="Encode"/>, aber mit mehreren Paletten: jede Palette eine eigene Zeile,
    /// alle gleich lang. Zeile 0 gilt, wenn kein Programm wählt.
    /// </summary>
    public static byte[] EncodeWithPalettes(TrueTypeFont font,
        IReadOnlyDictionary<int, IReadOnlyList<ColorGlyphLayer>> layersByBaseGlyph,
        IReadOnlyList<IReadOnlyList<(double Red, double Green, double Blue, double Alpha)>> palettes)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(layersByBaseGlyph);
        ArgumentNullException.ThrowIfNull(palettes);
        // Every row must match row 0 in length, because CPAL stores one shared entry count and
        // BuildCpal sizes every row from palettes[0].
        if (palettes.Count == 0 || palettes[0].Count == 0
            || palettes.Any(p => p == null || p.Count != palettes[0].Count))
            throw new ArgumentException("Mindestens eine Palette, und alle gleich lang und nicht leer.",
                nameof(palettes));
        if (layersByBaseGlyph.Count == 0)
            throw new ArgumentException("Mindestens ein Basis-Glyph mit Ebenen wird gebraucht.",
                nameof(layersByBaseGlyph));

        // 0xFFFF stands for the current text color and is exempt; any other index must lie inside
        // a row, so with 4 entries index 4 throws.
        foreach (var layer in layersByBaseGlyph.Values.SelectMany(v => v).Where(l => l.PaletteIndex != 0xFFFF))
            if (layer.PaletteIndex >= palettes[0].Count)
                throw new ArgumentException(
                    $"Der Palettenindex {layer.PaletteIndex} liegt jenseits der Palette ({palettes[0].Count} Eintraege).",
                    nameof(layersByBaseGlyph));

        return ReplaceTables(font, [("COLR", BuildColr(layersByBaseGlyph)), ("CPAL", BuildCpal(palettes))]);
    }

    /// <summary>Alle Tabellen außer den genannten, wie sie die Schrift heute trägt.</summary>
    internal static byte[] WithoutTables(TrueTypeFont font, IReadOnlyCollection<string> tags)
    {
        // The sfnt version that SfntTables.Read reports is reused as it is, unlike ReplaceTables,
        // which normalizes the version.
        var kept = SfntTables.Read(font.Bytes.Span, out var version)
            .Where(t => !tags.Contains(t.Tag))
            .ToList();
        return SfntWriter.Write(version, kept);
    }

    /// <summary>
    /// Rebuilds the font from its table directory: tags being replaced are dropped, tags whose
    /// offset and length fall outside the font bytes are skipped, the rest are copied byte for
    /// byte, and the replacements are appended after them.
    /// </summary>
    internal static byte[] ReplaceTables(TrueTypeFont font, params IReadOnlyList<(string Tag, byte[] Data)> replacements)
    {
        ArgumentNullException.ThrowIfNull(font);
        var replaced = new HashSet<string>(replacements.Select(r => r.Tag));
        var kept = new List<(string Tag, byte[] Data)>();
        foreach (var tag in font.TableTags)
        {
            if (replaced.Contains(tag) || !font.TryGetTable(tag, out var offset, out var length))
                continue;
            if (offset < 0 || length < 0 || offset + length > font.Bytes.Length)
                continue;
            kept.Add((tag, font.Bytes.Span.Slice(offset, length).ToArray()));
        }
        kept.AddRange(replacements);
        // A font shorter than four bytes, or any version other than 0x4F54544F, is written with
        // 0x00010000.
        var version = font.Bytes.Length >= 4 ? BinaryPrimitives.ReadUInt32BigEndian(font.Bytes.Span) : 0x00010000;
        if (version != 0x4F54544F)
            version = 0x00010000;
        return SfntWriter.Write(version, kept);
    }

    /// <summary>
    /// Base-glyph records are sorted by glyph ID, and each glyph's layers are laid out contiguously
    /// in that order, so a record's first-layer index is the running sum of the earlier layer
    /// counts.
    /// </summary>
    private static byte[] BuildColr(IReadOnlyDictionary<int, IReadOnlyList<ColorGlyphLayer>> layersByBaseGlyph)
    {
        var baseGlyphs = layersByBaseGlyph.Where(kv => kv.Value.Count > 0)
            .OrderBy(kv => kv.Key).ToList();
        var number = baseGlyphs.Count;
        var total = baseGlyphs.Sum(kv => kv.Value.Count);
        const int headerSize = 14;
        // Example: two base glyphs with 3 and 2 layers give layersOffset 14 + 2*6 = 26 and a 26 +
        // 5*4 = 46-byte table, with first-layer indices 0 and 3.
        var layersOffset = headerSize + number * 6;
        var data = new byte[layersOffset + total * 4];
        // The 14-byte header holds version, record count, record offset, layer offset and layer
        // count, in that order.
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(0), 0); // version 0
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(2), (ushort)number);
        BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(4), headerSize);
        BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(8), (uint)layersOffset);
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(12), (ushort)total);

        int recordOffset = headerSize, layerOffset = layersOffset, first = 0;
        foreach (var (baseGlyph, layers) in baseGlyphs)
        {
            BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(recordOffset), (ushort)baseGlyph);
            BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(recordOffset + 2), (ushort)first);
            BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(recordOffset + 4), (ushort)layers.Count);
            recordOffset += 6;
            foreach (var layer in layers)
            {
                BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(layerOffset), (ushort)layer.GlyphId);
                BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(layerOffset + 2), (ushort)layer.PaletteIndex);
                layerOffset += 4;
            }
            first += layers.Count;
        }
        return data;
    }

    internal static byte[] BuildCpal(IReadOnlyList<(double Red, double Green, double Blue, double Alpha)> palette)
        => BuildCpal([palette]);

    /// <summary>
    /// Each palette is a row of count color records laid end to end, so a palette's index entry is
    /// p * count.
    /// </summary>
    internal static byte[] BuildCpal(
        IReadOnlyList<IReadOnlyList<(double Red, double Green, double Blue, double Alpha)>> palettes)
    {
        var count = palettes[0].Count;
        var numPalettes = palettes.Count;
        // Example: two palettes of 3 colors put the records at 12 + 2*2 = 16 and give a 16 + 2*3*4
        // = 40-byte table with palette indices 0 and 3.
        var colorRecordsOffset = 12 + numPalettes * 2;
        var data = new byte[colorRecordsOffset + numPalettes * count * 4];
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(0), 0); // version 0
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(2), (ushort)count);
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(4), (ushort)numPalettes);
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(6), (ushort)(numPalettes * count));
        BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(8), (uint)colorRecordsOffset);
        var offset = colorRecordsOffset;
        for (var p = 0; p < numPalettes; p++)
        {
            BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(12 + p * 2), (ushort)(p * count));
            foreach (var (red, green, blue, alpha) in palettes[p])
            {
                // CPAL color records are stored as blue, green, red, alpha, not in the tuple's
                // order.
                data[offset] = ToByte(blue);
                data[offset + 1] = ToByte(green);
                data[offset + 2] = ToByte(red);
                data[offset + 3] = ToByte(alpha);
                offset += 4;
            }
        }
        return data;
    }

    /// <summary>
    /// Scales [0,1] to 0..255 with Math.Round's default to-even rounding, so 0.5 gives 127.5 and
    /// then 128; values outside the range are clamped, so -0.2 gives 0 and 1.3 gives 255.
    /// </summary>
    private static byte ToByte(double v) => (byte)Math.Clamp((int)Math.Round(v * 255), 0, 255);
}
