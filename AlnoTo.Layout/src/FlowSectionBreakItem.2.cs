namespace AlnoTo.Layout;

/// <summary>
/// Represents a section break in the flow.
/// Signals that a different page size/orientation/margins should be used.
/// </summary>
/// <param name="SectionIndex">Zero-based index of the section.</param>
/// <param name="Section">The section definition.</param>
public sealed record FlowSectionBreakItem(
	int SectionIndex,
	FlowSection Section) : FlowContentItem;
