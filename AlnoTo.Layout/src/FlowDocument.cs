/*
 * Collects a linear sequence of content blocks through a fluent builder and turns them into a
 * paged LayoutDocument. Each content call appends a Block record to _blocks, and the "last block"
 * calls copy or edit the newest entry. Document-wide settings sit in fields, while page labels and
 * outline roots are queued as deferred actions that run against the new document. BuildDocument
 * walks the blocks in order and converts each one to a layout object in a lazily opened flow or
 * column container. Dropping that container on a break makes the next object open a new one;
 * headers, footers and absolute objects are combined into one post-pass callback, and
 * ExportContent maps the same blocks to structured content items.
 */
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Imaging;
using AlnoTo.Text;
using AlnoTo.Text.Hyphenation;
using System.Globalization;

namespace AlnoTo.Layout;

/// <summary>
/// Linearer Inhalt (Überschriften, Absätze, Tabellen, Bilder, Leerzeilen) mit
/// automatischer Blocksetzung. Der Builder verteilt den Inhalt auf beliebig viele
/// Seiten und erzeugt am Ende ein <see cref="LayoutDocument"/>.
/// </summary>
public sealed partial class FlowDocument
{
    /// <summary>
    /// Heading clamps every level into this range, so 0 becomes 1 and 12 becomes 9. HeadingMetrics
    /// and HeadingTag treat any level above 8 like 9.
    /// </summary>
    private const int MinHeadingLevel = 1;
    private const int MaxHeadingLevel = 9;

    /// <summary>
    /// Obergrenze wiederholter Querverweis-Durchläufe.
    /// </summary>
    public const int MaxCrossReferencePasses = 5;

    /// <summary>
    /// Spalten: von nun an wird der laufende Text in
    /// <paramref name="count"/> Spalten je Seite verteilt; count 1 stellt ihn
    /// auf Einzelspalten um. fill steuert die Füllung.
    /// </summary>
    public FlowDocument Columns(int count, double gutter = 12, ColumnFill fill = ColumnFill.Balance)
    {
        // Zero or negative counts and negative gutters throw before any field changes.
        // ContainerFor reads these three fields only while BuildLayout runs, so the values stored
        // when the document is built apply to every container it opens. A count of 1 selects a
        // single flow region, and any higher count selects a column region.
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 1);
        ArgumentOutOfRangeException.ThrowIfNegative(gutter);
        _columnCount = count;
        _columnGutter = gutter;
        _columnFill = fill;
        return this;
    }

    /// <summary>
    /// Only WidthPoints and HeightPoints of the page size are read here. They feed container
    /// geometry, page-number placement, footnote placement and absolute-object positioning.
    /// </summary>
    public readonly PageSize _pageSize;
    public readonly DocumentStyle _style;
    /// <summary>
    /// This list holds the content in document order. Every content call appends to it, and the
    /// modifier calls (KeepTogether, Link, Opacity and similar) either replace or mutate
    /// _blocks[^1]. BuildLayout and ExportContent both walk it front to back.
    /// </summary>
    public readonly List<Block> _blocks = [];
    /// <summary>Absatz- und Zeichenformatvereinbarungen.</summary>
    public StyleCatalog? _styles;
    /// <summary>
    /// Querverweise: Makroname → nullbasierte Seite. Kennt ein Querverweis
    /// seinen Namen hier nicht, bleibt er unaufgelöst.
    /// </summary>
    public IReadOnlyDictionary<string, int>? _crossReferencePages;
    /// <summary>
    /// Inhaltsverzeichnis: Überschrift → nullbasierte Seite.
    /// </summary>
    public IReadOnlyDictionary<string, int>? _tocPages;
    /// <summary>
    /// Kopfzeile: wird nach dem Inhalt gezeichnet und erhält
    /// (Zeichenfläche, nullbasierte Seite, Seitenzahl). null ohne Kopfzeile.
    /// </summary>
    public Action<IZeichenflaeche, int, int>? _headerDraw;
    /// <summary>Fußzeile. null ohne Fußzeile.</summary>
    public Action<IZeichenflaeche, int, int>? _footerDraw;
    /// <summary><c>FontLibrary</c> für alle von diesem Dokument erzeugten Seiten.</summary>
    public FontLibrary? _fontLibrary;
    /// <summary>Tagged-PDF-Sprache des Dokumentkatalogs, falls aktiviert.</summary>
    public string? _taggingLanguage;
    /// <summary>Absatztrennung verwenden.</summary>
    public Hyphenator? _hyphenator;
    /// <summary>
    /// HyphenateLanguage sets this only together with _hyphenator. Hyphenate(Hyphenator) leaves the
    /// language untouched, so it can outlive the model it came with.
    /// </summary>
    public string? _hyphenationLanguage;
    /// <summary>Zeilennummern je Zeile: null ohne.</summary>
    public LineNumberOptions? _lineNumbering;
    /// <summary>Schusterjungen/Hurenkinder
    /// verhindern: Mindestzeilenzahl je Seite.</summary>
    public int _minLinesTogether;
    /// <summary>
    /// Holds the style name of the most recent named-style paragraph or heading, and NextParagraph
    /// reads it to find the follow-on style. Calls that take no style name, such as
    /// Paragraph(string), leave it as it is.
    /// </summary>
    private string? _lastStyleName;
    private int _pageRotation;
    private string? _masterPageName;
    private PrinterMarks? _printerMarks;
    private CoverLayout? _cover;
    private DieLine? _coverCrease;
    private string? _title;
    private string? _author;
    private string? _subject;
    private string? _creator;
    private string? _keywords;
    private DateTimeOffset? _modified;
    private bool _generateOutline;
    /// <summary>
    /// Spiegelt die Ränder der Flussregionen auf geraden Seiten.
    /// </summary>
    public bool _mirrorMargins;
    private string? _headerText;
    private string? _footerText;
    private string? _crossReferencePrefix;
    /// <summary>
    /// LastReport exposes this unchanged, and HasDiscardedContent reads its HasOverflow flag.
    /// </summary>
    private LayoutReport? _lastReport;
    private bool _recordTextPositions;
    /// <summary>
    /// BuildDocument stores each new layout here so LastTextMap can read the text map of the most
    /// recent build.
    /// </summary>
    private LayoutDocument? _lastDocument;

    /// <summary>
    /// BuildDocument clears this at the start of each build. While a build runs, the named-style
    /// paragraph branch adds the reports produced by the style catalog's Resolve* calls.
    /// </summary>
    private readonly List<StyleOverrideReport> _styleOverrideReports = [];

    /// <summary>Spaltenanzahl und Spaltenabstand des laufenden Textes;
    /// 1 = Einzelspalten.</summary>
    public int _columnCount = 1;
    /// <summary>
    /// ContainerFor passes the gutter and the fill mode to AddColumns only when _columnCount is
    /// above 1. In single-column flow both are ignored.
    /// </summary>
    public double _columnGutter = 12;
    /// <summary>Spaltenfüllung mit <see cref="Columns"/>.</summary>
    public ColumnFill _columnFill = ColumnFill.Balance;
    /// <summary>Beschnitt-Standard.</summary>
    private PageBleed _defaultBleed = PageBleed.None;
    /// <summary>
    /// Rand außerhalb des Beschnitts.
    /// </summary>
    private PageBleed _defaultPasteboard = PageBleed.None;
    /// <summary>
    /// Seitenvorlagen.
    /// </summary>
    private readonly List<MasterPage> _masterPages = [];
    /// <summary>
    /// Stanzformen.
    /// </summary>
    private readonly IList<DieLineShape> _dieLines = [];
    /// <summary>
    /// Dokumentweite Aufrufe bis zum Aufbau des LayoutDocument.
    /// </summary>
    public readonly List<Action<LayoutDocument>> _deferredDocumentCalls = [];
    /// <summary>
    /// Absolut positionierte Objekte.
    /// </summary>
    private readonly List<(LayoutObject Object, double? Left, double? Top, double? Right, double? Bottom, double Width, bool EveryPage, int ZIndex)> _absoluteObjects = [];
    /// <summary><param name="pageSize">Seitenformat; intern
    /// wird nur dessen Breite/Höhe genutzt.</param></summary>
    public FlowDocument(PageSize pageSize, DocumentStyle? style = null)
    {
        // The page size is kept as given. A null style is replaced by a default DocumentStyle
        // built on Helvetica at size 11, and all margins, body font and paragraph spacing used
        // later come from whichever style is stored here.
        _pageSize = pageSize;
        _style = style ?? new DocumentStyle(56, 56, 56, 56,
            StandardFont.Helvetica, 11, 0, 6);
    }

    /// <summary>Breite der Inhaltsspalte in Punkt.</summary>
    public double ContentWidth => Math.Max(0, _pageSize.WidthPoints - _style.MarginLeft - _style.MarginRight);

    /// <summary>Unterer Seitenrand in Punkt.</summary>
    public double MarginBottom => _style.MarginBottom;
    /// <summary>Höhe des nutzbaren Inhaltsbereichs (zwischen Ober- und Unterkante).</summary>
    public double ContentHeight => Math.Max(0, _pageSize.HeightPoints - _style.MarginTop - _style.MarginBottom);

    /// <summary>
    /// Standard-Beschnitt für alle Seiten.
    /// </summary>
    public PageBleed DefaultBleed
    {
        get
        {
            return _defaultBleed;
        }

        set
        {
            // Only stored here. BuildLayout copies it into LayoutDocument.DefaultBleed when it
            // creates the document.
            _defaultBleed = value;
        }
    }
    /// <summary>
    /// Standard-Rand außerhalb des Beschnitts.
    /// </summary>
    public PageBleed DefaultPasteboard
    {
        get
        {
            return _defaultPasteboard;
        }

        set
        {
            // BuildLayout copies it into LayoutDocument.DefaultPasteboard.
            _defaultPasteboard = value;
        }
    }

    /// <summary>Seitendrehung in Grad.</summary>
    public int PageRotation
    {
        get
        {
            return _pageRotation;
        }

        set
        {
            // Not validated here. BuildLayout passes it on as LayoutDocument.DefaultPageRotation.
            _pageRotation = value;
        }
    }

    /// <summary>
    /// Seitenvorlagen in der Reihenfolge der Erzeugung.
    /// </summary>
    public IReadOnlyList<MasterPage> MasterPages => _masterPages;

    /// <summary>
    /// Name der Standard-Seitenvorlage oder null.
    /// </summary>
    public string? MasterPageName
    {
        get
        {
            return _masterPageName;
        }

        set
        {
            // BuildLayout hands it to the document as DefaultMasterPageName. Nothing here checks
            // that a master page with this name was added.
            _masterPageName = value;
        }
    }

    /// <summary>
    /// Legt eine benannte Seitenvorlage im Dokument an. Ein leerer oder bereits
    /// vergebener Name wird abgewiesen.
    /// </summary>
    public MasterPage AddMasterPage(string name, PageSize size)
    {
        // Null and empty names are both rejected.
        if (string.IsNullOrEmpty(name))
            throw new ArgumentException(Strings.FlowMasterNameLeer, nameof(name));
        // Names are compared ordinally, so "Main" and "main" count as two distinct master pages.
        if (_masterPages.Exists(q => string.Equals(q.Name, name, StringComparison.Ordinal)))
            throw new ArgumentException(Strings.Der_Seitenvater + name + Strings.Existiert_bereits, nameof(name));
        // The new master page is kept in creation order. BuildLayout attaches each one to the
        // document in that order before the cover and deferred calls.
        var master = new MasterPage(name, size);
        _masterPages.Add(master);
        return master;
    }

    /// <summary>
    /// Druckmarken; null ohne Druckmarken.
    /// </summary>
    public PrinterMarks? PrinterMarks
    {
        get
        {
            return _printerMarks;
        }
        set
        {
            // Copied into LayoutDocument.PrinterMarks at build time; null leaves the document
            // without marks.
            _printerMarks = value;
        }
    }

    /// <summary>
    /// Dokumentweite Stanzformen.
    /// </summary>
    public IList<DieLineShape> DieLines => _dieLines;

    /// <summary>
    /// Umschlag.
    /// </summary>
    public CoverLayout? Cover
    {
        get
        {
            return _cover;
        }
        set
        {
            // BuildLayout calls AddCover only when this is non-null.
            _cover = value;
        }
    }

    /// <summary>
    /// Falzlinien des Umschlags.
    /// </summary>
    public DieLine? CoverCrease
    {
        get
        {
            return _coverCrease;
        }
        set
        {
            // Passed to AddCover together with Cover. While Cover is null, the crease is never
            // handed to the document.
            _coverCrease = value;
        }
    }

    /// <summary>
    /// Dokumentinformation.
    /// </summary>
    public string? Title
    {
        get
        {
            return _title;
        }
        set
        {
            // Title and the properties below are plain stored values that BuildLayout copies
            // one-to-one into the document information of the LayoutDocument.
            _title = value;
        }
    }

    /// <inheritdoc cref="Title"/>
    public string? Author
    {
        get
        {
            return _author;
        }
        set
        {
            _author = value;
        }
    }

    /// <inheritdoc cref="Title"/>
    public string? Subject
    {
        get
        {
            return _subject;
        }
        set
        {
            _subject = value;
        }
    }

    /// <inheritdoc cref="Title"/>
    public string? Creator
    {
        get
        {
            return _creator;
        }
        set
        {
            _creator = value;
        }
    }

    /// <inheritdoc cref="Title"/>
    public string? Keywords
    {
        get
        {
            return _keywords;
        }
        set
        {
            _keywords = value;
        }
    }

    /// <inheritdoc cref="Title"/>
    public DateTimeOffset? Modified
    {
        get
        {
            return _modified;
        }
        set
        {
            // Stored as given, with no default; a null value is passed on as null.
            _modified = value;
        }
    }

    /// <summary>
    /// Startet eine neue Seitenzählung: die Datei-Seite mit Index
    /// startPageIndex zeigt startNumber nach prefix im gewählten style, jede
    /// weitere Seite einen Wert höher.
    /// </summary>
    public FlowDocument AddPageLabelRange(int startPageIndex, PageLabelStyle style,
        string? prefix = null, int startNumber = 1)
    {
        // The arguments are captured now, and the range is added only when BuildLayout runs the
        // deferred calls on the new document. The start index and number are not checked at this
        // point, so any validation happens inside LayoutDocument.AddPageLabelRange.
        _deferredDocumentCalls.Add(d => d.AddPageLabelRange(
            startPageIndex, style, prefix, startNumber));
        return this;
    }

    /// <summary>
    /// Erzeugt die Lesezeichenleiste aus den mit <see cref="AddOutline"/>
    /// angelegten Einträgen.
    /// </summary>
    public bool GenerateOutline
    {
        get
        {
            return _generateOutline;
        }
        set
        {
            // Copied into LayoutDocument.GenerateOutline. Outline roots from AddOutline are queued
            // whether or not this is set.
            _generateOutline = value;
        }
    }

    /// <summary>
    /// Legt einen Wurzeleintrag der Gliederung an: Titel, Koordinaten
    /// (nicht endliche Werte werden 0) auf der nullbasierten Seite pageIndex.
    /// Der Eintrag wird beim Aufbau des Dokuments übernommen.
    /// </summary>
    public OutlineItem AddOutline(string title, int pageIndex,
        double x = 0d, double y = 0d)
    {
        // Null and empty titles both throw.
        if (string.IsNullOrEmpty(title))
            throw new ArgumentException(Strings.Outline_title_may_not_be_empty, nameof(title));
        // Non-finite coordinates are replaced, so x = NaN or y = +∞ becomes 0 while finite values
        // pass unchanged. The page index is not checked.
        OutlineItem item = new(title, pageIndex,
            double.IsFinite(x) ? x : 0d, double.IsFinite(y) ? y : 0d);
        // The item is created and returned at once but is added as an outline root only when
        // BuildLayout runs the deferred calls. Each call adds another root, even with a title used
        // before.
        _deferredDocumentCalls.Add(d => d.AddOutlineRoot(item));
        return item;
    }

    /// <summary>Schriftbibliothek für alle Seiten dieses Dokuments.</summary>
    public FlowDocument UseFonts(FontLibrary library)
    {
        // Only the last library set is used. BuildLayout hands it to LayoutDocument.UseFonts when
        // non-null.
        ArgumentNullException.ThrowIfNull(library);
        _fontLibrary = library;
        return this;
    }

    /// <summary>Aktiviert Tagged PDF mit der angegebenen Sprache.</summary>
    public FlowDocument EnableTagging(string language)
    {
        // Null and empty languages are rejected. Any other string is stored unchanged and passed
        // to LayoutDocument.EnableTagging at build time.
        if (string.IsNullOrEmpty(language))
            throw new ArgumentException(Strings.A_Tagging_language_may_not_be_empty, nameof(language));
        _taggingLanguage = language;
        return this;
    }

    /// <summary>Überschrift der Ebene level (1..9).</summary>
    public FlowDocument Heading(string text, int level = 1)
    {
        // Forwards with a null TextStyle, so BuildLayout falls back to the bold Helvetica size
        // given by HeadingMetrics.
        return Heading(text, level, style: null);
    }

    /// <summary>
    /// Überschrift mit eigenem Zeichenformat.
    /// </summary>
    public FlowDocument Heading(string text, int level, TextStyle? style)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The clamped level is stored in the block, and KeepWithNext starts as false.
        // MarkLastBlockKeepWithNext can change that later.
        _blocks.Add(new HeadingBlock(text, Math.Clamp(level, MinHeadingLevel, MaxHeadingLevel), false, style));
        return this;
    }

    /// <summary>
    /// Hält den letzten Block (Überschrift, Absatz oder Bild) mit dem
    /// nachfolgenden zusammen. Bei anderen Blöcken ohne Wirkung.
    /// </summary>
    public void MarkLastBlockKeepWithNext()
    {
        // An empty document is a no-op here, unlike the LastBlock-based modifiers, which throw.
        if (_blocks.Count == 0) return;
        // The block is replaced by a with-copy. The copy carries over the base Block settings such
        // as links, opacity and breaks, and because with copies members one by one, the copy
        // shares the same IndexMarkers list instance. Named-style paragraphs, tables, objects and
        // the other block kinds fall through unchanged.
        _blocks[^1] = _blocks[^1] switch
        {
            HeadingBlock h => h with { KeepWithNext = true },
            ParagraphBlock p => p with { KeepWithNext = true },
            RunParagraphBlock rp => rp with { KeepWithNext = true },
            ImageBlock i => i with { KeepWithNext = true },
            var other => other,
        };
    }

    /// <summary>
    /// Setzt den Formatnamen des letzten Lauf-Absatzes; sonst ohne Wirkung.
    /// </summary>
    public void MarkLastBlockStyleName(string? styleName)
    {
        // Only a RunParagraphBlock at the end takes the name. A null or empty name leaves any
        // earlier name in place and does not clear it.
        if (_blocks.Count > 0 && _blocks[^1] is RunParagraphBlock rp && !string.IsNullOrEmpty(styleName))
            _blocks[^1] = rp with { StyleName = styleName };
    }

    /// <summary>
    /// Der verwendete Formatkatalog oder null.
    /// </summary>
    public StyleCatalog? StyleCatalogInUse => _styles;

    /// <summary>
    /// Silbentrennung für den letzten Absatz ein- oder ausschalten.
    /// </summary>
    public FlowDocument ParagraphHyphenation(bool enabled, string? language = null)
    {
        // An empty document returns without change, so the call can be chained before any content.
        if (_blocks.Count == 0) return this;
        // Only plain and run paragraphs carry their own hyphenation settings. Named-style
        // paragraphs, headings and other blocks pass through unchanged. A null language clears any
        // language set on the block earlier.
        _blocks[^1] = _blocks[^1] switch
        {
            ParagraphBlock p => p with { Hyphenate = enabled, Language = language },
            RunParagraphBlock rp => rp with { Hyphenate = enabled, Language = language },
            var other => other,
        };
        return this;
    }

    /// <inheritdoc cref="MarkLastBlockKeepWithNext"/>
    public FlowDocument KeepWithNext()
    {
        // Fluent wrapper, so it shares the silent no-op on an empty document.
        MarkLastBlockKeepWithNext();
        return this;
    }

    /// <summary>
    /// Hält den letzten Block zusammen.
    /// </summary>
    public FlowDocument KeepTogether()
    {
        // LastBlock throws when nothing has been added. The property is set on the stored record
        // in place, so no copy is made.
        LastBlock().BlockKeepTogether = true;
        return this;
    }

    /// <summary>
    /// Umbruch vor dem letzten Block.
    /// </summary>
    public FlowDocument BreakBefore()
    {
        LastBlock().BlockBreakBefore = true;
        return this;
    }

    /// <summary>
    /// Abstand nach dem letzten Block. Negativ ist 0.
    /// </summary>
    public FlowDocument AbstandDanach(double punkte)
    {
        // An empty document is ignored, unlike BreakBefore and its siblings. Negative values are
        // raised to zero, so -5 is stored as 0. StampMeta later copies the value to the layout
        // object as AbstandDanach.
        if (_blocks.Count > 0)
        {
            _blocks[^1].BlockAbstandDanach = Math.Max(0, punkte);
        }
        return this;
    }

    /// <summary>
    /// Umbruch nach dem letzten Block.
    /// </summary>
    public FlowDocument BreakAfter()
    {
        LastBlock().BlockBreakAfter = true;
        return this;
    }

    /// <summary>
    /// Mindestzeilenzahl am letzten Block. Werte unter 1 wie 1.
    /// </summary>
    public FlowDocument ParagraphWidowOrphan(int minLines)
    {
        // Values below 2 become 1, so 0 or -3 store 1 and 3 stays 3. StampMeta copies any positive
        // value to a text frame's MinLinesTogether, so 1 overrides the document-wide
        // WidowOrphanControl setting.
        LastBlock().BlockMinLinesTogether = minLines > 1 ? minLines : 1;
        return this;
    }

    /// <summary>
    /// Zeilenabstand des letzten Blocks; Automatic hebt ihn auf.
    /// </summary>
    public FlowDocument ParagraphLineSpacing(LineSpacingRule rule, double value)
    {
        // Automatic stores null, which makes StampMeta leave the frame's own line spacing alone.
        // Any other rule keeps the given value as a LineSpacing.
        LastBlock().BlockLineSpacing = rule == LineSpacingRule.Automatic
            ? null
            : new LineSpacing(rule, value);
        return this;
    }

    /// <summary>Absatz (mit optionaler Abweichung vom Dokumentstil).</summary>
    public FlowDocument Paragraph(string text, TextStyle? style = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The text is added as is. Hyphenation and style fallback to the body style happen only in
        // BuildLayout.
        _blocks.Add(new ParagraphBlock(text, style, false));
        return this;
    }

    /// <summary>
    /// Setzt das Trennmodell für die Absätze.
    /// </summary>
    public FlowDocument Hyphenate(Hyphenator hyphenator)
    {
        // The model replaces any earlier one, including a bundled model from HyphenateLanguage,
        // but _hyphenationLanguage keeps its previous value.
        _hyphenator = hyphenator;
        return this;
    }

    /// <summary>
    /// Schaltet das mitgelieferte Trennmuster der Sprache ein. Gibt es keines,
    /// bleibt das bisherige Modell.
    /// </summary>
    public FlowDocument HyphenateLanguage(string language)
    {
        // If no bundled patterns exist for the language, both the model and the language stay as
        // they were, and no error is raised.
        Hyphenator? bundled = BundledHyphenationPatterns.ForLanguage(language);
        if (bundled != null)
        {
            _hyphenator = bundled;
            _hyphenationLanguage = language;
        }
        return this;
    }

    /// <summary>
    /// Setzt weiche Trennstellen in die Läufe, je Lauf mit dem wirksamen Trennmodell.
    /// </summary>
    private IReadOnlyList<StyledRun> ApplyHyphenation(IReadOnlyList<StyledRun> runs,
        bool? blockFlag = null, string? blockLanguage = null)
    {
        // The effective setting starts from the document language with no document-wide flag, and
        // the block's flag and language are layered on top through Override.
        var effective = new HyphenationSetting(null, _hyphenationLanguage)
            .Override(new HyphenationSetting(blockFlag, blockLanguage));
        // Ein Lauf mit eigenem Flag oder eigener Sprache braucht die Auflösung je Lauf.
        bool anyRunOverride = false;
        // The scan stops at the first run with an explicit flag or a non-blank language. Only then
        // does each run need its own resolution.
        for (int i = 0; i < runs.Count; i++)
        {
            if (runs[i].Hyphenate.HasValue || !string.IsNullOrWhiteSpace(runs[i].HyphenationLanguage))
            {
                anyRunOverride = true;
                break;
            }
        }

        // This is resolved once for the whole block. If it gives no model and no run overrides
        // anything, the input list itself is returned with no copy made.
        Hyphenator? effectiveHyphenator = HyphenationResolver.Resolve(effective, _hyphenator);
        if (effectiveHyphenator == null && !anyRunOverride) return runs;

        // From here the runs are copied into a new array, so the caller's list is never changed.
        var result = new StyledRun[runs.Count];
        for (int i = 0; i < runs.Count; i++)
        {
            StyledRun run = runs[i];
            // Runs that carry an inline object are copied unchanged so no soft hyphens go into
            // their text.
            if (run.Inline != null)
            {
                // Eingebettetes Objekt: nie Zeichen eines Wortes.
                result[i] = run;
                continue;
            }
            // With overrides present, each run layers its own flag and language over the block
            // setting. A run can therefore turn hyphenation on or off, or switch to another
            // language, independently of its neighbours.
            Hyphenator? runHyphenator = anyRunOverride
                ? HyphenationResolver.Resolve(
                    effective.Override(new HyphenationSetting(run.Hyphenate, run.HyphenationLanguage)),
                    _hyphenator)
                : effectiveHyphenator;
            if (runHyphenator != null)
            {
                // Break points are written into the text as soft hyphens (U+00AD), and the run
                // keeps all other properties through the with-copy.
                result[i] = run with { Text = runHyphenator.HyphenateText(run.Text, '\u00AD') };
            }
            else
            {
                result[i] = run;
            }
        }
        return result;
    }

    /// <summary>Das je Block wirksame Trennmodell.</summary>
    private Hyphenator? HyphenationFor(bool? blockFlag, string? blockLanguage)
        => HyphenationResolver.Resolve(blockFlag, blockLanguage,
            _hyphenator, _hyphenationLanguage, null);

    /// <summary>Absatz aus <see cref="StyledRun"/>en.</summary>
    public FlowDocument Paragraph(IReadOnlyList<StyledRun> runs, TextStyle? style = null)
    {
        // The run list is kept by reference, and ApplyHyphenation copies it only when the build
        // hyphenates.
        ArgumentNullException.ThrowIfNull(runs);
        _blocks.Add(new RunParagraphBlock(runs, style, false));
        return this;
    }

    /// <summary>
    /// Absatz mit Fußnotentexten: jede Nummer ist ein Lauf; die Fußnoten
    /// erscheinen am unteren Rand der Seite.
    /// </summary>
    public FlowDocument ParagraphWithFootnotes(IReadOnlyList<StyledRun> runs,
        IReadOnlyList<(int Number, string Text)> footnotes, TextStyle? style = null)
    {
        // Both lists are required, but an empty footnote list is allowed. BuildLayout attaches
        // footnote marks only when it has at least one entry.
        ArgumentNullException.ThrowIfNull(runs);
        ArgumentNullException.ThrowIfNull(footnotes);
        _blocks.Add(new RunParagraphBlock(runs, style, false, footnotes));
        return this;
    }

    /// <summary>Absatz mit Initiale.</summary>
    public FlowDocument DropCapParagraph(string text, DropCap cap, TextStyle? style = null,
        IReadOnlyList<double>? initialColor = null)
    {
        // The optional initial colour is kept as given and passed unchanged to DropCapFrame at
        // build time.
        ArgumentNullException.ThrowIfNull(text);
        _blocks.Add(new DropCapBlock(text, cap, style, initialColor));
        return this;
    }

    /// <summary>
    /// Setzt den Katalog der Absatz- und Zeichenformate.
    /// </summary>
    public FlowDocument UseStyles(StyleCatalog catalog)
    {
        // Without a catalog, BuildLayout renders named-style paragraphs in the plain body style,
        // and NextParagraph keeps the previous style name.
        ArgumentNullException.ThrowIfNull(catalog);
        _styles = catalog;
        return this;
    }

    /// <summary>
    /// Absatz im benannten Absatzformat; localOverride weicht davon ab.
    /// </summary>
    public FlowDocument Paragraph(string text, string styleName, StyleOverride? localOverride = null)
    {
        // The style name is not checked against the catalog here. Lookup and override resolution
        // happen in BuildLayout.
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(styleName);
        _blocks.Add(new StyledParagraphBlock(text, styleName, localOverride,
            null, StructureTag.P));
        // Recording the name lets a following NextParagraph continue with this style's follow-on
        // style.
        _lastStyleName = styleName;
        return this;
    }

    /// <summary>
    /// Überschrift im benannten Absatzformat.
    /// </summary>
    public FlowDocument Heading(string text, int level, string styleName,
        StyleOverride? localOverride = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(styleName);
        // The clamped level drives both the structure tag and OutlineLevel. Setting OutlineTitle
        // makes CollectTocHeadings, the heading counter in BuildLayout and ExportBlock treat this
        // paragraph as a heading.
        int lv = Math.Clamp(level, MinHeadingLevel, MaxHeadingLevel);
        _blocks.Add(new StyledParagraphBlock(text, styleName, localOverride,
            null, HeadingTag(lv))
        { OutlineTitle = text, OutlineLevel = lv });
        _lastStyleName = styleName;
        return this;
    }

    /// <summary>
    /// Absatz aus formatierten Läufen im benannten Absatzformat.
    /// </summary>
    public FlowDocument Paragraph(IReadOnlyList<StyledRunSpec> runs, string styleName,
        StyleOverride? localOverride = null)
    {
        ArgumentNullException.ThrowIfNull(runs);
        ArgumentNullException.ThrowIfNull(styleName);
        // The specs are copied into a list owned by the block, so later changes to the caller's
        // list do not reach it. A null entry throws before anything is added.
        List<StyledRunSpec> copied = new(runs.Count);
        foreach (var r in runs)
            copied.Add(r ?? throw new ArgumentNullException(nameof(runs), Strings.Run_spec_may_not_be_null));
        // The block text is the joined text of all runs, which the no-catalog path and ExportBlock
        // use. The copied specs go to ResolveRuns when a catalog is present.
        _blocks.Add(new StyledParagraphBlock(string.Concat(copied.Select(r => r.Text)), styleName,
            localOverride, copied, StructureTag.P));
        _lastStyleName = styleName;
        return this;
    }

    /// <summary>
    /// Absatz im Folgeformat des zuletzt verwendeten Absatzformats
    /// (→ <see cref="StyleCatalog.NextStyleOf"/>); ohne Folgeformat im selben Format.
    /// </summary>
    public FlowDocument NextParagraph(string text, StyleOverride? localOverride = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The catalog supplies the follow-on style of the previous one. Without a catalog or
        // follow-on style, the previous name is reused. For example, after a paragraph in
        // "Heading" whose follow-on is "Body", this paragraph uses "Body" and the next call uses
        // Body's follow-on. With no earlier named-style paragraph the name is null, and
        // BuildLayout then looks up an empty name.
        string? neo = _styles?.NextStyleOf(_lastStyleName) ?? _lastStyleName;
        _blocks.Add(new StyledParagraphBlock(text, neo, localOverride,
            null, StructureTag.P));
        _lastStyleName = neo;
        return this;
    }

    /// <summary>
    /// Berichte über Formatabweichungen aus dem letzten Aufbau.
    /// </summary>
    public IReadOnlyList<StyleOverrideReport> StyleOverrides => _styleOverrideReports;

    /// <summary>
    /// Leerraum der Höhe <paramref name="height"/>.
    /// </summary>
    public FlowDocument Spacer(double height)
    {
        // The height is not validated. BuildLayout emits nothing for zero or negative heights, so
        // Spacer(-10) has no visible effect.
        _blocks.Add(new SpacerBlock(height));
        return this;
    }

    /// <summary>Schließt die Seite.</summary>
    public FlowDocument PageBreak()
    {
        // BuildLayout only drops the current container for this block, so the next object that
        // needs room opens a new region.
        _blocks.Add(new PageBreakBlock());
        return this;
    }

    /// <summary>
    /// Seitenumbruch, der auf einer Seite der gewünschten <paramref name="parity"/> fortsetzt.
    /// </summary>
    public FlowDocument PageBreak(PageParity parity)
    {
        // BuildLayout drops the container and asks the document to continue on a page of the
        // requested parity.
        _blocks.Add(new ParityPageBreakBlock(parity));
        return this;
    }

    /// <summary>
    /// Seitenumbruch auf die nächste rechte (ungerade) Seite.
    /// </summary>
    public FlowDocument PageBreakToRightPage()
    {
        return PageBreak(PageParity.Odd);
    }

    /// <summary>
    /// Seitenumbruch auf die nächste linke (gerade) Seite.
    /// </summary>
    public FlowDocument PageBreakToLeftPage()
    {
        return PageBreak(PageParity.Even);
    }

    /// <summary>Bild (PNG/JPEG-Rohbytes) mit gewünschter Breite/Höhe in Punkt.</summary>
    public FlowDocument Image(ReadOnlyMemory<byte> imageBytes, double width, double height, ImageFit fit = ImageFit.Contain, string? altText = null, string? sourcePath = null)
    {
        // Empty image data is rejected at once. Width and height are not checked and are used
        // unchanged as the frame size.
        if (imageBytes.IsEmpty)
            throw new ArgumentException(Strings.Image_data_may_not_be_empty, nameof(imageBytes));
        _blocks.Add(new ImageBlock(imageBytes, width, height, fit, altText, sourcePath, false));
        return this;
    }

    /// <summary>
    /// Schwimmendes Bild an fester Position, vom Text umflossen. pageOffset
    /// verschiebt es um so viele Seiten; wrap stellt die Umfließung ein.
    /// </summary>
    public FlowDocument FloatingImage(ReadOnlyMemory<byte> imageBytes, double x, double y,
        double width, double height, Action<TextWrapSettings>? wrap = null,
        ImageFit fit = ImageFit.Contain, int pageOffset = 0, string? altText = null,
        string? sourcePath = null)
    {
        if (imageBytes.IsEmpty)
            throw new ArgumentException(Strings.Image_data_may_not_be_empty, nameof(imageBytes));
        // Negative page offsets throw, and zero places the image relative to the current position
        // in the document's floating-object handling.
        ArgumentOutOfRangeException.ThrowIfNegative(pageOffset);
        _blocks.Add(new FloatingImageBlock(imageBytes, x, y, width, height, fit, wrap,
            pageOffset, altText, sourcePath));
        return this;
    }

    /// <summary>Erweiterungsrahmen (Formel/Diagramm) im Blockfluss.</summary>
    public FlowDocument Rahmen(ErweiterungsRahmen rahmen)
    {
        // The frame is not built yet. BuildLayout calls its Erzeuge method with the block index
        // and the text-position flag.
        ArgumentNullException.ThrowIfNull(rahmen);
        _blocks.Add(new RahmenBlock(rahmen));
        return this;
    }

    /// <summary>Tabelle als vorgefertigter Rahmen im Blockfluss.</summary>
    public FlowDocument Table(TableFrame table)
    {
        ArgumentNullException.ThrowIfNull(table);
        _blocks.Add(new TableBlock(table));
        return this;
    }

    /// <summary>
    /// Box im Blockfluss.
    /// </summary>
    public FlowDocument Box(BoxFrame box)
    {
        ArgumentNullException.ThrowIfNull(box);
        _blocks.Add(new BoxBlock(box));
        return this;
    }

    /// <summary>
    /// Flex-Rahmen im Blockfluss.
    /// </summary>
    public FlowDocument Flex(FlexFrame flex)
    {
        ArgumentNullException.ThrowIfNull(flex);
        _blocks.Add(new ObjektBlock(flex));
        return this;
    }

    /// <summary>
    /// Raster-Rahmen im Blockfluss.
    /// </summary>
    public FlowDocument Grid(GridFrame grid)
    {
        ArgumentNullException.ThrowIfNull(grid);
        _blocks.Add(new ObjektBlock(grid));
        return this;
    }

    /// <summary>
    /// Beliebiges Layoutobjekt im Blockfluss.
    /// </summary>
    public FlowDocument Object(LayoutObject obj)
    {
        ArgumentNullException.ThrowIfNull(obj);
        _blocks.Add(new ObjektBlock(obj));
        return this;
    }

    /// <summary>
    /// Liste als Layoutobjekt; ohne eigene Strukturrolle wird sie als Liste getaggt.
    /// </summary>
    public FlowDocument List(ListFrame list)
    {
        ArgumentNullException.ThrowIfNull(list);
        // ??= keeps a role the caller already set, and only an unset role becomes a list tag. This
        // changes the caller's ListFrame object itself.
        list.StructureRole ??= StructureTag.L;
        return Object(list);
    }

    /// <summary>
    /// Schwimmendes Objekt an der Seite side.
    /// </summary>
    public FlowDocument FloatObject(LayoutObject obj, FloatSide side)
    {
        ArgumentNullException.ThrowIfNull(obj);
        // Float is set on the caller's object, not on a copy, so reusing the same object elsewhere
        // carries the setting along.
        obj.Float = side;
        _blocks.Add(new ObjektBlock(obj));
        return this;
    }

    /// <summary>
    /// Verankertes Objekt mit eigener Platzierung.
    /// </summary>
    public FlowDocument AnchoredObject(LayoutObject obj, AnchoredPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(obj);
        ArgumentNullException.ThrowIfNull(placement);
        // The placement is written onto the caller's object before it is queued like any other
        // object block.
        obj.AnchorPlacement = placement;
        _blocks.Add(new ObjektBlock(obj));
        return this;
    }

    /// <summary>
    /// Spiegelt die Ränder auf geraden Seiten.
    /// </summary>
    public FlowDocument MirrorMargins(bool enabled = true)
    {
        // BuildLayout applies this only to containers that are FlowRegion instances, by setting
        // MirrorOnEvenPages. Column containers are left alone.
        _mirrorMargins = enabled;
        return this;
    }

    /// <summary>
    /// Objekt, das an den oberen Seitenrand schwimmt.
    /// </summary>
    public FlowDocument FloatToTop(LayoutObject obj)
    {
        ArgumentNullException.ThrowIfNull(obj);
        // The flag is set on the object, and how it reaches the top of the page is up to the
        // region that receives it.
        obj.PageFloatTop = true;
        _blocks.Add(new ObjektBlock(obj));
        return this;
    }

    /// <summary>
    /// Objekt, das an den unteren Seitenrand schwimmt.
    /// </summary>
    public FlowDocument FloatToBottom(LayoutObject obj)
    {
        ArgumentNullException.ThrowIfNull(obj);
        // Same as FloatToTop, with the bottom flag.
        obj.PageFloatBottom = true;
        _blocks.Add(new ObjektBlock(obj));
        return this;
    }

    /// <summary>
    /// Seitlich schwimmendes Objekt; side muss links oder rechts sein.
    /// </summary>
    public FlowDocument FloatToSide(LayoutObject obj, FloatSide side)
    {
        ArgumentNullException.ThrowIfNull(obj);
        // None is rejected here. Any other value is passed on to FloatObject.
        if (side == FloatSide.None)
            throw new ArgumentException(Strings.Sideways_floating_requires_left_or_right, nameof(side));
        return FloatObject(obj, side);
    }

    /// <summary>
    /// Absolut positioniertes Objekt relativ zu den Seitenkanten; mit everyPage
    /// auf jeder Seite, sonst nur auf der ersten.
    /// </summary>
    public FlowDocument AbsoluteObject(LayoutObject obj, double? left, double? top,
        double? right, double? bottom, double width, bool everyPage, int zIndex = 0)
    {
        ArgumentNullException.ThrowIfNull(obj);
        // Absolute objects bypass _blocks. BuildLayout draws them in the post pass after the
        // header and footer, in z-index order. Left or right and top or bottom choose the
        // anchoring edges, and width fixes the layout width.
        _absoluteObjects.Add((obj, left, top, right, bottom, width, everyPage, zIndex));
        return this;
    }

    /// <summary>
    /// Setzt den nachfolgenden Inhalt unter alle schwimmenden Objekte.
    /// </summary>
    public FlowDocument ClearFloats()
    {
        _blocks.Add(new ClearFloatsBlock());
        return this;
    }

    /// <summary>Aufzählung. Standardmarke ist ListMarker.Bullet.</summary>
    public FlowDocument List(IEnumerable<string> items, ListMarker marker = ListMarker.Bullet, TextStyle? style = null)
    {
        // Forwards with no indent and numbering starting at 1.
        return List(items, marker, style, indent: 0);
    }

    /// <summary>Aufzählung mit Einrückung und Startnummer.</summary>
    public FlowDocument List(IEnumerable<string> items, ListMarker marker,
        TextStyle? style, double indent, int startNumber = 1)
    {
        // The items are enumerated once, and the strings are copied so a lazy or later-changed
        // source cannot affect the block. A null item throws part-way through, and nothing is
        // added then.
        ArgumentNullException.ThrowIfNull(items);
        var copied = new List<string>();
        foreach (var item in items)
        {
            ArgumentNullException.ThrowIfNull(item);
            copied.Add(item);
        }
        // A non-finite indent becomes 0 and a negative one is raised to 0. A start number below 1
        // becomes 1, so startNumber 0 starts at 1.
        _blocks.Add(new ListBlock(copied, marker, style,
            double.IsFinite(indent) ? Math.Max(0, indent) : 0, Math.Max(1, startNumber)));
        return this;
    }

    /// <summary>
    /// Verknüpft den letzten Block mit einer URL.
    /// </summary>
    public FlowDocument Link(string url)
    {
        // Null and empty URLs throw. Any other string is stored unchecked and copied to the layout
        // object by StampMeta.
        if (string.IsNullOrEmpty(url))
            throw new ArgumentException(Strings.URL_may_not_be_empty, nameof(url));
        LastBlock().LinkUrl = url;
        return this;
    }

    /// <summary>
    /// Deckkraft des letzten Blocks (0 durchsichtig, 1 deckend); nicht endliche Werte wie 1.
    /// </summary>
    public FlowDocument Opacity(double opacity)
    {
        // Values are clamped into 0..1 and non-finite input becomes fully opaque. For example 1.4
        // → 1, -0.2 → 0, NaN → 1. StampMeta only forwards values other than 1.
        LastBlock().BlockOpacity = double.IsFinite(opacity)
            ? Math.Clamp(opacity, 0d, 1d)
            : 1d;
        return this;
    }

    /// <summary>
    /// PDF-Füllmethode des letzten Blocks; leer oder "Normal" hebt sie auf.
    /// </summary>
    public FlowDocument BlendMode(string? pdfBlendModeName)
    {
        // Null, empty and "Normal" all store null, so StampMeta leaves the object's blend mode
        // unset. Other names are stored unchecked.
        LastBlock().BlockBlendMode = string.IsNullOrEmpty(pdfBlendModeName)
            || pdfBlendModeName == "Normal" ? null : pdfBlendModeName;
        return this;
    }

    /// <summary>
    /// Verknüpft den letzten Block mit einem benannten Anker im Dokument.
    /// </summary>
    public FlowDocument LinkTo(string anchorName)
    {
        // The anchor name is not checked for existence here. Resolution depends on a matching
        // Anchor call somewhere in the document.
        if (string.IsNullOrEmpty(anchorName))
            throw new ArgumentException(Strings.Name_may_not_be_empty, nameof(anchorName));
        LastBlock().LinkTargetName = anchorName;
        return this;
    }

    /// <summary>
    /// Setzt einen benannten Anker auf den letzten Block.
    /// </summary>
    public FlowDocument Anchor(string anchorName)
    {
        // Stored on the last block and copied to the layout object as Anchor by StampMeta.
        if (string.IsNullOrEmpty(anchorName))
            throw new ArgumentException(Strings.Name_may_not_be_empty, nameof(anchorName));
        LastBlock().AnchorName = anchorName;
        return this;
    }

    /// <summary>
    /// Macht den letzten Block zum Ziel von Querverweisen mit diesem Namen.
    /// </summary>
    public FlowDocument CrossReferenceTarget(string name)
    {
        // StampMeta gives this name priority over a generated heading name, so a named heading no
        // longer carries its automatic numbered name.
        if (string.IsNullOrEmpty(name))
            throw new ArgumentException(Strings.Name_may_not_be_empty, nameof(name));
        LastBlock().CrossReferenceName = name;
        return this;
    }

    /// <summary>
    /// Querverweis: prefix, Seitenzahl des Ziels, suffix.
    /// </summary>
    public FlowDocument CrossReference(string prefix, string targetName, string suffix = "",
        TextStyle? style = null)
    {
        // Only the target name is required. Null prefix and suffix are replaced by empty strings.
        if (string.IsNullOrEmpty(targetName))
            throw new ArgumentException(Strings.Name_may_not_be_empty, nameof(targetName));
        // The page number is filled in at build time from _crossReferencePages. An unknown target
        // is shown with the unresolved placeholder text instead.
        _blocks.Add(new CrossReferenceBlock(prefix ?? "", targetName, suffix ?? "", style));
        return this;
    }

    /// <summary>
    /// Registereintrag am letzten Block; Leerräume und Seitenumbrüche
    /// tragen keine Einträge.
    /// </summary>
    public FlowDocument AddIndexEntry(string term, string? subTerm = null,
        string? sortKey = null, string? subSortKey = null)
    {
        // Index entries must be attached to a block that produces a layout object. Spacers and
        // page breaks do not, so they throw.
        Block choose = LastBlock();
        if (choose is SpacerBlock || choose is PageBreakBlock || choose is ParityPageBreakBlock)
            throw new InvalidOperationException(Strings.Index_entries_require_a_preceding_layout_frame);
        // The marker is appended, so several entries can share one block, and StampMeta copies
        // them all to the object.
        choose.IndexMarkers.Add(new IndexMarker(term, subTerm, sortKey, subSortKey));
        return this;
    }

    /// <summary>
    /// Registereintrag am letzten Block, wie <see cref="AddIndexEntry(string, string?, string?, string?)"/>.
    /// </summary>
    public FlowDocument AddIndexEntry(IndexMarker marker)
    {
        // Same rule as the string overload, with the marker passed in as built.
        ArgumentNullException.ThrowIfNull(marker);
        Block choose = LastBlock();
        if (choose is SpacerBlock || choose is PageBreakBlock || choose is ParityPageBreakBlock)
            throw new InvalidOperationException(Strings.Index_entries_require_a_preceding_layout_frame);
        choose.IndexMarkers.Add(marker);
        return this;
    }

    /// <summary>
    /// Shared by every modifier that must not silently do nothing. It throws
    /// InvalidOperationException on an empty document.
    /// </summary>
    private Block LastBlock()
    {
        if (_blocks.Count == 0)
            throw new InvalidOperationException(Strings.Add_an_element_first);
        return _blocks[^1];
    }

    /// <summary>
    /// Text der Kopfzeile.
    /// </summary>
    public string? HeaderText
    {
        get { return _headerText; }
        set { _headerText = value; }
    }

    /// <summary>
    /// Text der Fußzeile.
    /// </summary>
    public string? FooterText
    {
        get { return _footerText; }
        set { _footerText = value; }
    }

    /// <summary>
    /// Kopfzeile: wird auf jeder Seite nach dem Inhalt gezeichnet.
    /// </summary>
    public FlowDocument Header(Action<IZeichenflaeche, int, int> draw)
    {
        // Replaces any earlier header callback. BuildLayout includes it in the post pass, which
        // runs after the page content is laid out.
        ArgumentNullException.ThrowIfNull(draw);
        _headerDraw = draw;
        return this;
    }

    /// <summary>
    /// Fußzeile: wird auf jeder Seite nach dem Inhalt gezeichnet.
    /// </summary>
    public FlowDocument Footer(Action<IZeichenflaeche, int, int> draw)
    {
        // Replaces any earlier footer, including the one installed by PageNumbers.
        ArgumentNullException.ThrowIfNull(draw);
        _footerDraw = draw;
        return this;
    }

    /// <summary>
    /// Seitenzahlen als zentrierte Fußzeile: „{page}“ wird durch die Seite,
    /// „{total}“ durch die Seitenzahl ersetzt.
    /// </summary>
    public FlowDocument PageNumbers(string format = "Seite {page} von {total}")
    {
        // The format is not checked for placeholders. A string without them is printed unchanged
        // on every page.
        ArgumentNullException.ThrowIfNull(format);
        // The margins are read once here and captured by the lambda. The footer is centred between
        // the left and right margins.
        double left = _style.MarginLeft;
        double width = _pageSize.WidthPoints - _style.MarginRight - left;
        // The baseline sits halfway into the bottom margin, for example y = 28 with a margin of
        // 56.
        double baseline = _style.MarginBottom / 2;

        return Footer((draw, pageIndex, pageCount) =>
        {
            // The zero-based page index is shown one-based, so on the first page of 12 "Seite
            // {page} von {total}" becomes "Seite 1 von 12".
            string text = format
                .Replace("{page}", (pageIndex + 1).ToString())
                .Replace("{total}", pageCount.ToString());
            const double size = 10;
            double measured = draw.MeasureText(text, StandardFont.Helvetica, size);
            // Centring subtracts the measured width from the available width. With a 483-point
            // wide text area, a left margin of 56 and 80-point text, x = 56 + 201.5 = 257.5.
            double x = left + (width - measured) / 2;
            draw.DrawText(text, x, baseline, StandardFont.Helvetica, size, null);
        });
    }

    /// <summary>
    /// Baut das Layout auf; <paramref name="hasPostPass"/> meldet, ob Kopf-,
    /// Fußzeilen oder absolute Objekte nachgezeichnet werden.
    /// </summary>
    public LayoutDocument ToUnrenderedLayout(out bool hasPostPass)
    {
        // The content width output is discarded. Only whether a post-pass callback exists is
        // reported, and the callback itself is not returned.
        LayoutDocument layout = BuildDocument(out var postPass, out _);
        // True exactly when a header, a footer or at least one absolute object was registered.
        hasPostPass = postPass != null;
        return layout;
    }

    /// <summary>
    /// Baut das Layout mit automatisch benannten Überschriften-Querverweisen
    /// und Fußnoten am Seitenende auf.
    /// </summary>
    public LayoutDocument ToLayoutDocument(out bool hasPostPass)
    {
        // The prefix combines ModelReference with the first 12 hex digits of a new GUID, so
        // automatic heading and TOC cross-reference names are unique to this build. BuildLayout
        // generates those names only while the prefix is set.
        _crossReferencePrefix = ModelReference + Guid.NewGuid().ToString("N")[..12] + ".";
        try
        {
            // Builds through the plain path, then switches every flow region to page-end
            // footnotes. Column regions are not in FlowRegions and keep their setting.
            LayoutDocument layout = ToUnrenderedLayout(out hasPostPass);
            foreach (FlowRegion region in layout.FlowRegions)
                region.PageFootnotes = true;
            return layout;
        }
        finally
        {
            // Resetting in finally means a later ToUnrenderedLayout call, or a failed build, does
            // not keep generating prefixed names.
            _crossReferencePrefix = null;
        }
    }

    /// <summary>
    /// Kopie des Blocks, deren Texte durch f ersetzt sind; Tabellen, Boxen,
    /// Rahmen und Objekte werden geklont, andere Blöcke bleiben unverändert.
    /// </summary>
    public static Block TransformBlockText(Block block, Func<string, string> f) => block switch
    {
        HeadingBlock h => h with { Text = f(h.Text) },
        ParagraphBlock p => p with { Text = f(p.Text) },
        StyledParagraphBlock s => s with
        {
            Text = f(s.Text),
            Runs = s.Runs != null ? [.. s.Runs.Select(r => r with { Text = f(r.Text) })] : null,
        },
        RunParagraphBlock rp => rp with
        {
            Runs = [.. rp.Runs.Select(r => r.Inline == null ? r with { Text = f(r.Text) } : r)],
        },
        DropCapBlock d => d with { Text = f(d.Text) },
        ListBlock l => l with { Items = [.. l.Items.Select(f)] },
        NoteBlock n => n with { Text = f(n.Text), NoteText = f(n.NoteText) },
        CrossReferenceBlock c => c with { Prefix = f(c.Prefix), Suffix = f(c.Suffix) },
        TableBlock t => t with { Table = (TableFrame)t.Table.Clone() },
        BoxBlock b0 => b0 with { Box = (BoxFrame)b0.Box.Clone() },
        RahmenBlock e when e.Rahmen.Klonen is { } klonen =>
            e with { Rahmen = klonen(e.Rahmen) },
        ObjektBlock o => o with { Object = o.Object.Clone() },
        _ => block,
    };

    /// <summary>Bericht des letzten Aufbaus.</summary>
    public LayoutReport? LastReport
    {
        // Only a stored value here. HasDiscardedContent reads it.
        get { return _lastReport; }
        set { _lastReport = value; }
    }

    /// <summary>Merkt beim Aufbau die Quellposition der Textrahmen.</summary>
    public bool RecordTextPositions
    {
        // BuildLayout reads this while it runs to decide whether text frames, table cells and
        // lists get source keys.
        get { return _recordTextPositions; }
        set { _recordTextPositions = value; }
    }

    /// <summary>Textzuordnung des letzten Aufbaus; null ohne <see cref="RecordTextPositions"/>.</summary>
    public FlowTextMap? LastTextMap
    {
        get
        {
            // Null while recording is off, even if an earlier build produced a map.
            if (!RecordTextPositions)
                return null;
            // Null if no document has been built yet.
            return _lastDocument?.LastTextMap;
        }
    }

    /// <summary>Anzahl der Blöcke.</summary>
    public int BlockCount => _blocks.Count;

    /// <summary>Meldet, ob beim letzten Aufbau Inhalt übergelaufen ist.</summary>
    public bool HasDiscardedContent
    {
        get
        {
            // A missing report counts as no overflow.
            LayoutReport? report = LastReport;
            return report != null && report.HasOverflow;
        }
    }

    /// <summary>
    /// Löst die Querverweisziele mit der Seitentabelle auf (einsbasierte Seiten;
    /// unbekannte Ziele ohne Seite), jedes Ziel einmal.
    /// </summary>
    public IReadOnlyList<ResolvedCrossReference> BuildResolvedList(IReadOnlyDictionary<string, int> pages)
    {
        // Names are collected in first-appearance order. The ordinal HashSet makes each target
        // appear once even when several blocks reference it.
        var names = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (Block block in _blocks)
        {
            if (block is CrossReferenceBlock reference && seen.Add(reference.TargetName))
                names.Add(reference.TargetName);
        }
        // Page numbers become one-based, so a stored zero-based page 4 is reported as 5. Names
        // missing from the table get a null page.
        return names.Select(name => new ResolvedCrossReference(name,
            pages.TryGetValue(name, out int page) ? page + 1 : (int?)null)).ToList();
    }

    /// <summary>Zeilennummern einschalten.</summary>
    public FlowDocument LineNumbers(LineNumberOptions? options = null)
    {
        // A null argument turns numbering on with default options. The options take effect when
        // BuildLayout creates the shared LineNumberState.
        _lineNumbering = options ?? new LineNumberOptions();
        return this;
    }

    /// <summary>Mindestzeilenzahl je Seite für alle Textrahmen.</summary>
    public FlowDocument WidowOrphanControl(int minLines = 2)
    {
        // Stored unchecked. BuildLayout applies it only when it is above 1, and only to frames
        // without their own minimum.
        _minLinesTogether = minLines;
        return this;
    }

    /// <summary>Absatz mit Fußnote am Seitenende.</summary>
    public FlowDocument Footnote(string text, string noteText, TextStyle? style = null)
    {
        // Both strings are required. The note number is assigned in block order at build time and
        // does not exist yet.
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(noteText);
        _blocks.Add(new NoteBlock(text, noteText, style, false));
        return this;
    }

    /// <summary>Absatz mit Endnote am Dokumentende.</summary>
    public FlowDocument Endnote(string text, string noteText, TextStyle? style = null)
    {
        // Uses the same NoteBlock type with the endnote flag set. BuildLayout numbers endnotes in
        // their own sequence and prints them together at the end.
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(noteText);
        _blocks.Add(new NoteBlock(text, noteText, style, true));
        return this;
    }

    /// <summary>
    /// Ergänzt einen Nachzeichner um die Fußnoten der jeweiligen Seite.
    /// </summary>
    public Action<IZeichenflaeche, int, int> ComposeFootnotePostPass(Action<IZeichenflaeche, int, int>? inner,
        IReadOnlyDictionary<int, IReadOnlyList<FootnoteMark>> byPage)
    {
        // The margins are captured when the callback is composed, not when it runs.
        double left = _style.MarginLeft;
        double width = _pageSize.WidthPoints - _style.MarginRight - left;
        double bottom = _style.MarginBottom;
        return (draw, pageIndex, pageCount) =>
        {
            // The wrapped callback, such as header and footer drawing, runs first, so footnotes
            // are drawn over it.
            inner?.Invoke(draw, pageIndex, pageCount);
            // Pages with no entry in byPage get no footnote area. Pages are keyed by zero-based
            // index.
            if (byPage.TryGetValue(pageIndex, out var marks))
                FootnoteCollector.DrawFoot(draw, marks, left, width, bottom);
        };
    }

    /// <summary>Inhaltsverzeichnis aus den Überschriften.</summary>
    public FlowDocument TableOfContents(TableOfContentsOptions? options = null)
    {
        // Without options, a default options object is used. The entries are built from all
        // headings in the document, including those after this block.
        _blocks.Add(new TableOfContentsBlock(options ?? new TableOfContentsOptions()));
        return this;
    }

    /// <summary>
    /// Einträge des Inhaltsverzeichnisses mit einsbasierten Seiten; ohne Seite,
    /// wenn die Überschrift nicht in pages steht.
    /// </summary>
    public static TableOfContentsResult TableOfContentsResultFor(IEnumerable<(string Text, int Level)> headings,
        Dictionary<string, int> pages)
    {
        // The lookup is by heading text, so two headings with the same text get the same page.
        // Pages become one-based, with null when the text is missing.
        return new TableOfContentsResult(headings.Select(h => new TableOfContentsEntry(h.Text, h.Level,
            pages.TryGetValue(h.Text, out int page) ? page + 1 : (int?)null)).ToList());
    }

    /// <summary>Überschriften (Text, Ebene) in Dokumentreihenfolge.</summary>
    public IReadOnlyList<(string Text, int Level)> CollectTocHeadings()
    {
        // The order here must match the heading counter in BuildLayout. Both count HeadingBlocks
        // and named-style paragraphs with a non-empty OutlineTitle, in block order, so TOC entry i
        // and the i-th heading share one generated cross-reference name.
        var headings = new List<(string Text, int Level)>();
        foreach (Block block in _blocks)
        {
            switch (block)
            {
                case HeadingBlock heading:
                    headings.Add((heading.Text, heading.Level));
                    break;
                case StyledParagraphBlock styled when !string.IsNullOrEmpty(styled.OutlineTitle):
                    // An outline level below 1, such as 0, is reported as 1.
                    headings.Add((styled.OutlineTitle, styled.OutlineLevel < 1 ? 1 : styled.OutlineLevel));
                    break;
            }
        }
        return headings;
    }

    /// <summary>Erste Seite je Name.</summary>
    public static Dictionary<string, int> FirstOccurrencePages(IReadOnlyList<(string, int, int)> flat)
    {
        // TryAdd keeps the first page for a name and ignores later duplicates. The middle tuple
        // element is not used.
        var pages = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (name, _, page) in flat)
            pages.TryAdd(name, page);
        return pages;
    }

    /// <summary>Vergleicht zwei Seitentabellen.</summary>
    public static bool SamePages(IReadOnlyDictionary<string, int> a, IReadOnlyDictionary<string, int> b)
    {
        // With equal counts, finding every key of a in b with the same page is enough to show both
        // tables hold the same entries.
        if (a.Count != b.Count)
            return false;
        foreach (var (name, page) in a)
        {
            if (!b.TryGetValue(name, out int other) || other != page)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Baut das <see cref="LayoutDocument"/> auf und merkt es sich.
    /// </summary>
    public LayoutDocument BuildDocument(out Action<IZeichenflaeche, int, int>? postPass, out double contentWidth)
    {
        // The style override reports are reset for each build, so StyleOverrides always describes
        // the latest build only.
        _styleOverrideReports.Clear();
        LayoutDocument layout = BuildLayout(out postPass, out contentWidth);
        // Stored so LastTextMap can reach the text map of this build.
        _lastDocument = layout;
        return layout;
    }

    /// <summary>
    /// Creates a container on demand and reuses it until the caller sets it back to null. Breaks,
    /// page breaks and the endnote section do that, so the next object starts a new region.
    /// </summary>
    private IFlowContainer ContainerFor(LayoutDocument document, double contentWidth, ref IFlowContainer? container)
    {
        if (container == null)
        {
            double marginBottom = _style.MarginBottom;
            // The height is not clamped here, unlike the ContentHeight property. The region spans
            // from the bottom margin to the top margin.
            double contentHeight = _pageSize.HeightPoints - _style.MarginTop - marginBottom;
            // The column settings are read now, during the build.
            container = _columnCount <= 1
                ? document.AddFlow(_pageSize, _style.MarginLeft, marginBottom, contentWidth, contentHeight)
                : document.AddColumns(_pageSize, _style.MarginLeft, marginBottom, contentWidth, contentHeight,
                    _columnCount, _columnGutter, _columnFill);
            // Mirroring only applies to single-flow regions, because the type test skips column
            // containers.
            if (_mirrorMargins && container is FlowRegion holdingContainer)
                holdingContainer.MirrorOnEvenPages = true;
            // Every new container takes the document's paragraph spacing between objects.
            container.Spacing = _style.ParagraphSpacing;
        }
        return container;
    }

    /// <summary>
    /// The second key part is 0 for whole-block frames. TOC entries and table cells use it as an
    /// entry or cell index instead.
    /// </summary>
    private void MarkSourcePosition(TextFrame frame, int sourceBlockIndex)
    {
        if (RecordTextPositions)
            frame.SourceKey = (sourceBlockIndex, 0);
    }

    /// <summary>
    /// Creates the LayoutDocument, copies document settings, attaches masters, cover, deferred
    /// calls, die lines, fonts and tagging, and builds the post-pass callback. It then converts
    /// each block into a layout object in block order and appends the endnote section. Finally it
    /// pushes line numbering and the document-wide minimum line count down to the text frames of
    /// every region.
    /// </summary>
    private LayoutDocument BuildLayout(out Action<IZeichenflaeche, int, int>? postPass, out double contentWidth)
    {
        // Settings are copied by value at build time, so changing a property after a build affects
        // only the next build.
        LayoutDocument document = new()
        {
            Hyphenator = _hyphenator,
            HyphenationLanguage = _hyphenationLanguage,
            DefaultBleed = DefaultBleed,
            DefaultPasteboard = DefaultPasteboard,
            DefaultPageRotation = PageRotation,
            PrinterMarks = PrinterMarks,
            Title = Title,
            Author = Author,
            Subject = Subject,
            Creator = Creator,
            Keywords = Keywords,
            Modified = Modified,
            GenerateOutline = GenerateOutline,
            DefaultTabStops = _style.TabStops,
            DefaultMasterPageName = MasterPageName,
        };

        // Master pages are attached before the cover and the deferred calls, so page-label ranges
        // and outline roots see a document that already has them.
        foreach (MasterPage master in _masterPages)
            document.AttachMasterPage(master);

        if (Cover != null)
            document.AddCover(Cover, CoverCrease);

        // Queued calls run in the order they were added. The list is not cleared, so each build
        // replays them on its own new document.
        foreach (var deferred in _deferredDocumentCalls)
            deferred(document);

        foreach (DieLineShape shape in DieLines)
            document.DieLines.Add(shape);

        // Fonts and tagging are applied only when configured. Otherwise the document keeps its own
        // defaults.
        if (_fontLibrary != null) document.UseFonts(_fontLibrary);
        if (_taggingLanguage != null) document.EnableTagging(_taggingLanguage);
        postPass = null;
        // A post pass is created only when there is something to draw after the content. Otherwise
        // it stays null and ToUnrenderedLayout reports false.
        if (_headerDraw != null || _footerDraw != null || _absoluteObjects.Count > 0)
        {
            double pageHeight = _pageSize.HeightPoints;
            double pageWidth = _pageSize.WidthPoints;
            postPass = (draw, pageIndex, pageCount) =>
            {
                // The header runs before the footer, and both run before the absolute objects,
                // which are therefore drawn on top of them.
                _headerDraw?.Invoke(draw, pageIndex, pageCount);
                _footerDraw?.Invoke(draw, pageIndex, pageCount);
                // Absolute Objekte nach z-Index; ohne everyPage nur auf der ersten Seite.
                foreach (var (element, left, top, right, bottom, width, everyPage, _) in
                    _absoluteObjects.OrderBy(o => o.ZIndex))
                {
                    // Objects without everyPage appear only on the first page, which has index 0.
                    if (!everyPage && pageIndex != 0) continue;
                    // Each object is laid out again on every page it appears on. The available
                    // height is the full page height, and only the placed height is used.
                    Size placed = element.Layout(new Size(width, pageHeight)).PlacedSize;
                    double height = placed.Height;
                    // A non-finite height is treated as 0 so the vertical position stays finite.
                    if (!double.IsFinite(height)) height = 0;
                    // The left edge wins over the right edge. With only a right offset the object
                    // is placed from the right: page width 595, right 20 and width 100 give x =
                    // 475. With neither, x is 0.
                    double x1 = left
                        ?? (right is { } rightEdge ? pageWidth - rightEdge - width : 0d);
                    // y is the bottom of the object with the origin at the page bottom. A top
                    // offset of 30 with height 50 on an 842-point page gives y = 762. Otherwise
                    // bottom is used directly, and with neither the object sits flush at the top
                    // edge.
                    double y1 = top is { } topEdge
                        ? pageHeight - topEdge - height
                        : bottom ?? pageHeight - height;
                    element.Draw(draw, x1, y1);
                }
            };
        }

        // Frame width is the page width minus both margins. It is returned as contentWidth and
        // used as the width of every text frame.
        double marginLeft = _style.MarginLeft;
        double frameWidth = _pageSize.WidthPoints - _style.MarginRight - marginLeft;
        contentWidth = frameWidth;
        // An empty document still produces one blank page of the configured size, and no flow
        // container is created.
        if (_blocks.Count == 0)
        {
            document.AddPage(_pageSize);
            return document;
        }

        // This default body style is the fallback for every block without its own style and the
        // base for note and endnote marks.
        var soll = new TextStyle(_style.BodyFont, _style.BodySize, null, TextAlignment.Left,
            _style.LineHeight);
        // Starts with no container, so the first block that needs room opens the first region.
        IFlowContainer? container = null;
        // Zähler nummerierter Absatzlisten und das Format, zu dem er gehört.
        string? counterStyle = null;
        // The counter continues only while consecutive named-style paragraphs of the same numbered
        // list style follow one another (see the reset after the switch).
        int zaehler = 0;

        // Headings are collected before the loop so a TOC block placed ahead of the headings can
        // still list all of them.
        var tocHeadings = CollectTocHeadings();

        // One shared numbering state is created per build when line numbers are on. It is handed
        // to the document and later to every top-level text frame.
        var lineNumbers = _lineNumbering is { } lnOptions ? new LineNumberState(lnOptions) : null;
        document.LineNumbers = lineNumbers;

        // Footnotes and endnotes are numbered in separate sequences starting at 1.
        int footnoteCounter = 0;
        int endnoteCounter = 0;
        var endnoteItems = new List<(int Number, string Text)>();

        // Starts at -1 because it is incremented at the top of each pass, so the first block gets
        // index 0.
        int sourceBlockIndex = -1;
        // Counts heading-like blocks in block order to generate matching cross-reference names for
        // headings and TOC entries.
        int headingCounter = 0;
        foreach (Block block in _blocks)
        {
            sourceBlockIndex++;
            bool listApplied = false;
            // Dropping the container before the switch makes this block open a new region.
            // StampMeta also sets BreakBefore on text frames.
            if (block.BlockBreakBefore)
                container = null;
            switch (block)
            {
                case PageBreakBlock:
                    container = null;
                    break;

                case ParityPageBreakBlock pb:
                    container = null;
                    document.AddPageParityBreak(pb.Parity, _pageSize);
                    break;

                // Spacers become invisible rectangles of full frame width, so they take up
                // vertical room in the flow like any other object.
                case SpacerBlock s:
                    {
                        double h = s.Height;
                        if (h > 0)
                        {
                            var gap = new ShapeFrame(ShapeKind.Rectangle)
                            {
                                FrameSize = new Size(frameWidth, h),
                                Opacity = 0,
                            };
                            ContainerFor(document, frameWidth, ref container).AddObject(gap);
                        }
                        break;
                    }

                case HeadingBlock heading:
                    {
                        // For example, level 2 gives a 14-point heading with a 10-point invisible
                        // gap added before it.
                        var (headingSize, spaceBefore) = HeadingMetrics(heading.Level);
                        if (spaceBefore > 0)
                        {
                            var gap = new ShapeFrame(ShapeKind.Rectangle)
                            {
                                FrameSize = new Size(frameWidth, spaceBefore),
                                Opacity = 0,
                            };
                            ContainerFor(document, frameWidth, ref container).AddObject(gap);
                        }
                        // Without a custom style, headings use bold Helvetica at the level's size.
                        // A custom style keeps its own font size when it is positive, otherwise it
                        // takes the level size.
                        TextStyle headingStyle = heading.Style == null
                            ? new TextStyle(StandardFont.HelveticaBold, headingSize, null, TextAlignment.Left, 0)
                            : heading.Style with { FontSize = heading.Style.FontSize > 0 ? heading.Style.FontSize : headingSize };
                        var headingFrame = new TextFrame(heading.Text, headingStyle)
                        {
                            FrameSize = new Size(frameWidth, 0),
                            StructureRole = HeadingTag(heading.Level),
                            OutlineTitle = heading.Text,
                            OutlineLevel = heading.Level,
                        };
                        // Heading frames are never hyphenated, whatever the document setting.
                        headingFrame.HyphenationEnabled = false;
                        // The generated name is the build prefix plus the heading's running
                        // number, so heading 0 and TOC entry 0 point to the same target.
                        if (_crossReferencePrefix != null)
                            headingFrame.CrossReferenceName ??= _crossReferencePrefix + headingCounter.ToString(CultureInfo.InvariantCulture);
                        // The counter advances for every heading, even when no prefix is set, so
                        // the numbers stay aligned with the TOC entry indexes.
                        headingCounter++;
                        if (heading.KeepWithNext)
                            headingFrame.KeepWithNext = true;
                        // StampMeta runs after the generated name is set. A name from
                        // CrossReferenceTarget therefore replaces the generated one.
                        StampMeta(headingFrame, heading);
                        MarkSourcePosition(headingFrame, sourceBlockIndex);
                        ContainerFor(document, frameWidth, ref container).AddObject(headingFrame);
                        break;
                    }

                case TableOfContentsBlock toc:
                    {
                        // A null title style falls back to bold Helvetica at 14.
                        TableOfContentsOptions options = toc.Options;
                        TextStyle titleStyle = options.TitleStyle
                            ?? new TextStyle(StandardFont.HelveticaBold, 14, null, TextAlignment.Left, 0);
                        ContainerFor(document, frameWidth, ref container).AddObject(new TextFrame(options.Title, titleStyle)
                        {
                            FrameSize = new Size(frameWidth, 0),
                            StructureRole = StructureTag.P,
                        });
                        // Each entry gets one right-aligned tab stop at the right edge of the
                        // frame, filled with the options' leader, so page numbers line up at the
                        // margin.
                        var tabs = new TabStopSettings([new TabStop(frameWidth, TabStopAlignment.Right, '.', options.Leader)], 36);
                        int entryIndex = -1;
                        foreach (var (text, level) in tocHeadings)
                        {
                            entryIndex++;
                            // A page from _tocPages is shown one-based. Without a table entry the
                            // placeholder text is used.
                            string pageText = _tocPages != null && _tocPages.TryGetValue(text, out int tocPage)
                                ? (tocPage + 1).ToString(CultureInfo.InvariantCulture)
                                : Strings.TocPagePlaceholder;
                            // The indent grows by one step per level below the top. With
                            // LevelIndent 12, level 3 is indented 24 points and level 1 not at
                            // all.
                            TextStyle entryStyle = (options.EntryStyle ?? soll) with
                            {
                                Tabs = tabs,
                                LeftIndent = Math.Max(0, level - 1) * options.LevelIndent,
                            };
                            TextFrame entry;
                            // When a prefix is set, the page number is a placeholder run carrying
                            // the cross-reference name of the matching heading. The layout then
                            // fills in the real page, and the static page text is not used.
                            if (_crossReferencePrefix != null)
                            {
                                IReadOnlyList<StyledRun> entryRuns =
                                [
                                    new StyledRun(text + Strings.TocEntrySeparator, null),
                                    new StyledRun(Strings.TocPagePlaceholder, null)
                                    {
                                        CrossReferenceName = _crossReferencePrefix + entryIndex.ToString(CultureInfo.InvariantCulture),
                                    },
                                ];
                                entry = new TextFrame(entryRuns, entryStyle);
                            }
                            else
                            {
                                entry = new TextFrame(text + Strings.TocEntrySeparator + pageText, entryStyle);
                            }
                            entry.FrameSize = new Size(frameWidth, 0);
                            entry.StructureRole = StructureTag.P;
                            // Entries get the block index plus their entry position as source key,
                            // or have it cleared when recording is off.
                            entry.SourceKey = RecordTextPositions ? (sourceBlockIndex, entryIndex) : null;
                            ContainerFor(document, frameWidth, ref container).AddObject(entry);
                        }
                        break;
                    }

                case NoteBlock note:
                    {
                        TextStyle noteStyle = note.Style ?? soll;
                        // The pre-increment makes the first note of each kind number 1.
                        int number = note.IsEndnote ? ++endnoteCounter : ++footnoteCounter;
                        // The mark is 70% of the text size, raised by a third of it. With 11-point
                        // text the mark is 7.7 points, raised 3.63 points.
                        TextStyle markStyle = noteStyle with
                        {
                            FontSize = noteStyle.FontSize * 0.7,
                            Rise = noteStyle.FontSize * 0.33,
                        };
                        // The number run follows the note text, so the mark appears at the end of
                        // the paragraph.
                        List<StyledRun> noteRuns =
                        [
                            new StyledRun(note.Text, noteStyle),
                            new StyledRun(number.ToString(CultureInfo.InvariantCulture), markStyle),
                        ];
                        var noteFrame = new TextFrame(noteRuns, noteStyle)
                        {
                            FrameSize = new Size(frameWidth, 0),
                            StructureRole = StructureTag.P,
                        };
                        // Endnotes are only collected here and printed after the last block.
                        // Footnotes travel with the frame as a FootnoteMark.
                        if (note.IsEndnote)
                            endnoteItems.Add((number, note.NoteText));
                        else
                            noteFrame.Footnote = new FootnoteMark(number, note.NoteText);
                        StampMeta(noteFrame, note);
                        MarkSourcePosition(noteFrame, sourceBlockIndex);
                        ContainerFor(document, frameWidth, ref container).AddObject(noteFrame);
                        break;
                    }

                case CrossReferenceBlock reference:
                    {
                        // The page comes from _crossReferencePages and is shown one-based. A
                        // missing table or target gives the unresolved placeholder text.
                        string pageText = _crossReferencePages != null
                            && _crossReferencePages.TryGetValue(reference.TargetName, out int targetPage)
                            ? (targetPage + 1).ToString(CultureInfo.InvariantCulture)
                            : Strings.UnresolvedCrossReference;
                        var referenceFrame = new TextFrame(reference.Prefix + pageText + reference.Suffix,
                            reference.Style ?? soll)
                        {
                            FrameSize = new Size(frameWidth, 0),
                            StructureRole = StructureTag.P,
                        };
                        // Cross-reference frames get no source position, even when recording is
                        // on.
                        StampMeta(referenceFrame, reference);
                        ContainerFor(document, frameWidth, ref container).AddObject(referenceFrame);
                        break;
                    }

                case ParagraphBlock paragraph:
                    {
                        TextStyle paragraphStyle = paragraph.Style ?? soll;
                        // Block flag and language are resolved against the document model. A null
                        // result leaves the text without soft hyphens.
                        Hyphenator? hyphenator = HyphenationFor(paragraph.Hyphenate, paragraph.Language);
                        var paragraphFrame = new TextFrame(
                            hyphenator == null ? paragraph.Text : hyphenator.HyphenateText(paragraph.Text, '\u00AD'),
                            paragraphStyle)
                        {
                            FrameSize = new Size(frameWidth, 0),
                            StructureRole = StructureTag.P,
                        };
                        if (paragraph.KeepWithNext)
                            paragraphFrame.KeepWithNext = true;
                        // The block's flag and language are also kept on the frame, even when the
                        // text was already hyphenated here.
                        paragraphFrame.HyphenationEnabled = paragraph.Hyphenate;
                        paragraphFrame.HyphenationLanguage = paragraph.Language;
                        StampMeta(paragraphFrame, paragraph);
                        MarkSourcePosition(paragraphFrame, sourceBlockIndex);
                        ContainerFor(document, frameWidth, ref container).AddObject(paragraphFrame);
                        break;
                    }

                case StyledParagraphBlock styled:
                    {
                        // The style lookup uses an empty name when the block has none, such as a
                        // NextParagraph with no earlier style.
                        ParagraphStyle? paragraphStyle = _styles?.GetParagraphStyle(styled.StyleName ?? string.Empty);
                        TextFrame styledFrame;
                        // Without a catalog, named styles cannot be resolved. Text and runs are
                        // set in the body style, and the run specs lose their own formatting.
                        if (_styles == null)
                        {
                            if (styled.Runs != null)
                            {
                                IReadOnlyList<StyledRun> plainRuns = [.. styled.Runs.Select(r => new StyledRun(r.Text, null))];
                                styledFrame = new TextFrame(ApplyHyphenation(plainRuns), soll);
                            }
                            else
                            {
                                styledFrame = new TextFrame(styled.Text, soll);
                            }
                        }
                        else if (styled.Runs == null)
                        {
                            IReadOnlyList<NestedStyle>? nested = paragraphStyle?.NestedStyles;
                            bool hasNested = nested != null && nested.Count > 0;
                            IReadOnlyList<GrepStyle>? grep = paragraphStyle?.GrepStyles;
                            bool hasGrep = grep != null && grep.Count > 0;
                            // Grep styles take precedence when a style has both grep and nested
                            // styles. Both paths return runs plus their own override reports.
                            if (hasNested | hasGrep)
                            {
                                ResolvedRuns resolved = hasGrep
                                    ? _styles.ResolveMarkup(styled.StyleName, styled.Text, styled.LocalOverride)
                                    : _styles.ResolveNested(styled.StyleName, styled.Text, styled.LocalOverride);
                                foreach (StyleOverrideReport report in resolved.Reports)
                                    _styleOverrideReports.Add(report);
                                // The frame's base style comes from resolving the paragraph style
                                // alone, while the run-level styling comes from the resolved runs.
                                TextStyle resolvedStyle = _styles.Resolve(styled.StyleName, null, styled.LocalOverride).Style;
                                styledFrame = new TextFrame(ApplyHyphenation(resolved.Runs), resolvedStyle);
                            }
                            else
                            {
                                // With no nested or grep styles the whole paragraph has one
                                // resolved style, and its single report is recorded.
                                ResolvedStyle resolved = _styles.Resolve(styled.StyleName, null, styled.LocalOverride);
                                _styleOverrideReports.Add(resolved.Report);
                                string text = styled.Text;
                                TextStyle textStyle = resolved.Style;
                                ParagraphListStyle? listStyle = paragraphStyle?.List;
                                // Only this path supports paragraph lists. It may change both the
                                // text, by prefixing a marker, and the style, by adding an indent,
                                // and it advances the shared list counter.
                                if (listStyle != null)
                                    listApplied = ApplyParagraphList(listStyle, styled.StyleName, ref text, ref textStyle,
                                        ref counterStyle, ref zaehler);
                                styledFrame = new TextFrame(text, textStyle);
                            }
                        }
                        else
                        {
                            // Run specs are resolved against the paragraph style and the local
                            // override, and each run can produce its own report.
                            ResolvedRuns resolved = _styles.ResolveRuns(styled.StyleName, styled.Runs, styled.LocalOverride);
                            foreach (StyleOverrideReport report in resolved.Reports)
                                _styleOverrideReports.Add(report);
                            styledFrame = new TextFrame(ApplyHyphenation(resolved.Runs),
                                _styles.Resolve(styled.StyleName, null, styled.LocalOverride).Style);
                        }
                        styledFrame.FrameSize = new Size(frameWidth, 0);
                        styledFrame.StructureRole = styled.StructureRole;
                        // Outline fields are copied only when set, so plain paragraphs leave the
                        // frame's outline defaults alone.
                        if (styled.OutlineTitle != null)
                        {
                            styledFrame.OutlineTitle = styled.OutlineTitle;
                            styledFrame.OutlineLevel = styled.OutlineLevel;
                        }
                        // Exactly the blocks that CollectTocHeadings lists advance the heading
                        // counter here, which keeps the numbering aligned with TOC entries.
                        if (!string.IsNullOrEmpty(styled.OutlineTitle))
                        {
                            if (_crossReferencePrefix != null)
                                styledFrame.CrossReferenceName ??= _crossReferencePrefix + headingCounter.ToString(CultureInfo.InvariantCulture);
                            headingCounter++;
                        }
                        // These are assigned unconditionally from the paragraph style. Without a
                        // style both are false, and StampMeta afterwards can only turn
                        // KeepTogether on.
                        styledFrame.KeepTogether = paragraphStyle?.KeepTogether ?? false;
                        styledFrame.KeepWithNext = paragraphStyle?.KeepWithNext ?? false;
                        StampMeta(styledFrame, styled);
                        MarkSourcePosition(styledFrame, sourceBlockIndex);
                        ContainerFor(document, frameWidth, ref container).AddObject(styledFrame);
                        break;
                    }

                case RunParagraphBlock runParagraph:
                    {
                        TextStyle runStyle = runParagraph.Style ?? soll;
                        var runFrame = new TextFrame(
                            ApplyHyphenation(runParagraph.Runs, runParagraph.Hyphenate, runParagraph.Language), runStyle)
                        {
                            FrameSize = new Size(frameWidth, 0),
                            StructureRole = StructureTag.P,
                        };
                        if (runParagraph.KeepWithNext)
                            runFrame.KeepWithNext = true;
                        // An empty style name leaves the frame's style name unchanged.
                        if (!string.IsNullOrEmpty(runParagraph.StyleName))
                            runFrame.StyleName = runParagraph.StyleName;
                        runFrame.HyphenationEnabled = runParagraph.Hyphenate;
                        runFrame.HyphenationLanguage = runParagraph.Language;
                        // Footnotes are turned into marks only when at least one exists. Each
                        // number keeps its text.
                        if (runParagraph.Footnotes is { Count: > 0 } footnotes)
                            runFrame.FootnoteMarks = [.. footnotes.Select(f => new FootnoteMark(f.Item1, f.Item2))];
                        StampMeta(runFrame, runParagraph);
                        MarkSourcePosition(runFrame, sourceBlockIndex);
                        ContainerFor(document, frameWidth, ref container).AddObject(runFrame);
                        break;
                    }

                case DropCapBlock dropCap:
                    {
                        // The drop-cap block gets no source position, even when recording is on.
                        var dropCapFrame = new DropCapFrame(dropCap.Text, dropCap.Cap, dropCap.Style ?? soll, dropCap.InitialColor)
                        {
                            FrameSize = new Size(frameWidth, 0),
                            StructureRole = StructureTag.P,
                        };
                        StampMeta(dropCapFrame, dropCap);
                        ContainerFor(document, frameWidth, ref container).AddObject(dropCapFrame);
                        break;
                    }

                case ImageBlock image:
                    {
                        // The image keeps the requested width and height as its frame size. The
                        // fit mode decides how the picture fills that box.
                        var imageFrame = new ImageFrame(image.Bytes, image.Fit)
                        {
                            FrameSize = new Size(image.Width, image.Height),
                            StructureRole = StructureTag.Figure,
                            StructureAltText = image.AltText,
                            SourcePath = image.SourcePath,
                            KeepWithNext = image.KeepWithNext,
                        };
                        StampMeta(imageFrame, image);
                        ContainerFor(document, frameWidth, ref container).AddObject(imageFrame);
                        break;
                    }

                case FloatingImageBlock fi:
                    {
                        // Floating images skip the flow container and go straight to the document
                        // with their page offset. They never open or reuse the current region.
                        var floatingFrame = new ImageFrame(fi.Bytes, fi.Fit)
                        {
                            X = fi.X,
                            Y = fi.Y,
                            FrameSize = new Size(fi.Width, fi.Height),
                            StructureRole = StructureTag.Figure,
                            StructureAltText = fi.AltText,
                            SourcePath = fi.SourcePath,
                        };
                        // The wrap callback, if any, configures the frame's TextWrap settings
                        // directly.
                        fi.Wrap?.Invoke(floatingFrame.TextWrap);
                        StampMeta(floatingFrame, fi);
                        document.AddFloatingObject(floatingFrame, fi.PageOffset);
                        break;
                    }

                case TableBlock t:
                    {
                        // Each cell's first text frame gets a source key whose second part is the
                        // cell's flat index (row × columns + column). In a three-column table, row
                        // 2 column 1 gets 7.
                        if (RecordTextPositions)
                        {
                            int tColumns = t.Table.ColumnWidths.Count;
                            for (int r = 0; r < t.Table.RowCount; r++)
                            for (int c = 0; c < tColumns; c++)
                            {
                                // Erster Textrahmen der Zelle trägt die Quellposition.
                                TextFrame? tCell = t.Table.Cell(r, c).Objects.OfType<TextFrame>().FirstOrDefault();
                                if (tCell != null)
                                    tCell.SourceKey = (sourceBlockIndex, r * tColumns + c);
                            }
                        }
                        // The role is written onto the caller's table object itself.
                        t.Table.StructureRole = StructureTag.Table;
                        StampMeta(t.Table, t);
                        ContainerFor(document, frameWidth, ref container).AddObject(t.Table);
                        break;
                    }

                // Boxes are added as they are, so the caller's BoxFrame instance becomes part of
                // the layout.
                case BoxBlock bb:
                    StampMeta(bb.Box, bb);
                    ContainerFor(document, frameWidth, ref container).AddObject(bb.Box);
                    break;

                case RahmenBlock rb:
                    {
                        // A new object is created on each build from the frame's factory, with the
                        // block index and the recording flag.
                        var obj = rb.Rahmen.Erzeuge(new ErweiterungsRahmenKontext(sourceBlockIndex, RecordTextPositions));
                        StampMeta(obj, rb);
                        ContainerFor(document, frameWidth, ref container).AddObject(obj);
                        break;
                    }

                // Flex, grid, list and floating objects all arrive here and are added without
                // changes beyond StampMeta.
                case ObjektBlock ob:
                    StampMeta(ob.Object, ob);
                    ContainerFor(document, frameWidth, ref container).AddObject(ob.Object);
                    break;

                case ClearFloatsBlock:
                    // A container is opened if none exists, but only a FlowRegion can clear
                    // floats. In a column region the block does nothing.
                    if (ContainerFor(document, frameWidth, ref container) is FlowRegion clearContainer)
                        clearContainer.ClearFloats();
                    break;

                case ListBlock list:
                    {
                        // The list frame takes the block's marker, style, indent and start number,
                        // and each item is added as a separate entry.
                        var style = list.Style ?? soll;
                        var frame = new ListFrame(list.Marker, style)
                        {
                            StructureRole = StructureTag.L,
                            Indent = list.Indent,
                            StartNumber = list.StartNumber,
                        };
                        foreach (var item in list.Items)
                            frame.AddItem(item);
                        StampMeta(frame, list);
                        // Lists record source positions through their own method instead of a
                        // single SourceKey.
                        if (RecordTextPositions) frame.SetSourceBlock(sourceBlockIndex);
                        ContainerFor(document, frameWidth, ref container).AddObject(frame);
                        break;
                    }
            }
            // Any block that did not apply a paragraph list resets the tracked style. Two numbered
            // paragraphs with another paragraph between them therefore start again at the list's
            // start number.
            if (!listApplied) counterStyle = null;

            // Drops the container after this block, so the next block opens a new region.
            if (block.BlockBreakAfter)
                container = null;
        }

        // Endnotes get a fresh container and so start a new region, under a bold 14-point heading
        // tagged as H2.
        if (endnoteItems.Count > 0)
        {
            container = null;
            ContainerFor(document, frameWidth, ref container).AddObject(new TextFrame(Strings.Footnotes,
                new TextStyle(StandardFont.HelveticaBold, 14, null, TextAlignment.Left, 0)) { FrameSize = new Size(frameWidth, 0), StructureRole = StructureTag.H2 });
            foreach (var (number, text) in endnoteItems)
            {
                // Nummer hochgestellt wie im Fließtext.
                var footStyle = soll with
                {
                    FontSize = soll.FontSize * 0.7,
                    Rise = soll.FontSize * 0.33,
                };
                List<StyledRun> zeile =
                [
                    new StyledRun(number.ToString(CultureInfo.InvariantCulture), footStyle),
                    new StyledRun("\u0009" + text, soll),
                ];
                ContainerFor(document, frameWidth, ref container).AddObject(new TextFrame(zeile, soll)
                {
                    FrameSize = new Size(frameWidth, 0),
                    StructureRole = StructureTag.P,
                });
            }
        }

        // Zeilennummern und Mindestzeilenzahl auf alle Textrahmen der Regionen übertragen.
        if (lineNumbers != null || _minLinesTogether > 1)
        {
            // Only objects placed directly in flow and column regions are reached. Text frames
            // nested in tables, boxes or lists do not get line numbers or the minimum here.
            var flowObjects = document.FlowRegions.SelectMany(region => region.Objects)
                .Concat(document.ColumnRegions.SelectMany(region => region.Objects));
            foreach (var item in flowObjects)
            {
                if (item is not TextFrame textFrame) continue;
                if (lineNumbers != null) textFrame.LineNumbers = lineNumbers;
                // A frame that already has its own minimum, set through ParagraphWidowOrphan,
                // keeps it.
                if (_minLinesTogether > 1 && textFrame.MinLinesTogether == 0)
                    textFrame.MinLinesTogether = _minLinesTogether;
            }
        }

        return document;
    }

    /// <summary>
    /// Stellt einer Absatzliste Nummer oder Aufzählungszeichen voran und rückt ein;
    /// aufeinanderfolgende Absätze desselben Formats zählen weiter.
    /// </summary>
    private static bool ApplyParagraphList(ParagraphListStyle list, string? styleName, ref string text,
        ref TextStyle style, ref string? counterStyle, ref int counter)
    {
        // Returns true so BuildLayout keeps the list counter across the next paragraph of the same
        // style.
        string marker;
        if (list.Kind == ParagraphListKind.Number)
        {
            // Consecutive numbered paragraphs of the same style count up. A new style restarts at
            // the list's start number. With start 1 and three "Steps" paragraphs in a row, they
            // get 1, 2 and 3.
            if (string.Equals(counterStyle, styleName, StringComparison.Ordinal))
            {
                counter++;
            }
            else
            {
                counterStyle = styleName;
                counter = list.StartNumber;
            }
            marker = counter.ToString(CultureInfo.InvariantCulture) + Strings.ListNumberSuffix;
        }
        else
        {
            // Bullet lists also record the style, so a later numbered list of the same name
            // directly after them continues counting from the stored counter.
            counterStyle = styleName;
            marker = (string.IsNullOrEmpty(list.Bullet) ? Strings.DefaultBullet : list.Bullet) + "\u0009";
        }
        // A non-finite, zero or negative list indent falls back to 18 points.
        double indent = double.IsFinite(list.Indent) && list.Indent > 0 ? list.Indent : 18;
        text = marker + text;
        // The indent is added to any existing left indent, so a style indented 10 points ends up
        // at 28.
        style = style with { LeftIndent = style.LeftIndent + indent };
        return true;
    }

    /// <summary>Überträgt Verknüpfung, Anker, Darstellung und Umbruchwünsche des Blocks auf das Objekt.</summary>
    private static void StampMeta(LayoutObject target, Block block)
    {
        // Link, link target and anchor are assigned unconditionally, so a block without them sets
        // these to null on the object as well.
        target.LinkUrl = block.LinkUrl;
        target.LinkTarget = block.LinkTargetName;
        target.Anchor = block.AnchorName;
        // A name set on the block wins, and otherwise a name already on the object, such as a
        // generated heading name, is kept.
        target.CrossReferenceName = block.CrossReferenceName ?? target.CrossReferenceName;
        // Opacity 1 is the block default, so it is not forwarded and the object keeps its own
        // value.
        if (block.BlockOpacity != 1d)
            target.Opacity = block.BlockOpacity;
        if (block.BlockBlendMode != null)
            target.BlendMode = block.BlockBlendMode;
        foreach (IndexMarker marker in block.IndexMarkers)
            target.IndexMarkers.Add(marker);
        // KeepTogether can only be turned on here, never off, so a value set on the object itself
        // stays.
        if (block.BlockKeepTogether)
            target.KeepTogether = true;
        if (block.BlockAbstandDanach is { } after)
            target.AbstandDanach = after;
        // Break, minimum-lines and line-spacing wishes only apply to text frames. Other objects
        // ignore them.
        if (target is TextFrame frame)
        {
            if (block.BlockBreakBefore)
                frame.BreakBefore = true;
            if (block.BlockBreakAfter)
                frame.BreakAfter = true;
            if (block.BlockMinLinesTogether > 0)
                frame.MinLinesTogether = block.BlockMinLinesTogether;
            if (block.BlockLineSpacing != null)
                frame.LineSpacing = block.BlockLineSpacing;
        }
    }

    /// <summary>Schriftgröße und Abstand davor je Überschriftenebene.</summary>
    private static (double FontSize, double SpaceBefore) HeadingMetrics(int level)
    {
        (int size, int space) = level switch
        {
            1 => (18, 12),
            2 => (14, 10),
            3 => (12, 8),
            4 => (11, 7),
            5 => (10, 6),
            6 => (10, 5),
            7 => (9, 4),
            8 => (9, 3),
            _ => (9, 2),
        };
        // The integer pairs widen to doubles. Level 4, for example, gives an 11-point heading with
        // 7 points of space before it.
        return (size, space);
    }

    /// <summary>
    /// Maps heading levels to structure tags, and every value above 8 or below 1 becomes H9.
    /// </summary>
    private static StructureTag HeadingTag(int level) => level switch
    {
        1 => StructureTag.H1,
        2 => StructureTag.H2,
        3 => StructureTag.H3,
        4 => StructureTag.H4,
        5 => StructureTag.H5,
        6 => StructureTag.H6,
        7 => StructureTag.H7,
        8 => StructureTag.H8,
        _ => StructureTag.H9,
    };

    /// <summary>Inhalt der Blöcke als strukturierte Elemente.</summary>
    public IReadOnlyList<FlowContentItem> ExportContent()
    {
        // Blocks that export to null, such as spacers, are left out. Every other item takes its
        // link from the block, replacing whatever the item carried.
        var items = new List<FlowContentItem>();
        foreach (Block block in _blocks)
        {
            FlowContentItem? item = ExportBlock(block);
            if (item != null)
                items.Add(item with { LinkUrl = block.LinkUrl });
        }
        return items;
    }

    /// <summary>
    /// Maps each block kind to one content item. Unknown kinds become an unsupported item named
    /// after the block type, so nothing is silently lost.
    /// </summary>
    private FlowContentItem? ExportBlock(Block block)
    {
        switch (block)
        {
            case HeadingBlock heading:
                return new FlowHeadingItem(heading.Text, heading.Level);
            case StyledParagraphBlock styled:
                // Named-style paragraphs with an outline title export as headings, with levels
                // below 1 raised to 1.
                if (!string.IsNullOrEmpty(styled.OutlineTitle))
                    return new FlowHeadingItem(styled.OutlineTitle, styled.OutlineLevel < 1 ? 1 : styled.OutlineLevel);
                // Other named-style paragraphs export as one plain run at body size. Catalog
                // formatting is not resolved here.
                return new FlowParagraphItem([new FlowContentRun(styled.Text, false, false, false, null, _style.BodySize)]);
            case ParagraphBlock paragraph:
                return new FlowParagraphItem([ContentRun(paragraph.Text, paragraph.Style)]);
            case RunParagraphBlock runParagraph:
                // A run paragraph without runs exports as null and is dropped.
                return runParagraph.Runs.Count > 0 ? ExportRunParagraph(runParagraph) : null;
            case DropCapBlock dropCap:
                return new FlowParagraphItem([ContentRun(dropCap.Text, dropCap.Style)]);
            case CrossReferenceBlock reference:
                // Cross references always export with the unresolved placeholder, because no page
                // table is consulted here.
                return new FlowParagraphItem([ContentRun(reference.Prefix + Strings.UnresolvedCrossReference + reference.Suffix, reference.Style)]);
            case NoteBlock note:
                return new FlowParagraphItem([ContentRun(note.Text, note.Style)]);
            case ImageBlock image:
                return new FlowImageItem(image.Bytes, image.Width, image.Height);
            case TableBlock table:
                return ExportTable(table.Table);
            case BoxBlock box:
                return ExportBox(box.Box);
            case ObjektBlock objekt:
                return ExportObject(objekt.Object);
            case ListBlock list:
                return new FlowListItem(list.Items.ToList(), IsNumbered(list.Marker), list.StartNumber);
            case RahmenBlock rahmen:
                // A frame with a LaTeX formula exports as a formula item. Any other frame is
                // reported as unsupported under its kind name.
                if (rahmen.Rahmen.FormelLatex is { } latex)
                    return new FlowFormulaItem(latex);
                return new FlowUnsupportedItem(rahmen.Rahmen.Art);
            case PageBreakBlock or ParityPageBreakBlock:
                return new FlowPageBreakItem();
            // These blocks carry no exportable content.
            case SpacerBlock or ClearFloatsBlock or TableOfContentsBlock:
                return null;
            default:
                return new FlowUnsupportedItem(block.GetType().Name);
        }
    }

    private FlowContentItem ExportRunParagraph(RunParagraphBlock block)
    {
        IReadOnlyList<(int Number, string Text)>? footnotes = block.Footnotes;
        // A working copy of the footnotes is made so each number can be claimed by one run only,
        // while the original list stays on the item.
        List<(int Number, string Text)>? open = footnotes == null ? null : new(footnotes);
        var runs = new List<FlowContentRun>(block.Runs.Count);
        foreach (StyledRun run in block.Runs)
        {
            FlowContentRun item = ApplyRunAttributes(ContentRun(run.Text, run.Style ?? block.Style), run);
            // A run counts as a footnote mark when its trimmed text is an integer matching an open
            // footnote. With footnotes {1, 2} and runs "see", "1", "and", "1", only the first "1"
            // is tagged, because the number is removed once claimed.
            if (open != null && int.TryParse(run.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
            {
                int index = open.FindIndex(f => f.Number == number);
                if (index >= 0)
                {
                    item = item with { FootnoteNumber = number };
                    open.RemoveAt(index);
                }
            }
            runs.Add(item);
        }
        return new FlowParagraphItem(runs) { Footnotes = footnotes };
    }

    private static FlowContentRun ApplyRunAttributes(FlowContentRun item, StyledRun run)
    {
        // When the run has none of these attributes, the item is returned unchanged and no copy is
        // made.
        if (run.LinkUrl == null && run.LinkTarget == null && run.Anchor == null && run.Language == null
            && run.HighlightColor == null && run.CrossReferenceName == null)
            return item;
        return item with
        {
            RunLinkUrl = run.LinkUrl,
            LinkTarget = run.LinkTarget,
            Anchor = run.Anchor,
            Language = run.Language,
            HighlightColor = run.HighlightColor,
            CrossReferenceName = run.CrossReferenceName,
        };
    }

    private FlowContentRun ContentRun(string text, TextStyle? style)
    {
        // Without a style, the document body font and size are used.
        TextStyle effective = style ?? new TextStyle(_style.BodyFont, _style.BodySize, null, TextAlignment.Left, 0);
        // Bold and italic come from the standard font enum or from marker substrings in the font
        // name, so embedded fonts are classified by name. A non-positive font size falls back to
        // the body size.
        return new FlowContentRun(text,
            IsBold(effective.Font) || FontNameContains(effective.FontName, Strings.BoldFontMarker),
            IsItalic(effective.Font) || FontNameContains(effective.FontName, Strings.ItalicFontMarker)
                || FontNameContains(effective.FontName, Strings.ObliqueFontMarker),
            effective.Underline, effective.Color, effective.FontSize > 0 ? effective.FontSize : _style.BodySize)
        {
            Strikethrough = effective.LineThrough,
            Rise = effective.Rise,
            FontName = effective.FontName,
        };
    }

    /// <summary>
    /// The match ignores case, and a null name never matches.
    /// </summary>
    private static bool FontNameContains(string? name, string part)
        => name != null && name.Contains(part, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the bold standard faces count as bold. Every other standard font is treated as regular.
    /// </summary>
    private static bool IsBold(StandardFont font) => font switch
    {
        StandardFont.HelveticaBold or StandardFont.HelveticaBoldOblique
            or StandardFont.TimesBold or StandardFont.TimesBoldItalic
            or StandardFont.CourierBold or StandardFont.CourierBoldOblique => true,
        _ => false,
    };

    /// <summary>
    /// Oblique and italic standard faces, including the bold ones, count as italic.
    /// </summary>
    private static bool IsItalic(StandardFont font) => font switch
    {
        StandardFont.HelveticaOblique or StandardFont.HelveticaBoldOblique
            or StandardFont.TimesItalic or StandardFont.TimesBoldItalic
            or StandardFont.CourierOblique or StandardFont.CourierBoldOblique => true,
        _ => false,
    };

    /// <summary>
    /// Lettered and Roman markers count as numbered as well as decimal. All other markers export as
    /// unnumbered lists.
    /// </summary>
    private static bool IsNumbered(ListMarker marker) => marker is ListMarker.Decimal
        or ListMarker.LowerAlpha or ListMarker.UpperAlpha or ListMarker.LowerRoman or ListMarker.UpperRoman;

    /// <summary>
    /// Every grid position is exported, including cells covered by merges. The merge regions and
    /// header row count are passed along separately.
    /// </summary>
    private FlowTableItem ExportTable(TableFrame table)
    {
        int columns = table.ColumnWidths.Count;
        var cells = new List<FlowTableCellItem>();
        for (int row = 0; row < table.RowCount; row++)
        {
            for (int column = 0; column < columns; column++)
                cells.Add(new FlowTableCellItem(row, column, ExportCell(table.Cell(row, column))));
        }
        return new FlowTableItem(table.RowCount, columns, cells, table.GetMergeRegions(), table.HeaderRowCount);
    }

    /// <summary>
    /// Only text frames in a cell contribute runs. Images and other objects inside cells are
    /// skipped.
    /// </summary>
    private IReadOnlyList<FlowContentRun> ExportCell(TableCell cell)
    {
        var runs = new List<FlowContentRun>();
        foreach (LayoutObject obj in cell.Objects)
        {
            if (obj is TextFrame frame)
                CollectFrameRuns(frame, runs);
        }
        return runs;
    }

    private void CollectFrameRuns(TextFrame frame, List<FlowContentRun> runs)
    {
        // Styled runs take precedence over plain text. Each run falls back to the frame's style,
        // and a frame with neither adds nothing.
        if (frame.Runs.Count > 0)
        {
            foreach (StyledRun run in frame.Runs)
                runs.Add(ContentRun(run.Text, run.Style ?? frame.Style));
        }
        else if (frame.Text.Length > 0)
        {
            runs.Add(ContentRun(frame.Text, frame.Style));
        }
    }

    /// <summary>
    /// Runs from all nested text frames are joined into one paragraph. A box without text exports
    /// as null.
    /// </summary>
    private FlowContentItem? ExportBox(BoxFrame box)
    {
        var runs = new List<FlowContentRun>();
        foreach (LayoutObject item in box.Items)
            CollectObjectRuns(item, runs);
        if (runs.Count <= 0)
            return null;
        return new FlowParagraphItem(runs);
    }

    /// <summary>
    /// Recursion follows nested boxes only. Other object types inside a box are ignored.
    /// </summary>
    private void CollectObjectRuns(LayoutObject obj, List<FlowContentRun> runs)
    {
        if (obj is TextFrame frame)
        {
            CollectFrameRuns(frame, runs);
            return;
        }
        if (obj is BoxFrame box)
        {
            foreach (LayoutObject item in box.Items)
                CollectObjectRuns(item, runs);
        }
    }

    /// <summary>
    /// The object's own type decides the export. Images lose their size, which is reported as 0 ×
    /// 0.
    /// </summary>
    private FlowContentItem? ExportObject(LayoutObject obj)
    {
        switch (obj)
        {
            case TextFrame text:
                return ExportTextFrame(text);
            case TableFrame table:
                return ExportTable(table);
            case ImageFrame image:
                return new FlowImageItem(image.ImageBytes, 0, 0);
            case ListFrame list:
                return LayoutContentExport.TranslateList(list);
            case BoxFrame box:
                return ExportBox(box);
            default:
                return new FlowUnsupportedItem(obj.GetType().Name);
        }
    }

    /// <summary>
    /// Text frames that yield no runs export as null and are dropped by ExportContent.
    /// </summary>
    private FlowContentItem? ExportTextFrame(TextFrame frame)
    {
        var runs = new List<FlowContentRun>();
        CollectFrameRuns(frame, runs);
        if (runs.Count <= 0)
            return null;
        return new FlowParagraphItem(runs);
    }

    /// <summary>
    /// Basis aller Blöcke des Flusses mit den blockweiten Einstellungen.
    /// </summary>
    public abstract record Block
    {
        /// <summary>
        /// Externe Verknüpfung des Blocks.
        /// </summary>
        public string? LinkUrl { get; set; }

        /// <summary>Ziel einer internen Verknüpfung.</summary>
        public string? LinkTargetName { get; set; }

        /// <summary>
        /// Name eines Ankers auf dem Block.
        /// </summary>
        public string? AnchorName { get; set; }

        /// <summary>
        /// Name, unter dem Querverweise den Block finden.
        /// </summary>
        public string? CrossReferenceName { get; set; }

        /// <summary>
        /// Deckkraft des Blocks.
        /// </summary>
        public double BlockOpacity { get; set; } = 1d;

        /// <summary>PDF-Füllmethode des Blocks.</summary>
        public string? BlockBlendMode { get; set; }

        /// <summary>
        /// Registereinträge am Block.
        /// </summary>
        public List<IndexMarker> IndexMarkers { get; } = [];

        /// <summary>
        /// Block nicht über einen Umbruch teilen.
        /// </summary>
        public bool BlockKeepTogether { get; set; }

        /// <summary>
        /// Umbruch vor dem Block.
        /// </summary>
        public bool BlockBreakBefore { get; set; }

        /// <summary>
        /// Abstand nach dem Block.
        /// </summary>
        public double? BlockAbstandDanach { get; set; }

        /// <summary>
        /// Umbruch nach dem Block.
        /// </summary>
        public bool BlockBreakAfter { get; set; }

        /// <summary>
        /// Mindestzeilenzahl des Blocks je Seite; 0 ohne.
        /// </summary>
        public int BlockMinLinesTogether { get; set; }

        /// <summary>
        /// Abweichender Zeilenabstand des Blocks.
        /// </summary>
        public LineSpacing? BlockLineSpacing { get; set; }
    }

    /// <summary>
    /// Seitenumbruch.
    /// </summary>
    public sealed record PageBreakBlock : Block;
}
