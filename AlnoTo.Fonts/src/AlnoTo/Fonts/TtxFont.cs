namespace AlnoTo.Fonts;

/// <summary>
/// Immutable, glyph-oriented font model used for TrueType XML (TTX) serialization.
/// <see cref="GlyphOrder"/> indexes are the glyph IDs (one per glyph).
/// <para>
/// <see cref="Glyphs"/> may contain TrueType outline glyphs with optional composite components;
/// <see cref="CffGlyphs"/> may contain glyphs whose outlines are written as CFF charstrings.
/// Either list is only written when it is non-empty.
/// </para>
/// </summary>
public sealed record TtxFont(
    IReadOnlyList<string> GlyphOrder,
    double UnitsPerEm,
    double Ascent,
    double Descent,
    IReadOnlyList<TtxGlyphMetric> Hmtx,
    IReadOnlyDictionary<int, string> Cmap,
    IReadOnlyList<TtxGlyphOutline>? Glyphs = null,
    IReadOnlyList<TtxCffGlyph>? CffGlyphs = null,
    IReadOnlyList<string>? PostExtraNames = null);
