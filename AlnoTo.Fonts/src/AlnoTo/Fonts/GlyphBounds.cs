namespace AlnoTo.Fonts;

/// <summary>
/// Represents the outline extents of a glyph in font design units.
/// </summary>
/// <param name="XMin">The minimum X coordinate of the glyph.</param>
/// <param name="YMin">The minimum Y coordinate of the glyph.</param>
/// <param name="XMax">The maximum X coordinate of the glyph.</param>
/// <param name="YMax">The maximum Y coordinate of the glyph.</param>
public readonly record struct GlyphBounds(int XMin, int YMin, int XMax, int YMax);
