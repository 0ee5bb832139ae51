namespace AlnoTo.Html.Css;

/// <summary>
/// A single CSS declaration within a rule block: <c>property: value</c> with
/// an optional <c>!important</c> flag.
/// </summary>
public readonly record struct CssDeclaration(string Property, string Value, bool IsImportant);
