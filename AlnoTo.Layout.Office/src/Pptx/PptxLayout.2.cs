namespace AlnoTo.Layout.Office.Pptx;

/// <summary>
/// A slide layout and its placeholder geometry. The layout type defaults to <c>blank</c>.
/// </summary>
public sealed record PptxLayout(string Name, IReadOnlyList<PptxPlaceholder> Placeholders, string LayoutType = "blank");
