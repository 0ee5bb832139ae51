namespace AlnoTo.Fonts;

/// <summary>An immutable point in a glyph outline, in the glyph's own design units.</summary>
/// <param name="X">The horizontal coordinate.</param>
/// <param name="Y">The vertical coordinate.</param>
public readonly record struct GlyphPoint(double X, double Y);
