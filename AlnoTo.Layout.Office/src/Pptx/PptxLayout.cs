using System.Collections.Generic;

namespace AlnoTo.Layout.Office.Pptx;

/// <summary>Нативный layout для реального шаблона PPTX.</summary>
public sealed record PptxLayout(string Name, IReadOnlyList<PptxPlaceholder> Placeholders, string LayoutType = "blank");
