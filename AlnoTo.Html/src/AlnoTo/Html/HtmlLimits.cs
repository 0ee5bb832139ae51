/*
 * Holds size and count limits for HTML processing as init-only properties. Default is one shared
 * instance holding these defaults.
 */
namespace AlnoTo.Html;

public sealed class HtmlLimits
{
    private static readonly HtmlLimits defaults = new();

    public static HtmlLimits Default { get; } = defaults;

    public int MaxCharacters { get; init; } = 8_000_000;
    public int MaxElements { get; init; } = 200_000;
    public int MaxDepth { get; init; } = 512;
    public int MaxAttributesPerElement { get; init; } = 256;
    public int MaxStylesheets { get; init; } = 64;
    public long MaxResourceBytes { get; init; } = 32L * 1024 * 1024;
}
