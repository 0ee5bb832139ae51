/*
 * Reads COLRv0 colour data straight from a parsed font's raw big-endian bytes, finding the COLR
 * and CPAL tables through offsets from TrueTypeFont.TryGetTable. Layers resolves one base glyph's
 * layers to RGBA colours, Palettes lists every CPAL palette, and RawLayers returns unresolved
 * layer records for all base glyphs. All three share ReadPalette and the U16/U32 readers.
 * Truncated or malformed tables surface as argument or index exceptions, which each public reader
 * catches before returning whatever it had collected so far.
 */
namespace AlnoTo.Fonts;

/// <summary>Detects COLRv0 colour fonts.</summary>
public static class ColorFont
{
    /// <summary>True iff the font carries both COLR and CPAL tables.</summary>
    public static bool IsColor(TrueTypeFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        // A table counts as present only when the lookup succeeds and reports a non-negative
        // offset, and CPAL is looked up only if COLR passed.
        return font.TryGetTable("COLR", out int c, out _) && c >= 0
            && font.TryGetTable("CPAL", out int p, out _) && p >= 0;
    }

    /// <summary>True iff the given bytes are a COLRv0 colour font.</summary>
    public static bool IsColor(ReadOnlyMemory<byte> fontBytes) => IsColor(TrueTypeFont.Parse(fontBytes));

    /// <summary>Resolved colour layers for a base glyph using the given palette
    /// index (0 = first palette).</summary>
    public static IReadOnlyList<ColorLayer> Layers(TrueTypeFont font, int glyphId, int paletteIndex = 0)
    {
        ArgumentNullException.ThrowIfNull(font);
        var result = new List<ColorLayer>();
        if (!font.TryGetTable("COLR", out int colr, out _) || colr < 0
            || !font.TryGetTable("CPAL", out int cpal, out _) || cpal < 0)
        {
            return result;
        }

        ReadOnlySpan<byte> d = font.Bytes.Span;
        try
        {
            // COLR v0 header: base record count at +2, base record array offset at +4, layer
            // record array offset at +8 and layer count at +12, with offsets relative to the table
            // start.
            ushort numBase = U16(d, colr + 2);
            int baseGlyphArr = colr + (int)U32(d, colr + 4);
            int layerArr = colr + (int)U32(d, colr + 8);
            ushort numLayers = U16(d, colr + 12);
            // An out-of-range paletteIndex falls back to palette 0 inside ReadPalette rather than
            // failing.
            ColorLayer[]? palette = ReadPalette(d, cpal, paletteIndex);
            if (palette is null)
            {
                return result;
            }

            // Binary-search the sorted BaseGlyphRecord array.
            int lo = 0, hi = numBase - 1, first = -1, count = 0;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                // Each BaseGlyphRecord is 6 bytes (glyph ID, first layer index, layer count), so
                // record 3 starts 18 bytes into the array; the search relies on the records being
                // sorted by glyph ID.
                int rec = baseGlyphArr + (mid * 6);
                ushort id = U16(d, rec);
                if (id == glyphId)
                {
                    first = U16(d, rec + 2);
                    count = U16(d, rec + 4);
                    break;
                }

                if (id < glyphId)
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid - 1;
                }
            }

            // first stays -1 only when no record matches, so a glyph without colour layers yields
            // an empty list.
            if (first < 0)
            {
                return result;
            }

            // The numLayers bound stops a record whose range runs past the layer array: with first
            // 10, count 5 and numLayers 12, only layers 10 and 11 are read.
            for (int i = 0; i < count && first + i < numLayers; i++)
            {
                int lrec = layerArr + ((first + i) * 4);
                ushort layerGlyph = U16(d, lrec);
                ushort paletteEntry = U16(d, lrec + 2);
                // Palette entry 0xFFFF, and any index past the palette's end, become opaque black
                // (0,0,0,1); otherwise the palette colour is copied with its glyph ID replaced by
                // the layer glyph.
                result.Add(paletteEntry == 0xFFFF || paletteEntry >= palette.Length
                    ? new(layerGlyph, 0, 0, 0, 1)
                    : palette[paletteEntry] with { GlyphId = layerGlyph });
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or InvalidOperationException)
        {
        }

        return result;
    }

    /// <summary>All CPAL palettes, each as a list of normalized RGBA 0..1.</summary>
    public static IReadOnlyList<IReadOnlyList<(double R, double G, double B, double A)>> Palettes(TrueTypeFont font)
    {
        var result = new List<IReadOnlyList<(double R, double G, double B, double A)>>();
        if (!font.TryGetTable("CPAL", out int cpal, out _) || cpal < 0)
        {
            return result;
        }

        ReadOnlySpan<byte> d = font.Bytes.Span;
        try
        {
            // Every index from 0 to numPalettes-1 is in range, so ReadPalette's fallback to
            // palette 0 is not triggered here.
            ushort numPalettes = U16(d, cpal + 4);
            for (int p = 0; p < numPalettes; p++)
            {
                ColorLayer[]? palette = ReadPalette(d, cpal, p);
                if (palette is not null)
                {
                    result.Add(palette.Select(c => (c.R, c.G, c.B, c.A)).ToList());
                }
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException)
        {
        }

        return result;
    }

    /// <summary>Parses COLR base-glyph layer records without resolving
    /// palette colours.</summary>
    public static IReadOnlyDictionary<int, IReadOnlyList<ColorGlyphLayer>> RawLayers(TrueTypeFont font)
    {
        var result = new Dictionary<int, IReadOnlyList<ColorGlyphLayer>>();
        if (!font.TryGetTable("COLR", out int colr, out _) || colr < 0)
        {
            return result;
        }

        ReadOnlySpan<byte> d = font.Bytes.Span;
        try
        {
            ushort numBase = U16(d, colr + 2);
            int baseGlyphArr = colr + (int)U32(d, colr + 4);
            int layerArr = colr + (int)U32(d, colr + 8);
            ushort numLayers = U16(d, colr + 12);

            for (int b = 0; b < numBase; b++)
            {
                int rec = baseGlyphArr + (b * 6);
                ushort glyphId = U16(d, rec);
                ushort first = U16(d, rec + 2);
                ushort count = U16(d, rec + 4);
                var layers = new List<ColorGlyphLayer>();
                for (int i = 0; i < count && first + i < numLayers; i++)
                {
                    int lrec = layerArr + ((first + i) * 4);
                    layers.Add(new(U16(d, lrec), U16(d, lrec + 2)));
                }

                // A repeated base glyph ID overwrites the earlier entry, so the last record wins;
                // layer values stay as raw glyph ID and palette index.
                result[glyphId] = layers;
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException)
        {
        }

        return result;
    }

    /// <summary>
    /// Delegates unchanged to ReadPalette so other code in the assembly can reach it.
    /// </summary>
    internal static ColorLayer[]? ReadPaletteV1(ReadOnlySpan<byte> d, int cpal, int paletteIndex)
        => ReadPalette(d, cpal, paletteIndex);

    private static ColorLayer[]? ReadPalette(ReadOnlySpan<byte> d, int cpal, int paletteIndex)
    {
        ushort numEntries = U16(d, cpal + 2);
        ushort numPalettes = U16(d, cpal + 4);
        // CPAL header: entries per palette at +2, palette count at +4 and colour record array
        // offset at +8, then one 16-bit first-record index per palette starting at +12.
        int colorArr = cpal + (int)U32(d, cpal + 8);
        if (paletteIndex < 0 || paletteIndex >= numPalettes)
        {
            paletteIndex = 0;
        }

        ushort firstIdx = U16(d, cpal + 12 + (paletteIndex * 2));
        var layers = new ColorLayer[numEntries];
        for (int c = 0; c < numEntries; c++)
        {
            // Each colour record is 4 bytes in B, G, R, A order, so bytes 00 80 FF FF give R 1, G
            // 128/255 ≈ 0.502, B 0 and A 1; glyph ID 0 is only a placeholder that Layers replaces.
            int e = colorArr + ((firstIdx + c) * 4);
            double b = d[e], g = d[e + 1], r = d[e + 2], a = d[e + 3];
            layers[c] = new ColorLayer(0, r / 255.0, g / 255.0, b / 255.0, a / 255.0);
        }

        return layers;
    }

    /// <summary>
    /// Slicing past the span end, or reading with fewer than 2 bytes left, throws
    /// ArgumentOutOfRangeException, which the callers' filters catch as ArgumentException.
    /// </summary>
    private static ushort U16(ReadOnlySpan<byte> s, int at) => System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(s[at..]);

    private static uint U32(ReadOnlySpan<byte> s, int at) => System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(s[at..]);
}
