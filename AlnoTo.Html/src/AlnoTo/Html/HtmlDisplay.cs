namespace AlnoTo.Html;

/// <summary>Defines formatting contexts that contribute to one shared HTML layout pipeline.</summary>
public enum HtmlDisplay
{
    /// <summary>Establishes stacked block-level formatting context.</summary>
    Block,
    /// <summary>Establishes a one-dimensional flexible formatting context.</summary>
    Flex,
    /// <summary>Establishes a two-dimensional table-like formatting context.</summary>
    Grid,
}
