namespace AlnoTo.Layout;

/// <summary>Marks the final page produced for a resolved document section.</summary>
public sealed record FlowSectionBreakItem(
	int SectionIndex,
	FlowSection Section)
	: FlowContentItem;
