namespace AlnoTo.Layout;

/// <summary>A hard page break flow marker.</summary>
public sealed record FlowPageBreakItem : FlowContentItem;
