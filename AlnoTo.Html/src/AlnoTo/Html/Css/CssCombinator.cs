namespace AlnoTo.Html.Css;

/// <summary>Specifies the relationship between two compound selectors.</summary>
public enum CssCombinator
{
    /// <summary>Indicates a terminal compound selector.</summary>
    None,
    /// <summary>Indicates an ancestor-prefix relationship.</summary>
    Descendant,
    /// <summary>Indicates an immediate parent relationship.</summary>
    Child,
    /// <summary>Indicates the immediately previous element sibling.</summary>
    AdjacentSibling,
    /// <summary>Indicates any previous element sibling.</summary>
    GeneralSibling,
}
