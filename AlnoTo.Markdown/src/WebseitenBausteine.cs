using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using AlnoTo.Markdown;

namespace AlnoTo.Markdown
{
    /// <summary>
    /// Die Teilstücke einer Standardwebseite: Kopf, Seitenrahmen, Quelltext, Karten,
    /// Stil und Skript.
    /// </summary>
    public static class WebseitenBausteine
    {
        /// <summary>
        /// Der Kopfteil der Standardwebseite — danach schreibt der Aufrufer den Inhaltsteil.
        /// </summary>
        public static string Kopf(string titel, string text)
        {
            // Title and description are escaped because both end up inside markup, the description
            // inside a double-quoted attribute.
            return $"<html><head><title>{MarkdownWebseite.Maskiere(titel)}</title>" +
                $"<meta name=\"Description\" content=\"{MarkdownWebseite.Maskiere(text)}\">" +
                "<link rel=\"stylesheet\" type=\"text/css\" href=\"/main.css\"></head>";
        }

        /// <summary>
        /// Eine einfache Standardseite aus dem Kopf und dem fertigen Html-Inhalt.
        /// </summary>
        public static string Textseite(string titel, string beschreibung, string html)
        {
            return Kopf(titel, beschreibung) + "<div class=\"seite\"><main class=\"seite\">" + html + "</main></div>";
        }

        /// <summary>
        /// Eine Handbuchseite: Kopf, die Navigation über alle Handbuchseiten, der umgewandelte
        /// Inhalt und, falls vorhanden, die Inhaltsübersicht der Abschnitte.
        /// </summary>
        /// <param name="name">Der Name der eigenen Seite in der Navigation.</param>
        /// <param name="titel">Der Titel der Seite.</param>
        /// <param name="beschreibung">Die Beschreibung der Seite.</param>
        /// <param name="seite">Das Ergebnis aus <see cref="MarkdownWebseite.Umsetze"/>.</param>
        /// <param name="handbuch">Die Namen und Titel aller Handbuchseiten.</param>
        public static string Handbuchseite(string name, string titel,
            string beschreibung, Markdownseite seite,
            IEnumerable<(string Name, string Titel)> handbuch)
        {
            ArgumentNullException.ThrowIfNull(seite);
            ArgumentNullException.ThrowIfNull(handbuch);
            StringBuilder sb = new StringBuilder(Kopf(titel, beschreibung));
            // The header class and the contents nav below both depend on Abschnitte being empty;
            // keep the two conditions in step.
            sb.Append(@"<div class=""seite""><header")
                .Append(seite.Abschnitte.Count == 0 ? @" class=""ohne-abschnitte""" : "")
                .Append("></header>");
            sb.Append(@"<main class=""seite""><nav class=""handbuch"" aria-label=""Handbuch"">");
            foreach (var (programm, rahmenname) in handbuch)
            {
                // Ordinal string equality with name decides which entry is marked as the current
                // page.
                sb.Append(@"<a href=""").Append(programm)
                    .Append(@".html""")
                    .Append(programm == name ? @" aria-current=""page""" : "")
                    .Append(">").Append(MarkdownWebseite.Maskiere(rahmenname))
                    .Append("</a>");
            }
            sb.Append(@"</nav><article class=""handbuchtext"">").Append(seite.Html).Append("</article>");
            if (seite.Abschnitte.Count > 0)
            {
                sb.Append(@"<nav class=""inhalt"" aria-label=""Inhaltsübersicht""><details class=""inhalt-baum"" open>" +
                    "<summary>Inhaltsübersicht</summary>");
                foreach (var (anker, text) in seite.Abschnitte)
                {
                    // A fresh converter without Doku renders the section titles, so docs/
                    // references in headings appear as plain code in the index. Anchors come from
                    // Anker and contain only a-z, 0-9 and '-', so they need no escaping.
                    sb.Append("<a href=\"#").Append(anker).Append("\">")
                        .Append(new MarkdownWebseite().Inline(text))
                        .Append("</a>");
                }
                sb.Append("</details></nav>");
            }
            sb.Append(@"</main></div>");
            return sb.ToString();
        }

        /// <summary>
        /// Ein gefärbter Quelltextblock.
        /// </summary>
        public static string Code(string sprache, string titel, string code)
        {
            var sb = new StringBuilder("<pre class=\"quelltext\"><code data-lang=\"");
            sb.Append(MarkdownWebseite.Maskiere(titel)).Append("\" data-language=\"")
              .Append(sprache).Append("\">");
            // sprache goes to Faerbung unchanged, without the alias mapping Umsetze applies to
            // fence text.
            Faerbung.Schreibe(sprache, code, sb);
            return sb.Append("</code></pre>").ToString();
        }

        /// <summary>
        /// Eine Hinweiskarte mit Symbol, Titel und Text.
        /// </summary>
        public static string Karte(string symbol, string titel, string text)
        {
            return $@"<section class=""karte zu-kopieren""><span aria-hidden=""true"">{symbol}</span>" +
                $@"<div><h2>{titel}</h2><p>{text}</p></div></section>";
        }

        /// <summary>
        /// Ein Bild mit dem angegebenen Pfad.
        /// </summary>
        public static string Svg(string pfad)
        {
            return "<img src=\"" + pfad + "\" alt=\"\" draggable=\"false\">";
        }

        /// <summary>
        /// Das main.css der Standardseite mit den eingesetzten Akzentfarben.
        /// </summary>
        public static string Stil(string akzent, string akzent2,
            string akzentDunkel, string akzent2Dunkel)
        {
            // Each placeholder is an exact colour literal in the embedded main.css, and every
            // occurrence is replaced in order. A value inserted earlier that equals a later
            // literal gets replaced again, and a literal missing from the file is silently left
            // unreplaced.
            return Textblock("main.css")
                .Replace("rgb(205, 164, 125)", akzent, StringComparison.Ordinal)
                .Replace("hsl(24, 78%, 28%)", akzent2, StringComparison.Ordinal)
                .Replace("#7f5535", akzentDunkel, StringComparison.Ordinal)
                .Replace("#d6a076", akzent2Dunkel, StringComparison.Ordinal);
        }

        /// <summary>
        /// Das Skript der Standardseite.
        /// </summary>
        public static string Skript => Textblock("seite.js");

        /// <summary>
        /// Liest einen eingebetteten Baustein als UTF-8-Text.
        /// </summary>
        private static string Textblock(string name)
        {
            using Stream strom = typeof(WebseitenBausteine).Assembly.GetManifestResourceStream(
                "AlnoTo.Markdown.Ressourcen." + name)
                ?? throw new InvalidOperationException("Baustein fehlt: " + name + ".");
            using StreamReader text = new StreamReader(strom, Encoding.UTF8);
            // The resource name is "AlnoTo.Markdown.Ressourcen." plus name; a missing
            // resource throws InvalidOperationException. Skript calls this on every access.
            return text.ReadToEnd();
        }
    }
}
