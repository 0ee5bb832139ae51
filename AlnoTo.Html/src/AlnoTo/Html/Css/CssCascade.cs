namespace AlnoTo.Html.Css;

/// <summary>
/// Per-element cascade result against a single <see cref="CssStylesheet"/>.
/// Carries the normal and the <c>!important</c> declarations separately,
/// each in ascending cascade order.
/// </summary>
public readonly record struct CssCascade(
    IReadOnlyList<CssDeclaration> Normal,
    IReadOnlyList<CssDeclaration> Important)
{
    /// <summary>True when no rule in the stylesheet matched the element.</summary>
    public bool IsEmpty => Normal.Count == 0 && Important.Count == 0;
}
