namespace AlnoTo.Layout;

using AlnoTo.Fonts;
using AlnoTo.Text;

/// <summary>
/// Default styling values applied to elements that do not supply overrides.
/// </summary>
public sealed record DocumentStyle(
    double MarginTop = 56d,
    double MarginRight = 56d,
    double MarginBottom = 56d,
    double MarginLeft = 56d,
    StandardFont BodyFont = StandardFont.Helvetica,
    double BodySize = 11d,
    double LineHeight = 0d,
    double ParagraphSpacing = 6d
)
{
    /// <summary>
    /// Not a constructor parameter, so it is set by an initializer or with-expression and skipped
    /// by Deconstruct.
    /// </summary>
    public TabStopSettings TabStops { get; init; }
}
