/*
 * Builds a complete HTML page around ready-made body content: a head with title, description,
 * theme colour, icon and stylesheet, a header with a brand link, the navigation twice, a theme
 * button, and a footer. Page links go through Ziel, which prefixes relative targets with Heimat or
 * else the page's depth prefix. Asset files go through Datei, which appends a version query taken
 * from Fassungen. Vorhanden, Fassung, Heimat and Fassungen are read on every Seite call, so set
 * them before rendering.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Linq;

namespace AlnoTo.Markdown;

/// <summary>
/// Der einheitliche Seitenrahmen einer Seite – Kenner, Navigation, Hell/Dunkel.
/// </summary>
public sealed class WebseitenRahmen
{
    /// <summary>Setzt das gespeicherte Thema (Cookie oder lokaler Speicher) schon vor dem ersten Zeichnen.</summary>
    public const string ThemaVorab = """
        <script>(function(){var t=(document.cookie.match(/(?:^|; )thema=(hell|dunkel)/)||[])[1];if(!t)try{t=localStorage.getItem('thema')}catch(e){}if(t==='hell'||t==='dunkel')document.documentElement.setAttribute('data-theme',t)})()</script>

        """;

    /// <summary>
    /// Inline icon markup placed inside the theme button.
    /// </summary>
    private const string Mond = """<svg viewBox="0 0 24 24" aria-hidden="true"><path fill="currentColor" d="M12 3a9 9 0 1 0 9 9c0-.5 0-1-.1-1.4A5.5 5.5 0 0 1 13.4 3.1 9 9 0 0 0 12 3Z"/></svg>""";

    private readonly string produkt;
    private readonly string starttitel;
    private readonly string farbe;

    /// <summary>Die Navigation als <c>(Schlüssel, Ziel ab Fassungswurzel, Beschriftung)</c>.</summary>
    public IReadOnlyList<(string Schluessel, string Uri, string Name)> Navigation { get; }

    /// <summary>Die tatsächlich ausgelieferten Ziele; <c>null</c> zeigt alle.</summary>
    public HashSet<string>? Vorhanden { get; set; }

    /// <summary>Je ausgelieferter Datei das Änderungsmerkmal als Ziel-Parameter.</summary>
    public Dictionary<string, string> Fassungen { get; }

    /// <summary>Die Fassungskennung im Fuß.</summary>
    public string? Fassung { get; set; }

    /// <summary>Die Wurzel der Fassung zu ihrem Platz; <c>null</c> – je Datei der Seitentiefe.</summary>
    public string? Heimat { get; set; }

    /// <summary>Der Bezug zwischen zwei Stücken; absolute und externe Ziele bleiben unverändert.</summary>
    private string Ziel(string tiefe, string datei)
    {
        // Only a leading slash or an http/https scheme counts as absolute. Example: tiefe "../"
        // and Heimat null turn "lizenz.html" into "../lizenz.html", while Heimat "/docs/" gives
        // "/docs/lizenz.html".
        var @extern = datei.StartsWith('/')
            || datei.StartsWith("https://", StringComparison.Ordinal)
            || datei.StartsWith("http://", StringComparison.Ordinal);
        return @extern ? datei : (Heimat ?? tiefe) + datei;
    }

    /// <summary>
    /// Unlike Ziel, this always uses tiefe and ignores Heimat. With Fassungen["stil.css"] = "abc"
    /// and tiefe "../", the result is "../stil.css?v=abc". Without an entry it is just
    /// "../stil.css".
    /// </summary>
    private string Datei(string tiefe, string name) => tiefe + name + (Fassungen.TryGetValue(name, out string? f) ? "?v=" + f : "");

    /// <summary>
    /// Null disables filtering, while an empty set hides every navigation entry.
    /// </summary>
    private bool Zeigt(string schluessel) => Vorhanden == null || Vorhanden.Contains(schluessel);

    /// <summary>Legt Produktname, Starttitel, Themenfarbe und Navigation fest.</summary>
    public WebseitenRahmen(string produkt, string starttitel, string farbe, IReadOnlyList<(string, string, string)> navigation)
    {
        this.produkt = produkt;
        this.starttitel = starttitel;
        this.farbe = farbe;
        Navigation = navigation;
        // The ordinal comparer makes the Datei lookups case-sensitive.
        Fassungen = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>Die Seite um ihren Inhalt; ein Titel erhält den Namen als Zusatz. <paramref name="exakt"/> bestimmt das gezeigte Ziel – genau, sonst im Baum.</summary>
    public string Seite(string? titel, string? beschreibung, string tiefe, string aktuell, bool exakt, string inhalt)
    {
        var sb = new StringBuilder();
        sb.Append("<!doctype html>\n<html lang=\"de\">\n<head>\n");
        sb.Append("<meta charset=\"utf-8\">\n<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
        // Without a title, starttitel is used as given with no product suffix. Otherwise the
        // result reads "Titel · produkt".
        sb.Append("<title>").Append(titel == null ? starttitel : MarkdownWebseite.Maskiere(titel) + " · " + produkt).Append("</title>\n");
        sb.Append("<meta name=\"description\" content=\"").Append(MarkdownWebseite.Maskiere(beschreibung)).Append("\">\n");
        sb.Append("<meta name=\"theme-color\" content=\"").Append(farbe).Append("\">\n");
        sb.Append("<link rel=\"icon\" href=\"").Append(Datei(tiefe, "logo.svg")).Append("\" type=\"image/svg+xml\">\n");
        sb.Append("<link rel=\"stylesheet\" href=\"").Append(Datei(tiefe, "stil.css")).Append("\">\n");
        sb.Append(ThemaVorab);
        sb.Append("</head>\n<body>\n");
        sb.Append("<a class=\"sprung\" href=\"#inhalt\">Zum Inhalt</a>\n");
        sb.Append("<header class=\"kopf\"><div class=\"kopf-innen\">\n");
        // The brand link counts as current only when aktuell is "start", whatever exakt says.
        sb.Append("<a class=\"marke\" href=\"").Append(Ziel(tiefe, "index.html")).Append('"')
            .Append(aktuell == "start" ? " aria-current=\"page\"" : "")
            .Append("><img src=\"").Append(Datei(tiefe, "logo.svg")).Append("\" alt=\"\" width=\"32\" height=\"32\">")
            .Append(produkt).Append("</a>\n");

        sb.Append("<nav class=\"navigation\" aria-label=\"Hauptnavigation\">");
        foreach (var (schluessel, ebene, name) in Navigation)
        {
            // Entries whose key is not in Vorhanden are skipped here and in the menu alike.
            if (!Zeigt(schluessel))
            {
                continue;
            }
            sb.Append("<a href=\"").Append(Ziel(tiefe, ebene)).Append('"');
            if (schluessel == aktuell)
            {
                // With exakt, the entry is the page itself and gets aria-current. Otherwise the
                // page lies below that entry and only gets the class aktiv.
                sb.Append(exakt ? " aria-current=\"page\"" : " class=\"aktiv\"");
            }
            sb.Append('>').Append(name).Append("</a>");
        }
        sb.Append("</nav>\n");

        // The collapsible menu repeats the same filtered entries but marks the current one only
        // with the class aktiv, so aria-current appears at most once in the navigation bar.
        sb.Append("<details class=\"menue\"><summary>Menü</summary><nav aria-label=\"Menü\">");
        foreach (var (schluessel, ebene, name) in Navigation)
        {
            if (!Zeigt(schluessel))
            {
                continue;
            }
            sb.Append("<a href=\"").Append(Ziel(tiefe, ebene)).Append('"').Append(schluessel == aktuell ? " class=\"aktiv\"" : "").Append('>').Append(name).Append("</a>");
        }
        sb.Append("</nav></details>\n");
        sb.Append("<button class=\"thema\" id=\"thema\" type=\"button\" aria-label=\"Hell oder dunkel\">").Append(Mond).Append("</button>\n");
        sb.Append("</div></header>\n");
        // inhalt is inserted without escaping, so it must already be finished HTML.
        sb.Append("<main id=\"inhalt\">\n").Append(inhalt).Append("\n</main>\n");
        sb.Append("<footer class=\"fuss\"><div class=\"fuss-innen\"><span>© 2026 Erika Muster · ").Append(produkt);
        // Whitespace-only or null Fassung leaves the version part out. Fassung is the only value
        // here passed through WebUtility.HtmlEncode.
        if (!string.IsNullOrWhiteSpace(Fassung))
        {
            sb.Append(" · Fassung ").Append(WebUtility.HtmlEncode(Fassung));
        }
        sb.Append("</span><span>");
        sb.Append("<a href=\"").Append(Ziel(tiefe, "installation.html")).Append("\">Installation</a> · ");
        // The manual link appears only when a navigation entry with key "handbuch" exists and that
        // key also passes the Vorhanden filter.
        if (Navigation.Any(n => n.Schluessel == "handbuch") && Zeigt("handbuch"))
        {
            sb.Append("<a href=\"").Append(Ziel(tiefe, "handbuch/index.html")).Append("\">Handbuch</a> · ");
        }
        sb.Append("<a href=\"").Append(Ziel(tiefe, "lizenz.html")).Append("\">Lizenz</a></span></div></footer>\n");
        // defer runs the script after the document has been parsed, so the elements above, such as
        // the button with id "thema", already exist.
        sb.Append("<script src=\"").Append(Datei(tiefe, "seite.js")).Append("\" defer></script>\n");
        sb.Append("</body>\n</html>\n");
        return sb.ToString();
    }
}
