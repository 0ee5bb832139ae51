namespace AlnoTo.Html;

/// <summary>
/// Hard limits applied while parsing an HTML document and its linked resources, guarding
/// against documents that would otherwise consume unbounded time or memory.
/// </summary>
public sealed class HtmlLimits
{
    /// <summary>
    /// Shared default instance. The properties are init-only, so it cannot change after
    /// construction. Callers who need other limits build their own instance; the resource cap is 32
    /// × 1024 × 1024 = 33,554,432 bytes.
    /// </summary>
    public static HtmlLimits Default { get; } = new HtmlLimits();

    /// <summary>Maximum size of the document text, in characters.</summary>
    public int MaxCharacters { get; init; } = 8_000_000;

    /// <summary>Maximum number of parsed elements and text nodes.</summary>
    public int MaxElements { get; init; } = 200_000;

    /// <summary>Maximum element nesting depth.</summary>
    public int MaxDepth { get; init; } = 512;

    /// <summary>Maximum number of attributes kept on one element.</summary>
    public int MaxAttributesPerElement { get; init; } = 256;

    /// <summary>Maximum number of external stylesheets.</summary>
    public int MaxStylesheets { get; init; } = 64;

    /// <summary>Maximum total bytes fetched for external resources.</summary>
    public long MaxResourceBytes { get; init; } = 32L * 1024 * 1024;
}
