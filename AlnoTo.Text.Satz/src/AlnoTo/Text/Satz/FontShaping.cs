using AlnoTo.Fonts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Text.Satz;

/// <summary>
/// Public, BCL-only entry point sitting in front of the internal <see cref="TextShaper"/>: callers hand in a
/// <see cref="TrueTypeFont"/> plus a string and get back just glyph ids and positions (<see cref="ShapedGlyphInfo"/>),
/// with no <c>System.Numerics</c> dependency.
/// </summary>
public static class FontShaping
{
    /// <summary>
    /// Shapes <paramref name="text"/> in visual (left-to-right paint) order and returns each glyph as a
    /// <see cref="ShapedGlyphInfo"/>. <paramref name="standardFeatures"/> is handed on to the shaper.
    /// </summary>
    public static IReadOnlyList<ShapedGlyphInfo> Shape(TrueTypeFont font, string text, bool standardFeatures = true)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(text);

        // EnumerateRunes yields whole scalar values, so a surrogate pair becomes one code point
        // and the shaper sees no lone surrogates.
        List<int> codePoints = text.EnumerateRunes().Select(r => r.Value).ToList();
        // An empty string returns an empty array without reaching the shaper.
        if (codePoints.Count == 0)
        {
            return Array.Empty<ShapedGlyphInfo>();
        }

        IReadOnlyList<ShapedGlyph> glyphs = TextShaper.ShapeVisual(codePoints, font, baseDirection: -1, standardFeatures: standardFeatures);

        // Fields are copied one-to-one, so Cluster is whatever the shaper assigned.
        return glyphs.Select(g => new ShapedGlyphInfo(g.Glyph, g.XAdvance, g.XOffset, g.YOffset, g.Cluster)).ToList();
    }
}
