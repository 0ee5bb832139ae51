using AlnoTo.Text.Hyphenation;

namespace AlnoTo.Layout;

using System.Runtime.InteropServices;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Imaging;

/// <summary>
/// A grid of cells with borders: the "Table" frame type. Rows are added left to right; <see cref="Layout"/> gives
/// each row the maximum of its cells' measured content heights (merge-aware), and in flow mode hands the rows that
/// do not fit to a remainder table. <see cref="Draw"/> paints area backgrounds, cell visuals and cell content, then
/// either the uniform border per cell or, when edge styles are set, the resolved edge lines.
/// </summary>
public sealed class TableFrame : LayoutObject
{
    /// <summary>
    /// Measuring height for cell content, large enough that nothing is cut while measuring.
    /// </summary>
    private const double UnboundedHeight = 1000000d;

    /// <summary>
    /// Slack for rounding in height sums, so rows that exactly fill the height still fit.
    /// </summary>
    private const double RowFlowTolerance = 0.001d;

    private readonly List<TableCell[]> _rows = new List<TableCell[]>();

    private readonly Dictionary<(int Row, int Col), TableMergeRegion> _mergeByCell = new Dictionary<(int Row, int Col), TableMergeRegion>();

    private readonly Dictionary<int, TableLineStyle> _rowBottomLines = new Dictionary<int, TableLineStyle>();

    private readonly Dictionary<int, TableLineStyle> _columnRightLines = new Dictionary<int, TableLineStyle>();

    private readonly Dictionary<int, TableAreaFill> _rowBackgrounds = new Dictionary<int, TableAreaFill>();

    private readonly Dictionary<int, TableAreaFill> _columnBackgrounds = new Dictionary<int, TableAreaFill>();

    private readonly Dictionary<int, TableShadow> _rowShadows = new Dictionary<int, TableShadow>();

    private readonly Dictionary<int, TableShadow> _columnShadows = new Dictionary<int, TableShadow>();

    /// <summary>
    /// A per-row MINIMUM height. Layout raises a row to at least this; it never shrinks a row whose content is
    /// taller. Keyed by content-row index.
    /// </summary>
    private readonly Dictionary<int, double> _minRowHeights = new Dictionary<int, double>();

    /// <summary>Column widths in points.</summary>
    private readonly List<double> _columnWidths;

    /// <summary>
    /// Rows the last Layout placed on this piece; Draw, DrawTagged and EmitLinks show only these.
    /// </summary>
    private int _lastFittedRowCount;

    private int _headerRowCount;

    private int _headerColumnCount;

    private int _footerRowCount;

    private readonly Dictionary<int, bool> _headerRowRepeatOverride = new Dictionary<int, bool>();

    private readonly Dictionary<int, HyphenationSetting> _columnHyphenation = new Dictionary<int, HyphenationSetting>();

    private double[] _lastRowHeights = Array.Empty<double>();

    /// <summary>
    /// Indexed [row][column]; only merge anchors and unmerged cells get values, covered cells stay
    /// 0 or empty.
    /// </summary>
    private double[][] _lastCellContentHeights = Array.Empty<double[]>();

    private double[][][] _lastObjectHeights = Array.Empty<double[][]>();

    /// <summary>
    /// Creates a table with the given column widths, in points. The number of
    /// widths is the number of cells every row must have.
    /// </summary>
    /// <param name="columnWidths">The non-null, non-empty column widths.</param>
    /// <exception cref="ArgumentException">The width collection is null or empty.</exception>
    public TableFrame(IReadOnlyList<double> columnWidths)
    {
        if (columnWidths == null || columnWidths.Count == 0)
        {
            throw new ArgumentException("Spaltenbreiten duerfen nicht null oder leer sein.", nameof(columnWidths));
        }

        // The widths are copied; later changes to the caller's list do not reach the table.
        _columnWidths = columnWidths.ToList();
    }

    /// <summary>
    /// Gets or sets the border stroke width in points. The spacing between cells is
    /// <see cref="BorderSpacing"/>.
    /// </summary>
    public double BorderWidth { get; set; } = 0.75d;

    /// <summary>Gets or sets the border colour; <see langword="null"/> draws black.</summary>
    public IReadOnlyList<double>? BorderColor { get; set; }

    /// <summary>
    /// The spacing between adjacent cells and around the grid, in points. Zero keeps the table
    /// gapless. Stroke widths remain separate.
    /// </summary>
    public double BorderSpacing { get; set; }

    /// <summary>Gets the column widths in points.</summary>
    public IReadOnlyList<double> ColumnWidths => _columnWidths;

    /// <summary>
    /// Gets or sets the optional table hyphenation policy. A
    /// per-column policy can override it through
    /// <see cref="SetColumnHyphenation(int, HyphenationSetting)"/>.
    /// </summary>
    public HyphenationSetting Hyphenation { get; set; }

    /// <summary>
    /// Sets a per-column hyphenation override over the table policy; an
    /// unset setting removes the override.
    /// </summary>
    /// <param name="column">A zero-based column index.</param>
    /// <param name="setting">The validated, possibly unset setting.</param>
    /// <exception cref="ArgumentOutOfRangeException">The index is negative.</exception>
    public void SetColumnHyphenation(int column, HyphenationSetting setting)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(column);
        if (setting.IsSet)
        {
            _columnHyphenation[column] = setting;
        }
        else
        {
            _columnHyphenation.Remove(column);
        }
    }

    /// <summary>Returns the column override, or unset.</summary>
    public HyphenationSetting ColumnHyphenation(int column)
        => _columnHyphenation.TryGetValue(column, out HyphenationSetting setting)
            ? setting
            : default;

    /// <summary>Enumerates every column override.</summary>
    public IEnumerable<KeyValuePair<int, HyphenationSetting>> ColumnHyphenations() => _columnHyphenation;

    /// <summary>Gets the number of rows.</summary>
    public int RowCount => _rows.Count;

    /// <summary>Adds one row; it must hold exactly one cell per column, and no cell may contain this table.</summary>
    public TableFrame AddRow(params TableCell[] cells)
    {
        ArgumentNullException.ThrowIfNull(cells);
        if (cells.Length != _columnWidths.Count)
        {
            throw new ArgumentException($"Erwartet {_columnWidths.Count} Zelle(n) (Spaltenzahl), erhalten {cells.Length}.", nameof(cells));
        }

        foreach (TableCell cell in cells)
        {
            foreach (LayoutObject obj in cell.Objects)
            {
                if (ReferenceEquals(obj, this))
                {
                    throw new ArgumentException("Eine Zelle darf nicht diese Tabelle selbst als Inhalts-Objekt enthalten (Selbstreferenz/Zyklus).", nameof(cells));
                }
            }
        }

        // The array is copied, so the caller may reuse it; the TableCell objects are stored as
        // given.
        _rows.Add(cells.ToArray());
        return this;
    }

    /// <summary>Returns the cell at the given row and column.</summary>
    public TableCell Cell(int row, int col)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(row);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(row, _rows.Count);
        ArgumentOutOfRangeException.ThrowIfNegative(col);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(col, _columnWidths.Count);
        return _rows[row][col];
    }

    /// <summary>Sets the bottom line of a row; <see langword="null"/> removes the override.</summary>
    public void SetRowBottomLine(int row, TableLineStyle? style)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(row);
        if (style == null)
        {
            _rowBottomLines.Remove(row);
            return;
        }

        _rowBottomLines[row] = style;
    }

    public TableLineStyle? GetRowBottomLine(int row) => _rowBottomLines.TryGetValue(row, out TableLineStyle? style) ? style : null;

    /// <summary>Sets the right line of a column; <see langword="null"/> removes the override.</summary>
    public void SetColumnRightLine(int col, TableLineStyle? style)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(col);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(col, _columnWidths.Count);
        if (style == null)
        {
            _columnRightLines.Remove(col);
            return;
        }

        _columnRightLines[col] = style;
    }

    public TableLineStyle? GetColumnRightLine(int col) => _columnRightLines.TryGetValue(col, out TableLineStyle? style) ? style : null;

    /// <summary>Sets the background of a row; <see langword="null"/> removes it.</summary>
    public void SetRowBackground(int row, TableAreaFill? fill)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(row);
        if (fill == null)
        {
            _rowBackgrounds.Remove(row);
            return;
        }

        _rowBackgrounds[row] = fill;
    }

    public void SetRowBackground(int row, IReadOnlyList<double> color) => SetRowBackground(row, TableAreaFill.Solid(color));

    public void SetRowBackground(int row, FrameGradient gradient) => SetRowBackground(row, TableAreaFill.Verlauf(gradient));

    public TableAreaFill? GetRowBackground(int row) => _rowBackgrounds.TryGetValue(row, out TableAreaFill? fill) ? fill : null;

    /// <summary>Sets the background of a column; <see langword="null"/> removes it.</summary>
    public void SetColumnBackground(int col, TableAreaFill? fill)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(col);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(col, _columnWidths.Count);
        if (fill == null)
        {
            _columnBackgrounds.Remove(col);
            return;
        }

        _columnBackgrounds[col] = fill;
    }

    public void SetColumnBackground(int col, IReadOnlyList<double> color) => SetColumnBackground(col, TableAreaFill.Solid(color));

    public void SetColumnBackground(int col, FrameGradient gradient) => SetColumnBackground(col, TableAreaFill.Verlauf(gradient));

    public TableAreaFill? GetColumnBackground(int col) => _columnBackgrounds.TryGetValue(col, out TableAreaFill? fill) ? fill : null;

    /// <summary>Sets the shadow of a row; <see langword="null"/> removes it.</summary>
    public void SetRowShadow(int row, TableShadow? shadow)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(row);
        if (shadow == null)
        {
            _rowShadows.Remove(row);
            return;
        }

        _rowShadows[row] = shadow;
    }

    public TableShadow? GetRowShadow(int row) => _rowShadows.TryGetValue(row, out TableShadow? s) ? s : null;

    /// <summary>Overrides the top border edge. <see langword="null"/> uses the shorthand border.</summary>
    public TableLineStyle? OuterTop { get; set; }

    /// <summary>Overrides the right border edge. <see langword="null"/> uses the shorthand border.</summary>
    public TableLineStyle? OuterRight { get; set; }

    /// <summary>Overrides the bottom border edge. <see langword="null"/> uses the shorthand border.</summary>
    public TableLineStyle? OuterBottom { get; set; }

    /// <summary>Overrides the left border edge. <see langword="null"/> uses the shorthand border.</summary>
    public TableLineStyle? OuterLeft { get; set; }

    /// <summary>Fallback line between rows when no row-bottom override exists.</summary>
    public TableLineStyle? InnerHorizontal { get; set; }

    /// <summary>Fallback line between columns when no column-right override exists.</summary>
    public TableLineStyle? InnerVertical { get; set; }

    /// <summary>Gets or sets how many leading rows are header rows.</summary>
    public int HeaderRowCount
    {
        get => _headerRowCount;
        set => _headerRowCount = Math.Max(0, value);
    }

    /// <summary>Gets or sets how many leading columns paint and emit as header cells.</summary>
    public int HeaderColumnCount
    {
        get => _headerColumnCount;
        set => _headerColumnCount = Math.Max(0, value);
    }

    /// <summary>Gets or sets how many trailing rows are footer rows.</summary>
    public int FooterRowCount
    {
        get => _footerRowCount;
        set => _footerRowCount = Math.Max(0, value);
    }

    /// <summary>Gets or sets leading header-row presence.</summary>
    public bool HasHeader
    {
        get => _headerRowCount > 0;
        // Turning it on keeps an existing count above one; turning it off clears the count.
        set => _headerRowCount = value ? Math.Max(1, _headerRowCount) : 0;
    }

    /// <summary>Gets or sets leading header-column presence.</summary>
    public bool HasHeaderColumn
    {
        get => _headerColumnCount > 0;
        set => _headerColumnCount = value ? Math.Max(1, _headerColumnCount) : 0;
    }

    /// <summary>Gets or sets the fallback fill for header-row cells without explicit backgrounds.</summary>
    public IReadOnlyList<double>? HeaderBackground { get; set; }

    /// <summary>Gets or sets the fallback for header-column cells in rows outside the row-header block.</summary>
    public IReadOnlyList<double>? HeaderColumnBackground { get; set; }

    /// <summary>Gets or sets whether header rows repeat on every continuation page.</summary>
    public bool RepeatHeader { get; set; } = true;

    /// <summary>Overrides repeated-header behavior for one header row; unset rows use <see cref="RepeatHeader"/>.</summary>
    public void SetHeaderRowRepeat(int row, bool repeat)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(row);
        _headerRowRepeatOverride[row] = repeat;
    }

    public bool GetHeaderRowRepeat(int row)
        => _headerRowRepeatOverride.TryGetValue(row, out bool value) ? value : RepeatHeader;

    private List<int> RepeatedHeaderRows()
    {
        List<int> rows = new List<int>();
        // Header rows beyond the existing rows are ignored.
        for (int row = 0; row < _headerRowCount && row < _rows.Count; row++)
        {
            if (GetHeaderRowRepeat(row))
            {
                rows.Add(row);
            }
        }

        return rows;
    }

    /// <summary>
    /// A header-row cell takes HeaderBackground even in a header column, so corner cells use the
    /// row colour. The header-column colour applies only below the header rows.
    /// </summary>
    private IReadOnlyList<double>? HeaderDefaultBackground(int row, int col)
        => row < _headerRowCount ? HeaderBackground : col < _headerColumnCount ? HeaderColumnBackground : null;

    /// <summary>Sets a minimum height for one row; a non-positive or non-finite value clears it.</summary>
    public void SetMinRowHeight(int row, double minHeight)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(row);
        if (minHeight <= 0d || !double.IsFinite(minHeight))
        {
            _minRowHeights.Remove(row);
            return;
        }

        _minRowHeights[row] = minHeight;
    }

    public double GetMinRowHeight(int row) => _minRowHeights.TryGetValue(row, out double h) ? h : 0d;

    public void ClearMinRowHeights() => _minRowHeights.Clear();

    /// <summary>The per-row heights the last <see cref="Layout"/> produced, in points.
    /// Empty until a layout has run.</summary>
    public IReadOnlyList<double> LastRowHeights => _lastRowHeights;

    public void SetColumnShadow(int col, TableShadow? shadow)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(col);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(col, _columnWidths.Count);
        if (shadow == null)
        {
            _columnShadows.Remove(col);
            return;
        }

        _columnShadows[col] = shadow;
    }

    public TableShadow? GetColumnShadow(int col) => _columnShadows.TryGetValue(col, out TableShadow? s) ? s : null;

    /// <summary>True when any edge/grid/row-bottom/column-right override or any cell line style is set.
    /// This routes rendering through the edge-line drawer; cell-level overrides are honoured by either drawer.</summary>
    public bool HasEdgeLineStyles => OuterTop != null || OuterRight != null
        || OuterBottom != null || OuterLeft != null || InnerHorizontal != null || InnerVertical != null
        || _rowBottomLines.Count > 0 || _columnRightLines.Count > 0
        || _rows.Any(row => row.Any(cell => cell.HasLineStyle));

    /// <summary>Merges the rectangular cell range between the given row/column corners. A range
    /// overlapping an existing merge is rejected. The top-left cell keeps its content.</summary>
    public void MergeCells(int row1, int col1, int row2, int col2)
    {
        if (row1 < 0 || col1 < 0 || row2 < row1 || col2 < col1 || row2 >= _rows.Count || col2 >= _columnWidths.Count)
        {
            throw new ArgumentException($"Ungueltiger Merge-Bereich ({row1},{col1})-({row2},{col2}) fuer ein {_rows.Count}x{_columnWidths.Count}-Gitter.", nameof(row2));
        }

        // The whole range is checked before anything is written, so a rejected merge leaves the
        // map unchanged.
        for (int r = row1; r <= row2; r++)
        {
            for (int c = col1; c <= col2; c++)
            {
                if (_mergeByCell.ContainsKey((r, c)))
                {
                    throw new ArgumentException($"Merge-Bereich ({row1},{col1})-({row2},{col2}) ueberlappt einen bestehenden Merge bei Zelle ({r},{c}).", nameof(row1));
                }
            }
        }

        // Every covered cell maps to the same region, so DistinctMergeRegions yields one entry per
        // merge.
        TableMergeRegion region = new TableMergeRegion(row1, col1, row2, col2);
        for (int r = row1; r <= row2; r++)
        {
            for (int c = col1; c <= col2; c++)
            {
                _mergeByCell[(r, c)] = region;
            }
        }
    }

    /// <summary>Removes the merge span covering the given cell, if any.</summary>
    public void SplitCell(int row, int col)
    {
        if (row < 0 || row >= _rows.Count || col < 0 || col >= _columnWidths.Count)
        {
            throw new ArgumentException($"Zelle ({row},{col}) liegt ausserhalb des {_rows.Count}x{_columnWidths.Count}-Gitters.", nameof(row));
        }

        // Any cell of a merge removes the whole merge; a cell outside every merge is left as is.
        if (!_mergeByCell.TryGetValue((row, col), out TableMergeRegion region))
        {
            return;
        }

        for (int r = region.Row1; r <= region.Row2; r++)
        {
            for (int c = region.Col1; c <= region.Col2; c++)
            {
                _mergeByCell.Remove((r, c));
            }
        }
    }

    /// <summary>True for every grid cell covered by a merge span, including a top-left anchor.</summary>
    public bool IsMerged(int row, int col) => _mergeByCell.ContainsKey((row, col));

    /// <summary>Each distinct merge span currently occupying the grid.</summary>
    public IReadOnlyCollection<TableMergeRegion> MergeRegions => DistinctMergeRegions();

    /// <summary>A snapshot of each distinct merge span as row/column corner tuples.</summary>
    public IReadOnlyList<(int Row1, int Col1, int Row2, int Col2)> GetMergeRegions()
    {
        List<(int Row1, int Col1, int Row2, int Col2)> regions = new List<(int Row1, int Col1, int Row2, int Col2)>();
        regions.AddRange(DistinctMergeRegions().Select(region => (region.Row1, region.Col1, region.Row2, region.Col2)));
        return regions.AsReadOnly();
    }

    /// <summary>Exact per-row bottom-edge overrides.</summary>
    public IReadOnlyDictionary<int, TableLineStyle> RowBottomLines => _rowBottomLines;

    /// <summary>Exact per-column right-edge overrides.</summary>
    public IReadOnlyDictionary<int, TableLineStyle> ColumnRightLines => _columnRightLines;

    /// <summary>The cells of one row, in left-to-right order.</summary>
    public IReadOnlyList<TableCell> Row(int row)
    {
        // No own bounds check; an invalid index throws from the list indexer.
        return _rows[row];
    }

    /// <summary>Yields all cell objects in row-major order.</summary>
    public override IEnumerable<LayoutObject> Children
    {
        get
        {
            foreach (TableCell[] row in _rows)
            {
                foreach (TableCell cell in row)
                {
                    foreach (LayoutObject child in cell.Objects)
                    {
                        yield return child;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Copies this table, recursively cloning every cell. Column widths, border
    /// and structural state, merge spans, row/column overrides, backgrounds,
    /// shadows, minimum row heights and repeat marks are retained, along with
    /// the base frame values.
    /// </summary>
    /// <returns>A mutation-independent table subtree.</returns>
    public override LayoutObject Clone()
    {
        // Layout results are not copied; the clone draws nothing until it has been laid out.
        TableFrame copy = new TableFrame(_columnWidths)
        {
            BorderWidth = BorderWidth,
            BorderColor = BorderColor,
            BorderSpacing = BorderSpacing,
            OuterTop = OuterTop,
            OuterRight = OuterRight,
            OuterBottom = OuterBottom,
            OuterLeft = OuterLeft,
            InnerHorizontal = InnerHorizontal,
            InnerVertical = InnerVertical,
            HeaderRowCount = HeaderRowCount,
            HeaderColumnCount = HeaderColumnCount,
            FooterRowCount = FooterRowCount,
            HeaderBackground = HeaderBackground,
            HeaderColumnBackground = HeaderColumnBackground,
            RepeatHeader = RepeatHeader,
            Hyphenation = Hyphenation,
        };
        foreach (TableCell[] row in _rows)
        {
            TableCell[] cells = new TableCell[row.Length];
            for (int i = 0; i < row.Length; i++)
            {
                cells[i] = row[i].Clone();
            }

            // Rows go in before merges, because MergeCells checks its range against the rows
            // present.
            copy.AddRow(cells);
        }

        foreach (TableMergeRegion region in DistinctMergeRegions())
        {
            copy.MergeCells(region.Row1, region.Col1, region.Row2, region.Col2);
        }

        foreach (KeyValuePair<int, TableLineStyle> kvp in _rowBottomLines)
        {
            int row = kvp.Key;
            TableLineStyle style = kvp.Value;
            copy.SetRowBottomLine(row, style);
        }

        foreach (KeyValuePair<int, TableLineStyle> kvp in _columnRightLines)
        {
            int col = kvp.Key;
            TableLineStyle style = kvp.Value;
            copy.SetColumnRightLine(col, style);
        }

        foreach (KeyValuePair<int, TableAreaFill> kvp in _rowBackgrounds)
        {
            int row = kvp.Key;
            TableAreaFill fill = kvp.Value;
            copy.SetRowBackground(row, fill);
        }

        foreach (KeyValuePair<int, TableAreaFill> kvp in _columnBackgrounds)
        {
            int col = kvp.Key;
            TableAreaFill fill = kvp.Value;
            copy.SetColumnBackground(col, fill);
        }

        foreach (KeyValuePair<int, TableShadow> kvp in _rowShadows)
        {
            int row = kvp.Key;
            TableShadow shadow = kvp.Value;
            copy.SetRowShadow(row, shadow);
        }

        foreach (KeyValuePair<int, double> kvp in _minRowHeights)
        {
            int row = kvp.Key;
            double h = kvp.Value;
            copy.SetMinRowHeight(row, h);
        }

        foreach (KeyValuePair<int, TableShadow> kvp in _columnShadows)
        {
            int col = kvp.Key;
            TableShadow shadow = kvp.Value;
            copy.SetColumnShadow(col, shadow);
        }

        foreach (KeyValuePair<int, bool> kvp in _headerRowRepeatOverride)
        {
            int row = kvp.Key;
            bool repeat = kvp.Value;
            copy.SetHeaderRowRepeat(row, repeat);
        }

        foreach (KeyValuePair<int, HyphenationSetting> kvp in _columnHyphenation)
        {
            copy.SetColumnHyphenation(kvp.Key, kvp.Value);
        }

        this.CopyBaseTo(copy);
        return copy;
    }

    /// <inheritdoc />
    public override LayoutResult Layout(Size available)
    {
        using IDisposable recursionGuard = EnterLayoutRecursion();
        // The guard is released when LayoutCore returns or throws.
        return LayoutCore(available);
    }

    private LayoutResult LayoutCore(Size available)
    {
        // A positive frame height takes the place of the available height.
        double height = FrameSize.Height > 0d ? FrameSize.Height : available.Height;
        double[] rowHeights = new double[_rows.Count];
        double[][] cellContentHeights = new double[_rows.Count][];
        double[][][] objectHeights = new double[_rows.Count][][];
        for (int r = 0; r < _rows.Count; r++)
        {
            cellContentHeights[r] = new double[_rows[r].Length];
            objectHeights[r] = new double[_rows[r].Length][];
            for (int c = 0; c < _rows[r].Length; c++)
            {
                objectHeights[r][c] = Array.Empty<double>();
            }
        }

        // Non-anchor covered cells are intentionally skipped: the merged span belongs to
        // the top-left anchor. A zero-height non-anchor would otherwise erase that anchor's
        // height in a usual max-row contribution.
        List<(int R1, int R2, double H)> spanCandidates = new List<(int R1, int R2, double H)>();
        for (int r = 0; r < _rows.Count; r++)
        {
            TableCell[] row = _rows[r];
            for (int c = 0; c < row.Length; c++)
            {
                bool isAnchorCell = true;
                int spanCol = c;
                int spanRow = r;
                int spanEndRow = r;
                int spanEndCol = c;
                if (_mergeByCell.TryGetValue((r, c), out TableMergeRegion region))
                {
                    if (region.Row1 != r || region.Col1 != c)
                    {
                        isAnchorCell = false;
                    }
                    else
                    {
                        spanRow = region.Row1;
                        spanCol = region.Col1;
                        spanEndRow = region.Row2;
                        spanEndCol = region.Col2;
                    }
                }

                if (!isAnchorCell)
                {
                    continue;
                }

                TableCell cell = row[c];
                double spanWidth = 0d;
                for (int x = spanCol; x <= spanEndCol; x++)
                {
                    spanWidth += _columnWidths[x];
                }

                // Padding applies on both sides; padding wider than the span gives a zero content
                // width, never a negative one.
                double innerWidth = Math.Max(0d, spanWidth - 2d * cell.Padding);
                (double contentHeight, double[] objHeights) = MeasureCellContent(cell, innerWidth);
                cellContentHeights[r][c] = contentHeight;
                objectHeights[r][c] = objHeights;
                double cellNeeded = contentHeight + 2d * cell.Padding;
                if (spanEndRow == spanRow)
                {
                    rowHeights[spanRow] = Math.Max(rowHeights[spanRow], cellNeeded);
                }
                else
                {
                    spanCandidates.Add((spanRow, spanEndRow, cellNeeded));
                }
            }
        }

        // A row never renders shorter than its minimum height. Applied before the group loop
        // so a spanning cell sees the raised row heights.
        for (int r = 0; r < rowHeights.Length; r++)
        {
            if (_minRowHeights.TryGetValue(r, out double minH))
            {
                rowHeights[r] = Math.Max(rowHeights[r], minH);
            }
        }

        // Each spanning cell taller than the rows it covers pushes the whole shortfall into its
        // last row. Example: a span over rows 2 and 3 with heights 10 and 12 that needs 30 raises
        // row 3 to 20. Spans are handled in anchor order, so a later span sees rows an earlier one
        // already raised.
        foreach ((int groupRow1, int groupRow2, double needed) in spanCandidates)
        {
            double groupSum = 0d;
            for (int y = groupRow1; y <= groupRow2; y++)
            {
                groupSum += rowHeights[y];
            }

            if (needed > groupSum)
            {
                rowHeights[groupRow2] += needed - groupSum;
            }
        }

        // Stored before the Fixed and flow branches, so Draw and TrySplitOversizedRow see these
        // heights whatever the outcome.
        _lastRowHeights = rowHeights;
        _lastCellContentHeights = cellContentHeights;
        _lastObjectHeights = objectHeights;

        // Spacing lies before, between and after the columns: three 100pt columns with spacing 2
        // give 300 + 4 × 2 = 308.
        double fullWidth = _columnWidths.Sum() + (_columnWidths.Count + 1) * BorderSpacing;
        double fullHeight = rowHeights.Sum() + (rowHeights.Length + 1) * BorderSpacing;
        Size needed2D = new Size(fullWidth, fullHeight);
        // Fixed sizing never splits; every row counts as fitted, even past the available height.
        if (Sizing == SizingMode.Fixed)
        {
            _lastFittedRowCount = _rows.Count;
            return new LayoutResult(needed2D, needed2D, null);
        }

        // An empty table, or one within the height plus tolerance, is placed whole.
        if (_rows.Count == 0 || fullHeight <= height + RowFlowTolerance)
        {
            _lastFittedRowCount = _rows.Count;
            // The placed height is clipped to the measured table height.
            double placedHeight = Math.Min(height, needed2D.Height);
            return new LayoutResult(new Size(fullWidth, placedHeight), needed2D, null);
        }

        // Flow mode: consume only complete logical rows. Because span heights are already
        // normalized into the real row heights above, the smallest consumable
        // run is the whole carried-span component, never only its anchor row.
        int[] rowBlockEnd = ComputeAtomicBlockEnds();
        int consumedRows = 0;
        // The top spacing is counted once; each row then adds its height plus the spacing below
        // it. Example: spacing 2 and rows of 20 and 30 give 2 + 22 + 32 = 56.
        double consumedHeight = BorderSpacing;
        int scan = 0;
        while (scan < _rows.Count)
        {
            int runEnd = rowBlockEnd[scan];
            double runHeight = 0d;
            for (int r = scan; r <= runEnd; r++)
            {
                runHeight += rowHeights[r] + BorderSpacing;
            }

            // The first run that overflows ends the scan, even if a later, shorter run would fit,
            // so rows keep their order.
            if (consumedHeight + runHeight > height + RowFlowTolerance)
            {
                break;
            }

            consumedHeight += runHeight;
            consumedRows = runEnd + 1;
            scan = runEnd + 1;
        }

        _lastFittedRowCount = consumedRows;
        int headerRowCount = Math.Min(_headerRowCount, _rows.Count);
        // With repeating headers a piece must hold the header rows plus at least one more row, so
        // a piece of headers only is refused. Without them it must hold at least one row and all
        // header rows. Example: 2 repeating header rows need 3 fitted rows.
        int minimumRowCount = RepeatedHeaderRows().Count > 0 ? headerRowCount + 1 : Math.Max(1, headerRowCount);
        if (consumedRows < minimumRowCount)
        {
            // A complete row or repeated row-header group still cannot fit.
            return new LayoutResult(new Size(fullWidth, 0d), needed2D, null);
        }

        // No remainder is built when every row was consumed.
        TableFrame? tail = consumedRows < _rows.Count ? BuildRemainder(consumedRows) : null;
        return new LayoutResult(new Size(fullWidth, consumedHeight), needed2D, tail);
    }

    /// <summary>Computes, for every row, the inclusive end index of the smallest
    /// indivisible row run containing it. Overlapping row-merge regions are expanded
    /// to a fixed point, so a carried span and all covered rows cross a page boundary together.</summary>
    private int[] ComputeAtomicBlockEnds()
    {
        int[] end = new int[_rows.Count];
        for (int r = 0; r < _rows.Count; r++)
        {
            end[r] = r;
        }

        // Only merges covering more than one row tie rows together; a merge within one row never
        // forces rows onto the same page.
        foreach (TableMergeRegion span in DistinctMergeRegions())
        {
            if (span.Row2 > span.Row1)
            {
                for (int r = span.Row1; r <= span.Row2; r++)
                {
                    if (span.Row2 > end[r])
                    {
                        end[r] = span.Row2;
                    }
                }
            }
        }

        // Widens each run until no row inside it reaches further. Example: merges over rows 1–3
        // and 3–5 first give end[1] = 3, then row 3 reaches 5, so rows 1 to 5 move as one block.
        for (int i = 0; i < _rows.Count; i++)
        {
            int run = end[i];
            bool changed;
            do
            {
                changed = false;
                for (int j = i; j <= run; j++)
                {
                    if (end[j] > run)
                    {
                        run = end[j];
                        changed = true;
                    }
                }
            }
            while (changed);

            end[i] = run;
        }

        return end;
    }

    private HashSet<TableMergeRegion> DistinctMergeRegions()
    {
        HashSet<TableMergeRegion> unique = new HashSet<TableMergeRegion>();
        foreach (TableMergeRegion span in _mergeByCell.Values)
        {
            unique.Add(span);
        }

        return unique;
    }

    /// <summary>
    /// Splits the first body row, whose cells hold at most one plain text frame each, into a
    /// head row that fits the available height and a continuation row directly below it.
    /// Row-keyed overrides shift with the inserted row. Returns false when the row cannot be split.
    /// </summary>
    public bool TrySplitOversizedRow(Size available)
    {
        double height = FrameSize.Height > 0d ? FrameSize.Height : available.Height;
        double[] rowHeights = _lastRowHeights;
        int headerRowCount = Math.Min(_headerRowCount, _rows.Count);
        // Needs heights from a layout of the current rows. A row count changed since then, or a
        // table holding only header rows, cannot be split.
        if (rowHeights.Length != _rows.Count || headerRowCount >= _rows.Count)
        {
            return false;
        }

        double usedHeight = BorderSpacing;
        for (int r = 0; r < headerRowCount; r++)
        {
            usedHeight += rowHeights[r] + BorderSpacing;
        }

        int row = headerRowCount;
        // Merge indices are not shifted by the insert, so any merge ending at or below the split
        // row refuses the split.
        if (_mergeByCell.Values.Any(m => m.Row2 >= row))
        {
            return false;
        }

        // Space for the split row: the height minus the top spacing, the header rows with their
        // spacing, and the spacing below this row. Example: height 200, spacing 2 and one 20pt
        // header give 200 − 24 − 2 = 174, plus the tolerance.
        double rowSpace = height + RowFlowTolerance - usedHeight - BorderSpacing;
        TableCell[] cells = _rows[row];
        TableCell[] head = new TableCell[cells.Length];
        TableCell[] tail = new TableCell[cells.Length];
        bool headHasContent = false;
        bool tailHasContent = false;
        for (int c = 0; c < cells.Length; c++)
        {
            TableCell cell = cells[c];
            double innerWidth = _columnWidths[c] - 2d * cell.Padding;
            double innerHeight = rowSpace - 2d * cell.Padding;
            if (innerWidth <= 0d || innerHeight <= 0d)
            {
                return false;
            }

            if (cell.Objects.Count == 0)
            {
                head[c] = CopyCell(cell, Array.Empty<LayoutObject>());
                tail[c] = CopyCell(cell, Array.Empty<LayoutObject>());
                continue;
            }

            // Only one text frame without runs can be cut, because the cut is made on its plain
            // Text.
            if (cell.Objects.Count != 1 || cell.Objects[0] is not TextFrame text || text.Runs.Count > 0)
            {
                return false;
            }

            // The probe is laid out with the cell's inner box as its fixed size to find how much
            // text fits.
            TextFrame probe = text.Continuation(text.Text);
            probe.Sizing = SizingMode.Fixed;
            probe.FrameSize = new Size(innerWidth, innerHeight);
            LayoutResult result = probe.Layout(new Size(innerWidth, innerHeight));
            // Without a text remainder either everything fit, so the whole text stays on the head,
            // or nothing was placed, so it all moves to the continuation row.
            if (result.Remainder is not TextFrame rest)
            {
                if (result.PlacedSize.Height + RowFlowTolerance < result.NeededSize.Height || result.PlacedSize.Height <= 0d)
                {
                    head[c] = CopyCell(cell, Array.Empty<LayoutObject>());
                    tail[c] = CopyCell(cell, text.Continuation(text.Text));
                    tailHasContent = true;
                }
                else
                {
                    head[c] = CopyCell(cell, text.Continuation(text.Text));
                    tail[c] = CopyCell(cell, Array.Empty<LayoutObject>());
                    headHasContent = true;
                }

                continue;
            }

            // The cut is only usable when the remainder is literally the end of the original text.
            // The head is then the leading part.
            if (!text.Text.EndsWith(rest.Text, StringComparison.Ordinal))
            {
                return false;
            }

            // Example: "alpha beta gamma" with remainder "gamma" leaves the head "alpha beta" once
            // trailing spaces are trimmed.
            string headText = text.Text.Substring(0, text.Text.Length - rest.Text.Length).TrimEnd();
            if (headText.Length == 0)
            {
                head[c] = CopyCell(cell, Array.Empty<LayoutObject>());
                tail[c] = CopyCell(cell, text.Continuation(text.Text));
                tailHasContent = true;
            }
            else
            {
                head[c] = CopyCell(cell, text.Continuation(headText));
                tail[c] = CopyCell(cell, rest);
                headHasContent = true;
                tailHasContent = true;
            }
        }

        // A split that puts all content on one side would only add an empty row and make no
        // progress, so it is refused.
        if (!headHasContent || !tailHasContent)
        {
            return false;
        }

        // The head replaces the original row in place and the continuation goes directly below it.
        // The row-keyed maps are then re-keyed to match.
        _rows[row] = head;
        _rows.Insert(row + 1, tail);
        // The bottom line belongs under the continuation, now the lower half. Shadow, minimum
        // height and repeat override move there too. Only the background stays on both halves.
        ShiftRowKeys(_rowBottomLines, row, keepOnHead: false);
        ShiftRowKeys(_rowShadows, row, keepOnHead: false);
        ShiftRowKeys(_minRowHeights, row, keepOnHead: false);
        ShiftRowKeys(_rowBackgrounds, row, keepOnHead: true);
        ShiftRowKeys(_headerRowRepeatOverride, row, keepOnHead: false);
        return true;
    }

    /// <summary>Moves row-keyed entries below an inserted continuation row; the split row's entry goes to
    /// the continuation and, when <paramref name="keepOnHead"/> is set, also stays on the head row.</summary>
    private static void ShiftRowKeys<T>(Dictionary<int, T> map, int splitRow, bool keepOnHead)
    {
        // The entries are snapshotted and the map cleared first, so a moved key never overwrites
        // an entry not yet moved. Example: splitting row 4 turns keys {2, 4, 6} into {2, 5, 7},
        // plus 4 when keepOnHead is set.
        List<KeyValuePair<int, T>> entries = map.ToList();
        map.Clear();
        foreach (KeyValuePair<int, T> kvp in entries)
        {
            int row = kvp.Key;
            T value = kvp.Value;
            if (row < splitRow)
            {
                map[row] = value;
            }
            else if (row == splitRow)
            {
                map[splitRow + 1] = value;
                if (keepOnHead)
                {
                    map[splitRow] = value;
                }
            }
            else
            {
                map[row + 1] = value;
            }
        }
    }

    private static TableCell CopyCell(TableCell cell, params LayoutObject[] objects)
    {
        return new TableCell(objects)
        {
            Background = cell.Background,
            BackgroundGradient = cell.BackgroundGradient,
            BackgroundImage = cell.BackgroundImage,
            BackgroundImageFit = cell.BackgroundImageFit,
            BackgroundImageSource = cell.BackgroundImageSource,
            Shadow = cell.Shadow,
            Hyphenation = cell.Hyphenation,
            Padding = cell.Padding,
            Spacing = cell.Spacing,
            VerticalAlignment = cell.VerticalAlignment,
            BorderTop = cell.BorderTop,
            BorderRight = cell.BorderRight,
            BorderBottom = cell.BorderBottom,
            BorderLeft = cell.BorderLeft,
        };
    }

    /// <summary>Builds the table holding the rows that did not fit: the repeated header rows, then the rows
    /// from <paramref name="fittedRowCount"/> on. Row-scoped overrides and merges are keyed to the shifted row
    /// indices; those of rows already shown are dropped.</summary>
    private TableFrame BuildRemainder(int fittedRowCount)
    {
        List<int> repeated = RepeatedHeaderRows();
        int repeatedCount = repeated.Count;
        // HeaderRowCount counts only the repeated rows, so a non-repeating header row shown on the
        // first piece is no header here.
        TableFrame remainder = new TableFrame(_columnWidths)
        {
            BorderWidth = BorderWidth,
            BorderColor = BorderColor,
            BorderSpacing = BorderSpacing,
            HeaderRowCount = repeatedCount,
            HeaderColumnCount = HeaderColumnCount,
            HeaderBackground = HeaderBackground,
            HeaderColumnBackground = HeaderColumnBackground,
            RepeatHeader = RepeatHeader,
            OuterTop = OuterTop,
            OuterRight = OuterRight,
            OuterBottom = OuterBottom,
            OuterLeft = OuterLeft,
            InnerHorizontal = InnerHorizontal,
            InnerVertical = InnerVertical,
            FooterRowCount = FooterRowCount,
            Hyphenation = Hyphenation,
        };
        // Maps each repeated header row to its place at the top of the remainder. Rows from
        // fittedRowCount on follow after them. Example: with headers 0 and 1 repeated and 5 rows
        // fitted, row 7 becomes 7 − 5 + 2 = 4. Non-repeating header rows and other rows already
        // shown map to nothing.
        Dictionary<int, int> repeatIndex = new Dictionary<int, int>();
        for (int i = 0; i < repeated.Count; i++)
        {
            repeatIndex[repeated[i]] = i;
        }

        foreach (int row in repeated)
        {
            // AddRow copies the row array, but the TableCell objects are the same ones this table
            // holds, so a repeated header row's cells belong to both tables.
            remainder.AddRow(_rows[row]);
        }

        for (int r = fittedRowCount; r < _rows.Count; r++)
        {
            remainder.AddRow(_rows[r]);
        }

        // Marked explicitly so these rows repeat again on later pieces. This table's per-row
        // overrides are keyed to its own indices and are not carried.
        for (int i = 0; i < repeatedCount; i++)
        {
            remainder.SetHeaderRowRepeat(i, true);
        }

        // Column-scoped overrides span every visible row, so they carry to the remainder unchanged.
        foreach (KeyValuePair<int, TableLineStyle> kvp in _columnRightLines)
        {
            int col = kvp.Key;
            TableLineStyle style = kvp.Value;
            remainder.SetColumnRightLine(col, style);
        }

        foreach (KeyValuePair<int, TableAreaFill> kvp in _columnBackgrounds)
        {
            int col = kvp.Key;
            TableAreaFill fill = kvp.Value;
            remainder.SetColumnBackground(col, fill);
        }

        foreach (KeyValuePair<int, TableShadow> kvp in _columnShadows)
        {
            int col = kvp.Key;
            TableShadow shadow = kvp.Value;
            remainder.SetColumnShadow(col, shadow);
        }

        foreach (KeyValuePair<int, HyphenationSetting> kvp in _columnHyphenation)
        {
            remainder.SetColumnHyphenation(kvp.Key, kvp.Value);
        }

        // Row-scoped overrides follow their rows into the remainder; rows already shown
        // (other than repeated headers) drop them.
        foreach (KeyValuePair<int, TableAreaFill> kvp in _rowBackgrounds)
        {
            int row = kvp.Key;
            TableAreaFill fill = kvp.Value;
            if (MapRow(row) is int shifted)
            {
                remainder.SetRowBackground(shifted, fill);
            }
        }

        foreach (KeyValuePair<int, TableShadow> kvp in _rowShadows)
        {
            int row = kvp.Key;
            TableShadow shadow = kvp.Value;
            if (MapRow(row) is int shifted)
            {
                remainder.SetRowShadow(shifted, shadow);
            }
        }

        foreach (KeyValuePair<int, double> kvp in _minRowHeights)
        {
            int row = kvp.Key;
            double h = kvp.Value;
            if (MapRow(row) is int shifted)
            {
                remainder.SetMinRowHeight(shifted, h);
            }
        }

        foreach (KeyValuePair<int, TableLineStyle> kvp in _rowBottomLines)
        {
            int row = kvp.Key;
            TableLineStyle style = kvp.Value;
            if (MapRow(row) is int shifted)
            {
                remainder.SetRowBottomLine(shifted, style);
            }
        }

        // A merge is carried only when both its rows map and keep their distance; a merge whose
        // pieces were cut apart is dropped.
        foreach (TableMergeRegion region in DistinctMergeRegions())
        {
            if (MapRow(region.Row1) is not int top || MapRow(region.Row2) is not int bottom)
            {
                continue;
            }

            // Example: a merge over rows 0–6 with only header row 0 repeated and 5 rows fitted
            // maps to rows 0 and 2. That is a distance of 2 instead of 6, so it is dropped.
            if (bottom - top == region.Row2 - region.Row1)
            {
                remainder.MergeCells(top, region.Col1, bottom, region.Col2);
            }
        }

        return remainder;

        // Original-row index -> its index inside the remainder; null for a row that was already shown.
        int? MapRow(int oldRow)
            => repeatIndex.TryGetValue(oldRow, out int repeated) ? repeated
                : oldRow < fittedRowCount ? null : oldRow - fittedRowCount + repeatedCount;
    }

    private static (double Total, double[] ObjectHeights) MeasureCellContent(TableCell cell, double innerWidth)
    {
        double[] objectHeights = new double[cell.Objects.Count];
        double total = 0d;
        for (int i = 0; i < cell.Objects.Count; i++)
        {
            LayoutObject obj = cell.Objects[i];
            // Measured against an effectively unbounded height so the full content height is
            // reported.
            LayoutResult result = obj.Layout(new Size(innerWidth, UnboundedHeight));
            // An object without its own size is fixed to the size it asked for and laid out again.
            // This sets FrameSize on the child, which keeps that size afterwards.
            if (!FlowLayout.HasOwnFrameSize(obj))
            {
                Size des = result.NeededSize;
                obj.FrameSize = des;
                result = obj.Layout(des);
            }

            objectHeights[i] = result.NeededSize.Height;
            total += result.NeededSize.Height;
        }

        // Spacing lies only between objects: 10, 20 and 5 points with spacing 4 total 35 + 2 × 4 =
        // 43.
        if (cell.Objects.Count > 1)
        {
            total += cell.Spacing * (cell.Objects.Count - 1);
        }

        return (total, objectHeights);
    }

    /// <inheritdoc />
    public override void Draw(IZeichenflaeche canvas, double originX, double originY)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        double absX = originX + X;
        double absY = originY + Y;

        // Only the rows the last layout fitted are drawn. Before any layout both values are zero
        // and nothing is painted.
        int rowsToDraw = Math.Clamp(_lastFittedRowCount, 0, _lastRowHeights.Length);
        double[] drawnRowHeights = _lastRowHeights[..rowsToDraw];
        TableGeometry? geometry = new TableGeometry(_columnWidths, drawnRowHeights, _mergeByCell, BorderSpacing);
        double width = geometry.ColumnSum;
        double height = geometry.TotalHeight;
        if (!double.IsFinite(absX) || !double.IsFinite(absY) || !double.IsFinite(width) || !double.IsFinite(height) || width <= 0d || height <= 0d || rowsToDraw == 0)
        {
            return;
        }

        // A table whose frame is taller than its content keeps the content at the frame's top edge.
        absY = TopAlignedBottom(absY, height);

        double rotation = double.IsFinite(Rotation) ? Rotation : 0d;
        double opacity = double.IsFinite(Opacity) ? Opacity : 1d;
        // Rotation, opacity and flips share one Save/Restore pair around all drawing, pivoting on
        // the table's centre.
        bool transform = rotation != 0d || opacity != 1d || FlipH || FlipV;
        if (transform)
        {
            canvas.Save();
            double pivotAbsX = absX + width / 2d;
            double pivotAbsY = absY + height / 2d;
            ApplyObjectTransform(canvas, rotation, pivotAbsX, pivotAbsY);
            if (opacity != 1d)
            {
                canvas.SetOpacity(opacity);
            }
        }

        bool hasEdgeStyles = HasEdgeLineStyles;
        // The uniform per-cell border is used only when no edge style is set; otherwise the edge
        // painter draws every line.
        bool drawBorder = !hasEdgeStyles && BorderWidth > 0d;
        // Area backgrounds go first so cell fills and content paint over them.
        DrawAreaBackgrounds(canvas, absX, absY, drawnRowHeights, geometry, height);
        if (drawBorder)
        {
            // The default stroke is a single gray component of 0, which is black.
            canvas.SetStrokeColor(BorderColor ?? new double[] { 0d });
            canvas.SetLineWidth(BorderWidth);
        }

        foreach ((int row, int col, TableCell cell, double cellX, double cellBottom, double spanWidth, double spanHeight) in EnumerateVisibleCells(absX, absY, rowsToDraw, geometry, height))
        {
            DrawCellVisual(canvas, row, col, cell, cellX, cellBottom, spanWidth, spanHeight, drawBorder);
        }

        // Edge lines come after all cells so no cell background covers a neighbour's line.
        if (hasEdgeStyles)
        {
            BuildEdgePainter(absX, absY, rowsToDraw, geometry, height).Paint(canvas);
        }

        if (transform)
        {
            canvas.Restore();
        }
    }

    /// <summary>Top-aligns the content inside a frame taller than it: the bottom moves up by the surplus
    /// height, so the content's top edge stays at the frame's top.</summary>
    private double TopAlignedBottom(double absY, double contentHeight)
    {
        double boxHeight = FrameSize.Height;
        // absY is the bottom and coordinates grow upward, so raising it by the surplus keeps the
        // top fixed. Example: a 200pt frame around 150pt content raises the bottom by 50.
        return double.IsFinite(boxHeight) && boxHeight > contentHeight
            ? absY + (boxHeight - contentHeight)
            : absY;
    }

    /// <summary>Paints one cell's visual branch: optional cell shadow, background gradient, image, or solid fill,
    /// then the cell content, optionally followed by the uniform border rectangle.</summary>
    private void DrawCellVisual(IZeichenflaeche canvas, int r, int c, TableCell cell, double cellX, double cellBottom, double width, double height, bool hasBorder)
    {
        TableShadow? shadow = cell.Shadow;
        if (shadow != null)
        {
            DrawShadowRect(canvas, shadow, cellX, cellBottom, width, height, cornerRadii: null);
        }

        // Only one background kind is painted, in this order: gradient, image, then the cell
        // colour or, failing that, the header default. A cell colour always beats the header
        // default.
        Verlauf? gradientShading = cell.BackgroundGradient?.ForBox(cellX, cellBottom, width, height);
        if (gradientShading != null)
        {
            canvas.SetFillShading(gradientShading);
            canvas.DrawRectangle(cellX, cellBottom, width, height, fill: true, stroke: false);
        }
        else if (cell.BackgroundImage is { } image)
        {
            canvas.DrawImageInFrame(image, cellX, cellBottom, width, height, cell.BackgroundImageFit, ImageAnchor.Center);
        }
        else if ((cell.Background ?? HeaderDefaultBackground(r, c)) is { } fill)
        {
            canvas.SetFillColor(fill);
            canvas.DrawRectangle(cellX, cellBottom, width, height, fill: true, stroke: false);
        }

        ForEachCellObject(
            cell,
            r,
            c,
            cellX,
            cellBottom,
            height,
            (obj, x, y) => obj.Draw(canvas, x, y));

        if (hasBorder)
        {
            // Set again per cell because the content drawn in between may change stroke settings.
            // Each cell strokes its full rectangle, so shared edges are stroked by both
            // neighbours.
            canvas.SetStrokeColor(BorderColor ?? new double[] { 0d });
            canvas.SetLineWidth(BorderWidth);
            canvas.DrawRectangle(cellX, cellBottom, width, height, fill: false, stroke: true);
        }
    }

    private void DrawAreaBackgrounds(IZeichenflaeche canvas, double absX, double absY, double[] drawnRowHeights, TableGeometry geometry, double totalHeight)
    {
        double columnSum = geometry.ColumnSum;
        // Columns are painted first and rows after, so a row area lies over a column area where
        // they cross. For one index the shadow comes before the fill.
        SortedSet<int> columns = new SortedSet<int>(_columnBackgrounds.Keys);
        columns.UnionWith(_columnShadows.Keys);
        foreach (int col in columns)
        {
            if (col < 0 || col >= _columnWidths.Count)
            {
                continue;
            }

            // A column area spans the whole drawn table height, spacing included.
            double x = absX + geometry.ColumnLeft(col);
            double width = _columnWidths[col];
            if (_columnShadows.TryGetValue(col, out TableShadow? shadow))
            {
                DrawShadowRect(canvas, shadow, x, absY, width, totalHeight, cornerRadii: null);
            }

            if (_columnBackgrounds.TryGetValue(col, out TableAreaFill? fill))
            {
                FillArea(canvas, fill, x, absY, width, totalHeight);
            }
        }

        SortedSet<int> rows = new SortedSet<int>(_rowBackgrounds.Keys);
        rows.UnionWith(_rowShadows.Keys);
        foreach (int row in rows)
        {
            // Row keys have no upper bound when set; a key past the rows drawn on this piece
            // paints nothing.
            if (row < 0 || row >= drawnRowHeights.Length)
            {
                continue;
            }

            double rowHeight = drawnRowHeights[row];
            // Row offsets are measured from the top, so the bottom is the table bottom plus total
            // height minus the row's top offset and height.
            double rowBottom = absY + totalHeight - geometry.RowTopOffset(row) - rowHeight;
            if (_rowShadows.TryGetValue(row, out TableShadow? shadow))
            {
                DrawShadowRect(canvas, shadow, absX, rowBottom, columnSum, rowHeight, cornerRadii: null);
            }

            if (_rowBackgrounds.TryGetValue(row, out TableAreaFill? fill))
            {
                FillArea(canvas, fill, absX, rowBottom, columnSum, rowHeight);
            }
        }
    }

    /// <summary>Paints a shadow for a rectangle: with a positive <see cref="TableShadow.Blur"/> a blurred image,
    /// otherwise the rectangle moved by the shadow offset (a rounded path when any corner radius is positive),
    /// filled with the shadow colour at the shadow opacity.
    /// </summary>
    /// <param name="cornerRadii">The corner radii; null or all non-positive radii draw a plain rectangle.</param>
    public static void DrawShadowRect(IZeichenflaeche canvas, TableShadow shadow, double x, double bottom, double width, double height, double[]? cornerRadii = null)
    {
        if (width <= 0d || height <= 0d)
        {
            return;
        }

        double sx = x + shadow.OffsetX;
        double sb = bottom + shadow.OffsetY;
        if (!double.IsFinite(sx) || !double.IsFinite(sb))
        {
            return;
        }

        // A blurred shadow falls back to the hard-edged one when the blurred image cannot be
        // built.
        if (shadow.Blur > 0d && DrawBlurredShadow(canvas, shadow, sx, sb, width, height))
        {
            return;
        }

        // Save/Restore confines the opacity and fill colour to the shadow.
        canvas.Save();
        if (shadow.Opacity < 1d)
        {
            canvas.SetOpacity(shadow.Opacity);
        }

        canvas.SetFillColor(shadow.Color);
        if (cornerRadii != null && Array.Exists(cornerRadii, r => r > 0d))
        {
            BoxFrame.RoundedRectPath(canvas, sx, sb, width, height, cornerRadii);
            canvas.FillPath();
        }
        else
        {
            canvas.DrawRectangle(sx, sb, width, height, fill: true, stroke: false);
        }

        canvas.Restore();
    }

    /// <summary>
    /// Draws the blurred shadow as one PNG image with a soft mask: a mask of the rectangle, padded by the
    /// blur radius each side and capped at 1000 pixels, is box-blurred three times (an approximation of a
    /// Gaussian), scaled by the shadow opacity, and drawn over the padded shadow box. Returns false when
    /// the padded box has no finite positive size.
    /// </summary>
    private static bool DrawBlurredShadow(IZeichenflaeche canvas, TableShadow shadow, double sx, double sb, double width, double height)
    {
        double radius = (double)shadow.Blur;
        double pad = radius;
        double w = width + 2d * pad;
        double h = height + 2d * pad;
        if (!double.IsFinite(w) || !double.IsFinite(h) || w <= 0d || h <= 0d)
        {
            return false;
        }

        // The mask uses two pixels per point, reduced so the longer side is at most 1000 pixels.
        // Example: a 600pt padded box would need 1200 pixels, so the scale drops to 2 × 1000 /
        // 1200 ≈ 1.67.
        double scale = 2d; // pixels per point
        double scaled = Math.Max(w, h) * scale;
        if (scaled > 1000d)
        {
            scale *= 1000d / scaled;
        }

        int mw = Math.Max(1, (int)Math.Round(w * scale));
        int mh = Math.Max(1, (int)Math.Round(h * scale));
        float[] alpha = new float[mw * mh];

        // The filled shape inside the blur domain (the rect, padded by the radius each side).
        double rx0 = pad * scale;
        double rx1 = (pad + width) * scale;
        double ry0 = pad * scale;
        double ry1 = (pad + height) * scale;
        for (int py = 0; py < mh; py++)
        {
            for (int px = 0; px < mw; px++)
            {
                // A pixel counts as inside when its centre is. Padding pixels start at 0 and gain
                // alpha only from the blur.
                if (px + 0.5d >= rx0 && px + 0.5d < rx1 && py + 0.5d >= ry0 && py + 0.5d < ry1)
                {
                    alpha[py * mw + px] = 1f;
                }
            }
        }

        // Each of the three passes uses half the blur radius in pixels, at least one. Example: a
        // 6pt blur at scale 2 gives a box radius of 6 pixels.
        int radiusPixels = Math.Max(1, (int)Math.Round(radius * scale * 0.5d)); // box radius per pass
        for (int p = 0; p < 3; p++)
        {
            BoxBlur(alpha, mw, mh, radiusPixels);
        }

        (byte r, byte g, byte b) = ShadowRgb(shadow.Color);
        byte[] rgb = new byte[mw * mh * 3];
        byte[] smask = new byte[mw * mh];
        for (int i = 0; i < mw * mh; i++)
        {
            rgb[i * 3] = r;
            rgb[i * 3 + 1] = g;
            rgb[i * 3 + 2] = b;
            // Blurred coverage times the shadow opacity becomes the soft mask; the colour channels
            // are the same everywhere.
            smask[i] = (byte)Math.Clamp((int)Math.Round(alpha[i] * shadow.Opacity * 255d), 0, 255);
        }

        byte[] png = PngEncoder.WriteTrueColor(mw, mh, rgb, 3, smask);
        // The image extends `pad` past the shadow rectangle each way.
        canvas.DrawImage(png, sx - pad, sb - pad, w, h);
        return true;
    }

    /// <summary>A separable box blur over a w×h float field with clamped edges.</summary>
    private static void BoxBlur(float[] a, int w, int h, int radius)
    {
        if (radius < 1)
        {
            return;
        }

        // Each output is the mean of 2·radius + 1 samples, 5 for radius 2.
        int window = (2 * radius) + 1;
        float[] tmp = new float[a.Length];
        for (int y = 0; y < h; y++)
        {
            int row = y * w;
            float sum = 0f;
            // The running sum starts with the window around index 0. Clamped indices repeat the
            // edge value, so borders are padded with their own value rather than zero.
            for (int dx = -radius; dx <= radius; dx++)
            {
                sum += a[row + Math.Clamp(dx, 0, w - 1)];
            }

            for (int x = 0; x < w; x++)
            {
                tmp[row + x] = sum / window;
                // Slides the window one step: the sample entering on the right is added and the
                // one leaving on the left subtracted. Each row costs one pass whatever the radius.
                sum += a[row + Math.Clamp(x + 1 + radius, 0, w - 1)] - a[row + Math.Clamp(x - radius, 0, w - 1)];
            }
        }

        // The vertical pass reads the horizontal result and writes back into the input array.
        for (int x = 0; x < w; x++)
        {
            float sum = 0f;
            for (int dy = -radius; dy <= radius; dy++)
            {
                sum += tmp[Math.Clamp(dy, 0, h - 1) * w + x];
            }

            for (int y = 0; y < h; y++)
            {
                a[y * w + x] = sum / window;
                sum += tmp[Math.Clamp(y + 1 + radius, 0, h - 1) * w + x] - tmp[Math.Clamp(y - radius, 0, h - 1) * w + x];
            }
        }
    }

    /// <summary>The shadow colour (gray, RGB or CMYK) as an 8-bit RGB triplet; other lengths give black.</summary>
    private static (byte R, byte G, byte B) ShadowRgb(IReadOnlyList<double> c)
    {
        static byte ToByte(double v) => (byte)Math.Clamp((int)Math.Round(Math.Clamp(v, 0d, 1d) * 255d), 0, 255);
        switch (c.Count)
        {
            case 1:
                {
                    byte g = ToByte(c[0]);
                    return (g, g, g);
                }

            case 3:
                return (ToByte(c[0]), ToByte(c[1]), ToByte(c[2]));
            case 4:
                // CMYK is converted without a profile: each channel is (1 − ink) × (1 − black).
                // Example: C 0.2 and K 0.5 give red 0.8 × 0.5 = 0.4, stored as 102.
                return (ToByte((1d - c[0]) * (1d - c[3])), ToByte((1d - c[1]) * (1d - c[3])), ToByte((1d - c[2]) * (1d - c[3])));
            default:
                return (0, 0, 0);
        }
    }

    /// <summary>Paints an inner shadow inside a rectangle as one PNG image with a soft mask: everything outside an
    /// inset box (inset by the blur radius, shifted by the offset) is covered, blurred with three box-blur passes,
    /// and tinted with the colour at the given opacity. Non-finite input, a non-positive size, opacity or blur
    /// paints nothing.</summary>
    public static void DrawInnerEffect(IZeichenflaeche canvas, double x, double bottom, double width, double height, double offsetX, double offsetY, double blur, double opacity, IReadOnlyList<double> color)
    {
        if (!double.IsFinite(x) || !double.IsFinite(bottom) || !double.IsFinite(width) || !double.IsFinite(height) || width <= 0d || height <= 0d || !double.IsFinite(offsetX) || !double.IsFinite(offsetY) || !double.IsFinite(blur) || !double.IsFinite(opacity) || opacity <= 0d)
        {
            return;
        }

        double radius = Math.Max(0d, blur);
        if (radius <= 0d)
        {
            return;
        }

        // The inset per side, shifted by the offset and never below half a point.
        double leftWidth = Math.Max(0.5d, radius - offsetX);
        // A positive offsetX narrows the left band and widens this right one. A positive offsetY
        // widens the top band and narrows the bottom. Example: radius 4 and offsetX 1 give bands
        // of 3 left and 5 right.
        double rightWidth = Math.Max(0.5d, radius + offsetX);
        double topWidth = Math.Max(0.5d, radius + offsetY);
        double bottomWidth = Math.Max(0.5d, radius - offsetY);

        double scale = 2d;
        double scaled = Math.Max(width, height) * scale;
        if (scaled > 1000d)
        {
            scale *= 1000d / scaled;
        }

        // Unlike the outer shadow, the mask has no padding and covers only the rectangle, so the
        // effect stays inside the box.
        int mw = Math.Max(1, (int)Math.Round(width * scale));
        int mh = Math.Max(1, (int)Math.Round(height * scale));

        // Covered everywhere except inside the inset box.
        double iLeft = leftWidth * scale;
        // The Max keeps the hole from inverting. When the bands together exceed the size, the hole
        // is empty and the whole box is covered.
        double iRight = Math.Max(iLeft, (width - rightWidth) * scale);
        double iTop = topWidth * scale;
        double iBottom = Math.Max(iTop, (height - bottomWidth) * scale);
        float[] alpha = new float[mw * mh];
        for (int py = 0; py < mh; py++)
        {
            // Mask rows run from the top, so the top band is counted from py = 0.
            int sy = py * mw;
            for (int px = 0; px < mw; px++)
            {
                if (!(px + 0.5d >= iLeft && px + 0.5d < iRight && py + 0.5d >= iTop && py + 0.5d < iBottom))
                {
                    alpha[sy + px] = 1f;
                }
            }
        }

        int radiusPixels = Math.Max(1, (int)Math.Round(radius * scale * 0.5d));
        for (int p = 0; p < 3; p++)
        {
            BoxBlur(alpha, mw, mh, radiusPixels);
        }

        (byte r, byte g, byte b) = ShadowRgb(color);
        byte[] rgb = new byte[mw * mh * 3];
        byte[] smask = new byte[mw * mh];
        for (int i = 0; i < mw * mh; i++)
        {
            rgb[i * 3] = r;
            rgb[i * 3 + 1] = g;
            rgb[i * 3 + 2] = b;
            smask[i] = (byte)Math.Clamp((int)Math.Round(alpha[i] * opacity * 255d), 0, 255);
        }

        byte[] png = PngEncoder.WriteTrueColor(mw, mh, rgb, 3, smask);
        canvas.DrawImage(png, x, bottom, width, height);
    }

    /// <summary>Fills a rectangle area with one table background kind: a conic gradient, a vector image, a raster
    /// image (optionally tiled), a linear gradient, or a solid colour. Non-finite positions or a non-positive size
    /// paint nothing; malformed vector data paints nothing.</summary>
    public static void FillArea(IZeichenflaeche canvas, TableAreaFill fill, double x, double bottom, double width, double height)
    {
        if (!double.IsFinite(x) || !double.IsFinite(bottom) || width <= 0d || height <= 0d)
        {
            return;
        }

        // Only one kind is painted, in this order: conic gradient, vector image, raster image,
        // linear gradient, solid colour.
        if (fill.Conic is { } conic)
        {
            DrawConicGradient(canvas, conic, x, bottom, width, height);
            return;
        }

        if (fill.Svg is { } svg)
        {
            try
            {
                if (fill.Fit == ImageFit.Contain)
                {
                    canvas.DrawSvgInFrame(svg, x, bottom, width, height);
                }
                else
                {
                    canvas.DrawSvg(svg, x, bottom, width, height);
                }
            }
            catch (Exception exc) when (exc is ArgumentException or InvalidDataException or NotSupportedException)
            {
                // Malformed or unsupported vector data paints nothing.
            }

            return;
        }

        if (fill.Image is { } image)
        {
            // No-repeat, or tiling that cannot be done, falls back to one image placed by fit and
            // anchor.
            if (fill.Repeat == BackgroundRepeat.None || !TryTileImage(canvas, image, fill.Repeat, x, bottom, width, height))
            {
                canvas.DrawImageInFrame(image, x, bottom, width, height, fill.Fit, fill.Anchor);
            }

            return;
        }

        if (fill.Gradient?.ForBox(x, bottom, width, height) is { } gradient)
        {
            canvas.SetFillShading(gradient);
            canvas.DrawRectangle(x, bottom, width, height, fill: true, stroke: false);
        }
        else if (fill.Color is { } color)
        {
            canvas.SetFillColor(color);
            canvas.DrawRectangle(x, bottom, width, height, fill: true, stroke: false);
        }
    }

    /// <summary>Paints a conic gradient as a fan of 180 filled triangles clipped to the rectangle, each coloured
    /// by interpolating between the surrounding stops. An empty stop list paints nothing.</summary>
    private static void DrawConicGradient(IZeichenflaeche canvas, ConicGradient conic, double x, double bottom, double width, double height)
    {
        if (conic.Stops.Count == 0)
        {
            return;
        }

        double centerX = x + conic.CenterX * width;
        // CenterY is measured from the box top and is flipped for the upward coordinates. Example:
        // CenterY 0.25 on a 100pt box puts the centre 75 above the bottom.
        double centerY = bottom + (height - conic.CenterY * height);
        // The radius reaches the farthest corner, so the fan covers the whole box from any centre,
        // even one outside it.
        double radius = 0d;
        foreach ((double px, double py) in new[] { (x, bottom), (x + width, bottom), (x, bottom + height), (x + width, bottom + height) })
        {
            radius = Math.Max(radius, Math.Sqrt(((px - centerX) * (px - centerX)) + ((py - centerY) * (py - centerY))));
        }

        if (radius <= 0d)
        {
            return;
        }

        double startAngle = conic.FromAngleDeg * Math.PI / 180d;
        canvas.Save();
        // The clip trims the fan to the box; Save/Restore removes it again.
        canvas.ClipRectangle(x, bottom, width, height);
        // 180 slices of 2° each, every slice coloured at its midpoint.
        for (int piece = 0; piece < 180; piece++)
        {
            double fromT = piece / 180d;
            double toT = (piece + 1) / 180d;
            IReadOnlyList<double> color = ConicColorAt((fromT + toT) / 2d, conic.Stops);
            // Angles start at the top (π/2) and decrease, so the gradient runs clockwise from
            // FromAngleDeg measured from 12 o'clock.
            double fromAngle = (Math.PI / 2d) - (startAngle + (fromT * 2d * Math.PI));
            double toAngle = (Math.PI / 2d) - (startAngle + (toT * 2d * Math.PI));
            canvas.SetFillColor(color);
            canvas.MoveTo(centerX, centerY);
            canvas.LineTo(centerX + (radius * Math.Cos(fromAngle)), centerY + (radius * Math.Sin(fromAngle)));
            canvas.LineTo(centerX + (radius * Math.Cos(toAngle)), centerY + (radius * Math.Sin(toAngle)));
            canvas.ClosePath();
            canvas.FillPath();
        }

        canvas.Restore();
    }

    /// <summary>
    /// Expects at least one stop, ordered by position, each with three colour components. Before
    /// the first stop its colour holds; past the last, the last colour.
    /// </summary>
    private static IReadOnlyList<double> ConicColorAt(double t, IReadOnlyList<ConicColorStop> stops)
    {
        if (t <= stops[0].Position)
        {
            return stops[0].Rgb;
        }

        for (int index = 0; index < stops.Count - 1; index++)
        {
            ConicColorStop from = stops[index];
            ConicColorStop to = stops[index + 1];
            if (t <= to.Position)
            {
                double span = to.Position - from.Position;
                // Stops at the same position would divide by zero, so the earlier stop's colour is
                // used. Example: stops at 0.2 and 0.6 with t 0.4 give u 0.5, halfway between their
                // colours.
                double u = span <= 1e-9d ? 0d : (t - from.Position) / span;
                return new[]
                {
                    from.Rgb[0] + ((to.Rgb[0] - from.Rgb[0]) * u),
                    from.Rgb[1] + ((to.Rgb[1] - from.Rgb[1]) * u),
                    from.Rgb[2] + ((to.Rgb[2] - from.Rgb[2]) * u),
                };
            }
        }

        return stops[^1].Rgb;
    }

    /// <summary>Tiles a raster image across a background rectangle from its top-left corner using the repeat
    /// mode, at 0.75 points per pixel. Returns false when the image cannot be measured, its size is not usable,
    /// or more than 100000 tiles would be needed.</summary>
    private static bool TryTileImage(IZeichenflaeche canvas, ReadOnlyMemory<byte> image, BackgroundRepeat repeat, double x, double bottom, double width, double height)
    {
        int imageWidth;
        int imageHeight;
        try
        {
            (imageWidth, imageHeight) = Rasterbild.Masse(image);
        }
        catch (Exception exc) when (exc is InvalidDataException or NotSupportedException or ArgumentException)
        {
            return false;
        }

        // 0.75 points per pixel is 72/96. Example: a 40-pixel image gives 30pt tiles, so a 100pt
        // width needs ceil(3.33) = 4 tiles and the clip trims the last.
        double tileWidth = imageWidth * 0.75d;
        double tileHeight = imageHeight * 0.75d;
        if (tileWidth <= 0d || tileHeight <= 0d || !double.IsFinite(tileWidth) || !double.IsFinite(tileHeight))
        {
            return false;
        }

        int horizontalTiles = repeat is BackgroundRepeat.RepeatX or BackgroundRepeat.Both
            ? (int)Math.Ceiling(width / tileWidth)
            : 1;
        int verticalTiles = repeat is BackgroundRepeat.RepeatY or BackgroundRepeat.Both
            ? (int)Math.Ceiling(height / tileHeight)
            : 1;
        // The product is taken as long so huge tile counts cannot overflow int before the check.
        if ((long)horizontalTiles * verticalTiles > 100000L)
        {
            return false;
        }

        double frameTop = bottom + height;
        canvas.Save();
        canvas.ClipRectangle(x, bottom, width, height);
        for (int vertical = 0; vertical < verticalTiles; vertical++)
        {
            // Tiles start at the top edge and go down, so a partial tile sits at the bottom.
            double tileBottom = frameTop - ((vertical + 1) * tileHeight);
            for (int horizontal = 0; horizontal < horizontalTiles; horizontal++)
            {
                canvas.DrawImage(image, x + (horizontal * tileWidth), tileBottom, tileWidth, tileHeight);
            }
        }

        canvas.Restore();
        return true;
    }

    private TableLinePainter BuildEdgePainter(double absX, double absY, int rowsToDraw, TableGeometry geometry, double totalHeight)
    {
        TableLinePainter strokes = new TableLinePainter();
        // lastRow is the last drawn row, so on a piece showing part of the table its last row
        // takes the outer bottom edge.
        int lastRow = rowsToDraw - 1;
        int lastColumn = _columnWidths.Count - 1;
        foreach ((int row, int col, TableCell cell, double cellX, double cellBottom, double spanWidth, double spanHeight) in EnumerateVisibleCells(absX, absY, rowsToDraw, geometry, totalHeight))
        {
            int tLeft;
            int tRight;
            int tTop;
            int tBottom;
            // A merged cell resolves its edges against the region's corner rows and columns.
            if (!_mergeByCell.TryGetValue((row, col), out TableMergeRegion region))
            {
                tTop = row;
                tLeft = col;
                tBottom = row;
                tRight = col;
            }
            else
            {
                tTop = region.Row1;
                tLeft = region.Col1;
                tBottom = region.Row2;
                tRight = region.Col2;
            }
            int row1 = tTop;
            int col1 = tLeft;
            int row2 = tBottom;
            int col2 = tRight;
            double x0 = cellX;
            double x1 = cellX + spanWidth;
            double y0 = cellBottom;
            double y1 = cellBottom + spanHeight;

            // Top edge: the cell's own style, else the line below the upper row, else the outer top.
            strokes.Add(x0, y1, x1, y1, EdgeSpecificity(cell.BorderTop, null), ResolveTop(cell, row1));
            // Bottom edge: the cell's own style, else the row's bottom line, else the outer bottom
            // for the last drawn row or the inner fallback. Shared edges are added once by each
            // neighbour.
            strokes.Add(x0, y0, x1, y0, EdgeSpecificity(cell.BorderBottom, GetRowBottomLine(row2)), ResolveBottom(cell, row2, lastRow));
            // Left edge: the cell's own style, else the right line of the column left of it, else the outer left.
            strokes.Add(x0, y0, x0, y1, EdgeSpecificity(cell.BorderLeft, col1 == 0 ? null : GetColumnRightLine(col1 - 1)), ResolveLeft(cell, col1));
            // Right edge.
            strokes.Add(x1, y0, x1, y1, EdgeSpecificity(cell.BorderRight, GetColumnRightLine(col2)), ResolveRight(cell, col2, lastColumn));
        }

        return strokes;
    }

    /// <summary>
    /// Ranks how an edge style was chosen: 3 for the cell's own, 2 for a row-bottom or column-right
    /// override, 1 for anything else. The rank travels with the segment to the painter.
    /// </summary>
    private static int EdgeSpecificity(TableLineStyle? cellStyle, TableLineStyle? lineStyle)
        => cellStyle != null ? 3 : lineStyle != null ? 2 : 1;

    /// <summary>The shorthand border as a solid edge-line style.</summary>
    private TableLineStyle ShorthandStyle() => new TableLineStyle(BorderWidth, BorderColor, TableLineDash.Solid);

    // Style fall-through: the cell's own override; else the grid line next to it or the outer edge;
    // else the inner fallback lines; else the shorthand border.
    private TableLineStyle ResolveTop(TableCell cell, int row1)
        => cell.BorderTop
           ?? (row1 != 0 ? (GetRowBottomLine(row1 - 1) ?? InnerHorizontal) : OuterTop)
           ?? ShorthandStyle();

    private TableLineStyle ResolveBottom(TableCell cell, int row2, int lastRow)
        => cell.BorderBottom
           ?? GetRowBottomLine(row2)
           ?? (row2 >= lastRow ? OuterBottom : InnerHorizontal)
           ?? ShorthandStyle();

    private TableLineStyle ResolveLeft(TableCell cell, int col1)
        => cell.BorderLeft
           ?? (col1 != 0 ? (GetColumnRightLine(col1 - 1) ?? InnerVertical) : OuterLeft)
           ?? ShorthandStyle();

    private TableLineStyle ResolveRight(TableCell cell, int col2, int lastCol)
        => cell.BorderRight
           ?? GetColumnRightLine(col2)
           ?? (col2 >= lastCol ? OuterRight : InnerVertical)
           ?? ShorthandStyle();

    private IEnumerable<(int Row, int Col, TableCell Cell, double CellX, double CellBottom, double SpanWidth, double SpanHeight)> EnumerateVisibleCells(double absX, double absY, int rowsToDraw, TableGeometry geometry, double totalHeight)
    {
        for (int r = 0; r < rowsToDraw; r++)
        {
            TableCell[] row = _rows[r];
            for (int c = 0; c < row.Length; c++)
            {
                if (geometry.IsCovered(r, c))
                {
                    continue;
                }

                TableCell cell = row[c];
                (double left, double top, double width, double height) = geometry.CellRect(r, c);
                double cellX = absX + left;
                // Geometry offsets are measured from the table's top-left; this converts them to
                // upward coordinates.
                double cellBottom = absY + totalHeight - top - height;
                yield return (r, c, cell, cellX, cellBottom, width, height);
            }
        }
    }

    private void ForEachCellObject(TableCell cell, int rowIndex, int colIndex, double cellX, double rowBottom, double rowHeight, Action<LayoutObject, double, double> place)
    {
        if (cell.Objects.Count == 0)
        {
            return;
        }

        double pad = cell.Padding;
        // rowHeight is the full, possibly merged, cell height. Heights from the last layout are
        // reused, keyed by the cell's row and column, rather than measured again.
        double innerHeight = Math.Max(0d, rowHeight - 2d * pad);
        double contentHeight = _lastCellContentHeights[rowIndex][colIndex];
        double[] objectHeights = _lastObjectHeights[rowIndex][colIndex];
        // Content taller than the cell keeps offset 0, so it stays top-aligned and overflows at
        // the bottom. Example: inner height 40 and content 20 give a Middle offset of 10.
        double offset = cell.VerticalAlignment switch
        {
            VerticalAlignment.Middle => Math.Max(0d, (innerHeight - contentHeight) / 2d),
            VerticalAlignment.Bottom => Math.Max(0d, innerHeight - contentHeight),
            _ => 0d,
        };

        // Objects are stacked downward from the inner top edge with Spacing between neighbours.
        double y = rowBottom + pad + innerHeight - offset;
        double objX = cellX + pad;
        for (int i = 0; i < cell.Objects.Count; i++)
        {
            double h = objectHeights[i];
            double bottom = y - h;
            place(cell.Objects[i], objX, bottom);
            y = bottom - cell.Spacing;
        }
    }

    private StructureElement ResolveRowParent(int row, ref TableTagContext tagContext)
    {
        // Group elements are made on first use; rows arrive top to bottom, so THead, TBody and
        // TFoot are added in that order.
        if (!tagContext.Grouping)
        {
            return tagContext.TableElement;
        }

        if (row < _headerRowCount)
        {
            return tagContext.TheadElement ??= tagContext.TableElement.AddChild(StructureTag.THead);
        }

        if (row >= tagContext.FooterStart)
        {
            return tagContext.TfootElement ??= tagContext.TableElement.AddChild(StructureTag.TFoot);
        }

        return tagContext.TbodyElement ??= tagContext.TableElement.AddChild(StructureTag.TBody);
    }

    [StructLayout(LayoutKind.Auto)]
    private struct TableTagContext
    {
        public bool Grouping;
        public StructureElement TableElement;
        public TableFrame This;
        public StructureElement? TheadElement;
        public int FooterStart;
        public StructureElement? TfootElement;
        public StructureElement? TbodyElement;
    }

    /// <summary>Overrides <see cref="LayoutObject.DrawTagged"/>: emits TR elements (grouped into THead / TBody /
    /// TFoot when header or footer rows exist) and a TH or TD element per painted cell, with scope, spans and
    /// header references, wrapping each cell's painting in a marked-content section. Area backgrounds and edge
    /// strokes belong to no structure element and are emitted as Artifacts.</summary>
    public override void DrawTagged(IZeichenflaeche canvas, double originX, double originY, StructureElement tableElement, int pageIndex)
    {
        TableTagContext ttag = new TableTagContext { TableElement = tableElement, This = this };
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(ttag.TableElement);
        double absX = originX + X;
        double absY = originY + Y;

        int rowsToDraw = Math.Clamp(_lastFittedRowCount, 0, _lastRowHeights.Length);
        double[] drawnRowHeights = _lastRowHeights[..rowsToDraw];
        TableGeometry? geometry = new TableGeometry(_columnWidths, drawnRowHeights, _mergeByCell, BorderSpacing);
        double width = geometry.ColumnSum;
        double height = geometry.TotalHeight;
        if (!double.IsFinite(absX) || !double.IsFinite(absY) || !double.IsFinite(width) || !double.IsFinite(height) || width <= 0d || height <= 0d || rowsToDraw == 0)
        {
            return;
        }

        // Same top alignment as the untagged Draw.
        absY = TopAlignedBottom(absY, height);

        double rotation = double.IsFinite(Rotation) ? Rotation : 0d;
        double opacity = double.IsFinite(Opacity) ? Opacity : 1d;
        bool transform = rotation != 0d || opacity != 1d || FlipH || FlipV;
        if (transform)
        {
            canvas.Save();
            double pivotAbsX = absX + width / 2d;
            double pivotAbsY = absY + height / 2d;
            ApplyObjectTransform(canvas, rotation, pivotAbsX, pivotAbsY);
            if (opacity != 1d)
            {
                canvas.SetOpacity(opacity);
            }
        }

        bool hasEdgeStyles = HasEdgeLineStyles;
        bool drawBorder = !hasEdgeStyles && BorderWidth > 0d;
        // Area paints belong to no structure element.
        if (_rowBackgrounds.Count > 0 || _columnBackgrounds.Count > 0 || _rowShadows.Count > 0 || _columnShadows.Count > 0)
        {
            // The surrounding check keeps an empty artifact from being emitted when there is no
            // area paint.
            canvas.BeginArtifact();
            DrawAreaBackgrounds(canvas, absX, absY, drawnRowHeights, geometry, height);
            canvas.EndArtifact();
        }

        // Footer rows are grouped only on the piece that shows the table's last row.
        bool isLastFittedRow = rowsToDraw >= _rows.Count;
        // Footer rows never start inside the header block. Example: 10 rows, 2 header and 3 footer
        // rows give a footer start of 7. A piece that does not show the last row gets no TFoot.
        ttag.FooterStart = isLastFittedRow && _footerRowCount > 0 ? Math.Max(_headerRowCount, rowsToDraw - _footerRowCount) : int.MaxValue;
        // Without header or footer rows the TRs go straight under the table element.
        ttag.Grouping = _headerRowCount > 0 || ttag.FooterStart != int.MaxValue;
        ttag.TheadElement = null;
        ttag.TbodyElement = null;
        ttag.TfootElement = null;
        Dictionary<int, List<StructureElement>> rowCellHeaders = new Dictionary<int, List<StructureElement>>();
        Dictionary<int, List<StructureElement>> colCellHeaders = new Dictionary<int, List<StructureElement>>();
        StructureElement? currentTr = null;
        int currentTrRow = -1;
        foreach ((int row, int col, TableCell cell, double cellX, double cellBottom, double spanWidth, double spanHeight) in EnumerateVisibleCells(absX, absY, rowsToDraw, geometry, height))
        {
            // One TR per row, in enumeration order.
            if (row != currentTrRow)
            {
                currentTr = ResolveRowParent(row, ref ttag).AddChild(StructureTag.TR);
                currentTrRow = row;
            }

            // Header status comes from the anchor's row and column, so a merge starting in a
            // header row is a TH for its whole span.
            bool isRowHeaderCell = row < _headerRowCount;
            bool isColHeaderCell = col < _headerColumnCount;
            StructureTag cellTag = (isRowHeaderCell || isColHeaderCell) ? StructureTag.TH : StructureTag.TD;
            StructureElement cellElem = currentTr!.AddChild(cellTag);
            if (cellTag == StructureTag.TH)
            {
                cellElem.Scope = isRowHeaderCell && isColHeaderCell ? TableScope.Both : isRowHeaderCell ? TableScope.Row : TableScope.Column;
            }

            // A merge anchor carries its column and row span when larger than one.
            int spanColumns = 1;
            int spanRows = 1;
            if (_mergeByCell.TryGetValue((row, col), out TableMergeRegion region) && region.Row1 == row && region.Col1 == col)
            {
                spanColumns = region.Col2 - region.Col1 + 1;
                spanRows = region.Row2 - region.Row1 + 1;
                if (spanColumns > 1)
                {
                    cellElem.ColumnSpan = spanColumns;
                }

                if (spanRows > 1)
                {
                    cellElem.RowSpan = spanRows;
                }
            }

            // Headers attribution: every cell references the header-row THs above it in its columns
            // and the header-column THs to its left in its row.
            if (rowCellHeaders.TryGetValue(col, out List<StructureElement>? up))
            {
                foreach (StructureElement th in up)
                {
                    cellElem.Headers.Add(th);
                }
            }

            if (colCellHeaders.TryGetValue(row, out List<StructureElement>? left))
            {
                foreach (StructureElement th in left)
                {
                    cellElem.Headers.Add(th);
                }
            }

            // A header cell registers only after its own lookups, so it never lists itself. Cells
            // arrive row by row, left to right, so a cell only references headers above it or to
            // its left. A spanning header registers under every column or row it covers.
            if (isRowHeaderCell)
            {
                for (int cc = col; cc < col + spanColumns; cc++)
                {
                    if (!rowCellHeaders.TryGetValue(cc, out List<StructureElement>? headers))
                    {
                        headers = rowCellHeaders[cc] = new List<StructureElement>();
                    }

                    headers.Add(cellElem);
                }
            }

            if (isColHeaderCell)
            {
                for (int rr = row; rr < row + spanRows; rr++)
                {
                    if (!colCellHeaders.TryGetValue(rr, out List<StructureElement>? headers))
                    {
                        headers = colCellHeaders[rr] = new List<StructureElement>();
                    }

                    headers.Add(cellElem);
                }
            }

            // The returned id ties the painted cell to its element on this page.
            int markContext = canvas.BeginMarkedContent(cellTag);
            DrawCellVisual(canvas, row, col, cell, cellX, cellBottom, spanWidth, spanHeight, drawBorder);
            canvas.EndMarkedContent();
            cellElem.AddMarkedContent(pageIndex, markContext);
        }

        if (hasEdgeStyles)
        {
            canvas.BeginArtifact();
            BuildEdgePainter(absX, absY, rowsToDraw, geometry, height).Paint(canvas);
            canvas.EndArtifact();
        }

        if (transform)
        {
            canvas.Restore();
        }
    }

    /// <summary>Emits the table's own links, then lets every painted cell's objects emit their links at the
    /// positions they are drawn at.</summary>
    public override void EmitLinks(IZeichenflaeche canvas, ISprungziele ziele, int pageIndex, double originX, double originY, DrawCollectors? collectors = null)
    {
        // The table's own links come first, even when no rows were laid out.
        base.EmitLinks(canvas, ziele, pageIndex, originX, originY, collectors);

        double absX = originX + X;
        double absY = originY + Y;
        int rowsToDraw = Math.Clamp(_lastFittedRowCount, 0, _lastRowHeights.Length);
        if (rowsToDraw == 0)
        {
            return;
        }

        double[] drawnRowHeights = _lastRowHeights[..rowsToDraw];
        TableGeometry? geometry = new TableGeometry(_columnWidths, drawnRowHeights, _mergeByCell, BorderSpacing);
        double height = geometry.TotalHeight;
        if (!double.IsFinite(absX) || !double.IsFinite(absY) || !double.IsFinite(geometry.ColumnSum) || !double.IsFinite(height))
        {
            return;
        }

        // Same top alignment and geometry as Draw, so each link lands where its object was
        // painted.
        absY = TopAlignedBottom(absY, height);
        foreach ((int row, int col, TableCell cell, double cellX, double cellBottom, _, double spanHeight) in EnumerateVisibleCells(absX, absY, rowsToDraw, geometry, height))
        {
            ForEachCellObject(cell, row, col, cellX, cellBottom, spanHeight, (obj, x, y) => obj.EmitLinks(canvas, ziele, pageIndex, x, y, collectors));
        }
    }
}
