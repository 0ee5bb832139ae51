namespace AlnoTo.Fonts;

/// <summary>
/// One glyph stored in a CFF table: its glyph name and the outline path that is written as a
/// Type 2 charstring.
/// </summary>
public sealed record TtxCffGlyph(string Name, GlyphPath Path);
