/*
 * Builds COLR version 0 and CPAL version 0 table bytes from a map of base glyph ids to layer lists
 * and one or more RGBA palettes, then rebuilds the font with those two tables in place of any
 * existing ones. Both public entry points validate their inputs, build COLR with BuildColr and
 * CPAL with BuildCpalTable, and hand both tables to EncodeWithReplacements. EncodeWithReplacements
 * copies the source font's other in-bounds tables and passes the combined list to SfntWriter.
 * Color components arrive as doubles in the 0 to 1 range and are scaled to bytes when the CPAL
 * records are written.
 */
namespace AlnoTo.Fonts;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using Cff2Charstrings;

/// <summary>
/// Builds COLR v0 / CPAL color tables and writes them into an sfnt font.
/// </summary>
public static class ColorFontEncoder
{
    /// <summary>
    /// A layer with this palette index takes the text's foreground color instead of a CPAL entry,
    /// so it is exempt from the palette range check.
    /// </summary>
    const int ForegroundPaletteIndex = 0xFFFF;

    /// <summary>
    /// Adds COLR and CPAL tables with a single palette to <paramref name="font"/> and returns the rewritten font.
    /// </summary>
    public static byte[] Encode(
        TrueTypeFont font,
        IReadOnlyDictionary<int, IReadOnlyList<ColorGlyphLayer>> layersByBaseGlyph,
        IReadOnlyList<(double R, double G, double B, double A)> palette)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(layersByBaseGlyph);
        ArgumentNullException.ThrowIfNull(palette);
        if (palette.Count == 0)
        {
            throw new ArgumentException($"{nameof(Encode)}: the shared palette must contain at least one entry.", nameof(palette));
        }

        if (layersByBaseGlyph.Count == 0)
        {
            throw new ArgumentException($"{nameof(Encode)}: at least one base glyph must have color layers.", nameof(layersByBaseGlyph));
        }

        // Passing COLR and CPAL as replacements drops any COLR or CPAL the source font already
        // had, so encoding an already colored font overwrites its color data.
        byte[] colr = BuildColr(layersByBaseGlyph);
        byte[] cpal = BuildCpalTable(palette);
        byte[] container = EncodeWithReplacements(
            font,
            new (string Tag, byte[] Data)[] { (TrueTypeFont.ColrTag, colr), (TrueTypeFont.CpalTag, cpal) });
        return container;
    }

    /// <summary>
    /// Adds COLR and CPAL tables with several palettes of equal size (the first one is the default)
    /// to <paramref name="font"/> and returns the rewritten font.
    /// </summary>
    public static byte[] EncodeWithPalettes(
        TrueTypeFont font,
        IReadOnlyDictionary<int, IReadOnlyList<ColorGlyphLayer>> layersByBaseGlyph,
        IReadOnlyList<IReadOnlyList<(double R, double G, double B, double A)>> palettes)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(layersByBaseGlyph);
        ArgumentNullException.ThrowIfNull(palettes);

        // Rejects an empty palette list, an empty first palette, any null palette, and any palette
        // whose size differs from the first. For example, sizes 4, 4, 3 throw.
        if (palettes.Count == 0 || palettes[0].Count == 0 || palettes.Any(p => p == null || p.Count != palettes[0].Count))
        {
            throw new ArgumentException($"{nameof(EncodeWithPalettes)}: all palettes must have matching non-empty entry counts.", nameof(palettes));
        }

        if (layersByBaseGlyph.Count == 0)
        {
            throw new ArgumentException($"{nameof(EncodeWithPalettes)}: at least one base glyph must have color layers.", nameof(layersByBaseGlyph));
        }

        // Example with four entries per palette: index 3 passes, index 4 throws, and 0xFFFF passes
        // because it means the foreground color.
        int entriesPerPalette = palettes[0].Count;
        foreach (ColorGlyphLayer layer in layersByBaseGlyph.Values.SelectMany(layers => layers))
        {
            if (layer.PaletteIndex != ForegroundPaletteIndex && layer.PaletteIndex >= entriesPerPalette)
            {
                throw new ArgumentException($"{nameof(EncodeWithPalettes)}: layer PaletteIndex {layer.PaletteIndex} out of range for palette entry count {entriesPerPalette}.", nameof(layersByBaseGlyph));
            }
        }

        byte[] colr = BuildColr(layersByBaseGlyph);
        byte[] cpal = BuildCpalTable(palettes);
        byte[] container = EncodeWithReplacements(
            font,
            new (string Tag, byte[] Data)[] { (TrueTypeFont.ColrTag, colr), (TrueTypeFont.CpalTag, cpal) });
        return container;
    }

    /// <summary>
    /// Keeps the source sfnt version as read, unlike EncodeWithReplacements, which forces any
    /// version other than 'OTTO' to 0x00010000.
    /// </summary>
    internal static byte[] EncodeExcludingTables(TrueTypeFont font, IReadOnlyCollection<string> excludedTags)
    {
        List<(string Tag, byte[] Data)> tables = TableHelpers.ReadSortedTables(font.Bytes.Span, out uint version)
            .Where(table => !excludedTags.Contains(table.Item1))
            .ToList();
        return SfntWriter.Write(version, tables);
    }

    internal static byte[] EncodeWithReplacements(TrueTypeFont font, IReadOnlyList<(string Tag, byte[] Data)> replacements)
    {
        ArgumentNullException.ThrowIfNull(font);
        // Any source table whose tag appears among the replacements is skipped, so only the
        // replacement's data reaches the output.
        HashSet<string> replaced = new HashSet<string>(replacements.Select(r => r.Tag));
        List<(string Tag, byte[] Data)> tables = new List<(string Tag, byte[] Data)>();

        foreach (string tag in font.TableTags)
        {
            if (replaced.Contains(tag))
            {
                continue;
            }

            // Tables with no directory entry, a negative offset or a negative length are dropped
            // from the output rather than failing the encode.
            if (!font.TryGetTable(tag, out int offset, out int length) || offset < 0 || length < 0)
            {
                continue;
            }

            // A table whose directory entry runs past the end of the font bytes is also silently
            // dropped.
            if (offset + length > font.Bytes.Length)
            {
                continue;
            }

            tables.Add((tag, font.Bytes.Span.Slice(offset, length).ToArray()));
        }

        tables.AddRange(replacements);

        // Keep the CFF flavor ('OTTO'); every other source is written as TrueType.
        uint scalerType = font.Bytes.Length >= 4
            ? BinaryPrimitives.ReadUInt32BigEndian(font.Bytes.Span)
            : 0x00010000u;
        if (scalerType != 0x4F54544Fu)
        {
            scalerType = 0x00010000u;
        }

        return SfntWriter.Write(scalerType, tables);
    }

    static byte[] BuildColr(IReadOnlyDictionary<int, IReadOnlyList<ColorGlyphLayer>> layersByBaseGlyph)
    {
        // Base glyphs with no layers are left out, and the remaining records are ordered by
        // ascending glyph id, which COLR requires because readers binary-search the base glyph
        // records.
        List<KeyValuePair<int, IReadOnlyList<ColorGlyphLayer>>> layerGroups = layersByBaseGlyph
            .Where(pair => pair.Value.Count > 0)
            .OrderBy(pair => pair.Key)
            .ToList();

        int baseCount = layerGroups.Count;
        int totalLayers = layerGroups.Sum(pair => pair.Value.Count);

        // v0 layer records: glyphId(2) + paletteIndex(2).
        int baseRecordStart = 14;
        int layerRecordStart = baseRecordStart + (baseCount * 6);

        // Example: two base glyphs with 3 and 1 layers give layerRecordStart = 14 + 2*6 = 26 and a
        // table length of 26 + 4*4 = 42 bytes.
        byte[] bytes = new byte[layerRecordStart + (totalLayers * 4)];

        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(0), 0);
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(2), (ushort)baseCount);
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(4), (uint)baseRecordStart);
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(8), (uint)layerRecordStart);
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(12), (ushort)totalLayers);

        int baseOffset = baseRecordStart;
        int layerOffset = layerRecordStart;
        // Running index into the shared layer array. In the example above the first glyph starts
        // at layer 0 and the second at layer 3, so each glyph's layers are contiguous and in list
        // order.
        int firstLayerIndex = 0;
        foreach ((int gid, IReadOnlyList<ColorGlyphLayer> layers) in layerGroups)
        {
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(baseOffset), (ushort)gid);
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(baseOffset + 2), (ushort)firstLayerIndex);
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(baseOffset + 4), (ushort)layers.Count);
            baseOffset += 6;

            foreach (ColorGlyphLayer layer in layers)
            {
                BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(layerOffset), (ushort)layer.GlyphId);
                BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(layerOffset + 2), (ushort)layer.PaletteIndex);
                layerOffset += 4;
            }

            firstLayerIndex += layers.Count;
        }

        return bytes;
    }

    internal static byte[] BuildCpalTable(IReadOnlyList<(double R, double G, double B, double A)> palette)
    {
        // Wraps the single palette as a one-palette list so both entry points share the CPAL
        // layout code.
        return BuildCpalTable(new[] { palette });
    }

    internal static byte[] BuildCpalTable(
        IReadOnlyList<IReadOnlyList<(double R, double G, double B, double A)>> palettes
    ) {
        // Assumes at least one palette and equal sizes. The public callers check this before
        // calling.
        int entriesPerPalette = palettes[0].Count;
        int paletteCount = palettes.Count;
        int total = paletteCount * entriesPerPalette;

        // The 12-byte header holds version(2), entries per palette(2), palette count(2), color
        // record count(2) and color records offset(4). It is followed by one 2-byte first-record
        // index per palette. Example: 2 palettes of 3 entries give a records offset of 16, 6
        // records, a total length of 40, and indices 0 and 3.
        int paletteOffset = 12 + (paletteCount * 2);
        int length = paletteOffset + (total * 4);
        byte[] bytes = new byte[length];

        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(0), 0);
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(2), (ushort)entriesPerPalette);
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(4), (ushort)paletteCount);
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(6), (ushort)total);
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(8), (uint)paletteOffset);

        int entryOffset = paletteOffset;
        for (int paletteIndex = 0; paletteIndex < paletteCount; paletteIndex += 1)
        {
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(12 + paletteIndex * 2), (ushort)(paletteIndex * entriesPerPalette));
            foreach ((double R, double G, double B, double A) in palettes[paletteIndex])
            {
                // CPAL color records are stored in blue, green, red, alpha byte order, so the
                // tuple fields are written out of order on purpose.
                bytes[entryOffset] = ToByte(B);
                bytes[entryOffset + 1] = ToByte(G);
                bytes[entryOffset + 2] = ToByte(R);
                bytes[entryOffset + 3] = ToByte(A);
                entryOffset += 4;
            }
        }

        return bytes;
    }

    static byte ToByte(double value)
    {
        // Scales 0 to 1 into 0 to 255. Math.Round rounds midpoints to the even value, so 0.5 gives
        // 127.5 and then 128. Out-of-range input is clamped: 1.2 gives 306 and then 255, and -0.1
        // gives -26 and then 0.
        return (byte)Math.Clamp((int)Math.Round(value * 255d), 0, 255);
    }
}

/// <summary>
/// One COLR v0 layer record in base-glyph layer-vector order.
/// </summary>
/// <param name="GlyphId">Layer glyph id.</param>
/// <param name="PaletteIndex">Palette/CPAL entry index, or 0xFFFF for the foreground color.</param>
public readonly record struct ColorGlyphLayer(int GlyphId, int PaletteIndex);
