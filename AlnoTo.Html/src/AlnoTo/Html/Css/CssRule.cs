namespace AlnoTo.Html.Css;

/// <summary>
/// One selector-plus-declarations group from a parsed CSS string. Carries
/// the parsed <see cref="CssSelector"/>, the in-source-order declaration
/// list, and the rule's position within the parent stylesheet — used during
/// cascade merges to break ties between equal-specificity rules that both
/// match the same element (later rule wins, per CSS spec).
/// </summary>
/// <param name="Selector">The parsed selector — holds chain plus cached specificity.</param>
/// <param name="Declarations">Declarations in source order, including <c>!important</c> markers.</param>
/// <param name="Order">Source order within the stylesheet, where the first rule is <c>0</c>.</param>
public sealed record CssRule(
    CssSelector Selector,
    IReadOnlyList<CssDeclaration> Declarations,
    int Order);
