using AlnoTo.Fonts;

namespace AlnoTo.Layout;

/// <summary>
/// Default visual style applied to all flow content blocks unless overridden at block level.
/// </summary>
/// <param name="MarginTop">Top page margin in points.</param>
/// <param name="MarginRight">Right page margin in points.</param>
/// <param name="MarginBottom">Bottom page margin in points.</param>
/// <param name="MarginLeft">Left page margin in points.</param>
/// <param name="BodyFont">Standard font used for body text.</param>
/// <param name="BodySize">Default body text size in points.</param>
/// <param name="LineHeight">Base line height in points.</param>
/// <param name="ParagraphSpacing">Vertical spacing between paragraphs in points.</param>
public sealed record DocumentStyle(
    double MarginTop = 56,
    double MarginRight = 56,
    double MarginBottom = 56,
    double MarginLeft = 56,
    StandardFont BodyFont = default,
    double BodySize = 11,
    double LineHeight = 0,
    double ParagraphSpacing = 6)
{
    /// <summary>
    /// Document-wide default tab stops, or <see langword="null"/> if not set.
    /// </summary>
    public TabStopSettings? TabStops { get; init; }
}
