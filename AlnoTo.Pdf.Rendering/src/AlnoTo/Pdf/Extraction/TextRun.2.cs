namespace AlnoTo.Pdf.Extraction;

/// <summary>
/// Ein sichtbarer Textlauf, wie er in PDF gespeichert steht. <paramref name="Text"/> ist
/// die dekodierte Glyphenfolge; <paramref name="X"/> und <paramref name="Y"/> der
/// Ursprung des Laufs auf der Textgrundlinie im Benutzerraum; <paramref name="FontSize"/>
/// die Schriftgröße des Show-Befehls, <paramref name="EffectiveFontSize"/> die sichtbare
/// Größe, sofern bekannt.
/// </summary>
public sealed record TextRun(
    int PageIndex,
    string Text,
    double X,
    double Y,
    double FontSize,
    string FontResource,
    int OperationIndex,
    double AdvanceWidth,
    string? XObjectPath = null,
    double EffectiveFontSize = 0)
{
    /// <summary>
    /// Sichtbare Schriftgröße: <see cref="EffectiveFontSize"/>, wenn sie positiv ist, sonst
    /// <see cref="FontSize"/>.
    /// </summary>
    public double VisibleFontSize => EffectiveFontSize > 0 ? EffectiveFontSize : FontSize;
}
