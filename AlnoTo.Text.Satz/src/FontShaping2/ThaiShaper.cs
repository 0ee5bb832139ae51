/*
 * Shapes Thai codepoints into positioned glyphs. ShapeWithClusters first expands SARA AM into
 * NIKHAHIT plus SARA AA, then maps every codepoint to a glyph, giving marks zero advance. It then
 * places each above or below mark relative to the nearest preceding non-mark. It uses
 * MarkPositioner data when that has an entry for the pair, and otherwise computes offsets from
 * advances and GlyphBoundsReader bounds. An optional cluster list receives one source index per
 * emitted glyph.
 */
using System;
using System.Collections.Generic;
using AlnoTo.Fonts;
using AlnoTo.Text.Satz;

namespace FontShaping2;

/// <summary>
/// Thai shaper: decomposes SARA AM into NIKHAHIT + SARA AA and places
/// above and below marks on the preceding base glyph, from the font's
/// mark attachment data when present, otherwise from the base glyph's
/// bounds.
/// </summary>
internal sealed class ThaiShaper {
    private readonly TrueTypeFont _font;

    /// <summary>
    /// Null means there is no mark attachment data, and every mark then uses the computed fallback.
    /// </summary>
    private readonly MarkPositioner? _marks;

    private readonly GlyphBoundsReader _bounds;

    private const int SaraAm = 0x0E33;

    private const int Nikhahit = 0x0E4D;

    private const int SaraAa = 0x0E32;

    private ThaiShaper(TrueTypeFont font, MarkPositioner? marks) {
        _font = font;
        _marks = marks;
        _bounds = GlyphBoundsReader.Create(font);
    }

    public static ThaiShaper ForFont(TrueTypeFont font) =>
        new(font, MarkPositioner.Load(font, Array.Empty<string>()));

    public ShapedGlyph[] Shape(IReadOnlyList<int> codepoints) => ShapeWithClusters(codepoints, null);

    /// <summary>
    /// Shape <paramref name="codepoints"/>; when <paramref name="cluster"/>
    /// is given, the source index of every emitted glyph is appended to it.
    /// </summary>
    internal ShapedGlyph[] ShapeWithClusters(IReadOnlyList<int> codepoints, List<int>? cluster) {
        ArgumentNullException.ThrowIfNull(codepoints);
        List<int> expanded = new(codepoints.Count + 2);
        for (int i = 0; i < codepoints.Count; i++) {
            int cp = codepoints[i];
            // Both decomposed parts record source index i, which keeps the cluster list at exactly
            // one entry per glyph.
            if (cp == SaraAm) {
                expanded.Add(Nikhahit);
                expanded.Add(SaraAa);
                cluster?.Add(i);
                cluster?.Add(i);
            } else {
                expanded.Add(cp);
                cluster?.Add(i);
            }
        }

        ShapedGlyph[] glyphs = new ShapedGlyph[expanded.Count];
        for (int k = 0; k < expanded.Count; k++) {
            int gid = _font.GidForCodepoint(expanded[k]);
            // Marks get zero advance, so the pen does not move past them and they sit over the
            // preceding base.
            int advance = IsMark(expanded[k]) ? 0 : _font.AdvanceWidth(gid);
            glyphs[k] = new ShapedGlyph(gid, advance, 0, 0, 0);
        }

        for (int n = 0; n < expanded.Count; n++) {
            int cp = expanded[n];
            bool above = IsAboveMark(cp);
            bool below = IsBelowMark(cp);
            if (!above && !below) {
                continue;
            }

            int baseIndex = -1;
            // The walk back skips marks, so stacked marks all attach to the same base. A mark with
            // no base before it keeps zero offsets.
            for (int k = n - 1; k >= 0; k--) {
                if (!IsMark(expanded[k])) {
                    baseIndex = k;
                    break;
                }
            }

            if (baseIndex < 0) {
                continue;
            }

            int baseGlyph = glyphs[baseIndex].Glyph;
            int markGlyph = glyphs[n].Glyph;
            if (_marks != null && _marks.TryGetMarkOffset(baseGlyph, markGlyph, out int dx, out int dy)) {
                glyphs[n] = glyphs[n] with { XOffset = dx, YOffset = dy };
            } else {
                int baseAdvance = _font.AdvanceWidth(baseGlyph);
                int markAdvance = _font.AdvanceWidth(markGlyph);
                // Example: a base advance of 600 and a mark advance of 200 give -300 - 100 = -400.
                int xOffset = -(baseAdvance / 2) - markAdvance / 2;
                int yOffset = above ? AboveOffset(baseGlyph) : BelowOffset(baseGlyph);
                // An above mark is shifted by its own bottom, so that the bottom lands on the gap line.
                if (above && _bounds.TryGetBounds(markGlyph, out GlyphBounds markBounds) && markBounds.YMax > markBounds.YMin) {
                    yOffset -= markBounds.YMin;
                }
                glyphs[n] = glyphs[n] with { XOffset = xOffset, YOffset = yOffset };
            }
        }

        return glyphs;
    }

    /// <summary>
    /// Vertical offset for an above mark: top of the base glyph (or the
    /// font ascent) plus a small gap.
    /// </summary>
    private int AboveOffset(int glyph) {
        int top = _bounds.TryGetBounds(glyph, out GlyphBounds bounds) && bounds.YMax > bounds.YMin
            ? bounds.YMax
            : _font.Ascent;
        // With 1000 units per em the gap is 50, and a top of 700 gives 750. A very small em such
        // as 16 still gives a gap of 1.
        int gap = Math.Max(1, _font.UnitsPerEm / 20);
        return top + gap;
    }

    /// <summary>
    /// Vertical offset for a below mark: bottom of the base glyph minus a
    /// small gap, not lower than the font descent.
    /// </summary>
    private int BelowOffset(int glyph) {
        int bottom = _bounds.TryGetBounds(glyph, out GlyphBounds bounds) && bounds.YMax > bounds.YMin
            ? bounds.YMin
            : 0;
        int gap = Math.Max(1, _font.UnitsPerEm / 20);
        int offset = bottom - gap;
        // Example: a bottom of -10 with a gap of 50 gives -60, which stays when the descent is
        // -200. Anything lower is clamped to the descent.
        if (offset >= _font.Descent) {
            return offset;
        }

        return _font.Descent;
    }

    private static bool IsMark(int codepoint) => IsAboveMark(codepoint) || IsBelowMark(codepoint);

    private static bool IsAboveMark(int codepoint) =>
        codepoint == 0x0E31
        || (codepoint >= 0x0E34 && codepoint <= 0x0E37)
        || codepoint == 0x0E47
        || (codepoint >= 0x0E48 && codepoint <= 0x0E4B)
        || codepoint == 0x0E4C
        || codepoint == 0x0E4D
        || codepoint == 0x0E4E;

    private static bool IsBelowMark(int codepoint) => codepoint >= 0x0E38 && codepoint <= 0x0E3A;
}
