/*
 * Reads an OpenDocument text package from raw bytes into a FlowDocument, collecting everything it
 * cannot reproduce as sorted, de-duplicated notes. Read opens the ZIP and hands it to a Reader,
 * which first loads styles.xml and content.xml and fills family-keyed dictionaries with font
 * faces, named, automatic and default styles and list styles, then derives page size and margins,
 * builds the style catalog, reads meta.xml and finally walks the office:text body. Every run's
 * formatting comes from Resolve, which concatenates the character-style chains (innermost first)
 * and the paragraph-style chain and takes the first value stated for each property. Paragraphs,
 * headings, lists, tables and image frames go into the flow in document order, while footnote
 * numbers, list counters and the current list style are Reader state carried across those calls.
 * All style reading must be complete before BuildCatalog and before any block is emitted, because
 * both look styles up by key.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;

using AlnoTo.Fonts;
using AlnoTo.Formeln;
using AlnoTo.Grafik;

namespace AlnoTo.Layout.Office.Odf;

/// <summary>
/// Liest ein OpenDocument-Textdokument in ein 'FlowDocument'.
/// </summary>
/// <remarks>
/// <para>
/// ODT ist ein ZIP aus XML: 'content.xml' traegt den Inhalt (Absaetze, Tabellen,
/// Listen, Rahmen) und die <i>automatischen</i> Stile, 'styles.xml' die benannten
/// Stile, die Vorgabestile und das Seitenlayout, 'meta.xml' die Eigenschaften.
/// Der Kern ist die <b>gestufte Formatauflosung</b>: jede Eigenschaft kommt aus
/// dem ersten Glied der Kette aus Zeichenstilen, Absatzstil, deren Eltern und
/// dem Vorgabestil.
/// </para>
/// <para>
/// Verdeckte Zellen heissen im ODF `table:covered-table-cell`, Rahmen heissen
/// `draw:frame`; Bilddaten liegen als Datei im Paket oder als Base64 im Rahmen.
/// </para>
/// </remarks>
public static class OdtReader
{
    /// <summary>
    /// Depth bound shared by Descendants, EmitBlocks, EmitList, CollectRuns and PlainText; content
    /// nested deeper is dropped, with a note only from EmitBlocks and EmitList, silently elsewhere.
    /// </summary>
    private const int MaxDepth = 64;
    /// <summary>
    /// Upper bound on how many styles Chain follows along parent links; cycles are stopped
    /// separately by its seen set, so this only limits very long but acyclic chains.
    /// </summary>
    private const int MaxStyleChain = 32;

    /// <summary>Liest ein ODT; was es nicht wiedergibt, steht in den Hinweisen.</summary>
    /// <param name="odt">Das ODT-Paket.</param>
    /// <returns>Das Ergebnis.</returns>
    public static OdtReadResult Read(ReadOnlyMemory<byte> odt)
    {
        // Ordinal sorted set: the same message added many times (for example once per dropped
        // character) ends up as one note, and the returned list is in ordinal order rather than
        // the order the problems occurred.
        SortedSet<string> notes = new(StringComparer.Ordinal);
        // Only the listed exception types are turned into a note plus an empty A4 document; any
        // other exception type propagates to the caller.
        try
        {
            using ZipArchive archive = new(new MemoryStream(odt.ToArray(), writable: false), ZipArchiveMode.Read);
            Reader reader = new(archive, notes);
            // Run fills the shared notes set as it goes, so hints gathered before a later failure
            // still reach the result through the catch branch.
            FlowDocument document = reader.Run();
            // HasFootnotes is read after Run because the footnote counter only grows while
            // paragraph runs are collected.
            return new OdtReadResult(document, [.. notes]) { HasFootnotes = reader.HasFootnotes };
        }
        catch (Exception exception) when (exception is
            InvalidDataException or XmlException or IOException or ArgumentException or
            NotSupportedException or FormatException or OverflowException or
            InvalidOperationException)
        {
            // Notes collected before the failure remain in the set, so the result can contain
            // earlier hints alongside this failure message.
            notes.Add("Das ODT liess sich nicht lesen: " + exception.Message);
            // A failed read still returns a usable, empty A4 document instead of null.
            return new OdtReadResult(new FlowDocument(PageSize.A4), [.. notes]);
        }
    }

    // =====================================================================
    // XML-Hilfen
    // =====================================================================

    /// <summary>Attributwert per lokalem Namen, ungeachtet des Praefixes.</summary>
    private static string? Attr(XmlElement? element, string localName)
    {
        // A null element yields null, which lets callers chain Child, FindPath and Attr without
        // checking each step.
        if (element == null)
        {
            return null;
        }
        // Only the local name is compared, so prefixed attributes such as style:name and text:name
        // cannot be told apart; the first match in attribute order wins.
        foreach (XmlAttribute attribute in element.Attributes)
        {
            if (attribute.LocalName == localName)
            {
                return attribute.Value;
            }
        }
        return null;
    }

    /// <summary>Das erste Kind mit diesem lokalen Namen.</summary>
    private static XmlElement? Child(XmlElement? parent, string localName) =>
        parent?.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == localName);

    /// <summary>Pfad aus lokalen Namen, erste Treffer.</summary>
    private static XmlElement? FindPath(XmlElement? root, params string[] path)
    {
        // Descends one level per path segment, always taking the first child with that local name;
        // FindPath(root, "body", "text") reaches office:body and then office:text. A null root or
        // any missing step gives null.
        XmlElement? current = root;
        foreach (string local in path)
        {
            current = Child(current, local);
            if (current == null)
            {
                return null;
            }
        }
        return current;
    }

    /// <summary>Alle Elemente unterhalb, in Dokumentfolge, mit fester Tiefe (Schutz).</summary>
    private static IEnumerable<XmlElement> Descendants(XmlElement root)
    {
        // An explicit stack instead of recursion keeps very deep documents from exhausting the
        // call stack.
        Stack<(XmlElement Element, int Depth)> stack = new();
        stack.Push((root, 0));
        while (stack.Count > 0)
        {
            // Each element is yielded before its children, and siblings in order. Elements deeper
            // than MaxDepth are still yielded but not expanded, so nothing deeper than 65 levels
            // is reached.
            var (element, depth) = stack.Pop();
            // The root is pushed at depth 0 and never yielded, so callers only see elements
            // strictly below it.
            if (depth > 0)
            {
                yield return element;
            }
            if (depth > MaxDepth)
            {
                continue;
            }
            // Children are pushed in reverse so the first child sits on top of the stack and is
            // popped first.
            foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>().Reverse())
            {
                stack.Push((child, depth + 1));
            }
        }
    }

    // =====================================================================
    // Massangaben und Farben
    // =====================================================================

    /// <summary>
    /// Eine Längenangabe (`"12pt"`, `"0.5cm"`, `"2in"`), in Punkt; `null`
    /// bei Unbrauchbarem.
    /// </summary>
    public static double? Length(string? value)
    {
        // Null, empty or whitespace-only input yields null, just like an unparsable value.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        value = value.Trim();
        // Scans backwards over trailing letters to split number from unit: "0.5cm" becomes "0.5"
        // and "cm", "12" keeps an empty unit.
        int split = value.Length;
        while (split > 0 && char.IsLetter(value[split - 1]))
        {
            split--;
        }
        // Invariant culture means a comma decimal such as "0,5cm" fails; NaN and infinities are
        // rejected as well. A percentage such as "85%" also fails here, because '%' is not a
        // letter and stays in the number part, which is why callers test for '%' before calling
        // Length.
        if (!double.TryParse(value[..split], NumberStyles.Float, CultureInfo.InvariantCulture, out double number) || !double.IsFinite(number))
        {
            return null;
        }
        // Factors convert to points: 72 per inch, 72/2.54 per centimetre, a tenth of that per
        // millimetre, 12 per pica, 0.75 per pixel; a bare number counts as points. "0.5cm" gives
        // 0.5 × 28.3465 ≈ 14.17. Any other unit, such as "em", gives null.
        double? factor = value[split..].ToLowerInvariant() switch
        {
            "pt" or "" => 1.0,
            "cm" => 28.346456692913385,
            "mm" => 2.834645669291339,
            "in" or "inch" => 72.0,
            "pc" => 12.0,
            "px" => 0.75,
            _ => null
        };
        return factor == null ? null : number * factor.Value;
    }

    /// <summary>Eine RGB-Farbe '#RRGGBB' nach Anteilen von 0 bis 1, sonst 'null'.</summary>
    private static double[]? ParseColor(string value)
    {
        // Accepts exactly seven characters starting with '#'; shorter forms and named colours
        // return null, so callers keep whatever colour they had.
        value = value.Trim();
        if (value.Length != 7 || value[0] != '#' ||
            !int.TryParse(value.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
        {
            return null;
        }
        // Splits the 24-bit value into channels scaled to 0..1: "#FF8000" gives rgb 0xFF8000 and
        // then [1.0, 128/255 ≈ 0.502, 0.0].
        return [((rgb >> 16) & 0xFF) / 255.0, ((rgb >> 8) & 0xFF) / 255.0, (rgb & 0xFF) / 255.0];
    }

    // =====================================================================
    // Der eigentliche Leser
    // =====================================================================

    /// <summary>Leser eines Pakets, sammelt Stile und danach Blöcke.</summary>
    private sealed class Reader
    {
        /// <summary>
        /// Owned and disposed by Read's using block; the Reader only opens entries and must not
        /// outlive that call.
        /// </summary>
        private readonly ZipArchive _archive;
        /// <summary>
        /// The same set instance Read holds, so notes survive even when Run ends with an exception.
        /// </summary>
        private readonly SortedSet<string> _notes;

        /// <summary>Die benannten Stile als Katalog.</summary>
        private readonly StyleCatalog _catalog = new();
        /// <summary>
        /// Starts as a plain A4 document so the early returns in Run have something to hand back;
        /// Run replaces it via CreateFlow once the page layout is known.
        /// </summary>
        private FlowDocument _flow;
        /// <summary>
        /// Counts every text:note across the whole document, so footnote numbers continue from
        /// paragraph to paragraph rather than restarting.
        /// </summary>
        private int _footnoteCounter;

        /// <summary>Ob ein Absatz wirklich einen Katalogstil benutzt hat.</summary>
        private bool _catalogUsed;

        // ODF trennt Stilnamen je Familie: ein Absatzstil und ein Spaltenstil
        // duerfen denselben Namen haben, darum Schluessel aus Familie und Name.
        private readonly Dictionary<string, OdfStyle> _common = new(StringComparer.Ordinal);

        /// <summary>Die automatischen Stile; sie gehen bei der Suche den benannten vor.</summary>
        private readonly Dictionary<string, OdfStyle> _automatic = new(StringComparer.Ordinal);
        /// <summary>
        /// Default styles keyed by family alone; because content.xml is read after styles.xml, a
        /// later default-style for the same family overwrites the earlier one.
        /// </summary>
        private readonly Dictionary<string, OdfStyle> _defaults = new(StringComparer.Ordinal);
        /// <summary>
        /// Maps a font-face name to its family and generic family; entries from content.xml
        /// overwrite same-named entries from styles.xml.
        /// </summary>
        private readonly Dictionary<string, (string? Family, string? Generic)> _fontFaces = new(StringComparer.Ordinal);
        /// <summary>
        /// List-style name to a per-level flag that is true when that level is a
        /// list-level-style-number and false for any other level kind.
        /// </summary>
        private readonly Dictionary<string, Dictionary<int, bool>> _listStyles = new(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by list id or style plus level and kept for the whole document, so a list marked
        /// continue-numbering can resume where an earlier one stopped.
        /// </summary>
        private readonly Dictionary<string, int> _listCounters = new(StringComparer.Ordinal);

        /// <summary>Der Listenstil des offenen 'text:list'; innere Listen ohne eigenen erben ihn.</summary>
        private string? _currentListStyle;

        /// <summary>Leser ueber ein geoeffnetes Paket, Hinweise sammeln sich in 'notes'.</summary>
        /// <param name="archive">Das Paket.</param>
        /// <param name="notes">Die Hinweise.</param>
        public Reader(ZipArchive archive, SortedSet<string> notes)
        {
            // The archive and the notes set are shared with Read and are not copied.
            _archive = archive;
            _notes = notes;
            _flow = new FlowDocument(PageSize.A4);
        }

        /// <summary>Ob wirklich eine Fussnote vorkommt.</summary>
        public bool HasFootnotes => _footnoteCounter > 0;

        /// <summary>Liest alles.</summary>
        /// <returns>Das Ergebnis.</returns>
        public FlowDocument Run()
        {
            // Both parts are loaded before anything is parsed; malformed XML in either throws
            // XmlException, which Read turns into a failed read.
            XmlDocument? styles = Load("styles.xml");
            XmlDocument? content = Load("content.xml");
            // styles.xml is registered first so that content.xml's declarations with the same key
            // overwrite them; paragraphs mostly reference the automatic styles from content.xml.
            if (styles != null)
            {
                ReadFontFaces(styles.DocumentElement);
                ReadStyles(styles.DocumentElement);
            }
            if (content == null)
            {
                _notes.Add("Das Paket enthaelt kein content.xml und ist damit kein Textdokument.");
                return _flow;
            }
            ReadFontFaces(content.DocumentElement);
            ReadStyles(content.DocumentElement);

            // Page size and margins come from styles.xml only, since the master pages live there;
            // without it the flow stays A4 with the default margins.
            _flow = CreateFlow(styles?.DocumentElement);

            // Die im Paket stehenden Stile werden nach dem Anlegen des
            // Dokuments in den Katalog eingetragen; uebergeben wird er nur,
            // wenn ein Absatz wirklich einen Katalogstil benutzt.
            BuildCatalog();
            // Must follow CreateFlow: metadata is written onto _flow, and anything set before the
            // replacement would be lost.
            ReadMetadata();

            // Only office:body/office:text counts as a text body; other document kinds end here
            // with a note.
            XmlElement? body = FindPath(content.DocumentElement, "body", "text");
            if (body == null)
            {
                _notes.Add("content.xml enthaelt keinen office:text-Rumpf.");
                return _flow;
            }
            // Emission starts outside any list and at depth zero.
            EmitBlocks(body, 0, 0);
            // The catalog is attached only when at least one emitted paragraph took its formatting
            // from a named style.
            if (_catalogUsed)
            {
                _flow.UseStyles(_catalog);
            }
            return _flow;
        }

        /// <summary>Ein XML-Eintrag aus dem Paket oder 'null'.</summary>
        private XmlDocument? Load(string name)
        {
            // A missing entry or one whose declared uncompressed size exceeds 256 MiB yields null,
            // and callers treat that exactly like an absent part.
            ZipArchiveEntry? entry = _archive.GetEntry(name);
            if (entry == null || entry.Length > 256 * 1024 * 1024L)
            {
                return null;
            }
            using Stream stream = entry.Open();
            // DTDs are prohibited and no resolver is set, so a document with a DOCTYPE throws
            // XmlException and no external entity is ever fetched; the character limit caps how
            // much text one part may expand to.
            XmlReaderSettings settings = new()
            {
                XmlResolver = null,
                DtdProcessing = DtdProcessing.Prohibit,
                IgnoreComments = true,
                MaxCharactersInDocument = 512 * 1024 * 1024L
            };
            using XmlReader reader = XmlReader.Create(stream, settings);
            // PreserveWhitespace keeps whitespace-only text nodes, so the spaces between adjacent
            // spans survive; CollapseWhitespace reduces them later.
            XmlDocument document = new() { XmlResolver = null, PreserveWhitespace = true };
            document.Load(reader);
            return document;
        }

        // -----------------------------------------------------------------
        // Seitenformat und Metadaten
        // -----------------------------------------------------------------

        private FlowDocument CreateFlow(XmlElement? stylesRoot)
        {
            // Fallbacks used when there is no styles.xml or no matching page layout: A4 with 56 pt
            // on every side.
            PageSize page = PageSize.A4;
            DocumentStyle style = new(56, 56, 56, 56);

            if (stylesRoot != null)
            {
                // Only the first style:master-page in office:master-styles is consulted; further
                // master pages have no effect.
                XmlElement? master = FindPath(stylesRoot, "master-styles")
                    ?.ChildNodes.OfType<XmlElement>()
                    .FirstOrDefault(e => e.LocalName == "master-page");
                string? layoutName = Attr(master, "page-layout-name");
                // The page layout is found by scanning all of styles.xml for a style:page-layout
                // whose name matches the master page's reference, then taking its
                // page-layout-properties child.
                XmlElement? layout = FindPath(
                    layoutName == null ? null
                        : Descendants(stylesRoot).FirstOrDefault(e => e.LocalName == "page-layout" && Attr(e, "name") == layoutName),
                    "page-layout-properties");
                if (layout != null)
                {
                    double? width = Length(Attr(layout, "page-width"));
                    double? height = Length(Attr(layout, "page-height"));
                    // Both sides must lie strictly between 10 and 20000 pt or A4 stays; "21cm" by
                    // "29.7cm" gives about 595.3 by 841.9 pt.
                    if (width is > 10 and < 20000 && height is > 10 and < 20000)
                    {
                        page = new PageSize(width.Value, height.Value);
                    }
                    // Margins are replaced whenever a layout exists, even if its page size was
                    // rejected, and from here a missing margin means 72 pt rather than the 56 pt
                    // default.
                    style = new DocumentStyle(
                        margin(layout, "margin-top"),
                        margin(layout, "margin-right"),
                        margin(layout, "margin-bottom"),
                        margin(layout, "margin-left"));
                }
            }
            // Outline generation is switched on for every document read this way.
            return new FlowDocument(page, style) { GenerateOutline = true };

            // Ein Rand in Punkt; fehlt er oder ist er unbrauchbar, gilt ein Zoll.
            static double margin(XmlElement props, string name)
            {
                // Accepts values from 0 inclusive to 2000 exclusive; "2cm" gives about 56.69,
                // while a missing, negative or unparsable margin gives 72.
                return Length(Attr(props, name)) is >= 0 and < 2000 and double taken ? taken : 72;
            }
        }

        private void ReadMetadata()
        {
            XmlDocument? meta;
            try
            {
                // Malformed meta.xml is caught here so only the metadata is lost; other exceptions
                // from Load still reach Read.
                meta = Load("meta.xml");
            }
            catch (XmlException)
            {
                _notes.Add("meta.xml ist kein wohlgeformtes XML; die Metadaten fehlen.");
                return;
            }
            // office:document-meta as root, then its office:meta child; a missing meta.xml simply
            // leaves the properties unset.
            XmlElement? root = FindPath(meta?.DocumentElement, "meta");
            if (root == null)
            {
                return;
            }

            // Der Textinhalt, nicht das Rohmarkup.
            static string? text(XmlElement meta, string name) =>
                meta.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == name)?.InnerText.Trim() is { Length: > 0 } value
                    ? value : null;

            // The local text helper returns null for blank content, so the ?? fallbacks apply to
            // empty elements as well as missing ones: subject falls back to description, author
            // from initial-creator to creator.
            _flow.Title = text(root, "title");
            _flow.Subject = text(root, "subject") ?? text(root, "description");
            _flow.Author = text(root, "initial-creator") ?? text(root, "creator");
            // Every meta:keyword child is taken, blank ones skipped, and they are joined with ",
            // ".
            List<string> keywords = [.. root.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "keyword")
                                              .Select(e => e.InnerText.Trim()).Where(k => k.Length > 0)];
            // Without keywords the flow's Keywords property is left untouched.
            if (keywords.Count > 0)
            {
                _flow.Keywords = string.Join(", ", keywords);
            }
        }

        // =================================================================
        // Stile und gestufte Formatauflosung
        // =================================================================


        /// <summary>
        /// Die Schriftnamen aus den 'font-face-decls': der Familienname, der
        /// ueber die Standardschriftentabelle auf eine PDF-Standardschrift
        /// abgebildet wird, und die generische Familie als Rueckfall.
        /// </summary>
        /// <param name="root">Wurzel von 'styles.xml' oder 'content.xml'.</param>
        private void ReadFontFaces(XmlElement? root)
        {
            // font-face-decls is looked up as a direct child of the document root.
            XmlElement? decls = FindPath(root, "font-face-decls");
            if (decls == null)
            {
                return;
            }
            foreach (XmlElement face in decls.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "font-face"))
            {
                // Faces without a name are skipped; surrounding quotes are stripped from the
                // family, so "'Serif Face'" is stored as Serif Face.
                if (Attr(face, "name") is { } name)
                {
                    _fontFaces[name] = (Attr(face, "font-family")?.Trim('\'', '"'), Attr(face, "font-family-generic"));
                }
            }
        }
        private void ReadStyles(XmlElement? root)
        {
            if (root == null)
            {
                return;
            }
            // Only office:styles (named) and office:automatic-styles are read; master styles and
            // anything else are skipped.
            foreach (XmlElement section in root.ChildNodes.OfType<XmlElement>())
            {
                bool common = section.LocalName == "styles";
                if (!common && section.LocalName != "automatic-styles")
                {
                    continue;
                }
                foreach (XmlElement element in section.ChildNodes.OfType<XmlElement>())
                {
                    switch (element.LocalName)
                    {
                        case "style":
                            // The section decides which dictionary receives the style and is
                            // recorded on it, so the two kinds can be told apart later.
                            OdfStyle style = ParseStyle(element);
                            style.IsCommon = common;
                            // A style without a name is parsed but never stored, since nothing
                            // could reference it.
                            if (style.Name.Length > 0)
                            {
                                (common ? _common : _automatic)[Key(style.Family, style.Name)] = style;
                            }
                            break;
                        // A default-style without a family attribute is stored under the empty
                        // family, which no lookup uses.
                        case "default-style":
                            OdfStyle def = ParseStyle(element);
                            _defaults[def.Family] = def;
                            break;
                        // List styles from either section share one dictionary; a later one with
                        // the same name replaces the earlier.
                        case "list-style":
                            ReadListStyle(element);
                            break;
                    }
                }
            }
        }

        /// <summary>Ein Listenstil: je Ebene, ob sie nummeriert ist oder ein Aufzaehlungszeichen traegt.</summary>
        private void ReadListStyle(XmlElement element)
        {
            // Unnamed list styles are ignored because lists refer to them by name only.
            string? name = Attr(element, "name");
            if (name == null)
            {
                return;
            }
            Dictionary<int, bool> levels = [];
            foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>())
            {
                // Children without a parsable level are skipped; for a repeated level the last
                // definition wins, and bullet or image levels record false.
                if (int.TryParse(Attr(child, "level"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int level))
                {
                    levels[level] = child.LocalName == "list-level-style-number";
                }
            }
            _listStyles[name] = levels;
        }

        /// <summary>
        /// Records only what the element itself states; inheritance is left to Chain and Resolve,
        /// so every property not given here stays null.
        /// </summary>
        private OdfStyle ParseStyle(XmlElement element)
        {
            OdfStyle style = new()
            {
                Name = Attr(element, "name") ?? string.Empty,
                Family = Attr(element, "family") ?? string.Empty,
                Parent = Attr(element, "parent-style-name"),
                DisplayName = Attr(element, "display-name"),
                ListStyleName = Attr(element, "list-style-name")
            };
            // Kept only when it parses as an integer; HeadingLevelOf later uses only positive
            // values.
            if (int.TryParse(Attr(element, "default-outline-level"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int outline))
            {
                style.OutlineLevel = outline;
            }
            // Several property children of the same kind are applied in order, the later one
            // overriding shared properties.
            foreach (XmlElement properties in element.ChildNodes.OfType<XmlElement>())
            {
                switch (properties.LocalName)
                {
                    case "text-properties":
                        ParseTextProperties(properties, style);
                        break;
                    case "paragraph-properties":
                        ParseParagraphProperties(properties, style);
                        break;
                    case "table-cell-properties":
                        ParseCellProperties(properties, style);
                        break;
                    case "table-column-properties":
                        // Assigned even when the attribute is missing, so a later
                        // table-column-properties child without a width clears an earlier one.
                        style.ColumnWidth = Length(Attr(properties, "column-width"));
                        // rel-column-width has the form "1234*"; the trailing stars are stripped
                        // and 1234 is stored as a weight for Widths.
                        if (Attr(properties, "rel-column-width") is { } relative &&
                            double.TryParse(relative.TrimEnd('*'), NumberStyles.Float, CultureInfo.InvariantCulture, out double weight))
                        {
                            style.RelColumnWidth = weight;
                        }
                        break;
                }
            }
            return style;
        }

        private static void ParseTextProperties(XmlElement props, OdfStyle style)
        {
            // "bold" and the numeric weights 600 to 900 count as bold; any other value such as
            // "normal" or "500" sets an explicit false, which in Resolve stops a bold parent from
            // showing through.
            if (Attr(props, "font-weight") is { } weight)
            {
                style.Bold = weight is "bold" or "600" or "700" or "800" or "900";
            }
            if (Attr(props, "font-style") is { } shape)
            {
                style.Italic = shape is "italic" or "oblique";
            }
            // Every value except "none" counts as underlined, whatever the line style ("solid",
            // "wave", ...).
            if (Attr(props, "text-underline-style") is { } underline)
            {
                style.Underline = underline != "none";
            }
            if (Attr(props, "text-line-through-style") is { } strike)
            {
                style.Strike = strike != "none";
            }
            // An unparsable colour leaves the property unset, so the colour is inherited instead.
            if (Attr(props, "color") is { } color &&
                ParseColor(color) is double[] bytes)
            {
                style.Color = bytes;
            }
            if (Attr(props, "font-size") is { } size)
            {
                // "85%" ist auf den geerbten Wert ein Verhaeltniswert.
                if (size.EndsWith('%') &&
                    double.TryParse(size.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out double percent))
                {
                    // Stored as a factor: "85%" becomes 0.85, applied by Resolve to the inherited
                    // size.
                    style.SizePercent = percent / 100.0;
                }
                else if (Length(size) is > 0 and < 2000 and double points)
                {
                    style.Size = points;
                }
            }
            if (Attr(props, "text-position") is { } position)
            {
                // Only the first token matters: "super" gives 1, "sub" gives -1, a percentage
                // gives its sign, so "33% 58%" gives 1, "-33%" gives -1 and "0%" gives 0; the
                // relative size in the second token is dropped, since RunStyle applies fixed
                // factors.
                string first = position.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "0%";
                style.Position = first switch { "super" => 1, "sub" => -1, _ => double.TryParse(first.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? Math.Sign(value) : 0 };
            }
            if (Attr(props, "font-variant") is { } variant)
            {
                // Any other variant, including "normal", explicitly clears small caps.
                style.SmallCaps = variant == "small-caps";
            }
            // font-name is preferred over font-family; with neither the current value (null on a
            // freshly parsed style) stays.
            style.FontName = Attr(props, "font-name") ?? Attr(props, "font-family") ?? style.FontName;
        }

        private static void ParseParagraphProperties(XmlElement props, OdfStyle style)
        {
            // start and end map to left and right regardless of writing direction; unknown values
            // keep whatever was set before.
            style.Align = Attr(props, "text-align") switch
            {
                "center" => TextAlignment.Center,
                "end" or "right" => TextAlignment.Right,
                "justify" => TextAlignment.Justify,
                "start" or "left" => TextAlignment.Left,
                _ => style.Align
            };
            // Each margin is replaced only when it parses as a length; percentage margins yield
            // null and leave the previous value.
            style.MarginLeft = Length(Attr(props, "margin-left")) ?? style.MarginLeft;
            style.MarginRight = Length(Attr(props, "margin-right")) ?? style.MarginRight;
            style.TextIndent = Length(Attr(props, "text-indent")) ?? style.TextIndent;
            style.MarginTop = Length(Attr(props, "margin-top")) ?? style.MarginTop;
            style.MarginBottom = Length(Attr(props, "margin-bottom")) ?? style.MarginBottom;

            // A percentage is stored as the number itself ("150%" gives 150, not 1.5); otherwise
            // an absolute length in points. Keywords such as "normal" parse as neither and are
            // ignored.
            if (Attr(props, "line-height") is { } height)
            {
                if (height.EndsWith('%'))
                {
                    if (double.TryParse(height.AsSpan(0, height.Length - 1), NumberStyles.Float, CultureInfo.InvariantCulture, out double percent) &&
                        percent is > 0 and < 2000)
                    {
                        style.LineHeightPercent = percent;
                    }
                }
                else if (Length(height) is > 0 and < 2000 and double points)
                {
                    style.LineHeight = points;
                }
            }
            // Mindestabstand gibt es in PDF nicht: ein fester Wert reicht als Naeherung.
            if (Length(Attr(props, "line-height-at-least")) is > 0 and < 2000 and double least)
            {
                // Written after line-height, so a minimum height replaces a fixed one given in the
                // same element.
                style.LineHeight = least;
            }

            if (Attr(props, "keep-together") is { } keep)
            {
                // "always" gives true; any other value such as "auto" records an explicit false.
                style.KeepTogether = keep == "always";
            }
            if (Attr(props, "keep-with-next") is { } keepNext)
            {
                style.KeepWithNext = keepNext == "always";
            }
            if (Attr(props, "break-before") is { } before)
            {
                // Any value other than "auto", such as "page" or "column", counts as a break.
                style.BreakBefore = before != "auto";
            }
            if (Attr(props, "break-after") is { } after)
            {
                style.BreakAfter = after != "auto";
            }
        }

        private static void ParseCellProperties(XmlElement props, OdfStyle style)
        {
            // Only #RRGGBB colours are taken; "transparent" and similar keywords leave the
            // background unset.
            if (Attr(props, "background-color") is { } fill &&
                ParseColor(fill) is double[] bytes)
            {
                style.Background = bytes;
            }
            // fo:border applies to every side and each side-specific attribute overrides it; an
            // explicit "none" on a side yields TableLineStyle.None, which is not null and so beats
            // the shorthand.
            TableLineStyle? all = ParseBorder(Attr(props, "border"));
            style.BorderTop = ParseBorder(Attr(props, "border-top")) ?? all;
            style.BorderRight = ParseBorder(Attr(props, "border-right")) ?? all;
            style.BorderBottom = ParseBorder(Attr(props, "border-bottom")) ?? all;
            style.BorderLeft = ParseBorder(Attr(props, "border-left")) ?? all;
        }

        /// <summary>Eine Kantenangabe '0.75pt solid #000000'.</summary>
        private static TableLineStyle? ParseBorder(string? value)
        {
            if (value == null)
            {
                return null;
            }
            string[] parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A "none" or "hidden" token anywhere wins over width and colour; a value with no
            // tokens at all counts as absent.
            if (parts.Length == 0 || Array.Exists(parts, p => p is "none" or "hidden"))
            {
                return parts.Length == 0 ? null : TableLineStyle.None;
            }
            // Defaults for tokens the value leaves out: 0.75 pt, no colour, solid.
            double width = 0.75;
            double[]? color = null;
            TableLineDash dash = TableLineDash.Solid;
            // Tokens are read in any order: "0.75pt solid #000000" gives width 0.75, black, solid.
            // Unknown styles such as "double" stay solid, keywords like "thin" fail Length and are
            // ignored, and a '#' token that does not parse sets the colour back to null.
            foreach (string part in parts)
            {
                if (part.StartsWith('#'))
                {
                    color = ParseColor(part);
                }
                else if (Length(part) is double length)
                {
                    width = length;
                }
                else if (part == "dashed")
                {
                    dash = TableLineDash.Dashed;
                }
                else if (part == "dotted")
                {
                    dash = TableLineDash.Dotted;
                }
            }
            return new TableLineStyle(width, color, dash);
        }

        /// <summary>
        /// The NUL separator keeps family and name apart, so family "a" with name "bc" cannot
        /// collide with family "ab" with name "c".
        /// </summary>
        private static string Key(string family, string name) => family + "\0" + name;

        /// <summary>
        /// For the name a block refers to, an automatic style wins over a named style with the same
        /// key.
        /// </summary>
        private OdfStyle? Find(string family, string? name) =>
            name == null ? null
                : _automatic.TryGetValue(Key(family, name), out OdfStyle? automatic) ? automatic
                : _common.GetValueOrDefault(Key(family, name));

        /// <summary>Die Kette vom Stil ueber seine Eltern bis zum Vorgabestil.</summary>
        private IEnumerable<OdfStyle> Chain(string family, string? name)
        {
            // Chain yields the style itself, then its ancestors within the same family, then the
            // family's default style.
            OdfStyle? current = Find(family, name);
            HashSet<OdfStyle> seen = [];
            int depth = 0;
            // Stops at a missing parent, after MaxStyleChain styles, or when a style repeats, so a
            // cycle A to B to A yields A and B once each.
            while (current != null && depth++ < MaxStyleChain && seen.Add(current))
            {
                yield return current;
                // Parents are looked up among the named styles first and only then among the
                // automatic ones, the reverse of Find's order for the starting name.
                current = current.Parent == null ? null : _common.GetValueOrDefault(Key(family, current.Parent)) ?? _automatic.GetValueOrDefault(Key(family, current.Parent));
            }
            // The family default is appended even when the name is null or unknown, so
            // Chain("paragraph", null) yields just the default paragraph style.
            if (_defaults.TryGetValue(family, out OdfStyle? def))
            {
                yield return def;
            }
        }

        /// <summary>
        /// Die <b>gestufte Aufloesung</b>: das erste Glied der Kette, das einen
        /// Wert hat, gewinnt, von den Zeichenstilen ueber Absatzstil und
        /// Elternketten bis zum Vorgabestil.
        /// </summary>
        private Effective Resolve(string? paragraphStyle, IReadOnlyList<string> textStyles)
        {
            // Flattened list of every style that might state a property, ordered by precedence.
            List<OdfStyle> chain = [];
            // Die Zeichenstile zuerst, von innen nach aussen, dann der Absatzstil.
            for (int i = textStyles.Count - 1; i >= 0; i--)
            {
                // For span styles ["outer", "inner"] the order is inner's chain and text default,
                // outer's chain and text default, then the paragraph chain with its default; the
                // text default therefore appears once per span.
                chain.AddRange(Chain("text", textStyles[i]));
            }
            chain.AddRange(Chain("paragraph", paragraphStyle));

            // Percentages multiply up until the first absolute size, which ends the walk: an inner
            // span at 50% over a paragraph at 20 pt gives 20 × 0.5 = 10. Without any absolute size
            // the factors apply to 12 pt, and a style giving both wins with its absolute size.
            double size = 12;
            double sizeFactor = 1;
            foreach (OdfStyle s in chain)
            {
                if (s.Size is double absolute)
                {
                    size = absolute;
                    break;
                }
                if (s.SizePercent is double relative)
                {
                    // Ein Verhaeltniswert bezieht sich auf den geerbten Wert.
                    sizeFactor *= relative;
                }
            }
            // A result outside 0 to 2000 pt is replaced by 12 when the Effective value is built.
            size *= sizeFactor;

            // Properties nobody states fall back to left alignment, zero margins and indents,
            // false flags and no colour or font name.
            TextAlignment align = First(s => s.Align) ?? TextAlignment.Left;
            return new Effective(
                First(s => s.Bold) == true,
                First(s => s.Italic) == true,
                First(s => s.Underline) == true,
                First(s => s.Strike) == true,
                FirstClass(s => s.Color),
                size is > 0 and < 2000 ? size : 12,
                First(s => s.Position) ?? 0,
                First(s => s.SmallCaps) == true,
                FirstClass(s => s.FontName),
                align,
                First(s => s.MarginLeft) ?? 0,
                First(s => s.MarginRight) ?? 0,
                First(s => s.TextIndent) ?? 0,
                First(s => s.MarginTop) ?? 0,
                First(s => s.MarginBottom) ?? 0,
                // Der feste Abstand sitzt mit Vorrang vor dem prozentualen.
                First(s => s.LineHeight),
                First(s => s.LineHeightPercent));

            // Die erste Aussage der Kette, die nicht 'null' ist.
            T? First<T>(Func<OdfStyle, T?> pick) where T : struct
            {
                // Generic over value types so each nullable property is looked up with one lambda;
                // the first non-null entry wins, an explicit false included.
                foreach (OdfStyle s in chain)
                {
                    if (pick(s) is T own)
                    {
                        return own;
                    }
                }
                return null;
            }
            // The same search for reference-typed properties, here the colour array and the font
            // name.
            TR? FirstClass<TR>(Func<OdfStyle, TR?> pick) where TR : class
            {
                foreach (OdfStyle s in chain)
                {
                    if (pick(s) is TR own)
                    {
                        return own;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// FontName holds a font-face name; a declared face supplies the real family and its
        /// generic family, while an undeclared name is passed on as the family itself.
        /// </summary>
        private StandardFont FontOf(Effective e)
        {
            string? family = e.FontName;
            string? generic = null;
            if (family != null && _fontFaces.TryGetValue(family, out var face))
            {
                family = face.Family ?? family;
                generic = face.Generic;
            }
            // The family, bold and italic flags and the generic family go to
            // Standard14FamilyMap.Map, which picks the standard font.
            return Standard14FamilyMap.Map(family, e.Bold, e.Italic, generic);
        }

        /// <summary>
        /// Raised or lowered text shrinks to 58% and shifts by +33% or -15% of the size: 12 pt
        /// superscript becomes 6.96 pt raised 3.96 pt, 12 pt subscript is lowered 1.8 pt. Link runs
        /// always get underline and the fixed blue [0, 0, 0.8], overriding the style's colour.
        /// </summary>
        private TextStyle RunStyle(Effective e, bool link) => new(
            FontOf(e),
            e.Position != 0 ? e.Size * 0.58 : e.Size,
            link ? [0, 0, 0.8] : e.Color)
        {
            Underline = e.Underline || link,
            LineThrough = e.Strike,
            Rise = e.Position > 0 ? e.Size * 0.33 : e.Position < 0 ? -e.Size * 0.15 : 0,
            Casing = e.SmallCaps ? TextCase.SmallCaps : TextCase.None
        };

        /// <summary>
        /// Negative left and right margins and negative space after are clamped to zero; first-line
        /// indent and space before are passed through and may be negative.
        /// </summary>
        private TextStyle ParagraphStyleOf(Effective e) => new(FontOf(e), e.Size, e.Color, e.Align, LineHeightOf(e), Math.Max(0, e.MarginBottom))
        {
            LeftIndent = Math.Max(0, e.MarginLeft),
            RightIndent = Math.Max(0, e.MarginRight),
            TextIndent = e.TextIndent,
            SpaceBefore = e.MarginTop
        };

        /// <summary>
        /// Der Zeilenabstand eines Absatzes: der feste Wert hat Vorrang vor dem
        /// prozentualen, der sich auf eine Zeile von 1,2 Schriftgroessen bezieht.
        /// </summary>
        private static double LineHeightOf(Effective e)
        {
            // A fixed line height wins outright; a percentage applies to 1.2 times the font size:
            // 12 pt at 150% gives 12 × 1.2 × 1.5 = 21.6. 0 is returned when neither is set or the
            // result is not finite or outside 0 to 10000.
            if (e.LineHeight is double fixedValue)
            {
                return fixedValue;
            }
            if (e.LineHeightPercent is not double percent)
            {
                return 0;
            }
            double lead = (e.Size > 0 ? e.Size : 12) * 1.2 * (percent / 100.0);
            return double.IsFinite(lead) && lead > 0 && lead < 10000 ? lead : 0;
        }

        /// <summary>Wirksamer Wert je Eigenschaft nach gestufter Aufloesung.</summary>
        private readonly record struct Effective(
            bool Bold,
            bool Italic,
            bool Underline,
            bool Strike,
            double[]? Color,
            double Size,
            int Position,
            bool SmallCaps,
            string? FontName,
            TextAlignment Align,
            double MarginLeft,
            double MarginRight,
            double TextIndent,
            double MarginTop,
            double MarginBottom,
            double? LineHeight,
            double? LineHeightPercent);

        // =================================================================
        // Stilkatalog
        // =================================================================

        /// <summary>
        /// Der Anzeigename eines Stils; ohne eigenen gilt der Name mit '_20_'
        /// als Leerzeichen.
        /// </summary>
        private string DisplayName(OdfStyle style) =>
            style.DisplayName ?? style.Name.Replace("_20_", " ", StringComparison.Ordinal);

        /// <summary>
        /// Die im Paket stehenden Stile je als ganze Definition in den Katalog.
        /// </summary>
        /// <remarks>
        /// Die Aufloesung liefert zu jedem Namen die <i>wirksame</i> Formatierung:
        /// den Zeichenstil mit seiner Schrift und den Absatzstil mit Schrift, Groesse,
        /// Ausrichtung, Einzuegen und Zeilenabstand. Der uebergeordnete Stil des
        /// Katalogs ist der, auf den der ODT-Stil verweist, soweit es ihn gibt; hat
        /// ein Stil einen solchen, bleibt offen, was er selbst nicht angibt.
        /// <i>Keine</i> Abstaende davor und danach.
        /// </remarks>
        private void BuildCatalog()
        {
            // Only named styles of the paragraph and text families enter the catalog; automatic
            // styles such as those generated per paragraph never do.
            foreach (OdfStyle style in _common.Values.Where(s => s.Family is "paragraph" or "text"))
            {
                // A paragraph style is resolved through its own chain; a text style is resolved as
                // a lone span, so its chain is followed only by the default paragraph style.
                Effective resolved = style.Family == "paragraph"
                    ? Resolve(style.Name, [])
                    : Resolve(null, [style.Name]);
                // BasedOn is set only when the parent is a named style of the same family;
                // otherwise the style is treated as a root and gets fully resolved values.
                string? baseName = style.Parent is { } parent && _common.TryGetValue(Key(style.Family, parent), out OdfStyle? toBase)
                    ? DisplayName(toBase) : null;

                // Ein Stil ohne eigene Schriftangabe laesst die Schrift offen,
                // sofern er einen Elternstil hat.
                bool fontSet = style.Bold is not null || style.Italic is not null || style.FontName is not null;
                string name = DisplayName(style);

                // Each paragraph property takes the style's own value, else, for a root style, the
                // resolved value, else stays unset so the catalog inherits it from BasedOn. A
                // child style that only states 14 pt gets FontSize 14 and leaves font, alignment
                // and indents open; FontSize is the resolved size, so 50% over a 20 pt parent
                // stores 10.
                if (style.Family == "paragraph")
                {
                    _catalog.DefineParagraphStyle(name, new ParagraphStyle
                    {
                        BasedOn = baseName,
                        Font = fontSet || baseName == null ? FontOf(resolved) : default(StyleValue<StandardFont>),
                        FontSize = style.Size is not null || style.SizePercent is not null || baseName == null ? resolved.Size : default(StyleValue<double>),
                        // Hat der Stil keine Schriftfarbe, bleibt der Eintrag offen.
                        Color = style.Color is null ? default : StyleValue<IReadOnlyList<double>>.Set(style.Color),
                        Alignment = style.Align is TextAlignment align ? align : baseName == null ? TextAlignment.Left : default(StyleValue<TextAlignment>),
                        LeftIndent = style.MarginLeft is double left ? Math.Max(0, left) : baseName == null ? 0.0 : default(StyleValue<double>),
                        RightIndent = style.MarginRight is double right ? Math.Max(0, right) : baseName == null ? 0.0 : default(StyleValue<double>),
                        FirstLineIndent = style.TextIndent is double indent ? indent : baseName == null ? 0.0 : default(StyleValue<double>),
                        LineHeight = style.LineHeight is double lineHeight ? lineHeight : baseName == null ? LineHeightOf(resolved) : default(StyleValue<double>),
                        Underline = style.Underline ?? (StyleValue<bool>)default,
                        Casing = default, EmbeddedFont = default, FontName = default, HorizontalScaling = default, OpenTypeFeatures = default, RenderMode = default, Rise = default, SmallCapsScale = default, Tracking = default,
                        GrepStyles = default, KeepTogether = default, KeepWithNext = default, List = default, NestedStyles = default, NextStyle = default
                    });
                }
                else
                {
                    // Character styles set a property only when the style itself states it, with
                    // no fill-in for root styles, unlike paragraph styles.
                    _catalog.DefineCharacterStyle(name, new CharacterStyle
                    {
                        BasedOn = baseName,
                        Font = fontSet ? FontOf(resolved) : default(StyleValue<StandardFont>),
                        FontSize = style.Size is not null || style.SizePercent is not null ? resolved.Size : default(StyleValue<double>),
                        Color = style.Color is null ? default : StyleValue<IReadOnlyList<double>>.Set(style.Color),
                        Underline = style.Underline ?? (StyleValue<bool>)default,
                        Casing = style.SmallCaps is bool small ? small ? TextCase.SmallCaps : TextCase.None : default(StyleValue<TextCase>),
                        EmbeddedFont = default, FontName = default, HorizontalScaling = default, OpenTypeFeatures = default, RenderMode = default, Rise = default, SmallCapsScale = default, Tracking = default
                    });
                }
            }
        }

        // =================================================================
        // Blöcke
        // =================================================================

        /// <summary>
        /// Geht einen Container durch und setzt die Blöcke. Listen und Kapitel
        /// dürfen verschachtelt sein.
        /// </summary>
        private void EmitBlocks(XmlElement container, int listLevel, int depth)
        {
            // Deeper containers are dropped with a note instead of recursing further.
            if (depth > MaxDepth)
            {
                _notes.Add("Zu tief verschachtelter Inhalt wurde abgeschnitten.");
                return;
            }
            // Only element children are visited; text directly inside the container and element
            // kinds not listed below are skipped silently.
            foreach (XmlElement element in container.ChildNodes.OfType<XmlElement>())
            {
                switch (element.LocalName)
                {
                    case "p":
                        // A plain paragraph gets no list glyph but keeps the current list level
                        // for indentation.
                        EmitParagraph(element, null, listLevel);
                        break;
                    case "h":
                        EmitHeading(element);
                        break;
                    case "list":
                        // Each text:list opens one level deeper; a list without style-name keeps
                        // the enclosing list's style. The depth is passed unchanged here because
                        // EmitList checks it itself.
                        EmitList(element, listLevel + 1, Attr(element, "style-name"), depth);
                        break;
                    case "table":
                        EmitTable(element);
                        break;
                    // Sections and index bodies are flattened: their children are emitted as if
                    // they stood at this level.
                    case "section":
                    case "index-body":
                    case "user-index":
                    case "table-of-content":
                    case "alphabetical-index":
                    case "illustration-index":
                    case "bibliography":
                    case "object-index":
                        EmitBlocks(element, listLevel, depth + 1);
                        break;
                    // Only a note is added; the tracked-changes element and its content are
                    // skipped here, and inline change marks are skipped in CollectRuns.
                    case "tracked-changes":
                        _notes.Add("Die Aenderungsverfolgung (text:tracked-changes) wird nicht uebernommen; es gilt der sichtbare Text.");
                        break;
                    case "forms":
                    case "user-field-decls":
                        break;
                    case "soft-page-break":
                        break;
                    case "sequence-decls":
                    case "variable-decls":
                        break;
                    // Drawing elements all go to EmitFrame, which handles only draw:frame and
                    // merely notes the others.
                    case "frame":
                    case "custom-shape":
                    case "rect":
                    case "line":
                    case "g":
                        EmitFrame(element);
                        break;
                }
            }
        }

        /// <summary>Ein Listenblock: Nummer oder Aufzaehlungszeichen je Ebene nach dem Listenstil.</summary>
        private void EmitList(XmlElement list, int level, string? styleName, int depth)
        {
            // Guards against deeply nested lists, which recurse through EmitList itself.
            if (depth > MaxDepth)
            {
                _notes.Add("Zu tief verschachtelter Inhalt wurde abgeschnitten.");
                return;
            }
            // Der Listenstil gilt fuer alle Ebenen, auch wenn nur das oberste
            // 'text:list' ihn traegt; er wird gesichert und danach wiederhergestellt.
            bool bullet = false;
            // Saved so the style set for this list and its nested lists is undone when the list
            // ends, and later sibling lists do not inherit it.
            string? savedStyle = _currentListStyle;
            _currentListStyle = styleName ?? _currentListStyle;
            // The counter key is the list's id if present, else the current list style, else "*",
            // plus the level: style "L1" at level 2 gives "L1/2". Lists sharing style and level
            // without ids share one counter.
            string key = (Attr(list, "id") ?? _currentListStyle ?? "*") + "/" + level.ToString(CultureInfo.InvariantCulture);
            // Without continue-numbering="true" the counter restarts at zero, so the first
            // numbered item shows 1; with it, numbering resumes from the last value under the same
            // key.
            if (Attr(list, "continue-numbering") != "true")
            {
                _listCounters[key] = 0;
            }
            // Only list items and list headers are read; headers never get a glyph or advance the
            // counter.
            foreach (XmlElement item in list.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName is "list-item" or "list-header"))
            {
                // Only the first p or h of an item carries the glyph; later paragraphs in the same
                // item are emitted without one.
                bool first = true;
                foreach (XmlElement child in item.ChildNodes.OfType<XmlElement>())
                {
                    switch (child.LocalName)
                    {
                        case "p" or "h":
                            string? glyph = null;
                            // A numbered glyph is used only when the current list style declares
                            // this level as a number level; the counter then advances, producing
                            // "1.  ", "2.  " and so on. TryGetValue also writes into the outer
                            // bullet variable.
                            if (first && item.LocalName == "list-item" &&
                                _currentListStyle != null && _listStyles.TryGetValue(_currentListStyle, out var levels) &&
                                levels.TryGetValue(level, out bullet) && bullet)
                            {
                                _listCounters.TryGetValue(key, out int number);
                                _listCounters[key] = ++number;
                                glyph = number.ToString(CultureInfo.InvariantCulture) + ".  ";
                            }
                            else if (first && item.LocalName == "list-item")
                            {
                                // Every other list-item paragraph, including levels the list style
                                // does not declare or lists without any style, gets the bullet
                                // glyph.
                                glyph = "•  ";
                            }
                            // With a level above zero, EmitParagraph skips heading detection by
                            // style, though a text:h still becomes a heading.
                            EmitParagraph(child, glyph, level);
                            first = false;
                            break;
                        case "list":
                            // A nested list directly inside an item goes one level and one depth
                            // deeper, with its own style if it names one.
                            EmitList(child, level + 1, Attr(child, "style-name"), depth + 1);
                            break;
                        default:
                            // Any other child of an item is treated as a container and its
                            // children are emitted as blocks at the current level.
                            EmitBlocks(child, level, depth + 1);
                            break;
                    }
                }
            }
            // Restored after all items, so the inherited style stays in force for nested lists
            // throughout this list.
            _currentListStyle = savedStyle;
        }

        /// <summary>Die Überschriftebene eines Absatzes über seinen Stil.</summary>
        private int HeadingLevelOf(string? styleName)
        {
            // The first style in the chain with a positive default-outline-level decides;
            // otherwise a display name "Heading N" or one of the German prefixes with N from 1 to
            // 10, compared case-insensitively. A style named "Heading_20_2" without display name
            // reads as "Heading 2" and gives 2; no match gives 0.
            foreach (OdfStyle style in Chain("paragraph", styleName))
            {
                if (style.OutlineLevel is int outline and > 0)
                {
                    return outline;
                }
                string display = DisplayName(style);
                foreach (string prefix in new[] { "Heading ", "Überschrift ", "Ueberschrift " })
                {
                    if (display.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                        int.TryParse(display.AsSpan(prefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int rank) &&
                        rank is > 0 and <= 10)
                    {
                        return rank;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Die Umbruchschalter des wirksamen Absatzstils ueber die gestufte
        /// Aufloesung: ein Schalter, den nur die Vorgabe stellt, haette sonst
        /// nie gegolten.
        /// </summary>
        /// <param name="styleName">Der Absatzstil am Block (oder 'null').</param>
        /// <returns>
        /// Zusammenhalten, Mit-Nachfolger-halten, Umbruch davor und Umbruch
        /// danach.
        /// </returns>
        private (bool KeepTogether, bool KeepWithNext, bool BreakBefore, bool BreakAfter) ParagraphBreaksOf(string? styleName)
        {
            // Each flag takes the first value stated along the chain, so an explicit false in a
            // child style hides a true from its parent or default.
            bool? keepTogether = null, keepWithNext = null, breakBefore = null, breakAfter = null;
            foreach (OdfStyle style in Chain("paragraph", styleName))
            {
                keepTogether ??= style.KeepTogether;
                keepWithNext ??= style.KeepWithNext;
                breakBefore ??= style.BreakBefore;
                breakAfter ??= style.BreakAfter;
            }
            return (keepTogether == true, keepWithNext == true, breakBefore == true, breakAfter == true);
        }

        /// <summary>
        /// Wendet die Umbruchschalter des Absatzstils auf den gerade gesetzten
        /// Block an.
        /// </summary>
        private void ApplyParagraphBreaks(string? styleName)
        {
            // Called right after the block has been added, so the flags act on the block just
            // emitted.
            var (keepTogether, keepWithNext, breakBefore, breakAfter) = ParagraphBreaksOf(styleName);
            if (keepTogether)
            {
                _flow.KeepTogether();
            }
            if (keepWithNext)
            {
                _flow.MarkLastBlockKeepWithNext();
            }
            if (breakBefore)
            {
                _flow.BreakBefore();
            }
            if (breakAfter)
            {
                _flow.BreakAfter();
            }
        }

        private void EmitHeading(XmlElement heading)
        {
            int level;
            // An explicit text:outline-level takes precedence; otherwise the style decides, and 1
            // is used when it gives nothing.
            if (!int.TryParse(Attr(heading, "outline-level"), NumberStyles.Integer, CultureInfo.InvariantCulture, out level))
            {
                int from = HeadingLevelOf(Attr(heading, "style-name"));
                level = from > 0 ? from : 1;
            }
            // Images inside a heading are emitted before the heading itself.
            EmitInlineFrames(heading);
            // Headings carry only plain text: span formatting, links and footnotes inside them are
            // not kept, and footnote text is excluded by PlainText.
            string text = PlainText(heading).Trim();
            // An empty heading emits nothing and also applies no break flags.
            if (text.Length > 0)
            {
                _flow.Heading(text, level);
                ApplyParagraphBreaks(Attr(heading, "style-name"));
            }
        }

        private void EmitParagraph(XmlElement paragraph, string? prefix, int listLevel)
        {
            // Outside lists a paragraph whose style looks like a heading becomes a heading; inside
            // lists only text:h does.
            if (paragraph.LocalName == "h" || (listLevel == 0 && HeadingLevelOf(Attr(paragraph, "style-name")) > 0))
            {
                EmitHeading(paragraph);
                return;
            }
            string? styleName = Attr(paragraph, "style-name");
            // Frames anchored in the paragraph are emitted before its text.
            EmitInlineFrames(paragraph);

            List<StyledRun> runs = [];
            List<(int Number, string Text)> footnotes = [];
            List<string> links = [];
            // Collection starts with no span styles and no link; runs, footnotes and links are
            // filled in place.
            CollectRuns(paragraph, styleName, [], null, runs, footnotes, links, 0);
            // An empty or whitespace-only paragraph becomes a 6 pt spacer, so blank lines keep
            // some vertical space; prefix and break flags are not applied to it.
            if (runs.Count == 0 || runs.All(r => r.Text.Trim().Length == 0))
            {
                _flow.Spacer(6);
                return;
            }
            if (prefix != null)
            {
                // The list glyph borrows the first run's style so it matches the text it
                // introduces.
                runs.Insert(0, new StyledRun(prefix, runs[0].Style));
            }
            // The own resolution of the paragraph, used when the catalog is not used.
            Effective e = Resolve(styleName, []);
            // Ausserhalb von Listen nimmt ein Absatz mit benanntem Stil die
            // Formatierung aus dem Katalog, sonst die eigene Aufloesung.
            OdfStyle? described = styleName != null && _common.TryGetValue(Key("paragraph", styleName), out OdfStyle? declared)
                ? declared : null;
            TextStyle paragraphStyle;
            // Only named styles outside lists take their paragraph formatting from the catalog by
            // display name; automatic styles such as "P1" are not in _common and use the own
            // resolution. Runs keep their individually resolved styles either way.
            if (described != null && listLevel == 0)
            {
                paragraphStyle = _catalog.Resolve(DisplayName(described), null).Style;
                _catalogUsed = true;
            }
            else
            {
                paragraphStyle = ParagraphStyleOf(e);
                if (listLevel > 0)
                {
                    // Lists indent by 18 pt per level on top of the style's indent: level 2 adds
                    // 36 pt.
                    paragraphStyle = paragraphStyle with { LeftIndent = paragraphStyle.LeftIndent + 18 * listLevel };
                }
            }
            if (footnotes.Count > 0)
            {
                // Footnote markers are already in the runs; their texts travel alongside by
                // number.
                _flow.ParagraphWithFootnotes(runs, footnotes, paragraphStyle);
            }
            else
            {
                _flow.Paragraph(runs, paragraphStyle);
            }
            // Break flags follow the paragraph's own style chain, whichever path chose its
            // formatting.
            ApplyParagraphBreaks(styleName);
            // Der gesetzte Block traegt den Namen seines Absatzstils.
            if (described != null && listLevel == 0)
            {
                // Marks the block just added with the same display name used for the catalog
                // lookup.
                _flow.MarkLastBlockStyleName(DisplayName(described));
            }
            // Ein reiner Linkabsatz wird als echter Link gesetzt.
            if (links.Count == 1 && runs.All(r => r.Style?.Underline ?? false))
            {
                // A whole-paragraph link needs exactly one href and every run underlined; link
                // runs are always underlined, so text underlined by its own style in the same
                // paragraph also passes this test.
                _flow.Link(links[0]);
            }
            else if (links.Count > 0)
            {
                // Several links, or one link amid non-underlined text, keep their look but get no
                // target.
                _notes.Add("Ein Hyperlink innerhalb eines gemischten Absatzes wird farbig und unterstrichen gesetzt, ist aber nicht anklickbar.");
            }
        }

        /// <summary>
        /// Sammelt die Laeufe eines Absatzes mit dem Stilnamen des Absatzes und
        /// den Zeichenstilen der verschachtelten 'text:span'.
        /// </summary>
        private void CollectRuns(XmlElement container, string? paragraphStyle, List<string> textStyles,
            string? link, List<StyledRun> runs, List<(int Number, string Text)> footnotes, List<string> links, int depth)
        {
            // Content nested deeper than MaxDepth is dropped silently.
            if (depth > MaxDepth)
            {
                return;
            }
            // All child nodes are visited, text as well as elements, in document order.
            foreach (XmlNode node in container.ChildNodes)
            {
                switch (node)
                {
                    case XmlText or XmlWhitespace or XmlSignificantWhitespace:
                        // Each text node is collapsed on its own, so "a " followed by a span
                        // starting with " b" keeps two spaces.
                        string collapsed = CollapseWhitespace(node.Value ?? string.Empty);
                        if (collapsed.Length > 0)
                        {
                            Append(runs, collapsed, paragraphStyle, textStyles, link);
                        }
                        break;
                    case XmlElement element:
                        switch (element.LocalName)
                        {
                            case "span":
                                // Der Zeichenstil des Spans kommt innen hinzu.
                                List<string> nested = new(textStyles);
                                // The copied list gets the span's style appended; the caller's
                                // list stays unchanged for later siblings.
                                if (Attr(element, "style-name") is { } spanStyle)
                                {
                                    nested.Add(spanStyle);
                                }
                                CollectRuns(element, paragraphStyle, nested, link, runs, footnotes, links, depth + 1);
                                break;
                            case "a":
                                // Der innere Link hat Vorrang vor dem aeusseren.
                                string? href = Attr(element, "href");
                                // Every href is recorded, nested ones included; EmitParagraph only
                                // looks at how many there are.
                                if (href != null)
                                {
                                    links.Add(href);
                                }
                                CollectRuns(element, paragraphStyle, textStyles, href ?? link, runs, footnotes, links, depth + 1);
                                break;
                            case "s":
                                // text:s steht fuer eine Folge von Leerzeichen.
                                int count = int.TryParse(Attr(element, "c"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
                                    ? Math.Clamp(parsed, 1, 1000) : 1;
                                // text:c is clamped to 1..1000 and defaults to 1; these spaces
                                // bypass whitespace collapsing.
                                Append(runs, new string(' ', count), paragraphStyle, textStyles, link);
                                break;
                            case "tab":
                                // Tab and line break are appended as control characters that
                                // SafeText keeps.
                                Append(runs, "\t", paragraphStyle, textStyles, link);
                                break;
                            case "line-break":
                                Append(runs, "\n", paragraphStyle, textStyles, link);
                                break;
                            case "note":
                                // The note's own citation is ignored; the number comes from the
                                // document-wide counter.
                                XmlElement? body = element.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == "note-body");
                                int number = ++_footnoteCounter;
                                var noteStyle = Resolve(paragraphStyle, textStyles);
                                // The marker uses the surrounding text's font at 70% size, raised
                                // by 33%: 12 pt gives an 8.4 pt digit raised 3.96 pt.
                                runs.Add(new StyledRun(number.ToString(CultureInfo.InvariantCulture),
                                    new TextStyle(FontOf(noteStyle), noteStyle.Size * 0.7, noteStyle.Color) { Rise = noteStyle.Size * 0.33 }));
                                // The note body becomes trimmed plain text; a note without body
                                // adds an empty footnote.
                                footnotes.Add((number, body == null ? string.Empty : PlainText(body).Trim()));
                                if (Attr(element, "note-class") == "endnote")
                                {
                                    // Endnotes are still numbered and emitted like footnotes, only
                                    // noted.
                                    _notes.Add("Endnoten werden wie Fussnoten am Seitenfuss gesetzt.");
                                }
                                break;
                            case "annotation":
                                _notes.Add("Kommentare (office:annotation) werden nicht uebernommen.");
                                break;
                            // Markierungen ohne sichtbaren Inhalt.
                            case "bookmark" or "bookmark-start" or "bookmark-end" or "reference-mark" or "reference-mark-start" or "reference-mark-end" or "soft-page-break":
                            case "annotation-end" or "change" or "change-start" or "change-end":
                            case "toc-mark" or "alphabetical-index-mark" or "frame":
                                // Marks without visible content, and inline frames already emitted
                                // by EmitInlineFrames, are skipped.
                                break;
                            default:
                                // Unknown inline elements, fields for example, are descended into
                                // so their text content still shows.
                                CollectRuns(element, paragraphStyle, textStyles, link, runs, footnotes, links, depth + 1);
                                break;
                        }
                        break;
                }
            }
        }

        /// <summary>Hängt Text mit dem Stil der Stelle an, führt denselben Lauf weiter.</summary>
        private void Append(List<StyledRun> runs, string text, string? paragraphStyle, List<string> textStyles, string? link)
        {
            // The full style chain is resolved afresh for every appended piece of text.
            TextStyle style = RunStyle(Resolve(paragraphStyle, textStyles), link != null);
            // ODF darf reichlich Unicode enthalten; die Standardschriften kennen
            // nur WinAnsi. Zeichen ausserhalb werden weggelassen und gemeldet.
            string safe = WinAnsiEncoding.IsRepresentable(text) ? text : SafeText(text);
            // Text that shrinks to nothing adds no run.
            if (safe.Length == 0)
            {
                return;
            }
            // Text continues the previous run when the styles compare equal and that run carries
            // no inline object, which keeps the run count low.
            if (runs.Count > 0 && runs[^1].Style == style && runs[^1].Inline == null)
            {
                runs[^1] = new StyledRun(runs[^1].Text + safe, style);
            }
            else
            {
                runs.Add(new StyledRun(safe, style));
            }
        }

        /// <summary>Lässt alles außerhalb der WinAnsi-Schriften weg.</summary>
        private string SafeText(string text)
        {
            // Capacity is the input length since the result can only be shorter.
            StringBuilder builder = new(text.Length);
            foreach (char c in text)
            {
                // Tab and newline are kept explicitly so the control characters appended by
                // CollectRuns survive filtering.
                if (WinAnsiEncoding.IsRepresentable(c.ToString()) || c == '\t' || c == '\n')
                {
                    builder.Append(c);
                }
                else
                {
                    // The note is added for every dropped character, but the sorted set keeps it
                    // once.
                    _notes.Add("Zeichen ausserhalb von WinAnsi wurden weggelassen (die Standardschriften kennen sie nicht).");
                }
            }
            return builder.ToString();
        }

        /// <summary>Fasst XML-Leerraum zu je einem Leerzeichen zusammen.</summary>
        private static string CollapseWhitespace(string text)
        {
            // "a \n\t b" becomes "a b"; leading and trailing whitespace shrink to one space rather
            // than vanishing, and characters outside these four are kept as they are.
            StringBuilder builder = new(text.Length);
            bool spaceRun = false;
            foreach (char c in text)
            {
                if (c is ' ' or '\t' or '\r' or '\n')
                {
                    if (!spaceRun)
                    {
                        builder.Append(' ');
                    }
                    spaceRun = true;
                }
                else
                {
                    builder.Append(c);
                    spaceRun = false;
                }
            }
            return builder.ToString();
        }

        // =================================================================
        // Bilder und Rahmen
        // =================================================================

        /// <summary>Setzt zeichenverankerte Rahmen (Bilder) eines Absatzes an seinen Anfang.</summary>
        private void EmitInlineFrames(XmlElement paragraph)
        {
            // Collects every draw:frame at any depth below the paragraph in document order, frames
            // nested in other frames included, before emitting any of them.
            foreach (XmlElement frame in Descendants(paragraph).Where(e => e.LocalName == "frame").ToList())
            {
                EmitFrame(frame);
            }
        }

        /// <summary>Ein Bild-Rahmen: die Größe aus dem Rahmen, die Daten aus dem Paket oder der Base64-Kette.</summary>
        private void EmitFrame(XmlElement frame)
        {
            // Only draw:frame carries images here; shapes, lines and groups produce a note.
            if (frame.LocalName != "frame")
            {
                _notes.Add("Formen und Zeichnungen (draw:*) werden nicht uebernommen.");
                return;
            }
            // Only the first draw:image of a frame is used; a frame with only a text box is noted
            // and skipped.
            XmlElement? image = frame.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == "image");
            if (image == null)
            {
                if (frame.ChildNodes.OfType<XmlElement>().Any(e => e.LocalName == "text-box"))
                {
                    _notes.Add("Textrahmen (draw:text-box) werden nicht als Rahmen, ihr Inhalt nicht uebernommen.");
                }
                return;
            }
            byte[]? data = null;
            string? href = Attr(image, "href");
            // An href without "://" is a path inside the package; leading dots and slashes are
            // trimmed, so "./Pictures/a.png" becomes "Pictures/a.png". An external URL is never
            // fetched and only embedded base64 data is tried instead.
            if (href != null && !href.Contains("://", StringComparison.Ordinal))
            {
                // Der Zeiger ist das rohe 'xlink:href', ein Pfad im Paket wie 'Pictures/10000201.png'.
                ZipArchiveEntry? picture = _archive.GetEntry(href.TrimStart('.', '/'));
                // Package entries of 64 MiB or more are left unread and end as an image without
                // data.
                if (picture != null && picture.Length < 64 * 1024 * 1024)
                {
                    using Stream stream = picture.Open();
                    using MemoryStream copy = new();
                    stream.CopyTo(copy);
                    data = copy.ToArray();
                }
            }
            else if (Child(image, "binary-data") is { } base64)
            {
                try
                {
                    // Invalid base64 is caught and leads to the same note as missing data.
                    data = Convert.FromBase64String(base64.InnerText.Trim());
                }
                catch (FormatException)
                {
                    data = null;
                }
            }
            if (data == null || data.Length == 0)
            {
                _notes.Add("Ein Bild ohne lesbare Bilddaten wurde uebergangen.");
                return;
            }
            // Frame sizes must lie strictly between 0 and 5000 pt; otherwise 200 by 150 pt is
            // used.
            double width = Length(Attr(frame, "width")) is > 0 and < 5000 and double points ? points : 200;
            double height = Length(Attr(frame, "height")) is > 0 and < 5000 and double points2 ? points2 : 150;
            // The first svg:desc or svg:title child becomes the caption; a blank one gives none.
            string? caption = frame.ChildNodes.OfType<XmlElement>()
                .FirstOrDefault(e => e.LocalName is "desc" or "title")?.InnerText;
            // ImageFit.Contain passes the frame size as the target box for the image.
            _flow.Image(data, width, height, ImageFit.Contain,
                string.IsNullOrWhiteSpace(caption) ? null : caption.Trim());
        }

        // =================================================================
        // Tabellen
        // =================================================================

        /// <summary>Setzt eine Tabelle mit Spaltenbreiten, Kopfzeile und verbundenen Zellen.</summary>
        private void EmitTable(XmlElement table)
        {
            List<double> columnWidths = [];
            List<double?> relative = [];
            List<(XmlElement Row, bool Header)> rows = [];
            void Collect(XmlElement container, bool header, int depth)
            {
                // Grouping elements are followed at most eight levels deep; anything below is
                // ignored.
                if (depth > 8)
                {
                    return;
                }
                foreach (XmlElement element in container.ChildNodes.OfType<XmlElement>())
                {
                    switch (element.LocalName)
                    {
                        case "table-column":
                            // Repeated columns are expanded, but the column list stops growing at
                            // 1000 entries.
                            int repeat = Repeat(element);
                            // Column widths come from styles of the table-column family.
                            OdfStyle? column = Find("table-column", Attr(element, "style-name"));
                            for (int i = 0; i < repeat && columnWidths.Count < 1000; i++)
                            {
                                columnWidths.Add(column?.ColumnWidth ?? 0);
                                relative.Add(column?.RelColumnWidth);
                            }
                            break;
                        case "table-row":
                            // Each row element repeats at most 1000 times and the table stops at
                            // 10000 rows; repeated rows refer to the same element, so their cells
                            // are built from the same markup.
                            int copies = Math.Min(Repeat(element), 1000);
                            for (int i = 0; i < copies && rows.Count < 10000; i++)
                            {
                                rows.Add((element, header));
                            }
                            break;
                        // Rows inside table-header-rows are flagged as header rows.
                        case "table-header-rows":
                            Collect(element, true, depth + 1);
                            break;
                        // Grouping elements pass on the header flag they were reached with.
                        case "table-columns" or "table-header-columns" or "table-column-group" or "table-rows" or "table-row-group":
                            Collect(element, header, depth + 1);
                            break;
                    }
                }
            }
            Collect(table, false, 0);
            // A table without rows emits nothing.
            if (rows.Count == 0)
            {
                return;
            }

            // Die verdeckten Zellen stehen im Markup ('table:covered-table-cell'), zählen also zu den Spalten, ihre Inhalte gibt es nicht.
            List<List<XmlElement?>> grid = [];
            foreach (var (row, _) in rows)
            {
                // Die Zellen wiederholen sich ('number-columns-repeated'); eine
                // 50000-Spalten-Tabelle mit 10.000 Zeilen liefe sonst in 500 Millionen Eintraege; gedeckelt.
                List<XmlElement?> cells = [];
                // Covered cells are kept in the grid so every cell stays in its true column.
                foreach (XmlElement cell in row.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName is "table-cell" or "covered-table-cell"))
                {
                    // Each cell repeats at most 1000 times and a row holds at most 1000 cells.
                    for (int copy = Math.Min(Repeat(cell), 1000), i = 0; i < copy && cells.Count < 1000; i++)
                    {
                        cells.Add(cell);
                    }
                }
                grid.Add(cells);
            }
            // The widest row or the declared column count, whichever is larger; shorter rows are
            // padded with empty cells below.
            int columns = Math.Max(grid.Max(r => r.Count), columnWidths.Count);
            if (columns == 0)
            {
                return;
            }
            TableFrame frame = new(Widths(columnWidths, relative, columns, _flow.ContentWidth));
            List<(int FirstRow, int FirstColumn, int LastRow, int LastColumn)> spans = [];
            for (int rowIndex = 0; rowIndex < grid.Count; rowIndex++)
            {
                var cells = new TableCell[columns];
                for (int column = 0; column < columns; column++)
                {
                    // Padding positions and covered cells become empty cells; only real cells
                    // carry content and spans.
                    if (column >= grid[rowIndex].Count || grid[rowIndex][column]!.LocalName == "covered-table-cell")
                    {
                        cells[column] = TableCell.Empty();
                        continue;
                    }
                    XmlElement cell = grid[rowIndex][column]!;
                    cells[column] = BuildCell(cell);
                    // Spans are clamped to 1..1000 by Span.
                    int horizontal = Span(cell, "number-columns-spanned");
                    int vertical = Span(cell, "number-rows-spanned");
                    if (horizontal > 1 || vertical > 1)
                    {
                        // The merge range is clipped to the grid: a cell at row 3, column 1
                        // spanning 2 rows and 3 columns gives (3, 1, 4, 3).
                        spans.Add((rowIndex, column, Math.Min(grid.Count - 1, rowIndex + vertical - 1), Math.Min(columns - 1, column + horizontal - 1)));
                    }
                }
                frame.AddRow(cells);
            }
            // Merges are applied after all rows exist, since a span reaches into rows not yet
            // added while the grid is built.
            foreach (var (firstRow, firstColumn, lastRow, lastColumn) in spans)
            {
                try
                {
                    frame.MergeCells(firstRow, firstColumn, lastRow, lastColumn);
                }
                catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
                {
                    // An overlapping or rejected merge is skipped with a note; the remaining
                    // merges still go ahead.
                    _notes.Add("Ein ueberlappender Zellverbund wurde uebergangen.");
                }
            }
            // Aufeinanderfolgende Kopfzeilen.
            int headers = 0;
            // Only the unbroken run of header rows at the start counts; header rows after a body
            // row are ignored.
            foreach (var (_, header) in rows)
            {
                if (!header)
                {
                    break;
                }
                headers++;
            }
            if (headers > 0)
            {
                frame.HeaderRowCount = Math.Min(headers, rows.Count);
            }
            // The finished table is added as one block after spans and header rows are set.
            _flow.Table(frame);
        }

        /// <summary>Eine Zelle: alle ihre Absätze und deren Schrift- und Flächenstil.</summary>
        private TableCell BuildCell(XmlElement cell)
        {
            List<string> paragraphs = [];
            TextStyle? first = null;
            // Only direct p, h and list children count; lists are flattened to text and nested
            // tables are ignored.
            foreach (XmlElement block in cell.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName is "p" or "h" or "list"))
            {
                paragraphs.Add(PlainText(block).Trim());
                // Formatting is taken once, from the first p or h: its paragraph style plus the
                // style of the first span found anywhere inside it.
                if (first == null && block.LocalName is "p" or "h")
                {
                    XmlElement? styled = Descendants(block).FirstOrDefault(e => e.LocalName == "span");
                    string? spanStyle = styled == null ? null : Attr(styled, "style-name");
                    var paragraphStyle = Resolve(Attr(block, "style-name"), spanStyle == null ? [] : [spanStyle]);
                    // The cell's text style takes the paragraph's alignment and allows long words
                    // to be broken.
                    first = RunStyle(paragraphStyle, false) with { Alignment = paragraphStyle.Align, BreakLongWords = true };
                }
            }
            // All paragraphs share one style and are joined by newlines.
            string text = string.Join("\n", paragraphs);
            // Characters WinAnsi cannot represent are dropped with a note, as in paragraph text.
            TableCell result = TableCell.Text(WinAnsiEncoding.IsRepresentable(text) ? text : SafeText(text), first);
            // Flächenfarbe und Kanten hängen an "table:table-cell" und seinem Stil.
            OdfStyle? style = Find("table-cell", Attr(cell, "style-name"));
            if (style != null)
            {
                // Background and the four edges are copied from the cell style as they are; null
                // values stay null.
                result.Background = style.Background;
                result.BorderTop = style.BorderTop;
                result.BorderRight = style.BorderRight;
                result.BorderBottom = style.BorderBottom;
                result.BorderLeft = style.BorderLeft;
            }
            return result;
        }

        /// <summary>Spaltenbreiten aus relativen, sonst absoluten Angaben, sonst die Inhaltsbreite zu gleichen Teilen.</summary>
        private static double[] Widths(List<double> absolute, List<double?> relative, int count, double contentWidth)
        {
            // Relative weights win when every column has a positive one; weights 1 and 3 with 400
            // pt content width give 100 and 300.
            double[] result = new double[count];
            var fromRelative = relative.Take(count).ToList();
            if (fromRelative.Count == count && fromRelative.All(v => v is > 0))
            {
                double total = fromRelative.Sum(v => v!.Value);
                for (int i = 0; i < count; i++)
                {
                    result[i] = contentWidth * fromRelative[i]!.Value / total;
                }
                return result;
            }
            var fromAbsolute = absolute.Take(count).ToList();
            // Absolute widths are used only when every column has a positive one; 300 + 300 in 450
            // pt scales by 0.75 to 225 each, while 100 + 100 stays unchanged.
            if (fromAbsolute.Count == count && fromAbsolute.All(v => v > 0))
            {
                // Breiter als der Satzspiegel wird verkleinert, schmaler bleibt.
                double sum = fromAbsolute.Sum();
                double scale = sum > contentWidth ? contentWidth / sum : 1;
                for (int i = 0; i < count; i++)
                {
                    result[i] = fromAbsolute[i] * scale;
                }
                return result;
            }
            // Without complete relative or absolute widths every column gets an equal share.
            Array.Fill(result, contentWidth / count);
            return result;
        }

        /// <summary>Die Wiederholung aus einem Spalten- oder Zeilenelement, mindestens 1.</summary>
        private static int Repeat(XmlElement element) =>
            int.TryParse(Attr(element, "number-columns-repeated") ?? Attr(element, "number-rows-repeated"),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out int repeat) && repeat > 0 ? repeat : 1;

        /// <summary>
        /// Clamped to 1..1000; zero, negative or missing spans count as 1.
        /// </summary>
        private static int Span(XmlElement element, string name) =>
            int.TryParse(Attr(element, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out int span)
                ? Math.Clamp(span, 1, 1000) : 1;

        // =================================================================
        // Text
        // =================================================================

        /// <summary>Der reine Text unter einem Element, mit Leerraum aus Leer-Elementen.</summary>
        private static string PlainText(XmlElement element)
        {
            // Used for headings, footnote bodies and table cells, where only plain text is kept.
            StringBuilder builder = new();
            void Walk(XmlNode node, int depth)
            {
                // Deeper content is silently cut off.
                if (depth > MaxDepth)
                {
                    return;
                }
                foreach (XmlNode child in node.ChildNodes)
                {
                    switch (child)
                    {
                        case XmlText or XmlWhitespace or XmlSignificantWhitespace:
                            // Each text node is collapsed separately, as in CollectRuns.
                            builder.Append(CollapseWhitespace(child.Value ?? string.Empty));
                            break;
                        case XmlElement sub:
                            // Notes, annotations and frames are skipped with all their content, so
                            // footnote text never leaks into heading or cell text.
                            if (sub.LocalName is "note" or "annotation" or "frame")
                            {
                                break;
                            }
                            else if (sub.LocalName == "s")
                            {
                                // text:s always adds a single space here, whatever its count,
                                // unlike CollectRuns.
                                builder.Append(' ');
                            }
                            else if (sub.LocalName == "tab")
                            {
                                builder.Append('\t');
                            }
                            else if (sub.LocalName is "line-break" or "p" or "h")
                            {
                                // Nested p or h elements start a new line, except when nothing has
                                // been written yet.
                                if (sub.LocalName is "p" or "h" && builder.Length > 0)
                                {
                                    builder.Append('\n');
                                }
                                if (sub.LocalName == "line-break")
                                {
                                    builder.Append('\n');
                                }
                                else
                                {
                                    Walk(sub, depth + 1);
                                }
                            }
                            else
                            {
                                // Every other element, such as span, a, list or list-item, is
                                // descended into.
                                Walk(sub, depth + 1);
                            }
                            break;
                    }
                }
            }
            // The element passed in is not checked itself; only its children are filtered.
            Walk(element, 0);
            return builder.ToString();
        }
    }

    // =====================================================================
    // Stile
    // =====================================================================

    /// <summary>Ein ODF-Stil mit den Angaben, die er selbst macht.</summary>
    private sealed class OdfStyle
    {
        /// <summary>Der Stilname.</summary>
        public string Name = string.Empty;

        /// <summary>Die Familie, etwa 'paragraph' oder 'table-cell'.</summary>
        public string Family = string.Empty;

        /// <summary>Der Eltern-Stil, 'null' am Wurzelstil.</summary>
        public string? Parent;

        /// <summary>Der Anzeigename, sonst trägt der Name die Bezeichnung.</summary>
        public string? DisplayName;

        /// <summary>Der Listenstil-Verweis eines Absatzstils.</summary>
        public string? ListStyleName;

        /// <summary>Ob der Stil zu den benannten gehört.</summary>
        public bool IsCommon;

        /// <summary>Die Überschriftebene der Vorgabe.</summary>
        public int? OutlineLevel;
        /// <summary>
        /// Null means the style says nothing; an explicit false is a statement and stops the chain
        /// search in Resolve.
        /// </summary>
        public bool? Bold, Italic, Underline, Strike;
        /// <summary>
        /// Channels scaled to 0..1, as produced by ParseColor.
        /// </summary>
        public double[]? Color;
        /// <summary>
        /// Size in points within the open range 0 to 2000; SizePercent as a factor, so "85%" is
        /// stored as 0.85.
        /// </summary>
        public double? Size, SizePercent;
        /// <summary>
        /// Only the direction: 1 raised, -1 lowered, 0 normal.
        /// </summary>
        public int? Position;
        public bool? SmallCaps;
        public string? FontName;
        public TextAlignment? Align;
        public double? MarginLeft, MarginRight, TextIndent, MarginTop, MarginBottom;
        /// <summary>
        /// LineHeightPercent keeps the percentage number (150 for "150%"); LineHeight is in points
        /// and wins in LineHeightOf.
        /// </summary>
        public double? LineHeightPercent, LineHeight;
        /// <summary>
        /// Pagination flags, read along the chain by ParagraphBreaksOf.
        /// </summary>
        public bool? KeepTogether, KeepWithNext, BreakBefore, BreakAfter;
        public double[]? Background;
        /// <summary>
        /// TableLineStyle.None means an explicit no-line, while null means the side was not stated.
        /// </summary>
        public TableLineStyle? BorderTop, BorderRight, BorderBottom, BorderLeft;
        /// <summary>
        /// ColumnWidth in points; RelColumnWidth is the weight from a "n*" value, used by Widths
        /// only when every column has one.
        /// </summary>
        public double? ColumnWidth, RelColumnWidth;
    }
}
