using System.Text.RegularExpressions;

namespace AlnoTo.Markdown;

/// <summary>
/// Ein kleiner, abhängigkeitsfreier Markdown-Umsetzer für die Documentation-Website.
///
/// Er beherrscht genau das, was für die Webseiten dieser Ablaufumgebung gebraucht wird: Absätze
/// mit **fettem** Text, Verweisen und `Textelementen`, bis zu sechs Überschriftenebenen,
/// geschachtelte Listen (punktiert und nummeriert), Tabellen und eingezäunte Quelltexte
/// (die gefärbt werden). Bewusst nicht behandelt bleiben Bilder im Markdown-Sinne und
/// eingebettetes HTML.
/// </summary>
public sealed partial class MarkdownWebseite
{
    /// <summary>Die Tiefe, von der ab verschachtelte Blöcke als einfacher Text erscheinen.</summary>
    public const int MaxTiefe = 8;

    private string? _titel;
    private readonly List<(string Anker, string Text)> _abschnitte = new();
    private readonly Dictionary<string, int> _anker = new(StringComparer.Ordinal);

    /// <summary>Wandelt den Namen einer Handbuchseite in das Ziel ihres Verweises.</summary>
    public Func<string, string>? Doku { get; init; }

    /// <summary>Ein auflistender Punkt: Einzug, Marke (<c>-</c>, <c>*</c> oder Zahl mit Punkt) und Text.</summary>
    [GeneratedRegex(@"^(\s*)([-*]|\d{1,9}\.)\s+(.*)$")]
    private static partial Regex Listenpunkt();

    /// <summary>Die Trennzeile einer Tabelle, etwa <c>| --- | ---:|</c>.</summary>
    [GeneratedRegex(@"^\|?\s*:?-{1,}:?\s*(\|\s*:?-{1,}:?\s*)*\|?\s*$")]
    private static partial Regex Tabellentrenner();

    /// <summary>Ein Verweis auf eine allgemeine Seite der Website.</summary>
    [GeneratedRegex(@"^docs/([a-z0-9-]{1,64})\.md$")]
    private static partial Regex Dokuverweis();

    /// <summary>Bildet einen Markdown-Text auf HTML ab und zieht Titel sowie Abschnitte heraus.</summary>
    public Markdownseite Umsetze(string text)
    {
        // The title, section list and anchor counters live on the instance and are cleared on each
        // call. One instance therefore converts one text at a time, and a page's anchors never get
        // counter suffixes because of an earlier page's headings.
        _titel = null;
        _abschnitte.Clear();
        _anker.Clear();
        // CRLF and lone CR are both turned into LF so that Split sees every line end. A null text
        // gives an empty page with no title.
        var zeilen = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var html = new System.Text.StringBuilder();
        Bloecke(zeilen, 0, zeilen.Length, html, 0);
        return new Markdownseite(_titel, html.ToString(), _abschnitte.ToArray());
    }

    /// <summary>Ob eine Zeile nur aus Leerraum besteht.</summary>
    private static bool Leer(string z) => z.Trim().Length == 0;

    /// <summary>Die Zahl der führenden Leerzeichen einer Zeile.</summary>
    private static int Einzug(string z)
    {
        int i = 0;
        while (i < z.Length && z[i] == ' ') i++;
        return i;
    }

    /// <summary>Die Ebene einer Überschrift, 0 wenn die Zeile keine ist: ein bis sechs # und dann ein Leerzeichen.</summary>
    private static int Ebene(string z)
    {
        int i = 0;
        while (i < z.Length && z[i] == '#') i++;
        // The hashes must be followed by a space. "### A" gives 3, while "##A", a bare "#" and
        // seven hashes all give 0.
        return i >= 1 && i <= 6 && i < z.Length && z[i] == ' ' ? i : 0;
    }

    /// <summary>
    /// Ob bei Zeile <paramref name="i"/> ein neuer Block beginnt; Absätze enden an ihm. Das sind
    /// Quelltexte, Überschriften, Listen und Tabellen.
    /// </summary>
    private static bool BeginntBlock(string[] z, int i, int bis) =>
        z[i].TrimStart().StartsWith("```", StringComparison.Ordinal)
        || Ebene(z[i].TrimStart()) > 0
        || Listenpunkt().IsMatch(z[i])
        || z[i].TrimStart().StartsWith('|') && i + 1 < bis && Tabellentrenner().IsMatch(z[i + 1].Trim());

    /// <summary>Untersucht die Zeilen <paramref name="von"/> bis <paramref name="bis"/> Blockweise und schreibt das HTML.</summary>
    private void Bloecke(string[] z, int von, int bis, System.Text.StringBuilder html, int tiefe)
    {
        int i = von;
        while (i < bis)
        {
            var zeile = z[i]; var braun = zeile.TrimStart();
            if (Leer(zeile)) { i++; continue; }

            if (braun.StartsWith("```", StringComparison.Ordinal))
            {
                // With no language after the fence, no data-sprache is written, but the code is
                // still coloured as "text".
                var sprache = braun[3..].Trim();
                int ende = i + 1;
                var code = new System.Text.StringBuilder();
                // A fence that is never closed runs to the end of the range. Math.Min below then
                // skips the closing fence when there is one and stops at bis when there is not.
                while (ende < bis && !z[ende].TrimStart().StartsWith("```", StringComparison.Ordinal))
                {
                    if (code.Length > 0) code.Append('\n');
                    code.Append(z[ende]);
                    ende++;
                }
                html.Append(sprache.Length > 0 ? $"<pre class=\"code\" data-sprache=\"{Maskiere(Sprache(sprache))}\"><code>" : "<pre class=\"code\"><code>");
                // Trailing empty lines inside the fence are dropped here.
                Faerbung.Schreibe(Sprache(sprache), code.ToString().TrimEnd('\n'), html);
                html.Append("</code></pre>\n");
                i = Math.Min(ende + 1, bis);
                continue;
            }

            int ueberschrift = Ebene(braun);
            if (ueberschrift > 0)
            {
                // Closing hashes preceded by a space are removed: "## Titel ##" gives "Titel". The
                // second Trim removes the space that stood before them.
                var titel = braun[(ueberschrift + 1)..].Trim();
                var ohneSchluss = titel.TrimEnd('#');
                if (ohneSchluss.Length == 0 || char.IsWhiteSpace(ohneSchluss[^1])) titel = ohneSchluss.Trim();
                // Only the first level-1 heading becomes the title, and it writes no HTML. Any
                // later level-1 heading is written as h2. Only h2 headings enter the section list.
                if (ueberschrift == 1 && _titel is null)
                    _titel = titel;
                else
                {
                    int stufe = Math.Max(2, ueberschrift);
                    var anker = Anker(titel);
                    if (stufe == 2) _abschnitte.Add((anker, titel));
                    html.Append($"<h{stufe} id=\"{anker}\">").Append(Inline(titel)).Append($"</h{stufe}>\n");
                }
                i++;
                continue;
            }

            // A line starting with '|' only opens a table when a separator line follows at once.
            // Otherwise it is treated as paragraph text.
            if (braun.StartsWith('|') && i + 1 < bis && Tabellentrenner().IsMatch(z[i + 1].Trim()))
            {
                i = Tabelle(z, i, bis, html);
                continue;
            }

            // The untrimmed line is matched so that group 1 keeps the indentation that separates
            // nesting levels.
            var listenpunkt = Listenpunkt().Match(zeile);
            if (listenpunkt.Success)
            {
                i = Liste(z, i, bis, html, tiefe, Einzug(zeile), char.IsDigit(listenpunkt.Groups[2].Value[0]));
                continue;
            }

            // Ein Absatz geht bis zur nächsten Leerzeile oder einem neuen Block.
            int stop = i + 1;
            while (stop < bis && !Leer(z[stop]) && !BeginntBlock(z, stop, bis)) stop++;
            var inhalt = new System.Text.StringBuilder();
            for (int k = i; k < stop; k++)
            {
                if (k > i) inhalt.Append('\n');
                inhalt.Append(z[k].Trim());
            }
            html.Append("<p>").Append(Inline(inhalt.ToString())).Append("</p>\n");
            i = stop;
            continue;
        }
    }

    /// <summary>Schreibt eine punktierte oder nummerierte Liste, die hier beginnt, und mitsamt ihren Unterpunkten.</summary>
    private int Liste(string[] z, int i, int bis, System.Text.StringBuilder html, int tiefe, int einzug, bool nummeriert)
    {
        var art = nummeriert ? "ol" : "ul";
        html.Append('<').Append(art);
        if (nummeriert)
        {
            // Beginnt die Liste nicht bei eins, wird der Anfang ausgedrückt.
            var kopf = Listenpunkt().Match(z[i]);
            // "3. foo" gives start="3". A list starting at 1 writes no attribute.
            if (kopf.Success && int.TryParse(kopf.Groups[2].Value.TrimEnd('.'), out var start) && start != 1)
                html.Append(" start=\"").Append(start).Append('"');
        }
        html.Append(">\n");
        while (i < bis)
        {
            var punkt = Listenpunkt().Match(z[i]);
            // A different indentation or marker kind ends this list. "- a" followed by "1. b"
            // gives two separate lists.
            if (!punkt.Success || Einzug(z[i]) != einzug || char.IsDigit(punkt.Groups[2].Value[0]) != nummeriert)
                break;
            // Text of the item must be indented past its marker. "- x" at indent 0 gives 2, and
            // "10. x" at indent 2 gives 2+3+1 = 6.
            int inhaltseinzug = einzug + punkt.Groups[2].Length + 1;
            // Der fortgesetzte Text dieses Punktes wird gesammelt.
            int ende = i + 1;
            while (ende < bis)
            {
                if (Leer(z[ende]))
                {
                    // Eine Leerzeile beendet den Punkt nur, wenn danach kein weiterer eingezogener Block folgt.
                    int weiter = ende + 1;
                    while (weiter < bis && Leer(z[weiter])) weiter++;
                    // Blank lines belong to the item only when an indented line follows them.
                    // Trailing blank lines are left for the caller.
                    if (weiter >= bis || Einzug(z[weiter]) < inhaltseinzug) break;
                    ende = weiter;
                    continue;
                }
                if (Einzug(z[ende]) < inhaltseinzug) break;
                ende++;
            }
            html.Append("<li>");
            var text = new System.Text.StringBuilder(punkt.Groups[3].Value.Trim());
            int zeilenende = i + 1;
            // Lines directly after the marker line join the item's own text. A blank line, a
            // nested item or a fence ends this and starts the nested part.
            while (zeilenende < ende && !Leer(z[zeilenende]) && !Listenpunkt().IsMatch(z[zeilenende]) && !z[zeilenende].TrimStart().StartsWith("```", StringComparison.Ordinal))
            { text.Append('\n').Append(z[zeilenende].Trim()); zeilenende++; }
            html.Append(Inline(text.ToString()));
            if (zeilenende < ende)
            {
                // Der Rest des Punktes wird eingezogen umgebaut und rekursiv untersucht.
                var unter = new string[ende - zeilenende];
                for (int k = 0; k < unter.Length; k++)
                    unter[k] = z[zeilenende + k].Length >= inhaltseinzug ? z[zeilenende + k][inhaltseinzug..] : z[zeilenende + k].TrimStart();
                html.Append('\n');
                // Recursion stops at MaxTiefe. Deeper content is escaped and joined into a single
                // paragraph with no formatting.
                if (tiefe + 1 < MaxTiefe) Bloecke(unter, 0, unter.Length, html, tiefe + 1);
                else html.Append("<p>").Append(Maskiere(string.Join(" ", unter).Trim())).Append("</p>\n");
            }
            html.Append("</li>\n");
            i = ende;
            // Eine Liste geht über eine einzelne Leerzeile zwischen ihren Punkten hinweg weiter.
            while (i < bis && Leer(z[i]) && i + 1 < bis)
            {
                var nach = Listenpunkt().Match(z[i + 1]);
                if (!nach.Success || Einzug(z[i + 1]) != einzug || char.IsDigit(nach.Groups[2].Value[0]) != nummeriert) break;
                i++;
            }
        }
        html.Append("</").Append(art).Append(">\n");
        return i;
    }

    /// <summary>Schreibt eine Tabelle, deren Kopf hier beginnt: der Kopf, die Trennzeile und die Zeilen danach.</summary>
    private int Tabelle(string[] z, int i, int bis, System.Text.StringBuilder html)
    {
        html.Append("<div class=\"tabelle\"><table>\n<thead><tr>");
        foreach (var zelle in Zellen(z[i])) html.Append("<th>").Append(Inline(zelle)).Append("</th>");
        html.Append("</tr></thead>\n<tbody>\n");
        // Skips the header and separator lines. Body rows end at the first line not starting with
        // '|', and each row writes as many cells as it has, whatever the header count.
        i += 2;
        while (i < bis && z[i].TrimStart().StartsWith('|'))
        {
            html.Append("<tr>");
            foreach (var zelle in Zellen(z[i])) html.Append("<td>").Append(Inline(zelle)).Append("</td>");
            html.Append("</tr>\n");
            i++;
        }
        html.Append("</tbody>\n</table></div>\n");
        return i;
    }

    /// <summary>Die Zellen einer Tabellenzeile; ein senkrechter Strich trennt sie und ein <c>\|</c> bleibt ein Teil der Zelle.</summary>
    private static List<string> Zellen(string zeile)
    {
        var z = zeile.Trim();
        if (z.StartsWith('|')) z = z[1..];
        // A trailing "\|" is cell content, not the closing border.
        if (z.EndsWith('|') && !z.EndsWith("\\|", StringComparison.Ordinal)) z = z[..^1];
        var zellen = new List<string>();
        var zelle = new System.Text.StringBuilder();
        for (int i = 0; i < z.Length; i++)
        {
            // "\|" stays two characters here, and Inline later writes it as '|'. "| a \| b | c |"
            // gives ["a \| b", "c"].
            if (z[i] == '\\' && i + 1 < z.Length && z[i + 1] == '|') { zelle.Append("\\|"); i++; }
            else if (z[i] == '|') { zellen.Add(zelle.ToString().Trim()); zelle.Clear(); }
            else zelle.Append(z[i]);
        }
        zellen.Add(zelle.ToString().Trim());
        return zellen;
    }

    /// <summary>Bildet die Sprachangabe eines eingezäunten Quelltextes auf den Namen seiner Färbung ab.</summary>
    private static string Sprache(string s) => s.ToLowerInvariant() switch
    {
        "xml" or "kxaml" or "xaml" or "html" => "xml",
        "csharp" or "cs" or "c#" => "csharp",
        "shell" or "bash" or "sh" or "powershell" => "bash",
        "json" => "json",
        _ => "text"
    };

    /// <summary>Eine Überschrift als Anker: Kleinbuchstaben ohne Sonderzeichen und mit Bindestrichen. Kehrt ein Name wieder, bekommt er eine Durchzählung, damit er eindeutig bleibt.</summary>
    private string Anker(string text)
    {
        var anker = new System.Text.StringBuilder();
        foreach (var c in text.ToLowerInvariant())
        {
            // The text is already lower-cased, so 'Ä' also becomes "ae". Other characters that are
            // not ASCII letters or digits collapse into a single hyphen.
            if (c is 'ä') anker.Append("ae");
            else if (c is 'ö') anker.Append("oe");
            else if (c is 'ü') anker.Append("ue");
            else if (c is 'ß') anker.Append("ss");
            else if (char.IsAsciiLetterOrDigit(c)) anker.Append(c);
            else if (anker.Length > 0 && anker[^1] != '-') anker.Append('-');
        }
        var ziel = anker.ToString().Trim('-');
        if (ziel.Length == 0) ziel = "abschnitt";
        if (ziel.Length > 64) ziel = ziel[..64].TrimEnd('-');
        // Repeated anchors are numbered: three headings "Beispiel" give "beispiel", "beispiel-2"
        // and "beispiel-3".
        int zaehl = _anker.TryGetValue(ziel, out var vorher) ? vorher + 1 : 1;
        while (zaehl > 1 && _anker.ContainsKey($"{ziel}-{zaehl}")) zaehl++;
        _anker[ziel] = zaehl;
        if (zaehl > 1) _anker[$"{ziel}-{zaehl}"] = 1;
        return zaehl == 1 ? ziel : $"{ziel}-{zaehl}";
    }

    /// <summary>
    /// Setzt Inline-Markdown auf Überschriften, Absätzen oder Tabellenzellen auseinander.
    /// Unterstützt `code`, **fett** und [Text](Ziel).
    /// </summary>
    public string Inline(string text)
    {
        var html = new System.Text.StringBuilder(text.Length + 16);
        Inline(text, html, 0);
        return html.ToString();
    }

    /// <summary>Innere Untersuchung eines Abschnitts oder Absatzes nach Inline-Formatierung. Code bleibt stets als Text erhalten.</summary>
    private void Inline(string t, System.Text.StringBuilder html, int tiefe)
    {
        int i = 0;
        while (i < t.Length)
        {
            char c = t[i];

            // Maskierung: \*, \` und \[ schreiben das Zeichen selbst, ohne Formatierung beziehungsweise ohne Verweis.
            if (c == '\\' && i + 1 < t.Length && t[i + 1] is '*' or '`' or '[' or ']' or '\\' or '|')
            {
                html.Append(Maskiere(t[i + 1].ToString()));
                i += 2;
                continue;
            }

            // Ein `code` bleibt Text; zeigt er auf eine Handbuchseite, wird er zum Verweis auf sie.
            if (c == '`' && t.IndexOf('`', i + 1) is int codeEnde && codeEnde > 0)
            {
                var code = t[(i + 1)..codeEnde];
                var codeHtml = "<code>" + Maskiere(code) + "</code>";
                // The whole span must be exactly "docs/name.md", and Doku must return a target.
                // Otherwise it stays plain code.
                var variable = Dokuverweis().Match(code);
                if (variable.Success && Doku?.Invoke(variable.Groups[1].Value) is { } ziel)
                    codeHtml = $"<a href=\"{Maskiere(ziel)}\">{codeHtml}</a>";
                html.Append(codeHtml);
                i = codeEnde + 1;
                continue;
            }

            // Zwei Sternchen rahmen einen fetten Textabschnitt; folgt ihnen ein Leerzeichen, bleiben sie Text.
            if (c == '*' && i + 1 < t.Length && t[i + 1] == '*' && i + 2 < t.Length && t[i + 2] != ' ' && tiefe < 4
                && t.IndexOf("**", i + 2, StringComparison.Ordinal) is int fettEnde && fettEnde > i + 2)
            {
                html.Append("<strong>");
                Inline(t[(i + 2)..fettEnde], html, tiefe + 1);
                html.Append("</strong>");
                i = fettEnde + 2;
                continue;
            }

            // Ein Verweis [Text](Ziel); unsichere Ziele bleiben Text.
            if (c == '[' && tiefe < 4 && t.IndexOf("](", i + 1, StringComparison.Ordinal) is int mitte && mitte > 0
                && t.IndexOf(')', mitte + 2) is int verweisEnde && verweisEnde > 0
                && !t[(i + 1)..mitte].Contains('['))
            {
                var ziel = t[(mitte + 2)..verweisEnde].Trim();
                if (SichererVerweis(ziel))
                {
                    html.Append("<a href=\"").Append(Maskiere(ziel)).Append("\">");
                    Inline(t[(i + 1)..mitte], html, tiefe + 1);
                    html.Append("</a>");
                    i = verweisEnde + 1;
                    continue;
                }
            }

            html.Append(Maskiere(c.ToString()));
            i += 1;
        }
    }

    /// <summary>Ob ein Verweisziel unbedenklich ist: nicht leer, nicht zu lang, ohne Leerraum und ohne ein gefährliches Schema wie javascript:.</summary>
    private static bool SichererVerweis(string ziel)
    {
        // "docs/a.html" and "a/b:c" pass. "data:x" fails because its colon comes before any '/',
        // '?' or '#'.
        if (ziel.Length is > 2048 or 0 || ziel.Any(char.IsWhiteSpace)) return false;
        if (ziel.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || ziel.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || ziel.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            return true;
        // Ohne Angabe eines erlaubten Schemas sind nur relative Ziele erlaubt, bei denen ein Doppelpunkt erst nach /, ? oder # steht.
        int doppelpunkt = ziel.IndexOf(':');
        int schluss = ziel.IndexOfAny(['/', '?', '#']);
        return doppelpunkt < 0 || schluss >= 0 && schluss < doppelpunkt;
    }

    /// <summary>
    /// Only &amp;, &lt;, &gt; and " are escaped, which covers text and double-quoted attributes,
    /// the only attribute form written here.
    /// </summary>
    public static string Maskiere(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (var c in s)
        {
            sb.Append(c switch
            {
                '&' => "&amp;",
                '<' => "&lt;",
                '>' => "&gt;",
                '"' => "&quot;",
                _ => c.ToString()
            });
        }
        return sb.ToString();
    }
}
