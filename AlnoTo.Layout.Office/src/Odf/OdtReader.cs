/*
 * Turns an OpenDocument Text package, held in memory as a zip archive, into a FlowDocument. Read
 * opens the archive and hands it to a Session, which loads the styles part and the content part as
 * XML and gathers font faces, styles and list styles from both. The session then sizes the page
 * from the master page layout, registers automatic paragraph and text styles in a StyleCatalog,
 * copies metadata, and walks the body block by block. Styles are kept as StyleLayer objects and
 * resolved on demand: span classes first, then the paragraph style chain, then the family default,
 * taking the first value any layer declares. Content that cannot be rendered is named in a shared,
 * ordinally sorted set of messages returned with the document. Any of the listed parse or IO
 * exceptions becomes one such message plus an empty A4 document.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using AlnoTo.Fonts;
using AlnoTo.Layout;
using System.Linq;

namespace AlnoTo.Layout.Office.Odf;

/// <summary>
/// A bounded OpenDocument Text reader (§40, Strategie Q5): it reads the
/// body plus the named styles, resolves them to concrete typography and maps
/// the content onto the open layout model. A subset, never silently: whatever
/// the reader cannot express as printable output is reported as an
/// unsupported element on the <see cref="OdtReadResult"/> rather than
/// rendered approximately.
/// </summary>
public static class OdtReader
{
    /// <summary>Nesting of document content is followed at most this deep.</summary>
    private const int MaxNestingDepth = 64;

    /// <summary>Style inheritance is followed at most this deep.</summary>
    private const int MaxStyleChainDepth = 32;

    /// <summary>Reads an ODT byte sequence onto a <see cref="FlowDocument"/>.</summary>
    public static OdtReadResult Read(ReadOnlyMemory<byte> odt)
    {
        // Ordinal SortedSet: each message is kept once however often it is added, and ToArray
        // returns them in ordinal order. It is created outside the try, so messages gathered
        // before a failure still appear in the failure result.
        var unsupported = new SortedSet<string>(StringComparer.Ordinal);

        try
        {
            // The bytes are copied into a read-only MemoryStream. The archive is disposed when
            // this scope ends, so the session must finish all reading, including image entries,
            // before Read returns.
            using var archive = new ZipArchive(new MemoryStream(odt.ToArray(), writable: false), ZipArchiveMode.Read);
            var session = new Session(archive, unsupported);
            // HasFootnotes is read only after session.Read, because footnoteCount grows while the
            // body is walked.
            return new OdtReadResult(session.Read(), unsupported.ToArray())
            {
                HasFootnotes = session.HasFootnotes
            };
        }
        catch (Exception exception) when (exception is InvalidDataException or XmlException
            or IOException or ArgumentException or NotSupportedException or FormatException
            or OverflowException or InvalidOperationException)
        {
            // On failure the message is the StringTable.MG() prefix plus the exception text, and
            // the document is a fresh empty A4 one. Exception types not named in the filter
            // propagate to the caller.
            unsupported.Add(StringTable.MG() + exception.Message);
            return new OdtReadResult(new FlowDocument(PageSize.A4), unsupported.ToArray());
        }
    }

    /// <summary>
    /// Matches on local name only, so an attribute is found whatever namespace prefix it carries,
    /// and the first match in attribute order wins. A null element gives null, so optional lookups
    /// can be chained without checks.
    /// </summary>
    private static string? Attr(XmlElement? element, string localName)
    {
        if (element is null)
        {
            return null;
        }
        foreach (XmlAttribute attribute in element.Attributes)
        {
            if (attribute.LocalName == localName)
            {
                return attribute.Value;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the first direct child element with the given local name, ignoring namespace. Text
    /// and other non-element nodes are skipped; a null element gives null.
    /// </summary>
    private static XmlElement? Child(XmlElement? element, string localName)
    {
        return element is null ? null : element.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == localName);
    }

    /// <summary>
    /// Follows the path one Child step at a time and returns null as soon as a step is missing. An
    /// empty path returns the element itself.
    /// </summary>
    private static XmlElement? Descend(XmlElement? element, params string[] path)
    {
        var current = element;
        foreach (var step in path)
        {
            current = Child(current, step);
            if (current is null)
            {
                return null;
            }
        }
        return current;
    }

    /// <summary>
    /// Pre-order walk of the element's descendants, using an explicit stack rather than recursion.
    /// The starting element itself (depth 0) is not yielded.
    /// </summary>
    private static IEnumerable<XmlElement> Descendants(XmlElement element)
    {
        var stack = new Stack<(XmlElement Element, int Depth)>();
        stack.Push((element, 0));

        while (stack.Count > 0)
        {
            var (current, depth) = stack.Pop();
            if (depth > 0)
            {
                yield return current;
            }
            // Elements deeper than MaxNestingDepth are still yielded but not expanded, so the walk
            // stops descending at depth 65.
            if (depth > MaxNestingDepth)
            {
                continue;
            }
            // Children are pushed in reverse so the first child is popped first, which keeps
            // document order.
            foreach (var child in current.ChildNodes.OfType<XmlElement>().Reverse())
            {
                stack.Push((child, depth + 1));
            }
        }
    }

    /// <summary>
    /// An OpenDocument length as device-independent points; <c>null</c> for a
    /// value that is absent or unparsable. Percentages are not a length.
    /// </summary>
    public static double? Length(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        value = value.Trim();
        // Scans back over trailing letters to split off the unit: in "2.5abc" the number part is
        // "2.5" and the unit "abc". A percent sign is not a letter, so "50%" keeps it in the
        // number part and then fails to parse.
        var unit = value.Length;
        while (unit > 0 && char.IsLetter(value[unit - 1]))
        {
            unit--;
        }
        // Parsing uses the invariant culture, so the decimal separator is a dot. Infinities and
        // NaN are rejected.
        if (!double.TryParse(value[..unit], NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            || !double.IsFinite(number))
        {
            return null;
        }
        // Each recognised unit maps to a points-per-unit factor, and a bare number counts as
        // points. For example, 2 with the factor-72 unit gives 144, and 8 with the factor-0.75
        // unit gives 6. An unrecognised unit yields null rather than a guess.
        var factor = value[unit..].ToLowerInvariant() switch
        {
            "" => 1d,
            var u when u == StringTable.Ls() => 1d,
            var u when u == StringTable.jX() => 28.346456692913385,
            var u when u == StringTable.LS() => 2.834645669291339,
            var u when u == StringTable.ix() || u == StringTable.LU() => 72d,
            var u when u == StringTable.LT() => 12d,
            var u when u == StringTable.Lt() => 0.75,
            _ => (double?)null,
        };
        return factor is { } f ? number * f : null;
    }

    /// <summary>A <c>#rrggbb</c> colour as a 0..1 RGB triple; <c>null</c> otherwise.</summary>
    private static double[]? Colour(string value)
    {
        // Only the exact seven-character form is accepted: "#ff8000" gives [1, 128/255 ≈ 0.502,
        // 0]. Short forms, signs and named colours give null.
        value = value.Trim();
        if (value.Length != 7 || value[0] != '#' || !int.TryParse(value.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
        {
            return null;
        }
        return [((rgb >> 16) & 0xFF) / 255d, ((rgb >> 8) & 0xFF) / 255d, (rgb & 0xFF) / 255d];
    }

    /// <summary>One layer of a style's properties (its own direct formatting).</summary>
    private sealed class StyleLayer
    {
        /// <summary>
        /// Every nullable field means "not declared on this layer". Resolve and BreakFlags take the
        /// first non-null value along the chain, so a false value is an explicit override, not an
        /// absence.
        /// </summary>
        public string? ParentName;
        public string? DisplayName;
        public string? NextStyleName;
        public bool IsAutomatic;
        /// <summary>
        /// Declared outline level, read by OutlineLevel to turn paragraphs into headings; only
        /// values above zero count there.
        /// </summary>
        public int? OutlineLevel;
        public bool? Bold;
        public bool? Italic;
        public bool? Underline;
        public bool? LineThrough;
        public double[]? Colour;
        public double? FontSize;
        /// <summary>
        /// A relative size from a percentage, for example 80% stored as 0.8. Resolve multiplies
        /// these until it reaches an absolute FontSize.
        /// </summary>
        public double? FontScale;
        /// <summary>
        /// Only the sign of the vertical position is kept: +1 raised, −1 lowered, 0 normal.
        /// RunStyle turns it into a smaller size and a rise.
        /// </summary>
        public int? Position;
        public bool? SmallCaps;
        public string? FontName;
        public TextAlignment? Alignment;
        public double? MarginLeft;
        public double? MarginRight;
        public double? TextIndent;
        public double? MarginTop;
        public double? MarginBottom;
        /// <summary>
        /// The percentage as written, 150 for 150%. LineHeight converts it against the font size.
        /// </summary>
        public double? LineHeightPercent;
        /// <summary>
        /// Absolute line height in points. A minimum-height attribute overwrites it when both are
        /// present.
        /// </summary>
        public double? LineHeight;
        public bool? KeepTogether;
        public bool? KeepWithNext;
        public bool? BreakBefore;
        public bool? BreakAfter;
        public double[]? Background;
        public TableLineStyle? BorderTop;
        public TableLineStyle? BorderRight;
        public TableLineStyle? BorderBottom;
        public TableLineStyle? BorderLeft;
        /// <summary>
        /// ColumnWidth is an absolute width in points; RelativeWidth is the weight of a relative
        /// width, such as 3 from "3*". ColumnWidths prefers the weights when every column has one.
        /// </summary>
        public double? ColumnWidth;
        public double? RelativeWidth;
        /// <summary>
        /// Name and Family together form the dictionary key built by Key. A style with an empty
        /// name is parsed but never stored.
        /// </summary>
        public string Name = string.Empty;
        public string Family = string.Empty;
    }

    /// <summary>The resolved properties of a paragraph or text run.</summary>
    private readonly record struct ResolvedProperties(
        bool Bold,
        bool Italic,
        bool Underline,
        bool LineThrough,
        double[]? Colour,
        double Size,
        int Position,
        bool SmallCaps,
        string? FontName,
        TextAlignment Alignment,
        double LeftIndent,
        double RightIndent,
        double TextIndent,
        double SpaceBefore,
        double SpaceAfter,
        double? LineHeight,
        double? LineHeightPercent);

    /// <summary>One reading session over one archive.</summary>
    private sealed class Session
    {
        /// <summary>
        /// The archive stays open for the whole session, because frames read image entries from it
        /// while the body is walked.
        /// </summary>
        private ZipArchive archive;
        /// <summary>
        /// Shared with Read, which returns its contents. Every reading step reports here, and
        /// duplicate messages collapse.
        /// </summary>
        private SortedSet<string> unsupported;
        /// <summary>
        /// Automatic and named styles are both keyed by Key(family, name) but kept apart. Find
        /// looks in named styles first, Chain's parent lookup looks in automatic styles first, and
        /// DefineStyles registers only automatic ones.
        /// </summary>
        private readonly Dictionary<string, StyleLayer> automaticStyles;
        private readonly Dictionary<string, StyleLayer> namedStyles;
        /// <summary>
        /// One default style per family name. Chain appends it as the last layer for that family.
        /// </summary>
        private readonly Dictionary<string, StyleLayer> defaultStyles;
        /// <summary>
        /// Maps a font face name to its family name, with quotes trimmed, and its generic family;
        /// used by FontOf.
        /// </summary>
        private readonly Dictionary<string, (string? Family, string? Generic)> fontFaces;
        /// <summary>
        /// Maps a list style name to a table that says, per level, whether that level is numbered.
        /// </summary>
        private readonly Dictionary<string, Dictionary<int, bool>> listStyles;
        /// <summary>
        /// Running item counts per list identity and level, so numbering continues across separate
        /// list elements that share a key.
        /// </summary>
        private readonly Dictionary<string, int> listCounters;
        /// <summary>
        /// Receives the automatic paragraph and text styles from DefineStyles. It is attached to
        /// the document only if some paragraph was styled through it.
        /// </summary>
        private readonly StyleCatalog catalog;

        /// <summary>
        /// Replaced once the page layout is known. Until then it is a default A4 document, which
        /// the early exits in Read return.
        /// </summary>
        private FlowDocument document;
        /// <summary>
        /// Counts footnotes over the whole document, so note numbers keep rising across paragraphs.
        /// </summary>
        private int footnoteCount;
        private bool usesStyles;
        /// <summary>
        /// The list style in effect for the list being read. Nested lists without their own style
        /// inherit it, and ReadList restores it on the way out.
        /// </summary>
        private string? currentListStyle;

        public Session(ZipArchive archive, SortedSet<string> unsupported)
        {
            this.archive = archive;
            this.unsupported = unsupported;
            automaticStyles = new Dictionary<string, StyleLayer>(StringComparer.Ordinal);
            namedStyles = new Dictionary<string, StyleLayer>(StringComparer.Ordinal);
            defaultStyles = new Dictionary<string, StyleLayer>(StringComparer.Ordinal);
            fontFaces = new Dictionary<string, (string? Family, string? Generic)>(StringComparer.Ordinal);
            listStyles = new Dictionary<string, Dictionary<int, bool>>(StringComparer.Ordinal);
            listCounters = new Dictionary<string, int>(StringComparer.Ordinal);
            catalog = new StyleCatalog();

            document = new FlowDocument(PageSize.A4);
        }

        public bool HasFootnotes => footnoteCount > 0;

        public FlowDocument Read()
        {
            // Both parts are loaded before anything is read. A missing or oversized part comes
            // back as null.
            var styles = Load(StringTable.Lm());
            var content = Load(StringTable.Ll());
            // The styles part is read first, so entries from the content part with the same key
            // replace those read from it.
            if (styles is not null)
            {
                ReadFontFaces(styles.DocumentElement);
                ReadStyles(styles.DocumentElement);
            }
            // Without a content part there is nothing to lay out, so the default A4 document is
            // returned with one message.
            if (content is null)
            {
                unsupported.Add(StringTable.aCS());
                return document;
            }

            ReadFontFaces(content.DocumentElement);
            ReadStyles(content.DocumentElement);
            // The document is created only now, sized from the styles part's page layout. Metadata
            // must be set after this line, because it replaces the document object.
            document = CreateDocument(styles?.DocumentElement);
            // Styles are registered before the body is walked, because ReadParagraph resolves
            // automatic paragraph styles through the catalog.
            DefineStyles();
            ReadMetadata();

            // The body is two levels below the content root, at the child named StringTable.jQ()
            // and then StringTable.jY().
            var body = Descend(content.DocumentElement, StringTable.jQ(), StringTable.jY());
            if (body is null)
            {
                unsupported.Add(StringTable.aCs());
                return document;
            }

            // Top-level blocks start at list level 0 and nesting depth 0.
            ReadBlocks(body, 0, 0);
            // The catalog is attached only when at least one paragraph took its style from it.
            if (usesStyles)
            {
                document.UseStyles(catalog);
            }
            return document;
        }

        /// <summary>Loads one XML part, bounded against hostile expansion.</summary>
        private XmlDocument? Load(string entryName)
        {
            // entry.Length is the uncompressed size recorded in the archive. Parts above 256 MiB
            // are treated like missing ones and return null.
            var entry = archive.GetEntry(entryName);
            if (entry is null || entry.Length > 256L * 1024 * 1024)
            {
                return null;
            }
            using var stream = entry.Open();
            // There is no resolver and DTDs are prohibited, so a document type declaration throws
            // an XmlException instead of being processed. MaxCharactersInDocument caps the parsed
            // size at 512 Mi characters.
            var settings = new XmlReaderSettings
            {
                XmlResolver = null,
                DtdProcessing = DtdProcessing.Prohibit,
                IgnoreComments = true,
                MaxCharactersInDocument = 512L * 1024 * 1024,
            };
            using var reader = XmlReader.Create(stream, settings);
            // Whitespace is preserved so ReadInline and PlainText see the whitespace nodes between
            // inline elements; Collapse then turns them into single spaces.
            var xml = new XmlDocument { XmlResolver = null, PreserveWhitespace = true };
            xml.Load(reader);
            return xml;
        }

        private FlowDocument CreateDocument(XmlElement? stylesRoot)
        {
            // These defaults apply when the styles part or its page layout is missing: A4 with
            // 56-point margins on every side.
            var page = PageSize.A4;
            var margins = new DocumentStyle(56, 56, 56, 56, StandardFont.Helvetica, 11, 0, 6);

            if (stylesRoot is not null)
            {
                // Only the first master page child counts. Its StringTable.aaU() attribute names a
                // page layout, which is found anywhere in the styles part by its StringTable.bN()
                // attribute; that layout's properties child carries the size and margins.
                var masterStyles = Descend(stylesRoot, StringTable.aCT());
                var masterPage = masterStyles?.ChildNodes.OfType<XmlElement>()
                    .FirstOrDefault(e => e.LocalName == StringTable.aat());
                var layoutName = Attr(masterPage, StringTable.aaU());
                var properties = Child(layoutName is null ? null
                    : Descendants(stylesRoot).FirstOrDefault(e => e.LocalName == StringTable.aaR() && Attr(e, StringTable.bN()) == layoutName), StringTable.aar());
                if (properties is not null)
                {
                    var measuredWidth = Length(Attr(properties, StringTable.aas()));
                    var measuredHeight = Length(Attr(properties, StringTable.aaT()));
                    // Width and height are taken only together and only when both lie in (10,
                    // 20000) points. Otherwise A4 stays, but the margins are still read.
                    if (measuredWidth is > 10 and < 20000 && measuredHeight is > 10 and < 20000)
                    {
                        page = new PageSize(measuredWidth.Value, measuredHeight.Value);
                    }
                    // Once a layout properties element exists, a missing margin becomes 72 points
                    // through Margin, not the 56-point default.
                    margins = new DocumentStyle(
                        Margin(properties, StringTable.aCt()),
                        Margin(properties, StringTable.aCU()),
                        Margin(properties, StringTable.aCu()),
                        Margin(properties, StringTable.aCV()),
                        StandardFont.Helvetica, 11, 0, 6);
                }
            }

            return new FlowDocument(page, margins) { GenerateOutline = true };
        }

        /// <summary>A page margin; one inch where it is missing or out of range.</summary>
        private static double Margin(XmlElement properties, string name)
        {
            // Accepts values from 0 up to, but not including, 2000 points. Negative, missing or
            // unparsable values give 72.
            var margin = Length(Attr(properties, name));
            return margin is >= 0 and < 2000 ? margin.Value : 72;
        }

        private void ReadMetadata()
        {
            XmlDocument? meta;
            // Only a malformed metadata part is caught here, so it costs one message instead of
            // the whole document. Other exceptions from Load still reach Read.
            try
            {
                meta = Load(StringTable.zb());
            }
            catch (XmlException)
            {
                unsupported.Add(StringTable.aCv());
                return;
            }
            // A missing part, or no element at the StringTable.aCW() path, leaves the document
            // metadata untouched.
            var metadata = meta is null ? null : Descend(meta.DocumentElement, StringTable.aCW());
            if (metadata is null)
            {
                return;
            }
            // Title is assigned even when absent, as null. Subject and author each try a second
            // element name when the first is missing or blank.
            document.Title = Text(StringTable.md());
            document.Subject = Text(StringTable.Th()) ?? Text(StringTable.aCw());
            document.Author = Text(StringTable.aCX()) ?? Text(StringTable.TI());
            // Every keyword element counts. Blank ones are dropped, and the rest are joined with
            // StringTable.MJ().
            var keywords = metadata.ChildNodes.OfType<XmlElement>()
                .Where(e => e.LocalName == StringTable.afo())
                .Select(e => e.InnerText.Trim())
                .Where(k => k.Length > 0)
                .ToList();
            if (keywords.Count > 0)
            {
                document.Keywords = string.Join(StringTable.MJ(), keywords);
            }

            // Returns the first direct child of the metadata element with this local name,
            // trimmed; a blank value gives null.
            string? Text(string localName)
            {
                var value = metadata.ChildNodes.OfType<XmlElement>()
                    .FirstOrDefault(e => e.LocalName == localName)?.InnerText.Trim();
                return string.IsNullOrEmpty(value) ? null : value;
            }
        }

        private void ReadFontFaces(XmlElement? root)
        {
            var declarations = root is null ? null : Descend(root, StringTable.aCx());
            if (declarations is null)
            {
                return;
            }

            // Each declared face is stored under its name. A face without a name is skipped, and a
            // later declaration of the same name replaces the earlier one.
            foreach (var face in declarations.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == StringTable.afP()))
            {
                var name = Attr(face, StringTable.bN());
                if (name is not null)
                {
                    fontFaces[name] = (Attr(face, StringTable.abo())?.Trim('\'', '"'),
                        Attr(face, StringTable.aCY()));
                }
            }
        }

        /// <summary>
        /// The document's named and automatic styles, the default styles per
        /// family and the list styles.
        /// </summary>
        private void ReadStyles(XmlElement? root)
        {
            if (root is null)
            {
                return;
            }

            // Only two kinds of top-level section are read: StringTable.aCy() holds automatic
            // styles and StringTable.aCZ() named styles. All other sections are skipped.
            foreach (var section in root.ChildNodes.OfType<XmlElement>())
            {
                var automatic = section.LocalName == StringTable.aCy();
                if (!automatic && section.LocalName != StringTable.aCZ())
                {
                    continue;
                }
                foreach (var element in section.ChildNodes.OfType<XmlElement>())
                {
                    switch (element.LocalName)
                    {
                        // A style with an empty name is parsed but not stored. The same key read
                        // again replaces the earlier entry.
                        case var local when local == StringTable.BT():
                            var style = ParseStyle(element);
                            style.IsAutomatic = automatic;
                            if (style.Name.Length > 0)
                            {
                                (automatic ? automaticStyles : namedStyles)[Key(style.Family, style.Name)] = style;
                            }
                            break;
                        // Default styles are keyed by family alone, so the last one seen for a
                        // family wins.
                        case var local when local == StringTable.aaE():
                            var defaultStyle = ParseStyle(element);
                            defaultStyles[defaultStyle.Family] = defaultStyle;
                            break;
                        case var local when local == StringTable.aCz():
                            ReadListStyle(element);
                            break;
                    }
                }
            }
        }

        /// <summary>A list style: for each level whether it is numbered.</summary>
        private void ReadListStyle(XmlElement listStyle)
        {
            var name = Attr(listStyle, StringTable.bN());
            if (name is null)
            {
                return;
            }
            var levels = new Dictionary<int, bool>();
            // Each level child with a parseable level number records whether its element is the
            // numbered kind, with local name StringTable.aca(). Level children without a number
            // are ignored.
            foreach (var level in listStyle.ChildNodes.OfType<XmlElement>())
            {
                if (int.TryParse(Attr(level, StringTable.acA()), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                {
                    levels[n] = level.LocalName == StringTable.aca();
                }
            }
            // A later list style with the same name replaces the whole level table.
            listStyles[name] = levels;
        }

        private StyleLayer ParseStyle(XmlElement element)
        {
            var style = new StyleLayer
            {
                Name = Attr(element, StringTable.bN()) ?? string.Empty,
                Family = Attr(element, StringTable.aaD()) ?? string.Empty,
                ParentName = Attr(element, StringTable.aae()),
                DisplayName = Attr(element, StringTable.acB()),
                NextStyleName = Attr(element, StringTable.acb()),
            };
            // The outline level is kept whenever it parses as an integer, zero and negatives
            // included. OutlineLevel later ignores values below 1.
            if (int.TryParse(Attr(element, StringTable.acC()), NumberStyles.Integer, CultureInfo.InvariantCulture, out var outline))
            {
                style.OutlineLevel = outline;
            }

            // Property children are dispatched by local name, and unknown ones are ignored.
            // Several children of the same kind apply in order, each overriding only what it
            // declares.
            foreach (var properties in element.ChildNodes.OfType<XmlElement>())
            {
                switch (properties.LocalName)
                {
                    case var local when local == StringTable.abr():
                        ReadTextProperties(properties, style);
                        break;
                    case var local when local == StringTable.abi():
                        ReadParagraphProperties(properties, style);
                        break;
                    case var local when local == StringTable.acc():
                        ReadCellProperties(properties, style);
                        break;
                    case var local when local == StringTable.aBZ():
                    {
                        style.ColumnWidth = Length(Attr(properties, StringTable.aBz()));
                        var relative = Attr(properties, StringTable.acD());
                        // A relative width like "3*" loses its star and gives weight 3. An
                        // unparsable value leaves RelativeWidth unset.
                        if (relative is not null && double.TryParse(relative.TrimEnd('*'), NumberStyles.Float, CultureInfo.InvariantCulture, out var weight))
                        {
                            style.RelativeWidth = weight;
                        }
                        break;
                    }
                }
            }
            return style;
        }

        private static void ReadTextProperties(XmlElement properties, StyleLayer style)
        {
            var weight = Attr(properties, StringTable.abK());
            if (weight is not null)
            {
                // Any of five weight keywords sets Bold to true. Any other weight value sets it to
                // false, which overrides a bold parent.
                style.Bold = weight == StringTable.abk() || weight == StringTable.abL() || weight == StringTable.abl()
                    || weight == StringTable.abM() || weight == StringTable.abm();
            }
            var fontStyle = Attr(properties, StringTable.abN());
            if (fontStyle is not null)
            {
                style.Italic = fontStyle == StringTable.abn() || fontStyle == StringTable.oA();
            }
            var underline = Attr(properties, StringTable.acd());
            if (underline is not null)
            {
                // Any underline value other than StringTable.Bt() counts as underlined;
                // line-through below follows the same rule.
                style.Underline = underline != StringTable.Bt();
            }
            var lineThrough = Attr(properties, StringTable.acE());
            if (lineThrough is not null)
            {
                style.LineThrough = lineThrough != StringTable.Bt();
            }
            var color = Attr(properties, StringTable.Nw());
            if (color is not null)
            {
                // A colour that is not #rrggbb is ignored, keeping any earlier value on this
                // layer.
                var parsed = Colour(color);
                if (parsed is not null)
                {
                    style.Colour = parsed;
                }
            }
            var fontSize = Attr(properties, StringTable.abj());
            if (fontSize is not null)
            {
                // "80%" becomes FontScale 0.8. Other values must be a Length strictly between 0
                // and 2000 points to set FontSize. A percent value that fails to parse falls
                // through to Length, which rejects the percent sign, so neither field is set.
                if (fontSize.EndsWith('%') && double.TryParse(fontSize.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out var percent))
                {
                    style.FontScale = percent / 100d;
                }
                else if (Length(fontSize) is { } size && size > 0 && size < 2000)
                {
                    style.FontSize = size;
                }
            }
            var position = Attr(properties, StringTable.ace());
            if (position is not null)
            {
                // Only the first token counts. An empty value falls back to StringTable.ba().
                var first = position.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .FirstOrDefault() ?? StringTable.ba();
                int direction;
                switch (first)
                {
                    case var local when local == StringTable.acF():
                        direction = 1;
                        break;
                    case var local when local == StringTable.vu():
                        direction = -1;
                        break;
                    // A number gives its sign: "-33% 58%" lowers (−1) and "0% 100%" stays normal
                    // (0). Anything unparsable gives 0.
                    default:
                        direction = double.TryParse(first.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out var offset)
                            ? Math.Sign(offset)
                            : 0;
                        break;
                }
                style.Position = direction;
            }
            var variant = Attr(properties, StringTable.acf());
            if (variant is not null)
            {
                // Small caps is on only for the StringTable.acG() value; any other value turns it
                // off explicitly.
                style.SmallCaps = variant == StringTable.acG();
            }
            // A font name attribute of either kind replaces the layer's name, with
            // StringTable.abO() preferred over StringTable.abo().
            style.FontName = Attr(properties, StringTable.abO()) ?? Attr(properties, StringTable.abo()) ?? style.FontName;
        }

        private static void ReadParagraphProperties(XmlElement properties, StyleLayer style)
        {
            var alignment = Attr(properties, StringTable.abJ());
            TextAlignment? resolved;

            // Two keywords map to Center and two to Left. An absent or unknown value keeps the
            // layer's alignment.
            switch (alignment)
            {
                case var local when local == StringTable.Bw():
                    resolved = TextAlignment.Right;
                    break;
                case var local when local == StringTable.sV() || local == StringTable.BP():
                    resolved = TextAlignment.Center;
                    break;
                case var local when local == StringTable.Zt():
                    resolved = TextAlignment.Justify;
                    break;
                case var local when local == StringTable.sv() || local == StringTable.Bo():
                    resolved = TextAlignment.Left;
                    break;
                default:
                    resolved = style.Alignment;
                    break;
            }
            style.Alignment = resolved;
            // Each margin and the first-line indent are set only when the attribute parses as a
            // Length; otherwise the layer keeps its value.
            style.MarginLeft = Length(Attr(properties, StringTable.aCV())) ?? style.MarginLeft;
            style.MarginRight = Length(Attr(properties, StringTable.aCU())) ?? style.MarginRight;
            style.TextIndent = Length(Attr(properties, StringTable.acg())) ?? style.TextIndent;
            style.MarginTop = Length(Attr(properties, StringTable.aCt())) ?? style.MarginTop;
            style.MarginBottom = Length(Attr(properties, StringTable.aCu())) ?? style.MarginBottom;
            var lineHeight = Attr(properties, StringTable.acH());
            if (lineHeight is not null)
            {
                // Percent line heights are stored as written (150 for 150%) and must lie strictly
                // between 0 and 2000. Absolute ones go through Length with the same range.
                if (lineHeight.EndsWith('%'))
                {
                    if (double.TryParse(lineHeight.AsSpan(0, lineHeight.Length - 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var percent) && percent > 0 && percent < 2000)
                    {
                        style.LineHeightPercent = percent;
                    }
                }
                else if (Length(lineHeight) is { } absolute && absolute > 0 && absolute < 2000)
                {
                    style.LineHeight = absolute;
                }
            }
            // The minimum line height is read after the fixed one and overwrites it, so LineHeight
            // holds the minimum when both exist.
            var atLeast = Length(Attr(properties, StringTable.ach()));
            if (atLeast is { } minimum && minimum > 0 && minimum < 2000)
            {
                style.LineHeight = minimum;
            }
            var keepTogether = Attr(properties, StringTable.acI());
            if (keepTogether is not null)
            {
                // Keep flags are true only for the StringTable.aav() value; any other value sets
                // them to false.
                style.KeepTogether = keepTogether == StringTable.aav();
            }
            var keepWithNext = Attr(properties, StringTable.aci());
            if (keepWithNext is not null)
            {
                style.KeepWithNext = keepWithNext == StringTable.aav();
            }
            var breakBefore = Attr(properties, StringTable.acJ());
            if (breakBefore is not null)
            {
                // Any break value other than StringTable.sB() requests a break.
                style.BreakBefore = breakBefore != StringTable.sB();
            }
            var breakAfter = Attr(properties, StringTable.acj());
            if (breakAfter is not null)
            {
                style.BreakAfter = breakAfter != StringTable.sB();
            }
        }

        private static void ReadCellProperties(XmlElement properties, StyleLayer style)
        {
            var background = Attr(properties, StringTable.acK());
            if (background is not null && Colour(background) is { } color)
            {
                style.Background = color;
            }
            // The shared border attribute is the fallback for each side. A side attribute that
            // parses replaces it for that side.
            var borderDefault = Border(Attr(properties, StringTable.wF()));
            style.BorderTop = Border(Attr(properties, StringTable.ack())) ?? borderDefault;
            style.BorderRight = Border(Attr(properties, StringTable.acL())) ?? borderDefault;
            style.BorderBottom = Border(Attr(properties, StringTable.acl())) ?? borderDefault;
            style.BorderLeft = Border(Attr(properties, StringTable.acM())) ?? borderDefault;
        }

        private static TableLineStyle? Border(string? value)
        {
            if (value is null)
            {
                return null;
            }
            var tokens = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // No tokens gives null, meaning nothing is declared. A StringTable.Bt() or
            // StringTable.TY() token anywhere gives TableLineStyle.None.
            if (tokens.Length == 0 || tokens.Contains(StringTable.Bt()) || tokens.Contains(StringTable.TY()))
            {
                return tokens.Length == 0 ? null : TableLineStyle.None;
            }
            // The defaults are a 0.75-point solid line with no colour.
            var width = 0.75;
            double[]? color = null;
            var dash = TableLineDash.Solid;
            // Tokens are classified one by one, and later ones override earlier ones. For "1
            // #ff0000" the width is 1 point and the colour [1, 0, 0]. A pure word never parses as
            // a Length, because nothing numeric is left before its letters.
            foreach (var token in tokens)
            {
                if (token.StartsWith('#'))
                {
                    color = Colour(token);
                }
                else if (Length(token) is { } length)
                {
                    width = length;
                }
                else if (token == StringTable.sx())
                {
                    dash = TableLineDash.Dashed;
                }
                else if (token == StringTable.sZ())
                {
                    dash = TableLineDash.Dotted;
                }
            }
            return new TableLineStyle(width, color, dash);
        }

        private static string Key(string family, string name)
        {
            // Family and name are joined with the StringTable.Gg() separator, so styles of
            // different families may share a name.
            return family + StringTable.Gg() + name;
        }

        private StyleLayer? Find(string family, string? name)
        {
            if (name is null)
            {
                return null;
            }

            var key = Key(family, name);
            // A named style wins over an automatic one with the same key; a null name finds
            // nothing.
            return namedStyles.TryGetValue(key, out var style) ? style : automaticStyles.GetValueOrDefault(key);
        }

        /// <summary>The property stack for a style name, more derived layer first.</summary>
        private IEnumerable<StyleLayer> Chain(string family, string? name)
        {
            var style = Find(family, name);
            var visited = new HashSet<StyleLayer>();
            var chain = 0;
            // Walks up the parents for at most MaxStyleChainDepth layers. The visited set stops at
            // the first repeat, so a cycle A→B→A yields A and B once each.
            while (style is not null && chain++ < MaxStyleChainDepth && visited.Add(style))
            {
                yield return style;
                // Parent lookup checks automatic styles before named ones.
                style = style.ParentName is not null
                    ? automaticStyles.GetValueOrDefault(Key(family, style.ParentName)) ?? namedStyles.GetValueOrDefault(Key(family, style.ParentName))
                    : null;
            }
            // The family default comes last, even when the name is null or unknown, so
            // Chain(family, null) yields only that default.
            if (defaultStyles.TryGetValue(family, out var defaultStyle))
            {
                yield return defaultStyle;
            }
        }

        /// <summary>The properties a paragraph or text run resolves to.</summary>
        private ResolvedProperties Resolve(string? paragraphStyle, IReadOnlyList<string> classes)
        {
            var layers = new List<StyleLayer>();
            // Span classes are added innermost first, since the last class in the list comes from
            // the deepest span; each brings its own chain in family StringTable.jY(). The
            // paragraph chain in family StringTable.UK() follows. The first layer in this list
            // that declares a value wins.
            for (var index = classes.Count - 1; index >= 0; index--)
            {
                layers.AddRange(Chain(StringTable.jY(), classes[index]));
            }
            layers.AddRange(Chain(StringTable.UK(), paragraphStyle));

            double size = 12, factor = 1;
            // Relative sizes multiply until the first absolute size is found. For layers [150%,
            // 80%, absolute 10], the result is 10 × 1.5 × 0.8 = 12. With no absolute size, the
            // 12-point base is scaled. A FontScale on the layer that holds the absolute size is
            // not applied.
            foreach (var layer in layers)
            {
                if (layer.FontSize is { } directSize)
                {
                    size = directSize;
                    break;
                }
                if (layer.FontScale is { } relativeSize)
                {
                    factor *= relativeSize;
                }
            }
            size *= factor;

            // Booleans and measures absent from every layer default to false or 0, while colour
            // and font name stay null.
            var bold = FirstValue(l => l.Bold).GetValueOrDefault();
            var italic = FirstValue(l => l.Italic).GetValueOrDefault();
            var underline = FirstValue(l => l.Underline).GetValueOrDefault();
            var lineThrough = FirstValue(l => l.LineThrough).GetValueOrDefault();
            var colour = FirstReference(l => l.Colour);
            // A size outside (0, 2000) falls back to 12.
            var resolvedSize = size > 0 && size < 2000 ? size : 12;
            var position = FirstValue(l => l.Position).GetValueOrDefault();
            var smallCaps = FirstValue(l => l.SmallCaps).GetValueOrDefault();
            var fontName = FirstReference(l => l.FontName);
            var alignment = FirstValue(l => l.Alignment).GetValueOrDefault();
            var leftIndent = FirstValue(l => l.MarginLeft).GetValueOrDefault();
            var rightIndent = FirstValue(l => l.MarginRight).GetValueOrDefault();
            var textIndent = FirstValue(l => l.TextIndent).GetValueOrDefault();
            var spaceBefore = FirstValue(l => l.MarginTop).GetValueOrDefault();
            var spaceAfter = FirstValue(l => l.MarginBottom).GetValueOrDefault();

            return new ResolvedProperties(bold, italic, underline, lineThrough, colour, resolvedSize, position,
                smallCaps, fontName, alignment, leftIndent, rightIndent, textIndent, spaceBefore, spaceAfter,
                FirstValue(l => l.LineHeight), FirstValue(l => l.LineHeightPercent));

            // Scans the same layer order and returns the first declared value, or null when no
            // layer declares it.
            T? FirstValue<T>(Func<StyleLayer, T?> pick) where T : struct
            {
                foreach (var layer in layers)
                {
                    if (pick(layer) is { } value)
                    {
                        return value;
                    }
                }
                return null;
            }

            T? FirstReference<T>(Func<StyleLayer, T?> pick) where T : class
            {
                foreach (var layer in layers)
                {
                    if (pick(layer) is { } value)
                    {
                        return value;
                    }
                }
                return null;
            }
        }

        private StandardFont FontOf(ResolvedProperties properties)
        {
            var family = properties.FontName;
            var generic = (string?)null;

            var name = properties.FontName;
            // A name registered as a font face is replaced by its declared family, or kept when
            // the face has none, and brings its generic family. Unregistered names pass through
            // unchanged with no generic family.
            if (name is not null && fontFaces.TryGetValue(name, out var face))
            {
                family = face.Family ?? name;
                generic = face.Generic;
            }

            // Standard14FamilyMap.Map picks a StandardFont from the family, bold, italic and
            // generic values.
            return Standard14FamilyMap.Map(family, properties.Bold, properties.Italic, generic);
        }

        private TextStyle RunStyle(ResolvedProperties properties, bool isLink)
        {
            // Raised or lowered text is drawn at 58% size, 6.96 at 12 points. The rise below is
            // +0.33 × size for raised text and −0.15 × size for lowered text, so at 12 points it
            // is 3.96 up or 1.8 down.
            var size = properties.Position != 0
                ? properties.Size * 0.58
                : properties.Size;

            // Link runs get the fixed colour [0, 0, 0.8] and an underline whatever their style
            // says. Run alignment is always Left.
            var style = new TextStyle(FontOf(properties), size, isLink ? new double[] { 0, 0, 0.8 } : properties.Colour, TextAlignment.Left)
            {
                Underline = properties.Underline || isLink,
                LineThrough = properties.LineThrough,
                Rise = properties.Position > 0 ? properties.Size * 0.33 : properties.Position < 0 ? -properties.Size * 0.15 : 0,
                Casing = properties.SmallCaps ? TextCase.SmallCaps : TextCase.Normal,
            };
            return style;
        }

        private TextStyle BlockStyle(ResolvedProperties properties)
        {
            // Space after and both side indents are clamped to zero or more. First-line indent and
            // space before pass through as declared, so a negative hanging indent keeps its value.
            var style = new TextStyle(FontOf(properties), properties.Size, properties.Colour, properties.Alignment,
                LineHeight(properties), Math.Max(0, properties.SpaceAfter))
            {
                LeftIndent = Math.Max(0, properties.LeftIndent),
                RightIndent = Math.Max(0, properties.RightIndent),
                TextIndent = properties.TextIndent,
                SpaceBefore = properties.SpaceBefore,
            };
            return style;
        }

        private static double LineHeight(ResolvedProperties properties)
        {
            // An absolute or minimum line height wins over a percentage.
            if (properties.LineHeight is { } absoluteLineHeight)
            {
                return absoluteLineHeight;
            }
            if (properties.LineHeightPercent is not { } percent)
            {
                return 0;
            }

            // A percentage scales 1.2 × font size: 10 points at 150% gives 10 × 1.2 × 1.5 = 18.
            // Results that are not finite or not in (0, 10000) give 0, as does no declaration at
            // all.
            var lineHeight = (properties.Size > 0 ? properties.Size : 12) * 1.2 * (percent / 100d);
            return double.IsFinite(lineHeight) && lineHeight > 0 && lineHeight < 10000 ? lineHeight : 0;
        }

        /// <summary>The name a style is shown under: its display name, else its encoded name.</summary>
        private string StyleName(StyleLayer style)
        {
            // Without a display name, occurrences of StringTable.Zz() in the encoded name are
            // replaced by StringTable.BD().
            return style.DisplayName ?? style.Name.Replace(StringTable.Zz(), StringTable.BD(), StringComparison.Ordinal);
        }

        private void DefineStyles()
        {
            // Only automatic paragraph styles (StringTable.UK()) and text styles
            // (StringTable.jY()) are registered. Named styles reach the output only through
            // Resolve.
            foreach (var style in automaticStyles.Values.Where(s => s.Family == StringTable.UK() || s.Family == StringTable.jY()))
            {
                // A paragraph style resolves as the paragraph style. A text style resolves as a
                // single span class, whose layers still end in the paragraph family's default
                // style.
                var properties = style.Family == StringTable.UK()
                    ? Resolve(style.Name, Array.Empty<string>())
                    : Resolve(null, [style.Name]);
                // BasedOn is set only when the parent is itself an automatic style of the same
                // family, and it refers to the parent's shown name.
                var basedOn = style.ParentName is not null && automaticStyles.TryGetValue(Key(style.Family, style.ParentName), out var parent)
                    ? StyleName(parent)
                    : null;
                // setsFont is true when the layer itself declares weight, font style or font name.
                var setsFont = style.Bold is not null || style.Italic is not null || style.FontName is not null;
                var name = StyleName(style);

                if (style.Family == StringTable.UK())
                {
                    // A style based on another gets the default StyleValue for properties it does
                    // not declare itself. A root style gets explicit values instead, such as Left
                    // alignment and zero indents. Font and size come from the full resolution when
                    // the layer declares them or when there is no base. Colour is taken only from
                    // this layer.
                    catalog.DefineParagraphStyle(name, new ParagraphStyle
                    {
                        BasedOn = basedOn,
                        Font = !setsFont && basedOn is not null ? default : (StyleValue<StandardFont>)FontOf(properties),
                        FontSize = style.FontSize is null && style.FontScale is null && basedOn is not null
                            ? default
                            : (StyleValue<double>)properties.Size,
                        Color = style.Colour is null ? default : StyleValue<IReadOnlyList<double>>.Set(style.Colour),
                        Alignment = style.Alignment is { } alignment ? (StyleValue<TextAlignment>)alignment
                            : basedOn is not null ? default : (StyleValue<TextAlignment>)TextAlignment.Left,
                        LeftIndent = style.MarginLeft is { } leftIndent ? (StyleValue<double>)Math.Max(0, leftIndent)
                            : basedOn is not null ? default : (StyleValue<double>)0,
                        RightIndent = style.MarginRight is { } rightIndent ? (StyleValue<double>)Math.Max(0, rightIndent)
                            : basedOn is not null ? default : (StyleValue<double>)0,
                        FirstLineIndent = style.TextIndent is { } textIndent ? (StyleValue<double>)textIndent
                            : basedOn is not null ? default : (StyleValue<double>)0,
                        LineHeight = style.LineHeight is { } lineHeight ? (StyleValue<double>)lineHeight
                            : basedOn is not null ? default : (StyleValue<double>)0,
                        Underline = style.Underline is { } underline ? (StyleValue<bool>)underline : default,
                    });
                }
                else
                {
                    // A character style carries only what its layer declares. Its font is set when
                    // the layer sets weight, style or face. Its size is set only for an absolute
                    // size; a percentage alone leaves the default. It also carries colour,
                    // underline and small caps.
                    catalog.DefineCharacterStyle(name, new CharacterStyle
                    {
                        BasedOn = basedOn,
                        Font = setsFont ? (StyleValue<StandardFont>)FontOf(properties) : default,
                        FontSize = style.FontSize is not null ? (StyleValue<double>)properties.Size : default,
                        Color = style.Colour is null ? default : StyleValue<IReadOnlyList<double>>.Set(style.Colour),
                        Underline = style.Underline is { } underline ? (StyleValue<bool>)underline : default,
                        Casing = style.SmallCaps is { } smallCaps
                            ? (StyleValue<TextCase>)(smallCaps ? TextCase.SmallCaps : TextCase.Normal)
                            : default,
                    });
                }
            }
        }

        /// <summary>The block content of a container: paragraphs, headings, lists, tables and frames.</summary>
        private void ReadBlocks(XmlElement container, int listLevel, int depth)
        {
            // Past MaxNestingDepth the container is skipped with one message.
            if (depth > MaxNestingDepth)
            {
                unsupported.Add(StringTable.acm());
                return;
            }
            foreach (var child in container.ChildNodes.OfType<XmlElement>())
            {
                switch (child.LocalName)
                {
                    // "p" and "h" are compared as literal local names; the other cases go through
                    // StringTable.
                    case "p":
                        ReadParagraph(child, null, listLevel);
                        break;
                    case "h":
                        ReadHeading(child);
                        break;
                    // A nested list goes one list level deeper but keeps the same nesting depth;
                    // ReadList checks the depth itself.
                    case var name when name == StringTable.CJ():
                        ReadList(child, listLevel + 1, Attr(child, StringTable.aaF()), depth);
                        break;
                    case var name when name == StringTable.aBW():
                        ReadTable(child);
                        break;
                    // Section-like containers are transparent: their children are read as blocks
                    // one level deeper.
                    case var name when name == StringTable.jd() || name == StringTable.acn() || name == StringTable.acO()
                        || name == StringTable.aco() || name == StringTable.acp() || name == StringTable.acQ()
                        || name == StringTable.acq() || name == StringTable.acR():
                        ReadBlocks(child, listLevel, depth + 1);
                        break;
                    // This element is reported as unsupported. The next group is skipped silently,
                    // and an element matching no case is ignored.
                    case var name when name == StringTable.acr():
                        unsupported.Add(StringTable.act());
                        break;
                    case var name when name == StringTable.acN() || name == StringTable.acP() || name == StringTable.acS()
                        || name == StringTable.acs() || name == StringTable.acT():
                        break;
                    // Frame-like elements go to ReadFrame, which reads only StringTable.aBB()
                    // frames and reports the others.
                    case var name when name == StringTable.aBB() || name == StringTable.aBa() || name == StringTable.HV()
                        || name == StringTable.mp() || name == StringTable.nD():
                        ReadFrame(child);
                        break;
                }
            }
        }

        /// <summary>A list: its items' paragraphs, numbered per list style and level.</summary>
        private void ReadList(XmlElement list, int level, string? styleName, int depth)
        {
            if (depth > MaxNestingDepth)
            {
                unsupported.Add(StringTable.acm());
                return;
            }
            // The caller's list style is saved here and restored at the end, so a nested list's
            // style does not leak into the items that follow.
            var previousListStyle = currentListStyle;
            currentListStyle = styleName ?? currentListStyle;
            // The counter key is the list's StringTable.jD() attribute, else the current list
            // style, else StringTable.sf(), joined with StringTable.Cc() and the level. Two lists
            // with the same identity and level share one counter.
            var key = (Attr(list, StringTable.jD()) ?? currentListStyle ?? StringTable.sf()) + StringTable.Cc()
                + level.ToString(CultureInfo.InvariantCulture);
            // Unless the list carries StringTable.acU() with the value StringTable.o(), numbering
            // restarts at 0 for this key.
            if (Attr(list, StringTable.acU()) != StringTable.o())
            {
                listCounters[key] = 0;
            }
            // Items are children named StringTable.acu() or StringTable.afp(); other children of
            // the list are skipped.
            foreach (var item in list.ChildNodes.OfType<XmlElement>()
                .Where(e => e.LocalName == StringTable.acu() || e.LocalName == StringTable.afp()))
            {
                var first = true;
                foreach (var child in item.ChildNodes.OfType<XmlElement>())
                {
                    var name = child.LocalName;
                    if (name == StringTable.SN() || name == StringTable.om())
                    {
                        string? prefix = null;
                        // Only the first paragraph-like child of a StringTable.acu() item gets a
                        // prefix. Later paragraphs and StringTable.afp() items get none.
                        if (first && item.LocalName == StringTable.acu())
                        {
                            // A numbered level takes the next counter value plus StringTable.sG(),
                            // so three items at a numbered level give 1, 2, 3. A level not marked
                            // numbered, or an unknown list style, uses the StringTable.sF()
                            // marker.
                            if (currentListStyle is not null && listStyles.TryGetValue(currentListStyle, out var levels)
                                && levels.TryGetValue(level, out var numbered) && numbered)
                            {
                                listCounters.TryGetValue(key, out var count);
                                count++;
                                listCounters[key] = count;
                                prefix = count.ToString(CultureInfo.InvariantCulture) + StringTable.sG();
                            }
                            else
                            {
                                prefix = StringTable.sF();
                            }
                        }
                        ReadParagraph(child, prefix, level);
                        first = false;
                    }
                    else if (name == StringTable.CJ())
                    {
                        // A list inside an item goes one list level and one nesting level deeper,
                        // with its own style attribute.
                        ReadList(child, level + 1, Attr(child, StringTable.aaF()), depth + 1);
                    }
                    else
                    {
                        // Other item children are read as blocks at this list level.
                        ReadBlocks(child, level, depth + 1);
                    }
                }
            }
            currentListStyle = previousListStyle;
        }

        /// <summary>
        /// The outline level of a paragraph style: declared on the style chain, or
        /// read from a numbered heading-like style name.
        /// </summary>
        private int OutlineLevel(string? styleName)
        {
            // Checks each layer from the named style upwards, ending with the family default. A
            // declared positive level wins over a name-derived one on the same layer.
            foreach (var layer in Chain(StringTable.UK(), styleName))
            {
                if (layer.OutlineLevel is { } declared && declared > 0)
                {
                    return declared;
                }
                var name = StyleName(layer);
                // Otherwise the shown name may start with one of three prefixes, compared ignoring
                // case, followed by an integer from 1 to 10; a prefix followed by "3" gives level
                // 3. If no layer matches either way, the result is 0.
                foreach (var prefix in new[] { StringTable.acV(), StringTable.acv(), StringTable.acW() })
                {
                    if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                        && int.TryParse(name.AsSpan(prefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out var level)
                        && level > 0 && level <= 10)
                    {
                        return level;
                    }
                }
            }
            return 0;
        }

        private (bool KeepTogether, bool KeepWithNext, bool BreakBefore, bool BreakAfter) BreakFlags(string? styleName)
        {
            // Each flag independently takes the first value declared along the chain, so a child
            // can set one flag and inherit the others. Undeclared flags are false.
            bool? keepTogether = null, keepWithNext = null, breakBefore = null, breakAfter = null;
            foreach (var layer in Chain(StringTable.UK(), styleName))
            {
                keepTogether ??= layer.KeepTogether;
                keepWithNext ??= layer.KeepWithNext;
                breakBefore ??= layer.BreakBefore;
                breakAfter ??= layer.BreakAfter;
            }
            return (keepTogether ?? false, keepWithNext ?? false, breakBefore ?? false, breakAfter ?? false);
        }

        /// <summary>Applies the keep and break properties of a paragraph style to the last block.</summary>
        private void ApplyBreaks(string? styleName)
        {
            // These document calls act on the last block added, so this must run right after that
            // block is written.
            var (keep, keepWithNext, breakBefore, breakAfter) = BreakFlags(styleName);

            if (keep)
            {
                document.KeepTogether();
            }
            if (keepWithNext)
            {
                document.MarkLastBlockKeepWithNext();
            }
            if (breakBefore)
            {
                document.BreakBefore();
            }
            if (breakAfter)
            {
                document.BreakAfter();
            }
        }

        /// <summary>
        /// A heading at its declared outline level, else the level of its style,
        /// else level 1.
        /// </summary>
        private void ReadHeading(XmlElement heading)
        {
            // An explicit level attribute is used as parsed, without a range check. Otherwise the
            // style's outline level is used, else 1.
            if (!int.TryParse(Attr(heading, StringTable.acw()), NumberStyles.Integer, CultureInfo.InvariantCulture, out var level))
            {
                var outline = OutlineLevel(Attr(heading, StringTable.aaF()));
                level = outline > 0 ? outline : 1;
            }

            // Frames inside the heading are written first, so their images land before the heading
            // text.
            ReadFrames(heading);
            // Headings carry only plain text; inline styling, links and notes are not kept.
            var text = PlainText(heading).Trim();
            // An empty heading writes nothing, and its breaks are then not applied, so they cannot
            // attach to the previous block.
            if (text.Length > 0)
            {
                document.Heading(text, level);
                ApplyBreaks(Attr(heading, StringTable.aaF()));
            }
        }

        /// <summary>A paragraph, or a heading where its style carries an outline level.</summary>
        private void ReadParagraph(XmlElement paragraph, string? prefix, int listLevel)
        {
            // Elements named StringTable.om() always become headings. Other paragraphs become
            // headings only at list level 0 and only when their style has an outline level. The
            // heading path takes no list prefix.
            if (paragraph.LocalName == StringTable.om() || (listLevel == 0 && OutlineLevel(Attr(paragraph, StringTable.aaF())) > 0))
            {
                ReadHeading(paragraph);
                return;
            }
            var paragraphStyle = Attr(paragraph, StringTable.aaF());

            // Anchored frames are written before the paragraph text.
            ReadFrames(paragraph);
            var runs = new List<StyledRun>();
            var footnotes = new List<(int, string)>();
            var links = new List<string>();
            // Inline reading starts with no span classes and no link.
            ReadInline(paragraph, paragraphStyle, new List<string>(), null, runs, footnotes, links, 0);
            // A paragraph with no runs, or only whitespace, becomes a 6-point spacer; its breaks
            // and links are not applied.
            if (runs.Count == 0 || runs.All(r => r.Text.Trim().Length == 0))
            {
                document.Spacer(6);
                return;
            }

            if (prefix is not null)
            {
                // The list prefix takes the style of the first run.
                runs.Insert(0, new StyledRun(prefix, runs[0].Style));
            }

            var properties = Resolve(paragraphStyle, Array.Empty<string>());
            var automaticStyle = paragraphStyle is not null && automaticStyles.TryGetValue(Key(StringTable.UK(), paragraphStyle), out var found) ? found : null;
            TextStyle style;
            // Top-level paragraphs with an automatic style take the catalog's resolution of that
            // style, as registered by DefineStyles. All other paragraphs are styled directly from
            // the resolved properties.
            if (automaticStyle is not null && listLevel == 0)
            {
                style = catalog.Resolve(StyleName(automaticStyle), null, null).Style;
                usesStyles = true;
            }
            else
            {
                style = BlockStyle(properties);
                if (listLevel > 0)
                {
                    // List paragraphs are indented 18 points per level on top of their style's
                    // indent, so level 2 adds 36.
                    style = style with { LeftIndent = style.LeftIndent + 18 * listLevel };
                }
            }
            // The footnote bodies collected during inline reading are handed over with the
            // paragraph that holds their markers.
            if (footnotes.Count > 0)
            {
                document.ParagraphWithFootnotes(runs, footnotes, style);
            }
            else
            {
                document.Paragraph(runs, style);
            }

            // Breaks are applied after the block is written, because ApplyBreaks acts on the last
            // block.
            ApplyBreaks(paragraphStyle);
            if (automaticStyle is not null && listLevel == 0)
            {
                // The block records the catalog style name only when the catalog style was
                // actually used.
                document.MarkLastBlockStyleName(StyleName(automaticStyle));
            }

            // Only a paragraph with exactly one registered link, whose runs are all underlined,
            // becomes a link block. Any other paragraph with links keeps its text and reports the
            // link as unsupported.
            if (links.Count == 1 && runs.All(r => r.Style?.Underline ?? false))
            {
                document.Link(links[0]);
            }
            else if (links.Count > 0)
            {
                unsupported.Add(StringTable.acX());
            }
        }

        /// <summary>The inline content of a paragraph as styled runs, footnotes and links.</summary>
        private void ReadInline(XmlElement element, string? paragraphStyle, List<string> classes, string? link,
            List<StyledRun> runs, List<(int, string)> footnotes, List<string> links, int depth)
        {
            // Past MaxNestingDepth the rest of the subtree is dropped without a message.
            if (depth > MaxNestingDepth)
            {
                return;
            }

            foreach (XmlNode node in element.ChildNodes)
            {
                // Text and whitespace nodes are collapsed and added with the current paragraph
                // style, span classes and link.
                if (node is XmlText or XmlWhitespace or XmlSignificantWhitespace)
                {
                    var text = Collapse(node.Value ?? string.Empty);
                    if (text.Length > 0)
                    {
                        AddRun(runs, text, paragraphStyle, classes, link);
                    }
                    continue;
                }
                if (node is not XmlElement child)
                {
                    continue;
                }

                switch (child.LocalName)
                {
                    // A link registers its target once per element and passes it down to its
                    // content. An element without a target keeps the enclosing link.
                    case "a":
                    {
                        var hyperlink = Attr(child, StringTable.abc());
                        if (hyperlink is not null)
                        {
                            links.Add(hyperlink);
                        }
                        ReadInline(child, paragraphStyle, classes, hyperlink ?? link, runs, footnotes, links, depth + 1);
                        break;
                    }
                    case "s":
                    {
                        // A space element adds its count of spaces, clamped to 1..1000; a missing
                        // or unparsable count gives 1. These spaces are not collapsed.
                        var count = int.TryParse(Attr(child, StringTable.wJ()), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? Math.Clamp(n, 1, 1000) : 1;
                        AddRun(runs, new string(' ', count), paragraphStyle, classes, link);
                        break;
                    }
                    // A span extends a copy of the class list, so siblings after it do not see its
                    // style.
                    case var name when name == StringTable.acx():
                    {
                        var names = new List<string>(classes);
                        var value = Attr(child, StringTable.aaF());
                        if (value is not null)
                        {
                            names.Add(value);
                        }
                        ReadInline(child, paragraphStyle, names, link, runs, footnotes, links, depth + 1);
                        break;
                    }
                    // This element and the next become the fixed texts StringTable.aDf() and
                    // StringTable.jV() in the current style.
                    case var name when name == StringTable.sq():
                        AddRun(runs, StringTable.aDf(), paragraphStyle, classes, link);
                        break;
                    case var name when name == StringTable.acy():
                        AddRun(runs, StringTable.jV(), paragraphStyle, classes, link);
                        break;
                    // A note becomes a number run at 70% size, raised by 0.33 × size (8.4 and 3.96
                    // at 12 points). Its body's plain text is queued with that number for the
                    // paragraph.
                    case var name when name == StringTable.acY():
                    {
                        var body = child.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == StringTable.afQ());
                        // The number comes from the session counter, so the second note in a
                        // document is 2 even when it is in a later paragraph.
                        var number = ++footnoteCount;
                        var properties = Resolve(paragraphStyle, classes);
                        runs.Add(new StyledRun(number.ToString(CultureInfo.InvariantCulture), new TextStyle(FontOf(properties), properties.Size * 0.7,
                            properties.Colour, TextAlignment.Left) { Rise = properties.Size * 0.33 }));
                        footnotes.Add((number, body is null ? string.Empty : PlainText(body).Trim()));
                        // When the note carries StringTable.aDG() equal to StringTable.aDg(), it
                        // is still rendered as above but is also reported.
                        if (Attr(child, StringTable.aDG()) == StringTable.aDg())
                        {
                            unsupported.Add(StringTable.aDH());
                        }
                        break;
                    }
                    // This element is left out of the text and reported.
                    case var name when name == StringTable.acZ():
                        unsupported.Add(StringTable.aDh());
                        break;
                    // These elements and their content are skipped without a message.
                    case var name when name == StringTable.acz() || name == StringTable.aDA() || name == StringTable.aDa()
                        || name == StringTable.aDB() || name == StringTable.aDb() || name == StringTable.aDC()
                        || name == StringTable.aDc() || name == StringTable.aDD() || name == StringTable.aDd()
                        || name == StringTable.aDE() || name == StringTable.acS() || name == StringTable.aDe()
                        || name == StringTable.aBB() || name == StringTable.aDF():
                        break;
                    // Any other element is transparent: its content is read with the same style
                    // context one level deeper.
                    default:
                        ReadInline(child, paragraphStyle, classes, link, runs, footnotes, links, depth + 1);
                        break;
                }
            }
        }

        /// <summary>One styled run, merged into the previous run where the style is the same.</summary>
        private void AddRun(List<StyledRun> runs, string text, string? paragraphStyle, List<string> classes, string? link)
        {
            // Properties are resolved afresh for each piece of text. Characters that cannot be
            // encoded are stripped first, and text that ends up empty adds nothing.
            var style = RunStyle(Resolve(paragraphStyle, classes), link is not null);
            var encoded = WinAnsiEncoding.IsRepresentable(text) ? text : Encodable(text);
            if (encoded.Length == 0)
            {
                return;
            }
            // Consecutive text with an equal style is merged into one run, unless the previous run
            // holds an inline object.
            if (runs.Count > 0 && runs[^1].Style == style && runs[^1].Inline is null)
            {
                runs[^1] = new StyledRun(runs[^1].Text + encoded, style);
            }
            else
            {
                runs.Add(new StyledRun(encoded, style));
            }
        }

        /// <summary>
        /// Text that cannot be encoded is dropped and reported rather than rendered as noise.
        /// </summary>
        private string Encodable(string text)
        {
            var builder = new StringBuilder(text.Length);
            foreach (var character in text)
            {
                var encodable = WinAnsiEncoding.IsRepresentable(character.ToString());
                // Tab and newline are kept even when not representable on their own. Every other
                // dropped character adds the same message, which the set keeps only once.
                if (!encodable && character is '\t' or '\n')
                {
                    encodable = true;
                }
                if (encodable)
                {
                    builder.Append(character);
                }
                else
                {
                    unsupported.Add(StringTable.aDI());
                }
            }
            return builder.ToString();
        }

        /// <summary>Collapses each run of white space to a single space.</summary>
        private static string Collapse(string text)
        {
            var builder = new StringBuilder(text.Length);
            var pendingSpace = false;
            foreach (var character in text)
            {
                // Each run of spaces, tabs, CRs or LFs becomes one space, leading and trailing
                // runs included: "a \n\t b" gives "a b" and " x" stays " x". Runs split across two
                // nodes are collapsed separately.
                if (character is '\t' or '\n' or '\r' or ' ')
                {
                    if (!pendingSpace)
                    {
                        builder.Append(' ');
                    }
                    pendingSpace = true;
                }
                else
                {
                    builder.Append(character);
                    pendingSpace = false;
                }
            }
            return builder.ToString();
        }

        /// <summary>The frames anchored anywhere inside an element.</summary>
        private void ReadFrames(XmlElement element)
        {
            // All StringTable.aBB() descendants are collected first, including frames nested in
            // frames, and then read in document order.
            foreach (var frame in Descendants(element).Where(c => c.LocalName == StringTable.aBB()).ToList())
            {
                ReadFrame(frame);
            }
        }

        /// <summary>A frame holding an image, from the package or embedded as base64.</summary>
        private void ReadFrame(XmlElement frame)
        {
            // Other frame-like elements are reported and not read.
            if (frame.LocalName != StringTable.aBB())
            {
                unsupported.Add(StringTable.aDi());
                return;
            }

            // Only the first image child counts. A frame without one is reported only when it
            // holds a StringTable.aBV() child; otherwise it is skipped silently.
            var image = frame.ChildNodes.OfType<XmlElement>().FirstOrDefault(c => c.LocalName == StringTable.xJ());
            if (image is null)
            {
                if (frame.ChildNodes.OfType<XmlElement>().Any(c => c.LocalName == StringTable.aBV()))
                {
                    unsupported.Add(StringTable.aDJ());
                }
                return;
            }
            var link = Attr(image, StringTable.abc());
            byte[]? bytes = null;
            // A link without StringTable.abD() is read as a package entry, after trimming leading
            // dots and slashes, if it is under 64 MiB. A link containing it, or no link at all,
            // falls to the embedded binary child decoded as base64.
            if (link is not null && !link.Contains(StringTable.abD(), StringComparison.Ordinal))
            {
                var entry = archive.GetEntry(link.TrimStart('.', '/'));
                if (entry is not null && entry.Length < 64 * 1024 * 1024)
                {
                    using var stream = entry.Open();
                    using var buffer = new MemoryStream();
                    stream.CopyTo(buffer);
                    bytes = buffer.ToArray();
                }
            }
            else
            {
                var embedded = image.ChildNodes.OfType<XmlElement>().FirstOrDefault(c => c.LocalName == StringTable.abd());
                if (embedded is not null)
                {
                    try
                    {
                        bytes = Convert.FromBase64String(embedded.InnerText.Trim());
                    }
                    catch (FormatException)
                    {
                        // Malformed base64 counts as no image.
                        bytes = null;
                    }
                }
            }
            // A missing, oversized or empty image is reported and nothing is written.
            if (bytes is null || bytes.Length == 0)
            {
                unsupported.Add(StringTable.aDj());
                return;
            }

            var width = Length(Attr(frame, StringTable.bQ()));
            var height = Length(Attr(frame, StringTable.aBe()));
            var caption = frame.ChildNodes.OfType<XmlElement>()
                .FirstOrDefault(c => c.LocalName == StringTable.afq() || c.LocalName == StringTable.md())?.InnerText;
            // Sizes outside (0, 5000) points fall back to 200 × 150. The caption is the trimmed
            // text of the first StringTable.afq() or StringTable.md() child, or none when blank.
            document.Image(bytes, width is > 0 and < 5000 ? width.Value : 200, height is > 0 and < 5000 ? height.Value : 150, ImageFit.Contain,
                string.IsNullOrWhiteSpace(caption) ? null : caption.Trim());
        }

        /// <summary>
        /// A table: rows and cells with their spans and per-cell style, column widths
        /// and the leading header rows.
        /// </summary>
        private void ReadTable(XmlElement table)
        {
            var columnWidths = new List<double>();
            var relativeWidths = new List<double?>();
            var rows = new List<(XmlElement Row, bool Header)>();
            // Collect fills the column definitions and the row list, with each row's header flag,
            // before any cell is read.
            Collect(table, false, 0);
            if (rows.Count == 0)
            {
                return;
            }

            var grid = new List<List<XmlElement>>();
            // Each row is expanded into a list of cell elements, with a repeated cell inserted as
            // the same element several times, capped at 1000 per element and 1000 per row. Covered
            // cells are kept as placeholders so later cells keep their column.
            foreach (var (row, _) in rows)
            {
                var cells = new List<XmlElement>();
                foreach (var element in row.ChildNodes.OfType<XmlElement>()
                    .Where(e => e.LocalName == StringTable.aDl() || e.LocalName == StringTable.abB()))
                {
                    for (int times = Math.Min(RepeatCount(element), 1000), i = 0; i < times && cells.Count < 1000; i++)
                    {
                        cells.Add(element);
                    }
                }
                grid.Add(cells);
            }

            // The column count is the widest row or the declared column count, whichever is
            // larger; shorter rows are padded with empty cells.
            var columns = Math.Max(grid.Max(r => r.Count), columnWidths.Count);
            if (columns == 0)
            {
                return;
            }

            var frame = new TableFrame(ColumnWidths(columnWidths, relativeWidths, columns, document.ContentWidth));
            var spans = new List<(int Top, int Left, int Bottom, int Right)>();
            for (var rowIndex = 0; rowIndex < grid.Count; rowIndex++)
            {
                var cells = new TableCell[columns];
                for (var c = 0; c < columns; c++)
                {
                    // Padding positions and covered cells become empty cells.
                    if (c >= grid[rowIndex].Count || grid[rowIndex][c].LocalName == StringTable.abB())
                    {
                        cells[c] = TableCell.Empty();
                        continue;
                    }

                    var element = grid[rowIndex][c];
                    cells[c] = Cell(element);
                    // Spans are recorded and clipped to the grid. For example, a cell at row 0,
                    // column 2 spanning 3 columns in a 4-column table merges (0, 2) to (0, 3).
                    int columnSpan = SpanCount(element, StringTable.aDK()),
                        rowSpan = SpanCount(element, StringTable.aDk());
                    if (columnSpan > 1 || rowSpan > 1)
                    {
                        spans.Add((rowIndex, c, Math.Min(grid.Count - 1, rowIndex + rowSpan - 1), Math.Min(columns - 1, c + columnSpan - 1)));
                    }
                }
                frame.AddRow(cells);
            }

            // Merges run after all rows exist. A merge the frame rejects is reported, and those
            // cells stay separate.
            foreach (var (top, left, bottom, right) in spans)
            {
                try
                {
                    frame.MergeCells(top, left, bottom, right);
                }
                catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
                {
                    unsupported.Add(StringTable.aDL());
                }
            }
            // Head rows only at the leading edge.
            var headerCount = 0;
            // Header rows count only while they lead the table: header, body, header gives one
            // header row.
            foreach (var row in rows)
            {
                if (!row.Header)
                {
                    break;
                }
                headerCount++;
            }

            if (headerCount > 0)
            {
                frame.HeaderRowCount = Math.Min(headerCount, rows.Count);
            }
            document.Table(frame);

            // Column definitions add one width per repeat, capped at 1000 columns overall. Rows
            // repeat up to 1000 times per element and 10000 rows overall. The StringTable.aDm()
            // group marks its rows as header, other row or column groups pass the flag through,
            // and nesting stops past depth 8.
            void Collect(XmlElement parent, bool header, int depth)
            {
                if (depth > 8)
                {
                    return;
                }
                foreach (var child in parent.ChildNodes.OfType<XmlElement>())
                {
                    switch (child.LocalName)
                    {
                        case var local when local == StringTable.aBY():
                        {
                            var times = RepeatCount(child);
                            // Column widths come from the column's style in family
                            // StringTable.aBY(). Without one the absolute width is 0 and the
                            // relative width null, which sends ColumnWidths to a fallback.
                            var columnStyle = Find(StringTable.aBY(), Attr(child, StringTable.aaF()));
                            for (var n = 0; n < times && columnWidths.Count < 1000; n++)
                            {
                                columnWidths.Add(columnStyle?.ColumnWidth ?? 0);
                                relativeWidths.Add(columnStyle?.RelativeWidth);
                            }
                            break;
                        }
                        case var local when local == StringTable.abA():
                        {
                            var times = Math.Min(RepeatCount(child), 1000);
                            for (var n = 0; n < times && rows.Count < 10000; n++)
                            {
                                rows.Add((child, header));
                            }
                            break;
                        }
                        case var local when local == StringTable.aDm():
                            Collect(child, true, depth + 1);
                            break;
                        case var local when local == StringTable.aDN() || local == StringTable.aDn() || local == StringTable.aDO()
                            || local == StringTable.aDo() || local == StringTable.aDP():
                            Collect(child, header, depth + 1);
                            break;
                    }
                }
            }
        }

        private TableCell Cell(XmlElement element)
        {
            var parts = new List<string>();
            TextStyle? style = null;
            // Paragraphs, headings and lists in the cell each give one trimmed plain-text part,
            // and the parts are joined with StringTable.jV().
            foreach (var paragraph in element.ChildNodes.OfType<XmlElement>()
                .Where(c => c.LocalName == StringTable.SN() || c.LocalName == StringTable.om() || c.LocalName == StringTable.CJ()))
            {
                parts.Add(PlainText(paragraph).Trim());
                // The cell's text style comes from the first paragraph or heading: its own style
                // plus the style of its first span, if any, as one class. A cell holding only
                // lists has no text style.
                if (style is null && (paragraph.LocalName == StringTable.SN() || paragraph.LocalName == StringTable.om()))
                {
                    var span = Descendants(paragraph).FirstOrDefault(c => c.LocalName == StringTable.acx());
                    var spanStyle = span is null ? null : Attr(span, StringTable.aaF());
                    var named = Attr(paragraph, StringTable.aaF());
                    IReadOnlyList<string> classes = spanStyle is not null ? [spanStyle] : Array.Empty<string>();
                    var properties = Resolve(named, classes);
                    // The cell uses the run style plus the paragraph's alignment, with long words
                    // allowed to break.
                    style = RunStyle(properties, false) with
                    {
                        Alignment = properties.Alignment,
                        BreakLongWords = true,
                    };
                }
            }
            var text = string.Join(StringTable.jV(), parts);
            var cell = TableCell.Text(WinAnsiEncoding.IsRepresentable(text) ? text : Encodable(text), style);
            // Background and all four borders are copied from the cell's style layer, nulls
            // included. A cell without a style layer is left as TableCell.Text created it.
            var layer = Find(StringTable.aDl(), Attr(element, StringTable.aaF()));
            if (layer is not null)
            {
                cell.Background = layer.Background;
                cell.BorderTop = layer.BorderTop;
                cell.BorderRight = layer.BorderRight;
                cell.BorderBottom = layer.BorderBottom;
                cell.BorderLeft = layer.BorderLeft;
            }
            return cell;
        }

        /// <summary>
        /// The column widths: proportional from relative widths, else the absolute
        /// widths scaled down to fit, else an equal share.
        /// </summary>
        private static double[] ColumnWidths(List<double> absolute, List<double?> relative, int columns, double contentWidth)
        {
            var widths = new double[columns];
            var weights = relative.Take(columns).ToList();
            // Relative weights win when every column has a positive weight: weights 1 and 3 on 400
            // points give 100 and 300.
            if (weights.Count == columns && weights.All(w => w is > 0))
            {
                var total = weights.Sum(w => w!.Value);
                for (var s = 0; s < columns; s++)
                {
                    widths[s] = contentWidth * weights[s]!.Value / total;
                }
                return widths;
            }

            var declared = absolute.Take(columns).ToList();
            // Otherwise, when every column has a positive absolute width, the widths are used as
            // declared and scaled down only if they exceed the content width: 300 + 300 on 400
            // points gives 200 and 200.
            if (declared.Count == columns && declared.All(w => w > 0))
            {
                var total = declared.Sum();
                var scale = total > contentWidth ? contentWidth / total : 1;
                for (var s = 0; s < columns; s++)
                {
                    widths[s] = declared[s] * scale;
                }
                return widths;
            }
            // A gap in both lists gives equal columns, for example four columns of 100 on 400
            // points.
            Array.Fill(widths, contentWidth / columns);
            return widths;
        }

        /// <summary>How often a row, column or cell is repeated.</summary>
        private static int RepeatCount(XmlElement element)
        {
            // Reads StringTable.aBy(), else StringTable.aDM(). Non-positive or unparsable counts
            // give 1. The result is not capped here; the callers cap it.
            return int.TryParse(Attr(element, StringTable.aBy()) ?? Attr(element, StringTable.aDM()),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value > 0 ? value : 1;
        }

        /// <summary>A cell span count, bounded.</summary>
        private static int SpanCount(XmlElement element, string name)
        {
            // Clamped to 1..1000; a missing or unparsable value gives 1.
            return int.TryParse(Attr(element, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                ? Math.Clamp(value, 1, 1000) : 1;
        }

        /// <summary>The visible text of a content subtree, without notes, annotations and frames.</summary>
        private static string PlainText(XmlElement element)
        {
            var builder = new StringBuilder();
            Append(element, 0);
            return builder.ToString();

            void Append(XmlNode node, int depth)
            {
                // Below MaxNestingDepth the rest of the subtree is dropped.
                if (depth > MaxNestingDepth)
                {
                    return;
                }
                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child is XmlText or XmlWhitespace or XmlSignificantWhitespace)
                    {
                        builder.Append(Collapse(child.Value ?? string.Empty));
                        continue;
                    }
                    if (child is not XmlElement element)
                    {
                        continue;
                    }

                    var name = element.LocalName;
                    // Notes, the StringTable.acZ() elements and frames contribute no text.
                    if (name == StringTable.acY() || name == StringTable.acZ() || name == StringTable.aBB())
                    {
                        continue;
                    }
                    // This element adds one space, and the StringTable.sq() element a tab.
                    if (name == StringTable.Cr())
                    {
                        builder.Append(' ');
                    }
                    else if (name == StringTable.sq())
                    {
                        builder.Append('\t');
                    }
                    else if (name == StringTable.acy() || name == StringTable.SN() || name == StringTable.om())
                    {
                        // Nested paragraphs and headings start on a new line unless nothing has
                        // been written yet. Line-break elements add a newline and have no content
                        // of their own.
                        if ((name == StringTable.SN() || name == StringTable.om()) && builder.Length > 0)
                        {
                            builder.Append('\n');
                        }
                        if (name == StringTable.acy())
                        {
                            builder.Append('\n');
                        }
                        else
                        {
                            Append(element, depth + 1);
                        }
                    }
                    else
                    {
                        Append(element, depth + 1);
                    }
                }
            }
        }
    }
}
