namespace AlnoTo.Text.Satz;

/// <summary>
/// One shaped glyph in visual paint order: the final glyph id plus its pen advance and its extra offset from
/// the pen position at the glyph's original marks (GSUB + GPOS). This public value type is deliberately free
/// of <c>System.Numerics</c>, so layout code can stay BCL-only while still using real shaping.
/// </summary>
public readonly record struct ShapedGlyphInfo(int GlyphId, int XAdvance, int XOffset, int YOffset, int Cluster);
