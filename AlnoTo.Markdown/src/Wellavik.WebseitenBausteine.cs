using System.Text;

namespace AlnoTo.Markdown;

/// <summary>
/// Die Bausteine aller Seiten der Website: Seitenkopf, Text- und Handbuchseiten, Quelltextfenster,
/// Karten und Symbole sowie die gemeinsame Stilvorlage und das Skript aus den eingebetteten Ressourcen.
/// </summary>
public static class WebseitenBausteine
{
    /// <summary>Der Kopf einer Seite mit Überschrift und Unterzeile.</summary>
    public static string Kopf(string titel, string text) =>
        $"<div class=\"seitenkopf\"><div class=\"huelle\"><h1>{MarkdownWebseite.Maskiere(titel)}</h1><p>{MarkdownWebseite.Maskiere(text)}</p></div></div>\n";

    /// <summary>Eine Seite, deren HTML das Markdown lieferte (etwa die Datenschutzerklärung).</summary>
    public static string Textseite(string titel, string beschreibung, string html) =>
        Kopf(titel, beschreibung) + "<div class=\"huelle\"><div class=\"text innen\">\n" + html + "</div></div>";

    /// <summary>Eine Handbuchseite mit dem Verzeichnis des Handbuchs als Seitenleiste und, falls vorhanden, den Abschnitten der Seite.</summary>
    public static string Handbuchseite(
        string name, string titel, string beschreibung, Markdownseite seite,
        IEnumerable<(string Name, string Titel)> handbuch)
    {
        ArgumentNullException.ThrowIfNull(seite);
        ArgumentNullException.ThrowIfNull(handbuch);
        var sb = new StringBuilder(Kopf(titel, beschreibung));
        sb.Append("<div class=\"huelle\"><div class=\"handbuch")
          .Append(seite.Abschnitte.Count == 0 ? " ohne-seite" : "").Append("\">\n");
        sb.Append("<nav class=\"seitenleiste\" aria-label=\"Handbuch\"><h2>Handbuch</h2><ul>");
        foreach (var (n, th) in handbuch)
            sb.Append("<li><a href=\"").Append(n).Append(".html\"")
              .Append(n == name ? " aria-current=\"page\"" : "").Append('>')
              .Append(MarkdownWebseite.Maskiere(th)).Append("</a></li>");
        sb.Append("</ul></nav>\n<article class=\"text\">\n").Append(seite.Html).Append("</article>\n");
        if (seite.Abschnitte.Count > 0)
        {
            sb.Append("<nav class=\"seitenleiste inhalt-seite\" aria-label=\"Auf dieser Seite\"><h2>Auf dieser Seite</h2><ul>");
            foreach (var (a, th) in seite.Abschnitte)
                sb.Append("<li><a href=\"#").Append(a).Append("\">")
                  .Append(new MarkdownWebseite().Inline(th)).Append("</a></li>");
            sb.Append("</ul></nav>\n");
        }
        sb.Append("</div></div>");
        return sb.ToString();
    }

    /// <summary>Ein Quelltext in einem Fenster mit Titel und der gemeinsamen Hervorhebung der Seite; <paramref name="sprache"/> steht in <c>data-sprache</c>.</summary>
    public static string Code(string sprache, string titel, string code)
    {
        var sb = new StringBuilder("<div class=\"fenster\"><div class=\"fenster-kopf\"><i></i><i></i><i></i><span>");
        sb.Append(MarkdownWebseite.Maskiere(titel))
          .Append("</span></div><pre class=\"code\" data-sprache=\"").Append(sprache).Append("\"><code>");
        Faerbung.Schreibe(sprache, code, sb);
        return sb.Append("</code></pre></div>").ToString();
    }

    /// <summary>Eine Karte mit Symbol, Überschrift und Satz.</summary>
    public static string Karte(string symbol, string titel, string text) =>
        $"<div class=\"karte\"><div class=\"symbol\">{symbol}</div><h3>{titel}</h3><p>{text}</p></div>\n";

    /// <summary>Ein Symbol als SVG in einheitlicher Strichart.</summary>
    public static string Svg(string pfad) =>
        "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\">" + pfad + "</svg>";

    /// <summary>Die gemeinsame Stilvorlage der ganzen Website mit den eingesetzten Akzentfarben.</summary>
    public static string Stil(string akzent, string akzent2, string akzentDunkel, string akzent2Dunkel) =>
        Lies("stil.css").Replace("{{AKZENT}}", akzent, StringComparison.Ordinal)
            .Replace("{{AKZENT-2}}", akzent2, StringComparison.Ordinal)
            .Replace("{{AKZENT-DUNKEL}}", akzentDunkel, StringComparison.Ordinal)
            .Replace("{{AKZENT-2-DUNKEL}}", akzent2Dunkel, StringComparison.Ordinal);

    /// <summary>Das gemeinsame Skript der Seiten.</summary>
    public static string Skript => Lies("seite.js");

    private static string Lies(string name)
    {
        // The resource name is "AlnoTo.Markdown.Webseite." plus the file name. A missing
        // resource throws instead of giving an empty text.
        using var s = typeof(WebseitenBausteine).Assembly.GetManifestResourceStream("AlnoTo.Markdown.Webseite." + name)
            ?? throw new InvalidOperationException("Die Ressource " + name + " fehlt in AlnoTo.Markdown.");
        // The resource is read anew as UTF-8 on every call, so each access to Skript reads it
        // again.
        using var dat = new StreamReader(s, Encoding.UTF8);
        return dat.ReadToEnd();
    }
}
