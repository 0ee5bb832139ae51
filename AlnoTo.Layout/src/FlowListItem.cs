/*
 * Holds list item texts, ordered flag and start number, plus optional levels and runs.
 */
namespace AlnoTo.Layout;

public sealed record FlowListItem(
	IReadOnlyList<string> Items, bool Ordered, int StartNumber)
	: FlowContentItem
{
	public IReadOnlyList<int>? Levels { get; init; }

	public IReadOnlyList<IReadOnlyList<FlowContentRun>>? ItemRuns { get; init; }
}
