namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>
/// The subset of the DrawingML <c>a:theme</c> element that shapes resolve through:
/// the named colour scheme (the targets of <c>schemeClr</c> references), the theme's
/// line widths, and the major/minor latin typefaces.
/// </summary>
/// <remarks>
/// A part without a theme can use <see cref="Office"/>.
/// </remarks>
public sealed record DrawingMlTheme(
    DrawingMlColorScheme Colors,
    IReadOnlyList<double> LineWidthsPt,
    string MajorLatin,
    string MinorLatin)
{
    /// <summary>
    /// The fallback theme: the built-in "Office" scheme, theme line widths 0.5/1/1.5pt,
    /// and the Calibri Light/Calibri latin faces.
    /// </summary>
    public static DrawingMlTheme Office { get; } = new(
        DrawingMlColorScheme.Office,
        [0.5, 1.0, 1.5],
        "Calibri Light",
        "Calibri");
}
