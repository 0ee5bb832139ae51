namespace AlnoTo.Layout;

/// <summary>
/// Ein gesetztes Zeichen des Flusses mit Absatz- und Fragmentzuordnung,
/// Seite, Position und Schriftgröße.
/// </summary>
public readonly record struct FlowTextGlyph(
    int Block,
    int Part,
    char Char,
    int PageIndex,
    double X,
    double Baseline,
    double Width,
    double FontSize);
