/*
 * Converts a layout document, or a flow document by way of its unrendered layout, into an RTF byte
 * array and also returns a list of findings for content that could not be written. Each call
 * creates its own private writer. That writer renders the body first, which fills the font, color
 * and revision-author lists and the findings as a side effect, and only then builds the header
 * tables from those lists. Paragraph text is cut at run boundaries and at annotation anchors, so
 * that footnotes, comments, deletions and insertions land at their character offsets. Optional
 * page maps produce bookmarks and PAGEREF fields for comments and cross-references, and all text
 * goes through Escape before the final ASCII encoding.
 */
using AlnoTo.Fonts;
using AlnoTo.Layout;

namespace Wellavik.PDFTools.Rtf;

/// <summary>
/// Schreibt ein Layoutdokument als RTF: Textformatierung, Absaetze, Tabellen, Listen, Bilder,
/// Fussnoten, Kommentare, nachverfolgte Aenderungen, Seitenfelder und die Informationsangaben.
/// </summary>
/// <remarks>
/// <para>RTF ist Klartext; geschrieben wird 7-Bit-ASCII, jedes Zeichen ueber 127 als \u-Eintrag mit
/// ?-Ersatzzeichen.</para>
/// <para>Was sich nicht abbilden laesst — Kopf- und Fusszeilen, die Seiteneinrichtung weiterer Abschnitte,
/// verbundene Zellen, echte Listentabellen, Bilder ausser PNG und JPEG, unbekannte Sprachkennungen —,
/// steht in der Befundliste.</para>
/// </remarks>
public static class RtfWriter
{
    /// <summary>
    /// Twips are twentieths of a point, so Twips multiplies by this factor; for example 72 pt
    /// becomes 1440 twips.
    /// </summary>
    private const double TwipsProPunkt = 20.0;

    /// <summary>Schreibt das Dokument als RTF.</summary>
    /// <param name="document">Das Dokument.</param>
    /// <returns>Die RTF-Datei.</returns>
    public static byte[] Write(FlowDocument document) => Write(document, out _);

    /// <summary>Schreibt das Dokument als RTF mit Befundliste.</summary>
    /// <param name="document">Das Dokument.</param>
    /// <param name="unsupported">Die nicht schreibbaren Stellen.</param>
    /// <returns>Die RTF-Datei.</returns>
    public static byte[] Write(FlowDocument document, out IReadOnlyList<string> unsupported)
    {
        ArgumentNullException.ThrowIfNull(document);
        // The out value of the conversion is discarded, and only the writer's own findings reach
        // the caller.
        return Write(document.ToUnrenderedLayout(out _), out unsupported);
    }

    /// <summary>Schreibt das Layoutdokument als RTF.</summary>
    public static byte[] Write(LayoutDocument document) => Write(document, out _);

    /// <summary>Schreibt ein Layoutdokument als RTF mit Befundliste.</summary>
    public static byte[] Write(LayoutDocument document, out IReadOnlyList<string> unsupported)
        => Write(document, framePages: null, crossReferencePages: null, out unsupported);

    /// <summary>
    /// Schreibt ein Layoutdokument als RTF; <paramref name="framePages"/> liefert je Rahmenname
    /// die Seite (nullbasiert) fuer die Seitenangabe der Kommentare, <paramref name="crossReferencePages"/>
    /// je Verweisziel die Seite fuer das Seitenfeld eines Verweises.
    /// </summary>
    internal static byte[] Write(LayoutDocument document, IReadOnlyDictionary<string, int>? framePages,
        IReadOnlyDictionary<string, int>? crossReferencePages, out IReadOnlyList<string> unsupported)
    {
        ArgumentNullException.ThrowIfNull(document);
        // A fresh writer per call keeps the collected fonts, colors, authors and bookmark sets
        // from carrying over into another call.
        var writer = new Schreiblauf(document, framePages, crossReferencePages);
        var bytes = writer.Schreiben();
        // The findings are read only after Schreiben, because rendering the body and the header is
        // what fills them.
        unsupported = writer.Befunde;
        return bytes;
    }

    /// <summary>RTF-Steuerzeichenquotierung: Backslash, geschweifte Klammern und der Rest >127 als \u-Eintrag mit ?-Ersatzzeichen.</summary>
    private static string Escape(string text)
    {
        var sb = new System.Text.StringBuilder(text.Length);
        foreach (var c in text)
        {
            switch (c)
            {
                case '\\':
                    // A literal backslash becomes a doubled one, and braces get a backslash, so
                    // text can never open or close an RTF group or start a control word.
                    sb.Append("\\\\");
                    break;
                case '{':
                    sb.Append("\\{");
                    break;
                case '}':
                    sb.Append("\\}");
                    break;
                case '\n':
                    // A bare line end is no break in RTF; the line break inside a paragraph is \line.
                    sb.Append("\\line ");
                    break;
                default:
                    // Every char below 128 passes through unchanged, including tab and carriage
                    // return; only backslash, braces and line feed are rewritten.
                    if (c < 128)
                    {
                        sb.Append(c);
                    }
                    else
                    {
                        // RTF-\u erwartet den Wert als vorzeichenbehaftete 16-Bit-Zahl (0..32767 bzw. -32768..-1).
                        sb.Append("\\u").Append((short)c).Append('?');
                    }

                    break;
            }
        }

        return sb.ToString();
    }

    /// <summary>Der Schreiblauf: Schrift- und Farbtabelle werden beim Durchgang gesammelt.</summary>
    private sealed class Schreiblauf
    {
        /// <summary>
        /// The source document; the body walk and the header both read from it.
        /// </summary>
        private readonly LayoutDocument _dokument;
        /// <summary>
        /// Frame name to zero-based page; used for the page note of comments and their bookmarks.
        /// It may be null.
        /// </summary>
        private readonly IReadOnlyDictionary<string, int>? _framePages;
        /// <summary>
        /// Cross-reference target name to zero-based page; used for PAGEREF fields and target
        /// bookmarks. It may be null.
        /// </summary>
        private readonly IReadOnlyDictionary<string, int>? _crossReferencePages;
        /// <summary>
        /// Index 0 is preset so that \deff0 in the header always names an existing font; further
        /// names are appended by SchriftIndex.
        /// </summary>
        private readonly List<string> _schriften = ["Times New Roman"];
        /// <summary>
        /// Starts empty because entry 0 of the RTF color table is the empty color written as a bare
        /// ';', so the list position plus one is the RTF index.
        /// </summary>
        private readonly List<(int R, int G, int B)> _farben = [];
        /// <summary>
        /// Index 0 holds a placeholder author, so real authors get index 1 or higher, and a list of
        /// count 1 means no revision was written.
        /// </summary>
        private readonly List<string> _revisionsAutoren = ["Unbekannt"];
        /// <summary>
        /// Collected while writing; each unmappable element adds one text, and some elements can
        /// add the same text more than once.
        /// </summary>
        private readonly List<string> _befunde = [];

        public Schreiblauf(LayoutDocument dokument, IReadOnlyDictionary<string, int>? framePages = null, IReadOnlyDictionary<string, int>? crossReferencePages = null)
        {
            _dokument = dokument;
            _framePages = framePages;
            _crossReferencePages = crossReferencePages;
        }

        /// <summary>
        /// Exposes the live list, which is complete only after Schreiben has returned.
        /// </summary>
        internal IReadOnlyList<string> Befunde => _befunde;

        /// <summary>Die Seite eines Rahmens in nutzerlesbarer 1-Basis; false, wenn sie unbekannt ist.</summary>
        private static bool TryGetPage(IReadOnlyDictionary<string, int>? pages, string? name, out int pageNumber)
        {
            // Needs a non-empty name and a map that contains it; otherwise no page is reported.
            if (name is { Length: > 0 } && pages is not null && pages.TryGetValue(name, out var page))
            {
                // The maps are zero-based and the text shows the page as readers count it, so page
                // 0 becomes 1.
                pageNumber = page + 1;
                return true;
            }

            // Callers check the returned bool and never use this 0.
            pageNumber = 0;
            return false;
        }

        /// <summary>
        /// Keeps ASCII letters and digits and turns every other char into '_', so "Kap. 3" becomes
        /// "Kap__3"; an empty input becomes "ziel".
        /// </summary>
        private static string LesezeichenName(string roh)
        {
            var sb = new System.Text.StringBuilder(roh.Length);
            foreach (var c in roh)
            {
                sb.Append(char.IsAsciiLetterOrDigit(c) ? c : '_');
            }

            return sb.Length == 0 ? "ziel" : sb.ToString();
        }

        /// <summary>
        /// Ein leeres Lesezeichen (Start und Ende an derselben Stelle) fuer einen Namen mit bekannter Seite;
        /// jedes Lesezeichen wird nur einmal geschrieben.
        /// </summary>
        private static string PunktLesezeichen(string? name, IReadOnlyDictionary<string, int>? pages, HashSet<string> written, string praefix)
        {
            // Writes a bookmark only where a page is known, which is the only case where a PAGEREF
            // field for it is built.
            if (name is null || name.Length == 0 || pages is null || !pages.ContainsKey(name))
            {
                return string.Empty;
            }

            var marke = praefix + LesezeichenName(name);
            // HashSet.Add returns false for a mark already written, so a second frame with the
            // same name yields no duplicate bookmark.
            return written.Add(marke) ? "{\\*\\bkmkstart " + marke + "}{\\*\\bkmkend " + marke + "}" : string.Empty;
        }

        // ----- Dateikopf und Informationsangaben -----

        private readonly HashSet<string> _framePageBookmarksWritten = new(StringComparer.Ordinal);
        /// <summary>
        /// Kept separate from the frame set because the two bookmark kinds use different prefixes,
        /// so their marks never clash.
        /// </summary>
        private readonly HashSet<string> _crossReferenceBookmarksWritten = new(StringComparer.Ordinal);

        /// <summary>Baut die RTF-Datei: Steuerkopf, Tabellen, Dokumentangaben und der Inhalt.</summary>
        internal byte[] Schreiben()
        {
            // The body must be built before the header: it fills the font, color and author lists
            // that the header tables are made from.
            var koerper = Koerper();
            var kopf = new System.Text.StringBuilder();
            kopf.Append("{\\rtf1\\ansi\\ansicpg1252\\deff0")
                .Append(Schrifttabelle())
                .Append(Farbtabelle())
                .Append(Revisionstabelle())
                .Append(Infoblock())
                .Append(Seiteneinrichtung());
            // The final brace closes the group opened by {\rtf1; the string is ASCII-encoded, and
            // Escape has already replaced every char above 127.
            return System.Text.Encoding.ASCII.GetBytes(kopf.Append(koerper).Append('}').ToString());
        }

        /// <summary>Die Schrifttabelle aus der Schriftliste.</summary>
        private string Schrifttabelle()
        {
            var sb = new System.Text.StringBuilder("{\\fonttbl");
            for (var i = 0; i < _schriften.Count; i++)
            {
                // The font number \fN is the list position, which is the value SchriftIndex
                // returned to the body; \fnil leaves the family open and ';' ends the entry.
                sb.Append(System.Globalization.CultureInfo.InvariantCulture, $"{{\\f{i}\\fnil {Escape(_schriften[i])};}}");
            }

            return sb.Append('}').ToString();
        }

        private string Farbtabelle()
        {
            // The ';' right after \colortbl is entry 0, the empty color; stored colors therefore
            // start at index 1.
            var sb = new System.Text.StringBuilder("{\\colortbl;");
            foreach (var farbe in _farben)
            {
                // The channels are written in list order, which must match the 1-based indexes
                // FarbIndex has already handed out.
                sb.Append(System.Globalization.CultureInfo.InvariantCulture, $"\\red{farbe.R}\\green{farbe.G}\\blue{farbe.B};");
            }

            return sb.Append('}').ToString();
        }

        /// <summary>Die Autorentabelle der nachverfolgten Aenderungen; ohne Aenderungen bleibt sie leer.</summary>
        private string Revisionstabelle()
        {
            // Only the placeholder is present, so no revision was written and the table is left
            // out.
            if (_revisionsAutoren.Count <= 1)
            {
                return string.Empty;
            }

            // The placeholder is written first, so each author's position in the list is the
            // number used by \revauth and \revauthdel.
            var sb = new System.Text.StringBuilder("{\\*\\revtbl");
            foreach (var autor in _revisionsAutoren)
            {
                sb.Append(System.Globalization.CultureInfo.InvariantCulture, $"{{{Escape(autor)};}}");
            }

            return sb.Append('}').ToString();
        }

        /// <summary>Die Dokumentangaben des Kopfbereichs.</summary>
        private string Infoblock()
        {
            // Each property is written only if it is non-empty; if none is, the whole \info group
            // is left out.
            var sb = new System.Text.StringBuilder();
            TextAnnotationsGeschrieben(sb, "title", _dokument.Title);
            TextAnnotationsGeschrieben(sb, "author", _dokument.Author);
            TextAnnotationsGeschrieben(sb, "subject", _dokument.Subject);
            TextAnnotationsGeschrieben(sb, "keywords", _dokument.Keywords);
            TextAnnotationsGeschrieben(sb, "company", _dokument.Company);
            TextAnnotationsGeschrieben(sb, "category", _dokument.Category);
            TextAnnotationsGeschrieben(sb, "doccomm", _dokument.Comments);
            TextAnnotationsGeschrieben(sb, "operator", _dokument.LastModifiedBy);
            // The braces wrap all collected property groups in one \info destination.
            return sb.Length == 0 ? string.Empty : $"{{\\info{sb}}}";
        }

        /// <summary>Seitenformat, Raender, Spalten und die abschnittsweise Seitenzahl aus dem ersten Abschnitt.</summary>
        private string Seiteneinrichtung()
        {
            // Only the first section's setup is written; with no sections the fallbacks below
            // decide the page size.
            var ersterAbschnitt = _dokument.Sections.Count > 0 ? _dokument.Sections[0].Section : null;
            if (_dokument.Sections.Count > 1)
            {
                // One finding covers all sections after the first.
                _befunde.Add($"Das Dokument hat {_dokument.Sections.Count} Abschnitte; geschrieben wird die " +
                             "Seiteneinrichtung des ersten (das Modell fuehrt je Abschnitt eine Seitenzahl, keine Umbruchstelle im Text).");
            }

            // Running texts are checked in every section, but the break means at most one finding
            // is added, naming the first section that has them.
            foreach (var bereich in _dokument.Sections)
            {
                if (bereich.Section.RunningText is not null || bereich.Section.FirstPageRunningText is not null
                    || bereich.Section.EvenPageRunningText is not null)
                {
                    _befunde.Add($"Der Abschnitt „{bereich.Section.Name}\" hat Kopf-/Fusszeilen; RTF-Kopf- und " +
                                 "Fusszeilen werden nicht geschrieben.");
                    break;
                }
            }

            // The fallback order is the first section's page size, then the first flow region,
            // then the first page, and otherwise A4.
            var size = ersterAbschnitt?.PageSize
                       ?? (_dokument.FlowRegions.Count > 0 ? _dokument.FlowRegions[0].PageSize
                           : _dokument.Pages.Count > 0 ? _dokument.Pages[0].Size : PageSize.A4);
            var sb = new System.Text.StringBuilder();
            // For example a 612 × 792 pt page gives \paperw12240\paperh15840.
            sb.Append(System.Globalization.CultureInfo.InvariantCulture,
                $"\\paperw{Twips(size.WidthPoints)}\\paperh{Twips(size.HeightPoints)}");
            // \revisions turns on revision marking in the reader only when the document carries
            // tracked changes.
            if (_dokument.TextAnnotations.Revisions.Count > 0)
            {
                sb.Append("\\revisions");
            }

            // \sectd resets section formatting before the section page size repeats the document
            // size.
            sb.Append(System.Globalization.CultureInfo.InvariantCulture,
                $"\\sectd\\pgwsxn{Twips(size.WidthPoints)}\\pghsxn{Twips(size.HeightPoints)}");
            // Margins, columns and page numbering exist only on a section, so without one only the
            // page size is written.
            if (ersterAbschnitt is not null)
            {
                sb.Append(System.Globalization.CultureInfo.InvariantCulture,
                    $"\\margl{Twips(ersterAbschnitt.MarginLeft)}\\margr{Twips(ersterAbschnitt.MarginRight)}" +
                    $"\\margt{Twips(ersterAbschnitt.MarginTop)}\\margb{Twips(ersterAbschnitt.MarginBottom)}");
                // A single column is the RTF default and is not written; \colsx is the gutter in
                // twips.
                if (ersterAbschnitt.ColumnCount > 1)
                {
                    sb.Append(System.Globalization.CultureInfo.InvariantCulture,
                        $"\\cols{ersterAbschnitt.ColumnCount}\\colsx{Twips(ersterAbschnitt.ColumnGutter)}");
                }

                if (ersterAbschnitt.RestartPageNumbering)
                {
                    // \pgnstarts sets the first page number that takes effect after the restart.
                    sb.Append(System.Globalization.CultureInfo.InvariantCulture,
                        $"\\pgnrestart\\pgnstarts{ersterAbschnitt.StartPageNumber}");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Rounds to the nearest twip: 10.5 pt gives 210 and 0.03 pt gives 1, and Math.Round sends
        /// exact halves to the even value.
        /// </summary>
        private static int Twips(double punkte) => (int)Math.Round(punkte * TwipsProPunkt);

        private static void TextAnnotationsGeschrieben(System.Text.StringBuilder ziel, string name, string? wert)
        {
            if (!string.IsNullOrEmpty(wert))
            {
                // The name is used directly as the control word, such as {\title …}, and only the
                // value is escaped.
                ziel.Append(System.Globalization.CultureInfo.InvariantCulture, $"{{\\{name} {Escape(wert)}}}");
            }
        }

        // ----- Inhalt -----

        /// <summary>Der Inhalt des Textkoerpers in Reihenfolge.</summary>
        private string Koerper()
        {
            var sb = new System.Text.StringBuilder();
            // The flow walk gives the content in reading order, and each object becomes RTF in
            // that order.
            foreach (var obj in LayoutFlowWalk.Content(_dokument))
            {
                switch (obj)
                {
                    case TextFrame satzRahmen:
                        sb.Append(Absatz(satzRahmen));
                        break;
                    case TableFrame tabelle:
                        sb.Append(Tabelle(tabelle));
                        break;
                    case ListFrame aufzaehlung:
                        sb.Append(Liste(aufzaehlung));
                        break;
                    case ImageFrame bild:
                        sb.Append(Bild(bild));
                        break;
                    default:
                        // Objects recognised as spacers are dropped without a finding; any other
                        // unknown type is skipped and reported by its type name.
                        if (!LayoutFlowWalk.IstAbstandhalter(obj))
                        {
                            _befunde.Add($"„{obj.GetType().Name}\" laesst sich in RTF nicht abbilden und wurde uebergangen.");
                        }

                        break;
                }
            }

            return sb.ToString();
        }

        // ----- Absaetze -----

        /// <summary>Ein Absatz: Absatzeigenschaften plus Inhalt mit Marken, Aenderungen und Notizen.</summary>
        private string Absatz(TextFrame frame)
        {
            // The runs are the paragraph text split by style, and their concatenated lengths
            // define the offsets that the annotation anchors use.
            var laeufe = LayoutFlowWalk.Runs(frame);
            if (laeufe.Count == 0)
            {
                // A frame without runs writes nothing at all, even if annotations point at it.
                return string.Empty; // ein leerer Rahmen traegt keinen Absatz, kein \par
            }

            // \pard\plain resets paragraph and character formatting, so the settings of the
            // previous paragraph do not carry over.
            var sb = new System.Text.StringBuilder("\\pard\\plain");
            // The space ends the last control word so that the content that follows is not read as
            // part of it.
            sb.Append(Absatzangaben(frame)).Append(' ');
            sb.Append(Inhalt(frame, laeufe));
            // The line feed is only for readability; RTF readers ignore a bare line feed in the
            // text stream.
            sb.Append("\\par").Append('\n');
            return sb.ToString();
        }

        /// <summary>Ausrichtung, Einzuege, Absatzabstand, Zeilenabstand und Zusammenhaltregeln.</summary>
        private string Absatzangaben(TextFrame frame)
        {
            var stil = frame.Style;
            var sb = new System.Text.StringBuilder();
            // \outlinelevel is zero-based, so a heading of level 1 is written as \outlinelevel0.
            if (LayoutFlowWalk.IsHeading(frame))
            {
                sb.Append(System.Globalization.CultureInfo.InvariantCulture,
                    $"\\outlinelevel{LayoutFlowWalk.HeadingLevel(frame) - 1}");
            }

            // Any alignment other than center, right or justify is written as left.
            sb.Append(stil.Alignment switch
            {
                TextAlignment.Center => "\\qc",
                TextAlignment.Right => "\\qr",
                TextAlignment.Justify => "\\qj",
                _ => "\\ql",
            });
            // Writes a value only when its magnitude exceeds 0.01 pt, and keeps the sign: a
            // first-line indent of -18 pt gives \fi-360.
            void Wenn(string befehl, double punkte)
            {
                if (Math.Abs(punkte) > 0.01)
                {
                    sb.Append(System.Globalization.CultureInfo.InvariantCulture, $"\\{befehl}{Twips(punkte)}");
                }
            }

            Wenn("li", stil.LeftIndent);
            Wenn("ri", stil.RightIndent);
            Wenn("fi", stil.TextIndent);
            Wenn("sb", stil.SpaceBefore);
            Wenn("sa", stil.ParagraphSpacing);
            // Exactly uses a negative \sl, so 14 pt gives \sl-280\slmult0; Multiple counts in
            // 240ths of a single line, so 1.5 gives \sl360\slmult1; an unknown rule writes
            // nothing.
            if (frame.LineSpacing is { } zeilenAbstand)
            {
                sb.Append(zeilenAbstand.Rule switch
                {
                    LineSpacingRule.Exactly => string.Create(System.Globalization.CultureInfo.InvariantCulture,
                        $"\\sl-{Twips(zeilenAbstand.Value)}\\slmult0"),
                    LineSpacingRule.AtLeast => string.Create(System.Globalization.CultureInfo.InvariantCulture,
                        $"\\sl{Twips(zeilenAbstand.Value)}\\slmult0"),
                    LineSpacingRule.Multiple => string.Create(System.Globalization.CultureInfo.InvariantCulture,
                        $"\\sl{(int)Math.Round(zeilenAbstand.Value * 240)}\\slmult1"),
                    _ => string.Empty,
                });
            }

            // \keep holds all lines of the paragraph together, and \keepn keeps it on the page of
            // the next paragraph.
            if (frame.KeepTogether)
            {
                sb.Append("\\keep"); // ganzer Absatz auf einer Seite
            }

            if (frame.KeepWithNext)
            {
                sb.Append("\\keepn");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Der Inhalt eines Absatzes: Textstuecke mit Marken und nachverfolgten Aenderungen; nach dem
        /// letzten Zeichen stehen die Notizen.
        /// </summary>
        private string Inhalt(TextFrame frame, IReadOnlyList<StyledRun> laeufe)
        {
            // Notes, comments and revisions are tied to a frame only by its name, so an unnamed
            // frame gets none of them.
            var rahmenname = frame.FrameName;
            var noten = rahmenname is not null ? _dokument.TextAnnotations.NotesFor(rahmenname) : [];
            var kommentare = rahmenname is not null ? Kommentare(rahmenname) : [];
            var aenderungen = rahmenname is not null ? Aenderungen(rahmenname) : [];
            // This finding is added for each unnamed frame whenever the document has any
            // annotation at all, even if none was meant for that frame.
            if (rahmenname is null && (_dokument.TextAnnotations.Notes.Count > 0 || _dokument.TextAnnotations.Comments.Count > 0 || _dokument.TextAnnotations.Revisions.Count > 0))
            {
                _befunde.Add("Ein Textrahmen ohne Namen kann keine Note, keinen Kommentar und keine nachverfolgte Aenderung tragen — " +
                             "der Anker haengt am Rahmennamen.");
            }

            // Schnittstellen: Anfang, jede Laufgrenze und die Anker der Anmerkungen.
            var marken = new SortedSet<int> { 0 };
            // When the loop ends, offset is the total text length, and every anchor mark below is
            // clamped to 0..offset.
            var offset = 0;
            foreach (var lauf in laeufe)
            {
                offset += lauf.Text.Length;
                // Every run end becomes a mark, so no piece later spans two runs without Stueck
                // splitting it.
                marken.Add(offset);
            }

            foreach (var note in noten)
            {
                // A note is placed at a point, so only its start offset is a mark.
                marken.Add(Math.Clamp(note.Anchor.Offset, 0, offset));
            }

            foreach (var kommentar in kommentare)
            {
                // A comment's reference is placed after the commented range, so the mark is its
                // end offset.
                marken.Add(Math.Clamp(kommentar.Anchor.Offset + kommentar.Anchor.Length, 0, offset));
            }

            foreach (var aenderung in aenderungen)
            {
                // Both ends of a revision become marks, so every piece lies wholly inside or
                // wholly outside it. For example, runs "Hallo " and "Welt" give marks {0, 6, 10},
                // and a revision at offset 2 with length 3 adds 2 and 5.
                marken.Add(Math.Clamp(aenderung.Anchor.Offset, 0, offset));
                marken.Add(Math.Clamp(aenderung.Anchor.Offset + aenderung.Anchor.Length, 0, offset));
            }

            // The SortedSet has already removed duplicates and sorted the marks in ascending
            // order, so adjacent pairs form non-overlapping pieces.
            var positionen = marken.ToList();
            var sb = new System.Text.StringBuilder();
            // The target bookmark stands at the start of the paragraph, and its prefix matches the
            // PAGEREF built in Lauf for the same name.
            sb.Append(PunktLesezeichen(frame.CrossReferenceName, _crossReferencePages, _crossReferenceBookmarksWritten, "kdx19ziel"));
            if (kommentare.Count > 0)
            {
                // Marke am Anfang des kommentierten Rahmens: PAGEREF des Kommentars meldet die Seite.
                sb.Append(PunktLesezeichen(rahmenname, _framePages, _framePageBookmarksWritten, "kdx19kommentar"));
            }

            // At each mark, the anchored items are written first and then the text up to the next
            // mark, so a note at offset 5 appears right before char 5.
            for (var i = 0; i + 1 < positionen.Count; i++)
            {
                var von = positionen[i];
                var bis = positionen[i + 1];
                EinfuegungenUndNoten(sb, frame, laeufe, noten, kommentare, aenderungen, von);
                Stueck(sb, frame, laeufe, aenderungen, von, bis);
            }

            // This last call writes the items anchored at the very end of the text, such as a
            // footnote after the last char, which no piece start reaches.
            EinfuegungenUndNoten(sb, frame, laeufe, noten, kommentare, aenderungen, offset);
            return sb.ToString();
        }

        /// <summary>Die Kommentare eines Rahmens in der Reihenfolge ihrer Verankerung.</summary>
        private IReadOnlyList<FlowComment> Kommentare(string rahmen)
            => _dokument.TextAnnotations.Comments.Where(k => k.Anchor.FrameName == rahmen).ToList();

        /// <summary>Die nachverfolgten Aenderungen eines Rahmens in der Reihenfolge ihrer Verankerung.</summary>
        private IReadOnlyList<FlowRevision> Aenderungen(string rahmen)
            => _dokument.TextAnnotations.Revisions.Where(r => r.Anchor.FrameName == rahmen).ToList();

        /// <summary>Notizen, gestrichene Bereiche und Kommentare an einer Schnittstelle.</summary>
        private void EinfuegungenUndNoten(System.Text.StringBuilder sb, TextFrame frame,
            IReadOnlyList<StyledRun> laeufe, IReadOnlyList<FlowNote> noten, IReadOnlyList<FlowComment> kommentare,
            IReadOnlyList<FlowRevision> aenderungen, int offset)
        {
            // Items are matched by exact, unclamped offset; at one mark the order is notes, then
            // deletions, then comments.
            foreach (var note in noten.Where(n => n.Anchor.Offset == offset))
            {
                // Endnote mit \ftnalt, sonst Fussnote.
                var art = note.Kind == FlowNoteKind.Endnote ? "\\ftnalt " : string.Empty;
                // The superscript \chftn is the reference mark in the text; the \footnote
                // destination repeats \chftn before the note text, and with \ftnalt it becomes an
                // endnote.
                sb.Append(System.Globalization.CultureInfo.InvariantCulture,
                    $"{{\\super \\chftn {{\\footnote {art}\\pard\\plain \\chftn {Escape(note.Text)}}}}}");
            }

            // Gestrichener Text steht nicht in den Laeufen; er wird an seiner Stelle als gestrichener Bereich geschrieben.
            foreach (var streichung in aenderungen.Where(r => r.Kind == FlowRevisionKind.Deleted && r.Anchor.Offset == offset))
            {
                // The author is looked up or appended here during the body walk, before
                // Revisionstabelle writes the table.
                var autor = AutorIndex(streichung.Author);
                // \deleted marks the group as removed text and \revauthdel names the author by
                // table index.
                sb.Append(System.Globalization.CultureInfo.InvariantCulture, $"{{\\deleted\\revauthdel{autor} ");
                // Deleted text takes the style of the first run, or of the frame if there are no
                // runs; with no run given, highlight and language are not written.
                sb.Append(Zeichenangaben(laeufe.Count > 0 ? LayoutFlowWalk.StyleOf(laeufe[0], frame) : frame.Style, null));
                // The deleted text comes from the revision, because it is not part of the runs.
                sb.Append(' ').Append(Escape(streichung.Text)).Append('}');
            }

            // Kommentar als RTF-Feldkommentar (\chatn): Bezugszeichen ist das Kuerzel, der
            // Inhalt die Kommentarnotiz mit Autor-, Tages-, Antwort- und Erledigtangabe.
            foreach (var kommentar in kommentare.Where(k => k.Anchor.Offset + k.Anchor.Length == offset))
            {
                // The initials become the visible reference of the comment.
                var kuerzel = Kuerzel(kommentar.Author);
                sb.Append(System.Globalization.CultureInfo.InvariantCulture,
                    $"{{\\*\\atnid {Escape(kuerzel)}}}{{\\*\\atnauthor {Escape(kommentar.Author)}}}");
                // The date is written only when a timestamp is present, and it is escaped like the
                // rest of the text.
                if (!string.IsNullOrEmpty(kommentar.Timestamp))
                {
                    sb.Append(System.Globalization.CultureInfo.InvariantCulture,
                        $"{{\\*\\atndate {Escape(kommentar.Timestamp)}}}");
                }

                // Reply and resolved state are written as plain text after the comment, with no
                // separate RTF markup.
                var antwort = kommentar.ReplyTo is null ? string.Empty : " (Antwort auf " + Escape(kommentar.ReplyTo) + ")";
                var erledigt = kommentar.Resolved ? " [erledigt]" : string.Empty;
                // Die Kommentarnotiz zeigt auf die Seite des kommentierten Rahmens (PAGEREF des Kommentar-Lesezeichens).
                var seite = string.Empty;
                // A page note is added only when the frame's page is known; the same condition
                // made Inhalt write the bookmark this note refers to.
                if (TryGetPage(_framePages, frame.FrameName, out var kommentarSeite))
                {
                    // The name must match the bookmark written by PunktLesezeichen in Inhalt;
                    // FrameName is non-null here because TryGetPage succeeded.
                    var lesezeichen = "kdx19kommentar" + LesezeichenName(frame.FrameName!);
                    // The doubled backslash is an escaped backslash, so the field instruction
                    // reads PAGEREF name \h. The field result holds the precomputed page, which a
                    // reader that does not update fields shows unchanged.
                    seite = " (S. {\\field{\\*\\fldinst{PAGEREF " + lesezeichen + " \\\\h}}"
                            + "{\\fldrslt " + kommentarSeite.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}})";
                }

                // The first \chatn places the reference in the text, and the \annotation
                // destination holds the comment text with its suffixes.
                sb.Append(System.Globalization.CultureInfo.InvariantCulture,
                    $"\\chatn{{\\*\\annotation \\pard\\plain \\chatn {Escape(kommentar.Text)}{antwort}{erledigt}{seite}}}");
            }
        }

        /// <summary>Ein Textstueck, Lauf fuer Lauf, mit der nachverfolgten Einfuegung, die es umfasst.</summary>
        private void Stueck(System.Text.StringBuilder sb, TextFrame frame, IReadOnlyList<StyledRun> laeufe,
            IReadOnlyList<FlowRevision> aenderungen, int von, int bis)
        {
            // Adjacent marks can be equal only if clamping made them equal, and such an empty
            // piece writes nothing.
            if (bis <= von)
            {
                return;
            }

            // lauf0 and lauf1 are the start and end offsets of the current run; each run is cut to
            // its overlap with the piece.
            var lauf0 = 0;
            foreach (var lauf in laeufe)
            {
                var lauf1 = lauf0 + lauf.Text.Length;
                var a = Math.Max(lauf0, von);
                var b = Math.Min(lauf1, bis);
                if (b > a)
                {
                    // The length is b - a, so for runs "Hallo " and "Welt", the piece [5, 10)
                    // gives " " from the first run and "Welt" from the second.
                    var abschnitt = lauf.Text.Substring(a - lauf0, b - lauf0 - (a - lauf0));
                    // An insertion counts only if it covers the whole sub-piece; since revision
                    // ends are marks, a sub-piece never lies only partly inside one.
                    var eingefuegt = aenderungen.FirstOrDefault(r => r.Kind == FlowRevisionKind.Inserted
                                                                     && a >= r.Anchor.Offset
                                                                     && b <= r.Anchor.Offset + r.Anchor.Length);
                    sb.Append(Lauf(frame, lauf, abschnitt, eingefuegt));
                }

                // Advances even for runs outside the piece, so the offsets stay in step with
                // Inhalt's marks.
                lauf0 = lauf1;
            }
        }

        /// <summary>Ein Zeichenlauf, ggf. als Verweisfeld, Marke oder eingefuegter Bereich (RTF-Revisionssitte).</summary>
        private string Lauf(TextFrame frame, StyledRun lauf, string text, FlowRevision? eingefuegt)
        {
            // The run style is resolved against the frame style before it becomes control words.
            var stil = LayoutFlowWalk.StyleOf(lauf, frame);
            var angaben = new System.Text.StringBuilder(Zeichenangaben(stil, lauf));
            if (eingefuegt is not null)
            {
                // \revised marks inserted text and \revauth gives its author's table index.
                angaben.Append(System.Globalization.CultureInfo.InvariantCulture, $"\\revised\\revauth{AutorIndex(eingefuegt.Author)}");
            }

            // The text is escaped before the bookmark wrapping, which uses control words that must
            // stay raw.
            var inhalt = Escape(text);
            if (lauf.Anchor is { Length: > 0 } marke)
            {
                // Run anchors have no prefix, unlike the cross-reference and comment bookmarks, so
                // they share one name space with other unprefixed marks.
                var name = LesezeichenName(marke);
                inhalt = "{\\*\\bkmkstart " + name + "}" + inhalt + "{\\*\\bkmkend " + name + "}";
            }

            // Each run is its own group, so its character formatting ends at the closing brace.
            var geschrieben = "{" + angaben + " " + inhalt + "}";

            // Verweis auf eine Adresse oder, ohne Adresse, auf ein Ziel im Dokument als HYPERLINK-Feld.
            var verweis = lauf.LinkUrl ?? (lauf.LinkTarget is { Length: > 0 } ziel ? "#" + ziel : null);
            // An external URL takes precedence; without one, an internal target becomes "#name"
            // inside the HYPERLINK instruction.
            if (verweis is { Length: > 0 })
            {
                // The styled run becomes the field result, so the visible text keeps its
                // formatting.
                geschrieben = "{\\field{\\*\\fldinst{HYPERLINK \"" + Escape(verweis) + "\"}}"
                              + "{\\fldrslt" + geschrieben + "}}";
            }

            // Verweis → Ziel als Seitenfeld im nutzerlesbaren Sinne (Anzeigeseite).
            if (lauf.CrossReferenceName is { Length: > 0 } zielname && TryGetPage(_crossReferencePages, zielname, out var verweisSeite))
            {
                // With a known page, the whole output of the run is replaced by a PAGEREF field
                // whose result is the page number; the run text, its bookmark and any hyperlink
                // are not kept.
                var lesezeichen = "kdx19ziel" + LesezeichenName(zielname);
                geschrieben = "{\\field{\\*\\fldinst{PAGEREF " + lesezeichen + " \\\\h}}"
                              + "{\\fldrslt " + verweisSeite.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}}";
            }

            return geschrieben;
        }

        /// <summary>Die RTF-Zeichenangaben: Schrift, Groesse, Hervorhebung, Hochstellung, Sprache.</summary>
        private string Zeichenangaben(TextStyle stil, StyledRun? lauf)
        {
            var sb = new System.Text.StringBuilder();
            // Looking up the index also adds the font to the table when it is new.
            sb.Append(System.Globalization.CultureInfo.InvariantCulture, $"\\f{SchriftIndex(stil)}");
            // \fs counts half-points, so 10.5 pt gives 21; sizes below 1 pt are raised to 1, which
            // gives \fs2.
            sb.Append(System.Globalization.CultureInfo.InvariantCulture, $"\\fs{(int)Math.Round(Math.Max(1, stil.FontSize) * 2)}");
            // Bold and italic are derived from the standard font variant or from the font name.
            if (IstFett(stil))
            {
                sb.Append("\\b");
            }

            if (IstKursiv(stil))
            {
                sb.Append("\\i");
            }

            if (stil.Underline)
            {
                sb.Append("\\ul");
            }

            if (stil.LineThrough)
            {
                sb.Append("\\strike");
            }

            // A text color needs at least three components, so a one-component gray text color is
            // not written, although Rgb could convert it.
            if (stil.Color is { Count: >= 3 })
            {
                sb.Append(System.Globalization.CultureInfo.InvariantCulture, $"\\cf{FarbIndex(stil.Color)}");
            }

            // Hoch- und Tiefstellung aus der Anhebung.
            if (stil.Rise > 0.01)
            {
                // Any rise above 0.01 pt is only a flag here; its size is not written.
                sb.Append("\\super");
            }
            else if (stil.Rise < -0.01)
            {
                sb.Append("\\sub");
            }

            // Any non-empty highlight color is added to the color table and referenced by its
            // 1-based index.
            if (lauf?.HighlightColor is { Count: > 0 } hervorhebung)
            {
                sb.Append(System.Globalization.CultureInfo.InvariantCulture, $"\\highlight{FarbIndex(hervorhebung)}");
            }

            if (lauf?.Language is { Length: > 0 } sprache)
            {
                // RTF schreibt die Sprache als LCID-Zahl; eine unbekannte Kennung wird weggelassen und gemeldet.
                if (RtfLanguageIds.Lcid(sprache) is { } kennung)
                {
                    // The LCID comes from RtfLanguageIds.Lcid, and a known code becomes \langN.
                    sb.Append(System.Globalization.CultureInfo.InvariantCulture, $"\\lang{kennung}");
                }
                else
                {
                    // This finding is added again for each run that carries an unknown code.
                    _befunde.Add($"Die Sprachkennung „{sprache}\" ist keine bekannte LCID; RTF haelt die " +
                                 "Sprache als Zahl, und eine falsche waere schlimmer als keine — \\lang wurde weggelassen.");
                }
            }

            return sb.ToString();
        }

        // ----- Tabellen, Listen, Bilder -----

        /// <summary>Eine Tabelle: eine Zeilendefinition je Zeile, Inhalt je Zelle über die geschriebenen Absätze.
        /// Verbundene Zellen (<see cref="TableFrame.GetMergeRegions"/>) fallen auseinander; ein Befund nennt den Verlust.</summary>
        private string Tabelle(TableFrame tabelle)
        {
            // One finding per table with merge regions; every cell is then written on its own.
            if (tabelle.GetMergeRegions().Count > 0)
            {
                _befunde.Add("Die Tabelle hat verbundene Zellen; RTF-Zellverbund (\\clmgf/\\clmrg) " +
                             "wird nicht geschrieben, jede Zelle steht einzeln.");
            }

            var sb = new System.Text.StringBuilder();
            // The row count comes from RowCount and the column count from the column widths, and
            // each cell is fetched by these two indexes.
            var zeilen = tabelle.RowCount;
            var spalten = tabelle.ColumnWidths.Count;
            for (var zeile = 0; zeile < zeilen; zeile++)
            {
                // The row definition is repeated for every row, because in RTF each row carries
                // its own; \trgaph108 is the half-gap between cells in twips.
                sb.Append("\\trowd\\trgaph108");
                double breite = 0;
                foreach (var spaltenbreite in tabelle.ColumnWidths)
                {
                    breite += spaltenbreite;
                    // \cellx takes the cumulative right edge: widths of 100 and 150 pt give
                    // \cellx2000\cellx5000.
                    sb.Append(System.Globalization.CultureInfo.InvariantCulture, $"\\cellx{Twips(breite)}");
                }

                for (var spalte = 0; spalte < spalten; spalte++)
                {
                    // \intbl marks the paragraphs that follow as part of the current cell.
                    sb.Append("\\pard\\intbl ");
                    var ersterAbsatz = true;
                    foreach (var zellobjekt in tabelle.Cell(zeile, spalte).Objects)
                    {
                        if (zellobjekt is TextFrame absatz)
                        {
                            // A \par goes only between paragraphs of a cell; the last one is
                            // closed by \cell instead.
                            if (!ersterAbsatz)
                            {
                                sb.Append("\\par ");
                            }

                            ersterAbsatz = false;
                            // Only the content is written, without the alignment, indent and
                            // spacing from Absatzangaben.
                            sb.Append(Inhalt(absatz, LayoutFlowWalk.Runs(absatz)));
                        }
                        else if (!LayoutFlowWalk.IstAbstandhalter(zellobjekt))
                        {
                            // Any non-spacer object other than a text frame in a cell is skipped
                            // and reported, once for each occurrence.
                            _befunde.Add($"„{zellobjekt.GetType().Name}\" in einer Tabellenzelle laesst sich in RTF nicht abbilden und wurde uebergangen.");
                        }
                    }

                    // \cell is written even for an empty cell, so every row has as many cells as
                    // \cellx entries.
                    sb.Append("\\cell ");
                }

                sb.Append("\\row").Append('\n');
            }

            // The final \pard clears \intbl, so the next paragraph is not placed inside the table.
            return sb.Append("\\pard").ToString();
        }

        /// <summary>Eine Liste als Folge eingerueckter Absaetze mit sichtbarem Aufzaehlungszeichen.</summary>
        private string Liste(ListFrame liste)
        {
            // Die Aufzaehlungszeichen stehen als Text; eine RTF-\listtable wird nicht geschrieben.
            _befunde.Add("Die Aufzaehlung wird als Folge eingerueckter Absaetze mit sichtbarem Aufzaehlungszeichen gesetzt; " +
                         "eine echte RTF-Listentabelle (\\listtable) wird nicht geschrieben.");
            // The finding is added once for each list, even when the list is empty.
            var sb = new System.Text.StringBuilder();
            // One counter per level 0..8; levels outside that range are clamped onto it.
            var zaehler = new int[9];
            for (var i = 0; i < liste.ItemCount; i++)
            {
                var ebene = Math.Clamp(liste.ItemLevel(i), 0, 8);
                // A level without its own definition falls back to the marker of the whole list.
                var marke = ebene < liste.Levels.Count ? liste.Levels[ebene].Marker : liste.Marker;
                zaehler[ebene]++;
                for (var tiefer = ebene + 1; tiefer < zaehler.Length; tiefer++)
                {
                    // For item levels 0, 1, 1, 0, 1 with decimal markers, the numbers are 1., 1.,
                    // 2., 2., 1.
                    zaehler[tiefer] = 0; // tiefere Zaehlungen beginnen nach jedem hoeheren Ast neu
                }

                // With Indent 0 and a step of 18 pt, level 1 gives 36 pt, which is \li720; \fi-360
                // pulls the marker 18 pt left, and \tab moves the text to the indent.
                var einzug = Twips(liste.Indent + (ebene + 1) * liste.LevelIndentStep);
                sb.Append(System.Globalization.CultureInfo.InvariantCulture,
                    $"\\pard\\plain\\ql\\li{einzug}\\fi-{Twips(liste.LevelIndentStep)} ");
                // The marker and text always use Helvetica 12, which Familie writes as Arial at
                // \fs24; item run styles are not applied.
                sb.Append(Zeichenangaben(new TextStyle(StandardFont.Helvetica, 12), null)).Append(' ');
                sb.Append(Escape(Zeichen(marke, zaehler[ebene]))).Append("\\tab ");
                var eintrag = liste.ItemRuns(i);
                if (eintrag is { Count: > 0 })
                {
                    foreach (var teil in eintrag)
                    {
                        // The runs of an item are joined as plain text, and an empty run list
                        // falls back to ItemText.
                        sb.Append(Escape(teil.Text));
                    }
                }
                else
                {
                    sb.Append(Escape(liste.ItemText(i)));
                }

                sb.Append("\\par").Append('\n');
            }

            // The trailing \pard resets the list indents for whatever follows.
            return sb.Append("\\pard").ToString();
        }

        /// <summary>Ein Bild als <c>\pngblip</c> oder <c>\jpegblip</c> mit Hexrohdaten.</summary>
        private string Bild(ImageFrame bild)
        {
            // RTF traegt nur PNG und JPEG unmittelbar; umkodiert wird nicht.
            var rohdaten = bild.ImageBytes.Span;
            string art;
            // PNG is recognised by its first two signature bytes and JPEG by the start-of-image
            // marker FF D8; nothing else is checked.
            if (rohdaten.Length > 8 && rohdaten[0] == 0x89 && rohdaten[1] == 'P')
            {
                art = "\\pngblip";
            }
            else if (rohdaten.Length > 3 && rohdaten[0] == 0xFF && rohdaten[1] == 0xD8)
            {
                art = "\\jpegblip";
            }
            else
            {
                _befunde.Add("Ein Bild liegt weder als PNG noch als JPEG vor; RTF traegt nur diese beiden " +
                             "unmittelbar, und umkodiert wird nicht — das Bild wurde uebergangen.");
                return string.Empty;
            }

            // Darstellungsgroesse aus dem Rahmen, sonst aus den Pixelmassen.
            var breiteTwips = Twips(bild.FrameSize.Width > 0 ? bild.FrameSize.Width : bild.PixelWidth);
            var hoeheTwips = Twips(bild.FrameSize.Height > 0 ? bild.FrameSize.Height : bild.PixelHeight);
            // \pict is a group, and the closing brace written before \par ends it.
            var sb = new System.Text.StringBuilder("\\pard\\plain{\\pict");
            sb.Append(art);
            // \picw and \pich are the pixel size, while \picwgoal and \pichgoal are the display
            // size in twips.
            sb.Append(System.Globalization.CultureInfo.InvariantCulture,
                $"\\picw{bild.PixelWidth}\\pich{bild.PixelHeight}\\picwgoal{breiteTwips}\\pichgoal{hoeheTwips} ");
            // Each byte becomes two lowercase hex digits, so the image data doubles in size.
            sb.Append(Convert.ToHexString(bild.ImageBytes.Span).ToLowerInvariant());
            return sb.Append("}\\par").Append('\n').ToString();
        }

        // ----- Zeichen- und Absatzangaben -----

        /// <summary>Der Schriftnummer-Index; die Schrift wird in die Tabelle aufgenommen.</summary>
        private int SchriftIndex(TextStyle stil)
        {
            // An explicit font name wins over the family mapped from the standard font.
            var name = stil.FontName ?? Familie(stil.Font);
            // List.IndexOf compares strings exactly, so names that differ only in case get
            // separate entries.
            var index = _schriften.IndexOf(name);
            if (index >= 0)
            {
                return index;
            }

            _schriften.Add(name);
            return _schriften.Count - 1;
        }

        /// <summary>Der Farbnummer-Index, 1-basiert (0 ist die leere Farbe).</summary>
        private int FarbIndex(IReadOnlyList<double> farbe)
        {
            // Every color is reduced to 8-bit RGB first, so different color spaces that round to
            // the same RGB share one entry.
            var (rot, gruen, blau) = Rgb(farbe);
            var vorhanden = _farben.IndexOf((rot, gruen, blau));
            if (vorhanden >= 0)
            {
                // The +1 skips entry 0, the empty color written by Farbtabelle.
                return vorhanden + 1;
            }

            _farben.Add((rot, gruen, blau));
            // After the append, the count equals the new entry's 1-based index.
            return _farben.Count;
        }

        /// <summary>Der Autorenindex einer nachverfolgten Aenderung in der Autorentabelle.</summary>
        /// <remarks>RTF schreibt den Autor als Tabellennummer; der Name wird darum beim ersten Gebrauch
        /// eingefuegt, wie bei den Schriften.</remarks>
        private int AutorIndex(string autor)
        {
            // Index 0 is the placeholder; an author whose name equals the placeholder reuses index
            // 0.
            var vorhanden = _revisionsAutoren.IndexOf(autor);
            if (vorhanden >= 0)
            {
                return vorhanden;
            }

            // The new author's position is the number written in \revauth and \revauthdel.
            _revisionsAutoren.Add(autor);
            return _revisionsAutoren.Count - 1;
        }

        /// <summary>RGB einer Farbe aus Grau, RGB oder CMYK.</summary>
        private static (int R, int G, int B) Rgb(IReadOnlyList<double> farbe)
        {
            // Each channel is clamped to 0..1 and scaled to 0..255; 0.5 gives 127.5, which rounds
            // to 128.
            int Kanal(double wert) => (int)Math.Round(Math.Clamp(wert, 0, 1) * 255);
            // Four or more components are read as CMYK, with any extra ignored; C=1 and K=0 give
            // (0, 255, 255). Two components, or none, give black.
            return farbe.Count switch
            {
                >= 4 => (Kanal((1 - farbe[0]) * (1 - farbe[3])), Kanal((1 - farbe[1]) * (1 - farbe[3])), Kanal((1 - farbe[2]) * (1 - farbe[3]))),
                3 => (Kanal(farbe[0]), Kanal(farbe[1]), Kanal(farbe[2])),
                1 => (Kanal(farbe[0]), Kanal(farbe[0]), Kanal(farbe[0])),
                _ => (0, 0, 0),
            };
        }

        /// <summary>
        /// The Times and Courier variants map to their usual system families, and every other
        /// standard font maps to Arial.
        /// </summary>
        private static string Familie(StandardFont font) => font switch
        {
            StandardFont.TimesRoman or StandardFont.TimesBold or StandardFont.TimesItalic
                or StandardFont.TimesBoldItalic => "Times New Roman",
            StandardFont.Courier or StandardFont.CourierBold or StandardFont.CourierOblique
                or StandardFont.CourierBoldOblique => "Courier New",
            _ => "Arial",
        };

        /// <summary>
        /// A font name counts as bold when it contains "bold" in any case.
        /// </summary>
        private static bool IstFett(TextStyle stil) => stil.Font is StandardFont.HelveticaBold
                                                           or StandardFont.HelveticaBoldOblique
                                                           or StandardFont.TimesBold
                                                           or StandardFont.TimesBoldItalic
                                                           or StandardFont.CourierBold
                                                           or StandardFont.CourierBoldOblique
                                                       || (stil.FontName?.Contains("bold", StringComparison.OrdinalIgnoreCase)
                                                           ?? false);

        /// <summary>
        /// A font name counts as italic when it contains "italic" or "oblique" in any case.
        /// </summary>
        private static bool IstKursiv(TextStyle stil) => stil.Font is StandardFont.HelveticaOblique
                                                             or StandardFont.HelveticaBoldOblique
                                                             or StandardFont.TimesItalic
                                                             or StandardFont.TimesBoldItalic
                                                             or StandardFont.CourierOblique
                                                             or StandardFont.CourierBoldOblique
                                                         || (stil.FontName?.Contains("italic", StringComparison.OrdinalIgnoreCase)
                                                             ?? false)
                                                         || (stil.FontName?.Contains("oblique", StringComparison.OrdinalIgnoreCase)
                                                             ?? false);

        /// <summary>Das sichtbare Aufzaehlungszeichen einer Marke.</summary>
        private static string Zeichen(ListMarker marke, int nummer) => marke switch
        {
            ListMarker.None => string.Empty,
            ListMarker.Decimal => nummer.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".",
            ListMarker.LowercaseAlpha => Buchstabe(nummer, 'a') + ")",
            ListMarker.UppercaseAlpha => Buchstabe(nummer, 'A') + ")",
            ListMarker.LowercaseRoman => Roemisch(nummer).ToLowerInvariant() + ".",
            ListMarker.UppercaseRoman => Roemisch(nummer) + ".",
            ListMarker.CircleBullet => "◦",
            ListMarker.SquareBullet => "▪",
            _ => "•",
        };

        /// <summary>a, b, …, z, aa, ab nach der Zaehlung des Lesers.</summary>
        private static string Buchstabe(int nummer, char basis)
        {
            // Bijective base 26: 26 gives "z", 27 gives "aa" and 28 gives "ab".
            var sb = new System.Text.StringBuilder();
            // Numbers below 1 are written as 1.
            var n = Math.Max(1, nummer);
            while (n > 0)
            {
                n--;
                sb.Insert(0, (char)(basis + (n % 26)));
                n /= 26;
            }

            return sb.ToString();
        }

        /// <summary>I, II, …, XII — wie der Reader sie zaehlt.</summary>
        private static string Roemisch(int nummer)
        {
            // Greedy subtraction with the subtractive pairs: 14 becomes X, then IV, giving XIV.
            // Large values simply repeat M.
            int[] wert = [1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1];
            string[] zeichen = ["M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I"];
            var sb = new System.Text.StringBuilder();
            // Numbers below 1 are written as I.
            var rest = Math.Max(1, nummer);
            for (var i = 0; i < wert.Length && rest > 0; i++)
            {
                while (rest >= wert[i])
                {
                    sb.Append(zeichen[i]);
                    rest -= wert[i];
                }
            }

            return sb.ToString();
        }

        /// <summary>Das Kuerzel eines Autors aus den Anfangsbuchstaben seiner Woerter; ohne Woerter "A".</summary>
        private static string Kuerzel(string autor)
        {
            // Takes the first char of each space-separated word in upper case, so "ab cd" gives
            // "AC"; an empty or all-space name gives "A".
            var sb = new System.Text.StringBuilder();
            foreach (var wort in autor.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                sb.Append(char.ToUpperInvariant(wort[0]));
            }

            return sb.Length == 0 ? "A" : sb.ToString();
        }
    }
}
