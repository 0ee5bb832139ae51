namespace AlnoTo.Html.Css;

/// <summary>Resource bounds for CSS parsing and application.</summary>
public sealed class CssLimits
{
    /// <summary>Conservative built-in limits.</summary>
    public static CssLimits Default { get; } = new();

    /// <summary>Maximum stylesheet characters processed in one PDF.</summary>
    public int MaxCharacters { get; init; } = 1_000_000;

    /// <summary>Maximum CSS rules across the document.</summary>
    public int MaxRules { get; init; } = 10_000;

    /// <summary>Maximum declarations for one rule.</summary>
    public int MaxDeclarationsPerRule { get; init; } = 256;

    /// <summary>Maximum comma separated part in one compound selector.</summary>
    public int MaxSelectorParts { get; init; } = 32;
}
