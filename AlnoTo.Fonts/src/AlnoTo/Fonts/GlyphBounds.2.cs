namespace AlnoTo.Fonts;

/// <summary>Glyph extents from the <c>glyf</c> bounding box (em units).</summary>
public readonly record struct GlyphBounds(int XMin, int YMin, int XMax, int YMax);
