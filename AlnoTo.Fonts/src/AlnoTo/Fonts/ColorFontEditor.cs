/*
 * Converts between a TrueType font and a ColorFontDesign holding its color data. Read gathers
 * palettes, COLR v1 paint layers, plain layers, SVG documents and bitmap strikes. Write strips
 * every color delivery table, then re-encodes only the kinds the design holds. Each encoding step
 * re-parses the bytes produced by the step before it, so the order is fixed: layers, then SVG,
 * then bitmaps.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Fonts {
public static class ColorFontEditor {

    /// <summary>Reads all color delivery kinds present in <paramref name="font"/>.</summary>
    public static ColorFontDesign Read(TrueTypeFont font) {
        ArgumentNullException.ThrowIfNull(font, nameof(font));
        var paintLayers = new Dictionary<int, IReadOnlyList<ColorV1LayerSpec>>();
        if (ColorFontV1.IsColorV1(font))
            for (var glyph = 0; glyph < font.GlyphCount; glyph++) {
                var layers = ColorFontV1.Layers(font, glyph, 0, null);
                // Only glyphs with at least one layer get an entry, and identity transforms are
                // stored as null.
                if (layers.Count > 0)
                    paintLayers[glyph] = layers.Select(c => new ColorV1LayerSpec(c.GlyphId, c.Fill,
                        c.Transform == ColorV1Affine.Identity ? null : c.Transform, c.BlendMode)).ToList();
            }
        // Glyphs already captured as paint layers are left out here, so a glyph sits in at most
        // one of the two layer maps.
        var layers0 = ColorFont.RawLayers(font)
            .Where(c => !paintLayers.ContainsKey(c.Key) && c.Value.Count > 0)
            .ToDictionary(c => c.Key, c => c.Value);
        var svgDocuments = new List<ColorSvgDocumentSpec>();
        if (ColorFontSvg.IsColorSvg(font))
            for (var glyph = 0; glyph < font.GlyphCount; glyph++) {
                var document = ColorFontSvg.TryGetDocument(font, glyph, out var start, out var end);
                // One SVG document can cover a glyph range. It is recorded only at the range's
                // first glyph, and the loop then jumps past the range. For example, a document for
                // 5–9 is added at glyph 5, glyph is set to 9, and the loop resumes at 10.
                if (document is not null && start == glyph) {
                    svgDocuments.Add(new ColorSvgDocumentSpec(start, end, document, false));
                    glyph = end;
                }
            }
        var bitmapStrikes = new List<ColorBitmapStrike>();
        var cbdt = false;
        // One CBDT flag covers all strikes, so the design holds a single bitmap kind.
        foreach (var ppem in ColorBitmapFont.StrikePpems(font, out cbdt)) {
            var glyphs = new Dictionary<int, ColorBitmapGlyphSpec>();
            for (var glyph = 0; glyph < font.GlyphCount; glyph++) {
                var bitmap = ColorBitmapFont.TryGetGlyphBitmap(font, glyph, ppem);
                // Skips glyphs with no bitmap, and bitmaps whose rounded ppem differs from this
                // strike, so each strike keeps only its own images.
                if (bitmap is not { } value || (int)Math.Round(value.Ppem) != ppem) continue;
                // CBDT keeps signed byte bearings, with the vertical one being OffsetY plus
                // PixelHeight (for example -10 + 32 = 22), and an advance clamped to 0..255. Sbix
                // keeps only 16-bit offsets.
                glyphs[glyph] = cbdt
                    ? new ColorBitmapGlyphSpec(value.ImageBytes, (sbyte)value.OffsetX, (sbyte)(value.OffsetY + value.PixelHeight), (byte)Math.Clamp(value.Advance, 0, 255), 0, 0)
                    : new ColorBitmapGlyphSpec(value.ImageBytes, 0, 0, 0, (short)value.OffsetX, (short)value.OffsetY);
            }
            if (glyphs.Count > 0) bitmapStrikes.Add(new ColorBitmapStrike(ppem, glyphs));
        }
        // The kind is None when no strike kept any glyph, whatever the CBDT flag says.
        return new ColorFontDesign(ColorFont.Palettes(font), layers0, paintLayers, svgDocuments,
            bitmapStrikes.Count == 0 ? ColorBitmapKind.None : cbdt ? ColorBitmapKind.Cbdt : ColorBitmapKind.Sbix, bitmapStrikes);
    }

    /// <summary>Writes <paramref name="design"/> into a new TrueType payload parsed from <paramref name="font"/>.</summary>
    public static byte[] Write(TrueTypeFont font, ColorFontDesign design) {
        ArgumentNullException.ThrowIfNull(font, nameof(font));
        ArgumentNullException.ThrowIfNull(design, nameof(design));
        var data = ColorFontEncoder.EncodeExcludingTables(font, DeliveryTables); // strip, then add back only specified kinds.
        var paintLayers = design.PaintLayers.Where(c => c.Value.Count > 0).ToDictionary(c => c.Key, c => c.Value);
        var layers = design.Layers.Where(c => c.Value.Count > 0 && !paintLayers.ContainsKey(c.Key))
            .ToDictionary(c => c.Key, c => c.Value);
        // When any paint layers exist, plain layers are converted to solid paint fills, so a
        // single v1 encoding carries every layered glyph.
        if (paintLayers.Count > 0) {
            foreach (var pair in layers)
                paintLayers[pair.Key] = pair.Value.Select(c => {
                    // The color comes from the first palette. If there are no palettes or the
                    // index is out of range, the color is opaque black.
                    var (r, g, b, a) = c.PaletteIndex < (design.Palettes.Count > 0 ? design.Palettes[0].Count : 0) ? design.Palettes[0][c.PaletteIndex] : (0d, 0d, 0d, 1d);
                    return new ColorV1LayerSpec(c.GlyphId, ColorV1Fill.Solid(r, g, b, a), null, ColorV1CompositeMode.SrcOver);
                }).ToList();
            data = ColorFontV1Encoder.Encode(TrueTypeFont.Parse(data), paintLayers);
        } else if (layers.Count > 0) {
            if (design.Palettes.Count == 0) throw new ArgumentException("Color layers require at least one CPAL palette.", nameof(design));
            data = ColorFontEncoder.EncodeWithPalettes(TrueTypeFont.Parse(data), layers, design.Palettes);
        }
        if (design.SvgDocuments.Count > 0)
            data = ColorFontSvgEncoder.Encode(TrueTypeFont.Parse(data), design.SvgDocuments);
        // Empty strikes are dropped. If none remain, BitmapKind is ignored, even when it is None.
        var strikes = design.BitmapStrikes.Where(c => c.Glyphs.Count > 0).ToList();
        if (strikes.Count > 0)
            data = design.BitmapKind switch {
                ColorBitmapKind.Cbdt => ColorBitmapFontEncoder.EncodeCbdt(TrueTypeFont.Parse(data), strikes),
                ColorBitmapKind.Sbix => ColorBitmapFontEncoder.EncodeSbix(TrueTypeFont.Parse(data), strikes),
                _ => throw new ArgumentException("Embedded bitmap strikes require Cbdt or Sbix.", nameof(design))
            };
        return data;
    }

    /// <summary>
    /// Four-character table tags, with "SVG " padded by a trailing space.
    /// </summary>
    static readonly string[] DeliveryTables = ["COLR", "CPAL", "SVG ", "CBDT", "CBLC", "sbix"];
}
}
