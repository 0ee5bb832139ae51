namespace AlnoTo.Fonts;

/// <summary>A glyph that overlap removal left as it was, with the reason.</summary>
public sealed record SkippedGlyph(int GlyphId, string Reason);
