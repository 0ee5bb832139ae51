/*
 * Describes a table by its row and column counts, cells with runs, merged spans and header rows.
 */
namespace AlnoTo.Layout;

public sealed record FlowTableItem(int Rows, int Columns,
	IReadOnlyList<FlowTableCellItem> Cells,
	IReadOnlyList<(int Row, int Col, int RowSpan, int ColSpan)> Merges,
	int HeaderRows) : FlowContentItem
{
	/// <summary>
	/// Zero unless set by an initializer.
	/// </summary>
	public int HeaderColumns { get; init; }
}

public sealed record FlowTableCellItem(int Row, int Col,
	IReadOnlyList<FlowContentRun> Runs)
{
	public string? FrameName { get; init; }
}
