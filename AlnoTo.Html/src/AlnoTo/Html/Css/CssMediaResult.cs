namespace AlnoTo.Html.Css;

/// <summary>Reports whether a media query matches the fixed default environment.</summary>
public enum CssMediaResult
{
    /// <summary>Indicates every supplied condition matches the fixed default environment.</summary>
    Matches,
    /// <summary>Indicates at least one supplied condition is recognized and false.</summary>
    DoesNotMatch,
    /// <summary>Indicates an unknown type or missing or unknown media feature.</summary>
    Unsupported,
}
