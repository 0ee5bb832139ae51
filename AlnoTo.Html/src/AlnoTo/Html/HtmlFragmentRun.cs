namespace AlnoTo.Html;

/// <summary>
/// Ein abgeschlossener Zeichenabschnitt des HTML-Fragments mit fertig abgeleiteten
/// Textformat-Flags.
/// </summary>
/// <param name="Text">Unveraenderte Zeichenfolge des abgeschlossenen Laufs.</param>
/// <param name="Bold">Fett aus dem aktiven <c>&lt;b&gt;</c>/<c>&lt;strong&gt;</c>-Anteil.</param>
/// <param name="Italic">Kursiv aus <c>&lt;i&gt;</c>/<c>&lt;em&gt;</c>.</param>
/// <param name="Underline">Unterstrichen aus <c>&lt;u&gt;</c>.</param>
public sealed record HtmlFragmentRun(string Text, bool Bold, bool Italic, bool Underline);
