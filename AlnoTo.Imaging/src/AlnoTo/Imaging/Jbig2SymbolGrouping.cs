using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Imaging;

/// <summary>
/// Shape-exact symbol grouping for JBIG2 symbol coding: distinct glyph bitmaps are stored once in a
/// shared symbol dictionary and referenced by text-region placements, so a glyph that repeats is
/// encoded only once rather than once per occurrence.
/// </summary>
public static class Jbig2SymbolGrouping
{
    /// <summary>Groups components so identical glyphs share one symbol dictionary entry.</summary>
    /// <returns>
    /// The distinct glyph bitmaps ordered for a coherent arithmetic symbol-ID coding context
    /// (height ascending, then width ascending), and each component as
    /// (index into that bitmap table, x, y) — the placement a <c>TextRegionSegment</c> needs.
    /// </returns>
    public static (IReadOnlyList<Jbig2Bitmap> Glyphs, IReadOnlyList<(int SymbolIndex, int X, int Y)> Placements) Group(
        IReadOnlyList<Jbig2Component> components)
    {
        ArgumentNullException.ThrowIfNull(components);

        // Distinct glyphs in discovery order; identical pixel content shares one entry.
        var glyphIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        var glyphs = new List<Jbig2Bitmap>();
        var discovered = new List<(int GlyphIndex, int X, int Y)>(components.Count);

        foreach (var component in components)
        {
            // Identical pixel content gives an identical key, so each repeated glyph maps to the
            // index of its first occurrence.
            var key = GlyphKey(component.Bitmap);
            if (!glyphIndex.TryGetValue(key, out var index))
            {
                index = glyphs.Count;
                glyphIndex[key] = index;
                // The first occurrence's bitmap stands for all later identical ones, which only
                // add a placement.
                glyphs.Add(component.Bitmap);
            }

            discovered.Add((index, component.X, component.Y));
        }

        // Reorder symbols by height, then width, for a coherent coding context.
        var order = Enumerable.Range(0, glyphs.Count)
            .OrderBy(index => glyphs[index].Height).ThenBy(index => glyphs[index].Width).ToList();
        var remap = new int[glyphs.Count];
        for (var newIndex = 0; newIndex < order.Count; newIndex++)
        {
            // remap takes a discovery index to its sorted position: order [2, 0, 1] gives remap[2]
            // = 0, remap[0] = 1, remap[1] = 2.
            remap[order[newIndex]] = newIndex;
        }

        // OrderBy is stable, so glyphs of equal height and width keep their discovery order.
        var orderedGlyphs = order.Select(index => glyphs[index]).ToList();
        var placements = discovered.Select(p => (SymbolIndex: remap[p.GlyphIndex], p.X, p.Y)).ToList();

        return (orderedGlyphs, placements);
    }

    private static string GlyphKey(Jbig2Bitmap bitmap)
    {
        var chars = new char[2 + (bitmap.Width * bitmap.Height)];
        // The leading size characters keep a 2x3 and a 3x2 bitmap apart, even though both have six
        // pixel characters.
        chars[0] = (char)bitmap.Width;
        chars[1] = (char)bitmap.Height;

        var offset = 2;
        for (var y = 0; y < bitmap.Height; y++)
        {
            for (var x = 0; x < bitmap.Width; x++)
            {
                chars[offset++] = bitmap.Get(x, y) != 0 ? '1' : '0';
            }
        }

        return new string(chars);
    }
}
