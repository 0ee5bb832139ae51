using AlnoTo.Fonts;

namespace AlnoTo.Pdf.Appearances;

// Anforderung fuer die Texterscheinung eines editierbaren Formularfelds: Text, Abmessungen, Schriftgroesse,
// Textfarbe, Ausrichtung (Quadding), Mehrzeiligkeit, Kammfeld, MaxLen sowie Hintergrund- und Randfarbe
// mit Randbreite.
public readonly record struct TextAppearanceRequest(
    string Text,
    double Width,
    double Height,
    double FontSize,
    AppearanceColor TextColor,
    int Quadding,
    bool Multiline,
    bool Comb,
    int? MaxLength,
    AppearanceColor BackgroundColor,
    AppearanceColor BorderColor,
    double BorderWidth);
