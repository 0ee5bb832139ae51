namespace AlnoTo.Html;

/// <summary>Ein Absatz des HTML-Fragments als Folge von <see cref="HtmlFragmentRun"/>.</summary>
/// <param name="Kind">Strukturell bestimmter Typ (normal/bullet/numbered).</param>
/// <param name="Runs">Folge der abgeschlossenen Zeichenabschnitte in Dokumentreihenfolge.</param>
public sealed record HtmlFragmentParagraph(
    HtmlFragmentBlockKind Kind,
    IReadOnlyList<HtmlFragmentRun> Runs)
{
    /// <summary>Aller Zeichenabschnitt-Text ohne Markup.</summary>
    public string Text => string.Concat(this.Runs.Select(run => run.Text));
}
