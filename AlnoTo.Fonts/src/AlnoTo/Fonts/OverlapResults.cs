/*
 * Two immutable result records: one for a single glyph (the resulting path, a changed flag,
 * intersection and unclosed-chain counts) and one for a whole font (the font bytes, glyph index
 * lists, skips and an intersection total).
 */
using System.Collections.Generic;

namespace AlnoTo.Fonts;

public sealed record GlyphOverlapResult(
    GlyphPath Path,
    bool Changed,
    int Intersections,
    int UnclosedChains)
{
    public bool OverlapsRemoved { get; init; }
}

public sealed record FontOverlapResult(
    byte[] Font,
    IReadOnlyList<int> ChangedGlyphs,
    IReadOnlyList<int> DecomposedComposites,
    IReadOnlyList<SkippedGlyph> Skipped,
    int Intersections);
