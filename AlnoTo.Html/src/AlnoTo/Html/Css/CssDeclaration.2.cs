namespace AlnoTo.Html.Css;

/// <summary>Represents one CSS declaration.</summary>
/// <param name="Property">The lowercase CSS property name, such as <c>color</c> or <c>--theme-color</c>.</param>
/// <param name="Value">The raw CSS value before variable expansion. It may contain <c>var(...)</c>, functions, or keywords.</param>
/// <param name="IsImportant">Indicates whether the declaration used the <c>!important</c> modifier.</param>
public readonly record struct CssDeclaration(string Property, string Value, bool IsImportant);
