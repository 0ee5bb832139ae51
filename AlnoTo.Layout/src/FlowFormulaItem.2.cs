namespace AlnoTo.Layout;

/// <summary>
/// Represents a math equation rendered as LaTeX text.
/// </summary>
/// <param name="Latex">The LaTeX math expression (without delimiters).</param>
public sealed record FlowFormulaItem(string Latex) : FlowContentItem;
