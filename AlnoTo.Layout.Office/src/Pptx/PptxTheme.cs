namespace AlnoTo.Layout.Office.Pptx;

/// <summary>
/// Consolidiertes Theme-Modell – Palette + Fonts.
/// </summary>
public sealed record PptxTheme(
    PptxThemeColors Colors,
    PptxThemeFonts Fonts);
