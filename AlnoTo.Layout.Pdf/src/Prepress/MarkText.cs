namespace AlnoTo.Layout.Pdf.Prepress;

/// <summary>
/// Describes the printed job information in PDF page points.
/// </summary>
/// <param name="X">Left edge of the resolved text run.</param>
/// <param name="BaselineY">Baseline in PDF page points.</param>
/// <param name="FontSize">Bold font size in PDF text units.</param>
/// <param name="Text">Text composed from the enabled source information in date-page order.</param>
public readonly record struct MarkText(double X, double BaselineY, double FontSize, string Text);
