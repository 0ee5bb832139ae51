using System.Linq;

namespace AlnoTo.Layout;

/// <summary>
/// Reine Maß- und Verbundgeometrie einer gemessenen Tabelle.
/// </summary>
public sealed class TableGeometry
{
    /// <summary>
    /// The constructor stores the collections as given. All later results follow their current
    /// contents, and every column and row index must lie within them.
    /// </summary>
    private readonly IReadOnlyList<double> _columnWidths;
    private readonly double[] _rowHeights;
    /// <summary>
    /// Every cell inside a merge region must map to that region, not only its anchor. A covered
    /// cell without an entry gets its own single-cell rectangle.
    /// </summary>
    private readonly IReadOnlyDictionary<(int Row, int Col), TableMergeRegion> _mergeByCell;
    private readonly double _spacing;

    public TableGeometry(
        IReadOnlyList<double> columnWidths,
        double[] rowHeights,
        IReadOnlyDictionary<(int Row, int Col), TableMergeRegion> mergeByCell,
        double spacing = 0d)
    {
        _columnWidths = columnWidths;
        _rowHeights = rowHeights;
        _mergeByCell = mergeByCell;
        _spacing = spacing;
    }

    /// <summary>Gesamtbreite der Spalten inklusive Füllrand: Σ breiten + (n+1)·Füllrand.</summary>
    public double ColumnSum => _columnWidths.Sum() + (_columnWidths.Count + 1) * _spacing;

    /// <summary>Volle Gesamthöhe der gemessenen Tabelle inklusive Zeilenfüllränden:
    /// Σ höhen + (n+1)·Füllrand.</summary>
    public double TotalHeight => _rowHeights.Sum() + (_rowHeights.Length + 1) * _spacing;

    /// <summary>
    /// Linker Rand einer Spalte: Summe der vorhergehenden Spaltenbreiten zuzüglich der Füllränder.
    /// </summary>
    public double ColumnLeft(int col)
    {
        // Starts with one spacing before the first column. Widths {10, 20} with spacing 2 give
        // ColumnLeft(1) = 2 + 10 + 2 = 14, and ColumnLeft(2) = 34, which equals ColumnSum.
        var x = _spacing;
        for (var c = 0; c < col; c++)
            x += _columnWidths[c] + _spacing;
        return x;
    }

    /// <summary>
    /// Abstand der Oberkante einer Zeile vom oberen Tabellenrand: Summe der vorhergehenden
    /// Zeilenhöhen zuzüglich der Füllränder; symmetrisch zu <see cref="ColumnLeft"/>.
    /// </summary>
    public double RowTopOffset(int row)
    {
        var y = _spacing;
        for (var r = 0; r < row; r++)
            y += _rowHeights[r] + _spacing;
        return y;
    }

    /// <summary>
    /// Gibt an, ob eine Zelle in einem verbundenen Bereich liegt, ohne dessen
    /// linke obere Ankerzelle zu sein.
    /// </summary>
    public bool IsCovered(int row, int col)
        => _mergeByCell.TryGetValue((row, col), out var region)
           && (region.Row1 != row || region.Col1 != col);

    /// <summary>
    /// Rechteck einer Zelle (links, oben, Breite, Höhe); bei verbundenen Zellen umfasst es
    /// den ganzen Verbundbereich samt der inneren Füllränder.
    /// </summary>
    public (double X, double Y, double Width, double Height) CellRect(int row, int col)
    {
        int row1, col1, row2, col2;
        // A cell without a merge entry is treated as a one-cell region.
        if (!_mergeByCell.TryGetValue((row, col), out var region))
            (row1, col1, row2, col2) = (row, col, row, col);
        else
            (row1, col1, row2, col2) = (region.Row1, region.Col1, region.Row2, region.Col2);

        var left = ColumnLeft(col1);
        var top = RowTopOffset(row1);
        // Region bounds are inclusive, so only the spacings between merged columns count. Columns
        // 0..1 with widths {10, 20} and spacing 2 give 32.
        var width = (col2 - col1) * _spacing;
        for (var c = col1; c <= col2; c++) width += _columnWidths[c];
        var height = (row2 - row1) * _spacing;
        for (var r = row1; r <= row2; r++) height += _rowHeights[r];
        return (left, top, width, height);
    }
}
