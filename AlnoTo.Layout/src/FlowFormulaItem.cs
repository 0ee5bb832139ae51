namespace AlnoTo.Layout;

/// <summary>A display formula whose media was not embedded.</summary>
public sealed record FlowFormulaItem(string Latex) : FlowContentItem;
