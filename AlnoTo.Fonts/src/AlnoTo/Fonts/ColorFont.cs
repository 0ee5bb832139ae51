/*
 * Reads color glyph data from a parsed font's COLR and CPAL tables, straight from the font's raw
 * bytes, using big-endian reads at fixed header offsets. Layers binary-searches the COLR base
 * glyph records for one glyph and gives each of its layer records a color from a CPAL palette.
 * Palettes decodes every palette, and RawLayers maps each base glyph record to its layer records
 * without looking up colors. All three share ReadPaletteCore and the two byte readers. Each one
 * catches the exceptions thrown by out-of-bounds reads in malformed tables and returns whatever it
 * had collected by then.
 */
using System.Buffers.Binary;

namespace AlnoTo.Fonts;

public static class ColorFont
{
    public static bool IsColor(TrueTypeFont font)
    {
        System.ArgumentNullException.ThrowIfNull(font);
        // Both tables must be present with non-negative offsets, so a font with COLR but no CPAL
        // does not count as color.
        return font.TryGetTable("COLR", out int colrOffset, out _) && colrOffset >= 0
            && font.TryGetTable("CPAL", out int cpalOffset, out _) && cpalOffset >= 0;
    }

    public static bool IsColor(System.ReadOnlyMemory<byte> fontBytes) => IsColor(TrueTypeFont.Parse(fontBytes));

    public static System.Collections.Generic.IReadOnlyList<ColorLayer> Layers(TrueTypeFont font, int glyphId, int paletteIndex = 0)
    {
        System.ArgumentNullException.ThrowIfNull(font);

        List<ColorLayer> result = [];
        // A missing COLR or CPAL table gives an empty list rather than an exception.
        if (!font.TryGetTable("COLR", out int colrOffset, out int colrLength) || colrOffset < 0)
        {
            return result;
        }

        if (!font.TryGetTable("CPAL", out int cpalOffset, out _) || cpalOffset < 0)
        {
            return result;
        }

        System.ReadOnlySpan<byte> data = font.Bytes.Span;
        try
        {
            // The value at COLR offset 2 serves as the count of base glyph records, and the two
            // 32-bit offsets are relative to the table start. An offset above int.MaxValue becomes
            // negative after the cast, so the later slice throws and the catch below handles it.
            ushort version = ReadUInt16(data, colrOffset + 2);
            int baseGlyphRecordsOffset = colrOffset + (int)ReadUInt32(data, colrOffset + 4);
            int layerRecordsOffset = colrOffset + (int)ReadUInt32(data, colrOffset + 8);
            ushort numLayerRecords = ReadUInt16(data, colrOffset + 12);
            // The palette is decoded once, before the search, and ReadPaletteCore falls back to
            // palette 0 for an out-of-range index.
            ColorLayer[]? palette = ReadPaletteCore(data, cpalOffset, paletteIndex);
            if (palette is null)
            {
                return result;
            }

            // Binary search that relies on the base glyph records being sorted by glyph id, 6
            // bytes each. Example with 7 records and the target at index 5: mid 3 (offset base+18)
            // is smaller, so low becomes 4; mid 5 matches.
            int low = 0;
            int high = version - 1;
            int firstLayer = -1;
            int layerCount = 0;
            while (low <= high)
            {
                int mid = (low + high) / 2;
                int recordOffset = baseGlyphRecordsOffset + (mid * 6);
                ushort candidate = ReadUInt16(data, recordOffset);
                if (candidate == glyphId)
                {
                    firstLayer = ReadUInt16(data, recordOffset + 2);
                    layerCount = ReadUInt16(data, recordOffset + 4);
                    break;
                }

                if (candidate < glyphId)
                {
                    low = mid + 1;
                }
                else
                {
                    high = mid - 1;
                }
            }

            // A glyph with no base record returns an empty list.
            if (firstLayer < 0)
            {
                return result;
            }

            // Capping at numLayerRecords cuts short a record that claims more layers than the
            // layer array holds.
            for (int i = 0; i < layerCount && firstLayer + i < numLayerRecords; i++)
            {
                int recordOffset = layerRecordsOffset + ((firstLayer + i) * 4);
                ushort layerGlyphId = ReadUInt16(data, recordOffset);
                ushort paletteEntry = ReadUInt16(data, recordOffset + 2);
                // Entry 0xFFFF (the COLR foreground-color marker), or an index past the palette,
                // becomes opaque black. Otherwise the palette color is copied with its placeholder
                // GlyphId replaced by the layer's glyph.
                ColorLayer layer = paletteEntry != 0xFFFF && paletteEntry < palette.Length
                    ? palette[paletteEntry] with { GlyphId = layerGlyphId }
                    : new ColorLayer(layerGlyphId, 0, 0, 0, 1);
                result.Add(layer);
            }
        }
        catch (System.Exception ex) when (ex is System.ArgumentException or System.IndexOutOfRangeException or System.InvalidOperationException)
        {
        }

        // If a read threw partway through the loop, this holds only the layers added before the
        // failure.
        return result;
    }

    public static System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<(double R, double G, double B, double A)>> Palettes(TrueTypeFont font)
    {
        List<System.Collections.Generic.IReadOnlyList<(double R, double G, double B, double A)>> result = [];
        if (!font.TryGetTable("CPAL", out int cpalOffset, out _) || cpalOffset < 0)
        {
            return result;
        }

        System.ReadOnlySpan<byte> data = font.Bytes.Span;
        try
        {
            // The palette count sits at CPAL offset 4, and each palette is decoded separately.
            ushort paletteCount = ReadUInt16(data, cpalOffset + 4);
            for (int i = 0; i < paletteCount; i++)
            {
                ColorLayer[]? palette = ReadPaletteCore(data, cpalOffset, i);
                if (palette is not null)
                {
                    // Keeps only the four channels and drops the placeholder GlyphId.
                    result.Add([.. palette.Select(static c => (c.R, c.G, c.B, c.Alpha))]);
                }
            }
        }
        catch (System.Exception ex) when (ex is System.ArgumentException or System.IndexOutOfRangeException)
        {
        }

        return result;
    }

    public static System.Collections.Generic.IReadOnlyDictionary<int, System.Collections.Generic.IReadOnlyList<ColorGlyphLayer>> RawLayers(TrueTypeFont font)
    {
        Dictionary<int, System.Collections.Generic.IReadOnlyList<ColorGlyphLayer>> result = [];
        if (!font.TryGetTable("COLR", out int colrOffset, out _) || colrOffset < 0)
        {
            return result;
        }

        System.ReadOnlySpan<byte> data = font.Bytes.Span;
        try
        {
            ushort version = ReadUInt16(data, colrOffset + 2);
            int baseGlyphRecordsOffset = colrOffset + (int)ReadUInt32(data, colrOffset + 4);
            int layerRecordsOffset = colrOffset + (int)ReadUInt32(data, colrOffset + 8);
            ushort numLayerRecords = ReadUInt16(data, colrOffset + 12);
            // Walks every record in stored order with no sorting assumption. A repeated glyph id
            // overwrites the earlier entry.
            for (int i = 0; i < version; i++)
            {
                int recordOffset = baseGlyphRecordsOffset + (i * 6);
                ushort glyphId = ReadUInt16(data, recordOffset);
                ushort firstLayer = ReadUInt16(data, recordOffset + 2);
                ushort layerCount = ReadUInt16(data, recordOffset + 4);
                List<ColorGlyphLayer> layers = [];
                for (int j = 0; j < layerCount && firstLayer + j < numLayerRecords; j++)
                {
                    int layerOffset = layerRecordsOffset + ((firstLayer + j) * 4);
                    // Stores the glyph id and palette index exactly as read, so 0xFFFF is left
                    // unresolved.
                    layers.Add(new ColorGlyphLayer(ReadUInt16(data, layerOffset), ReadUInt16(data, layerOffset + 2)));
                }
                result[glyphId] = layers;
            }
        }
        catch (System.Exception ex) when (ex is System.ArgumentException or System.IndexOutOfRangeException)
        {
        }

        return result;
    }

    internal static ColorLayer[]? ReadPalette(System.ReadOnlySpan<byte> data, int cpalOffset, int paletteIndex) =>
        ReadPaletteCore(data, cpalOffset, paletteIndex);

    private static ColorLayer[]? ReadPaletteCore(System.ReadOnlySpan<byte> data, int cpalOffset, int paletteIndex)
    {
        // CPAL header fields: entries per palette at offset 2, palette count at 4, color record
        // array offset at 8, and the per-palette start indices from 12, two bytes each.
        ushort paletteEntries = ReadUInt16(data, cpalOffset + 2);
        ushort paletteCount = ReadUInt16(data, cpalOffset + 4);
        int colorRecordsOffset = cpalOffset + (int)ReadUInt32(data, cpalOffset + 8);
        if (paletteIndex < 0 || paletteIndex >= paletteCount)
        {
            paletteIndex = 0;
        }
        // Index of this palette's first color record within the shared color record array.
        ushort startIndex = ReadUInt16(data, cpalOffset + 12 + (paletteIndex * 2));
        ColorLayer[] result = new ColorLayer[paletteEntries];
        for (int i = 0; i < paletteEntries; i++)
        {
            // Each record is 4 bytes in blue, green, red, alpha order. Every byte is divided by
            // 255, so 255 becomes 1.0 and 51 becomes 0.2.
            int recordOffset = colorRecordsOffset + ((startIndex + i) * 4);
            double blue = data[recordOffset];
            double green = data[recordOffset + 1];
            double red = data[recordOffset + 2];
            double alpha = data[recordOffset + 3];
            result[i] = new ColorLayer(0, red / 255.0, green / 255.0, blue / 255.0, alpha / 255.0);
        }
        return result;
    }

    /// <summary>
    /// Slicing past the span, or leaving fewer than 2 bytes, throws ArgumentOutOfRangeException,
    /// which the callers' ArgumentException filters catch.
    /// </summary>
    private static ushort ReadUInt16(System.ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt16BigEndian(data[offset..]);

    private static uint ReadUInt32(System.ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt32BigEndian(data[offset..]);
}

/// <summary>
/// Serves both as a decoded palette color, with GlyphId 0, and as a resolved layer carrying its
/// glyph.
/// </summary>
public readonly record struct ColorLayer(int GlyphId, double R, double G, double B, double Alpha);

public sealed record ColorFontDesign(System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<(double R, double G, double B, double A)>> Palettes, System.Collections.Generic.IReadOnlyDictionary<int, System.Collections.Generic.IReadOnlyList<ColorGlyphLayer>> Layers, System.Collections.Generic.IReadOnlyDictionary<int, System.Collections.Generic.IReadOnlyList<ColorV1LayerSpec>> PaintLayers, System.Collections.Generic.IReadOnlyList<ColorSvgDocumentSpec> SvgDocuments, ColorBitmapKind BitmapKind, System.Collections.Generic.IReadOnlyList<ColorBitmapStrike> BitmapStrikes)
{
    /// <summary>
    /// Shared instance with every collection empty and no bitmap kind.
    /// </summary>
    public static ColorFontDesign Empty { get; } = new([], new Dictionary<int, System.Collections.Generic.IReadOnlyList<ColorGlyphLayer>>(), new Dictionary<int, System.Collections.Generic.IReadOnlyList<ColorV1LayerSpec>>(), System.Array.Empty<ColorSvgDocumentSpec>(), ColorBitmapKind.None, System.Array.Empty<ColorBitmapStrike>());
}
