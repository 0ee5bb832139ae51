using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using AlnoTo.Fonts;
using AlnoTo.Layout;
using AlnoTo.Layout.Pdf;
using AlnoTo.Layout.Web;
using AlnoTo.Pdf.Content;

namespace Wellavik.PDFTools.Epub;

/// <summary>
/// Schreibt ein Layout-Dokument als EPUB 3 (Brief 151). Uebernommen werden Absaetze mit ihrer
/// Schrift, Ueberschriften werden h1…h6 und erscheinen im Inhaltsverzeichnis, fette und kursive
/// Laeufe kommen als strong/em, Noten in den Lesestrom, Bilder mit ihrem Alternativtext,
/// Tabellen mit ihren Verbundzellen. Kommentare, Aenderungen und Abschnitte mit eigener
/// Einrichtung sind im EPUB nicht verankerbar und werden gemeldet statt stillschweigend verworfen.
/// </summary>
public static class EpubWriter
{
    private const string XhtmlNs = "http://www.w3.org/1999/xhtml";
    private const string EpubNs = "http://www.idpf.org/2007/ops";

    /// <summary>Brief 166 — der FlowDocument-Eingang: das Dokument wird vor dem Schreiben in
    /// ein Layout-Dokument ueberfuehrt.</summary>
    public static byte[] Write(FlowDocument document)
    {
        // This overload discards the findings.
        return Write(document, new EpubMetadata("Dokument", "de"), out var unsupported);
    }

    public static byte[] Write(FlowDocument document, EpubMetadata metadata, out IReadOnlyList<string> unsupported)
    {
        return Write(document, metadata, Array.Empty<EpubMediaResource>(), null, out unsupported);
    }

    /// <summary>Brief 182 — der Medien-Eingang: Film, Ton und Bilder liegen je als eigene
    /// Datei im Behaelter; <c>extraContentHtml</c> wird an den Rumpf angehaengt.</summary>
    public static byte[] Write(FlowDocument document, EpubMetadata metadata, IReadOnlyList<EpubMediaResource> media,
        string? extraContentHtml, out IReadOnlyList<string> unsupported)
    {
        ArgumentNullException.ThrowIfNull(document);
        return Write(document.ToUnrenderedLayout(out _), metadata, media, extraContentHtml, out unsupported);
    }

    private static string Escape(string text)
    {
        var builder = new StringBuilder(text.Length);
        foreach (var ch in text)
            switch (ch)
            {
                case '&':
                    builder.Append("&amp;");
                    break;
                case '<':
                    builder.Append("&lt;");
                    break;
                case '>':
                    builder.Append("&gt;");
                    break;
                default:
                    // Control characters below U+0020 other than tab, line feed and carriage
                    // return are dropped, because XML 1.0 does not allow them.
                    if (ch >= 0x20 || ch == '\t' || ch == '\n' || ch == '\r') builder.Append(ch);
                    break;
            }

        return builder.ToString();
    }

    // Brief 167 — Maskierung am Attributwert: „&", „\"" plus beide Winkelklammern, damit
    // ein link-URL oder ein Ziel-Name die Auszeichnung nicht zerbrechen.
    private static string EscapeAttr(string value)
    {
        return value.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;").Replace(">", "&gt;");
    }

    // Brief 167 — eine RGB-Farbe (0..1) als sechs Hex-Ziffern des style-Attributs,
    // innerhalb 0..255 gehalten.
    private static string HexColor(IReadOnlyList<double> rgb)
    {
        // Rounding happens before clamping, so 0.5 gives 128 ("80") and 1.2 is held at 255 ("FF").
        static int Byte(double v) => Math.Clamp((int)Math.Round(v * 255), 0, 255);
        return $"{Byte(rgb[0]):X2}{Byte(rgb[1]):X2}{Byte(rgb[2]):X2}";
    }

    /// <summary>
    /// Brief 168 — schreibt das Layout-Dokument mit den aus ihm erhobenen Metadaten
    /// (siehe MetadataOf).
    /// </summary>
    public static byte[] Write(LayoutDocument document)
    {
        return Write(document, MetadataOf(document), out _);
    }

    /// <summary>Brief 168 — der Eingang fuer Anrufer mit eigenen Metadaten.</summary>
    public static byte[] Write(LayoutDocument document, EpubMetadata metadata, out IReadOnlyList<string> unsupported)
    {
        return Write(document, metadata, Array.Empty<EpubMediaResource>(), null, out unsupported);
    }

    /// <summary>
    /// Brief 182 — der vollstaendige Eingang: Medien kommen als eigene Dateien in den Behaelter,
    /// <c>extraContentHtml</c> wird dem Rumpf angehaengt.
    /// </summary>
    public static byte[] Write(LayoutDocument document, EpubMetadata metadata, IReadOnlyList<EpubMediaResource> media,
        string? extraContentHtml, out IReadOnlyList<string> unsupported)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(metadata);
        ArgumentNullException.ThrowIfNull(media);

        var walk = new EpubLauf(document);
        var bytes = walk.Schreiben(metadata, media, extraContentHtml);
        // The findings are read after Schreiben because the walk fills them while writing.
        unsupported = walk.Befunde;
        return bytes;
    }

    /// <summary>Brief 168 — Titel, Sprache und Verfasser aus dem Dokument. Leere Werte fallen
    /// auf „Dokument" und „de" zurueck.</summary>
    public static EpubMetadata MetadataOf(LayoutDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return new EpubMetadata(
            string.IsNullOrEmpty(document.Title) ? "Dokument" : document.Title!,
            string.IsNullOrEmpty(document.TaggingLanguage) ? "de" : document.TaggingLanguage!,
            document.Author);
    }

    private sealed class PackageBuilder
    {
        /// <summary>
        /// A constant in place of the current time keeps repeated runs over the same input from
        /// differing in this value.
        /// </summary>
        private static readonly DateTimeOffset Reproduzierbar = new(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);

        private readonly List<(string Name, byte[] Bytes, string MediaType)> _images = new();
        private readonly List<(string Name, byte[] Bytes, string MediaType)> _resources = new();
        private int _imageCounter;

        public string AddImage(ReadOnlyMemory<byte> bytes)
        {
            var (extension, mediaType) = SniffImage(bytes.Span);
            // The counter is incremented first, so names start at image1 and stay unique within
            // one package.
            var name = $"images/image{++_imageCounter}.{extension}";
            _images.Add((name, bytes.ToArray(), mediaType));
            return name;
        }

        // Brief 182 — Medien liegen unter media/, der Name ohne „.." und fuehrenden Schraegstrich.
        public void AddResource(EpubMediaResource resource)
        {
            // "../clip.mp4" becomes "_/clip.mp4" and "/a.mp3" becomes "a.mp3", so every resource
            // ends up under media/.
            var safe = resource.Name.Replace("..", "_").TrimStart('/');
            _resources.Add(("media/" + safe, resource.Bytes, resource.MediaType));
        }

        public byte[] Build(EpubMetadata metadata, string body, List<(string Id, int Level, string Title)> headings)
        {
            // The content document is built first because a missing identifier is derived from it.
            var content = ContentXhtml(metadata, body);
            // Brief 158 — ohne eigene Kennung wird sie aus dem Inhalt errechnet und aendert sich
            // so mit dem Dokument.
            var identifier = metadata.Identifier ?? DeriveIdentifier(content);

            var documents = new List<EpubDatei>(3)
            {
                new("nav.xhtml", Encoding.UTF8.GetBytes(Nav(metadata, headings)), "application/xhtml+xml", "nav"),
                new("content.xhtml", Encoding.UTF8.GetBytes(content), "application/xhtml+xml"),
                new("style.css", Encoding.UTF8.GetBytes(Css()), "text/css")
            };

            documents.AddRange(_images.Select(i => new EpubDatei(i.Name, i.Bytes, i.MediaType)));
            documents.AddRange(_resources.Select(r => new EpubDatei(r.Name, r.Bytes, r.MediaType)));

            return EpubBehaelter.Packe(
                new EpubMetadaten(metadata.Title, metadata.Language, identifier, Reproduzierbar) { Autor = metadata.Author },
                documents,
                new[] { new EpubLeseschritt("content.xhtml") });
        }

        // Brief 138 — das Inhaltsverzeichnis als EPUB-Navigationsdatei (properties="nav"): ein
        // Eintrag je Ueberschrift, das Ziel ist die Kennung, die der Inhalt vergibt.
        private static string Nav(EpubMetadata metadata, List<(string Id, int Level, string Title)> headings)
        {
            var items = new StringBuilder();
            // Without headings the table of contents gets one entry for the whole content, so its
            // list always has an item.
            if (headings.Count == 0)
            {
                items.Append($"<li><a href=\"content.xhtml\">{Escape(metadata.Title)}</a></li>");
            }
            else
            {
                foreach (var heading in headings)
                {
                    var id = heading.Id;
                    var title = heading.Title;
                    items.Append($"<li><a href=\"content.xhtml#{id}\">{Escape(title)}</a></li>");
                }
            }
            return Declaration()
                   + $"<html xmlns=\"{XhtmlNs}\" xmlns:epub=\"{EpubNs}\" xml:lang=\"{Escape(metadata.Language)}\">"
                   + "<head><title>" + Escape(metadata.Title) + "</title></head>"
                   + "<body><nav epub:type=\"toc\" id=\"toc\"><h1>Inhalt</h1><ol>" + items + "</ol></nav></body></html>";
        }

        private static string ContentXhtml(EpubMetadata metadata, string body)
        {
            return Declaration()
                   + $"<html xmlns=\"{XhtmlNs}\" xmlns:epub=\"{EpubNs}\" xml:lang=\"{Escape(metadata.Language)}\">"
                   + "<head><title>" + Escape(metadata.Title) + "</title>"
                   + "<link rel=\"stylesheet\" type=\"text/css\" href=\"style.css\"/></head>"
                   + "<body>" + body + "</body></html>";
        }

        private static string Css()
        {
            return "body{font-family:serif;line-height:1.4;margin:1em;}"
                   + "table{border-collapse:collapse;}"
                   + "td,th{border:1px solid #888;padding:2px 6px;}"
                   + "img{max-width:100%;}";
        }

        /// <summary>
        /// Ein Bezeichner aus dem Inhalt — eine zweite Veroeffentlichung desselben Dokuments
        /// traegt dieselbe Kennung; um das zu aendern, gibt der Aufrufer eine eigene.
        /// </summary>
        private static string DeriveIdentifier(string content)
        {
            // The first 16 bytes of SHA-256 over the content document give 32 hex digits, grouped
            // 8-4-4-4-12 in UUID form. Only the text of content.xhtml feeds the hash.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content)).AsSpan(..16)).ToLowerInvariant();
            return $"urn:uuid:{hash[..8]}-{hash[8..12]}-{hash[12..16]}-{hash[16..20]}-{hash[20..]}";
        }

        private static (string Extension, string MediaType) SniffImage(ReadOnlySpan<byte> span)
        {
            // JPEG and GIF are recognised by their leading signature bytes. Everything else is
            // labelled PNG.
            if (span.Length >= 3 && span[0] == 0xFF && span[1] == 0xD8 && span[2] == 0xFF) return ("jpg", "image/jpeg");
            if (span.Length >= 6 && span[0] == 0x47 && span[1] == 0x49 && span[2] == 0x46) return ("gif", "image/gif");
            return ("png", "image/png");
        }

        private static string Declaration()
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
        }
    }

    /// <summary>
    /// Brief 168–170 — der Lauf: ein Gang durch den Inhalt. Absaetze, Tabellen, Listen und
    /// Bilder werden in den Rumpf geschrieben, Ueberschriften fuer das Inhaltsverzeichnis und
    /// Noten fuer das Ende des Rumpfs gesammelt; was EPUB nicht tragen kann, wird als Befund
    /// gemeldet.
    /// </summary>
    private sealed class EpubLauf
    {
        private LayoutDocument kit;
        private readonly List<string> _befunde;
        private readonly List<(string Id, int Level, string Title)> _ueberschriften;
        private readonly List<(string Id, string Text)> _noten;
        private int _ueberschriftZaehler;
        private int _notenZaehler;

        public EpubLauf(LayoutDocument dokument)
        {
            kit = dokument;
            _befunde = new List<string>();
            _ueberschriften = new List<(string Id, int Level, string Title)>();
            _noten = new List<(string Id, string Text)>();
        }

        internal IReadOnlyList<string> Befunde => _befunde;

        internal byte[] Schreiben(EpubMetadata metadata, IReadOnlyList<EpubMediaResource> media, string? extraContentHtml)
        {
            var paket = new PackageBuilder();
            var body = new StringBuilder();

            // Findings about comments, changes and sections are listed first, ahead of those from
            // the walk.
            MeldeNichtTragbares();

            foreach (var element in LayoutFlowWalk.Content(kit))
            {
                if (element is TextFrame frame)
                {
                    body.Append(Absatz(frame));
                }
                else if (element is TableFrame table)
                {
                    body.Append(Tabelle(table));
                }
                else if (element is ListFrame list)
                {
                    body.Append(Liste(list));
                }
                else if (element is ImageFrame image)
                {
                    body.Append(Bild(image, paket));
                }
                else if (!LayoutFlowWalk.IstAbstandhalter(element))
                {
                    _befunde.Add($"„{element.GetType().Name}\" laesst sich in EPUB nicht abbilden und wurde uebergangen.");
                }
            }

            // Note texts can only be written after the walk, because their marks are collected
            // while paragraphs and cells are built. They follow the body as footnote asides.
            foreach (var note in _noten)
            {
                body.Append($"<aside id=\"{note.Id}\" epub:type=\"footnote\"><p>{Escape(note.Text)}</p></aside>");
            }

            // Brief 182 — die Medien kommen als eigene Dateien in den Behaelter, der zusaetzliche
            // Rumpf wird angehaengt.
            foreach (var resource in media)
            {
                paket.AddResource(resource);
            }
            if (!string.IsNullOrEmpty(extraContentHtml))
            {
                body.Append(extraContentHtml);
            }

            return paket.Build(metadata, body.ToString(), _ueberschriften);
        }

        private void MeldeNichtTragbares()
        {
            if (kit.TextAnnotations.Comments.Count > 0)
                _befunde.Add($"{kit.TextAnnotations.Comments.Count} Kommentar(e): EPUB kennt keine verankerten "
                             + "Kommentare; sie wurden uebergangen.");

            if (kit.TextAnnotations.Revisions.Count > 0)
                _befunde.Add($"{kit.TextAnnotations.Revisions.Count} nachverfolgte Aenderung(en): EPUB kennt "
                             + "keine Aenderungsverfolgung; im Text steht die Endfassung.");

            if (kit.Sections.Count > 0)
                _befunde.Add($"{kit.Sections.Count} Abschnitt(e) mit eigener Seiteneinrichtung: EPUB ist "
                             + "reflowbar und kennt keine Seiten; die Einrichtung wurde uebergangen.");
        }

        // Ein Textrahmen wird Ueberschrift (h1…h6, im Inhaltsverzeichnis gemerkt) oder Absatz;
        // ein Rahmen mit Verweis wird als Ganzes verlinkt.
        private string Absatz(TextFrame frame)
        {
            var laeufe = LayoutFlowWalk.Runs(frame);
            // A frame without runs writes nothing and takes no heading number.
            if (laeufe.Count == 0) return string.Empty;

            var ueberschrift = LayoutFlowWalk.IsHeading(frame);
            var inhalt = Inhalt(frame, laeufe, ueberschrift);
            if (ueberschrift)
            {
                var ebene = LayoutFlowWalk.HeadingLevel(frame);
                // Heading ids h1, h2, … count headings, not levels, and are the fragment targets
                // used by the navigation file.
                var id = $"h{++_ueberschriftZaehler}";
                // The navigation entry keeps a level between 1 and 6 and prefers the outline title
                // over the frame text.
                _ueberschriften.Add((id, Math.Clamp(ebene, 1, 6), frame.OutlineTitle ?? frame.Text));
                // Levels above 6 fall back to h6 and keep the real level in aria-level, so level 8
                // becomes <h6 aria-level="8">.
                if (ebene > 6)
                {
                    _befunde.Add($"Ueberschrift der Ebene {ebene} („{frame.OutlineTitle}\"): HTML kennt nur h1–h6; "
                                 + "gesetzt als h6 mit aria-level.");
                    return $"<h6 id=\"{id}\" aria-level=\"{ebene}\"{StilAttribut(frame)}>{inhalt}</h6>";
                }
                return $"<h{ebene} id=\"{id}\"{StilAttribut(frame)}>{inhalt}</h{ebene}>";
            }

            // Headings have already returned, so a frame link wraps only ordinary paragraphs.
            var verweis = frame.LinkUrl;
            if (verweis is { Length: > 0 })
                inhalt = $"<a href=\"{EscapeAttr(verweis)}\">{inhalt}</a>";
            return $"<p{StilAttribut(frame)}>{inhalt}</p>";
        }

        // Brief 167 — Ausrichtung, Einzuege, Abstaende, Zeilenabstand und Umbrueche des Absatzes
        // als style-Attribut; der Rest kommt aus dem CSS.
        private string StilAttribut(TextFrame frame)
        {
            void Wenn(System.Text.StringBuilder ziel, string eigenschaft, double punkte)
            {
                // Values within 0.01 pt of zero are left out. The invariant culture keeps a dot as
                // the decimal sign, so 12.5 becomes "12.5pt" and 0.004 is omitted.
                if (Math.Abs(punkte) > 0.01)
                    ziel.Append(CultureInfo.InvariantCulture, $"{eigenschaft}:{punkte:0.##}pt;");
            }

            var stil = frame.Style;
            var style = new StringBuilder();
            style.Append(stil.Alignment switch
            {
                TextAlignment.Center => "text-align:center;",
                TextAlignment.Right => "text-align:right;",
                TextAlignment.Justify => "text-align:justify;",
                _ => string.Empty
            });
            Wenn(style, "margin-left", stil.LeftIndent);
            Wenn(style, "margin-right", stil.RightIndent);
            Wenn(style, "text-indent", stil.TextIndent);
            Wenn(style, "margin-top", stil.SpaceBefore);
            Wenn(style, "margin-bottom", stil.ParagraphSpacing);
            // Brief 167 — der Zeilenabstand als line-height: mindestens/exakt in pt, sonst als
            // Faktor ohne Einheit.
            if (frame.LineSpacing is { } schwelle)
            {
                // AtLeast and Exactly become a length in points, while Multiple is written as a
                // unitless factor, so 1.5 becomes line-height:1.5.
                style.Append(schwelle.Rule switch
                {
                    LineSpacingRule.AtLeast or LineSpacingRule.Exactly
                        => string.Create(CultureInfo.InvariantCulture, $"line-height:{schwelle.Value:0.##}pt;"),
                    LineSpacingRule.Multiple
                        => string.Create(CultureInfo.InvariantCulture, $"line-height:{schwelle.Value:0.##};"),
                    _ => string.Empty
                });
            }
            // Brief 167 — der Umbruch als page-break-before/-after (EPUB3-PageBreaks, ignorierbar).
            if (frame.BreakBefore) style.Append("page-break-before:always;");
            if (frame.BreakAfter) style.Append("page-break-after:always;");

            // Left alignment with all-zero values yields no style attribute at all.
            return style.Length != 0 ? $" style=\"{style}\"" : string.Empty;
        }

        private string Inhalt(TextFrame frame, IReadOnlyList<StyledRun> laeufe, bool ueberschrift = false)
        {
            var rahmenName = frame.FrameName;
            // Brief 158 — die Noten sind zeichenadressiert: die zum Rahmen gehoerenden werden an
            // der Stelle ihres Anschlags in den Lesestrom geschoben.
            var notes = rahmenName != null ? kit.TextAnnotations.NotesFor(rahmenName) : Array.Empty<FlowNote>();
            // Every unnamed frame reports this as soon as the document holds any note at all,
            // table cell frames included, so the finding can repeat.
            if (rahmenName == null && kit.TextAnnotations.Notes.Count > 0)
                _befunde.Add("Ein Textrahmen ohne Namen kann keine Note tragen — der Anker haengt am Rahmennamen.");

            var sb = new StringBuilder();
            // Note anchors are character offsets into the frame's runs taken end to end, and
            // stelle is where the current run starts in that count.
            int stelle = 0;
            foreach (var lauf in laeufe)
            {
                // An empty run writes nothing, and its notes are marked before the next run.
                if (lauf.Text.Length == 0) continue;
                var ende = stelle + lauf.Text.Length;
                // A note whose offset equals a run's start is marked before that run. With runs
                // "Hello" (0..5) and " world" (5..11), an offset of 5 lands before " world", not
                // after "Hello".
                var marken = notes.Where(n => n.Anchor.Offset == stelle).ToList();
                // Only offsets strictly inside the run split it. Several notes at one offset cut
                // the text once, and each still gets its own mark.
                var schnitte = notes.Where(n => n.Anchor.Offset > stelle && n.Anchor.Offset < ende)
                                    .Select(n => n.Anchor.Offset).Distinct().OrderBy(o => o).ToList();
                foreach (var note in marken)
                    sb.Append(Notenmarke(note));
                var j = stelle;
                foreach (var schnitt in schnitte)
                {
                    // Each piece runs from the previous cut to this one. With stelle 0 and cuts at
                    // 2 and 4, "Hello" becomes "He", "ll" and finally "o".
                    sb.Append(Lauf(frame, lauf, ueberschrift, lauf.Text.Substring(j - stelle, schnitt - stelle - (j - stelle))));
                    foreach (var note in notes.Where(n => n.Anchor.Offset == schnitt))
                        sb.Append(Notenmarke(note));
                    j = schnitt;
                }
                sb.Append(Lauf(frame, lauf, ueberschrift, lauf.Text[(j - stelle)..]));
                stelle = ende;
            }
            // Notes at or past the frame's last character are marked after all of its text.
            foreach (var note in notes.Where(n => n.Anchor.Offset >= stelle))
                sb.Append(Notenmarke(note));
            return sb.ToString();
        }

        /// <summary>Die Marke wird gesetzt und der Notentext fuer das Ende des Rumpfs gesammelt.</summary>
        private string Notenmarke(FlowNote note)
        {
            // Ids run fn1, fn2, … in reading order across body and table cells. An empty marker
            // shows the same number as the id, so the third note reads "3".
            var id = $"fn{++_notenZaehler}";
            _noten.Add((id, note.Text));
            var marke = note.Marker.Length > 0 ? note.Marker : _notenZaehler.ToString(CultureInfo.InvariantCulture);
            return $"<sup><a href=\"#{id}\" epub:type=\"noteref\">{Escape(marke)}</a></sup>";
        }

        private string Lauf(TextFrame frame, StyledRun lauf, bool ueberschrift, string? stueck = null)
        {
            // Brief 167 — der wirksame Stil des Laufs in seinem Rahmen.
            var stil = LayoutFlowWalk.StyleOf(lauf, frame);

            var text = stueck ?? lauf.Text;
            if (text.Length == 0) return string.Empty;

            var escaped = Escape(text);
            var style = new StringBuilder();
            // Fewer than three components, such as a single gray value, give no colour.
            if (stil.Color is { Count: >= 3 } farbe)
                style.Append(CultureInfo.InvariantCulture, $"color:#{HexColor(farbe)};");
            // Headings leave size and weight to their hN element, so font-size here and strong
            // further down are skipped for them. Colour still applies.
            if (stil.FontSize > 0 && !ueberschrift)
                style.Append(CultureInfo.InvariantCulture, $"font-size:{stil.FontSize:0.##}pt;");

            var attrs = new StringBuilder();
            if (style.Length > 0) attrs.Append(CultureInfo.InvariantCulture, $" style=\"{style}\"");
            if (lauf.Language is { Length: > 0 } sprache) attrs.Append(CultureInfo.InvariantCulture, $" lang=\"{EscapeAttr(sprache)}\" xml:lang=\"{EscapeAttr(sprache)}\"");
            if (lauf.Anchor is { Length: > 0 } anker) attrs.Append(CultureInfo.InvariantCulture, $" id=\"{EscapeAttr(anker)}\"");
            // The span is innermost. Mark, s, u, em, strong, sup or sub and finally the link wrap
            // it in that order, so a bold linked run comes out as <a
            // href="…"><strong>text</strong></a>.
            if (attrs.Length > 0) escaped = $"<span{attrs}>{escaped}</span>";

            if (lauf.HighlightColor is { Count: > 0 } markierung)
                escaped = string.Create(CultureInfo.InvariantCulture, $"<mark style=\"background-color:#{Rgb(markierung)}\">{escaped}</mark>");
            // Brief 218 — durchgestrichen als <s>.
            if (stil.LineThrough) escaped = "<s>" + escaped + "</s>";
            if (stil.Underline) escaped = "<u>" + escaped + "</u>";
            // Brief 149 — fett/kursiv aus der Schrift des Laufs.
            if (IstKursiv(stil)) escaped = "<em>" + escaped + "</em>";
            if (IstFett(stil) && !ueberschrift) escaped = "<strong>" + escaped + "</strong>";

            // Brief 157 — Hoch-/Tiefgestellt: der Rise des Laufs (>0 hoch, <0 tief) wird in
            // EPUB zu <sup>/<sub> gehoben, der Normalfall bleibt leer.
            if (stil.Rise > 0.01) escaped = "<sup>" + escaped + "</sup>";
            else if (stil.Rise < -0.01) escaped = "<sub>" + escaped + "</sub>";

            // Brief 155 — ein Verweis (URL oder Sprungziel) macht den Lauf zum Hyperlink.
            var ziel = lauf.LinkUrl
                       ?? (!string.IsNullOrEmpty(lauf.LinkTarget) ? "#" + lauf.LinkTarget : null);
            if (!string.IsNullOrEmpty(ziel))
                escaped = $"<a href=\"{EscapeAttr(ziel)}\">{escaped}</a>";

            return escaped;
        }

        private string Tabelle(TableFrame table)
        {
            var regions = table.GetMergeRegions();
            var skipCells = new HashSet<(int, int)>();
            var anchors = new Dictionary<(int, int), (int, int)>();
            foreach (var (anchorRow, anchorCol, lastRow, lastCol) in regions)
            {
                // Regions are inclusive, so anchor (1,1) with last cell (2,3) gives rowspan 2 and
                // colspan 3.
                anchors[(anchorRow, anchorCol)] = (lastRow - anchorRow + 1, lastCol - anchorCol + 1);
                for (var r = anchorRow; r <= lastRow; r++)
                    for (var c = anchorCol; c <= lastCol; c++)
                        if (r != anchorRow || c != anchorCol) skipCells.Add((r, c));
            }

            var columnCount = table.ColumnWidths.Count;

            // Brief 155 — einzelne Zeilen und Spalten aus dem Schema der Tabelle.
            var html = new StringBuilder("<table>");
            for (var r = 0; r < table.RowCount; r++)
            {
                html.Append("<tr>");
                for (var c = 0; c < columnCount; c++)
                {
                    if (skipCells.Contains((r, c))) continue;
                    // The first HeaderRowCount rows become th cells.
                    var tag = r < table.HeaderRowCount ? "th" : "td";
                    var attrs = new StringBuilder();
                    if (anchors.TryGetValue((r, c), out var extent))
                    {
                        if (extent.Item1 > 1) attrs.Append(CultureInfo.InvariantCulture, $" rowspan=\"{extent.Item1}\"");
                        if (extent.Item2 > 1) attrs.Append(CultureInfo.InvariantCulture, $" colspan=\"{extent.Item2}\"");
                    }
                    // Brief 155 — der Zellinhalt laeuft durch denselben Lauf-Pfad wie der Rumpf.
                    var cellText = new StringBuilder();
                    // Only text frames in a cell are written. They are joined without a separator
                    // and without heading treatment.
                    foreach (var inhalt in table.Cell(r, c).Objects)
                        if (inhalt is TextFrame lauf)
                            cellText.Append(Inhalt(lauf, LayoutFlowWalk.Runs(lauf)));
                    html.Append(CultureInfo.InvariantCulture, $"<{tag}{attrs}>{cellText}</{tag}>");
                }
                html.Append("</tr>");
            }
            return html.Append("</table>").ToString();
        }

        // Brief 155 — verschachtelte Listen ueber das Ebenen-Modell.
        private string Liste(ListFrame list)
        {
            var html = new StringBuilder();
            var offen = new Stack<string>();

            for (var i = 0; i < list.ItemCount; i++)
            {
                // Level n means n + 1 open lists, and a negative level counts as the top level.
                var ebene = Math.Max(0, list.ItemLevel(i));
                // The marker of the item's own level decides between ol and ul. Lists opened on
                // the way down to that level take the same tag.
                var tag = IstNummeriert(ebene < list.Levels.Count ? list.Levels[ebene].Marker : list.Marker) ? "ol" : "ul";

                // Leaving a nested list also closes the item that holds it.
                while (offen.Count > ebene + 1) { html.Append(CultureInfo.InvariantCulture, $"</{offen.Pop()}>"); html.Append("</li>"); }
                var geoeffnet = false;
                while (offen.Count < ebene + 1)
                {
                    // Going one level deeper removes the previous item's closing tag, so the
                    // nested list opens inside that item. Levels 0, 1, 0 for a, b, c give
                    // <ul><li>a<ul><li>b</li></ul></li><li>c</li></ul>.
                    // A list opened without a previous item at that level gets its own holding item.
                    if (offen.Count > 0)
                    {
                        if (geoeffnet) html.Append("<li>");
                        else html.Length -= "</li>".Length;
                    }
                    // The start number goes on each newly opened ordered list at the item's own
                    // level, not on the lists opened above it.
                    var anlauf = offen.Count == ebene && list.StartNumber != 1 && tag == "ol" ? string.Create(CultureInfo.InvariantCulture, $" start=\"{list.StartNumber}\"") : string.Empty;
                    html.Append(CultureInfo.InvariantCulture, $"<{tag}{anlauf}>");
                    offen.Push(tag);
                    geoeffnet = true;
                }

                var eintraege = list.ItemRuns(i);
                // List items carry escaped plain text only, so run styling is not carried over.
                var inhalt = eintraege is { Count: > 0 } ? string.Concat(eintraege.Select(r => Escape(r.Text))) : Escape(list.ItemText(i));
                html.Append(CultureInfo.InvariantCulture, $"<li>{inhalt}</li>");
            }

            // The same closing rule applies at the end: each inner list is followed by the end of
            // its parent item.
            while (offen.Count > 0) { html.Append(CultureInfo.InvariantCulture, $"</{offen.Pop()}>"); if (offen.Count > 0) html.Append("</li>"); }
            return html.ToString();
        }

        private string Bild(ImageFrame bild, PackageBuilder paket)
        {
            try
            {
                // The image is decoded only to check it. An undecodable image is neither packaged
                // nor referenced, and only these three exception types are turned into a finding.
                RasterImage.Parse(bild.ImageBytes);
            }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or ArgumentException)
            {
                _befunde.Add("Ein Bild liess sich nicht dekodieren und wurde uebergangen.");
                return string.Empty;
            }
            var name = paket.AddImage(bild.ImageBytes);
            // Missing alt text becomes an empty alt attribute, so the attribute is always written.
            var alt = EscapeAttr(bild.StructureAltText ?? string.Empty);
            return $"<p><img src=\"{name}\" alt=\"{alt}\"/></p>";
        }

        private static bool IstNummeriert(ListMarker marke)
        {
            return marke is ListMarker.Decimal or ListMarker.LowercaseAlpha or ListMarker.UppercaseAlpha or ListMarker.LowercaseRoman or ListMarker.UppercaseRoman;
        }

        private static bool IstFett(TextStyle stil)
        {
            return stil.Font is StandardFont.HelveticaBold or StandardFont.HelveticaBoldOblique
                or StandardFont.TimesBold or StandardFont.TimesBoldItalic
                or StandardFont.CourierBold or StandardFont.CourierBoldOblique
                || (stil.FontName?.Contains("bold", StringComparison.OrdinalIgnoreCase) ?? false);
        }

        private static bool IstKursiv(TextStyle stil)
        {
            return stil.Font is StandardFont.HelveticaOblique or StandardFont.HelveticaBoldOblique
                or StandardFont.TimesItalic or StandardFont.TimesBoldItalic
                or StandardFont.CourierOblique or StandardFont.CourierBoldOblique
                || (stil.FontName?.Contains("italic", StringComparison.OrdinalIgnoreCase) ?? false)
                || (stil.FontName?.Contains("oblique", StringComparison.OrdinalIgnoreCase) ?? false);
        }

        /// <summary>
        /// Eine Hervorhebungsfarbe (Gray=1, RGB=3, CMYK=4) als #RRGGBB fuer einen CSS-
        /// background-color; CMYK wird dabei in RGB gewandelt.
        /// </summary>
        private static string Rgb(IReadOnlyList<double> farbe)
        {
            // Here clamping happens before scaling, so each channel stays within 0..255.
            static int Kanal(double wert) => (int)Math.Round(Math.Clamp(wert, 0, 1) * 255);
            var (r, g, b) = farbe.Count switch
            {
                >= 4 => (Kanal((1 - farbe[0]) * (1 - farbe[3])), Kanal((1 - farbe[1]) * (1 - farbe[3])), Kanal((1 - farbe[2]) * (1 - farbe[3]))),
                >= 3 => (Kanal(farbe[0]), Kanal(farbe[1]), Kanal(farbe[2])),
                1 => (Kanal(farbe[0]), Kanal(farbe[0]), Kanal(farbe[0])),
                _ => (0, 0, 0)
            };
            return string.Create(CultureInfo.InvariantCulture, $"{r:X2}{g:X2}{b:X2}");
        }
    }
}
