using AlnoTo.Pdf;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Ein Artikel-Thread (Bead-Kette). Verbindet zusammengehoerige Textrahmen
/// zu einem durchgehenden Lesefluss ueber mehrere Seiten (/Threads + /B).
/// </summary>
public sealed class ArticleThread
{
    private readonly string title;
    /// <summary>
    /// Entries keep the order of AddBead calls, and that order is the reading order of the thread.
    /// </summary>
    private readonly List<(PageCanvas Page, double Llx, double Lly, double Urx, double Ury)> beads = new();

    public ArticleThread(string title) => this.title = title;

    /// <summary>Titel des Artikel-Threads.</summary>
    public string Title => title;

    /// <summary>Beads in Leserichtung — Zugriff fuer den Dokument-Aufbau.</summary>
    public List<(PageCanvas Page, double Llx, double Lly, double Urx, double Ury)> Beads => beads;

    /// <summary>
    /// Fuegt ein Bead (Rechteck auf einer Seite) in Leserichtung an.
    /// </summary>
    public ArticleThread AddBead(PageCanvas page, double llx, double lly, double urx, double ury)
    {
        // Only the page is checked; the rectangle coordinates are stored as given, without
        // ordering or range checks.
        ArgumentNullException.ThrowIfNull(page);
        Beads.Add((page, llx, lly, urx, ury));
        return this;
    }
}
