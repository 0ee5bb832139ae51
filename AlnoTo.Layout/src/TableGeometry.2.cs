/*
 * Computes cell positions and sizes in a table grid from column widths, row heights and one
 * uniform spacing. The spacing sits before the first column or row, between each neighbouring
 * pair, and after the last one. Merged regions are looked up per cell key, so every cell of a
 * region needs its own dictionary entry. CellRect then widens any such cell to its whole region,
 * and IsCovered flags every cell of the region except its top-left one. All offsets are measured
 * from the table's own left and top edge.
 */
namespace AlnoTo.Layout;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Verbundbereich eines Tabellenrasters: erste und letzte Zeile/Spalte (jeweils einschliesslich).</summary>
public readonly record struct TableMergeRegion(int Row1, int Col1, int Row2, int Col2);

/// <summary>
/// Reine Spaltenbreiten/Zeilenhöhen-Geometrie eines (evtl. verbundenen) Tabellenrasters.
/// Getrennt vom Zeichnen, damit Verbindungs-/Geometrietests ohne Zeichenflaeche bleiben.
/// </summary>
public sealed class TableGeometry
{
    public TableGeometry(
        IReadOnlyList<double> columnWidths,
        double[] rowHeights,
        IReadOnlyDictionary<(int Row, int Col), TableMergeRegion> mergeByCell,
        double spacing = 0.0)
    {
        _columnWidths = columnWidths;
        _rowHeights = rowHeights;
        _mergeByCell = mergeByCell;
        _spacing = spacing;
    }

    /// <summary>
    /// With n columns there are n+1 spacing gaps. Example: widths 10 and 20 with spacing 2 give 30
    /// + 3·2 = 36.
    /// </summary>
    public double ColumnSum => _columnWidths.Sum() + ((_columnWidths.Count + 1) * _spacing);
    public double TotalHeight => _rowHeights.Sum() + ((_rowHeights.Length + 1) * _spacing);

    /// <summary>
    /// Starts after the leading gap and adds width plus gap for each earlier column. With widths 10
    /// and 20 and spacing 2, column 1 starts at 2 + 12 = 14. Passing the column count (2) gives 36,
    /// which equals ColumnSum. A larger index fails in the list indexer.
    /// </summary>
    public double ColumnLeft(int col)
    {
        var x = _spacing;
        for (var c = 0; c < col; c++)
        {
            x += _columnWidths[c] + _spacing;
        }

        return x;
    }

    /// <summary>
    /// Mirrors ColumnLeft for rows. The result is a distance below the table top, not a page
    /// coordinate.
    /// </summary>
    public double RowTopOffset(int row)
    {
        var y = _spacing;
        for (var r = 0; r < row; r++)
        {
            y += _rowHeights[r] + _spacing;
        }

        return y;
    }

    /// <summary>Innerer Zellraster-Teil eines horizontalen/vertikalen Verbunds — keine eigene Kante.</summary>
    public bool IsCovered(int row, int col)
    {
        // Only cells listed in a region are matched. The region's first cell is still its own
        // anchor and returns false.
        return _mergeByCell.TryGetValue((row, col), out var region)
               && (region.Row1 != row || region.Col1 != col);
    }

    /// <summary>
    /// Cells without a region entry span only themselves.
    /// </summary>
    public (double X, double Y, double Width, double Height) CellRect(int row, int col)
    {
        // X = linke Kante, Y = Abstand der oberen Kante vom Tabellenanfang; verbundene Zellen umfassen den ganzen Bereich.
        var (r1, c1, r2, c2) = _mergeByCell.TryGetValue((row, col), out var region)
            ? (region.Row1, region.Col1, region.Row2, region.Col2)
            : (row, col, row, col);
        var left = ColumnLeft(c1);
        var top = RowTopOffset(r1);
        // Only the gaps inside the span are counted, not the outer ones. Columns 0..1 with widths
        // 10 and 20 and spacing 2 give 1·2 + 30 = 32. Starting at left 2, the cell ends at 34, one
        // gap before ColumnLeft(2).
        var width = ((c2 - c1) * _spacing) + Enumerable.Range(c1, c2 - c1 + 1).Sum(c => _columnWidths[c]);
        var height = ((r2 - r1) * _spacing) + Enumerable.Range(r1, r2 - r1 + 1).Sum(r => _rowHeights[r]);
        return (left, top, width, height);
    }

    private readonly IReadOnlyList<double> _columnWidths;
    private readonly double[] _rowHeights;
    private readonly IReadOnlyDictionary<(int Row, int Col), TableMergeRegion> _mergeByCell;
    private readonly double _spacing;
}
