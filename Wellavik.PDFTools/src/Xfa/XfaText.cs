/*
 * Converts XFA text content, either plain strings or a small XHTML subset from exData, into
 * XfaAbsatz paragraphs made of XfaLauf runs, then lays those paragraphs out as positioned lines.
 * AusXhtml finds the body element and walks it recursively through Block, which gets the font and
 * paragraph settings of each element from Stil and trims collected runs with Bereinigen. Setzen
 * splits every paragraph into words, spaces and tabs and fills lines up to the available width,
 * hyphenating through Trennen or cutting overlong words character by character. Tabulator supplies
 * tab widths during that fill, and the result holds the lines, the total height and the widest
 * line.
 */
using AlnoTo.Text.Hyphenation;
using System.Globalization;
using System.Text;
using System.Xml;

namespace Wellavik.PDFTools.Xfa;

/// <summary>
/// Setzung von XFA-Text: reiner Text, eine schmale XHTML-Teilmenge (exData) und der Zeilenfall im
/// vorgegebenen Schriftkasten ohne Schriftverkleinerung.
/// </summary>
internal static class XfaText
{
    /// <summary>
    /// Tolerance added to every fit test, so a word whose measured width equals the free width up
    /// to rounding still fits on the line.
    /// </summary>
    private const double Spielraum = 0.001;
    /// <summary>
    /// Elements in this set start their own paragraph in Block; every other element is handled
    /// inline. The comparison is ordinal, so an upper-case "P" counts as inline.
    /// </summary>
    private static readonly HashSet<string> Bloecke = new(StringComparer.Ordinal)
    { "p", "div", "li", "ol", "ul", "body", "h1", "h2", "h3", "h4", "h5", "h6" };

    /// <summary>
    /// Reiner Text: Absatztrenner beginnen einen neuen Absatz, Zeilenumbrüche eine neue Zeile ohne
    /// Absatzabstände und Einzug dazwischen.
    /// </summary>
    internal static List<XfaAbsatz> AusText(string text, XfaSchrift schrift, XfaPara para)
    {
        // CRLF is replaced first so it yields one break and not two; then lone CR, U+2028 and
        // vertical tab also become '\n', while U+2029 is kept for the paragraph split.
        string bereinigt = text.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n').Replace('\u2028', '\n').Replace('\u000B', '\n');
        List<XfaAbsatz> absaetze = [];
        // Split always returns at least one element, so an empty text still produces one paragraph
        // holding one empty run.
        foreach (string absatzText in bereinigt.Split('\u2029'))
        {
            string[] zeilen = absatzText.Split('\n');
            // Each line becomes its own XfaAbsatz, e.g. "a\nb" gives "a" with Oben and Einzug but
            // Unten 0, then "b" with Oben and Einzug 0 but Unten; a single line keeps all three.
            for (int i = 0; i < zeilen.Length; i++)
                absaetze.Add(new XfaAbsatz([new XfaLauf(zeilen[i], schrift, null)],
                    para with { Oben = i == 0 ? para.Oben : 0, Unten = i == zeilen.Length - 1 ? para.Unten : 0,
                        Einzug = i == 0 ? para.Einzug : 0 }));
        }
        return absaetze;
    }

    /// <summary>
    /// XHTML als die in exData verwendete Teilmenge: Absätze (p, div, li), Zeilenumbrüche (br) und
    /// Schriftauszeichnung aus dem style-Attribut (Familie, Größe, Grau- oder Farbwert und Abstand).
    /// </summary>
    internal static List<XfaAbsatz> AusXhtml(XmlElement exData, XfaSchrift schrift, XfaPara para)
    {
        List<XfaAbsatz> absaetze = [];
        // The root is exData itself when it is body, otherwise its first body descendant, and
        // exData again when there is none.
        XmlElement stamm = exData.LocalName == "body"
            ? exData
            : XfaVorlage.Nachkommen(exData).FirstOrDefault(e => e.LocalName == "body") ?? exData;
        (XfaSchrift schriftAktuell, XfaPara paraAktuell, _) = Stil(stamm, schrift, para, false);
        List<XfaLauf> laeufe = [];
        // Block updates paraAktuell on br and on block elements, so trailing inline text gets the
        // paragraph settings in effect after the last element.
        Block(stamm, schriftAktuell, paraAktuell, false, absaetze, ref laeufe, ref paraAktuell);
        List<XfaLauf>? schluss = Bereinigen(laeufe);
        // Bereinigen never returns null, so only the count matters: a whitespace-only tail adds no
        // paragraph.
        if (schluss is { Count: > 0 }) absaetze.Add(new XfaAbsatz(schluss, paraAktuell));
        return absaetze;
    }

    /// <summary>
    /// Recursive walk. laeufe is passed by ref so a br can replace the list while inline children
    /// keep appending to whichever list is current; aktuellePara is ref so the Oben and Einzug
    /// reset after a br carries over to the text that follows.
    /// </summary>
    private static void Block(XmlElement element, XfaSchrift schrift, XfaPara para, bool leerraumBehalten,
        List<XfaAbsatz> absaetze, ref List<XfaLauf> laeufe, ref XfaPara aktuellePara)
    {
        foreach (XmlNode kind in element.ChildNodes)
        {
            // Whitespace nodes are treated like text, so they are collapsed too and may become a
            // single separating space.
            if (kind is XmlText or XmlWhitespace or XmlSignificantWhitespace or XmlCDataSection)
            {
                string inhalt = kind.Value ?? string.Empty;
                if (!leerraumBehalten) inhalt = Zusammenziehen(inhalt);
                if (inhalt.Length > 0) laeufe.Add(new XfaLauf(inhalt, schrift, null));
            }
            else if (kind is XmlElement e)
            {
                (XfaSchrift schriftE, XfaPara paraE, bool leerraumE) = Stil(e, schrift, para, leerraumBehalten);
                if (e.LocalName == "br")
                {
                    // A br always closes a paragraph, even an empty one, so two consecutive br
                    // produce a blank line; this mirrors the line handling of AusText.
                    absaetze.Add(new XfaAbsatz(Bereinigen(laeufe), aktuellePara with { Unten = 0 }));
                    aktuellePara = aktuellePara with { Oben = 0, Einzug = 0 };
                    laeufe = [];
                }
                else if (Bloecke.Contains(e.LocalName))
                {
                    // Inline text collected before the block becomes its own paragraph with the
                    // settings in effect so far.
                    List<XfaLauf>? zwischen = Bereinigen(laeufe);
                    if (zwischen is { Count: > 0 }) absaetze.Add(new XfaAbsatz(zwischen, aktuellePara));
                    laeufe = [];
                    aktuellePara = paraE;
                    List<XfaLauf> innen = [];
                    // The block's content uses a fresh list and its own paraInnen, so a br inside
                    // it changes only the block's paragraph settings.
                    XfaPara paraInnen = paraE;
                    Block(e, schriftE, paraE, leerraumE, absaetze, ref innen, ref paraInnen);
                    // Empty p or li elements still yield an empty paragraph and so a blank line,
                    // whereas an empty div, ul or heading yields nothing.
                    if (Bereinigen(innen) is { } rein && (rein.Count > 0 || e.LocalName is "p" or "li")) absaetze.Add(new XfaAbsatz(rein, paraInnen));
                    // Text after the block falls back to the parent's paragraph settings.
                    aktuellePara = para;
                }
                else
                {
                    string embed = e.GetAttribute("embed", "http://www.xfa.org/schema/xfa-data/1.0/");
                    // An element carrying xfa:embed becomes an empty run whose Einbettung holds
                    // the reference without a leading '#'; Setzen resolves it through its
                    // einbettung callback, and the element's children are not visited.
                    if (embed.Length > 0) laeufe.Add(new XfaLauf(string.Empty, schriftE, embed.TrimStart('#')));
                    else
                    {
                        int tabs = TabZahl(e.GetAttribute("style"));
                        // The tabs are inserted before the element's content, at most 64; zero or
                        // negative counts insert nothing.
                        if (tabs > 0) laeufe.Add(new XfaLauf(new string('\t', Math.Min(tabs, 64)), schriftE, null));
                        Block(e, schriftE, paraE, leerraumE, absaetze, ref laeufe, ref aktuellePara);
                    }
                }
            }
        }
    }

    /// <summary>Anzahl der Tabulatoren aus xfa-tab-count im style-Attribut.</summary>
    private static int TabZahl(string stil)
    {
        // Returns the first xfa-tab-count entry that parses as an invariant integer, or 0; unlike
        // Stil, the property name is matched case-sensitively.
        foreach (string teil in stil.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int m = teil.IndexOf(':', StringComparison.Ordinal);
            if (m > 0 && teil[..m].Trim() == "xfa-tab-count" &&
                int.TryParse(teil[(m + 1)..].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int zahl))
                return zahl;
        }
        return 0;
    }

    /// <summary>Leerraumfolgen werden zu einem Leerzeichen zusammengezogen, geschützte Leerzeichen bleiben.</summary>
    private static string Zusammenziehen(string text)
    {
        StringBuilder sb = new(text.Length);
        bool ws = false;
        foreach (char z in text)
        {
            // E.g. "a \n\t b" becomes "a b". A leading whitespace run still turns into one space;
            // Bereinigen removes it at paragraph edges.
            if (char.IsWhiteSpace(z) && z != '\u00A0') { if (!ws) sb.Append(' '); ws = true; }
            else { sb.Append(z); ws = false; }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Works on a copy: whitespace-only runs at either end are dropped and the outermost remaining
    /// text runs are trimmed. Embedded runs stop the trimming and are never removed; the result is
    /// never null.
    /// </summary>
    private static List<XfaLauf>? Bereinigen(List<XfaLauf> laeufe)
    {
        List<XfaLauf> l = [.. laeufe];
        while (l.Count > 0 && l[0].Einbettung is null && l[0].Text.TrimStart().Length == 0) l.RemoveAt(0);
        if (l.Count > 0 && l[0].Einbettung is null) l[0] = l[0] with { Text = l[0].Text.TrimStart() };
        while (l.Count > 0 && l[^1].Einbettung is null && l[^1].Text.TrimEnd().Length == 0) l.RemoveAt(l.Count - 1);
        if (l.Count > 0 && l[^1].Einbettung is null) l[^1] = l[^1] with { Text = l[^1].Text.TrimEnd() };
        return l;
    }

    /// <summary>Schriftauszeichnung und style-Attribut eines Elements.</summary>
    private static (XfaSchrift schrift, XfaPara para, bool leerraum) Stil(XmlElement e, XfaSchrift schrift, XfaPara para, bool leerraum)
    {
        XfaSchrift s = schrift;
        XfaPara p = para;
        // Tag formatting comes first, so a later style entry overrides it: <b
        // style="font-weight:normal"> ends up not bold.
        switch (e.LocalName)
        {
            case "b" or "strong": s = s with { Fett = true }; break;
            case "i" or "em": s = s with { Kursiv = true }; break;
            case "u": s = s with { Unterstrichen = true }; break;
        }
        string stil = e.GetAttribute("style");
        if (stil.Length == 0) return (s, p, leerraum);
        foreach (string teil in stil.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int i = teil.IndexOf(':', StringComparison.Ordinal);
            if (i <= 0) continue;
            // Only the property name is lower-cased; values are compared as written, so "Bold" or
            // "Italic" do not match.
            string name = teil[..i].Trim().ToLowerInvariant();
            string wert = teil[(i + 1)..].Trim();
            switch (name)
            {
                // Only the first family of a list is kept, with surrounding quotes removed.
                case "font-family": s = s with { Familie = wert.Split(',')[0].Trim().Trim('\'', '"') }; break;
                case "font-size": s = s with { Groesse = XfaVorlage.Mass(wert, s.Groesse) }; break;
                // Any other value, including "600" or "normal", clears bold.
                case "font-weight": s = s with { Fett = wert is "bold" or "bolder" or "700" or "800" or "900" }; break;
                case "font-style": s = s with { Kursiv = wert is "italic" or "oblique" }; break;
                case "letter-spacing": s = s.MitAbstand(wert); break;
                case "text-decoration": s = s with { Unterstrichen = wert.Contains("underline", StringComparison.Ordinal) }; break;
                // An unrecognised color keeps the inherited one.
                case "color": s = s with { Farbe = HtmlFarbe(wert) ?? s.Farbe }; break;
                case "text-align": p = p with { HAlign = wert }; break;
                case "margin-left": p = p with { RandLinks = XfaVorlage.Mass(wert, p.RandLinks) }; break;
                case "margin-right": p = p with { RandRechts = XfaVorlage.Mass(wert, p.RandRechts) }; break;
                case "text-indent": p = p with { Einzug = XfaVorlage.Mass(wert, p.Einzug) }; break;
                case "margin-top" or "space-before": p = p with { Oben = XfaVorlage.Mass(wert, p.Oben) }; break;
                case "space-after" or "margin-bottom": p = p with { Unten = XfaVorlage.Mass(wert, p.Unten) }; break;
                case "line-height": p = p with { Zeilenhoehe = XfaVorlage.Mass(wert, p.Zeilenhoehe) }; break;
                // Other vertical-align values are ignored and the inherited alignment stays.
                case "vertical-align": if (wert is "top" or "middle" or "bottom") p = p with { VAlign = wert }; break;
                // The setting is inherited by descendants; any value other than "yes" turns
                // whitespace keeping off again.
                case "xfa-spacerun": leerraum = wert == "yes"; break;
                case "tab-stops": p = p with { Tabstopps = XfaTabstopp.Liste(wert) }; break;
                case "tab-interval": p = p with { TabStandard = XfaVorlage.Mass(wert, p.TabStandard) }; break;
            }
        }
        return (s, p, leerraum);
    }

    /// <summary>CSS-Farbe als RGB-Satz in [0, 1].</summary>
    private static double[]? HtmlFarbe(string wert)
    {
        string w = wert.Trim();
        // Only the six-digit form is accepted; "#FF8000" gives 1, 128/255 ≈ 0.502 and 0. A
        // three-digit form falls through to the names and returns null.
        if (w.StartsWith('#') && w.Length == 7 && int.TryParse(w[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int k))
            return [((k >> 16) & 0xFF) / 255.0, ((k >> 8) & 0xFF) / 255.0, (k & 0xFF) / 255.0];
        if (w.StartsWith("rgb(", StringComparison.OrdinalIgnoreCase) && w.EndsWith(')'))
        {
            // "rgb(255, 128, 0)" gives 1, ≈0.502, 0; each component is clamped to 0–255, and
            // percentages fail to parse, so they fall through to the names.
            string[] teile = w[4..^1].Split(',');
            if (teile.Length == 3 && teile.All(x => double.TryParse(x.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _)))
                return [.. teile.Select(x => Math.Clamp(double.Parse(x.Trim(), CultureInfo.InvariantCulture), 0, 255) / 255)];
        }
        // Only these five names are known; anything else returns null.
        return w.ToLowerInvariant() switch
        {
            "black" => [0, 0, 0],
            "white" => [1, 1, 1],
            "red" => [1, 0, 0],
            "blue" => [0, 0, 1],
            "gray" or "grey" => [0.5, 0.5, 0.5],
            _ => null,
        };
    }

    /// <summary>
    /// Absätze im Schriftkasten setzen. Ohne Umbruch bleibt jede Zeile unabhängig von der Breite ganz,
    /// mit festeGroesse werden alle Schriften auf diese Größe gesetzt. Der Zeilenschritt ist die
    /// vorgegebene Zeilenhöhe oder sonst das 1,2-fache aus Ober- und Unterlänge der Zeile.
    /// </summary>
    internal static XfaTextSatz Setzen(IReadOnlyList<XfaAbsatz> absaetze, double breite, XfaSchriften schriften, bool umbrechen, Func<string, string?>? einbettung = null, double? festeGroesse = null)
    {
        List<XfaZeile> zeilen = [];
        // y is the top of the next line, starting at 0; durchschuss ends up holding the leading of
        // the last line built.
        double y = 0, breitesteZeile = 0, durchschuss = 0;
        foreach (XfaAbsatz absatz in absaetze)
        {
            XfaPara para = absatz.Para;
            y += para.Oben;
            // Clamped to at least 1, so margins wider than the box never leave zero or negative
            // room.
            double verfuegbar = Math.Max(1, breite - para.RandLinks - para.RandRechts);
            List<(string Wort, XfaSchrift Schrift)> teile = [];
            foreach (XfaLauf lauf in absatz.Laeufe)
            {
                XfaSchrift s = festeGroesse is { } pg ? lauf.Schrift with { Groesse = pg } : lauf.Schrift;
                // An embedded run is measured as the callback's text; without a callback, or when
                // it returns null, it is empty.
                string text = lauf.Einbettung is { } nr ? einbettung?.Invoke(nr) ?? string.Empty : lauf.Text;
                int start = 0;
                // i == text.Length works as a sentinel that flushes the last word; "ab  cd" yields
                // "ab", " ", " ", "cd", one part per space.
                for (int i = 0; i <= text.Length; i++)
                {
                    if (i != text.Length && text[i] != '\t' && text[i] != ' ') continue;
                    if (i > start)
                    {
                        string wort = text[start..i];
                        int s0 = 0;
                        for (int k = 0; k < wort.Length - 1; k++)
                        {
                            // Break points are placed after a hyphen or slash followed by a
                            // letter, or after an en or em dash, never at the first or last
                            // character: "Nord-Süd" gives "Nord-" and "Süd".
                            if (k > 0 && ((wort[k] is '-' or '/' && char.IsLetter(wort[k + 1])) || wort[k] is '–' or '—'))
                            {
                                teile.Add((wort[s0..(k + 1)], s));
                                s0 = k + 1;
                            }
                        }
                        teile.Add((wort[s0..], s));
                    }
                    if (i < text.Length) teile.Add((text[i] == '\t' ? "\t" : " ", s));
                    start = i + 1;
                }
            }

            List<(string Wort, XfaSchrift Schrift, double Breite)> zeile = [];
            double zeilenBreite = 0;
            bool ersteZeile = true;
            void zeileAufbauen(bool absatzEnde)
            {
                // Trailing spaces are removed first, so they count neither in alignment nor in the
                // line width.
                while (zeile is [.., var letzter] && letzter.Wort == " ") { zeilenBreite -= zeile[^1].Breite; zeile.RemoveAt(zeile.Count - 1); }
                // A negative (hanging) first-line indent is limited to the left margin: RandLinks
                // 10 and Einzug -15 give -10, so the line starts at 0.
                double einzug = ersteZeile ? Math.Max(para.Einzug, -para.RandLinks) : 0;
                double links = para.RandLinks + einzug, frei = verfuegbar - einzug;
                // E.g. center with links 0, frei 100 and width 60 gives dx 20; unknown alignment
                // values are treated as left.
                double dx = para.HAlign switch { "center" => links + (frei - zeilenBreite) / 2, "right" => links + frei - zeilenBreite, _ => links };
                // Blocksatz verteilt die Restbreite auf die Wortzwischenräume, bei justify außer in der letzten Zeile des Absatzes
                bool aushang = para.HAlign == "justifyAll" || (para.HAlign == "justify" && !absatzEnde);
                // Nur die Zwischenräume nach dem letzten Tabulator nehmen die Restbreite auf
                int wortAnfang = zeile.FindLastIndex(z => z.Wort == "\t") + 1;
                int luecken = aushang ? zeile.Skip(wortAnfang).Count(z => z.Wort == " ") : 0;
                // E.g. frei 100, width 80 and four spaces after the last tab give each space 5
                // more; an overfull line gets no stretch.
                double aushangBreite = luecken > 0 && frei - zeilenBreite > 0 ? (frei - zeilenBreite) / luecken : 0;
                // Die Zeilenhöhe richtet sich nach der größten Schrift der Zeile, leere Zeilen nach der Absatzschrift
                double budungVor = 0, budungNach = 0;
                // An empty line takes its height from the first run's font, or the default font
                // when the paragraph has no runs.
                XfaSchrift beschrift = absatz.Laeufe.Count > 0 ? absatz.Laeufe[0].Schrift : XfaSchrift.Vorgabe;
                if (festeGroesse is { } fg) beschrift = beschrift with { Groesse = fg };
                foreach (var (_, s, _) in zeile.Count > 0 ? zeile : [(string.Empty, beschrift, 0)])
                {
                    (double oben, double unten) = schriften.Hoehen(s);
                    budungVor = Math.Max(budungVor, oben * s.Groesse);
                    budungNach = Math.Max(budungNach, unten * s.Groesse);
                }
                // E.g. ascent 8 and descent 2 give a step of 12, leading 2 and baseline y+8; a
                // fixed Zeilenhoehe of 14 gives baseline y+12 and leading 0.
                double schritt = para.Zeilenhoehe > 0 ? para.Zeilenhoehe : (budungVor + budungNach) * 1.2;
                durchschuss = para.Zeilenhoehe > 0 ? 0 : schritt - (budungVor + budungNach);
                double grund = y + (para.Zeilenhoehe > 0 ? para.Zeilenhoehe - budungNach : budungVor);
                List<XfaStueck> stuecke = [];
                double cx = dx;
                bool neu = true;
                for (int i = 0; i < zeile.Count; i++)
                {
                    (string wort, XfaSchrift s, double breite) = zeile[i];
                    // Tabs and stretched spaces only advance cx and are not emitted; the next word
                    // starts a new piece at the new position.
                    if (wort == "\t" || (aushangBreite > 0 && i >= wortAnfang && wort == " "))
                    {
                        cx += breite + (wort == " " ? aushangBreite : 0);
                        neu = true;
                        continue;
                    }
                    // Consecutive words in an equal font, unstretched spaces included, are merged
                    // into one piece.
                    if (!neu && stuecke.Count > 0 && stuecke[^1].Schrift == s)
                        stuecke[^1] = stuecke[^1] with { Text = stuecke[^1].Text + wort, Breite = stuecke[^1].Breite + breite };
                    else
                        stuecke.Add(new XfaStueck(wort, s, cx, breite));
                    neu = false;
                    cx += breite;
                }
                zeilen.Add(new XfaZeile(grund, stuecke, y, y + schritt));
                // The widest line includes margins and indent but not the justification stretch.
                breitesteZeile = Math.Max(breitesteZeile, para.RandLinks + einzug + zeilenBreite + para.RandRechts);
                y += schritt;
                zeile.Clear();
                zeilenBreite = 0;
                ersteZeile = false;
            }

            for (int t = 0; t < teile.Count; t++)
            {
                (string wort, XfaSchrift s) = teile[t];
                // Recomputed per part because ersteZeile turns false after the first break.
                double einzugAktuell = ersteZeile ? Math.Max(para.Einzug, -para.RandLinks) : 0;
                if (wort == "\t")
                {
                    // The tab position is measured from the left margin including the indent; a
                    // tab never triggers a line break.
                    double breiteT = Tabulator(para, teile, t, einzugAktuell + zeilenBreite, schriften);
                    zeile.Add((wort, s, breiteT));
                    zeilenBreite += breiteT;
                    continue;
                }
                double wortBreite = schriften.Breite(wort, s, s.Groesse);
                // Only negative letter spacing loosens the fit test; positive spacing is ignored
                // here.
                double abstand = Math.Min(0, s.Zeichenabstand);
                // A break needs content on the line, and a space never forces one.
                if (umbrechen && zeile.Count > 0 && wort != " " && zeilenBreite + wortBreite + abstand > verfuegbar - einzugAktuell + Spielraum)
                {
                    // Silbentrennung, falls der Wortanfang mit Trennstrich noch auf die Zeile passt
                    var trennung = Trennen(para, wort, s, verfuegbar - einzugAktuell - zeilenBreite - abstand, schriften);
                    // The head with hyphen closes the line; the tail replaces the part and t--
                    // processes it again on the new line, where it may be hyphenated again.
                    if (trennung is (var a, var b, var rest))
                    {
                        zeile.Add((a, s, rest));
                        zeilenBreite += rest;
                        zeileAufbauen(false);
                        teile[t] = (b, s);
                        t--;
                        continue;
                    }
                    // Without a hyphenation point the whole word moves to the next line, which has
                    // no indent.
                    zeileAufbauen(false);
                    einzugAktuell = 0;
                }
                // Reached when a word alone is wider than a full line.
                if (umbrechen && wort != " " && wortBreite > verfuegbar - einzugAktuell + Spielraum && wort.Length > 1)
                {
                    // Ein Wort breiter als die Textzeile selbst wird zeichenweise auf mehrere Zeilen verteilt
                    string rest = wort;
                    while (rest.Length > 0)
                    {
                        int n = rest.Length;
                        while (n > 1 && zeilenBreite + schriften.Breite(rest[..n], s, s.Groesse) > verfuegbar - einzugAktuell + Spielraum) n--;
                        string stueck = rest[..n];
                        double breiteS = schriften.Breite(stueck, s, s.Groesse);
                        zeile.Add((stueck, s, breiteS));
                        zeilenBreite += breiteS;
                        rest = rest[n..];
                        if (rest.Length > 0) { zeileAufbauen(false); einzugAktuell = 0; }
                    }
                    // The last chunk stays on the line and the following parts continue after it.
                    continue;
                }
                // A space at the start of a continuation line is dropped; the first line keeps
                // leading spaces.
                if (!(wort == " " && zeile.Count == 0 && !ersteZeile))
                {
                    zeile.Add((wort, s, wortBreite));
                    zeilenBreite += wortBreite;
                }
            }
            // Always called, so even an empty paragraph produces one line.
            zeileAufbauen(true);
            y += para.Unten;
        }
        // Nachlauf is the leading of the last line only, since every zeileAufbauen call overwrites
        // durchschuss.
        return new XfaTextSatz(zeilen, y, breitesteZeile) { Nachlauf = durchschuss };
    }

    /// <summary>
    /// Trennt das Wort an der hintersten Trennstelle, deren Anfang mit Trennstrich noch in den Rest passt.
    /// </summary>
    private static (string Anfang, string Ende, double Breite)? Trennen(XfaPara para, string wort, XfaSchrift schrift, double rest, XfaSchriften schriften)
    {
        var verfahren = para.Trennung;
        var muster = verfahren?.Sprache is { } sprache ? BundledHyphenationPatterns.ForLanguage(sprache) : null;
        // Hyphenation needs the paragraph's Trennung settings with a language for which bundled
        // patterns exist.
        if (verfahren is null || muster is null) return null;

        // Non-letters at both ends are excluded from the core but stay in the pieces:
        // "(Beispiel)," has the core "Beispiel".
        int anfang = 0, ende = wort.Length;
        while (anfang < wort.Length && !char.IsLetter(wort[anfang])) anfang++;
        while (ende > anfang && !char.IsLetter(wort[ende - 1])) ende--;
        string kern = wort[anfang..ende];
        // Words that are too short, contain non-letters inside, are all capitals or start with a
        // capital are rejected when the settings demand it.
        if (kern.Length < verfahren.Wortlaenge || !kern.All(char.IsLetter) || verfahren.OhneVersalien && kern.All(char.IsUpper) || verfahren.OhneGrossAnfang && char.IsUpper(kern[0]))
            return null;

        // Positions are tried in reverse order, so with ascending positions the longest fitting
        // head is found first.
        foreach (int fuge in Enumerable.Reverse(muster.Positions(kern)))
        {
            // E.g. a core of 8 letters with Rest 2 and Mitnahme 3 skips point 6 (2 letters left)
            // and accepts point 5.
            if (fuge < verfahren.Rest || kern.Length - fuge < verfahren.Mitnahme) continue;
            string stammSilbe = wort[..(anfang + fuge)] + "-";
            double breite = schriften.Breite(stammSilbe, schrift, schrift.Groesse);
            // The returned width is that of the head including the hyphen.
            if (breite <= rest + Spielraum) return (stammSilbe, wort[(anfang + fuge)..], breite);
        }
        return null;
    }

    /// <summary>
    /// Breite bis zum nächsten Tabstopp; ohne weiteren Stopp gilt das Standardraster (36 Punkt, wenn keines gesetzt ist).
    /// </summary>
    // Die Toleranz von 0,01 Punkt überspringt einen Stopp, auf dem die Lage bereits steht.
    private static double Tabulator(XfaPara para, List<(string Wort, XfaSchrift Schrift)> teile, int t, double lage, XfaSchriften schriften)
    {
        // The first stop in list order lying beyond the current position is used.
        if (para.Tabstopps.FirstOrDefault(s => s.Lage > lage + 0.01) is not { } stopp)
        {
            double rastermass = para.TabStandard > 0 ? para.TabStandard : 36;
            // Grid 36 at position 40: Floor(40.01/36) = 1, so the width is 72 - 40 = 32; at
            // position 72 a full 36 is returned.
            return (Math.Floor((lage + 0.01) / rastermass) + 1) * rastermass - lage;
        }
        if (stopp.Art == "left") return stopp.Lage - lage;
        // Was nach dem Stopp auf der Zeile steht, bis zum nächsten Tabulator oder Zeilenumbruch
        double folgend = 0;
            // Following parts are summed up to the next tab, spaces included, regardless of where
            // the line will break.
            for (int f = t + 1; f < teile.Count && teile[f].Wort != "\t"; f++)
        {
            (string wortF, XfaSchrift sF) = teile[f];
            if (stopp.Art == "decimal")
            {
                // For a decimal stop, measuring ends at the first '.' or ',' so the separator
                // lands on the stop.
                int komma = wortF.IndexOfAny(['.', ',']);
                if (komma >= 0) { folgend += schriften.Breite(wortF[..komma], sF, sF.Groesse); break; }
            }
            folgend += schriften.Breite(wortF, sF, sF.Groesse);
        }
        // Stop 100, position 20 and following width 30 give 50 for right and decimal and 65 for
        // center.
        double abstand = stopp.Art == "center" ? stopp.Lage - folgend / 2 - lage : stopp.Lage - folgend - lage;
        // Text wider than the room before the stop gets a zero-width tab instead of a negative
        // one.
        return Math.Max(0, abstand);
    }
}
