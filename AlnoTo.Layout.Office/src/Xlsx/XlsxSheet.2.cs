using System;
using System.Collections.Generic;

namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>One worksheet in an <see cref="XlsxWorkbook"/>: a name, an ordered cell
/// list, the ranges it merges and the conditional data validations it carries.</summary>
public sealed class XlsxSheet
{
	/// <summary>The emitted cell-style colour scales, in emission order.</summary>
	public IReadOnlyList<XlsxColorScaleRule> ColorScaleRules { get; init; } =
		Array.Empty<XlsxColorScaleRule>();

	/// <summary>The emitted cell-style data bars, in emission order.</summary>
	public IReadOnlyList<XlsxDataBarRule> DataBarRules { get; init; } =
		Array.Empty<XlsxDataBarRule>();

	/// <summary>The emitted cell-style icon sets, in emission order.</summary>
	public IReadOnlyList<XlsxIconSetRule> IconSetRules { get; init; } =
		Array.Empty<XlsxIconSetRule>();

	/// <summary>The worksheet's images, or empty — see <see cref="XlsxImage"/>.</summary>
	public IReadOnlyList<XlsxImage> Images { get; init; } = Array.Empty<XlsxImage>();

	/// <summary>The worksheet's charts, or empty — see <see cref="XlsxChart"/>.</summary>
	public IReadOnlyList<XlsxChart> Charts { get; init; } = Array.Empty<XlsxChart>();

	/// <summary>The worksheet's pivot tables, or empty — see <see cref="XlsxPivotTable"/>.</summary>
	public IReadOnlyList<XlsxPivotTable> PivotTables { get; init; } = Array.Empty<XlsxPivotTable>();

	/// <summary>Optional per-column width overrides (column index → width).
	/// Columns absent from the map keep the format's default width.</summary>
	public IReadOnlyDictionary<int, double> ColumnWidths { get; init; } = new Dictionary<int, double>();

	/// <summary>Optional per-row height overrides (row index → height).
	/// Rows absent from the map keep the format's default height.</summary>
	public IReadOnlyDictionary<int, double> RowHeights { get; init; } = new Dictionary<int, double>();

	/// <summary>
	/// Only name, cells and merged ranges are required; the two optional lists default to empty, so
	/// no list property is ever null.
	/// </summary>
	public XlsxSheet(
		string name,
		IReadOnlyList<XlsxCell> cells,
		IReadOnlyList<XlsxMergedRange> mergedRanges,
		IReadOnlyList<XlsxDataValidation>? dataValidations = null,
		IReadOnlyList<XlsxConditionalRule>? conditionalRules = null)
	{
		// A null name, cell list or merged-range list throws ArgumentNullException before any
		// property is set.
		ArgumentNullException.ThrowIfNull(name);
		ArgumentNullException.ThrowIfNull(cells);
		ArgumentNullException.ThrowIfNull(mergedRanges);
		Name = name;
		// The list is stored as given, not copied, so the caller should not change it after
		// construction.
		Cells = cells;
		MergedRanges = mergedRanges;
		// Null here means none, unlike cells and merged ranges, which must be passed even when
		// empty.
		DataValidations = dataValidations ?? Array.Empty<XlsxDataValidation>();
		ConditionalRules = conditionalRules ?? Array.Empty<XlsxConditionalRule>();
		// RowCount and ColumnCount are maxima taken once here, starting from 0; cells at (3,2) and
		// (1,5) give 3 and 5. Indices at or below 0 never raise them, and later changes to the
		// list do not update them.
		foreach (XlsxCell cell in cells)
		{
			if (cell.Row > RowCount) RowCount = cell.Row;
			if (cell.Column > ColumnCount) ColumnCount = cell.Column;
		}
	}

	public string Name { get; }

	public IReadOnlyList<XlsxCell> Cells { get; }

	public IReadOnlyList<XlsxMergedRange> MergedRanges { get; }

	/// <summary>The sheet's data validations, or empty.</summary>
	public IReadOnlyList<XlsxDataValidation> DataValidations { get; }

	/// <summary>The sheet's conditional-style rules, or empty.</summary>
	public IReadOnlyList<XlsxConditionalRule> ConditionalRules { get; }

	/// <summary>Rows frozen at the top of the sheet, or 0 for none.</summary>
	public int FrozenRows { get; init; }

	/// <summary>Columns frozen at the left edge, or 0 for none.</summary>
	public int FrozenColumns { get; init; }

	/// <summary>The auto-filter range (e.g. "A1:D2"), or null for none.</summary>
	public string? AutoFilterRange { get; init; }

	/// <summary>True when the sheet is protected.</summary>
	public bool Protected { get; init; }

	/// <summary>The sheet-protection settings, or null when none are specified.</summary>
	public IReadOnlyDictionary<string, string>? Protection { get; init; }

	/// <summary>Header/footer texts: odd-page (default), even-page (with <see cref="DifferentOddEven"/>)
	/// and first-page (with <see cref="DifferentFirst"/>) variants.</summary>
	public string? OddHeader { get; init; }

	public string? OddFooter { get; init; }

	public string? EvenHeader { get; init; }

	public string? EvenFooter { get; init; }

	public string? FirstHeader { get; init; }

	public string? FirstFooter { get; init; }

	public bool DifferentOddEven { get; init; }

	public bool DifferentFirst { get; init; }

	/// <summary>The highest row index among the cells (0 for an empty sheet).</summary>
	public int RowCount { get; }

	/// <summary>The highest column index among the cells (0 for an empty sheet).</summary>
	public int ColumnCount { get; }
}
