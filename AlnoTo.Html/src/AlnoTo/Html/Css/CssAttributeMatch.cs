namespace AlnoTo.Html.Css;

/// <summary>Specifies the comparison performed by one static attribute selector.</summary>
public enum CssAttributeMatch
{
    /// <summary>Indicates that only attribute presence is tested.</summary>
    Exists,
    /// <summary>Indicates an exact case-sensitive value comparison.</summary>
    Equals,
    /// <summary>Indicates a non-empty case-sensitive value prefix comparison.</summary>
    Prefix,
    /// <summary>Indicates a non-empty case-sensitive value suffix comparison.</summary>
    Suffix,
    /// <summary>Indicates a non-empty case-sensitive value substring comparison.</summary>
    Contains,
    /// <summary>Indicates membership in a non-empty whitespace-separated value list.</summary>
    Includes,
    /// <summary>Indicates an exact or leading hyphen-delimited value comparison.</summary>
    DashMatch,
}
