/*
 * Converts a flow document or a layout document into FictionBook 2.0 XML, encoded as UTF-8 bytes,
 * and lists in German every feature it drops or only approximates. The public Write overloads all
 * funnel into one private run object. That object walks the layout content once, appending
 * paragraphs, headings, tables, lists and images to a body buffer while it collects footnote texts
 * and image bytes in side lists. Headings open and close nested section elements through a depth
 * counter shared across the walk. Only after the walk does the run assemble the description, the
 * main body with its closing tags, a separate notes body and the base64 binary parts.
 */
using System.Globalization;
using System.Text;
using AlnoTo.Fonts;
using AlnoTo.Layout;

namespace Wellavik.PDFTools.Fb2;

/// <summary>
/// Schreibt einen Fließtext als FB2-Datei (FictionBook 2.0, UTF-8).
/// </summary>
public static class Fb2Writer
{
    /// <summary>
    /// Default namespace of the root element.
    /// </summary>
    private const string Fb2Ns = "http://www.gribuser.ru/xml/fictionbook/2.0";
    /// <summary>
    /// Bound to the prefix l on the root; every l:href on note marks, links and images depends on
    /// this declaration.
    /// </summary>
    private const string XlinkNs = "http://www.w3.org/1999/xlink";

    /// <summary>
    /// Schreibt einen Fließtext als FB2-Bytes. Ohne eigenen Titel gilt „Dokument",
    /// als Sprache „de".
    /// </summary>
    public static byte[] Write(FlowDocument document)
        => Write(document, "Dokument", "de", out _);

    /// <summary>
    /// Schreibt den Fließtext als FB2-Bytes und gibt zurück, was FB2 nicht fassen kann.
    /// <paramref name="title"/> gilt, wenn das Dokument keinen Titel trägt.
    /// </summary>
    public static byte[] Write(FlowDocument document, string title, string language, out IReadOnlyList<string> unsupported)
    {
        ArgumentNullException.ThrowIfNull(document);

        // The unrendered layout becomes the input of the layout-based Write; the discarded out
        // flag is not inspected.
        LayoutDocument layout = document.ToUnrenderedLayout(out bool _);
        // ??= fills the title only when it is null; an empty title stays empty and is later
        // replaced by "Dokument" in the description.
        layout.Title ??= title;

        // Beschreibung reads the language back from TaggingLanguage and falls back to "de" when
        // that is empty.
        layout.EnableTagging(language);

        return Write(layout, out unsupported);
    }

    /// <summary>
    /// Maskiert <c>&amp;</c>, <c>&lt;</c> und <c>&gt;</c> und laesst Steuerzeichen unter
    /// 0x20 ausser Tabulator, Zeilenwechsel und Wagenruecklauf weg.
    /// </summary>
    private static string Escape(string text)
    {
        StringBuilder sb = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            switch (c)
            {
                case '&': sb.Append("&amp;"); break;
                case '<': sb.Append("&lt;"); break;
                case '>': sb.Append("&gt;"); break;
                // Every other character passes unchanged, double quotes included, so attribute
                // values go through EscapeAttr instead.
                default:
                    // XML 1.0 laesst unter 0x20 nur Tabulator, Zeilenwechsel und
                    // Wagenruecklauf zu; der Rest faellt heraus.
                    bool schutz = c >= 0x20 || c is '\t' or '\n' or '\r';
                    if (schutz) sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Schreibt ein LayoutDocument als FB2-Bytes.
    /// </summary>
    public static byte[] Write(LayoutDocument document)
        => Write(document, out _);

    /// <summary>
    /// Schreibt ein LayoutDocument als FB2-Bytes und gibt zurück, was FB2 nicht fassen kann.
    /// </summary>
    public static byte[] Write(LayoutDocument document, out IReadOnlyList<string> unsupported)
    {
        ArgumentNullException.ThrowIfNull(document);

        // Each call builds a fresh run whose counters and lists start empty, so note ids start at
        // n1 and image ids at img1 in every output.
        Fb2Lauf lauf = new(document);
        byte[] bytes = lauf.Schreiben();
        // The findings are filled during Schreiben, so they are read only after it returns.
        unsupported = lauf.Befunde;
        return bytes;
    }

    /// <summary>Der eine Lauf über ein Dokument: Abschnitte, Notenkörper und Bildteile.</summary>
    private sealed class Fb2Lauf
    {
        private readonly LayoutDocument _dokument;
        private readonly List<string> _befunde;
        /// <summary>
        /// Pairs of footnote id and note text in the order their marks were written; they are
        /// filled while the body is built and emitted only later by Notenkoerper.
        /// </summary>
        private readonly List<(string Kuenstlicher, string Text)> _noten;
        /// <summary>
        /// Image id, MIME type and the original bytes, kept until Binaerteile encodes them.
        /// </summary>
        private readonly List<(string Kennung, string Art, ReadOnlyMemory<byte> Inhalt)> _bilder;
        /// <summary>
        /// Both counters only increase, so each mark and each image gets its own id, even when the
        /// content repeats.
        /// </summary>
        private int _notenZaehler;
        private int _bildZaehler;

        /// <summary>
        /// Wie viele <c>&lt;section&gt;</c> gerade offen sind: die Überschrift wird in
        /// <c>&lt;title&gt;</c> gelegt, und ein <c>&lt;title&gt;</c> steht nur innerhalb
        /// eines <c>&lt;section&gt;</c>.
        /// </summary>
        private int _tiefe;

        public Fb2Lauf(LayoutDocument dokument)
        {
            _dokument = dokument;
            _befunde = new List<string>();
            _noten = new List<(string, string)>();
            _bilder = new List<(string, string, ReadOnlyMemory<byte>)>();
        }

        /// <summary>
        /// Exposes the live findings list, which is complete only after Schreiben.
        /// </summary>
        internal IReadOnlyList<string> Befunde => _befunde;

        /// <summary>
        /// Counters, lists and _tiefe are never reset, so a second call would continue from the
        /// state the first call left.
        /// </summary>
        internal byte[] Schreiben()
        {
            // Document-level findings come first in the list, ahead of the per-object findings
            // from the walk.
            MeldeNichtTragbares();

            StringBuilder koerper = new();
            // Each case appends its markup straight to the body buffer in flow order; headings
            // also change _tiefe as a side effect.
            foreach (LayoutObject objekt in LayoutFlowWalk.Content(_dokument))
            {
                switch (objekt)
                {
                    case TextFrame absatz:
                        koerper.Append(Absatz(absatz));
                        break;
                    case TableFrame tabelle:
                        koerper.Append(Tabelle(tabelle));
                        break;
                    case ListFrame liste:
                        koerper.Append(Liste(liste));
                        break;
                    case ImageFrame bild:
                        koerper.Append(Bild(bild));
                        break;
                    default:
                        // Spacers drop without a finding; any other unhandled type adds one
                        // finding that names its type.
                        if (!LayoutFlowWalk.IstAbstandhalter(objekt))
                        {
                            _befunde.Add($"„{objekt.GetType().Name}\" laesst sich in FB2 nicht abbilden und wurde uebergangen.");
                        }
                        break;
                }
            }

            // FB2 verlangt mindestens einen Abschnitt; ein Dokument ohne Ueberschrift
            // bekommt einen.
            if (_tiefe == 0)
            {
                // This branch runs only when no heading opened a section. Three plain paragraphs,
                // for example, become <section><p>…</p><p>…</p><p>…</p> with the closing tag added
                // below.
                koerper.Insert(0, "<section>");
                _tiefe = 1;
            }

            StringBuilder ende = new();
            // Writes one closing tag per section still open: after headings at levels 1, 2 and 3
            // the depth is 3, so three tags close them.
            for (int i = 0; i < _tiefe; i++)
                ende.Append("</section>");

            StringBuilder ausgabe = new();
            ausgabe.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            ausgabe.Append($"<FictionBook xmlns=\"{Fb2Ns}\" xmlns:l=\"{XlinkNs}\">");
            ausgabe.Append(Beschreibung());
            // The closing tags follow the content inside body, so every section is closed before
            // the body ends.
            ausgabe.Append("<body>").Append(koerper).Append(ende).Append("</body>");
            // The notes body must come after the main body, because it is built from marks
            // collected while the main body was written. It is empty when there are none.
            ausgabe.Append(Notenkoerper());
            ausgabe.Append(Binaerteile());
            ausgabe.Append("</FictionBook>");
            // GetBytes writes no byte-order mark; the XML declaration alone states the encoding.
            return UTF8Encoding.UTF8.GetBytes(ausgabe.ToString());
        }

        /// <summary>
        /// Comments, revisions and page sections are only counted, never converted; each nonzero
        /// count yields exactly one finding.
        /// </summary>
        private void MeldeNichtTragbares()
        {
            if (_dokument.TextAnnotations.Comments.Count > 0)
                _befunde.Add($"{_dokument.TextAnnotations.Comments.Count} Kommentar(e): FB2 kennt keine verankerten " +
                             "Kommentare; sie wurden uebergangen.");
            if (_dokument.TextAnnotations.Revisions.Count > 0)
                _befunde.Add($"{_dokument.TextAnnotations.Revisions.Count} nachverfolgte Aenderung(en): FB2 kennt " +
                             "keine Aenderungsverfolgung; im Text steht die Endfassung.");
            if (_dokument.Sections.Count > 0)
                _befunde.Add($"{_dokument.Sections.Count} Abschnitt(e) mit eigener Seiteneinrichtung: FB2 kennt keine " +
                             "Seiten; die Einrichtung wurde uebergangen.");
        }

        /// <summary>
        /// title-info and document-info both carry an author element built from the same name.
        /// </summary>
        private string Beschreibung()
        {
            string sprache = string.IsNullOrEmpty(_dokument.TaggingLanguage) ? "de" : _dokument.TaggingLanguage;
            string titel = string.IsNullOrEmpty(_dokument.Title) ? "Dokument" : _dokument.Title;

            StringBuilder infos = new("<description><title-info>");
            infos.Append("<genre>nonfiction</genre>");
            infos.Append(Verfasser(_dokument.Author));
            infos.Append($"<book-title>{Escape(titel)}</book-title>");
            if (!string.IsNullOrEmpty(_dokument.Subject))
                infos.Append($"<annotation><p>{Escape(_dokument.Subject)}</p></annotation>");
            if (!string.IsNullOrEmpty(_dokument.Keywords))
                infos.Append($"<keywords>{Escape(_dokument.Keywords)}</keywords>");
            infos.Append($"<lang>{Escape(sprache)}</lang>");
            infos.Append("</title-info>");

            // document-info mit author und id.
            infos.Append("<document-info>");
            infos.Append(Verfasser(_dokument.Author));
            // The id is derived from the title alone, so two documents with the same title get the
            // same id.
            infos.Append($"<id>{Escape(Kennung(titel))}</id>");
            infos.Append("<version>1.0</version>");
            infos.Append("</document-info>");

            infos.Append("</description>");
            return infos.ToString();
        }

        /// <summary>
        /// Der Verfasser als <c>&lt;author&gt;</c>: das letzte Wort wird Nachname, der Rest
        /// Vorname; ein einzelnes Wort wird Spitzname.
        /// </summary>
        private static string Verfasser(string name)
        {
            // A null, empty or whitespace-only name becomes the nickname "Unbekannt".
            if (string.IsNullOrWhiteSpace(name))
                return "<author><nickname>Unbekannt</nickname></author>";

            string voll = name.Trim();
            // The name is split at the last space of the trimmed text, so "A B C" gives first name
            // "A B" and last name "C". After Trim the index can't be 0, so trenner <= 0 means no
            // space at all.
            int trenner = voll.LastIndexOf(' ');
            if (trenner <= 0)
                return "<author><nickname>" + Escape(voll) + "</nickname></author>";

            return "<author><first-name>" + Escape(voll[..trenner]) + "</first-name><last-name>" +
                   Escape(voll[(trenner + 1)..]) + "</last-name></author>";
        }

        /// <summary>
        /// Die <c>id</c> des Dokuments: „kpdf-" und der Titel, kleingeschrieben; jedes Zeichen
        /// ausser ASCII-Buchstaben und Ziffern wird zum Bindestrich.
        /// </summary>
        private static string Kennung(string titel)
        {
            StringBuilder sb = new("kpdf-");
            // Example: "Mein Buch 2" gives "kpdf-mein-buch-2". A non-ASCII letter also turns into
            // a hyphen, so "Über" gives "kpdf--ber".
            foreach (char c in titel)
                sb.Append(char.IsAsciiLetterOrDigit(c) ? char.ToLowerInvariant(c) : '-');
            return sb.ToString();
        }

        // ------------------------------------------------------------------
        // Inhalt
        // ------------------------------------------------------------------

        private string Absatz(TextFrame frame)
        {
            IReadOnlyList<StyledRun> laeufe = LayoutFlowWalk.Runs(frame);
            // A frame without runs writes nothing, not even an empty paragraph, and its notes are
            // never looked up.
            if (laeufe.Count == 0) return string.Empty;

            if (LayoutFlowWalk.IsHeading(frame))
                return Ueberschrift(frame, laeufe);

            (string koerper, string ziel) = Inhalt(frame, laeufe);
            // Only the first run anchor becomes the paragraph id; a paragraph without anchors gets
            // no id attribute.
            string k = ziel is not null && ziel.Length > 0 ? $" id=\"{EscapeAttr(ziel)}\"" : string.Empty;
            return $"<p{k}>{koerper}</p>";
        }

        private string Ueberschrift(TextFrame frame, IReadOnlyList<StyledRun> laeufe)
        {
            int tiefe = LayoutFlowWalk.HeadingLevel(frame);
            (string koerper, string ziel) = Inhalt(frame, laeufe, ueberschrift: true);

            // Example: at depth 2, a level-1 heading first closes two sections down to depth 0,
            // then opens one, leaving depth 1. Going from depth 1 to a level-3 heading closes
            // nothing and opens two sections.
            StringBuilder oeffnen = new();
            // Erst zuruecktreten bis unter die Ebene der neuen Ueberschrift, dann so tief wie noetig.
            while (_tiefe >= tiefe)
            {
                oeffnen.Append("</section>");
                _tiefe--;
            }
            while (_tiefe < tiefe)
            {
                _tiefe++;
                // The id goes only on the section at the heading's own level; intermediate
                // sections opened to reach it carry none.
                string k = _tiefe == tiefe && ziel is not null && ziel.Length > 0 ? $" id=\"{EscapeAttr(ziel)}\"" : string.Empty;
                oeffnen.Append($"<section{k}>");
            }
            // The title sits in the innermost section just opened. Its runs were written with
            // ueberschrift true, so bold text is not wrapped in strong.
            oeffnen.Append($"<title><p>{koerper}</p></title>");
            return oeffnen.ToString();
        }

        /// <summary>
        /// Schreibt die Laeufe eines Absatzes und dabei zugleich die Fussnotenmarken, die
        /// an seinen Zeichen stehen. Der zweite Wert ist das erste Sprungziel des Absatzes;
        /// es wird zur Kennung des Absatzes oder Abschnitts.
        /// </summary>
        private (string Koerper, string Ziel) Inhalt(TextFrame frame, IReadOnlyList<StyledRun> laeufe,
                                                     bool ueberschrift = false)
        {
            // Notes are looked up by frame name, so a frame without a name carries no notes.
            string? rahme = frame.FrameName;
            IReadOnlyList<FlowNote> notenDieses = rahme is not null
                ? _dokument.TextAnnotations.NotesFor(rahme)
                : Array.Empty<FlowNote>();

            // One finding is added for each unnamed frame, as long as the document has notes
            // anywhere.
            if (rahme is null && _dokument.TextAnnotations.Notes.Count > 0)
                _befunde.Add("Ein Textrahmen ohne Namen kann keine Note tragen — der Anker haengt am Rahmennamen.");

            StringBuilder sb = new();
            string? ziel = null;

            // stelle is the offset of the current run's start within the frame text, a running
            // total of the run lengths.
            int stelle = 0;
            foreach (StyledRun lauf in laeufe)
            {
                // Example: runs "Hallo" (0–5) and " Welt" (5–10) with notes at 3, 5 and 10. The
                // note at 3 lies strictly inside the first run and splits it into "Hal" and "lo".
                // The note at 5 equals the second run's start, so its mark comes before " Welt".
                // The note at 10 is left for the loop after the last run. The strict bounds keep a
                // boundary offset from being written twice.
                int ende = stelle + lauf.Text.Length;
                // Die Stellen in diesem Lauf, an denen eine Fußnote steht, zerschneiden
                // seinen Text.
                List<int> schnitte = notenDieses
                    .Where(n => n.Anchor.Offset > stelle && n.Anchor.Offset < ende)
                    .Select(n => n.Anchor.Offset)
                    .Distinct()
                    .Order()
                    .ToList();

                // Noten am Anfang des Laufs stehen vor seinem Text.
                foreach (FlowNote note in notenDieses.Where(n => n.Anchor.Offset == stelle))
                    sb.Append(Notenmarke(note));

                // Das Sprungziel ist ein Lauf-Merkmal; FB2 kennt keine Kennung am Lauf,
                // nur am Absatz. Mehrere Marken in einem Absatz gehen verloren, die erste
                // siegt — und der Verlust geht in die Befunde.
                if (!string.IsNullOrEmpty(lauf.Anchor))
                {
                    // The first anchor wins; each later anchor only adds a finding.
                    if (ziel is null) ziel = lauf.Anchor;
                    else
                        _befunde.Add($"Das Sprungziel „{lauf.Anchor}\" steht mitten im Absatz; " +
                                     "FB2 kennt eine Kennung nur am ganzen Absatz, und die " +
                                     "traegt bereits ein anderes Ziel.");
                }

                // zeit is the start of the remainder not yet written. Each cut writes the piece up
                // to the cut and then the marks that sit there.
                int zeit = stelle;
                foreach (int schnitt in schnitte)
                {
                    // Slices are relative to the run, so the absolute offsets are shifted back by
                    // stelle.
                    sb.Append(Lauf(frame, lauf, ueberschrift, lauf.Text[(zeit - stelle)..(schnitt - stelle)]));
                    foreach (FlowNote note in notenDieses.Where(n => n.Anchor.Offset == schnitt))
                        sb.Append(Notenmarke(note));
                    zeit = schnitt;
                }
                // Writes the remainder after the last cut, or the whole text when there was no
                // cut.
                sb.Append(Lauf(frame, lauf, ueberschrift, lauf.Text[(zeit - stelle)..]));

                stelle = ende;
            }

            // Die Fußnote am Ende des Textes hat kein Zeichen mehr, an dem sie stehen
            // koennte; sie steht danach.
            foreach (FlowNote note in notenDieses.Where(n => n.Anchor.Offset >= stelle))
                sb.Append(Notenmarke(note));

            // An empty string stands for no anchor; callers test its length.
            return (sb.ToString(), ziel ?? string.Empty);
        }

        /// <summary>
        /// Die Marke an der Zeichenstelle; der Notentext geht in den Noten-<c>body</c>
        /// am Ende.
        /// </summary>
        private string Notenmarke(FlowNote note)
        {
            // xsd:NCName — ein Buchstabe am Anfang ist noetig.
            string kennung = $"n{++_notenZaehler}";
            // The id counts up across the whole document, so the third mark written gets n3 and
            // its note text is queued under that id.
            _noten.Add((kennung, note.Text));

            // The visible mark is the note's own Marker when that is non-empty, otherwise the
            // running number, so a third note without a marker shows "3".
            string kennzeichen = note.Marker.Length > 0
                ? note.Marker
                : _notenZaehler.ToString(CultureInfo.InvariantCulture);

            // l:href im Hyperlink-Namensraum; type="note" kennzeichnet den Verweis als Fussnote.
            return $"<a l:href=\"#{kennung}\" type=\"note\">{Escape(kennzeichen)}</a>";
        }

        private string Lauf(TextFrame frame, StyledRun lauf, bool ueberschrift, string? stueck = null)
        {
            TextStyle stil = LayoutFlowWalk.StyleOf(lauf, frame);
            // Der Text kommt als Stueck hinein: Fussnotenmarken stehen im selben Lauf und
            // zerschneiden ihn.
            string text = stueck ?? lauf.Text;
            // Empty pieces return here before any finding is recorded.
            if (text.Length == 0) return string.Empty;

            string ausgabe = Escape(text);

            // The wrappers nest in this order: strikethrough innermost, then emphasis, strong, sup
            // or sub, and the link outermost. Bold italic text becomes
            // <strong><emphasis>x</emphasis></strong>.
            if (stil.LineThrough)
                ausgabe = $"<strikethrough>{ausgabe}</strikethrough>";
            if (IstKursiv(stil))
                ausgabe = $"<emphasis>{ausgabe}</emphasis>";
            if (IstFett(stil) && !ueberschrift)
                // Nicht in der Ueberschrift: die ist schon fett.
                ausgabe = $"<strong>{ausgabe}</strong>";
            // A rise within ±0.01 counts as the baseline.
            if (stil.Rise > 0.01)
                ausgabe = $"<sup>{ausgabe}</sup>";
            else if (stil.Rise < -0.01)
                ausgabe = $"<sub>{ausgabe}</sub>";

            // LinkUrl takes precedence; an internal target "kap1" becomes the href "#kap1".
            string? ziel = lauf.LinkUrl ?? (lauf.LinkTarget is { Length: > 0 } ich ? "#" + ich : null);
            if (ziel is { Length: > 0 })
                ausgabe = $"<a l:href=\"{EscapeAttr(ziel)}\">{ausgabe}</a>";

            // Was kein FB2-Mittel hat, steht im Befund.
            IReadOnlyList<double>? markierung = lauf.HighlightColor;
            // Findings are recorded per piece, so a run split by note marks reports its highlight
            // once per piece, and each finding quotes the full run text.
            if (markierung is { Count: > 0 })
                _befunde.Add($"Die Hervorhebung auf „{lauf.Text}\" wurde uebergangen: FB2 kennt " +
                             "keinen Textmarker.");

            // Die Sprache eines Laufs wird nicht geschrieben, sondern gemeldet.
            string? sprache = lauf.Language;
            // Like the highlight, the language finding repeats for each piece of a split run.
            if (sprache is { Length: > 0 })
            {
                _befunde.Add($"Die Sprache „{sprache}\" auf „{lauf.Text}\" wurde uebergangen: " +
                             "ob ein FB2-Lauf ein xml:lang tragen darf, ist hier nicht " +
                             "gegen das amtliche Schema geprueft, und eine geratene Angabe " +
                             "koennte die Datei unlesbar machen.");
            }

            return ausgabe;
        }

        private string Tabelle(TableFrame table)
        {
            // Merged regions only trigger the finding; every cell is still written on its own.
            if (table.GetMergeRegions().Count > 0)
                _befunde.Add("Die Tabelle hat verbundene Zellen; FB2-Tabellen tragen keinen " +
                             "Zellverbund, jede Zelle steht einzeln.");
            // This finding is added for every table, whatever its content.
            _befunde.Add("Eine Tabelle wurde als <table> geschrieben; nicht jeder FB2-Leser " +
                         "zeigt Tabellen an.");

            // The column count comes from ColumnWidths, the row count from RowCount.
            int spalten = table.ColumnWidths.Count;
            StringBuilder sb = new("<table>");
            for (int r = 0; r < table.RowCount; r++)
            {
                sb.Append("<tr>");
                // The first HeaderRowCount rows use th cells.
                string zellmarke = r < table.HeaderRowCount ? "th" : "td";
                for (int c = 0; c < spalten; c++)
                {
                    StringBuilder zelle = new();
                    TableCell zielle = table.Cell(r, c);
                    foreach (LayoutObject o in zielle.Objects)
                    {
                        // Only text frames contribute; other objects in a cell are skipped without
                        // a finding.
                        if (o is not TextFrame tf) continue;
                        // Paragraphs in one cell run together without p elements, and the anchor
                        // is dropped. Any note marks are still queued for the notes body.
                        zelle.Append(Inhalt(tf, LayoutFlowWalk.Runs(tf)).Koerper);
                    }
                    sb.Append($"<{zellmarke}>{zelle}</{zellmarke}>");
                }
                sb.Append("</tr>");
            }
            return sb.Append("</table>").ToString();
        }

        private string Liste(ListFrame list)
        {
            // One finding is added per list.
            _befunde.Add("Eine Aufzaehlung wurde als Folge von Absaetzen mit Aufzaehlungszeichen " +
                         "geschrieben: FB2 kennt kein Listen-Element.");
            StringBuilder sb = new();
            // Holds one counter per level 0 to 8, which matches the clamp below.
            int[] zaehler = new int[9];
            for (int i = 0; i < list.ItemCount; i++)
            {
                int tiefe = Math.Clamp(list.ItemLevel(i), 0, 8);
                // A level uses its own marker when one is defined, otherwise the list-wide marker.
                ListMarker art = tiefe < list.Levels.Count ? list.Levels[tiefe].Marker : list.Marker;

                // Example with decimal markers and levels 0, 1, 1, 0: the items show "1.", "1.",
                // "2.", "2.". Each item resets all deeper counters, so a level-1 item after that
                // restarts at "1.".
                zaehler[tiefe]++;
                for (int w = tiefe + 1; w < zaehler.Length; w++)
                    zaehler[w] = 0;

                // FB2 kennt keine verschachtelten Aufzaehlungen; die Ebene wird als Einzug
                // aus geschuetzten Leerzeichen vor das Zeichen geschrieben.
                string einzug = new string('\u00A0', tiefe * 4);
                // The indent is four no-break spaces per level, so level 2 gets eight, followed by
                // the marker and one space.
                string marke = $"{einzug}{Zeichen(art, zaehler[tiefe])} ";
                IReadOnlyList<StyledRun>? laeufe = list.ItemRuns(i);
                // The runs supply only their text, and their styles are not applied; ItemText is
                // used when an item has no runs.
                string kopf = laeufe is { Count: > 0 }
                    ? string.Concat(laeufe.Select(r => Escape(r.Text)))
                    : Escape(list.ItemText(i));
                sb.Append($"<p>{Escape(marke)}{kopf}</p>");
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------------
        // Bilder und ihre <binary>-Teile
        // ------------------------------------------------------------------

        private string Bild(ImageFrame bild)
        {
            // Geschrieben werden nur PNG und JPEG; umkodiert wird nicht, anderes entfaellt
            // samt Befund.
            ReadOnlySpan<byte> daten = bild.ImageBytes.Span;
            // The type is decided from the first two bytes plus a minimum length; the bytes
            // themselves are never converted.
            string art;
            if (daten.Length > 8 && daten[0] == 0x89 && daten[1] == 0x50)
                art = "image/png";
            else if (daten.Length > 3 && daten[0] == 0xFF && daten[1] == 0xD8)
                art = "image/jpeg";
            else
            {
                _befunde.Add("Ein Bild liegt weder als PNG noch als JPEG vor; FB2 traegt nur " +
                             "diese beiden, und umkodiert wird nicht — das Bild wurde uebergangen.");
                return string.Empty;
            }

            // The image paragraph refers to its binary part through #img1, #img2 and so on.
            string kennung = $"img{++_bildZaehler}";
            // The bytes are kept as they are and encoded only when Binaerteile runs.
            _bilder.Add((kennung, art, bild.ImageBytes));
            return $"<p><image l:href=\"#{kennung}\"/></p>";
        }

        /// <summary>Die Noten als eigene <c>&lt;body name="notes"&gt;</c> am Ende.</summary>
        private string Notenkoerper()
        {
            // Without any note marks no second body is written.
            if (_noten.Count == 0) return string.Empty;

            StringBuilder sb = new("<body name=\"notes\">");
            foreach ((string kennung, string text) in _noten)
            {
                // Each section id matches the href of its mark. The section title shows that id,
                // such as n1, rather than the visible marker.
                sb.Append($"<section id=\"{kennung}\"><title><p>{Escape(kennung)}</p></title><p>{Escape(text)}</p></section>");
            }
            return sb.Append("</body>").ToString();
        }

        private string Binaerteile()
        {
            StringBuilder sb = new();
            foreach ((string kennung, string art, ReadOnlyMemory<byte> inhalt) in _bilder)
            {
                sb.Append($"<binary id=\"{kennung}\" content-type=\"{art}\">");
                // Base64 is written as one line with no breaks.
                sb.Append(Convert.ToBase64String(inhalt.Span, Base64FormattingOptions.None));
                sb.Append("</binary>");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Adds &amp;quot; on top of Escape, because attribute values are written in double quotes.
        /// </summary>
        private static string EscapeAttr(string wert)
            => Escape(wert).Replace("\"", "&quot;", StringComparison.Ordinal);

        /// <summary>
        /// Bold means one of the six standard bold fonts, or a FontName that contains "bold" in any
        /// case.
        /// </summary>
        private static bool IstFett(TextStyle stil)
            => stil.Font is StandardFont.HelveticaBold or StandardFont.HelveticaBoldOblique
                         or StandardFont.TimesBold or StandardFont.TimesBoldItalic
                         or StandardFont.CourierBold or StandardFont.CourierBoldOblique
            || (stil.FontName?.Contains("bold", StringComparison.OrdinalIgnoreCase) ?? false);

        /// <summary>
        /// Italic means one of the six standard oblique or italic fonts, or a FontName that
        /// contains "italic" or "oblique".
        /// </summary>
        private static bool IstKursiv(TextStyle stil)
            => stil.Font is StandardFont.HelveticaOblique or StandardFont.HelveticaBoldOblique
                         or StandardFont.TimesItalic or StandardFont.TimesBoldItalic
                         or StandardFont.CourierOblique or StandardFont.CourierBoldOblique
            || (stil.FontName?.Contains("italic", StringComparison.OrdinalIgnoreCase) ?? false)
            || (stil.FontName?.Contains("oblique", StringComparison.OrdinalIgnoreCase) ?? false);

        /// <summary>
        /// Letters end in ")", numbers and roman numerals in ".", and bullets stand alone. None
        /// gives an empty marker, which leaves only the indent and the space.
        /// </summary>
        private static string Zeichen(ListMarker marke, int nummer) => marke switch
        {
            ListMarker.None => string.Empty,
            ListMarker.Decimal => nummer.ToString(CultureInfo.InvariantCulture) + ".",
            ListMarker.LowercaseAlpha => Buchstabe(nummer, 'a') + ")",
            ListMarker.UppercaseAlpha => Buchstabe(nummer, 'A') + ")",
            ListMarker.LowercaseRoman => Roemisch(nummer).ToLowerInvariant() + ".",
            ListMarker.UppercaseRoman => Roemisch(nummer) + ".",
            ListMarker.CircleBullet => "◦",
            ListMarker.SquareBullet => "▪",
            _ => "•",
        };

        /// <summary>
        /// Uses bijective base 26: 1 → a, 26 → z, 27 → aa, 28 → ab. Numbers below 1 count as 1.
        /// </summary>
        private static string Buchstabe(int nummer, char basis)
        {
            StringBuilder sb = new();
            int wert = Math.Max(1, nummer);
            while (wert > 0)
            {
                // Decrementing before the modulo is what maps 26 to "z" instead of "ba".
                wert--;
                sb.Insert(0, (char)(basis + wert % 26));
                wert /= 26;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Takes the largest values first: 14 takes X and then IV, giving XIV, and 1994 gives
        /// MCMXCIV. Numbers below 1 count as 1.
        /// </summary>
        private static string Roemisch(int nummer)
        {
            (int Wert, string Zeichen)[] stufen =
            {
                (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"),
                (90, "XC"), (50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"),
                (4, "IV"), (1, "I"),
            };
            StringBuilder sb = new();
            int wert = Math.Max(1, nummer);
            foreach ((int zahl, string zeichen) in stufen)
            {
                while (wert >= zahl)
                {
                    sb.Append(zeichen);
                    wert -= zahl;
                }
            }
            return sb.ToString();
        }
    }
}
