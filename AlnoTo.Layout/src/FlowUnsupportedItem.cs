namespace AlnoTo.Layout;

/// <summary>A warning marker for readable content that cannot yet be typeset.</summary>
public sealed record FlowUnsupportedItem(
	string Description)
	: FlowContentItem;
