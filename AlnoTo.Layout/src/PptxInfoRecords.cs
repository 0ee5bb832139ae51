namespace AlnoTo.Layout;

/// <summary>
/// Placeholder data of a shape taken from a PowerPoint slide: the placeholder type, its index and
/// whether the shape takes its frame from the layout.
/// </summary>
public sealed record PptxShapeInfo(string PlaceholderType, int PlaceholderIndex, bool InheritsFrame);

/// <summary>One placeholder of a slide layout, its frame in points.</summary>
public sealed record PptxPlaceholderInfo(string Type, int Index, double XPt, double YPt, double WidthPt, double HeightPt);

/// <summary>One slide layout: its name, layout type and placeholders.</summary>
public sealed record PptxLayoutInfo(string Name, string LayoutType, IReadOnlyList<PptxPlaceholderInfo> Placeholders);

/// <summary>The theme colours of a presentation.</summary>
public sealed record PptxThemeColorsInfo(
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

/// <summary>The theme of a presentation: its colours and the major and minor latin fonts.</summary>
public sealed record PptxThemeInfo(PptxThemeColorsInfo Colors, string MajorLatin, string MinorLatin);
