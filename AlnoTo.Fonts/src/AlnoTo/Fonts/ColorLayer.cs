namespace AlnoTo.Fonts;

/// <summary>
/// A colour layer of a COLR glyph: the layer glyph is painted in the given
/// colour (RGBA each 0..1).
/// </summary>
public readonly record struct ColorLayer(int GlyphId, double R, double G, double B, double A);
