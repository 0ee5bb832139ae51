namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>
/// A rectangular cell range that should be merged into a single cell.
/// Coordinates are 1-based row and column indices.
/// </summary>
public sealed record XlsxMergedRange(int Row1, int Column1, int Row2, int Column2);
