namespace AlnoTo.Fonts;

/// <summary>A glyph horizontal metrics row from a TTX <c>hmtx</c> table.</summary>
public sealed record class TtxGlyphMetric(string Name, int Width, int Lsb);

/// <summary>A decoded outline glyph from a TTX <c>glyf</c>/<c>CFF</c> table.</summary>
/// <param name="Components"><c>Components</c>, when non-null, makes this a composite glyph.</param>
public sealed record class TtxGlyphOutline(string Name, GlyphPath Path, IReadOnlyList<TtxGlyphComponent>? Components = null);

/// <summary>A component placement inside a composite TTX outline glyph.</summary>
public sealed record class TtxGlyphComponent(
    string GlyphName,
    double Dx,
    double Dy,
    double ScaleX = 1,
    double Scale01 = 0,
    double Scale10 = 0,
    double ScaleY = 1);
