namespace AlnoTo.Layout.Office.Pptx;

/// <summary>
/// A placeholder geometry from a slide layout.
/// </summary>
public sealed record PptxPlaceholder(string Type, int Idx, double XPt, double YPt, double WidthPt, double HeightPt);
