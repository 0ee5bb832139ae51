namespace AlnoTo.Html;

/// <summary>Defines severity values shared by conversion diagnostics and three-value render results.</summary>
public enum HtmlFindingSeverity
{
    /// <summary>Indicates deterministic normalization or supported behavior with no content loss.</summary>
    Info,
    /// <summary>Indicates an applied approximation or ignored unavailable local part.</summary>
    Warning,
    /// <summary>Indicates a required object or selected block contributed no renderable content.</summary>
    Missing,
}
