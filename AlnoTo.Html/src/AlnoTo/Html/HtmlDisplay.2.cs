namespace AlnoTo.Html;

/// <summary>Layout mode an element box uses for its children.</summary>
public enum HtmlDisplay
{
    /// <summary>Block layout.</summary>
    Block = 0,

    /// <summary>Flexible box layout.</summary>
    Flex = 1,

    /// <summary>Grid layout.</summary>
    Grid = 2,
}
