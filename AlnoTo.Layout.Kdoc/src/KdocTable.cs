namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// A table in the kdoc model.
/// </summary>
public sealed class KdocTable {
  /// <summary>
  /// Each row's cell list is expected to match this list index for index, so adding or removing a
  /// column means editing every row as well.
  /// </summary>
  private readonly List<double> _columns = new List<double>();
  /// <summary>
  /// The outer index is the row and the inner index is the column. Merges, edge lines and column
  /// hyphenation refer to these positions, so inserting a row or column shifts what they point at.
  /// </summary>
  private readonly List<List<KdocTableCell>> _rows = new List<List<KdocTableCell>>();
  /// <summary>
  /// Hyphenation resolves cell, then column entry, then table, then document. For example, with the
  /// table set to true and both the column entry and the cell null, the cell hyphenates.
  /// </summary>
  private readonly List<KdocColumnHyphenation> _columnHyphenation = new List<KdocColumnHyphenation>();
  /// <summary>
  /// Row and column coordinates are plain indexes into Rows and are never adjusted when rows or
  /// columns change.
  /// </summary>
  private readonly List<KdocMerge> _merges = new List<KdocMerge>();
  private readonly List<KdocAreaFill> _rowBackgrounds = new List<KdocAreaFill>();
  private readonly List<KdocAreaFill> _columnBackgrounds = new List<KdocAreaFill>();
  private double _borderWidth = 0.75;
  /// <summary>
  /// Starts at -1 rather than 0, so a count that was never set can be told from an explicit zero.
  /// The setter stores any value, negative included.
  /// </summary>
  private int _headerRows = -1;
  private int _headerColumns = -1;
  /// <summary>
  /// Defaults to true, so header rows repeat on continuation pages unless a caller turns this off.
  /// </summary>
  private bool _repeatHeader = true;
  /// <summary>
  /// Holds entries only for overridden edges. Nothing stops two entries with the same Index, and
  /// equal records still occupy two slots.
  /// </summary>
  private readonly List<KdocEdgeLine> _rowBottomLines = new List<KdocEdgeLine>();
  private readonly List<KdocEdgeLine> _columnRightLines = new List<KdocEdgeLine>();
  /// <summary>
  /// Column widths, index-aligned with the columns of every row.
  /// </summary>
  public List<double> Columns => this._columns;
  /// <summary>
  /// Rows. Each row is a list of cells; index-aligned with the columns.
  /// </summary>
  public List<List<KdocTableCell>> Rows => this._rows;
  /// <summary>
  /// Default hyphenation enabled value for cell content. Null
  /// inherits from the document. Per-cell
  /// <see cref="KdocTableCell.HyphenationEnabled"/> still overrides.
  /// </summary>
  public bool? HyphenationEnabled { get; set; }
  /// <summary>
  /// Default hyphenation language for cell content. Null inherits
  /// from the document. Per-cell
  /// <see cref="KdocTableCell.HyphenationLanguage"/> still overrides.
  /// </summary>
  public string? HyphenationLanguage { get; set; }
  /// <summary>
  /// Per-column hyphenation settings. Each entry overrides the table
  /// defaults for its column.
  /// </summary>
  public List<KdocColumnHyphenation> ColumnHyphenation => this._columnHyphenation;
  /// <summary>
  /// Rectangular merges.
  /// </summary>
  public List<KdocMerge> Merges => this._merges;
  /// <summary>
  /// Per-row background fills.
  /// </summary>
  public List<KdocAreaFill> RowBackgrounds => this._rowBackgrounds;
  /// <summary>
  /// Per-column background fills.
  /// </summary>
  public List<KdocAreaFill> ColumnBackgrounds => this._columnBackgrounds;
  /// <summary>
  /// Border line width in points used for every border in this table.
  /// Default 0.75.
  /// </summary>
  public double BorderWidth {
    get => this._borderWidth;
    set => this._borderWidth = value;
  }
  /// <summary>
  /// RGB border color in 0.0..1.0; alpha optional. Null is black.
  /// </summary>
  public System.Collections.Generic.IReadOnlyList<double>? BorderColor { get; set; }
  /// <summary>
  /// True when the first row is a header. <see cref="HeaderRows"/> may
  /// extend this header over additional leading rows.
  /// </summary>
  public bool HasHeader { get; set; }
  /// <summary>
  /// Number of leading rows that participate in the header. Default
  /// <c>-1</c>.
  /// </summary>
  public int HeaderRows {
    get => this._headerRows;
    set => this._headerRows = value;
  }
  /// <summary>
  /// Number of leading columns that participate in the header column
  /// area. Default <c>-1</c>.
  /// </summary>
  public int HeaderColumns {
    get => this._headerColumns;
    set => this._headerColumns = value;
  }
  /// <summary>
  /// True when the leftmost column is a header column.
  /// </summary>
  public bool HasHeaderColumn { get; set; }
  /// <summary>
  /// RGB header background in 0.0..1.0; alpha optional. Null is no fill.
  /// </summary>
  public System.Collections.Generic.IReadOnlyList<double>? HeaderBackground { get; set; }
  /// <summary>
  /// When true and the table continues to subsequent pages, the header
  /// rows are repeated on every new page. Default true.
  /// </summary>
  public bool RepeatHeader {
    get => this._repeatHeader;
    set => this._repeatHeader = value;
  }
  /// <summary>
  /// Spacing around this table element.
  /// </summary>
  public double BorderSpacing { get; set; }
  /// <summary>
  /// RGB header column background in 0.0..1.0; alpha optional. Null is no fill.
  /// </summary>
  public System.Collections.Generic.IReadOnlyList<double>? HeaderColumnBackground { get; set; }
  /// <summary>
  /// Outer top border line.
  /// </summary>
  public KdocLine? OuterTop { get; set; }
  /// <summary>
  /// Outer right border line.
  /// </summary>
  public KdocLine? OuterRight { get; set; }
  /// <summary>
  /// Outer bottom border line.
  /// </summary>
  public KdocLine? OuterBottom { get; set; }
  /// <summary>
  /// Outer left border line.
  /// </summary>
  public KdocLine? OuterLeft { get; set; }
  /// <summary>
  /// Inner horizontal lines between rows.
  /// </summary>
  public KdocLine? InnerHorizontal { get; set; }
  /// <summary>
  /// Inner vertical lines between columns.
  /// </summary>
  public KdocLine? InnerVertical { get; set; }
  /// <summary>
  /// Sparse per-row overrides for the bottom edge line of the row given
  /// by <c>Index</c>.
  /// </summary>
  public List<KdocEdgeLine> RowBottomLines => this._rowBottomLines;
  /// <summary>
  /// Sparse per-column overrides; see <c>RowBottomLines</c>.
  /// </summary>
  public List<KdocEdgeLine> ColumnRightLines => this._columnRightLines;
}
