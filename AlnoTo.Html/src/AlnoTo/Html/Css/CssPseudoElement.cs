namespace AlnoTo.Html.Css;

/// <summary>Specifies the supported generated-content annotation attached to a selector subject.</summary>
public enum CssPseudoElement
{
    /// <summary>Indicates no generated-content annotation.</summary>
    None,
    /// <summary>Indicates the annotated subject precedes `::before` or, temporarily, `:before`.</summary>
    Before,
    /// <summary>Indicates the annotated subject precedes `::after` or, temporarily, `:after`.</summary>
    After,
}
