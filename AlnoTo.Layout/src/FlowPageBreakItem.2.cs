namespace AlnoTo.Layout;

/// <summary>
/// Represents a page break in the flow.
/// </summary>
public sealed record FlowPageBreakItem : FlowContentItem;
