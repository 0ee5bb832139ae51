using System.Collections.Generic;

namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>A single cell border: line style and color.</summary>
/// <param name="Style">The Excel border line style.</param>
/// <param name="Color">Border color as <c>[R, G, B]</c> with values in [0, 1], or <c>null</c> for automatic.</param>
public sealed record XlsxCellBorder(XlsxBorderStyle Style, IReadOnlyList<double>? Color = null);
