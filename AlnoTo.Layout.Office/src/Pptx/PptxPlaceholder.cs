namespace AlnoTo.Layout.Office.Pptx;

/// <summary>Описание плейсхолдера layout-а: тип, индекс и положение/размер в пунктах.</summary>
public sealed record PptxPlaceholder(string Type, int Idx, double XPt, double YPt, double WidthPt, double HeightPt);
