/*
 * Assembles a complete HTML page as one string around content that is already rendered. Seite
 * writes the head, a header with the product link, two passes over the same navigation list, the
 * content and a footer. Relative links go through In, and asset references go through Entdecke.
 * Seite reads Fassungen, Vorhanden, Fassung and Heimat on each call, so callers set them
 * beforehand; they decide which links appear and how those links are prefixed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using App.Strings;

namespace AlnoTo.Markdown;

public sealed class WebseitenRahmen
{
    /// <summary>
    /// Inline script that picks the theme before the page renders. It reads a thema cookie holding
    /// hell or dunkel and falls back to localStorage, swallowing any error from storage access. It
    /// sets data-theme on the root element only for those two values.
    /// </summary>
    public const string ThemaVorab =
        "<script>" + "(function(){" +
        "var t=(document.cookie.match(/(?:^|; )thema=(hell|dunkel)/)||[])[1];" +
        "if(!t)try{t=localStorage.getItem('thema')}catch(e){}" +
        "if(t==='hell'||t==='dunkel')document.documentElement.setAttribute('data-theme',t)" +
        "})()</script>\n";

    /// <summary>
    /// Uses currentColor so the icon follows the surrounding text colour, and aria-hidden keeps
    /// screen readers from announcing it.
    /// </summary>
    private const string Mond =
        "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\">" +
        "<path fill=\"currentColor\" d=\"M12 3a9 9 0 1 0 9 9c0-.5 0-1-.1-1.4A5.5 5.5 0 0 1 13.4 3.1 9 9 0 0 0 12 3Z\"/>" +
        "</svg>";

    private string produkt;
    private string starttitel;
    private string farbe;
    private readonly IReadOnlyList<(string Scheibe, string StartDatei, string Anzeige)> navigation;
    /// <summary>
    /// Ordinal comparer, so file names match case-sensitively; callers fill it through Fassungen.
    /// </summary>
    private readonly Dictionary<string, string> fassungen;

    public WebseitenRahmen(string produkt,
                           string starttitel,
                           string farbe,
                           IReadOnlyList<(string Scheibe, string StartDatei, string Anzeige)> navigation)
    {
        this.produkt = produkt;
        this.starttitel = starttitel;
        this.farbe = farbe;
        this.navigation = navigation;
        this.fassungen = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    public IReadOnlyList<(string Scheibe, string StartDatei, string Anzeige)> Navigation => this.navigation;

    /// <summary>
    /// Section keys that exist; null makes every section count as present in Erreichbar.
    /// </summary>
    public HashSet<string>? Vorhanden { get; set; }

    public Dictionary<string, string> Fassungen => this.fassungen;

    public string? Fassung { get; set; }

    /// <summary>
    /// When set, this replaces tiefe as the prefix that In puts on relative links.
    /// </summary>
    public string? Heimat { get; set; }

    /// <summary>
    /// Paths beginning with '/' or with either of two table prefixes stay untouched; any other path
    /// gets Heimat, or tiefe when Heimat is null. Example: tiefe "../", no Heimat and weg "a.html"
    /// give "../a.html".
    /// </summary>
    private string In(string tiefe, string weg) =>
        !weg.StartsWith('/')
        && !weg.StartsWith(StringTable.CachedText191(), StringComparison.Ordinal)
        && !weg.StartsWith(StringTable.CachedText192(), StringComparison.Ordinal)
            ? (Heimat ?? tiefe) + weg
            : weg;

    /// <summary>
    /// The lookup uses the bare file name, not the prefixed path. A registered entry appends a
    /// table separator followed by that value; otherwise a fixed table suffix is appended.
    /// </summary>
    private string Entdecke(string tiefe, string datei) =>
        tiefe + datei + (Fassungen.TryGetValue(datei, out string? fassung)
            ? StringTable.CachedText299() + fassung
            : StringTable.CachedText157());

    private bool Erreichbar(string pfad) => this.Vorhanden is null || this.Vorhanden.Contains(pfad);

    /// <summary>
    /// A null titel selects the start title as it is; otherwise the escaped title is joined to the
    /// product name. inhalt is inserted without escaping, so it must already be HTML.
    /// </summary>
    public string Seite(string? titel, string beschreibung, string tiefe, string aktuell, bool exakt, string inhalt)
    {
        StringBuilder seite = new StringBuilder();
        seite.Append(StringTable.CachedText300());
        seite.Append(StringTable.CachedText301());
        seite.Append(StringTable.CachedText302())
             .Append(titel is null ? this.starttitel : MarkdownWebseite.Maskiere(titel) + StringTable.CachedText303() + this.produkt)
             .Append(StringTable.CachedText304());
        seite.Append(StringTable.CachedText305()).Append(MarkdownWebseite.Maskiere(beschreibung)).Append(StringTable.CachedText203());
        seite.Append(StringTable.CachedText306()).Append(this.farbe).Append(StringTable.CachedText203());
        seite.Append(StringTable.CachedText307()).Append(this.Entdecke(tiefe, StringTable.CachedText308())).Append(StringTable.CachedText309());
        seite.Append(StringTable.CachedText310()).Append(this.Entdecke(tiefe, StringTable.CachedText223())).Append(StringTable.CachedText203());
        seite.Append(StringTable.CachedText311());
        seite.Append(StringTable.CachedText312());
        seite.Append(StringTable.CachedText313());
        // The header link gets the current-page marker only when aktuell equals one fixed key.
        seite.Append(StringTable.CachedText314())
             .Append(this.In(tiefe, StringTable.CachedText315()))
             .Append('"')
             .Append(aktuell == StringTable.CachedText316() ? StringTable.CachedText207() : StringTable.CachedText157())
             .Append(StringTable.CachedText317())
             .Append(this.Entdecke(tiefe, StringTable.CachedText308()))
             .Append(StringTable.CachedText318())
             .Append(this.produkt)
             .Append(StringTable.CachedText319());
        seite.Append(StringTable.CachedText320());
        // First navigation pass: the entry matching aktuell gets one marker when exakt is true and
        // another when it is false, and unreachable sections are skipped entirely.
        foreach (var (scheibe, startDatei, anzeige) in this.Navigation)
        {
            if (this.Erreichbar(scheibe))
            {
                seite.Append(StringTable.CachedText138()).Append(this.In(tiefe, startDatei)).Append('"');
                if (scheibe == aktuell)
                {
                    seite.Append(exakt ? StringTable.CachedText207() : StringTable.CachedText321());
                }
                seite.Append('>').Append(anzeige).Append(StringTable.CachedText139());
            }
        }
        seite.Append(StringTable.CachedText322());
        seite.Append(StringTable.CachedText323());
        // Second pass over the same list and filter, but the current section always gets the
        // non-exact marker regardless of exakt.
        foreach (var (scheibe, startDatei, anzeige) in this.Navigation)
        {
            if (this.Erreichbar(scheibe))
            {
                seite.Append(StringTable.CachedText138())
                     .Append(this.In(tiefe, startDatei))
                     .Append('"')
                     .Append(scheibe == aktuell ? StringTable.CachedText321() : StringTable.CachedText157())
                     .Append('>')
                     .Append(anzeige)
                     .Append(StringTable.CachedText139());
            }
        }
        seite.Append(StringTable.CachedText324());
        seite.Append(StringTable.CachedText325()).Append(StringTable.CachedText326()).Append(StringTable.CachedText327());
        seite.Append(StringTable.CachedText328()).Append(inhalt).Append(StringTable.CachedText329());
        seite.Append(StringTable.CachedText330()).Append(this.produkt);
        // Version text is written only when it is not blank, and it is HTML-encoded, unlike
        // produkt.
        if (!string.IsNullOrWhiteSpace(this.Fassung))
        {
            seite.Append(StringTable.CachedText331()).Append(WebUtility.HtmlEncode(this.Fassung));
        }
        seite.Append(StringTable.CachedText332());
        seite.Append(StringTable.CachedText138()).Append(this.In(tiefe, StringTable.CachedText333())).Append(StringTable.CachedText334());
        // This footer link needs a navigation entry for that section and, when Vorhanden is set,
        // the section's presence there.
        if (this.Navigation.Any(p => p.Scheibe == StringTable.CachedText200()) && this.Erreichbar(StringTable.CachedText200()))
        {
            seite.Append(StringTable.CachedText138()).Append(this.In(tiefe, StringTable.CachedText335())).Append(StringTable.CachedText336());
        }
        seite.Append(StringTable.CachedText138()).Append(this.In(tiefe, StringTable.CachedText337())).Append(StringTable.CachedText338());
        seite.Append(StringTable.CachedText339()).Append(this.Entdecke(tiefe, StringTable.CachedText228())).Append(StringTable.CachedText340());
        return seite.ToString();
    }
}
