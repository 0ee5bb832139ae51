namespace AlnoTo.Layout;

/// <summary>
/// A list in the flow. Record equality compares Items, Levels and ItemRuns by reference, not by
/// their contents.
/// </summary>
public sealed record FlowListItem(
    IReadOnlyList<string> Items,
    bool Ordered,
    int StartNumber) : FlowContentItem
{
	/// <summary>
	/// Gets the level of each item (0 for top-level, 1+ for nested items).
	/// If null, all items are at level 0.
	/// </summary>
	public IReadOnlyList<int>? Levels { get; init; }
	/// <summary>
	/// Sub-paragraphs for rich text in list items (bold/italic/superscript).
	/// Index-aligned with Items; null or empty array means plain text.
	/// </summary>
	public IReadOnlyList<IReadOnlyList<FlowContentRun>?>? ItemRuns { get; init; }
}
