/*
 * Holds a grid of cells with per-row and per-column styling, measures it, breaks it across pages
 * and paints it onto an IZeichenflaeche, optionally with structure tags. The configuration methods
 * fill a set of index-keyed dictionaries and a merge map. LayoutCore measures every anchor cell,
 * derives row heights, caches them in lastRowHeights, cellContentHeights and cellPartHeights, and
 * records placedRowCount. Draw, DrawTagged and EmitLinks rely on those cached values, so Layout
 * must run before any of them. When rows do not fit, CreateRemainder builds a second table from
 * the unplaced rows headed by the repeating header rows, and TrySplitOversizedRow can cut one text
 * row in two before a new layout.
 */
using AlnoTo.Text.Hyphenation;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Imaging;
using AlnoTo.Text;

namespace AlnoTo.Layout;

/// <summary>
/// A table: a grid of rows and columns whose cells hold any number of
/// <see cref="LayoutObject"/>s and can be merged across several rows and columns.
///
/// <para>The objects of a cell are stacked with <see cref="TableCell.Spacing"/>;
/// the cell height is the sum of the object heights at the cell width. The height
/// of a row is its tallest cell; <see cref="SetMinRowHeight"/> sets a minimum.</para>
///
/// <para>Page break: rows are kept whole (merged rows stay together); header rows
/// that repeat are copied to the top of the remainder.</para>
/// </summary>
public sealed class TableFrame : LayoutObject
{
    /// <summary>
    /// Width of the simple cell borders.
    /// </summary>
    public double BorderWidth { get; set; } = 0.75;

    /// <summary>
    /// Height passed to each cell object while measuring, large enough that content is measured as
    /// if its height were unlimited; MeasureCellContent reads the needed height, not the placed
    /// one.
    /// </summary>
    private const double MeasureHeight = 1e6;

    /// <summary>
    /// Private copy of the widths handed to the constructor, so later changes to the caller's list
    /// do not resize the table; its count fixes the cell count of every row and the upper bound of
    /// every column index.
    /// </summary>
    private readonly List<double> columnWidths;

    /// <summary>
    /// Number of leading rows that fit in the last LayoutCore call; Draw, DrawTagged and EmitLinks
    /// clamp it to lastRowHeights and draw only these rows, leaving the rest to the remainder
    /// table.
    /// </summary>
    private int placedRowCount;
    private double borderSpacing;

    /// <summary>
    /// Spacing between the cells and around the outer edge of the table.
    /// </summary>
    public double BorderSpacing {
        get => borderSpacing;
        set => borderSpacing = value;
    }

    /// <summary>
    /// May be null; the simple-border path then strokes with the one-component colour [0d], while
    /// DefaultLineStyle passes null on to TableLineStyle.
    /// </summary>
    private IReadOnlyList<double> borderColor;

    /// <summary>
    /// Border colour: 1 component (greyscale), 3 (RGB) or 4 (CMYK).
    /// </summary>
    public IReadOnlyList<double> BorderColor {
        get => borderColor;
        set => borderColor = value;
    }

    /// <summary>
    /// Six optional edge styles: any one set makes HasEdgeLineStyles true, which switches drawing
    /// from per-cell rectangles to the line painter; each is the last table-level choice before
    /// DefaultLineStyle in the Top, Bottom, Left and RightLineStyle chains.
    /// </summary>
    private TableLineStyle outerTop;
    private TableLineStyle outerRight;
    private TableLineStyle outerBottom;
    private TableLineStyle outerLeft;
    private TableLineStyle innerHorizontal;
    private TableLineStyle innerVertical;

    /// <summary>
    /// Style of the outer top edge; <c>null</c> = <see cref="BorderWidth"/> / <see cref="BorderColor"/>.
    /// </summary>
    public TableLineStyle OuterTop {
        get => outerTop;
        set => outerTop = value;
    }

    /// <summary>
    /// Style of the outer right edge; <c>null</c> = <see cref="BorderWidth"/> / <see cref="BorderColor"/>.
    /// </summary>
    public TableLineStyle OuterRight {
        get => outerRight;
        set => outerRight = value;
    }

    /// <summary>
    /// Style of the outer bottom edge; <c>null</c> = <see cref="BorderWidth"/> / <see cref="BorderColor"/>.
    /// </summary>
    public TableLineStyle OuterBottom {
        get => outerBottom;
        set => outerBottom = value;
    }

    /// <summary>
    /// Style of the outer left edge; <c>null</c> = <see cref="BorderWidth"/> / <see cref="BorderColor"/>.
    /// </summary>
    public TableLineStyle OuterLeft {
        get => outerLeft;
        set => outerLeft = value;
    }

    /// <summary>
    /// Style of the horizontal inner lines; <c>null</c> = <see cref="BorderWidth"/> / <see cref="BorderColor"/>.
    /// </summary>
    public TableLineStyle InnerHorizontal {
        get => innerHorizontal;
        set => innerHorizontal = value;
    }

    /// <summary>
    /// Style of the vertical inner lines; <c>null</c> = <see cref="BorderWidth"/> / <see cref="BorderColor"/>.
    /// </summary>
    public TableLineStyle InnerVertical {
        get => innerVertical;
        set => innerVertical = value;
    }

    /// <summary>
    /// The setters clamp negatives to zero, and the counts may exceed the number of rows, so every
    /// reader limits them with Math.Min or compares them against a row or column index.
    /// </summary>
    private int headerRowCount;
    private int headerColumnCount;
    private int footerRowCount;

    /// <summary>
    /// Number of header rows at the top.
    /// </summary>
    public int HeaderRowCount {
        get => headerRowCount;
        set => headerRowCount = Math.Max(0, value);
    }

    /// <summary>
    /// Number of header columns at the left.
    /// </summary>
    public int HeaderColumnCount {
        get => headerColumnCount;
        set => headerColumnCount = Math.Max(0, value);
    }

    /// <summary>
    /// Number of footer rows at the bottom.
    /// </summary>
    public int FooterRowCount {
        get => footerRowCount;
        set => footerRowCount = Math.Max(0, value);
    }

    /// <summary>
    /// Convenience setter for <see cref="HeaderRowCount"/>: at least one header row.
    /// </summary>
    public bool HasHeader {
        get => headerRowCount > 0;
        // Setting true keeps a larger count, so 3 stays 3 and 0 becomes 1; setting false clears
        // the count to 0 whatever it was.
        set => headerRowCount = value ? Math.Max(1, headerRowCount) : 0;
    }

    /// <summary>
    /// Convenience setter for <see cref="HeaderColumnCount"/>: at least one header column.
    /// </summary>
    public bool HasHeaderColumn {
        get => headerColumnCount > 0;
        set => headerColumnCount = value ? Math.Max(1, headerColumnCount) : 0;
    }

    private IReadOnlyList<double> headerBackground;
    private IReadOnlyList<double> headerColumnBackground;

    /// <summary>
    /// Background fill for header-row cells without their own
    /// <see cref="TableCell.Background"/>; <c>null</c> = no fill.
    /// </summary>
    public IReadOnlyList<double> HeaderBackground {
        get => headerBackground;
        set => headerBackground = value;
    }

    /// <summary>
    /// Background fill for header-column cells of non-header rows without their own
    /// <see cref="TableCell.Background"/>; <c>null</c> = no fill. The corner
    /// intersection of header row and column is filled by <see cref="HeaderBackground"/>.
    /// </summary>
    public IReadOnlyList<double> HeaderColumnBackground {
        get => headerColumnBackground;
        set => headerColumnBackground = value;
    }

    /// <summary>
    /// Table-wide setting that Clone and CreateRemainder carry over; the per-column settings are
    /// kept separately in columnHyphenation.
    /// </summary>
    private AlnoTo.Text.Hyphenation.HyphenationSetting hyphenation;

    /// <summary>
    /// Hyphenation for all cells of this table.
    /// </summary>
    public AlnoTo.Text.Hyphenation.HyphenationSetting Hyphenation {
        get => hyphenation;
        set => hyphenation = value;
    }

    /// <summary>
    /// Holds only settings whose IsSet is true, keyed by column index; the index is checked against
    /// zero but not against the column count.
    /// </summary>
    private readonly Dictionary<int, HyphenationSetting> columnHyphenation = new();

    /// <summary>
    /// Assign a column-specific hyphenation setting; an unset setting removes
    /// the one of this column.
    /// </summary>
    public void SetColumnHyphenation(int column, AlnoTo.Text.Hyphenation.HyphenationSetting setting) {
        ArgumentOutOfRangeException.ThrowIfNegative(column);
        // An unset setting deletes the entry instead of storing it, so ColumnHyphenation then
        // returns default, the same value as for a column never assigned.
        if (setting.IsSet) {
            columnHyphenation[column] = setting;
        } else {
            columnHyphenation.Remove(column);
        }
    }

    /// <summary>
    /// The column-specific hyphenation setting (possibly unset).
    /// </summary>
    public HyphenationSetting ColumnHyphenation(int column) =>
        columnHyphenation.TryGetValue(column, out HyphenationSetting s) ? s : default;

    /// <summary>
    /// Enumerate all column-specific hyphenation settings.
    /// </summary>
    public IEnumerable<KeyValuePair<int, HyphenationSetting>> ColumnHyphenations() =>
        columnHyphenation;

    /// <summary>
    /// Create a table with the given column widths.
    /// </summary>
    public TableFrame(IReadOnlyList<double> columnWidths) {
        // A table needs at least one column; null and an empty list are both rejected with an
        // ArgumentException.
        if (columnWidths is null || columnWidths.Count is 0) {
            throw new ArgumentException(RL.I.Board.TableFrame_Tabelle_braucht_mindestens_eine_Spaltenbreite, nameof(columnWidths));
        }
        this.columnWidths = [.. columnWidths];
    }

    /// <summary>
    /// Cell arrays in row order; AddRow and TrySplitOversizedRow keep each array at exactly one
    /// cell per column, which the per-column loops in layout and drawing rely on.
    /// </summary>
    private readonly List<TableCell[]> rows = [];
    /// <summary>
    /// One entry per covered cell coordinate, all pointing at the same region object, so a lookup
    /// at any cell of a region finds its full extent; MergeCells keeps regions from overlapping.
    /// </summary>
    private readonly Dictionary<(int Row, int Col), TableMergeRegion> mergeMap = [];
    /// <summary>
    /// Row-keyed and column-keyed settings; row keys are only checked for being non-negative and
    /// may point beyond the current rows, while column keys are checked against the column count.
    /// TrySplitOversizedRow and CreateRemainder renumber the row-keyed maps.
    /// </summary>
    private readonly Dictionary<int, TableLineStyle> rowBottomLines = [];
    private readonly Dictionary<int, TableLineStyle> columnRightLines = [];
    private readonly Dictionary<int, TableAreaFill> rowBackgrounds = [];
    private readonly Dictionary<int, TableAreaFill> columnBackgrounds = [];
    private readonly Dictionary<int, TableShadow> rowShadows = [];
    private readonly Dictionary<int, TableShadow> columnShadows = [];
    private readonly Dictionary<int, double> minRowHeights = [];

    /// <summary>
    /// Per-row overrides of RepeatHeader; keys outside the header rows are stored, but
    /// RepeatingHeaderRows only looks at rows below headerRowCount.
    /// </summary>
    private readonly Dictionary<int, bool> headerRowRepeat = [];

    /// <summary>
    /// Whether header rows are repeated on a page break. Default <c>true</c>;
    /// overridable per row with <see cref="SetHeaderRowRepeat"/>.
    /// </summary>
    public bool RepeatHeader {
        get => repeatHeader;
        set => repeatHeader = value;
    }
    private bool repeatHeader = true;

    // Heights of all rows after layout.
    private double[] lastRowHeights = [];

    // Per row and cell the content height without padding and the heights of
    // the single objects of the cell — cached by Layout and reused when drawing.
    private double[][] cellContentHeights = [];
    /// <summary>
    /// Indexed as [row][col][object]; only anchor cells of merge regions and unmerged cells get
    /// filled, while covered cells keep an empty array and a content height of 0.
    /// </summary>
    private double[][][] cellPartHeights = [];

    /// <summary>
    /// Assign a repeat mode for this header row, overriding <see cref="RepeatHeader"/>.
    /// </summary>
    public void SetHeaderRowRepeat(int row, bool repeat) {
        // Only negative rows are rejected; the value takes effect only while the row lies within
        // HeaderRowCount.
        ArgumentOutOfRangeException.ThrowIfNegative(row);
        this.headerRowRepeat[row] = repeat;
    }

    /// <summary>
    /// The repeat mode for this header row: the mode set with
    /// <see cref="SetHeaderRowRepeat"/>, otherwise <see cref="RepeatHeader"/>.
    /// </summary>
    public bool GetHeaderRowRepeat(int row) =>
        this.headerRowRepeat.TryGetValue(row, out bool repeat) ? repeat : this.RepeatHeader;

    /// <summary>
    /// Header rows that are copied on top of a remainder, in ascending order; with RepeatHeader
    /// false and no overrides the list is empty, which also lowers the minimum number of rows
    /// LayoutCore demands on a page.
    /// </summary>
    private List<int> RepeatingHeaderRows() {
        List<int> result = [];
        for (int row = 0; row < this.headerRowCount && row < this.rows.Count; row++) {
            if (this.GetHeaderRowRepeat(row)) {
                result.Add(row);
            }
        }
        return result;
    }

    /// <summary>
    /// Default fill for cells without a Background: header rows take HeaderBackground in every
    /// column, the corner included; header columns take HeaderColumnBackground only below the
    /// header rows; body cells get null and stay unfilled. With one header row and one header
    /// column, cells (0,0) and (0,3) use HeaderBackground and cell (2,0) uses
    /// HeaderColumnBackground.
    /// </summary>
    private IReadOnlyList<double> HeaderFill(int row, int col) {
        if (row >= this.headerRowCount) {
            if (col >= this.headerColumnCount) {
                return null;
            }
            return this.HeaderColumnBackground;
        }
        return this.HeaderBackground;
    }

    /// <summary>
    /// The column widths of the table.
    /// </summary>
    public IReadOnlyList<double> ColumnWidths => this.columnWidths;

    /// <summary>
    /// Number of rows.
    /// </summary>
    public int RowCount => this.rows.Count;

    /// <summary>
    /// Append a row; it must have one cell per column.
    /// </summary>
    public TableFrame AddRow(params TableCell[] cells) {
        // Rows are validated before anything is stored, so a rejected call leaves the table
        // unchanged; the self check compares each direct object of every cell with this table. The
        // array is copied, so the caller may reuse its own array, and the table is returned for
        // chaining.
        ArgumentNullException.ThrowIfNull(cells);
        if (cells.Length != this.columnWidths.Count) {
            throw new ArgumentException(string.Format(RL.I.Board.TableFrame_AddRow_Spaltenanzahl, this.columnWidths.Count, cells.Length), nameof(cells));
        }
        foreach (TableCell cell in cells) {
            foreach (LayoutObject obj in cell.Objects) {
                if (ReferenceEquals(obj, this)) {
                    throw new ArgumentException(RL.I.Board.TableFrame_AddRow_Tabelle_in_sich_selbst, nameof(cells));
                }
            }
        }
        this.rows.Add([.. cells]);
        return this;
    }

    /// <summary>
    /// Bounds-checked accessor that throws ArgumentOutOfRangeException for any row or column
    /// outside the grid, whereas Row relies on the list indexer.
    /// </summary>
    public TableCell Cell(int row, int col) {
        ArgumentOutOfRangeException.ThrowIfNegative(row);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(row, this.rows.Count);
        ArgumentOutOfRangeException.ThrowIfNegative(col);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(col, this.columnWidths.Count);
        return this.rows[row][col];
    }

    /// <summary>
    /// A null style removes the row's entry, so BottomLineStyle falls back to InnerHorizontal or
    /// OuterBottom; the row index is not bounded by RowCount, so a style may be set for a row not
    /// yet added.
    /// </summary>
    public void SetRowBottomLine(int row, TableLineStyle style) {
        ArgumentOutOfRangeException.ThrowIfNegative(row);
        if (style == null) {
            this.rowBottomLines.Remove(row);
            return;
        }
        this.rowBottomLines[row] = style;
    }

    public TableLineStyle GetRowBottomLine(int row) =>
        this.rowBottomLines.TryGetValue(row, out TableLineStyle style) ? style : null;

    /// <summary>
    /// Unlike the row setter, the column index must lie within the column count; null removes the
    /// entry.
    /// </summary>
    public void SetColumnRightLine(int col, TableLineStyle style) {
        ArgumentOutOfRangeException.ThrowIfNegative(col);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(col, this.columnWidths.Count);
        if (style == null) {
            this.columnRightLines.Remove(col);
            return;
        }
        this.columnRightLines[col] = style;
    }

    public TableLineStyle GetColumnRightLine(int col) =>
        this.columnRightLines.TryGetValue(col, out TableLineStyle style) ? style : null;

    /// <summary>
    /// Stores the fill that DrawTableBackgrounds paints across the full table width for this row;
    /// null removes it.
    /// </summary>
    public void SetRowBackground(int row, TableAreaFill fill) {
        ArgumentOutOfRangeException.ThrowIfNegative(row);
        if (fill == null) {
            this.rowBackgrounds.Remove(row);
            return;
        }
        this.rowBackgrounds[row] = fill;
    }

    /// <summary>
    /// Wraps the colour in TableAreaFill.Solid and stores it through the main overload.
    /// </summary>
    public void SetRowBackground(int row, IReadOnlyList<double> color) =>
        this.SetRowBackground(row, TableAreaFill.Solid(color));

    public void SetRowBackground(int row, FrameGradient gradient) =>
        this.SetRowBackground(row, TableAreaFill.Verlauf(gradient));

    public TableAreaFill GetRowBackground(int row) =>
        this.rowBackgrounds.TryGetValue(row, out TableAreaFill fill) ? fill : null;

    /// <summary>
    /// The column index is bounded by the column count; the fill is painted over the full placed
    /// table height, before any row fill.
    /// </summary>
    public void SetColumnBackground(int col, TableAreaFill fill) {
        ArgumentOutOfRangeException.ThrowIfNegative(col);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(col, this.columnWidths.Count);
        if (fill == null) {
            this.columnBackgrounds.Remove(col);
            return;
        }
        this.columnBackgrounds[col] = fill;
    }

    public void SetColumnBackground(int col, IReadOnlyList<double> color) =>
        this.SetColumnBackground(col, TableAreaFill.Solid(color));

    public void SetColumnBackground(int col, FrameGradient gradient) =>
        this.SetColumnBackground(col, TableAreaFill.Verlauf(gradient));

    public TableAreaFill GetColumnBackground(int col) =>
        this.columnBackgrounds.TryGetValue(col, out TableAreaFill fill) ? fill : null;

    /// <summary>
    /// Row shadows are painted across the full table width, each just before that row's own
    /// background.
    /// </summary>
    public void SetRowShadow(int row, TableShadow shadow) {
        ArgumentOutOfRangeException.ThrowIfNegative(row);
        if (shadow == null) {
            this.rowShadows.Remove(row);
            return;
        }
        this.rowShadows[row] = shadow;
    }

    public TableShadow GetRowShadow(int row) =>
        this.rowShadows.TryGetValue(row, out TableShadow shadow) ? shadow : null;

    /// <summary>
    /// Minimum height of a row; zero, negative or non-finite values remove it.
    /// </summary>
    public void SetMinRowHeight(int row, double minHeight) {
        // For example 12 is stored, while 0, -5, NaN or infinity delete any earlier minimum for
        // that row; LayoutCore applies minimums before it widens rows for merged cells.
        ArgumentOutOfRangeException.ThrowIfNegative(row);
        if (minHeight <= 0 || !double.IsFinite(minHeight)) {
            this.minRowHeights.Remove(row);
            return;
        }
        this.minRowHeights[row] = minHeight;
    }

    /// <summary>
    /// Returns 0 for rows without a minimum, the same value that would remove one.
    /// </summary>
    public double GetMinRowHeight(int row) =>
        this.minRowHeights.TryGetValue(row, out double min) ? min : 0;

    /// <summary>
    /// Clears every row minimum at once; measured heights change only at the next Layout.
    /// </summary>
    public void ClearMinRowHeights() {
        this.minRowHeights.Clear();
    }

    /// <summary>
    /// Row heights computed by the last <see cref="Layout"/>.
    /// </summary>
    public IReadOnlyList<double> LastRowHeights => this.lastRowHeights;

    /// <summary>
    /// Column shadows are painted over the full placed table height, just before the column's own
    /// background.
    /// </summary>
    public void SetColumnShadow(int col, TableShadow shadow) {
        ArgumentOutOfRangeException.ThrowIfNegative(col);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(col, this.columnWidths.Count);
        if (shadow == null) {
            this.columnShadows.Remove(col);
            return;
        }
        this.columnShadows[col] = shadow;
    }

    public TableShadow GetColumnShadow(int col) =>
        this.columnShadows.TryGetValue(col, out TableShadow shadow) ? shadow : null;

    /// <summary>
    /// Whether any edge, row, column or cell line style is set; otherwise only
    /// the simple borders are drawn (<see cref="BorderWidth"/>, <see cref="BorderColor"/>).
    /// </summary>
    public bool HasEdgeLineStyles =>
        this.OuterTop != null || this.OuterRight != null || this.OuterBottom != null || this.OuterLeft != null
        || this.InnerHorizontal != null || this.InnerVertical != null
        || this.rowBottomLines.Count > 0 || this.columnRightLines.Count > 0
        || this.rows.Any(cells => cells.Any(cell => cell.HasLineStyle));

    /// <summary>
    /// The range is inclusive at both ends, so (1,0,2,1) covers four cells, and a single-cell
    /// region such as (3,3,3,3) is accepted. Every cell is checked for an existing region before
    /// any entry is written, so an overlapping call throws without changing mergeMap. The rows must
    /// already exist because row2 is checked against RowCount.
    /// </summary>
    public void MergeCells(int row1, int col1, int row2, int col2) {
        if (row1 < 0 || col1 < 0 || row2 < row1 || col2 < col1 || row2 >= this.rows.Count || col2 >= this.columnWidths.Count) {
            throw new ArgumentException(string.Format(RL.I.Board.TableFrame_MergeCells_Bereich_ungueltig, row1, col1, row2, col2, this.rows.Count, this.columnWidths.Count), nameof(row1));
        }
        for (int r = row1; r <= row2; r++) {
            for (int c = col1; c <= col2; c++) {
                if (this.mergeMap.ContainsKey((r, c))) {
                    throw new ArgumentException(string.Format(RL.I.Board.TableFrame_MergeCells_Ueberlappung, row1, col1, row2, col2, r, c), nameof(row1));
                }
            }
        }
        TableMergeRegion region = new(row1, col1, row2, col2);
        for (int r = row1; r <= row2; r++) {
            for (int c = col1; c <= col2; c++) {
                this.mergeMap[(r, c)] = region;
            }
        }
    }

    /// <summary>
    /// Any cell of a region dissolves the whole region, not only the given cell; an unmerged cell
    /// inside the grid is a no-op, while coordinates outside the grid throw.
    /// </summary>
    public void SplitCell(int row, int col) {
        if (row < 0 || row >= this.rows.Count || col < 0 || col >= this.columnWidths.Count) {
            throw new ArgumentException(string.Format(RL.I.Board.TableFrame_SplitCell_ausserhalb, row, col, this.rows.Count, this.columnWidths.Count), nameof(row));
        }
        if (!this.mergeMap.TryGetValue((row, col), out TableMergeRegion region)) {
            return;
        }
        for (int r = region.Row1; r <= region.Row2; r++) {
            for (int c = region.Col1; c <= region.Col2; c++) {
                this.mergeMap.Remove((r, c));
            }
        }
    }

    /// <summary>
    /// True for every cell of a region, its anchor included, so a 1x1 region also counts as merged.
    /// </summary>
    public bool IsMerged(int row, int col) => this.mergeMap.ContainsKey((row, col));

    /// <summary>
    /// Builds a fresh set on every access from the per-cell map.
    /// </summary>
    public IReadOnlyCollection<TableMergeRegion> MergeRegions => this.DistinctMergeRegions();

    public IReadOnlyList<(int, int, int, int)> GetMergeRegions() =>
        [.. this.DistinctMergeRegions().Select(region => (region.Row1, region.Col1, region.Row2, region.Col2))];

    public IReadOnlyDictionary<int, TableLineStyle> RowBottomLines => this.rowBottomLines;

    public IReadOnlyDictionary<int, TableLineStyle> ColumnRightLines => this.columnRightLines;

    public IReadOnlyList<TableCell> Row(int row) => this.rows[row];

    /// <summary>
    /// All objects of all cells, row by row.
    /// </summary>
    public override IEnumerable<LayoutObject> Children {
        // Yields objects in row-major order, including those of cells lying under a merge region,
        // which layout and drawing leave out because they use only the anchor cell.
        get {
            foreach (TableCell[] cells in this.rows) {
                foreach (TableCell cell in cells) {
                    foreach (LayoutObject obj in cell.Objects) {
                        yield return obj;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Deep clone: copies all cells, merge regions, styles and sizes.
    /// </summary>
    public override LayoutObject Clone() {
        // Rows are added before MergeCells runs because MergeCells checks each region's rows
        // against RowCount. Cells are cloned one by one, while the per-index settings are replayed
        // through the public setters, which accept them again since they passed the same checks
        // when first stored.
        TableFrame copy = new(this.columnWidths) {
            BorderWidth = this.BorderWidth,
            BorderColor = this.BorderColor,
            BorderSpacing = this.BorderSpacing,
            OuterTop = this.OuterTop,
            OuterRight = this.OuterRight,
            OuterBottom = this.OuterBottom,
            OuterLeft = this.OuterLeft,
            InnerHorizontal = this.InnerHorizontal,
            InnerVertical = this.InnerVertical,
            HeaderRowCount = this.HeaderRowCount,
            HeaderColumnCount = this.HeaderColumnCount,
            FooterRowCount = this.FooterRowCount,
            HeaderBackground = this.HeaderBackground,
            HeaderColumnBackground = this.HeaderColumnBackground,
            RepeatHeader = this.RepeatHeader,
            Hyphenation = this.Hyphenation,
        };
        foreach (TableCell[] cells in this.rows) {
            TableCell[] cloned = [.. from cell in cells select cell.Clone()];
            copy.AddRow(cloned);
        }
        foreach (TableMergeRegion region in this.MergeRegions) {
            copy.MergeCells(region.Row1, region.Col1, region.Row2, region.Col2);
        }
        foreach (KeyValuePair<int, TableLineStyle> kvp in this.rowBottomLines) {
            copy.SetRowBottomLine(kvp.Key, kvp.Value);
        }
        foreach (KeyValuePair<int, TableLineStyle> kvp in this.columnRightLines) {
            copy.SetColumnRightLine(kvp.Key, kvp.Value);
        }
        foreach (KeyValuePair<int, TableAreaFill> kvp in this.rowBackgrounds) {
            copy.SetRowBackground(kvp.Key, kvp.Value);
        }
        foreach (KeyValuePair<int, TableAreaFill> kvp in this.columnBackgrounds) {
            copy.SetColumnBackground(kvp.Key, kvp.Value);
        }
        foreach (KeyValuePair<int, TableShadow> kvp in this.rowShadows) {
            copy.SetRowShadow(kvp.Key, kvp.Value);
        }
        foreach (KeyValuePair<int, double> kvp in this.minRowHeights) {
            copy.SetMinRowHeight(kvp.Key, kvp.Value);
        }
        foreach (KeyValuePair<int, TableShadow> kvp in this.columnShadows) {
            copy.SetColumnShadow(kvp.Key, kvp.Value);
        }
        foreach (KeyValuePair<int, bool> kvp in this.headerRowRepeat) {
            copy.SetHeaderRowRepeat(kvp.Key, kvp.Value);
        }
        foreach (KeyValuePair<int, HyphenationSetting> kvp in this.columnHyphenation) {
            copy.SetColumnHyphenation(kvp.Key, kvp.Value);
        }
        // Hands the state kept by the base class to the copy after the table-specific settings.
        this.CopyBaseTo(copy);
        return copy;
    }

    /// <inheritdoc cref="LayoutObject.Layout(Size)"/>
    public override LayoutResult Layout(Size available) {
        // Runs LayoutCore inside the scope returned by EnterLayoutRecursion; the using block
        // disposes it both on return and on an exception.
        using (LayoutObject.EnterLayoutRecursion()) {
            return this.LayoutCore(available);
        }
    }

    private LayoutResult LayoutCore(Size available) {
        // A positive FrameSize height replaces the available height, so a table with its own frame
        // breaks at the frame height rather than at the space offered.
        double availableHeight = this.FrameSize.Height > 0 ? this.FrameSize.Height : available.Height;

        // Per row the height, per cell the content height, and per cell the height of each object;
        // covered cells keep 0 and an empty array because only anchor cells are measured.
        double[] rowHeights = new double[this.rows.Count];
        double[][] cellHeights = new double[this.rows.Count][];
        double[][] [] partHeights = new double[this.rows.Count][][];
        for (int r = 0; r < this.rows.Count; r++) {
            cellHeights[r] = new double[this.rows[r].Length];
            partHeights[r] = new double[this.rows[r].Length][];
            for (int c = 0; c < this.rows[r].Length; c++) {
                partHeights[r][c] = [];
            }
        }

        // Measure every cell at its cell width (without padding). Cells merged
        // over several rows are checked afterwards against the sum of their rows.
        List<(int R1, int R2, double Height)> deferred = [];
        for (int r = 0; r < this.rows.Count; r++) {
            TableCell[] cells = this.rows[r];
            for (int col = 0; col < cells.Length; col++) {
                bool measure = true;
                int col1 = col;
                int col2 = col;
                int row1 = r;
                int row2 = r;
                // Covered cells skip measuring; the anchor of a region is measured across its full
                // column span and later checked against its full row span.
                if (this.mergeMap.TryGetValue((r, col), out TableMergeRegion? region)) {
                    if (region!.Row1 != r || region.Col1 != col) {
                        // the anchor cell already measures this region
                        measure = false;
                    } else {
                        row1 = region.Row1;
                        col1 = region.Col1;
                        int r2 = region.Row2;
                        int c2 = region.Col2;
                        row2 = r2;
                        col2 = c2;
                    }
                }
                if (measure) {
                    TableCell cell = cells[col];
                    double cellWidth = 0;
                    for (int c = col1; c <= col2; c++) {
                        cellWidth += this.columnWidths[c];
                    }
                    // Inner width is the summed column widths minus padding on both sides, floored
                    // at zero; for columns of 80 and 40 with padding 5 the content is laid out 110
                    // wide.
                    double innerWidth = Math.Max(0,
                        cellWidth - (2 * cell.Padding));
                    (double height, double[] partsHeight) = MeasureCellContent(cell, innerWidth);
                    cellHeights[row1][col1] = height;
                    partHeights[row1][col1] = partsHeight;
                    // Padding is added back at top and bottom; a single-row cell raises its row
                    // height at once, while a cell spanning rows is deferred until every
                    // single-row cell and every minimum is known.
                    double heightWithPadding = height + (2 * cell.Padding);
                    if (row2 == row1) {
                        rowHeights[row1] = Math.Max(rowHeights[row1], heightWithPadding);
                    } else {
                        deferred.Add((row1, row2, heightWithPadding));
                    }
                }
            }
        }
        // Minimum heights are applied before the deferred merged cells, so a merged cell only adds
        // height beyond what the minimums already give.
        for (int r = 0; r < rowHeights.Length; r++) {
            if (this.minRowHeights.TryGetValue(r, out double min)) {
                rowHeights[r] = Math.Max(rowHeights[r], min);
            }
        }
        // If a merged cell is taller than the sum of its rows, add
        // the missing height to the last row of the region.
        foreach ((int r1, int r2, double needed) in deferred) {
            // Example: a cell over rows 1 to 2 needs 50, the rows are 20 and 15, so row 2 grows by
            // 15 to 30; regions are handled in the order collected, and a later region sees
            // heights raised by earlier ones.
            double available2 = 0;
            for (int r = r1; r <= r2; r++) {
                available2 += rowHeights[r];
            }
            if (needed > available2) {
                rowHeights[r2] += needed - available2;
            }
        }
        // The caches are written on every layout, unplaced rows included; Draw and
        // LayoutCellContent read them, so Layout must run again after rows or cells change.
        this.lastRowHeights = rowHeights;
        this.cellContentHeights = cellHeights;
        this.cellPartHeights = partHeights;

        // Spacing sits between all columns and on both outer edges: widths 100 and 50 with spacing
        // 2 give 150 + 3 * 2 = 156; heights follow the same rule, so rows of 20 and 30 give 56.
        double totalWidth = this.columnWidths.Sum() + ((this.columnWidths.Count + 1) * this.BorderSpacing);
        double totalHeight = rowHeights.Sum() + ((rowHeights.Length + 1) * this.BorderSpacing);
        Size neededSize = new(totalWidth, totalHeight);

        // CoverWidth places everything and never breaks, reporting the full needed size as the
        // placed size.
        if (this.Sizing == SizingMode.CoverWidth) {
            this.placedRowCount = this.rows.Count;
            return new(neededSize, neededSize, null);
        }
        // An empty table, or one that fits within FitTolerance, is placed whole; the placed height
        // is capped at the available height, which differs from the needed height only when the
        // fit relied on the tolerance or the table is empty.
        if (this.rows.Count is 0 || totalHeight <= availableHeight + FitTolerance) {
            this.placedRowCount = this.rows.Count;
            double totalHeight2 = Math.Min(availableHeight, neededSize.Height);
            return new(new(totalWidth, totalHeight2), neededSize, null);
        }
        // Place whole row blocks (rows tied by merge regions) while they fit.
        int[] farthestCovered = this.RowCoverageEndIndices();
        int placed = 0;
        // Accumulation starts with the top spacing, and each row adds its height plus the spacing
        // below it. Example with spacing 2, rows of 20, 30 and 40 and 60 available: 2 + 22 = 24,
        // then 56, then 98 exceeds 60, so two rows are placed with a height of 56.
        double acc = this.BorderSpacing;
        int r3 = 0;
        while (r3 < this.rows.Count) {
            // A block runs from this row to the farthest row that any merge region touching it
            // reaches, so a region is never split across pages.
            int blockEnd = farthestCovered[r3];
            double block = 0;
            for (int r = r3; r <= blockEnd; r++) {
                block += rowHeights[r] + this.BorderSpacing;
            }
            // The first block that does not fit stops placing; no later, smaller block is tried,
            // so the rows stay in order.
            if (acc + block > availableHeight + FitTolerance) {
                break;
            }
            acc += block;
            placed = blockEnd + 1;
            r3 = blockEnd + 1;
        }

        this.placedRowCount = placed;
        // headerCount counts all header rows, repeating or not.
        int headerCount = Math.Min(this.headerRowCount, this.rows.Count);
        // With repeating headers at least one row after the header must fit;
        // otherwise at least one row.
        int minimumRows = this.RepeatingHeaderRows().Count > 0 ? headerCount + 1 : Math.Max(1, headerCount);
        // Example: two header rows with repetition need three placed rows, two without repetition
        // need two, and no header rows need one; below that the result reports a placed height of
        // 0 and no remainder.
        if (placed < minimumRows) {
            return new(new(totalWidth, 0), neededSize, null);
        }
        // A remainder exists only when rows are left over; the height reported here is acc, the
        // placed rows with their spacings.
        TableFrame? remainder = placed < this.rows.Count
            ? this.CreateRemainder(placed)
            : null;
        return new(new(totalWidth, acc), neededSize, remainder);
    }

    /// <summary>
    /// Returns, per row, the last row that must share a page with it. Example with regions over
    /// rows 0..1 and 1..3 in five rows: the direct pass gives 1, 3, 3, 3, 4, and the transitive
    /// pass raises row 0 to 3, so rows 0 to 3 form one block.
    /// </summary>
    private int[] RowCoverageEndIndices() {
        int[] farthestCovered = new int[this.rows.Count];
        for (int i = 0; i < this.rows.Count; i++) {
            farthestCovered[i] = i;
        }
        foreach (TableMergeRegion region in this.DistinctMergeRegions()) {
            // Regions within a single row, which only span columns, tie no rows together and are
            // skipped.
            if (region.Row2 > region.Row1) {
                for (int row = region.Row1; row <= region.Row2; row++) {
                    if (region.Row2 > farthestCovered[row]) {
                        farthestCovered[row] = region.Row2;
                    }
                }
            }
        }
        // Propagate transitively so a block boundary never cuts a merge region.
        for (int r = 0; r < this.rows.Count; r++) {
            // Each row widens its cover while any row inside it reaches farther, repeating until
            // nothing changes; only rows from r up to the current cover are inspected.
            int cover = farthestCovered[r];
            bool changed;
            do {
                changed = false;
                for (int x = r; x <= cover; x++) {
                    if (farthestCovered[x] > cover) {
                        cover = farthestCovered[x];
                        changed = true;
                    }
                }
            } while (changed);
            farthestCovered[r] = cover;
        }

        return farthestCovered;
    }

    /// <summary>
    /// The map holds each region once per covered cell, so the set collapses those entries to one
    /// per region.
    /// </summary>
    private HashSet<TableMergeRegion> DistinctMergeRegions() {
        HashSet<TableMergeRegion> regions = [];
        foreach (TableMergeRegion region in this.mergeMap.Values) {
            regions.Add(region);
        }
        return regions;
    }

    /// <summary>
    /// Split the first row after the header into two rows when it does not fit
    /// into the available height. Only rows whose cells hold at most one plain
    /// <see cref="TextFrame"/> and that are not part of a merge region are split.
    /// Returns <c>true</c> if the row was split (the table has to be laid out again).
    /// </summary>
    public bool TrySplitOversizedRow(Size available) {
        // Works on the heights of the previous Layout; if their count no longer matches the rows,
        // or no row follows the header rows, nothing is split.
        double availableHeight = this.FrameSize.Height > 0 ? this.FrameSize.Height : available.Height;
        double[] rowHeights = this.lastRowHeights;
        int r1 = Math.Min(this.headerRowCount, this.rows.Count);
        if (rowHeights.Length != this.rows.Count || r1 >= this.rows.Count) {
            return false;
        }
        // Height taken by the top spacing and the header rows, each with the spacing below it;
        // with spacing 2 and one header row of 20 this is 24.
        double rowsAcc = this.BorderSpacing;
        for (int r = 0; r < r1; r++) {
            rowsAcc += rowHeights[r] + this.BorderSpacing;
        }
        int cutRow = r1;

        // Any merge region ending at or below the cut row blocks the split, even one far below it,
        // so renumbering rows never has to touch mergeMap.
        if (this.mergeMap.Values.Any(k => k.Row2 >= cutRow)) {
            return false;
        }

        // Height left for the cut row once the headers and the spacing below the row are taken;
        // continuing the example with 100 available, the row gets 74 plus FitTolerance.
        double rowHeight = availableHeight + FitTolerance - rowsAcc - this.BorderSpacing;
        TableCell[] row = this.rows[cutRow];
        TableCell[] first = new TableCell[row.Length];
        TableCell[] second = new TableCell[row.Length];
        bool anyFirst = false;
        bool anySecond = false;
        for (int col = 0; col < row.Length; col++) {
            TableCell cell = row[col];
            // Each cell uses its own column width less padding; a cell with no room for content in
            // either direction aborts the whole split.
            double innerWidth = this.columnWidths[col] - (2 * cell.Padding);
            double innerHeight = rowHeight - (2 * cell.Padding);
            if (innerWidth <= 0 || innerHeight <= 0) {
                return false;
            }
            // Empty cells are copied empty into both halves, so each new row keeps one cell per
            // column and the original styling.
            if (cell.Objects.Count is 0) {
                first[col] = CopyCellWith(cell);
                second[col] = CopyCellWith(cell);
                continue;
            }
            // Only a cell holding a single TextFrame whose Runs list is empty can be cut; anything
            // else aborts the split.
            if (cell.Objects.Count is not 1 || cell.Objects[0] is not TextFrame text || text.Runs.Count > 0) {
                return false;
            }

            // A continuation of the full text is laid out at a fixed inner size, so the copy
            // rather than the original frame receives the fixed size; its Remainder is the text
            // that did not fit.
            TextFrame continuation = text.Continuation(text.Text);
            continuation.Sizing = SizingMode.Fixed;
            continuation.FrameSize = new(innerWidth, innerHeight);
            LayoutResult sub = continuation.Layout(new Size(innerWidth, innerHeight));
            // Remainder is a TextFrame when the text overflowed; any other value, null included,
            // means the continuation produced no split.
            if (sub.Remainder is not TextFrame remainder) {
                // Nothing left over: the whole text goes to the first row if it
                // fits there, otherwise to the second one.
                if (sub.PlacedSize.Height + FitTolerance < sub.NeededSize.Height || sub.PlacedSize.Height <= 0) {
                    first[col] = CopyCellWith(cell);
                    second[col] = CopyCellWith(cell, text.Continuation(text.Text));
                    anySecond = true;
                } else {
                    first[col] = CopyCellWith(cell, text.Continuation(text.Text));
                    second[col] = CopyCellWith(cell);
                    anyFirst = true;
                }
                continue;
            }
            // The remainder must be the end of the text; otherwise the cell is not split.
            if (!text.Text.EndsWith(remainder.Text, StringComparison.Ordinal)) {
                return false;
            }
            // The first half is the text before the remainder with trailing white space removed:
            // for "alpha beta gamma" with remainder "gamma" it is "alpha beta". The remainder
            // frame itself becomes the second half.
            string firstText = text.Text[..^remainder.Text.Length].TrimEnd();
            // If only white space came before the remainder, the whole text moves to the second
            // half.
            if (firstText.Length is 0) {
                first[col] = CopyCellWith(cell);
                second[col] = CopyCellWith(cell, text.Continuation(text.Text));
                anySecond = true;
                continue;
            }
            first[col] = CopyCellWith(cell, text.Continuation(firstText));
            second[col] = CopyCellWith(cell, remainder);
            anyFirst = true;
            anySecond = true;
        }
        // A split that leaves one half without any text would merely move the row, so it is
        // refused; every abort above also returns before rows is modified, leaving the table
        // unchanged.
        if (!anyFirst || !anySecond) {
            return false;
        }

        // Move the row settings after the cut to the new indices; the row
        // background is kept on both halves.
        this.rows[cutRow] = first;
        // The second half is inserted after the cut row, and the shifts below move each row-keyed
        // setting at or after the cut by one. Only row backgrounds are kept on both halves; a
        // bottom line, shadow, minimum or repeat flag of the cut row moves to the second half.
        this.rows.Insert(cutRow + 1, second);
        ShiftRowIndexAfter(this.rowBottomLines, cutRow, false);
        ShiftRowIndexAfter(this.rowShadows, cutRow, false);
        ShiftRowIndexAfter(this.minRowHeights, cutRow, false);
        ShiftRowIndexAfter(this.rowBackgrounds, cutRow, true);
        ShiftRowIndexAfter(this.headerRowRepeat, cutRow, false);
        return true;
    }

    /// <summary>
    /// Rebuilds the map from a snapshot because keys change. Example with keys 1, 2, 3 and cut row
    /// 2: without pullAlong they become 1, 3, 4; with pullAlong they become 1, 2, 3, 4, with both 2
    /// and 3 holding the old row 2 value.
    /// </summary>
    private static void ShiftRowIndexAfter<T>(Dictionary<int, T> row, int cutRow, bool pullAlong) {
        List<KeyValuePair<int, T>> snapshot = [.. row];
        row.Clear();
        foreach ((int key, T value) in snapshot) {
            if (key < cutRow) {
                row[key] = value;
            } else if (key == cutRow) {
                row[cutRow + 1] = value;
                if (pullAlong) {
                    row[cutRow] = value;
                }
            } else {
                row[key + 1] = value;
            }
        }
    }

    /// <summary>
    /// New cell with the given objects, none by default, and every visual and layout setting of the
    /// source cell; the source's own objects are not carried over.
    /// </summary>
    private static TableCell CopyCellWith(TableCell cell, params LayoutObject[] objects) =>
        new(objects) {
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

    /// <summary>
    /// The rows from <paramref name="start"/> on as a new table, headed by the
    /// repeating header rows.
    /// </summary>
    private TableFrame CreateRemainder(int start) {
        // Only header rows that repeat go on top, so the new table's HeaderRowCount is their
        // number, which may be smaller than the original count.
        List<int> repeating = this.RepeatingHeaderRows();
        int headerCount = repeating.Count;

        // Settings copied for the continued table; the footer count and header column settings
        // carry over unchanged.
        TableFrame clone = new(this.columnWidths) {
            BorderWidth = this.BorderWidth,
            BorderColor = this.BorderColor,
            BorderSpacing = this.BorderSpacing,
            HeaderRowCount = headerCount,
            FooterRowCount = this.FooterRowCount,
            Hyphenation = this.Hyphenation,
            HeaderColumnCount = this.HeaderColumnCount,
            HeaderBackground = this.HeaderBackground,
            HeaderColumnBackground = this.HeaderColumnBackground,
            RepeatHeader = this.RepeatHeader,
            OuterTop = this.OuterTop,
            OuterRight = this.OuterRight,
            OuterBottom = this.OuterBottom,
            OuterLeft = this.OuterLeft,
            InnerHorizontal = this.InnerHorizontal,
            InnerVertical = this.InnerVertical,
        };

        // Maps each repeating header row to its new position at the top; rows from start on follow
        // after them through NewIndex.
        Dictionary<int, int> oldToNew = [];
        for (int i = 0; i < repeating.Count; i++) {
            oldToNew[repeating[i]] = i;
        }
        // AddRow copies the row arrays; the cells inside them are handed over as they are, not
        // cloned.
        foreach (int headerRow in repeating) {
            clone.AddRow(this.rows[headerRow]);
        }
        for (int row = start; row < this.rows.Count; row++) {
            clone.AddRow(this.rows[row]);
        }
        // Each copied header row is marked to repeat explicitly, so a further remainder repeats
        // them even when RepeatHeader is false.
        for (int i = 0; i < headerCount; i++) {
            clone.SetHeaderRowRepeat(i, true);
        }
        foreach (KeyValuePair<int, TableLineStyle> kvp in this.columnRightLines) {
            clone.SetColumnRightLine(kvp.Key, kvp.Value);
        }
        foreach (KeyValuePair<int, TableAreaFill> kvp in this.columnBackgrounds) {
            clone.SetColumnBackground(kvp.Key, kvp.Value);
        }
        foreach (KeyValuePair<int, TableShadow> kvp in this.columnShadows) {
            clone.SetColumnShadow(kvp.Key, kvp.Value);
        }
        foreach (KeyValuePair<int, HyphenationSetting> kvp in this.columnHyphenation) {
            clone.SetColumnHyphenation(kvp.Key, kvp.Value);
        }
        // Row settings carry over only for rows that reach the new table; those of placed body
        // rows and non-repeating header rows are dropped.
        foreach (KeyValuePair<int, TableAreaFill> kvp in this.rowBackgrounds) {
            int? newIndex = NewIndex(kvp.Key);
            if (newIndex.HasValue) {
                clone.SetRowBackground(newIndex.GetValueOrDefault(), kvp.Value);
            }
        }
        foreach (KeyValuePair<int, TableShadow> kvp in this.rowShadows) {
            int? newIndex = NewIndex(kvp.Key);
            if (newIndex.HasValue) {
                clone.SetRowShadow(newIndex.GetValueOrDefault(), kvp.Value);
            }
        }
        foreach (KeyValuePair<int, double> kvp in this.minRowHeights) {
            int? newIndex = NewIndex(kvp.Key);
            if (newIndex.HasValue) {
                clone.SetMinRowHeight(newIndex.GetValueOrDefault(), kvp.Value);
            }
        }
        foreach (KeyValuePair<int, TableLineStyle> kvp in this.rowBottomLines) {
            int? newIndex = NewIndex(kvp.Key);
            if (newIndex.HasValue) {
                clone.SetRowBottomLine(newIndex.GetValueOrDefault(), kvp.Value);
            }
        }
        // A region is copied only when its first and last rows both map into the new table and its
        // height is unchanged. Example with header row 0 repeated and start 5: a region over rows
        // 5..6 becomes 1..2 and is kept, while one over 0..1 is dropped because row 1 has no new
        // index.
        foreach (TableMergeRegion region in this.DistinctMergeRegions()) {
            int? newIndex = NewIndex(region.Row1);
            if (!newIndex.HasValue) {
                continue;
            }
            int newRow1 = newIndex.GetValueOrDefault();
            int? newIndex2 = NewIndex(region.Row2);
            if (!newIndex2.HasValue) {
                continue;
            }
            int newRow2 = newIndex2.GetValueOrDefault();
            if (newRow2 - newRow1 == region.Row2 - region.Row1) {
                clone.MergeCells(newRow1, region.Col1, newRow2, region.Col2);
            }
        }

        return clone;

        // Example with one repeating header row and start 5: old row 0 maps to 0, old row 3 to
        // null, old row 7 to 7 - 5 + 1 = 3.
        int? NewIndex(int oldRow) {
            if (oldToNew.TryGetValue(oldRow, out int newRow)) {
                return newRow;
            }
            if (oldRow < start) {
                return null;
            }
            return oldRow - start + headerCount;
        }
    }

    /// <summary>
    /// Returns the stacked content height and each object's own height. Example: objects of 10 and
    /// 15 with Spacing 4 give 29; an empty cell gives 0 and an empty array.
    /// </summary>
    private static (double Height, double[] PartHeights) MeasureCellContent(TableCell cell, double width) {
        double[] heights = new double[cell.Objects.Count];
        double total = 0;
        for (int i = 0; i < cell.Objects.Count; i++) {
            LayoutObject obj = cell.Objects[i];
            LayoutResult result = obj.Layout(new Size(width, MeasureHeight));
            // Objects without a size of their own get the measured size as their FrameSize and are
            // laid out again at it, so later drawing with the cached height matches the
            // measurement; the second result supplies the stored height.
            if (!FlowLayout.HasOwnFrameSize(obj)) {
                Size needed = result.NeededSize;
                obj.FrameSize = needed;
                result = obj.Layout(needed);
            }
            heights[i] = result.NeededSize.Height;
            total += result.NeededSize.Height;
        }
        if (cell.Objects.Count > 1) {
            total += cell.Spacing * (cell.Objects.Count - 1);
        }
        return (total, heights);
    }

    /// <inheritdoc cref="LayoutObject.Draw"/>
    public override void Draw(IZeichenflaeche canvas, double originX, double originY) {
        // Drawing needs a prior Layout: the row heights, the placed row count and the per-cell
        // heights all come from that run.
        ArgumentNullException.ThrowIfNull(canvas);
        double x = originX + this.X;
        double y = originY + this.Y;
        // Only the rows placed by the last layout are drawn; the clamp keeps the count within the
        // cached heights.
        int rowCount = Math.Clamp(this.placedRowCount, 0, this.lastRowHeights.Length);
        double[] rowHeights = this.lastRowHeights[..rowCount];
        // TableGeometry receives the placed heights, mergeMap and spacing and supplies the column
        // offsets, row offsets, cell rectangles and covered cells used below.
        TableGeometry geometry = new(this.columnWidths, rowHeights, this.mergeMap, this.BorderSpacing);
        double totalWidth = geometry.ColumnSum;
        double totalHeight = geometry.TotalHeight;
        // Non-finite positions or sizes, an empty area or no placed rows end drawing before any
        // canvas state is touched.
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(totalWidth) || !double.IsFinite(totalHeight)
            || totalWidth <= 0 || totalHeight <= 0 || rowCount is 0) {
            return;
        }

        // y is the bottom edge in a coordinate system with y growing upwards; AlignToFrameTop
        // raises it inside a taller frame.
        y = this.AlignToFrameTop(y, totalHeight);

        // A non-finite rotation or opacity falls back to no rotation and full opacity.
        double rotation = double.IsFinite(this.Rotation) ? this.Rotation : 0;
        double opacity = double.IsFinite(this.Opacity) ? this.Opacity : 1;
        // Rotation, opacity and flips are applied together inside one Save/Restore pair around the
        // table centre; with none of them the canvas state is left alone.
        bool transformed = rotation != 0 || opacity != 1 || this.FlipH || this.FlipV;
        if (transformed) {
            canvas.Save();
            double centerX = x + (totalWidth / 2);
            double centerY = y + (totalHeight / 2);
            ApplyObjectTransform(canvas, rotation, centerX, centerY);
            if (opacity != 1) {
                canvas.SetOpacity(opacity);
            }
        }

        // Any explicit line style switches the whole table to the line painter, and the simple
        // cell rectangles are then never stroked; with BorderWidth 0 and no styles no lines are
        // drawn at all.
        bool explicitLines = this.HasEdgeLineStyles;
        bool simpleBorders = !explicitLines && this.BorderWidth > 0;

        // Painting order is row and column backgrounds first, then each visible cell with its
        // fill, content and optional rectangle, then the explicit lines, so lines lie above cell
        // fills.
        this.DrawTableBackgrounds(canvas, x, y, rowHeights, geometry, totalHeight);
        if (simpleBorders) {
            canvas.SetStrokeColor(this.BorderColor ?? [0d]);
            canvas.SetLineWidth(this.BorderWidth);
        }
        foreach ((int row, int col, TableCell cell, double cellX, double cellY, double width, double height) in this.VisibleCells(x, y, rowCount, geometry, totalHeight)) {
            this.DrawCell(canvas, row, col, cell, cellX, cellY, width, height, simpleBorders);
        }
        if (explicitLines) {
            this.BuildLinePainter(x, y, rowCount, geometry, totalHeight).Paint(canvas);
        }
        if (transformed) {
            canvas.Restore();
        }
    }

    // Moves the table to the top of a taller frame.
    private double AlignToFrameTop(double y, double totalHeight) {
        double frameHeight = this.FrameSize.Height;
        // The negated comparison also returns early for a NaN height. Example: a frame 200 high
        // and a table 120 high raise y by 80, so the table's top meets the frame's top.
        if (!double.IsFinite(frameHeight) || !(frameHeight > totalHeight)) {
            return y;
        }
        return y + (frameHeight - totalHeight);
    }

    private void DrawCell(IZeichenflaeche canvas, int row, int col, TableCell cell, double x, double bottom, double width, double height, bool strokeBorder) {
        // Cell paint order is shadow, one background source, content, then the optional border; a
        // cell gradient beats a background image, which beats Background or the header fill.
        TableShadow shadow = cell.Shadow;
        if (shadow is not null) {
            DrawShadowRect(canvas, shadow, x, bottom, width, height);
        }
        Verlauf? shading = cell.BackgroundGradient?.ForBox(x, bottom, width, height);
        if (shading is not null) {
            canvas.SetFillShading(shading);
            canvas.DrawRectangle(x, bottom, width, height, true, false);
        } else if (cell.BackgroundImage is { } image) {
            canvas.DrawImageInFrame(image, x, bottom, width, height, cell.BackgroundImageFit, ImageAnchor.Center);
        } else {
            // A cell's own Background wins; only without it does HeaderFill supply the header-row
            // or header-column colour.
            IReadOnlyList<double>? fill = cell.Background ?? this.HeaderFill(row, col);
            if (fill is not null) {
                canvas.SetFillColor(fill);
                canvas.DrawRectangle(x, bottom, width, height, true, false);
            }
        }
        // Content is positioned with the heights cached by Layout for this row and column, so
        // padding, alignment and spacing decide each object's origin.
        this.LayoutCellContent(cell, row, col, x, bottom, height, (obj, objX, objY) => obj.Draw(canvas, objX, objY));
        // In simple-border mode each visible cell strokes its own full rectangle, so neighbouring
        // cells both stroke a shared edge.
        if (strokeBorder) {
            canvas.SetStrokeColor(this.BorderColor ?? [0d]);
            canvas.SetLineWidth(this.BorderWidth);
            canvas.DrawRectangle(x, bottom, width, height, false, true);
        }
    }

    private void DrawTableBackgrounds(IZeichenflaeche canvas, double x, double bottom, double[] rowHeights, TableGeometry geometry, double totalHeight) {
        // Column entries come first and span the full placed height; row entries follow on top
        // across the full width. The sorted sets merge fill and shadow keys, so each index is
        // handled once, in ascending order.
        double tableWidth = geometry.ColumnSum;
        SortedSet<int> columns = new(this.columnBackgrounds.Keys);
        columns.UnionWith(this.columnShadows.Keys);
        foreach (int col in columns) {
            // Keys outside the grid are skipped: columns beyond the column count, and rows beyond
            // the placed rows, whose heights are not in rowHeights.
            if (col >= 0 && col < this.columnWidths.Count) {
                double left = x + geometry.ColumnLeft(col);
                double width = this.columnWidths[col];
                if (this.columnShadows.TryGetValue(col, out TableShadow shadow)) {
                    DrawShadowRect(canvas, shadow, left, bottom, width, totalHeight);
                }
                if (this.columnBackgrounds.TryGetValue(col, out TableAreaFill fill)) {
                    FillArea(canvas, fill, left, bottom, width, totalHeight);
                }
            }
        }
        SortedSet<int> rowIndices = new(this.rowBackgrounds.Keys);
        rowIndices.UnionWith(this.rowShadows.Keys);
        foreach (int row in rowIndices) {
            if (row >= 0 && row < rowHeights.Length) {
                double height = rowHeights[row];
                // RowTopOffset measures down from the table top, so the bottom is the top edge
                // minus offset and height; for totalHeight 56, offset 24 and height 30 the row's
                // bottom lies 2 above the table's bottom.
                double rowBottom = bottom + totalHeight - geometry.RowTopOffset(row) - height;
                if (this.rowShadows.TryGetValue(row, out TableShadow shadow)) {
                    DrawShadowRect(canvas, shadow, x, rowBottom, tableWidth, height);
                }
                if (this.rowBackgrounds.TryGetValue(row, out TableAreaFill fill)) {
                    FillArea(canvas, fill, x, rowBottom, tableWidth, height);
                }
            }
        }
    }

    /// <summary>
    /// Draw a shadow rectangle, blurred when <see cref="TableShadow.Blur"/> is set,
    /// with rounded corners when <paramref name="cornerRadii"/> holds a positive radius.
    /// </summary>
    public static void DrawShadowRect(IZeichenflaeche canvas, TableShadow shadow, double x, double bottom, double width, double height, double[]? cornerRadii = null) {
        // Empty boxes and non-finite shadow positions draw nothing.
        if (width <= 0 || height <= 0) {
            return;
        }
        double shadowX = x + shadow.OffsetX;
        double shadowY = bottom + shadow.OffsetY;
        if (!double.IsFinite(shadowX) || !double.IsFinite(shadowY)) {
            return;
        }
        // A positive Blur tries the raster path first; only if it refuses does the shadow fall
        // back to a hard-edged shape.
        if (shadow.Blur > 0 && TryDrawBlurredShadow(canvas, shadow, shadowX, shadowY, width, height)) {
            return;
        }
        // Save and Restore keep the shadow's opacity and fill colour from leaking into later
        // drawing.
        canvas.Save();
        if (shadow.Opacity < 1) {
            canvas.SetOpacity(shadow.Opacity);
        }
        canvas.SetFillColor(shadow.Color);
        // Rounded corners are used only when at least one radius is positive; the blurred path
        // above renders a plain rectangle mask and takes no radii.
        if (cornerRadii is not null && Array.Exists(cornerRadii, radius => radius > 0)) {
            BoxFrame.RoundedRectPath(canvas, shadowX, shadowY, width, height, cornerRadii);
            canvas.FillPath();
        } else {
            canvas.DrawRectangle(shadowX, shadowY, width, height, true, false);
        }
        canvas.Restore();
    }

    private static bool TryDrawBlurredShadow(IZeichenflaeche canvas, TableShadow shadow, double x, double bottom, double width, double height) {
        double blur = shadow.Blur;
        // The bitmap extends by the blur distance on every side so the blur can fade out. Example:
        // a 100 by 50 box with blur 10 becomes 120 by 70 units, 240 by 140 pixels at scale 2,
        // blurred with radius 10.
        double margin = blur;
        double outerWidth = width + (2 * margin);
        double outerHeight = height + (2 * margin);
        if (!double.IsFinite(outerWidth) || !double.IsFinite(outerHeight) || outerWidth <= 0 || outerHeight <= 0) {
            return false;
        }
        // Two pixels per unit, reduced so the longer side stays at 1000 pixels: a 600-unit outer
        // width gives scale 2 * 1000 / 1200, about 1.67, and 1000 pixels.
        double scale = 2;
        double largest = Math.Max(outerWidth, outerHeight) * scale;
        if (largest > 1000) {
            scale *= 1000 / largest;
        }
        int pixelWidth = Math.Max(1, (int)Math.Round(outerWidth * scale));
        int pixelHeight = Math.Max(1, (int)Math.Round(outerHeight * scale));
        float[] mask = new float[pixelWidth * pixelHeight];
        double left = margin * scale;
        double right = (margin + width) * scale;
        double top = margin * scale;
        double lower = (margin + height) * scale;
        // Pixels whose centres lie inside the box get full coverage 1 and the margin stays 0,
        // giving a hard-edged mask to blur.
        for (int py = 0; py < pixelHeight; py++) {
            for (int px = 0; px < pixelWidth; px++) {
                if (px + 0.5 >= left && px + 0.5 < right && py + 0.5 >= top && py + 0.5 < lower) {
                    mask[(py * pixelWidth) + px] = 1f;
                }
            }
        }
        // Three box-blur passes in a row approximate a Gaussian; the radius is half the blur in
        // pixels, at least 1.
        int radius = Math.Max(1, (int)Math.Round(blur * scale * 0.5));
        for (int pass = 0; pass < 3; pass++) {
            BoxBlur(mask, pixelWidth, pixelHeight, radius);
        }
        (byte red, byte green, byte blue) = ToRgbBytes(shadow.Color);
        // Every pixel carries the shadow colour; only the alpha channel varies, scaled by the
        // shadow opacity and clamped to 0..255.
        byte[] rgb = new byte[pixelWidth * pixelHeight * 3];
        byte[] alpha = new byte[pixelWidth * pixelHeight];
        for (int i = 0; i < pixelWidth * pixelHeight; i++) {
            rgb[i * 3] = red;
            rgb[(i * 3) + 1] = green;
            rgb[(i * 3) + 2] = blue;
            alpha[i] = (byte)Math.Clamp((int)Math.Round(mask[i] * shadow.Opacity * 255), 0, 255);
        }
        // The mask is encoded as a PNG with alpha and drawn offset by the margin, so its unblurred
        // core sits exactly where the hard shadow would.
        byte[] png = PngEncoder.WriteTrueColor(pixelWidth, pixelHeight, rgb, 3, alpha, null, false);
        canvas.DrawImage(png, x - margin, bottom - margin, outerWidth, outerHeight);
        return true;
    }

    /// <summary>
    /// Separable box blur in place: a horizontal pass into temp, then a vertical pass back into
    /// data. Each output is the mean of a window of 2 * radius + 1 samples kept as a running sum,
    /// with indices beyond the edges clamped to the edge pixel.
    /// </summary>
    private static void BoxBlur(float[] data, int width, int height, int radius) {
        if (radius < 1) {
            return;
        }
        int window = (2 * radius) + 1;
        float[] temp = new float[data.Length];
        for (int y = 0; y < height; y++) {
            int rowStart = y * width;
            float sum = 0f;
            // Seeds the window for the first pixel; with radius 2 the first pixel is added three
            // times (k = -2, -1, 0), then pixels 1 and 2.
            for (int k = -radius; k <= radius; k++) {
                sum += data[rowStart + Math.Clamp(k, 0, width - 1)];
            }
            for (int x = 0; x < width; x++) {
                temp[rowStart + x] = sum / window;
                // Slides the window one step: adds the sample entering at x + 1 + radius and drops
                // the one leaving at x - radius.
                sum += data[rowStart + Math.Clamp(x + 1 + radius, 0, width - 1)] - data[rowStart + Math.Clamp(x - radius, 0, width - 1)];
            }
        }
        for (int x = 0; x < width; x++) {
            float sum = 0f;
            for (int k = -radius; k <= radius; k++) {
                sum += temp[(Math.Clamp(k, 0, height - 1) * width) + x];
            }
            for (int y = 0; y < height; y++) {
                data[(y * width) + x] = sum / window;
                sum += temp[(Math.Clamp(y + 1 + radius, 0, height - 1) * width) + x] - temp[(Math.Clamp(y - radius, 0, height - 1) * width) + x];
            }
        }
    }

    /// <summary>
    /// Converts one, three or four components in 0..1 to bytes; four are read as CMYK through (1 -
    /// c)(1 - k), so c 0 and k 0.5 give 128. Any other count yields black.
    /// </summary>
    private static (byte, byte, byte) ToRgbBytes(IReadOnlyList<double> color) {
        switch (color.Count) {
            case 1:
                return (ToByte(color[0]), ToByte(color[0]), ToByte(color[0]));
            case 3:
                return (ToByte(color[0]), ToByte(color[1]), ToByte(color[2]));
            case 4:
                return (ToByte((1 - color[0]) * (1 - color[3])), ToByte((1 - color[1]) * (1 - color[3])), ToByte((1 - color[2]) * (1 - color[3])));
            default:
                return (0, 0, 0);
        }
    }

    /// <summary>
    /// Draw a blurred inner shadow or glow along the edges of a box.
    /// </summary>
    public static void DrawInnerEffect(IZeichenflaeche canvas, double x, double bottom, double width, double height, double offsetX, double offsetY, double blur, double opacity, IReadOnlyList<double> color) {
        // Rejects non-finite input, empty boxes and non-positive opacity; a zero or negative blur
        // also draws nothing.
        if (!double.IsFinite(x) || !double.IsFinite(bottom) || !double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0
            || !double.IsFinite(offsetX) || !double.IsFinite(offsetY) || !double.IsFinite(blur) || !double.IsFinite(opacity) || opacity <= 0) {
            return;
        }
        double spread = Math.Max(0, blur);
        if (spread <= 0) {
            return;
        }
        // The untouched inner rectangle is inset by the blur on each side and shifted by the
        // offset: with spread 4 and offsetX 2 the left inset is 2 and the right 6. No inset drops
        // below half a unit.
        double insetLeft = Math.Max(0.5, spread - offsetX);
        double insetRight = Math.Max(0.5, spread + offsetX);
        double insetTop = Math.Max(0.5, spread + offsetY);
        double insetBottom = Math.Max(0.5, spread - offsetY);
        double scale = 2;
        double largest = Math.Max(width, height) * scale;
        if (largest > 1000) {
            scale *= 1000 / largest;
        }
        int pixelWidth = Math.Max(1, (int)Math.Round(width * scale));
        int pixelHeight = Math.Max(1, (int)Math.Round(height * scale));
        // Inner edges are kept ordered, so when the insets exceed the box the inner rectangle
        // shrinks to zero size and the whole box is covered.
        double innerLeft = insetLeft * scale;
        double innerRight = Math.Max(innerLeft, (width - insetRight) * scale);
        double innerTop = insetTop * scale;
        double innerLower = Math.Max(innerTop, (height - insetBottom) * scale);
        float[] mask = new float[pixelWidth * pixelHeight];
        for (int py = 0; py < pixelHeight; py++) {
            int rowStart = py * pixelWidth;
            for (int px = 0; px < pixelWidth; px++) {
                // The inverse of the outer shadow mask: full coverage outside the inner rectangle,
                // so after blurring the effect is strongest at the edges and fades inward.
                bool inside = px + 0.5 >= innerLeft && px + 0.5 < innerRight && py + 0.5 >= innerTop && py + 0.5 < innerLower;
                if (!inside) {
                    mask[rowStart + px] = 1f;
                }
            }
        }
        int radius = Math.Max(1, (int)Math.Round(spread * scale * 0.5));
        for (int pass = 0; pass < 3; pass++) {
            BoxBlur(mask, pixelWidth, pixelHeight, radius);
        }
        (byte red, byte green, byte blue) = ToRgbBytes(color);
        byte[] rgb = new byte[pixelWidth * pixelHeight * 3];
        byte[] alpha = new byte[pixelWidth * pixelHeight];
        for (int i = 0; i < pixelWidth * pixelHeight; i++) {
            rgb[i * 3] = red;
            rgb[(i * 3) + 1] = green;
            rgb[(i * 3) + 2] = blue;
            alpha[i] = (byte)Math.Clamp((int)Math.Round(mask[i] * opacity * 255), 0, 255);
        }
        byte[] png = PngEncoder.WriteTrueColor(pixelWidth, pixelHeight, rgb, 3, alpha, null, false);
        // Unlike the outer shadow, the bitmap is drawn exactly over the box, so nothing spills
        // beyond it.
        canvas.DrawImage(png, x, bottom, width, height);
    }

    /// <summary>
    /// Fill a box with a conic gradient, SVG, image (optionally repeated),
    /// linear gradient or solid colour.
    /// </summary>
    public static void FillArea(IZeichenflaeche canvas, TableAreaFill fill, double x, double bottom, double width, double height) {
        // Fill sources are tried in a fixed order: conic gradient, SVG, image, linear gradient,
        // solid colour; the first one present is drawn and the rest are ignored.
        if (!double.IsFinite(x) || !double.IsFinite(bottom) || width <= 0 || height <= 0) {
            return;
        }
        ConicGradient conic = fill.Conic;
        if (conic is not null) {
            FillConicGradient(canvas, conic, x, bottom, width, height);
            return;
        }
        // With ImageFit.Contain the SVG goes through DrawSvgInFrame, otherwise through DrawSvg at
        // the full box; argument, data and not-supported exceptions are caught and drawing
        // continues.
        if (fill.Svg is { } svg) {
            try {
                if (fill.Fit == ImageFit.Contain) {
                    canvas.DrawSvgInFrame(svg, x, bottom, width, height);
                } else {
                    canvas.DrawSvg(svg, x, bottom, width, height);
                }
            } catch (Exception ex) when (ex is ArgumentException or InvalidDataException or NotSupportedException) {
            }
        } else if (fill.Image is { } image) {
            // A single image placed with Fit and Anchor is drawn when Repeat is None or when
            // tiling refuses.
            if (fill.Repeat == BackgroundRepeat.None || !TryDrawRepeatedImage(canvas, image, fill.Repeat, x, bottom, width, height)) {
                canvas.DrawImageInFrame(image, x, bottom, width, height, fill.Fit, fill.Anchor);
            }
        } else {
            // A gradient that yields no shading for this box falls through to the solid colour.
            Verlauf? shading = fill.Gradient?.ForBox(x, bottom, width, height);
            if (shading is not null) {
                canvas.SetFillShading(shading);
                canvas.DrawRectangle(x, bottom, width, height, true, false);
                return;
            }
            IReadOnlyList<double> color = fill.Color;
            if (color is not null) {
                canvas.SetFillColor(color);
                canvas.DrawRectangle(x, bottom, width, height, true, false);
            }
        }
    }

    /// <summary>
    /// Approximates the conic gradient with 180 filled wedges of 2 degrees each, clipped to the
    /// box; the wedge radius reaches the farthest corner, so the box is covered wherever the centre
    /// lies. Without stops nothing is drawn.
    /// </summary>
    private static void FillConicGradient(IZeichenflaeche canvas, ConicGradient gradient, double x, double bottom, double width, double height) {
        if (gradient.Stops.Count == 0) {
            return;
        }
        // CenterX runs left to right and CenterY top to bottom, both as fractions of the box;
        // CenterY 0.25 in a box 100 high puts the centre 75 above the bottom.
        double centerX = x + (gradient.CenterX * width);
        double centerY = bottom + (height - (gradient.CenterY * height));
        double radius = 0;
        foreach ((double cornerX, double cornerY) in new (double, double)[] { (x, bottom), (x + width, bottom), (x, bottom + height), (x + width, bottom + height) }) {
            radius = Math.Max(radius, Math.Sqrt(((cornerX - centerX) * (cornerX - centerX)) + ((cornerY - centerY) * (cornerY - centerY))));
        }
        if (radius <= 0) {
            return;
        }
        double startAngle = gradient.FromAngleDeg * Math.PI / 180;
        canvas.Save();
        canvas.ClipRectangle(x, bottom, width, height);
        // Each wedge takes the colour at the middle of its fraction range, 1/360 for the first
        // wedge.
        for (int i = 0; i < 180; i++) {
            double from = i / 180d;
            double to = (i + 1) / 180d;
            IReadOnlyList<double> color = InterpolateConicColor((from + to) / 2, gradient.Stops);
            // Angles start at π/2, pointing straight up, shifted by FromAngleDeg, and decrease as
            // the fraction grows, so with y growing upwards the sweep runs clockwise from the top.
            double angle1 = (Math.PI / 2) - (startAngle + (from * 2 * Math.PI));
            double angle2 = (Math.PI / 2) - (startAngle + (to * 2 * Math.PI));
            canvas.SetFillColor(color);
            canvas.MoveTo(centerX, centerY);
            canvas.LineTo(centerX + (radius * Math.Cos(angle1)), centerY + (radius * Math.Sin(angle1)));
            canvas.LineTo(centerX + (radius * Math.Cos(angle2)), centerY + (radius * Math.Sin(angle2)));
            canvas.ClosePath();
            canvas.FillPath();
        }
        canvas.Restore();
    }

    /// <summary>
    /// Interpolates three components linearly between the stops around position, assuming stops
    /// ascend by position; before the first or after the last stop the end colours are used. Stops
    /// at 0 black and 1 white give 0.25, 0.25, 0.25 at 0.25; coincident stops take the earlier
    /// colour.
    /// </summary>
    private static IReadOnlyList<double> InterpolateConicColor(double position, IReadOnlyList<ConicColorStop> stops) {
        if (position <= stops[0].Position) {
            return stops[0].Rgb;
        }
        for (int i = 0; i < stops.Count - 1; i++) {
            ConicColorStop a = stops[i];
            ConicColorStop b = stops[i + 1];
            if (position <= b.Position) {
                double span = b.Position - a.Position;
                double t = span <= 1e-9 ? 0 : (position - a.Position) / span;
                return [a.Rgb[0] + ((b.Rgb[0] - a.Rgb[0]) * t), a.Rgb[1] + ((b.Rgb[1] - a.Rgb[1]) * t), a.Rgb[2] + ((b.Rgb[2] - a.Rgb[2]) * t)];
            }
        }
        return stops[stops.Count - 1].Rgb;
    }

    /// <summary>
    /// Tiles the image from the top-left corner of the box, clipped to the box; it returns false,
    /// leaving the caller to draw a single image, when the pixel size cannot be read or the tile
    /// count would exceed 100000.
    /// </summary>
    private static bool TryDrawRepeatedImage(IZeichenflaeche canvas, ReadOnlyMemory<byte> image, BackgroundRepeat repeat, double x, double bottom, double width, double height) {
        int pixelWidth;
        int pixelHeight;
        try {
            (pixelWidth, pixelHeight) = Rasterbild.Masse(image);
        } catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or ArgumentException) {
            return false;
        }
        // Each pixel becomes 0.75 units, so a 40 by 20 pixel image tiles at 30 by 15.
        double tileWidth = pixelWidth * 0.75;
        double tileHeight = pixelHeight * 0.75;
        if (tileWidth <= 0 || tileHeight <= 0 || !double.IsFinite(tileWidth) || !double.IsFinite(tileHeight)) {
            return false;
        }
        // Only repeated axes get more than one tile: RepeatX over 100 units with 30-unit tiles
        // gives four columns and one row.
        int tileColumns = repeat is BackgroundRepeat.RepeatX or BackgroundRepeat.Both ? (int)Math.Ceiling(width / tileWidth) : 1;
        int tileRows = repeat is BackgroundRepeat.RepeatY or BackgroundRepeat.Both ? (int)Math.Ceiling(height / tileHeight) : 1;
        if ((long)tileColumns * tileRows > 100000) {
            return false;
        }
        double top = bottom + height;
        canvas.Save();
        canvas.ClipRectangle(x, bottom, width, height);
        for (int r = 0; r < tileRows; r++) {
            // Rows go downward from the top edge, so partial tiles fall at the right and bottom
            // and are cut by the clip.
            double tileBottom = top - ((r + 1) * tileHeight);
            for (int c = 0; c < tileColumns; c++) {
                canvas.DrawImage(image, x + (c * tileWidth), tileBottom, tileWidth, tileHeight);
            }
        }
        canvas.Restore();
        return true;
    }

    /// <summary>
    /// Draw the table and register it in the document structure: table head,
    /// body and foot groups, rows, and header/data cells with their spans,
    /// scopes and header references.
    /// </summary>
    public override void DrawTagged(
        IZeichenflaeche canvas, double originX, double originY,
        StructureElement tableElement, int pageIndex) {
        // Follows the same geometry, paint order and early exits as Draw and adds structure: each
        // visible cell becomes a TH or TD under a TR, grouped into THead, TBody and TFoot when
        // needed, and its drawing is wrapped in marked content.
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(tableElement);

        double x = originX + this.X;
        double y = originY + this.Y;
        int rowCount = Math.Clamp(this.placedRowCount, 0, this.lastRowHeights.Length);
        double[] rowHeights = this.lastRowHeights[..rowCount];
        TableGeometry geometry = new(this.columnWidths, rowHeights, this.mergeMap, this.BorderSpacing);
        double totalWidth = geometry.ColumnSum;
        double totalHeight = geometry.TotalHeight;
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(totalWidth) || !double.IsFinite(totalHeight)
            || totalWidth <= 0 || totalHeight <= 0 || rowCount is 0) {
            return;
        }

        y = this.AlignToFrameTop(y, totalHeight);

        double rotation = double.IsFinite(this.Rotation) ? this.Rotation : 0;
        double opacity = double.IsFinite(this.Opacity) ? this.Opacity : 1;
        bool transformed = rotation != 0 || opacity != 1 || this.FlipH || this.FlipV;
        if (transformed) {
            canvas.Save();
            double centerX = x + (totalWidth / 2);
            double centerY = y + (totalHeight / 2);
            ApplyObjectTransform(canvas, rotation, centerX, centerY);
            if (opacity != 1) {
                canvas.SetOpacity(opacity);
            }
        }

        bool explicitLines = this.HasEdgeLineStyles;
        bool simpleBorders = !explicitLines && this.BorderWidth > 0;

        // Row and column backgrounds and shadows are drawn as an artifact, outside the tagged
        // content, and only when at least one of them exists.
        if (this.rowBackgrounds.Count > 0 || this.columnBackgrounds.Count > 0 || this.rowShadows.Count > 0 || this.columnShadows.Count > 0) {
            canvas.BeginArtifact();
            this.DrawTableBackgrounds(canvas, x, y, rowHeights, geometry, totalHeight);
            canvas.EndArtifact();
        }

        // Footer rows are only tagged as such when the whole table is drawn here.
        bool completeTable = rowCount >= this.rows.Count;
        // Example: 10 rows all placed, 2 header rows and 3 footer rows give a footer start of 7;
        // with 9 footer rows it rises to 2, so header rows never count as footer. When not every
        // row is placed, no row is a footer.
        int footerStart = completeTable && this.footerRowCount > 0 ? Math.Max(this.headerRowCount, rowCount - this.footerRowCount) : int.MaxValue;
        // Without header rows and footer rows, TRs go straight under the table element.
        bool grouped = this.headerRowCount > 0 || footerStart != int.MaxValue;
        StructureElement? headGroup = null;
        StructureElement? bodyGroup = null;
        StructureElement? footGroup = null;
        // Header cells seen so far per column and per row; because cells arrive row by row, left
        // to right, header rows are collected before body rows and header columns before later
        // cells of the same row.
        Dictionary<int, List<StructureElement>> columnHeaders = [];
        Dictionary<int, List<StructureElement>> rowHeaders = [];

        StructureElement? rowElement = null;
        int rowElementRow = -1;
        foreach ((int row, int col, TableCell cell, double cellX, double cellY, double width, double height) in this.VisibleCells(x, y, rowCount, geometry, totalHeight)) {
            // A TR is opened at the first visible cell of each row, so a row whose cells are all
            // covered by a merge region gets no TR.
            if (row != rowElementRow) {
                rowElement = RowGroup(row).AddChild(StructureTag.TR);
                rowElementRow = row;
            }
            bool inHeaderRow = row < this.headerRowCount;
            bool inHeaderColumn = col < this.headerColumnCount;
            // A cell in a header row or header column becomes a TH, with scope Both at the corner,
            // Column in header rows and Row in header columns.
            StructureTag tag = inHeaderRow || inHeaderColumn ? StructureTag.TH : StructureTag.TD;
            StructureElement cellElement = rowElement!.AddChild(tag);
            if (tag == StructureTag.TH) {
                cellElement.Scope = inHeaderRow && inHeaderColumn ? TableScope.Both : inHeaderRow ? TableScope.Column : TableScope.Row;
            }
            int colSpan = 1;
            int rowSpan = 1;
            // Spans are set only on a region's anchor and only when above 1, so a 1x1 region adds
            // none.
            if (this.mergeMap.TryGetValue((row, col), out TableMergeRegion? region) && region.Row1 == row && region.Col1 == col) {
                colSpan = region.Col2 - region.Col1 + 1;
                rowSpan = region.Row2 - region.Row1 + 1;
                if (colSpan > 1) {
                    cellElement.ColumnSpan = colSpan;
                }
                if (rowSpan > 1) {
                    cellElement.RowSpan = rowSpan;
                }
            }
            // Each cell references every header cell already collected for its column and for its
            // row, header cells included.
            if (columnHeaders.TryGetValue(col, out List<StructureElement>? headersOfColumn)) {
                foreach (StructureElement header in headersOfColumn) {
                    cellElement.Headers.Add(header);
                }
            }
            if (rowHeaders.TryGetValue(row, out List<StructureElement>? headersOfRow)) {
                foreach (StructureElement header in headersOfRow) {
                    cellElement.Headers.Add(header);
                }
            }
            // A header cell spanning three columns registers itself for all three, so cells below
            // any of them list it among their headers.
            if (inHeaderRow) {
                for (int c = col; c < col + colSpan; c++) {
                    if (!columnHeaders.TryGetValue(c, out List<StructureElement>? list)) {
                        list = columnHeaders[c] = [];
                    }
                    list.Add(cellElement);
                }
            }
            if (inHeaderColumn) {
                for (int r = row; r < row + rowSpan; r++) {
                    if (!rowHeaders.TryGetValue(r, out List<StructureElement>? list)) {
                        list = rowHeaders[r] = [];
                    }
                    list.Add(cellElement);
                }
            }
            // The marked-content id returned by the canvas links the cell's drawing to its
            // structure element on this page.
            int markedContentId = canvas.BeginMarkedContent(tag);
            this.DrawCell(canvas, row, col, cell, cellX, cellY, width, height, simpleBorders);
            canvas.EndMarkedContent();
            cellElement.AddMarkedContent(pageIndex, markedContentId);
        }
        // Explicit lines are painted as an artifact after all cells.
        if (explicitLines) {
            canvas.BeginArtifact();
            this.BuildLinePainter(x, y, rowCount, geometry, totalHeight).Paint(canvas);
            canvas.EndArtifact();
        }
        if (transformed) {
            canvas.Restore();
        }

        // Groups are created on first use, in the order rows are met, so no empty head, body or
        // foot group is ever added.
        StructureElement RowGroup(int row) {
            if (!grouped) {
                return tableElement;
            }
            if (row < this.headerRowCount) {
                return headGroup ??= tableElement.AddChild(StructureTag.THead);
            }
            if (row >= footerStart) {
                return footGroup ??= tableElement.AddChild(StructureTag.TFoot);
            }
            return bodyGroup ??= tableElement.AddChild(StructureTag.TBody);
        }
    }

    /// <inheritdoc cref="LayoutObject.EmitLinks"/>
    public override void EmitLinks(IZeichenflaeche canvas, ISprungziele ziele, int pageIndex, double originX, double originY, DrawCollectors? collectors = null) {
        // The base class emits its own links first; the cells' objects then emit theirs at the
        // same positions Draw uses.
        base.EmitLinks(canvas, ziele, pageIndex, originX, originY, collectors);
        double x = originX + this.X;
        double y = originY + this.Y;
        // Like Draw, this depends on the last layout; without placed rows no cell emits links.
        int rowCount = Math.Clamp(this.placedRowCount, 0, this.lastRowHeights.Length);
        if (rowCount == 0) {
            return;
        }
        double[] rowHeights = this.lastRowHeights[..rowCount];
        TableGeometry geometry = new(this.columnWidths, rowHeights, this.mergeMap, this.BorderSpacing);
        double totalHeight = geometry.TotalHeight;
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(geometry.ColumnSum) || !double.IsFinite(totalHeight)) {
            return;
        }
        // Aligned the same way as Draw, so link areas coincide with the drawn content.
        y = this.AlignToFrameTop(y, totalHeight);
        foreach ((int row, int col, TableCell cell, double cellX, double cellY, _, double height) in this.VisibleCells(x, y, rowCount, geometry, totalHeight)) {
            this.LayoutCellContent(cell, row, col, cellX, cellY, height, (obj, objX, objY) => obj.EmitLinks(canvas, ziele, pageIndex, objX, objY, collectors));
        }
    }

    /// <summary>
    /// Collects the four edges of every visible cell with a style and a priority; a merged anchor
    /// takes its top and left from the region's first row and column and its bottom and right from
    /// the last, since its box spans the whole region.
    /// </summary>
    private TableLinePainter BuildLinePainter(double x, double y, int rowCount, TableGeometry geometry, double totalHeight) {
        TableLinePainter painter = new();
        int lastRow = rowCount - 1;
        // lastRow is the last placed row, so on a page break the bottom of the placed part takes
        // OuterBottom.
        int lastCol = this.columnWidths.Count - 1;
        foreach ((int row, int col, TableCell cell, double cellX, double cellY, double width, double height) in this.VisibleCells(x, y, rowCount, geometry, totalHeight)) {
            int row1;
            int col1;
            int row2;
            int col2;
            if (!this.mergeMap.TryGetValue((row, col), out TableMergeRegion? region)) {
                row1 = row;
                col1 = col;
                row2 = row;
                col2 = col;
            } else {
                row1 = region.Row1;
                col1 = region.Col1;
                row2 = region.Row2;
                col2 = region.Col2;
            }
            double right = cellX + width;
            double top = cellY + height;
            // The top edge's priority looks only at the cell's own style, while its style may come
            // from the bottom line of the row above.
            painter.Add(cellX, top, right, top, LinePriority(cell.BorderTop, null), this.TopLineStyle(cell, row1));
            painter.Add(cellX, cellY, right, cellY, LinePriority(cell.BorderBottom, this.GetRowBottomLine(row2)), this.BottomLineStyle(cell, row2, lastRow));
            painter.Add(cellX, cellY, cellX, top, LinePriority(cell.BorderLeft, col1 == 0 ? null : this.GetColumnRightLine(col1 - 1)), this.LeftLineStyle(cell, col1));
            painter.Add(right, cellY, right, top, LinePriority(cell.BorderRight, this.GetColumnRightLine(col2)), this.RightLineStyle(cell, col2, lastCol));
        }
        return painter;
    }

    // Cell style beats row/column style beats the table defaults.
    private static int LinePriority(TableLineStyle cellStyle, TableLineStyle lineStyle) {
        if (cellStyle != null) {
            return 3;
        }
        if (lineStyle != null) {
            return 2;
        }
        return 1;
    }

    /// <summary>
    /// Fallback style built from BorderWidth and BorderColor each time it is needed, always solid.
    /// </summary>
    private TableLineStyle DefaultLineStyle() => new(this.BorderWidth, this.BorderColor, TableLineDash.Solid);

    /// <summary>
    /// Order: the cell's BorderTop; for later rows the previous row's bottom line, then
    /// InnerHorizontal; for row 0 OuterTop; finally the default.
    /// </summary>
    private TableLineStyle TopLineStyle(TableCell cell, int row) =>
        cell.BorderTop
        ?? (row != 0 ? this.GetRowBottomLine(row - 1) ?? this.InnerHorizontal : this.OuterTop)
        ?? this.DefaultLineStyle();

    /// <summary>
    /// Order: the cell's BorderBottom, the row's own bottom line, OuterBottom for the last placed
    /// row or InnerHorizontal otherwise, then the default.
    /// </summary>
    private TableLineStyle BottomLineStyle(TableCell cell, int row, int lastRow) =>
        cell.BorderBottom
        ?? this.GetRowBottomLine(row)
        ?? (row >= lastRow ? this.OuterBottom : this.InnerHorizontal)
        ?? this.DefaultLineStyle();

    /// <summary>
    /// Order: the cell's BorderLeft; for later columns the previous column's right line, then
    /// InnerVertical; for column 0 OuterLeft; finally the default.
    /// </summary>
    private TableLineStyle LeftLineStyle(TableCell cell, int col) =>
        cell.BorderLeft
        ?? (col != 0 ? this.GetColumnRightLine(col - 1) ?? this.InnerVertical : this.OuterLeft)
        ?? this.DefaultLineStyle();

    /// <summary>
    /// Order: the cell's BorderRight, the column's own right line, OuterRight for the last column
    /// or InnerVertical otherwise, then the default.
    /// </summary>
    private TableLineStyle RightLineStyle(TableCell cell, int col, int lastCol) =>
        cell.BorderRight
        ?? this.GetColumnRightLine(col)
        ?? (col >= lastCol ? this.OuterRight : this.InnerVertical)
        ?? this.DefaultLineStyle();

    // All cells not covered by a merge region, with their box on the page.
    private IEnumerable<(int Row, int Col, TableCell Cell, double X, double Y, double Width, double Height)> VisibleCells(double originX, double originY, int rowCount, TableGeometry geometry, double totalHeight) {
        // Walks the placed rows left to right and skips covered cells; the anchor of a region gets
        // its full spanned box from TableGeometry.CellRect.
        for (int row = 0; row < rowCount; row++) {
            TableCell[] cells = this.rows[row];
            for (int col = 0; col < cells.Length; col++) {
                if (geometry.IsCovered(row, col)) {
                    continue;
                }
                TableCell cell = cells[col];
                (double cellX, double cellTop, double width, double height) = geometry.CellRect(row, col);
                // CellRect measures from the table top, so the bottom is the origin plus the table
                // height minus offset and height: totalHeight 56, offset 2 and height 20 put the
                // cell 34 above originY.
                yield return (row, col, cell, originX + cellX, originY + totalHeight - cellTop - height, width, height);
            }
        }
    }

    // Positions the objects of a cell from top to bottom, honouring padding and
    // vertical alignment, and hands each one to the action.
    private void LayoutCellContent(TableCell cell, int row, int col, double x, double bottom, double height, Action<LayoutObject, double, double> action) {
        // Empty cells have nothing to place.
        if (cell.Objects.Count == 0) {
            return;
        }
        double padding = cell.Padding;
        double innerHeight = Math.Max(0, height - (2 * padding));
        // Heights come from the caches filled by LayoutCore, indexed by the visible cell, which
        // for a region is its anchor.
        double contentHeight = this.cellContentHeights[row][col];
        double[] partHeights = this.cellPartHeights[row][col];
        // Alignment offset below the top of the padded area, never negative: innerHeight 40 and
        // content 30 give 5 for Middle, 10 for Bottom and 0 for Top or any other value; content
        // taller than the cell starts at the top.
        double offset = cell.VerticalAlignment switch {
            VerticalAlignment.Middle => Math.Max(0, (innerHeight - contentHeight) / 2),
            VerticalAlignment.Bottom => Math.Max(0, innerHeight - contentHeight),
            _ => 0,
        };
        double top = bottom + padding + innerHeight - offset;
        double left = x + padding;
        for (int i = 0; i < cell.Objects.Count; i++) {
            // Objects are stacked downward: each is handed over by its bottom edge, and the next
            // one starts Spacing below it.
            double objBottom = top - partHeights[i];
            action(cell.Objects[i], left, objBottom);
            top = objBottom - cell.Spacing;
        }
    }

    /// <summary>
    /// Clamps to 0..1 before scaling, then rounds to the nearest byte; 0.5 gives 128 because
    /// Math.Round rounds 127.5 to even.
    /// </summary>
    internal static byte ToByte(double value) =>
        (byte)Math.Clamp((int)Math.Round(Math.Clamp(value, 0, 1) * 255), 0, 255);
}
