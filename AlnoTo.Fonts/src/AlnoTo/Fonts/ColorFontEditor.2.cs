using System.Buffers.Binary;

namespace AlnoTo.Fonts;

/// <summary>
/// Liest die Farbtabellen einer Schrift in einen nachbearbeitbaren <see cref="ColorFontDesign"/>.
/// </summary>
public static class ColorFontEditor
{
    /// <summary>Farbtabellen, die vor dem Schreiben aus der Schrift entfernt werden.</summary>
    private static readonly string[] Farbtabellen = { "COLR", "CPAL", "SVG ", "CBLC", "CBDT", "sbix" };

    /// <summary>
    /// Liest die heutigen Farbtabellen der Schrift als Entwurf. Hat ein Glyph COLRv1-Ebenen,
    /// werden seine COLRv0-Ebenen nicht übernommen.
    /// </summary>
    public static ColorFontDesign Read(TrueTypeFont font)
    {
        ArgumentNullException.ThrowIfNull(font);

        // Glyphs that get an entry here lose their COLRv0 layers in the next step, so a glyph
        // never appears in both maps.
        var paint = new Dictionary<int, IReadOnlyList<ColorV1LayerSpec>>();
        if (ColorFontV1.IsColorV1(font))
        {
            for (var g = 0; g < font.GlyphCount; g++)
            {
                var layers = ColorFontV1.Layers(font, g);
                // Glyphs without v1 layers get no entry. An identity transform is stored as null,
                // so only real transforms show up in the design.
                if (layers.Count > 0)
                    paint[g] = layers
                        .Select(l => new ColorV1LayerSpec(l.GlyphId, l.Fill,
                            l.Transform == ColorV1Affine.Identity ? null : l.Transform, l.BlendMode))
                        .ToList();
            }
        }

        // Empty v0 layer lists are dropped as well, so every entry in the design holds at least
        // one layer.
        var colr = ColorFont.RawLayers(font)
            .Where(kv => !paint.ContainsKey(kv.Key) && kv.Value.Count > 0)
            .ToDictionary(kv => kv.Key, kv => kv.Value);

        var svgs = new List<ColorSvgDocumentSpec>();
        if (ColorFontSvg.IsColorSvg(font))
            for (var g = 0; g < font.GlyphCount; g++)
            {
                var doc = ColorFontSvg.TryGetDocument(font, g, out var first, out var last);
                // A document that covers a glyph range is recorded once, at its first glyph.
                if (doc != null && first == g)
                {
                    svgs.Add(new ColorSvgDocumentSpec(first, last, doc));
                    // The loop's own increment then continues after the range. This also skips any
                    // later glyphs in the range that point back to the same document.
                    g = last;
                }
            }

        var bitmaps = new List<ColorBitmapStrike>();
        var ppems = ColorBitmapFont.StrikePpems(font, out var isCbdt);
        foreach (var ppem in ppems)
        {
            var glyphs = new Dictionary<int, ColorBitmapGlyphSpec>();
            for (var g = 0; g < font.GlyphCount; g++)
            {
                var bmp = ColorBitmapFont.TryGetGlyphBitmap(font, g, ppem);
                // The lookup can return a bitmap from another strike. Only bitmaps whose rounded
                // ppem matches are kept, so a glyph lands in each strike at most once. CBDT
                // example: OffsetY -3 with PixelHeight 20 is stored as 17; the advance is limited
                // to 0..255.
                if (bmp is not { } b || (int)Math.Round(b.Ppem) != ppem)
                    continue;
                // Eine Strike je ppem; CBDT-Versätze werden auf die Oberkante umgerechnet,
                // sbix-Versätze bleiben unverändert.
                glyphs[g] = isCbdt
                    ? new ColorBitmapGlyphSpec(b.ImageBytes, (sbyte)b.OffsetX,
                        (sbyte)(b.OffsetY + b.PixelHeight), (byte)Math.Clamp(b.Advance, 0, 255))
                    : new ColorBitmapGlyphSpec(b.ImageBytes, 0, 0, 0,
                        (short)b.OffsetX, (short)b.OffsetY);
            }
            if (glyphs.Count > 0)
                bitmaps.Add(new ColorBitmapStrike(ppem, glyphs));
        }

        // If no strike keeps a glyph, the kind is None even when the font carries sbix or CBDT.
        return new ColorFontDesign(
            ColorFont.Palettes(font),
            colr,
            paint,
            svgs,
            bitmaps.Count == 0 ? ColorBitmapKind.None : isCbdt ? ColorBitmapKind.Cbdt : ColorBitmapKind.Sbix,
            bitmaps);
    }

    /// <summary>
    /// Bildet den Entwurf als Farbtabellen auf der Schrift ab. Die bisherigen Farbtabellen der
    /// Schrift fallen dabei weg. Gibt es COLRv1-Ebenen, werden COLRv0-Ebenen von Glyphen ohne
    /// eigene v1-Belegung als Vollflächenfüllung übernommen.
    /// </summary>
    public static byte[] Write(TrueTypeFont font, ColorFontDesign design)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(design);

        // All six colour tables go first, so an old table never survives next to a new one. Each
        // encoder below adds only its own tables.
        var current = ColorFontEncoder.WithoutTables(font, Farbtabellen);

        var colrLayers = design.PaintLayers.Where(kv => kv.Value.Count > 0)
            .ToDictionary(kv => kv.Key, kv => kv.Value);
        var colrOut = design.Layers.Where(kv => kv.Value.Count > 0)
            .ToDictionary(kv => kv.Key, kv => kv.Value);

        // v1 layers take precedence; v0 tables are written only when no glyph has v1 layers.
        if (colrLayers.Count > 0)
        {
            // COLRv1: COLRv0-Ebenen ohne eigene v1-Belegung werden als Solid-Fills aus
            // Palette 0 übernommen; Indizes außerhalb der Palette werden schwarz.
            var palette = design.Palettes.Count > 0 ? design.Palettes[0] : [];
            foreach (var (glyph, layers) in colrOut.Where(kv => !colrLayers.ContainsKey(kv.Key)))
                colrLayers[glyph] = layers.Select(l =>
                {
                    // The foreground index 0xFFFF also ends up opaque black here, unless palette 0
                    // has more than 65535 entries.
                    var (r, g, b, a) = l.PaletteIndex < palette.Count ? palette[l.PaletteIndex] : (0, 0, 0, 1);
                    return new ColorV1LayerSpec(l.GlyphId, ColorV1Fill.Solid(r, g, b, a));
                }).ToList();
            // Each step parses the bytes produced by the one before, so the tables build up in
            // order: layers, then SVG, then bitmaps.
            current = ColorFontV1Encoder.Encode(TrueTypeFont.Parse(current), colrLayers);
        }
        else if (colrOut.Count > 0)
        {
            if (design.Palettes.Count == 0)
                throw new ArgumentException("Farbebenen brauchen mindestens eine Palette.", nameof(design));
            current = ColorFontEncoder.EncodeWithPalettes(TrueTypeFont.Parse(current), colrOut, design.Palettes);
        }

        if (design.SvgDocuments.Count > 0)
            current = ColorFontSvgEncoder.Encode(TrueTypeFont.Parse(current), design.SvgDocuments);

        // Bitmap-Stufen brauchen die Tabellenart des Entwurfs: es wird nicht geraten.
        var bitmaps = design.BitmapStrikes.Where(s => s.Glyphs.Count > 0).ToList();
        // Strikes without glyphs are dropped; when none remain, BitmapKind is not looked at.
        if (bitmaps.Count > 0)
            current = design.BitmapKind switch
            {
                ColorBitmapKind.Cbdt =>
                    ColorBitmapFontEncoder.EncodeCbdt(TrueTypeFont.Parse(current), bitmaps),
                ColorBitmapKind.Sbix =>
                    ColorBitmapFontEncoder.EncodeSbix(TrueTypeFont.Parse(current), bitmaps),
                _ => throw new ArgumentException(
                    "Bitmap-Stufen brauchen eine Tabellenart (CBDT oder sbix).", nameof(design)),
            };

        return current;
    }
}
