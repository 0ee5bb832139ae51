namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>
/// Represents an XlsxWriteImage.
/// </summary>
/// <param name="PngBytes">PNG image data.</param>
/// <param name="AnchorRow">Zero-indexed anchor row.</param>
/// <param name="AnchorColumn">Zero-indexed anchor column.</param>
/// <param name="WidthEmu">Image width in EMU.</param>
/// <param name="HeightEmu">Image height in EMU.</param>
public sealed record XlsxWriteImage(
	ReadOnlyMemory<byte> PngBytes,
	int AnchorRow,
	int AnchorColumn,
	int WidthEmu = XlsxWriteImage.DefaultEmu,
	int HeightEmu = XlsxWriteImage.DefaultEmu)
{
	/// <summary>Default drawing dimension when no explicit width/height is provided (1 inch = 914400 EMU).</summary>
	public const int DefaultEmu = 914400 * 2 / 3;
}

/// <summary>
/// Represents an XlsxWriteSheet.
/// </summary>
public sealed class XlsxWriteSheet
{
	/// <summary>Cells to write, in any order.</summary>
	public List<XlsxWriteCell> Cells { get; } = [];

	/// <summary>Merged cell ranges (zero-indexed, inclusive).</summary>
	public List<XlsxMergedRange> MergedRanges { get; } = [];

	/// <summary>Data-validation rules applied to ranges of cells.</summary>
	public List<XlsxDataValidation> DataValidations { get; } = [];

	/// <summary>Conditional-format rules applied to cell ranges.</summary>
	public List<XlsxConditionalRule> ConditionalRules { get; } = [];

	/// <summary>Embedded images to add to the sheet.</summary>
	public List<XlsxWriteImage> Images { get; } = [];

	/// <summary>Worksheet name.</summary>
	public string Name { get; set; }

	/// <summary>Initializes a new instance of the <see cref="XlsxWriteSheet"/> class.</summary>
	/// <param name="name">Sheet name.</param>
	public XlsxWriteSheet(string name) { ArgumentNullException.ThrowIfNull(name); Name = name; }

	/// <summary>
	/// Adds or sets a cell value.
	/// </summary>
	/// <param name="row">Zero-indexed row.</param>
	/// <param name="column">Zero-indexed column.</param>
	/// <param name="value">Value to write, or <c>null</c> for empty cells.</param>
	/// <param name="type">Value semantic type.</param>
	/// <param name="bold">When <c>true</c>, applies bold text formatting.</param>
	public void Set(int row, int column, string? value, XlsxCellType type = XlsxCellType.Text, bool bold = false)
		=> Cells.Add(new(row, column, value, type, bold));

	/// <summary>
	/// Merges a rectangular cell range (zero-indexed, inclusive).
	/// </summary>
	/// <param name="row1">Top-left row.</param>
	/// <param name="column1">Top-left column.</param>
	/// <param name="row2">Bottom-right row.</param>
	/// <param name="column2">Bottom-right column.</param>
	public void Merge(int row1, int column1, int row2, int column2)
		=> MergedRanges.Add(new(row1, column1, row2, column2));

	/// <summary>Column widths (character units), one per column starting at A, or <c>null</c> for default widths.</summary>
	public List<double>? ColumnWidths { get; set; }

	/// <summary>Custom row heights keyed by zero-based row index (e.g. <c>rowHeights[0] = 24.5</c>), or sparse; empty for default heights.</summary>
	public Dictionary<int, double> RowHeights { get; } = [];

	/// <summary>Number of rows to freeze at the top (0 = none).</summary>
	public int FrozenRows { get; set; }

	/// <summary>Number of columns to freeze at the left (0 = none).</summary>
	public int FrozenColumns { get; set; }

	/// <summary>Auto-filter reference (e.g. <c>"A1:D10"</c>), or <c>null</c> for none.</summary>
	public string? AutoFilterRange { get; set; }

	/// <summary>Color-scale conditional formatting rules.</summary>
	public List<XlsxColorScaleRule> ColorScaleRules { get; } = [];

	/// <summary>Cell-is conditional formatting rules.</summary>
	public List<XlsxFormatRule> FormatRules { get; } = [];

	/// <summary>Data-bar conditional formatting rules on a cell range.</summary>
	public List<XlsxDataBarRule> DataBarRules { get; } = [];

	/// <summary>Icon-set conditional formatting rules on a cell range.</summary>
	public List<XlsxIconSetRule> IconSetRules { get; } = [];

	/// <summary>Embedded Excel pivot tables in this sheet.</summary>
	public List<XlsxWritePivotTable> PivotTables { get; } = [];

	/// <summary>Embedded native Excel charts in this sheet.</summary>
	public List<XlsxWriteChart> Charts { get; } = [];

	/// <summary>When <c>true</c>, the sheet is protected (cells locked per <see cref="XlsxWriteCell.CellProtected"/>).</summary>
	public bool Protected { get; set; }

	/// <summary>
	/// Optional protection settings when the sheet is protected, keyed by setting name.
	/// </summary>
	public IReadOnlyDictionary<string, string>? Protection { get; set; }

	/// <summary>Header text of odd-numbered pages, or <c>null</c>.</summary>
	public string? OddHeader { get; set; }

	/// <summary>Footer text of odd-numbered pages, or <c>null</c>.</summary>
	public string? OddFooter { get; set; }

	/// <summary>Header text of even-numbered pages, or <c>null</c>.</summary>
	public string? EvenHeader { get; set; }

	/// <summary>Footer text of even-numbered pages, or <c>null</c>.</summary>
	public string? EvenFooter { get; set; }

	/// <summary>Header text of the first page, or <c>null</c>.</summary>
	public string? FirstHeader { get; set; }

	/// <summary>Footer text of the first page, or <c>null</c>.</summary>
	public string? FirstFooter { get; set; }

	/// <summary>When <c>true</c>, the odd/even header/footer override is enabled.</summary>
	public bool DifferentOddEven { get; set; }

	/// <summary>When <c>true</c>, the first-page header/footer override is enabled.</summary>
	public bool DifferentFirst { get; set; }

	/// <summary>
	/// Adds a drop-down (list validation) on a rectangular cell range.
	/// Constructs an <see cref="XlsxDataValidation"/> for the given <c>sqRef</c> with the supplied options.
	/// </summary>
	/// <param name="sqRef">Space-separated cell references (e.g. <c>"A1:A10"</c>) to validate.</param>
	/// <param name="options">Ordered list of allowed values shown in the drop-down.</param>
	public void AddDropdown(string sqRef, params string[] options)
		=> DataValidations.Add(new(sqRef, options));

	/// <summary>
	/// Adds a conditional-format highlight rule on a cell range.
	/// </summary>
	/// <param name="sqRef">Space-separated cell references.</param>
	/// <param name="op">Comparison operator.</param>
	/// <param name="value">Threshold value.</param>
	/// <param name="value2">Second threshold for <see cref="XlsxConditionalOperator.Between"/>; <c>null</c> for other operators.</param>
	public void AddConditionalRule(string sqRef, XlsxConditionalOperator op, double value, double? value2 = null)
		=> ConditionalRules.Add(new(sqRef, op, value, value2));

	/// <summary>
	/// Embeds a PNG image into the sheet.
	/// </summary>
	public void AddImage(byte[] pngBytes, int anchorRow, int anchorColumn, int widthEmu = XlsxWriteImage.DefaultEmu, int heightEmu = XlsxWriteImage.DefaultEmu)
		=> Images.Add(new(pngBytes, anchorRow, anchorColumn, widthEmu, heightEmu));

	/// <summary>Adds a chart to the sheet.</summary>
	public void AddChart(XlsxChartType type, string seriesName, double[] values, string[]? categories = null)
		=> Charts.Add(new(type, seriesName, values, categories));

	/// <summary>Adds a multi-series chart.</summary>
	public void AddChart(XlsxChartType type, IReadOnlyList<XlsxWriteSeries> series, string[]? categories = null)
		=> Charts.Add(new(type, series.Count > 0 ? series[0].Name : null, series.Count > 0 ? series[0].Values : [], categories) { Series = series });

	/// <summary>Adds a color-scale conditional-format rule.</summary>
	public void AddColorScaleRule(string sqRef, IReadOnlyList<double> minColor, IReadOnlyList<double> maxColor, IReadOnlyList<double>? midColor = null)
		=> ColorScaleRules.Add(new(sqRef, minColor, maxColor, midColor));

	/// <summary>Adds a data-bar conditional-format rule for painting a mini bar chart inside each cell.</summary>
	public void AddDataBarRule(string sqRef, IReadOnlyList<double> color)
		=> DataBarRules.Add(new(sqRef, color));

	/// <summary>Adds an icon-set conditional-format rule.</summary>
	public void AddIconSetRule(string sqRef, string iconSetName)
		=> IconSetRules.Add(new(sqRef, iconSetName));

	/// <summary>Adds a data-validation rule (number, date, time, or text length).</summary>
	public void AddNumberValidation(string sqRef, XlsxValidationType validationType, XlsxConditionalOperator op, string formula1, string? formula2 = null)
		=> DataValidations.Add(new(sqRef, [], validationType, op, formula1, formula2));
}

/// <summary>
/// In-memory representation of an XLSX workbook ready to be written.
/// </summary>
public sealed class XlsxWriteWorkbook
{
	/// <summary>Worksheets, in order.</summary>
	public List<XlsxWriteSheet> Sheets { get; } = [];

	/// <summary>Defined names (named ranges) of the workbook.</summary>
	public List<XlsxDefinedName> DefinedNames { get; } = [];

	/// <summary>Adds a new worksheet and returns it for further configuration.</summary>
	public XlsxWriteSheet AddSheet(string name) { var s = new XlsxWriteSheet(name); Sheets.Add(s); return s; }
}
