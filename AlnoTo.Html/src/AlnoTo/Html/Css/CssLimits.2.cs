namespace AlnoTo.Html.Css;

/// <summary>Configurable top-level, rule, and property limits.</summary>
public sealed class CssLimits
{
    /// <summary>Process shared limits.</summary>
    public static CssLimits Default { get; } = new();

    /// <summary>Maximum characters accepted across the whole stylesheet or inline block.</summary>
    public int MaxCharacters { get; init; } = 1_000_000;

    /// <summary>Maximum number of style rules.</summary>
    public int MaxRules { get; init; } = 10_000;

    /// <summary>Maximum declarations accepted per rule.</summary>
    public int MaxDeclarationsPerRule { get; init; } = 256;

    /// <summary>Maximum compound selector parts per rule.</summary>
    public int MaxSelectorParts { get; init; } = 32;
}
