namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>
/// The bond of a DrawingML '<c>a:clrScheme</c>' and its '<c>a:fmtScheme</c>' —
/// the styling state a theme carries, modelled because the PPTX
/// '<c>lnRef</c>'/'<c>fontRef</c>'/'<c>fillRef</c>' style references resolve
/// relative to a theme. Colours, line widths and the Latin faces travel
/// together and compare as one; <see cref="Office"/> is the built-in instance.
/// </summary>
public sealed record DrawingMlTheme(
    DrawingMlColorScheme Colors,
    IReadOnlyList<double> LineWidthsPt,
    string MajorLatin,
    string MinorLatin) {
    /// <summary>
    /// The default Office theme: its colours, the subtle line widths, and
    /// the 'Calibri Light'/'Calibri' Latin faces. Read-only; derive variants
    /// with '<c>with</c>'.
    /// </summary>
    public static DrawingMlTheme Office { get; } = new(
        DrawingMlColorScheme.Office,
        [0.5, 1d, 1.5],
        "Calibri Light",
        "Calibri");
}
