namespace AlnoTo.Layout.Office.Pptx;

/// <summary>The theme palette of a presentation, as hex colours.</summary>
public sealed record PptxThemeColors(
    string Dark1,
    string Light1,
    string Dark2,
    string Light2,
    string Accent1,
    string Accent2,
    string Accent3,
    string Accent4,
    string Accent5,
    string Accent6);

/// <summary>The major and minor latin fonts of a presentation theme.</summary>
public sealed record PptxThemeFonts(string MajorLatin, string MinorLatin);
