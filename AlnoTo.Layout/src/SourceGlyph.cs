namespace AlnoTo.Layout;

/// <summary>
/// Herkunft eines Glyphs: Textblock, Teil, Zeichen und layoutseitige Geometrie.
/// </summary>
public readonly record struct SourceGlyph(
    int Block,
    int Part,
    char Char,
    double X,
    double Baseline,
    double Width,
    double FontSize);
