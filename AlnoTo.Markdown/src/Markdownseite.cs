/*
 * Turns Markdown text into an HTML fragment plus its title and its list of level-two sections,
 * returned as a Markdownseite record. Umsetze clears the per-instance state, splits the text into
 * lines and hands them to UmsetzeBlöcke. UmsetzeBlöcke walks the lines and sends each block to
 * code-fence, heading, table, list or paragraph handling. Lists feed their indented content back
 * into UmsetzeBlöcke one level deeper. All running text passes through Inline, which handles code
 * spans, bold and links and escapes everything else via Maskiere. Title, sections and anchor
 * counts live in fields that fill up during a call and are cleared at its start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace AlnoTo.Markdown
{
    /// <summary>
    /// Das Ergebnis der Umwandlung einer Datei: der Titel aus der ersten
    /// <c>#</c>-Überschrift und der umgewandelte Inhalt - dieser ist dann als
    /// Inhaltsbereich einer Seite verwendbar.
    /// </summary>
    public sealed record Markdownseite(
        string? Titel,
        string Html,
        IReadOnlyList<(string Anker, string Titel)> Abschnitte);

    /// <summary>
    /// Wandelt Markdown-Inhaltsdateien in Html-Fragmente um. Abgedeckt wird der
    /// Alltags-Umfang: Überschriften, Absätze, Aufzählungen, Tabellen, Quelltextblöcke,
    /// Inline-Code, Fett und Links. Freier Html-Einsatz wird maskiert, nicht weitergereicht.
    /// </summary>
    public sealed partial class MarkdownWebseite
    {
        public const int MaxTiefe = 8;

        /// <summary>
        /// Matches a list item line. Group 1 is the leading whitespace, group 2 the marker ('-',
        /// '*' or up to nine digits plus a dot) and group 3 the item text. Whitespace must follow
        /// the marker, so a line starting with '**fett**' is not an item. Example: '  3. Foo' gives
        /// '3.' and 'Foo'.
        /// </summary>
        [GeneratedRegex(@"^(\s*)([-*]|\d{1,9}\.)\s+(.*)$")]
        private static partial Regex Listenpunkt();

        /// <summary>
        /// Matches a table separator row after callers have trimmed it, with or without outer pipes
        /// and with optional alignment colons, e.g. '|:---|---:|' or '--- | ---'. It is only tested
        /// on the line right after one that starts with '|'.
        /// </summary>
        [GeneratedRegex(@"^\|?\s*:?-{1,}:?\s*(\|\s*:?-{1,}:?\s*)*\|?\s*$")]
        private static partial Regex Trennzeile();

        /// <summary>
        /// Recognises an inline code span naming a documentation file such as
        /// 'docs/erste-schritte.md'. Group 1 is the name without folder and extension: lowercase
        /// letters, digits and hyphens, at most 64 of them.
        /// </summary>
        [GeneratedRegex(@"^docs/([a-z0-9-]{1,64})\.md$")]
        private static partial Regex Dokuverweis();

        /// <summary>Die Abschnitte der <c>##</c>-Ebene, in der Reihenfolge der Überschriften.</summary>
        private readonly List<(string Anker, string Titel)> _abschnitte = [];

        /// <summary>Zählt die vergebenen Anker, damit jeder eindeutig bleibt.</summary>
        private readonly Dictionary<string, int> _anker = new(StringComparer.Ordinal);
        /// <summary>
        /// Maps such a document name to an href. When this is unset or returns null, the code span
        /// stays an unlinked &lt;code&gt; element. A returned href is escaped before it is written.
        /// </summary>
        public Func<string, string?>? Doku { get; init; }

        public Markdownseite Umsetze(string text)
        {
            // Clearing first keeps the title, sections and anchor numbering of an earlier call on
            // the same instance out of this document.
            _titel = null;
            _abschnitte.Clear();
            _anker.Clear();

            // CRLF is replaced before a lone CR, so a Windows line break does not become two
            // lines. A null text becomes one empty line and so an empty Html.
            string[] zeilen = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

            StringBuilder ausgabe = new StringBuilder();

            UmsetzeBlöcke(zeilen, 0, zeilen.Length, ausgabe, 0);

            // The spread copies the sections into a new list, so the returned record is unaffected
            // when the next call clears _abschnitte.
            return new Markdownseite(_titel, ausgabe.ToString(), [.. _abschnitte]);

        }

        private static bool IstLeer(string zeile) => zeile.Trim().Length == 0;

        /// <summary>
        /// Counts only leading spaces. A tab-indented line has indent 0, which decides list
        /// nesting.
        /// </summary>
        private static int Einzug(string zeile)
        {
            int i = 0;
            while (i < zeile.Length && zeile[i] == ' ') i++;
            return i;
        }

        /// <summary>Die Ebene einer ``#``-Überschriftenzeile (1 bis 6), sonst 0.</summary>
        private static int Überschriftenebene(string zeile)
        {
            // The line needs one to six '#' followed by a space. '## Setup' gives 2, while
            // '#Setup', a lone '#' and '####### x' give 0 and stay normal text.
            int ebene = 0;
            while (ebene < zeile.Length && zeile[ebene] == '#') ebene++;
            return ebene >= 1 && ebene <= 6 && ebene < zeile.Length && zeile[ebene] == ' '
                ? ebene
                : 0;
        }

        private static bool BeginntBlock(string[] z, int i, int gesamt)
        {
            string zeile = z[i];
            // Mirrors the block tests of UmsetzeBlöcke so that a paragraph stops at the first line
            // that would open a fence, heading, list item or table. A table only counts if the
            // next line is a separator row.
            return zeile.TrimStart().StartsWith("```", StringComparison.Ordinal)
                || Überschriftenebene(zeile.TrimStart()) > 0
                || Listenpunkt().IsMatch(zeile)
                || zeile.TrimStart().StartsWith('|') && i + 1 < gesamt && Trennzeile().IsMatch(z[i + 1].Trim());
        }

        /// <summary>
        /// Converts lines from start up to, but not including, ende and appends the HTML to a.
        /// tiefe is only passed on to list handling. Blank lines between blocks produce no output.
        /// </summary>
        private void UmsetzeBlöcke(string[] z, int start, int ende, StringBuilder a, int tiefe)
        {
            int i = start;
            while (i < ende)
            {
                string zeile = z[i];
                string ohneEinzug = zeile.TrimStart();

                if (IstLeer(zeile))
                {
                    i++;
                    continue;
                }

                // Quelltextblock: die Sprachkennung nach den öffnenden ``` bestimmt die Färbung.
                if (ohneEinzug.StartsWith("```", StringComparison.Ordinal))
                {
                    string sprache = ohneEinzug[3..].Trim();
                    int j = i + 1;
                    StringBuilder kern = new();
                    // Collects the body up to the next line starting with ``` or up to ende. A
                    // fence that is never closed takes all remaining lines.
                    while (j < ende && !z[j].TrimStart().StartsWith("```", StringComparison.Ordinal))
                    {
                        if (kern.Length > 0) kern.Append('\n');
                        kern.Append(z[j]);
                        j++;
                    }
                    // The attribute holds the canonical name from Sprache, not the raw fence text,
                    // and is omitted for a bare fence. Faerbung.Schreibe still receives
                    // 'plaintext' in that case.
                    a.Append(sprache.Length > 0
                        ? "<pre class=\"quelltext\"><code data-lang=\"" + Maskiere(Sprache(sprache)) + "\">"
                        : "<pre class=\"quelltext\"><code>");
                    Faerbung.Schreibe(Sprache(sprache), kern.ToString().TrimEnd('\n'), a);
                    a.Append("</code></pre>");
                    // Skips the closing fence line. Without one, j equals ende and Math.Min keeps
                    // the index inside the range.
                    i = Math.Min(j + 1, ende);
                    continue;
                }

                // Überschrift (bis Ebene 6); die erste der Ebene 1 wird zum Titel
                int ebene = Überschriftenebene(ohneEinzug);
                if (ebene > 0)
                {
                    // Drops the hashes and the space, then any closing hashes: '## Setup ##' gives
                    // 'Setup'.
                    string text = ohneEinzug[(ebene + 1)..].Trim().TrimEnd('#').Trim();
                    // Only the first level-one heading becomes the title. It produces no HTML and
                    // uses no anchor.
                    if (ebene == 1 && _titel is null)
                    {
                        _titel = text;
                    }
                    else
                    {
                        // Later level-one headings are written as h2 and so also enter the section
                        // list. Levels 3 to 6 keep their level and get an anchor but no list
                        // entry.
                        int tiefer = Math.Max(2, ebene);
                        string anker = Anker(text);
                        if (tiefer == 2) _abschnitte.Add((anker, text));
                        // The anchor is appended unescaped because Anker yields only ASCII
                        // letters, digits and hyphens. The heading text goes through Inline.
                        a.Append("<h").Append(tiefer).Append(" id=\"").Append(anker).Append("\">")
                            .Append(Inline(text)).Append("</h").Append(tiefer).Append('>');
                    }

                    i++;
                    continue;
                }

                // Tabelle
                if (ohneEinzug.StartsWith('|') && i + 1 < ende && Trennzeile().IsMatch(z[i + 1].Trim()))
                {
                    i = UmsetzeTabelle(z, i, ende, a);
                    continue;
                }

                // Aufzählung (auch geordnet)
                Match listenKopf = Listenpunkt().Match(zeile);
                if (listenKopf.Success)
                {
                    // A digit as the marker's first character means an ordered list. The call
                    // returns the first line it did not consume.
                    i = UmsetzeAufzählung(z, i, ende, a, tiefe, Einzug(zeile), char.IsDigit(listenKopf.Groups[2].Value[0]));
                    continue;
                }

                // Absatz -- endet an Blockgrenzen
                int ende3 = i + 1;
                // A paragraph runs until a blank line or a line that opens another block. Its
                // lines are trimmed and joined with newlines before inline conversion.
                while (ende3 < ende && !IstLeer(z[ende3]) && !BeginntBlock(z, ende3, ende))
                {
                    ende3++;
                }
                StringBuilder absatz = new StringBuilder();
                for (int j = i; j < ende3; j++)
                {
                    if (j > i) absatz.Append('\n');
                    absatz.Append(z[j].Trim());
                }
                a.Append("<p>").Append(Inline(absatz.ToString())).Append("</p>");
                i = ende3;
            }
        }

        /// <summary>
        /// Setzt eine Aufzählung ab der Zeile <paramref name="start"/> um; alle Punkte mit derselben
        /// Einrückung gehören hierher, ungeordnet als <c>ul</c>, durchgenummeriert als <c>ol</c>.
        /// Folgezeilen mit tieferem Einzug werden in den jeweiligen Punkt verschachtelt.
        /// </summary>
        private int UmsetzeAufzählung(string[] z, int start, int ende, StringBuilder a, int tiefe, int indent, bool geordnet)
        {
            string typ = geordnet ? "ol" : "ul";
            a.Append('<').Append(typ);
            if (geordnet)
            {
                Match anfang = Listenpunkt().Match(z[start]);
                // A start attribute is written only when the first number is not 1: '3. x' gives
                // start="3". The regex allows at most nine digits, and every such number fits an
                // int.
                if (anfang.Success && int.TryParse(anfang.Groups[2].Value.TrimEnd('.'), out int nummer) && nummer != 1)
                {
                    a.Append(" start=\"").Append(nummer).Append('"');
                }
            }
            a.Append('>');

            // Each pass writes one item. The loop ends at the first line that is not an item with
            // the same indent and kind. For example, '1.' after '-' at the same indent closes this
            // list, and the caller opens a new one.
            while (true)
            {
                if (start < ende)
                {
                    Match kopf = Listenpunkt().Match(z[start]);
                    if (kopf.Success && Einzug(z[start]) == indent && char.IsDigit(kopf.Groups[2].Value[0]) == geordnet)
                    {
                        // This is the item's content column: indent plus marker length plus one
                        // space. '- a' gives 2, and '10. x' indented by 2 gives 6. Following lines
                        // belong to the item while their indent reaches this column.
                        int fortsetzung = indent + kopf.Groups[2].Length + 1;
                        int z2 = start + 1;
                        while (z2 < ende)
                        {
                            if (IstLeer(z[z2]))
                            {
                                // Eine Leerzeile gehört nur dann zum Punkt, wenn danach noch eingerückte Inhalte folgen.
                                int ende2 = z2 + 1;
                                while (ende2 < ende && IstLeer(z[ende2])) ende2++;
                                if (ende2 >= ende || Einzug(z[ende2]) < fortsetzung) break;
                                z2 = ende2;
                            }
                            else if (Einzug(z[z2]) < fortsetzung) break;
                            else z2++;
                        }

                        a.Append("<li>");
                        // The item's first paragraph is the marker text plus the directly
                        // following lines up to a blank line, nested item or fence. It is rendered
                        // inline without a <p>.
                        StringBuilder erste = new StringBuilder(kopf.Groups[3].Value.Trim());
                        int fe = start + 1;
                        while (fe < z2 && !IstLeer(z[fe]) && !Listenpunkt().IsMatch(z[fe]) && !z[fe].TrimStart().StartsWith("```", StringComparison.Ordinal))
                        {
                            erste.Append('\n').Append(z[fe].Trim());
                            fe++;
                        }

                        a.Append(Inline(erste.ToString()));
                        if (fe < z2)
                        {
                            // The remaining lines are shifted left by the content column and
                            // converted as blocks. Every non-blank line here is indented by at
                            // least fortsetzung spaces, so Substring removes only spaces. Shorter,
                            // blank lines are trimmed instead.
                            string[] teil = new string[z2 - fe];
                            for (int s = 0; s < teil.Length; s++)
                            {
                                teil[s] = z[fe + s].Length >= fortsetzung ? z[fe + s].Substring(fortsetzung) : z[fe + s].TrimStart();
                            }

                            a.Append('\n');
                            // Recursion continues only while tiefe + 1 is below 8. A list reached
                            // at depth 7 writes its nested lines as one escaped paragraph, which
                            // bounds the call depth for deeply indented input.
                            if (tiefe + 1 < 8)
                            {
                                UmsetzeBlöcke(teil, 0, teil.Length, a, tiefe + 1);
                            }
                            else
                            {
                                a.Append("<p>").Append(Maskiere(string.Join("\n", teil).Trim())).Append("</p>");
                            }
                        }

                        a.Append("</li>");
                        start = z2;
                        // A single blank line is skipped when an item of the same indent and kind
                        // follows, so '- a', blank, '- b' stays one list. With two blank lines the
                        // loop stops, the list closes, and the caller starts a new list for '- b'.
                        while (start < ende && IstLeer(z[start]) && start + 1 < ende)
                        {
                            Match folge = Listenpunkt().Match(z[start + 1]);
                            if (!folge.Success || Einzug(z[start + 1]) != indent || char.IsDigit(folge.Groups[2].Value[0]) != geordnet) break;
                            start++;
                        }
                        continue;
                    }
                }

                break;
            }
            a.Append("</").Append(typ).Append('>');
            return start;
        }

        /// <summary>
        /// Entschlüsselt den Freitext hinter den öffnenden ``` zur Sprachkennung der
        /// Faerbung: eine geläufige Kurzform wird auf die kanonische Kennung gebracht, eine
        /// fremde bleibt als Reintext neutral.
        /// </summary>
        private static string Sprache(string erste)
        {
            // The comparison ignores case, so 'CSharp' and 'cs' both give 'cs'. An empty or
            // unknown text gives 'plaintext'.
            return erste.ToLowerInvariant() switch
            {
                "cs" or "csharp" => "cs",
                "sh" or "bash" => "sh",
                "pwsh" or "powershell" => "pwsh",
                "batch" or "cmd" or "bat" => "batch",
                _ => "plaintext"
            };
        }

        /// <summary>
        /// Übersetzt eine Überschrift in ihre Blockadresse: kleine Buchstaben, die deutschen
        /// Umlaute umgeschrieben, alles andere als Bindestrich.
        /// </summary>
        private string Anker(string titel)
        {
            // ASCII letters and digits are kept, and any run of other characters, non-ASCII
            // letters included, becomes one hyphen, never a leading one. 'Über uns & mehr!' builds
            // 'ueber-uns-mehr-', which is then trimmed to 'ueber-uns-mehr'.
            StringBuilder roh = new StringBuilder();
            string text = titel.ToLowerInvariant();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                string? umschrieben = c switch
                {
                    'ä' => "ae",
                    'ö' => "oe",
                    'ü' => "ue",
                    'ß' => "ss",
                    _ => null
                };

                if (umschrieben is not null)
                {
                    roh.Append(umschrieben);
                }
                else if (char.IsAsciiLetterOrDigit(c))
                {
                    roh.Append(c);
                }
                else if (roh.Length > 0 && roh[roh.Length - 1] != '-')
                {
                    roh.Append('-');
                }
            }

            string basis = roh.ToString().Trim('-');
            // A title without ASCII letters or digits, such as '!!!', falls back to 'abschnitt'.
            // Overlong slugs are cut to 64 characters, minus any trailing hyphen.
            if (basis.Length == 0) basis = "abschnitt";
            if (basis.Length > 64) basis = basis[..64].TrimEnd('-');

            // Dieselbe Blockadresse, aber mehrfach vorhanden: die Folgestellen erhalten
            // eine ``-2``-, ``-3``-...-Fortsetzung.
            int nächster = _anker.TryGetValue(basis, out int gezählt) ? gezählt + 1 : 1;
            while (nächster > 1 && _anker.ContainsKey($"{basis}-{nächster}")) nächster++;
            // The base stores the last number used, and each suffixed name is registered as well.
            // So after 'Setup 2', two 'Setup' headings get 'setup' and 'setup-3'. In the reverse
            // order, 'Setup 2' comes last and gets 'setup-2-2'.
            _anker[basis] = nächster;
            if (nächster > 1) _anker[$"{basis}-{nächster}"] = 1;
            return nächster == 1 ? basis : $"{basis}-{nächster}";
        }
        /// <summary>
        /// The line at start becomes the header row, the separator is skipped, and each following
        /// line starting with '|' becomes a body row. Alignment colons are not used, and each row
        /// gets as many cells as it has, whatever the header width. Returns the first line after
        /// the table.
        /// </summary>
        private int UmsetzeTabelle(string[] z, int start, int ende, StringBuilder a)
        {
            // Der Kopf steht über der Trennzeile.
            a.Append("<table><thead><tr>");
            foreach (string zelle in TabellenZellen(z[start])) a.Append("<th>").Append(Inline(zelle)).Append("</th>");
            a.Append("</tr></thead><tbody>");
            start += 2;

            for (; start < ende && z[start].TrimStart().StartsWith('|'); start++)
            {
                a.Append("<tr>");
                foreach (string zelle in TabellenZellen(z[start])) a.Append("<td>").Append(Inline(zelle)).Append("</td>");
                a.Append("</tr>");
            }

            a.Append("</tbody></table>");
            return start;
        }

        /// <summary>
        /// Removes one outer pipe on each side, except a trailing '\|', then splits at unescaped
        /// pipes. An escaped pipe stays '\|' so that Inline later prints a literal '|': '| a | b \|
        /// c |' gives 'a' and 'b \| c'.
        /// </summary>
        private static List<string> TabellenZellen(string zeile)
        {
            string rest = zeile.Trim();
            if (rest.StartsWith('|')) rest = rest[1..];
            if (rest.EndsWith('|') && !rest.EndsWith(@"\|", StringComparison.Ordinal)) rest = rest[..^1];

            List<string> zellen = [];
            StringBuilder aktuell = new StringBuilder();
            for (int i = 0; i < rest.Length; i++)
            {
                if (rest[i] == '\\' && i + 1 < rest.Length && rest[i + 1] == '|')
                {
                    aktuell.Append(@"\|");
                    i++;
                }
                else if (rest[i] == '|')
                {
                    zellen.Add(aktuell.ToString().Trim());
                    aktuell.Clear();
                }
                else
                {
                    aktuell.Append(rest[i]);
                }
            }

            zellen.Add(aktuell.ToString().Trim());
            return zellen;
        }

        /// <summary>
        /// Set by the first level-one heading during UmsetzeBlöcke and cleared by Umsetze. It stays
        /// null when the text has no such heading.
        /// </summary>
        private string? _titel;

        /// <summary>
        /// Setzt die Inline-Auszeichnungen um: Quelltext, Fett und Links; alles andere wird maskiert.
        /// </summary>
        public string Inline(string text)
        {
            // Starts the scan at depth 0. Handbuchseite calls this on section titles through a
            // fresh instance whose Doku is unset, so docs/ spans stay unlinked there.
            StringBuilder a = new StringBuilder(text.Length + 16);
            Inline(text, a, 0);
            return a.ToString();
        }

        private void Inline(string t, StringBuilder a, int tiefe)
        {
            // At each position the scan tries an escape, a code span, bold and a link, in that
            // order, and otherwise writes the character escaped. tiefe counts nested bold and
            // links; from depth 4, their markers are printed as text.
            int i = 0;
            while (i < t.Length)
            {
                char zeichen = t[i];
                // A backslash before * \ ` [ ] or | makes that character literal, so '\*' writes
                // '*' and skips both. Any other backslash is output unchanged.
                bool maskiert = zeichen == '\\' && i + 1 < t.Length && t[i + 1] is '*' or '\\' or '`' or '[' or ']' or '|';
                if (maskiert)
                {
                    a.Append(Maskiere(t[i + 1].ToString()));
                    i += 2;
                    continue;
                }

                // Quelltext-Abschnitt
                if (zeichen == '`')
                {
                    // A span runs to the next backtick, and its content is escaped but not scanned
                    // further. Without a closing backtick, the backtick is written as text.
                    int ende = t.IndexOf('`', i + 1);
                    if (ende > 0)
                    {
                        string quelltext = Maskiere(t[(i + 1)..ende]);
                        string koppel = "<code>" + quelltext + "</code>";
                        Match adresse = Dokuverweis().Match(t[(i + 1)..ende]);
                        if (adresse.Success)
                        {
                            string? naechste = Doku?.Invoke(adresse.Groups[1].Value);
                            if (naechste is not null)
                            {
                                koppel = $"<a href=\"{Maskiere(naechste)}\">{koppel}</a>";
                            }
                        }

                        a.Append(koppel);
                        i = ende + 1;
                        continue;
                    }
                }

                // Fett
                if (zeichen == '*' && i + 1 < t.Length && t[i + 1] == '*' && i + 2 < t.Length && t[i + 2] != ' ' && tiefe < 4)
                {
                    int ende = t.IndexOf("**", i + 2, StringComparison.Ordinal);
                    if (ende > 0 && ende > i + 2)
                    {
                        a.Append("<strong>");
                        Inline(t[(i + 2)..ende], a, tiefe + 1);
                        a.Append("</strong>");
                        i = ende + 2;
                        continue;
                    }
                }

                // Textlink
                if (zeichen == '[' && tiefe < 4)
                {
                    // A link needs '](' and then ')' after the '[', the text must not contain '[',
                    // and the target ends at the first ')'. If any check fails, only '[' is
                    // written and the rest is scanned as ordinary text.
                    int ende = t.IndexOf("](", i + 1, StringComparison.Ordinal);
                    if (ende > 0)
                    {
                        int ende2 = t.IndexOf(')', ende + 2);
                        if (ende2 > 0)
                        {
                            string inhalt = t[(i + 1)..ende];
                            if (!inhalt.Contains('['))
                            {
                                string ziel = t[(ende + 2)..ende2].Trim();
                                if (Linkverträglich(ziel))
                                {
                                    a.Append("<a href=\"").Append(Maskiere(ziel)).Append("\">");
                                    Inline(t[(i + 1)..ende], a, tiefe + 1);
                                    a.Append("</a>");
                                    i = ende2 + 1;
                                    continue;
                                }
                            }
                        }
                    }
                }

                a.Append(Maskiere(zeichen.ToString()));
                i++;
            }
        }

        private static bool Linkverträglich(string ziel)
        {
            if (ziel.Length > 2048 || ziel.Length == 0 || ziel.Any(char.IsWhiteSpace)) return false;
            if (ziel.StartsWith("#", StringComparison.OrdinalIgnoreCase)
                || ziel.StartsWith("/", StringComparison.OrdinalIgnoreCase)
                || ziel.StartsWith("./", StringComparison.OrdinalIgnoreCase)) return true;
            int doppelpunkt = ziel.IndexOf(':');
            int trenner = ziel.IndexOfAny(['/', '?', '#']);
            return doppelpunkt < 0 || trenner >= 0 && trenner < doppelpunkt;
        }

        /// <summary>Html-maskiert Text (für freien Html-Einsatz in Inhalten).</summary>
        public static string Maskiere(string s)
        {
            // Replaces &, <, > and " with entities. The result is used both as element text and
            // inside the double-quoted attributes written here and in WebseitenBausteine.
            StringBuilder a = new StringBuilder(s.Length);
            foreach (char zeichen in s)
            {
                a.Append(zeichen switch
                {
                    '&' => "&amp;",
                    '<' => "&lt;",
                    '>' => "&gt;",
                    '"' => "&quot;",
                    _ => zeichen.ToString()
                });
            }

            return a.ToString();
        }
    }
}
