using System.Globalization;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Imaging;
using AlnoTo.Text.Hyphenation;

namespace AlnoTo.Layout;
/// <summary>
/// Fließender Dokumentaufbau: sammelt Blöcke (Überschriften, Absätze, Bilder, Tabellen …) und setzt sie
/// zu einem <see cref="LayoutDocument"/> zusammen.
/// </summary>
public sealed class FlowDocument
{
    private const int MinHeadingLevel = 1;
    private const int MaxHeadingLevel = 9;

    public readonly PageSize _pageSize;
    public readonly DocumentStyle _style;
    /// <summary>
    /// Gesetzt, wenn ein Gesamt-Layout alle Querverweise auflöst – liefert für den
    /// Zielnamen die Seite (0-basiert), auf der einer seiner Abschnitte landet.
    /// </summary>
    public IReadOnlyDictionary<string, int> _crossReferencePages;
    /// <summary>
    /// Gesetzt, wenn ein Inhaltsverzeichnis-Abschnitt seine Seitenzahlen nachschlägt: Überschriftentext
    /// → Startseite (0-basiert).
    /// </summary>
    public IReadOnlyDictionary<string, int> _tocPages;
    /// <summary>
    /// Maximalzahl der Umlaufversuche, bis Querverweise und Inhaltsverzeichnis stabil sind.
    /// </summary>
    public const int MaxCrossReferencePasses = 5;
    /// <summary>Zeichnet die Kopfzeile je Seite (Zeichenfläche, Seitenindex, Seitenzahl).</summary>
    public Action<IZeichenflaeche, int, int> _headerDraw;
    /// <summary>Fußzeile — siehe Kopfzeile.</summary>
    public Action<IZeichenflaeche, int, int> _footerDraw;
    /// <summary>
    /// Die Schriftbibliothek für den aufgebauten <see cref="LayoutDocument"/> (siehe <see cref="UseFonts"/>).
    /// </summary>
    public FontLibrary _fontLibrary;
    /// <summary>
    /// Die Dokumentsprache für die Auszeichnung — von <see cref="EnableTagging"/> gesetzt und an den
    /// aufgebauten <see cref="LayoutDocument"/> weitergegeben.
    /// </summary>
    public string _taggingLanguage;
    /// <summary>
    /// Der Formatkatalog, den <see cref="Paragraph(string, string, StyleOverride)"/> nachschlägt — mit
    /// <see cref="UseStyles"/> gesetzt.
    /// </summary>
    public StyleCatalog _styles;
    /// <summary>
    /// Der Trennmuster-Generator für diesen Typsatz — wie <see cref="LayoutDocument.Hyphenator"/>.
    /// </summary>
    public Hyphenator _hyphenator;
    /// <summary>
    /// Die Trennsprache, wie bei <see cref="LayoutDocument.HyphenationLanguage"/>.
    /// </summary>
    public string _hyphenationLanguage;
    /// <summary>Zeilennummern am Text — siehe <see cref="LineNumbers"/>.</summary>
    public LineNumberOptions _lineNumbering;
    /// <summary>Mindestzahl zusammenhaltender Zeilen — siehe <see cref="WidowOrphanControl"/>.</summary>
    public int _minLinesTogether;

    private string _lastStyleName;

    /// <summary>
    /// Zweiseitendruck für diesen Typsatz, über <see cref="MirrorMargins"/> gesetzt.
    /// </summary>
    public bool _mirrorMargins;

    /// <summary>
    /// Der laufende Präfix der Zielnamen für die automatisch erzeugten
    /// Inhaltsverzeichnis-Sprungziele (nur während <see cref="ToLayoutDocument"/> gesetzt).
    /// </summary>
    private string _liveTocPrefix;

    /// <summary>
    /// Der zuletzt aufgebaute <see cref="LayoutDocument"/>, gesetzt in <see cref="BuildDocument"/>.
    /// </summary>
    private LayoutDocument _lastBuilt;

    /// <summary>
    /// Gliedert jede Seite in gleich breite Textspalten (Standard 12 pt Zwischenraum) statt einer
    /// einzelnen Textspalte — der Fluss füllt die einzelnen Spalten nacheinander, sein Grundtyp wechselt
    /// von <see cref="FlowRegion"/> auf <see cref="MultiColumnRegion"/>. Eine Anordnungseinstellung, nicht
    /// in <see cref="DocumentStyle"/>; <c>count = 1</c> (Standard) ändert nichts am bisherigen Verhalten.
    /// </summary>
    public FlowDocument Columns(int count, double gutter = 12d, ColumnFill fill = ColumnFill.Balance)
    {
        // A count below 1 or a negative gutter throws. With count 1, Region() keeps opening plain
        // flow regions.
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 1);
        ArgumentOutOfRangeException.ThrowIfNegative(gutter);
        _columnCount = count;
        _columnGutter = gutter;
        _columnFill = fill;
        return this;
    }

    public readonly List<Block> _blocks = [];

    /// <summary>
    /// Die beim letzten Aufbau gemeldeten Formatabweichungen (siehe <see cref="StyleOverrides"/>).
    /// </summary>
    private readonly List<StyleOverrideReport> _styleReports = [];

    // ---- erweiterter Satzspiegel (Spaltensatz) ----------------------------

    /// <summary>Anzahl der Textspalten je Seite (≥ 1) — wie <see cref="LayoutDocument.ColumnCount"/>.</summary>
    public int _columnCount = 1;

    /// <summary>Abstand zwischen zwei benachbarten Spalten in Punkten (≥ 0) — wie <see cref="LayoutDocument.ColumnGutter"/>.</summary>
    public double _columnGutter = 12;

    /// <summary>Wie der Fluss auf die Spalten verteilt wird — wie <see cref="LayoutDocument.ColumnFill"/>.</summary>
    public ColumnFill _columnFill = ColumnFill.Balance;

    /// <summary>
    /// Wie weit die Druckfarbe über die Seitenkante hinaus in den Anschnitt reicht (wie
    /// <see cref="LayoutDocument.DefaultBleed"/>, Voreinstellung <see cref="PageBleed.None"/>).
    /// </summary>
    public PageBleed DefaultBleed { get; set; } = PageBleed.None;

    /// <summary>
    /// Die Montagefläche um den Seiteninhalt her (wie <see cref="LayoutDocument.DefaultPasteboard"/>),
    /// siehe <see cref="DefaultBleed"/>.
    /// </summary>
    public PageBleed DefaultPasteboard { get; set; } = PageBleed.None;

    /// <summary>
    /// Druckermarken, wie <see cref="LayoutDocument.PrinterMarks"/>.
    /// </summary>
    public PrinterMarks PrinterMarks { get; set; }

    /// <summary>
    /// Die Musterseiten dieses Typsatzes — werden beim Aufbau in jedes neue
    /// <see cref="LayoutDocument"/> weitergereicht.
    /// </summary>
    private readonly List<MasterPage> _masterPages = [];

    /// <summary>
    /// Die angelegten Musterseiten in Anlagereihenfolge (wie <see cref="LayoutDocument.MasterPages"/>).
    /// </summary>
    public IReadOnlyList<MasterPage> MasterPages => _masterPages;

    /// <summary>Name der Standard-Musterseite des aufgebauten Dokuments.</summary>
    public string MasterPageName { get; set; }

    /// <summary>Legt eine neue, leere Musterseite mit eindeutigem Namen an.</summary>
    public MasterPage AddMasterPage(string name, PageSize size)
    {
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("Musterseiten-Name darf nicht leer sein.", nameof(name));
        }
        // Names are unique under ordinal comparison, so "A" and "a" are different pages.
        if (_masterPages.Exists(m => string.Equals(m.Name, name, StringComparison.Ordinal)))
        {
            throw new ArgumentException("Es gibt bereits eine Musterseite namens '" + name + "'.", nameof(name));
        }
        MasterPage masterPage = new(name, size, false);
        _masterPages.Add(masterPage);
        return masterPage;
    }

    /// <summary>Umschlag des Dokuments (siehe <see cref="LayoutDocument.AddCover"/>).</summary>
    public CoverLayout Cover { get; set; }

    /// <summary>Rill- bzw. Falzlinie des Umschlags.</summary>
    public DieLine CoverCrease { get; set; }

    /// <summary>
    /// Die Definitionslinien dieses Typsatzes (siehe <see cref="DieLineShape"/>) — werden beim Aufbau
    /// an den <see cref="LayoutDocument"/> weitergereicht.
    /// </summary>
    public IList<DieLineShape> DieLines { get; } = [];

    /// <summary>
    /// Aufrufe, die beim Aufbau am frisch angelegten <see cref="LayoutDocument"/> nachgeholt werden
    /// (z. B. <see cref="AddOutline"/>, <see cref="AddPageLabelRange"/>).
    /// </summary>
    public readonly List<Action<LayoutDocument>> _deferredDocumentCalls = [];

    /// <summary>Absolut auf der Seite platzierte Objekte (siehe <see cref="AbsoluteObject"/>).</summary>
    private readonly List<(LayoutObject obj, double? left, double? top, double? right, double? bottom, double width, bool everyPage, int zIndex)> _absoluteBlocks = [];

    public FlowDocument(PageSize pageSize, DocumentStyle? style = null)
    {
        _pageSize = pageSize;
        _style = style ?? new DocumentStyle(56, 56, 56, 56, StandardFont.Helvetica, 11, 0, 6);
    }

    /// <summary>
    /// Page width minus both margins, never below 0: 595 − 56 − 56 = 483.
    /// </summary>
    public double ContentWidth => Math.Max(0, _pageSize.WidthPoints - _style.MarginLeft - _style.MarginRight);

    /// <summary>Unterer Seitenrand in Punkten.</summary>
    public double MarginBottom => _style.MarginBottom;

    /// <summary>Höhe des Satzspiegels in Punkten.</summary>
    public double ContentHeight => Math.Max(0, _pageSize.HeightPoints - _style.MarginTop - _style.MarginBottom);

    /// <summary>
    /// Die Seitendrehung, wie <see cref="LayoutDocument.DefaultPageRotation"/>.
    /// </summary>
    public int PageRotation { get; set; }

    /// <summary>
    /// Buchtitel, Autor und Gegenstand — werden beim Aufbau an <see cref="LayoutDocument.Title"/> usw.
    /// weitergegeben.
    /// </summary>
    public string Title { get; set; }

    /// <inheritdoc cref="Title"/>
    public string Author { get; set; }

    /// <inheritdoc cref="Title"/>
    public string Subject { get; set; }

    /// <inheritdoc cref="Title"/>
    public string Creator { get; set; }

    /// <inheritdoc cref="LayoutDocument.Keywords"/>
    public string Keywords { get; set; }

    /// <inheritdoc cref="LayoutDocument.Modified"/>
    public DateTimeOffset? Modified { get; set; }

    /// <summary>
    /// Beschriftet Seitenbereiche mit einer eigenen Nummerierung (Titelbereich
    /// römisch, dann Zahlen ab 1, …). Wie <see cref="LayoutDocument.AddPageLabelRange"/>,
    /// beim Aufbau am <see cref="LayoutDocument"/> angewendet.
    /// </summary>
    public FlowDocument AddPageLabelRange(int startPageIndex, PageLabelStyle style,
        string? prefix = null, int startNumber = 1)
    {
        // The arguments are captured now and applied to each document built later.
        _deferredDocumentCalls.Add(document =>
            document.AddPageLabelRange(startPageIndex, style, prefix, startNumber));
        return this;
    }

    /// <summary>
    /// Erzeugt eine Lesezeichenleiste für das Ergebnisdokument (wie
    /// <see cref="LayoutDocument.GenerateOutline"/>).
    /// </summary>
    public bool GenerateOutline { get; set; }

    /// <summary>
    /// Fügt einen Gliederungseintrag der obersten Ebene hinzu; er wird beim Aufbau am
    /// <see cref="LayoutDocument"/> angelegt. Nicht endliche Koordinaten werden als 0 übernommen.
    /// Untereinträge lassen sich danach über <see cref="OutlineItem.AddChild"/> ergänzen.
    /// </summary>
    public OutlineItem AddOutline(string title, int pageIndex, double x = 0, double y = 0)
    {
        if (string.IsNullOrEmpty(title))
        {
            throw new ArgumentException("Titel darf nicht leer sein.", nameof(title));
        }
        // The item is returned before the document exists, so children added to it before building
        // are included. Every build attaches this same instance.
        OutlineItem item = new OutlineItem(title, pageIndex,
            double.IsFinite(x) ? x : 0,
            double.IsFinite(y) ? y : 0);
        _deferredDocumentCalls.Add(document => document.AddOutlineRoot(item));
        return item;
    }

    /// <summary>
    /// Die Schriftbibliothek für den aufgebauten Typsatz — siehe <see cref="LayoutDocument.UseFonts"/>.
    /// </summary>
    /// <returns>dieser FlowDocument (für verkettete Aufrufe).</returns>
    public FlowDocument UseFonts(FontLibrary library)
    {
        ArgumentNullException.ThrowIfNull(library);
        _fontLibrary = library;
        return this;
    }

    /// <summary>
    /// Schaltet die Auszeichnung mit der angegebenen Dokumentsprache ein; siehe
    /// <see cref="LayoutDocument.EnableTagging"/>.
    /// </summary>
    /// <returns>dieser FlowDocument (für verkettete Aufrufe).</returns>
    public FlowDocument EnableTagging(string language)
    {
        if (string.IsNullOrEmpty(language))
        {
            throw new ArgumentException("Sprachcode darf nicht leer sein.", nameof(language));
        }
        _taggingLanguage = language;
        return this;
    }

    /// <summary>Überschrift der angegebenen Ebene (1 = größte).</summary>
    public FlowDocument Heading(string text, int level = 1)
    {
        return Heading(text, level, null);
    }

    /// <summary>
    /// Überschrift mit eigenem <see cref="TextStyle"/>; ohne Schriftgröße im Stil gilt die Größe der Ebene.
    /// Die Ebene wird auf 1..9 begrenzt.
    /// </summary>
    public FlowDocument Heading(string text, int level, TextStyle? style)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Levels outside 1 to 9 are clamped: 0 becomes 1, 12 becomes 9.
        _blocks.Add(new HeadingBlock(text, Math.Clamp(level, MinHeadingLevel, MaxHeadingLevel), Style: style));
        return this;
    }

    /// <summary>
    /// Markiert den zuletzt aufgezeichneten Block (Überschrift, Absatz oder Bild) so, dass er mit dem
    /// folgenden Block auf derselben Seite bleibt.
    /// </summary>
    public void MarkLastBlockKeepWithNext()
    {
        if (_blocks.Count == 0) { return; }
        // A with-copy replaces the last entry and carries over the settable Block properties, such
        // as links and index markers. Formatted paragraphs, tables and other block types stay
        // unchanged without an error.
        _blocks[^1] = _blocks[^1] switch
        {
            HeadingBlock h => h with { KeepWithNext = true },
            ParagraphBlock p => p with { KeepWithNext = true },
            RunParagraphBlock r => r with { KeepWithNext = true },
            ImageBlock i => i with { KeepWithNext = true },
            var other => other,
        };
    }

    /// <summary>
    /// Ordnet dem zuletzt aufgezeichneten Absatz aus Läufen eine Formatvorlage zu.
    /// </summary>
    public void MarkLastBlockStyleName(string styleName)
    {
        // Only run paragraphs take a style name. An empty name, or any other last block, is
        // ignored.
        if (_blocks.Count > 0 && _blocks[^1] is RunParagraphBlock run && !string.IsNullOrEmpty(styleName))
        {
            _blocks[^1] = run with { StyleName = styleName };
        }
    }

    /// <summary>
    /// Der an diesem Typsatz gesetzte Formatkatalog (siehe <see cref="UseStyles"/>), sonst <see langword="null"/>.
    /// </summary>
    public StyleCatalog? StyleCatalogInUse => _styles;

    /// <summary>
    /// Schaltet die Silbentrennung für den zuletzt aufgezeichneten Absatz ein oder aus, optional mit
    /// eigener Trennsprache.
    /// </summary>
    public FlowDocument ParagraphHyphenation(bool enabled, string? language = null)
    {
        if (_blocks.Count == 0) { return this; }
        // Only plain and run paragraphs take the setting. A null language clears a previous
        // per-paragraph language.
        _blocks[^1] = _blocks[^1] switch
        {
            ParagraphBlock p => p with { Hyphenate = enabled, HyphenLanguage = language },
            RunParagraphBlock r => r with { Hyphenate = enabled, HyphenLanguage = language },
            var other => other,
        };
        return this;
    }

    /// <summary>Verkettet den letzten Block mit dem folgenden.</summary>
    public FlowDocument KeepWithNext()
    {
        MarkLastBlockKeepWithNext();
        return this;
    }

    /// <summary>Hält den zuletzt aufgezeichneten Block beim Seitenumbruch zusammen.</summary>
    public FlowDocument KeepTogether()
    {
        // LastBlock throws when nothing has been recorded yet.
        LastBlock().BlockKeepTogether = true;
        return this;
    }

    /// <summary>Erzwingt vor dem zuletzt aufgezeichneten Block einen Seitenumbruch.</summary>
    public FlowDocument BreakBefore()
    {
        LastBlock().BlockBreakBefore = true;
        return this;
    }

    /// <summary>
    /// Setzt den Abstand nach dem zuletzt aufgezeichneten Block auf <paramref name="punkte"/>
    /// (negative Werte werden als 0 übernommen).
    /// </summary>
    public FlowDocument AbstandDanach(double punkte)
    {
        // Unlike the other modifiers, this one does nothing when no block exists.
        if (_blocks.Count > 0)
        {
            _blocks[^1].BlockAbstandDanach = Math.Max(0, punkte);
        }
        return this;
    }

    /// <summary>Erzwingt nach dem zuletzt aufgezeichneten Block einen Seitenumbruch.</summary>
    public FlowDocument BreakAfter()
    {
        LastBlock().BlockBreakAfter = true;
        return this;
    }

    /// <summary>
    /// Mindestzahl zusammenhaltender Zeilen an Seitenanfang/-ende für den
    /// zuletzt aufgezeichneten Absatz (mindestens 1).
    /// </summary>
    public FlowDocument ParagraphWidowOrphan(int minLines)
    {
        // Values of 1 or less are stored as 1.
        LastBlock().BlockMinLinesTogether = minLines > 1 ? minLines : 1;
        return this;
    }

    /// <summary>Setzt den Zeilenabstand für den zuletzt aufgezeichneten Textblock (siehe <see cref="TextFrame.LineSpacing"/>).</summary>
    public FlowDocument ParagraphLineSpacing(LineSpacingRule rule, double value)
    {
        // Single spacing is stored as null, so the frame keeps its own default spacing.
        LastBlock().BlockLineSpacing = rule == LineSpacingRule.Auto
            ? null
            : new LineSpacing(rule, value);
        return this;
    }

    /// <summary>Absatz im Grundformat oder mit <paramref name="style"/>. Bricht nach der Satzbreite um (siehe <see cref="TextFrame"/>).</summary>
    public FlowDocument Paragraph(string text, TextStyle? style = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        _blocks.Add(new ParagraphBlock(text, style));
        return this;
    }

    /// <summary>
    /// Trenngenerator für die automatische Silbentrennung. <see langword="null"/> hebt einen zuvor
    /// gesetzten Generator wieder auf.
    /// </summary>
    public FlowDocument Hyphenate(Hyphenator? hyphenator)
    {
        _hyphenator = hyphenator;
        return this;
    }

    /// <summary>
    /// Setzt den mitgelieferten Trenngenerator für die angegebene Sprache samt Trennsprache; gibt es
    /// für die Sprache keinen, bleibt alles unverändert.
    /// </summary>
    public FlowDocument HyphenateLanguage(string language)
    {
        // An unknown language leaves hyphenator and language as they were, without an error.
        Hyphenator? generator = BundledHyphenationPatterns.ForLanguage(language);
        if (generator is not null)
        {
            _hyphenator = generator;
            _hyphenationLanguage = language;
        }
        return this;
    }

    /// <summary>
    /// Trennt die Texte der einzelnen Läufe nach der wirksamen Trenneinstellung (Typsatz, Absatz,
    /// Lauf); eingebettete Objekte bleiben unverändert.
    /// </summary>
    private IReadOnlyList<StyledRun> HyphenateRuns(IReadOnlyList<StyledRun> runs, bool? enabled = null, string? language = null)
    {
        HyphenationSetting frameSetting = new HyphenationSetting(null, _hyphenationLanguage)
            .Override(new HyphenationSetting(enabled, language));

        bool anyRunSetting = false;
        for (int i = 0; i < runs.Count; i++)
        {
            if (runs[i].Hyphenate is not null || !string.IsNullOrWhiteSpace(runs[i].HyphenationLanguage))
            {
                anyRunSetting = true;
                break;
            }
        }

        Hyphenator? frameHyphenator = HyphenationResolver.Resolve(frameSetting, _hyphenator);
        if (frameHyphenator is null && !anyRunSetting)
        {
            return runs;
        }

        StyledRun[] resolved = new StyledRun[runs.Count];
        for (int i = 0; i < runs.Count; i++)
        {
            StyledRun r = runs[i];
            if (r.Inline is not null)
            {
                resolved[i] = r;
                continue;
            }
            Hyphenator? effective = anyRunSetting
                ? HyphenationResolver.Resolve(frameSetting.Override(new HyphenationSetting(r.Hyphenate, r.HyphenationLanguage)), _hyphenator)
                : frameHyphenator;
            resolved[i] = effective is null ? r : r with { Text = effective.HyphenateText(r.Text, '\u00AD') };
        }
        return resolved;
    }

    private Hyphenator? HyphenatorFor(bool? enabled, string? language)
    {
        return HyphenationResolver.Resolve(enabled, language, _hyphenator, _hyphenationLanguage, null);
    }

    /// <summary>Absatz aus mehreren, je einzeln formatierten Läufen.</summary>
    public FlowDocument Paragraph(IReadOnlyList<StyledRun> runs, TextStyle? style = null)
    {
        ArgumentNullException.ThrowIfNull(runs);
        _blocks.Add(new RunParagraphBlock(runs, style));
        return this;
    }

    /// <summary>Absatz aus Läufen mit zugehörigen Fußnoten (Nummer, Text).</summary>
    public FlowDocument ParagraphWithFootnotes(IReadOnlyList<StyledRun> runs,
        IReadOnlyList<(int number, string text)> footnotes, TextStyle? style = null)
    {
        ArgumentNullException.ThrowIfNull(runs);
        ArgumentNullException.ThrowIfNull(footnotes);
        _blocks.Add(new RunParagraphBlock(runs, style, Footnotes: footnotes));
        return this;
    }

    /// <summary>Absatz mit Initialbuchstaben.</summary>
    public FlowDocument DropCapParagraph(string text, DropCap cap, TextStyle? style = null,
        IReadOnlyList<double>? initialColor = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        _blocks.Add(new DropCapParagraphBlock(text, cap, style, initialColor));
        return this;
    }

    /// <summary>Setzt den Formatkatalog für benannte Absatzformate.</summary>
    public FlowDocument UseStyles(StyleCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        _styles = catalog;
        return this;
    }

    /// <summary>Absatz im benannten Absatzformat, optional mit lokaler Abweichung.</summary>
    public FlowDocument Paragraph(string text, string styleName, StyleOverride? localOverride = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(styleName);
        _blocks.Add(new StyledParagraphBlock(text, styleName, localOverride, null, StructureTag.P));
        _lastStyleName = styleName;
        return this;
    }

    /// <summary>Überschrift im benannten Absatzformat; erscheint in Gliederung und Inhaltsverzeichnis.</summary>
    public FlowDocument Heading(string text, int level, string styleName, StyleOverride? localOverride = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(styleName);
        // The clamped level drives the structure tag and the outline level alike.
        int clamped = Math.Clamp(level, MinHeadingLevel, MaxHeadingLevel);
        _blocks.Add(new StyledParagraphBlock(text, styleName, localOverride, null, HeadingTag(clamped))
        {
            OutlineTitle = text,
            OutlineLevel = clamped,
        });
        _lastStyleName = styleName;
        return this;
    }

    /// <summary>Absatz aus Läufen im benannten Absatzformat.</summary>
    public FlowDocument Paragraph(IReadOnlyList<StyledRunSpec> runs, string styleName, StyleOverride? localOverride = null)
    {
        ArgumentNullException.ThrowIfNull(runs);
        ArgumentNullException.ThrowIfNull(styleName);
        // The runs are copied, so later changes to the caller's list do not reach the block. A
        // null run throws. The block's text is all run texts joined together.
        List<StyledRunSpec> copy = new(runs.Count);
        foreach (StyledRunSpec run in runs)
        {
            copy.Add(run ?? throw new ArgumentNullException(nameof(runs), "Ein Lauf ist null."));
        }
        _blocks.Add(new StyledParagraphBlock(string.Concat(copy.Select(r => r.Text)), styleName, localOverride, copy, StructureTag.P));
        _lastStyleName = styleName;
        return this;
    }

    /// <summary>Absatz im Folgeformat des zuletzt verwendeten Absatzformats.</summary>
    public FlowDocument NextParagraph(string text, StyleOverride? localOverride = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The catalog's follow-on style is used. Without a catalog, or without a follow-on, the
        // last style name is used again.
        string styleName = _styles?.NextStyleOf(_lastStyleName) ?? _lastStyleName;
        _blocks.Add(new StyledParagraphBlock(text, styleName, localOverride, null, StructureTag.P));
        _lastStyleName = styleName;
        return this;
    }

    /// <summary>Die beim letzten Aufbau angewendeten Formatabweichungen.</summary>
    public IReadOnlyList<StyleOverrideReport> StyleOverrides => _styleReports;

    /// <summary>Vertikaler Leerraum.</summary>
    public FlowDocument Spacer(double height)
    {
        _blocks.Add(new SpacerBlock(height));
        return this;
    }

    /// <summary>Seitenumbruch.</summary>
    public FlowDocument PageBreak()
    {
        _blocks.Add(new PageBreakBlock());
        return this;
    }

    /// <summary>Seitenumbruch auf eine Seite der angegebenen Parität.</summary>
    public FlowDocument PageBreak(PageParity parity)
    {
        _blocks.Add(new ParityBreakBlock(parity));
        return this;
    }

    public FlowDocument PageBreakToRightPage()
    {
        return PageBreak(PageParity.Odd);
    }

    public FlowDocument PageBreakToLeftPage()
    {
        return PageBreak(PageParity.Even);
    }

    /// <summary>Bild im Fluss.</summary>
    public FlowDocument Image(ReadOnlyMemory<byte> imageBytes, double width, double height,
        ImageFit fit = ImageFit.Contain, string? altText = null, string? sourcePath = null)
    {
        if (imageBytes.IsEmpty)
        {
            throw new ArgumentException("Bilddaten sind leer.", nameof(imageBytes));
        }
        _blocks.Add(new ImageBlock(imageBytes, width, height, fit, altText, sourcePath));
        return this;
    }

    /// <summary>Frei positioniertes Bild, das vom Text umflossen wird.</summary>
    public FlowDocument FloatingImage(ReadOnlyMemory<byte> imageBytes, double x, double y, double width, double height,
        Action<TextWrapSettings>? wrap = null, ImageFit fit = ImageFit.Contain, int pageOffset = 0,
        string? altText = null, string? sourcePath = null)
    {
        if (imageBytes.IsEmpty)
        {
            throw new ArgumentException("Bilddaten sind leer.", nameof(imageBytes));
        }
        ArgumentOutOfRangeException.ThrowIfNegative(pageOffset);
        _blocks.Add(new FloatingImageBlock(imageBytes, x, y, width, height, fit, wrap, pageOffset, altText, sourcePath));
        return this;
    }

    /// <summary>Erweiterungsrahmen, dessen Objekt erst beim Aufbau erzeugt wird.</summary>
    public FlowDocument Rahmen(ErweiterungsRahmen rahmen)
    {
        ArgumentNullException.ThrowIfNull(rahmen);
        _blocks.Add(new RahmenBlock(rahmen));
        return this;
    }

    public FlowDocument Table(TableFrame table)
    {
        ArgumentNullException.ThrowIfNull(table);
        _blocks.Add(new TableBlock(table));
        return this;
    }

    public FlowDocument Box(BoxFrame box)
    {
        ArgumentNullException.ThrowIfNull(box);
        _blocks.Add(new BoxBlock(box));
        return this;
    }

    public FlowDocument Flex(FlexFrame flex)
    {
        ArgumentNullException.ThrowIfNull(flex);
        _blocks.Add(new LayoutObjectBlock(flex));
        return this;
    }

    public FlowDocument Grid(GridFrame grid)
    {
        ArgumentNullException.ThrowIfNull(grid);
        _blocks.Add(new LayoutObjectBlock(grid));
        return this;
    }

    public FlowDocument Object(LayoutObject obj)
    {
        ArgumentNullException.ThrowIfNull(obj);
        _blocks.Add(new LayoutObjectBlock(obj));
        return this;
    }

    /// <summary>Fertig aufgebaute Liste; ohne Strukturrolle erhält sie <see cref="StructureTag.L"/>.</summary>
    public FlowDocument List(ListFrame list)
    {
        ArgumentNullException.ThrowIfNull(list);
        // A role the caller already set is kept.
        if (list.StructureRole is null)
        {
            list.StructureRole = StructureTag.L;
        }
        return Object(list);
    }

    /// <summary>Objekt, das an der angegebenen Seite vom Text umflossen wird.</summary>
    public FlowDocument FloatObject(LayoutObject obj, FloatSide side)
    {
        ArgumentNullException.ThrowIfNull(obj);
        obj.Float = side;
        _blocks.Add(new LayoutObjectBlock(obj));
        return this;
    }

    /// <summary>Objekt, das relativ zu seinem Anker im Fluss platziert wird.</summary>
    public FlowDocument AnchoredObject(LayoutObject obj, AnchoredPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(obj);
        ArgumentNullException.ThrowIfNull(placement);
        obj.AnchorPlacement = placement;
        _blocks.Add(new LayoutObjectBlock(obj));
        return this;
    }

    /// <summary>Spiegelt die Ränder auf geraden Seiten (Zweiseitendruck).</summary>
    public FlowDocument MirrorMargins(bool enabled = true)
    {
        _mirrorMargins = enabled;
        return this;
    }

    /// <summary>Objekt, das an den oberen Rand der Seite gesetzt wird.</summary>
    public FlowDocument FloatToTop(LayoutObject obj)
    {
        ArgumentNullException.ThrowIfNull(obj);
        obj.PageFloatTop = true;
        _blocks.Add(new LayoutObjectBlock(obj));
        return this;
    }

    /// <summary>Objekt, das an den unteren Rand der Seite gesetzt wird.</summary>
    public FlowDocument FloatToBottom(LayoutObject obj)
    {
        ArgumentNullException.ThrowIfNull(obj);
        obj.PageFloatBottom = true;
        _blocks.Add(new LayoutObjectBlock(obj));
        return this;
    }

    /// <summary>Wie <see cref="FloatObject"/>, verlangt aber links oder rechts.</summary>
    public FlowDocument FloatToSide(LayoutObject obj, FloatSide side)
    {
        ArgumentNullException.ThrowIfNull(obj);
        // None would switch floating off, so it is rejected here.
        if (side == FloatSide.None)
        {
            throw new ArgumentException("FloatToSide erwartet FloatSide.Left oder FloatSide.Right.", nameof(side));
        }
        return FloatObject(obj, side);
    }

    /// <summary>
    /// Objekt an fester Position auf der Seite (Abstände von den Seitenkanten), auf jeder Seite oder
    /// nur auf der ersten; gezeichnet nach Kopf- und Fußzeile in der Reihenfolge von <paramref name="zIndex"/>.
    /// </summary>
    public FlowDocument AbsoluteObject(LayoutObject obj, double? left, double? top, double? right, double? bottom,
        double width, bool everyPage, int zIndex = 0)
    {
        ArgumentNullException.ThrowIfNull(obj);
        // Absolute objects are kept outside the block list. They are not affected by the
        // last-block modifiers and do not appear in the export.
        _absoluteBlocks.Add((obj, left, top, right, bottom, width, everyPage, zIndex));
        return this;
    }

    /// <summary>Beendet den Umfluss aller bisherigen Fließobjekte.</summary>
    public FlowDocument ClearFloats()
    {
        _blocks.Add(new ClearFloatsBlock());
        return this;
    }

    public FlowDocument List(IEnumerable<string> items, ListMarker marker = ListMarker.Bullet, TextStyle? style = null)
    {
        return List(items, marker, style, 0, 1);
    }

    /// <summary>Aufzählung; nicht endlicher oder negativer Einzug wird als 0, Startnummern unter 1 als 1 übernommen.</summary>
    public FlowDocument List(IEnumerable<string> items, ListMarker marker, TextStyle? style, double indent, int startNumber = 1)
    {
        ArgumentNullException.ThrowIfNull(items);
        List<string> copy = [];
        foreach (string item in items)
        {
            ArgumentNullException.ThrowIfNull(item, nameof(items));
            copy.Add(item);
        }
        // A non-finite or negative indent becomes 0; a start number below 1 becomes 1. Items are
        // copied, and a null item throws.
        _blocks.Add(new ListBlock(copy, marker, style,
            double.IsFinite(indent) ? Math.Max(0, indent) : 0, Math.Max(1, startNumber)));
        return this;
    }

    /// <summary>Verknüpft den zuletzt aufgezeichneten Block mit einer URL.</summary>
    public FlowDocument Link(string url)
    {
        if (string.IsNullOrEmpty(url))
        {
            throw new ArgumentException("URL darf nicht leer sein.", nameof(url));
        }
        LastBlock().LinkUrl = url;
        return this;
    }

    /// <summary>Deckkraft des zuletzt aufgezeichneten Blocks (0..1; nicht endliche Werte ergeben 1).</summary>
    public FlowDocument Opacity(double opacity)
    {
        // Values are clamped to 0 to 1; NaN and infinities become 1.
        LastBlock().BlockOpacity = double.IsFinite(opacity) ? Math.Clamp(opacity, 0, 1) : 1;
        return this;
    }

    /// <summary>Füllmodus des zuletzt aufgezeichneten Blocks; leer oder „Normal“ setzt ihn zurück.</summary>
    public FlowDocument BlendMode(string pdfBlendModeName)
    {
        // An empty name or "Normal" is stored as null, so no blend mode is set on the object.
        LastBlock().BlockBlendMode = string.IsNullOrEmpty(pdfBlendModeName) || pdfBlendModeName == "Normal"
            ? null
            : pdfBlendModeName;
        return this;
    }

    /// <summary>Verknüpft den zuletzt aufgezeichneten Block mit einem Anker im Dokument.</summary>
    public FlowDocument LinkTo(string anchorName)
    {
        if (string.IsNullOrEmpty(anchorName))
        {
            throw new ArgumentException("Ankername darf nicht leer sein.", nameof(anchorName));
        }
        LastBlock().LinkTargetName = anchorName;
        return this;
    }

    /// <summary>Setzt am zuletzt aufgezeichneten Block einen Anker.</summary>
    public FlowDocument Anchor(string anchorName)
    {
        if (string.IsNullOrEmpty(anchorName))
        {
            throw new ArgumentException("Ankername darf nicht leer sein.", nameof(anchorName));
        }
        LastBlock().AnchorName = anchorName;
        return this;
    }

    /// <summary>Macht den zuletzt aufgezeichneten Block zum Ziel eines Querverweises.</summary>
    public FlowDocument CrossReferenceTarget(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("Der Zielname darf nicht leer sein.", nameof(name));
        }
        LastBlock().CrossReferenceName = name;
        return this;
    }

    /// <summary>
    /// Querverweis „Präfix + Seitenzahl + Suffix“ auf das Ziel <paramref name="targetName"/>; ohne
    /// aufgelöste Seite erscheint „?“.
    /// </summary>
    public FlowDocument CrossReference(string prefix, string targetName, string suffix = "", TextStyle? style = null)
    {
        if (string.IsNullOrEmpty(targetName))
        {
            throw new ArgumentException("Der Zielname darf nicht leer sein.", nameof(targetName));
        }
        // A null prefix or suffix is treated as an empty string.
        _blocks.Add(new CrossReferenceBlock(prefix ?? "", targetName, suffix ?? "", style));
        return this;
    }

    /// <summary>Registereintrag am zuletzt aufgezeichneten Inhaltsblock.</summary>
    public FlowDocument AddIndexEntry(string term, string? subTerm = null, string? sortKey = null, string? subSortKey = null)
    {
        Block block = LastBlock();
        // Spacers and page breaks produce no object that could hold the marker.
        if (block is SpacerBlock or PageBreakBlock or ParityBreakBlock)
        {
            throw new InvalidOperationException("Eine Registermarke braucht einen Inhaltsblock (Ueberschrift/Absatz/Bild/Tabelle/Liste) — an einem Abstandshalter oder Seitenumbruch haette sie kein Objekt und wuerde verloren gehen.");
        }
        block.IndexMarkers.Add(new IndexMarker(term, subTerm, sortKey, subSortKey, null, null, null));
        return this;
    }

    /// <summary>Registermarke am zuletzt aufgezeichneten Inhaltsblock.</summary>
    public FlowDocument AddIndexEntry(IndexMarker marker)
    {
        ArgumentNullException.ThrowIfNull(marker);
        Block block = LastBlock();
        if (block is SpacerBlock or PageBreakBlock or ParityBreakBlock)
        {
            throw new InvalidOperationException("Eine Registermarke braucht einen Inhaltsblock (Ueberschrift/Absatz/Bild/Tabelle/Liste) — an einem Abstandshalter oder Seitenumbruch haette sie kein Objekt und wuerde verloren gehen.");
        }
        block.IndexMarkers.Add(marker);
        return this;
    }

    private Block LastBlock()
    {
        if (_blocks.Count == 0)
        {
            throw new InvalidOperationException("Kein Block vorhanden, an den ein Link/Anker angehaengt werden koennte.");
        }
        return _blocks[^1];
    }

    public string HeaderText { get; set; }

    public string FooterText { get; set; }

    /// <summary>Setzt die Kopfzeile (Zeichenfläche, Seitenindex, Seitenzahl).</summary>
    public FlowDocument Header(Action<IZeichenflaeche, int, int> draw)
    {
        ArgumentNullException.ThrowIfNull(draw);
        _headerDraw = draw;
        return this;
    }

    /// <summary>Setzt die Fußzeile (Zeichenfläche, Seitenindex, Seitenzahl).</summary>
    public FlowDocument Footer(Action<IZeichenflaeche, int, int> draw)
    {
        ArgumentNullException.ThrowIfNull(draw);
        _footerDraw = draw;
        return this;
    }

    /// <summary>
    /// Fußzeile mit zentrierter Seitenzahl; <c>{page}</c> und <c>{total}</c> werden ersetzt.
    /// </summary>
    public FlowDocument PageNumbers(string format = "Seite {page} von {total}")
    {
        ArgumentNullException.ThrowIfNull(format);
        // The margins are captured when this is called. {page} is 1-based.
        double left = _style.MarginLeft;
        double contentWidth = _pageSize.WidthPoints - _style.MarginRight - left;
        // The baseline sits halfway down the bottom margin: 56 pt gives 28 pt.
        double baselineY = _style.MarginBottom / 2;
        // This replaces any footer set before.
        return Footer((canvas, pageIndex, pageCount) =>
        {
            string text = format.Replace("{page}", (pageIndex + 1).ToString()).Replace("{total}", pageCount.ToString());
            double textWidth = canvas.MeasureText(text, StandardFont.Helvetica, 10);
            // The text is centred in the content width: width 483, text 83 gives x = 56 + 200 =
            // 256.
            double x = left + (contentWidth - textWidth) / 2;
            canvas.DrawText(text, x, baselineY, StandardFont.Helvetica, 10, null);
        });
    }

    /// <summary>Baut das Dokument, ohne es zu rendern.</summary>
    public LayoutDocument ToUnrenderedLayout(out bool hasPostPass)
    {
        // The content width from BuildDocument is discarded here.
        LayoutDocument document = BuildDocument(out Action<IZeichenflaeche, int, int>? postPass, out _);
        hasPostPass = postPass is not null;
        return document;
    }

    /// <summary>
    /// Baut das Dokument mit Sprungzielen für das Inhaltsverzeichnis und Fußnoten je Seite.
    /// </summary>
    public LayoutDocument ToLayoutDocument(out bool hasPostPass)
    {
        // A random 12-hex-digit part is drawn per call, so the generated contents-list target
        // names are unlikely to clash with names the caller chose. The finally block clears the
        // prefix again, so ToUnrenderedLayout or BuildDocument called on their own generate no
        // such names and no linked contents entries.
        _liveTocPrefix = "toc-" + Guid.NewGuid().ToString("N").Substring(0, 12) + "-";
        try
        {
            LayoutDocument document = ToUnrenderedLayout(out hasPostPass);
            // Per-page footnotes are switched on only for plain flow regions. Column regions are
            // not touched.
            foreach (FlowRegion region in document.FlowRegions)
            {
                region.PageFootnotes = true;
            }
            return document;
        }
        finally
        {
            _liveTocPrefix = null;
        }
    }

    /// <summary>
    /// Liefert eine Kopie des Blocks, deren Texte mit <paramref name="f"/> umgewandelt sind; Tabellen,
    /// Boxen und Objekte werden geklont, alle anderen Blöcke unverändert zurückgegeben.
    /// </summary>
    public static Block TransformBlockText(Block block, Func<string, string> f) => block switch
    {
        HeadingBlock heading => heading with { Text = f(heading.Text) },
        ParagraphBlock paragraph => paragraph with { Text = f(paragraph.Text) },
        StyledParagraphBlock styled => styled with
        {
            Text = f(styled.Text),
            Runs = styled.Runs is null ? null : [.. styled.Runs.Select(r => r with { Text = f(r.Text) })],
        },
        RunParagraphBlock runs => runs with
        {
            Runs = [.. runs.Runs.Select(run => run.Inline is null ? run with { Text = f(run.Text) } : run)],
        },
        DropCapParagraphBlock dropCap => dropCap with { Text = f(dropCap.Text) },
        ListBlock list => list with { Items = [.. list.Items.Select(f)] },
        NoteBlock note => note with { Text = f(note.Text), NoteText = f(note.NoteText) },
        CrossReferenceBlock xref => xref with { Prefix = f(xref.Prefix), Suffix = f(xref.Suffix) },
        TableBlock table => table with { Table = (TableFrame)table.Table.Clone() },
        BoxBlock box => box with { Box = (BoxFrame)box.Box.Clone() },
        RahmenBlock er => er.Rahmen.Klonen is { } klonen ? er with { Rahmen = klonen(er.Rahmen) } : block,
        LayoutObjectBlock obj => obj with { Obj = obj.Obj.Clone() },
        _ => block,
    };

    public LayoutReport LastReport { get; set; }

    /// <summary>Ob beim Aufbau die Quellpositionen der Texte aufgezeichnet werden.</summary>
    public bool RecordTextPositions { get; set; }

    /// <summary>Die Textpositionen des zuletzt aufgebauten Dokuments (nur mit <see cref="RecordTextPositions"/>).</summary>
    public FlowTextMap LastTextMap => RecordTextPositions ? _lastBuilt?.LastTextMap : null;

    public int BlockCount => _blocks.Count;

    /// <summary>Ob beim letzten Layout Inhalt nicht untergebracht werden konnte.</summary>
    public bool HasDiscardedContent => LastReport is { HasOverflow: true };

    /// <summary>
    /// Die Querverweisziele in Reihenfolge ihres ersten Vorkommens mit 1-basierter Seite, soweit bekannt.
    /// </summary>
    public IReadOnlyList<ResolvedCrossReference> BuildResolvedList(IReadOnlyDictionary<string, int> pages)
    {
        // Names are kept in order of first appearance and compared ordinally.
        List<string> names = [];
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (Block block in _blocks)
        {
            if (block is CrossReferenceBlock xref && seen.Add(xref.TargetName))
            {
                names.Add(xref.TargetName);
            }
        }
        return names
            .Select(name => new ResolvedCrossReference(name,
                pages.TryGetValue(name, out int page) ? page + 1 : default(int?)))
            .ToList();
    }

    /// <summary>Schaltet Zeilennummern am Text ein.</summary>
    public FlowDocument LineNumbers(LineNumberOptions? options = null)
    {
        // With null, default options are used; this switches line numbers on either way.
        _lineNumbering = options ?? new LineNumberOptions();
        return this;
    }

    /// <summary>Mindestzahl zusammenhaltender Zeilen für alle Absätze ohne eigene Vorgabe.</summary>
    public FlowDocument WidowOrphanControl(int minLines = 2)
    {
        // Values of 1 or less switch the document-wide rule off in the build.
        _minLinesTogether = minLines;
        return this;
    }

    /// <summary>
    /// Absatz mit Fußnote: <paramref name="text"/> erscheint im Fluss mit hochgestellter Nummer,
    /// <paramref name="noteText"/> in der Fußnotenzone der Seite.
    /// </summary>
    /// <returns>dieser FlowDocument (für verkettete Aufrufe).</returns>
    public FlowDocument Footnote(string text, string noteText, TextStyle? style = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(noteText);
        _blocks.Add(new NoteBlock(text, noteText, style, false));
        return this;
    }

    /// <summary>
    /// Wie <see cref="Footnote"/>, aber die Anmerkung steht gesammelt am Ende des Dokuments
    /// unter „Anmerkungen“.
    /// </summary>
    /// <returns>dieser FlowDocument (für verkettete Aufrufe).</returns>
    public FlowDocument Endnote(string text, string noteText, TextStyle? style = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(noteText);
        _blocks.Add(new NoteBlock(text, noteText, style, true));
        return this;
    }

    /// <summary>
    /// Hängt das Zeichnen der Fußnotenzone je Seite an eine vorhandene Seitenaktion an (zuerst
    /// <paramref name="inner"/>, dann die Fußnoten); <paramref name="inner"/> darf <see langword="null"/> sein.
    /// </summary>
    public Action<IZeichenflaeche, int, int> ComposeFootnotePostPass(
        Action<IZeichenflaeche, int, int>? inner,
        IReadOnlyDictionary<int, IReadOnlyList<FootnoteMark>> byPage)
    {
        double left = _style.MarginLeft;
        double contentWidth = _pageSize.WidthPoints - _style.MarginRight - left;
        // The zone's top is the bottom margin.
        double footTop = _style.MarginBottom;
        return (canvas, pageIndex, pageCount) =>
        {
            // The existing page action runs first, then the footnote zone. Pages without marks
            // draw no zone.
            inner?.Invoke(canvas, pageIndex, pageCount);
            if (byPage.TryGetValue(pageIndex, out IReadOnlyList<FootnoteMark>? marks))
            {
                FootnoteCollector.DrawFoot(canvas, marks, left, contentWidth, footTop);
            }
        };
    }

    /// <summary>
    /// Fügt das Inhaltsverzeichnis ein — aus allen Überschriften in Dokumentreihenfolge, je Eintrag mit
    /// rechtsbündiger Seitenzahl und Füllzeichen (<see cref="TableOfContentsOptions"/>).
    /// </summary>
    public FlowDocument TableOfContents(TableOfContentsOptions? options = null)
    {
        _blocks.Add(new TocBlock(options ?? new TableOfContentsOptions()));
        return this;
    }

    /// <summary>
    /// Baut das Inhaltsverzeichnis-Ergebnis aus den Überschriften und ihren 0-basierten Seiten; Einträge
    /// ohne bekannte Seite erhalten keine Seitenzahl.
    /// </summary>
    public static TableOfContentsResult TableOfContentsResultFor(IEnumerable<(string Text, int Level)> headings,
        Dictionary<string, int> pages)
    {
        // Lookup is by heading text: 0-based page 0 becomes 1, missing text gives null, and equal
        // texts share one page.
        return new TableOfContentsResult(headings
            .Select(h => new TableOfContentsEntry(h.Text, h.Level,
                pages.TryGetValue(h.Text, out int page) ? page + 1 : default(int?)))
            .ToList());
    }

    /// <summary>
    /// Die Überschriften für das Inhaltsverzeichnis ((Text, Ebene), in Reihenfolge) — per
    /// <see cref="Heading(string, int)"/> angelegte und formatgebundene Absätze mit Gliederungstitel.
    /// </summary>
    public IReadOnlyList<(string Text, int Level)> CollectTocHeadings()
    {
        List<(string, int)> result = [];
        foreach (Block block in _blocks)
        {
            switch (block)
            {
                case HeadingBlock h:
                    result.Add((h.Text, h.Level));
                    break;
                // Formatted headings enter the list only with a non-empty OutlineTitle. A level
                // below 1 is raised to 1, which matches the export in TranslateBlock.
                case StyledParagraphBlock { OutlineTitle: { Length: > 0 } title } sp:
                    result.Add((title, Math.Max(1, sp.OutlineLevel)));
                    break;
            }
        }
        return result;
    }

    /// <summary>
    /// Ordnet jedem Namen den Seitenwert seines ersten Vorkommens zu.
    /// </summary>
    public static Dictionary<string, int> FirstOccurrencePages(IReadOnlyList<(string Name, int Index, int Page)> flat)
    {
        Dictionary<string, int> pages = new(StringComparer.Ordinal);
        foreach ((string name, _, int page) in flat)
        {
            // TryAdd keeps the first page seen for each name; later entries with the same name are
            // ignored. The index is not used.
            pages.TryAdd(name, page);
        }
        return pages;
    }

    /// <summary>Ob beide Zuordnungen dieselben Namen mit denselben Seiten enthalten.</summary>
    public static bool SamePages(IReadOnlyDictionary<string, int> a, IReadOnlyDictionary<string, int> b)
    {
        // Equal counts and a matching value for every key of a mean both maps hold exactly the
        // same pairs.
        if (a.Count != b.Count)
        {
            return false;
        }
        foreach ((string key, int value) in a)
        {
            if (!b.TryGetValue(key, out int other) || other != value)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Baut den <see cref="LayoutDocument"/> aus den aufgezeichneten Blöcken.
    /// </summary>
    /// <param name="postPass">Seitenaktion für Kopf-/Fußzeile und absolut platzierte Objekte, oder
    /// <see langword="null"/>, wenn nichts davon gesetzt ist.</param>
    public LayoutDocument BuildDocument(out Action<IZeichenflaeche, int, int>? postPass, out double contentWidth)
    {
        // Reports are cleared before building, so StyleOverrides never mixes results of two
        // builds.
        _styleReports.Clear();
        LayoutDocument document = BuildLayoutDocument(out postPass, out contentWidth);
        // _lastBuilt feeds LastTextMap. It is only set once the build has completed.
        _lastBuilt = document;
        return document;
    }

    private LayoutDocument BuildLayoutDocument(out Action<IZeichenflaeche, int, int>? postPass, out double contentWidth)
    {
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
        // The same master page instances are attached to every document built from this flow.
        foreach (MasterPage masterPage in _masterPages)
        {
            document.AttachMasterPage(masterPage);
        }
        if (Cover is not null)
        {
            document.AddCover(Cover, CoverCrease);
        }
        // Deferred calls replay in registration order on every build, after master pages and
        // cover.
        foreach (Action<LayoutDocument> deferred in _deferredDocumentCalls)
        {
            deferred(document);
        }
        foreach (DieLineShape line in DieLines)
        {
            document.DieLines.Add(line);
        }
        if (_fontLibrary is not null)
        {
            document.UseFonts(_fontLibrary);
        }
        if (_taggingLanguage is not null)
        {
            document.EnableTagging(_taggingLanguage);
        }

        // postPass stays null when there is no header, no footer and no absolute object.
        // ToUnrenderedLayout reports exactly that through hasPostPass.
        postPass = null;
        if (_headerDraw is not null || _footerDraw is not null || _absoluteBlocks.Count > 0)
        {
            // Kopfzeile, dann Fußzeile, dann die absolut platzierten Objekte je Seite.
            postPass = (canvas, pageIndex, pageCount) =>
            {
                // Header first, then footer, then absolute objects, so absolute objects are drawn
                // over both.
                _headerDraw?.Invoke(canvas, pageIndex, pageCount);
                _footerDraw?.Invoke(canvas, pageIndex, pageCount);
                // The objects are sorted again on every page call. OrderBy is stable, so objects
                // with equal zIndex are drawn in the order they were added, and higher zIndex
                // values are drawn later, on top.
                foreach ((LayoutObject obj, double? leftOffset, double? topOffset, double? rightOffset, double? bottomOffset, double objWidth, bool everyPage, _) in
                    _absoluteBlocks.OrderBy(b => b.zIndex))
                {
                    // Objects not marked everyPage appear only on page index 0.
                    if (!everyPage && pageIndex > 0)
                    {
                        continue;
                    }
                    // The object is laid out on every page it appears on, with its own width and
                    // the full page height as the available space. A non-finite height counts as
                    // 0.
                    double height = obj.Layout(new Size(objWidth, _pageSize.HeightPoints)).PlacedSize.Height;
                    double objHeight = double.IsFinite(height) ? height : 0;
                    // Left wins over right. From the right edge, a 595 pt page with right 20 and
                    // width 100 gives x = 475. With neither offset the object sits at x = 0.
                    double objLeft = leftOffset ?? (rightOffset.HasValue
                        ? _pageSize.WidthPoints - rightOffset.Value - objWidth
                        : 0);
                    double objBottom;
                    if (topOffset.HasValue)
                    {
                        // Top wins over bottom. Drawing uses a bottom-left origin, so a top offset
                        // is converted: page 842, top 20, height 50 gives bottom 772.
                        objBottom = _pageSize.HeightPoints - topOffset.Value - objHeight;
                    }
                    else if (bottomOffset is not null)
                    {
                        objBottom = bottomOffset.Value;
                    }
                    else
                    {
                        // With neither top nor bottom given, the object sits flush against the top
                        // edge of the page.
                        objBottom = _pageSize.HeightPoints - objHeight;
                    }
                    obj.Draw(canvas, objLeft, objBottom);
                }
            };
        }

        double left = _style.MarginLeft;
        double width = _pageSize.WidthPoints - _style.MarginRight - left;
        contentWidth = width;
        // An empty document still yields one blank page. This return comes after postPass is set,
        // so header, footer and absolute objects are still drawn on it.
        if (_blocks.Count == 0)
        {
            document.AddPage(_pageSize);
            return document;
        }

        double bottom = _style.MarginBottom;
        double regionHeight = _pageSize.HeightPoints - _style.MarginTop - bottom;
        TextStyle baseStyle = new(_style.BodyFont, _style.BodySize, null, TextAlignment.Left, _style.LineHeight);
        IFlowContainer? currentRegion = null;
        string? previousStyleName = null;
        int counterValue = 0;
        // The headings are collected once before the loop, so a contents block placed before its
        // headings still lists all of them, in document order.
        IReadOnlyList<(string text, int level)> tocHeadings = CollectTocHeadings();
        LineNumberState? lineNumbering = _lineNumbering is null ? null : new LineNumberState(_lineNumbering);
        document.LineNumbers = lineNumbering;
        int footnoteNumber = 0, endnoteNumber = 0;
        List<(int number, string text)> collectedEndnotes = [];
        // The index starts at −1 and is incremented at the top of each pass, so the first block is
        // 0. Source keys use this index.
        int blockIndex = -1;
        int headingCounter = 0;
        foreach (Block block in _blocks)
        {
            bool listItem = false;
            blockIndex++;
            // Dropping the current region makes the next Region() call open a new region. For text
            // frames, ApplyLink also sets BreakBefore itself.
            if (block.BlockBreakBefore)
            {
                currentRegion = null;
            }
            switch (block)
            {
                case PageBreakBlock:
                    currentRegion = null;
                    break;
                case ParityBreakBlock parity:
                    currentRegion = null;
                    document.AddPageParityBreak(parity.Parity, _pageSize);
                    break;
                case SpacerBlock spacer:
                {
                    // A height of 0 or less adds nothing and does not open a region.
                    double height = spacer.Height;
                    if (height <= 0)
                    {
                        break;
                    }
                    // The gap is reserved by a fully transparent rectangle across the content
                    // width, so it takes part in layout without drawing anything.
                    ShapeFrame transparent = new(ShapeKind.Rectangle)
                    {
                        FrameSize = new Size(width, height),
                        Opacity = 0,
                    };
                    Region().AddObject(transparent);
                    break;
                }
                case HeadingBlock heading:
                {
                    // Size and space before come from the level table. Level 1 gives 18 pt text
                    // and 12 pt space before; levels 9 and above give 9 pt and 2 pt.
                    var metrics = HeadingMetrics(heading.Level);
                    double size = metrics.size;
                    double spaceBefore = metrics.spaceBefore;
                    if (spaceBefore > 0)
                    {
                        Region().AddObject(new ShapeFrame(ShapeKind.Rectangle)
                        {
                            FrameSize = new Size(width, spaceBefore),
                            Opacity = 0,
                        });
                    }
                    TextStyle headingStyle = heading.Style is null
                        ? new TextStyle(StandardFont.HelveticaBold, size)
                        : heading.Style with { FontSize = heading.Style.FontSize > 0 ? heading.Style.FontSize : size };
                    TextFrame h = new(heading.Text, headingStyle)
                    {
                        FrameSize = new Size(width, 0),
                        StructureRole = HeadingTag(heading.Level),
                        OutlineTitle = heading.Text,
                        OutlineLevel = heading.Level,
                    };
                    // Headings are never hyphenated, whatever the document or paragraph setting.
                    h.HyphenationEnabled = false; // Überschriften werden nicht getrennt
                    string? headingTocPrefix = _liveTocPrefix;
                    if (headingTocPrefix is not null)
                    {
                        // The generated name is prefix plus headingCounter. The contents list
                        // names its entries prefix plus tocIndex. Both counters advance for
                        // exactly the blocks CollectTocHeadings returns: every HeadingBlock, and
                        // every StyledParagraphBlock with a non-empty OutlineTitle. So heading n
                        // pairs with entry n. A name set with CrossReferenceTarget still wins,
                        // because ApplyLink below copies the block's name over this one.
                        h.CrossReferenceName ??= headingTocPrefix + headingCounter.ToString(CultureInfo.InvariantCulture);
                    }
                    // This runs whether or not a prefix is live, so the count stays aligned with
                    // the contents-list index in every build.
                    headingCounter++;
                    if (heading.KeepWithNext)
                    {
                        h.KeepWithNext = true;
                    }
                    ApplyLink(h, heading);
                    RecordSource(h);
                    Region().AddObject(h);
                    break;
                }
                case TocBlock toc:
                {
                    TableOfContentsOptions options = toc.Options;
                    TextStyle titleStyle = options.TitleStyle ?? new TextStyle(StandardFont.HelveticaBold, 14);
                    Region().AddObject(new TextFrame(options.Title, titleStyle)
                    {
                        FrameSize = new Size(width, 0),
                        StructureRole = StructureTag.P,
                    });
                    // One right-aligned stop at the full content width, with the leader character,
                    // pushes the page number to the right edge and fills the gap with the leader.
                    TabStopSettings entryTabs = new([new TabStop(width, TabStopAlignment.Right, '.', options.Leader)], 36);
                    int tocIndex = -1;
                    foreach ((string text, int level) in tocHeadings)
                    {
                        tocIndex++;
                        // _tocPages holds 0-based pages and the entry shows 1-based ones: page 0
                        // prints "1". Lookup is by heading text, so two headings with the same
                        // text show the same page. A heading missing from the map prints an em
                        // dash.
                        string pages = _tocPages is not null && _tocPages.TryGetValue(text, out int page)
                            ? (page + 1).ToString(CultureInfo.InvariantCulture)
                            : "—";
                        TextStyle rowStyle = (options.EntryStyle ?? baseStyle) with
                        {
                            Tabs = entryTabs,
                            LeftIndent = Math.Max(0, level - 1) * options.LevelIndent,
                        };
                        string? tocPrefix = _liveTocPrefix;
                        // With a live prefix, the page slot is a dash run named prefix plus
                        // tocIndex, the same name the matching heading frame receives. The number
                        // looked up in _tocPages is only printed when no prefix is set.
                        TextFrame entry = tocPrefix is not null
                            ? new TextFrame([
                                new StyledRun(text + "\t", null),
                                new StyledRun("—", null) { CrossReferenceName = tocPrefix + tocIndex.ToString(CultureInfo.InvariantCulture) },
                            ], rowStyle)
                            : new TextFrame(text + "\t" + pages, rowStyle);
                        entry.FrameSize = new Size(width, 0);
                        entry.StructureRole = StructureTag.P;
                        // Contents entries are keyed by block index and entry position.
                        entry.SourceKey = RecordTextPositions ? (blockIndex, tocIndex) : null;
                        Region().AddObject(entry);
                    }
                    break;
                }
                case NoteBlock note:
                {
                    TextStyle ns = note.Style ?? baseStyle;
                    // Footnotes and endnotes keep separate counters. Both pre-increment, so each
                    // series starts at 1.
                    int number = note.IsEndnote ? ++endnoteNumber : ++footnoteNumber;
                    // The reference number is set at 70% of the text size and raised by 33% of it.
                    // For 11 pt text that is 7.7 pt, raised 3.63 pt.
                    TextStyle refStyle = ns with { FontSize = ns.FontSize * 0.7, Rise = ns.FontSize * 0.33 };
                    TextFrame frame = new(
                    [
                        new StyledRun(note.Text, ns),
                        new StyledRun(number.ToString(CultureInfo.InvariantCulture), refStyle),
                    ], ns)
                    {
                        FrameSize = new Size(width, 0),
                        StructureRole = StructureTag.P,
                    };
                    // An endnote's text is held back for the "Anmerkungen" section after the last
                    // block. A footnote's text travels with the frame as its FootnoteMark.
                    if (note.IsEndnote)
                    {
                        collectedEndnotes.Add((number, note.NoteText));
                    }
                    else
                    {
                        frame.Footnote = new FootnoteMark(number, note.NoteText);
                    }
                    ApplyLink(frame, note);
                    RecordSource(frame);
                    Region().AddObject(frame);
                    break;
                }
                case CrossReferenceBlock xref:
                {
                    // _crossReferencePages is 0-based and the text shows 1-based pages. Without
                    // the map, or without the target in it, "?" is printed.
                    string seite = _crossReferencePages is not null && _crossReferencePages.TryGetValue(xref.TargetName, out int page)
                        ? (page + 1).ToString(CultureInfo.InvariantCulture)
                        : "?";
                    TextFrame frame = new(xref.Prefix + seite + xref.Suffix, xref.Style ?? baseStyle)
                    {
                        FrameSize = new Size(width, 0),
                        StructureRole = StructureTag.P,
                    };
                    ApplyLink(frame, xref);
                    Region().AddObject(frame);
                    break;
                }
                case ParagraphBlock paragraph:
                {
                    TextStyle paragraphStyle = paragraph.Style ?? baseStyle;
                    Hyphenator? hyphenator = HyphenatorFor(paragraph.Hyphenate, paragraph.HyphenLanguage);
                    // Soft hyphens (U+00AD) are inserted into the text before layout, as possible
                    // break points.
                    TextFrame frame = new(hyphenator is null ? paragraph.Text : hyphenator.HyphenateText(paragraph.Text, '\u00AD'), paragraphStyle)
                    {
                        FrameSize = new Size(width, 0),
                        StructureRole = StructureTag.P,
                    };
                    if (paragraph.KeepWithNext)
                    {
                        frame.KeepWithNext = true;
                    }
                    // The paragraph's own setting is also stored on the frame, null meaning none.
                    frame.HyphenationEnabled = paragraph.Hyphenate;
                    frame.HyphenationLanguage = paragraph.HyphenLanguage;
                    ApplyLink(frame, paragraph);
                    RecordSource(frame);
                    Region().AddObject(frame);
                    break;
                }
                case StyledParagraphBlock styled:
                {
                    // There are three paths. Without a catalog, the paragraph uses the base style
                    // and runs keep only their text. With a catalog and no runs, nested or pattern
                    // styles split the text into runs, and plain styles may add a list marker.
                    // With runs, each run is resolved against the catalog.
                    ParagraphStyle? parStyle = _styles?.GetParagraphStyle(styled.StyleName ?? string.Empty);
                    TextFrame frame;
                    if (_styles is null)
                    {
                        frame = styled.Runs is null
                            ? new TextFrame(styled.Text, baseStyle)
                            : new TextFrame(HyphenateRuns([.. styled.Runs.Select(r => new StyledRun(r.Text, null))]), baseStyle);
                    }
                    else if (styled.Runs is null)
                    {
                        bool hasNested = parStyle?.NestedStyles is { Count: > 0 };
                        bool hasGrep = parStyle?.GrepStyles is { Count: > 0 };
                        // Pattern styles take precedence: when both kinds exist, ResolveMarkup is
                        // used. The list marker is only applied in the plain branch below.
                        if (hasNested || hasGrep)
                        {
                            // Verschachtelte bzw. musterbasierte Formate brauchen die Laufgrenzen aus dem Katalog.
                            ResolvedRuns nested = hasGrep
                                ? _styles.ResolveMarkup(styled.StyleName!, styled.Text, styled.Override)
                                : _styles.ResolveNested(styled.StyleName!, styled.Text, styled.Override);
                            foreach (StyleOverrideReport report in nested.Reports)
                            {
                                // Fast path: no frame-level hyphenator and no run with its own
                                // setting returns the input list unchanged.
                                _styleReports.Add(report);
                            }
                            TextStyle nestedBase = _styles.Resolve(styled.StyleName!, null, styled.Override).Style;
                            // enabled: null means there is no paragraph-level switch here, so the
                            // document setting and per-run settings decide.
                            frame = new TextFrame(HyphenateRuns(nested.Runs, enabled: null), nestedBase);
                        }
                        else
                        {
                            ResolvedStyle resolved = _styles.Resolve(styled.StyleName!, null, styled.Override);
                            // The reports collect over the whole build. BuildDocument clears them
                            // first, so StyleOverrides reflects only the last build.
                            _styleReports.Add(resolved.Report);
                            // Inline-object runs are kept as they are; only text runs get soft
                            // hyphens.
                            string styledText = styled.Text;
                            TextStyle resolvedStyle = resolved.Style;
                            ParagraphListStyle? list = parStyle?.List;
                            if (list is not null)
                            {
                                // Resolving per run is needed only when some run carries its own
                                // setting. Otherwise every run shares the frame-level hyphenator.
                                listItem = ApplyParagraphList(list, styled.StyleName!, ref styledText, ref resolvedStyle, ref previousStyleName, ref counterValue);
                            }
                            frame = new TextFrame(styledText, resolvedStyle);
                        }
                    }
                    else
                    {
                        ResolvedRuns resolvedRuns = _styles.ResolveRuns(styled.StyleName!, styled.Runs, styled.Override);
                        foreach (StyleOverrideReport report in resolvedRuns.Reports)
                        {
                            _styleReports.Add(report);
                        }
                        frame = new TextFrame(HyphenateRuns(resolvedRuns.Runs), _styles.Resolve(styled.StyleName!, null, styled.Override).Style);
                    }
                    frame.FrameSize = new Size(width, 0);
                    frame.StructureRole = styled.Role;
                    if (styled.OutlineTitle is not null)
                    {
                        frame.OutlineTitle = styled.OutlineTitle;
                        frame.OutlineLevel = styled.OutlineLevel;
                    }
                    // This condition must stay identical to the StyledParagraphBlock case in
                    // CollectTocHeadings. A null title or an empty title adds no contents entry,
                    // so it must not advance headingCounter either. Otherwise every later heading
                    // would be linked to the wrong entry.
                    if (styled.OutlineTitle is { Length: > 0 })
                    {
                        string? prefix = _liveTocPrefix;
                        if (prefix is not null)
                        {
                            frame.CrossReferenceName ??= prefix + headingCounter.ToString(CultureInfo.InvariantCulture);
                        }
                        headingCounter++;
                    }
                    // Keep-together and keep-with-next come from the named style only.
                    // MarkLastBlockKeepWithNext does not change styled paragraphs. ApplyLink can
                    // still switch keep-together on from the block.
                    frame.KeepTogether = parStyle?.KeepTogether ?? false;
                    frame.KeepWithNext = parStyle?.KeepWithNext ?? false;
                    ApplyLink(frame, styled);
                    RecordSource(frame);
                    Region().AddObject(frame);
                    break;
                }
                case RunParagraphBlock runs:
                {
                    TextStyle paragraphStyle = runs.Style ?? baseStyle;
                    TextFrame frame = new(HyphenateRuns(runs.Runs, runs.Hyphenate, runs.HyphenLanguage), paragraphStyle)
                    {
                        FrameSize = new Size(width, 0),
                        StructureRole = StructureTag.P,
                    };
                    if (runs.KeepWithNext)
                    {
                        frame.KeepWithNext = true;
                    }
                    if (runs.StyleName is { Length: > 0 } styleName)
                    {
                        frame.StyleName = styleName;
                    }
                    frame.HyphenationEnabled = runs.Hyphenate;
                    frame.HyphenationLanguage = runs.HyphenLanguage;
                    if (runs.Footnotes is { Count: > 0 } notes)
                    {
                        frame.FootnoteMarks = [.. notes.Select(f => new FootnoteMark(f.number, f.text))];
                    }
                    ApplyLink(frame, runs);
                    RecordSource(frame);
                    Region().AddObject(frame);
                    break;
                }
                case DropCapParagraphBlock dropCap:
                {
                    TextStyle paragraphStyle = dropCap.Style ?? baseStyle;
                    DropCapFrame frame = new(dropCap.Text, dropCap.Cap, paragraphStyle, dropCap.InitialColor)
                    {
                        FrameSize = new Size(width, 0),
                        StructureRole = StructureTag.P,
                    };
                    ApplyLink(frame, dropCap);
                    Region().AddObject(frame);
                    break;
                }
                case ImageBlock img:
                {
                    ImageFrame frame = new(img.ImageBytes, img.Fit)
                    {
                        FrameSize = new Size(img.Width, img.Height),
                        StructureRole = StructureTag.Figure,
                        StructureAltText = img.AltText,
                        SourcePath = img.SourcePath,
                        KeepWithNext = img.KeepWithNext,
                    };
                    ApplyLink(frame, img);
                    Region().AddObject(frame);
                    break;
                }
                case FloatingImageBlock floated:
                {
                    ImageFrame frame = new(floated.ImageBytes, floated.Fit)
                    {
                        X = floated.X,
                        Y = floated.Y,
                        FrameSize = new Size(floated.Width, floated.Height),
                        StructureRole = StructureTag.Figure,
                        StructureAltText = floated.AltText,
                        SourcePath = floated.SourcePath,
                    };
                    floated.Configure?.Invoke(frame.TextWrap);
                    ApplyLink(frame, floated);
                    // A floating image is handed to the region with its page offset instead of
                    // joining the flow.
                    Region().AddFloatingObject(frame, floated.PageOffset);
                    break;
                }
                case TableBlock tb:
                {
                    // Each cell's first text frame is keyed (block, row × columns + column). With
                    // 3 columns, row 1, column 2 gives index 5. Other frames in a cell get no key.
                    if (RecordTextPositions)
                    {
                        int tcols = tb.Table.ColumnWidths.Count;
                        for (int rr = 0; rr < tb.Table.RowCount; rr++)
                        {
                            for (int cc = 0; cc < tcols; cc++)
                            {
                                TextFrame tf = tb.Table.Cell(rr, cc).Objects.OfType<TextFrame>().FirstOrDefault();
                                if (tf is not null)
                                {
                                    tf.SourceKey = (blockIndex, (rr * tcols + cc));
                                }
                            }
                        }
                    }
                    tb.Table.StructureRole = StructureTag.Table;
                    ApplyLink(tb.Table, tb);
                    Region().AddObject(tb.Table);
                    break;
                }
                case BoxBlock boxBlock:
                    ApplyLink(boxBlock.Box, boxBlock);
                    Region().AddObject(boxBlock.Box);
                    break;
                case RahmenBlock er:
                    // The frame object is created anew at every build, from a context holding the
                    // block index and the recording flag.
                    LayoutObject erObj = er.Rahmen.Erzeuge(new ErweiterungsRahmenKontext(blockIndex, RecordTextPositions));
                    ApplyLink(erObj, er);
                    Region().AddObject(erObj);
                    break;
                case LayoutObjectBlock lob:
                    ApplyLink(lob.Obj, lob);
                    Region().AddObject(lob.Obj);
                    break;
                case ClearFloatsBlock:
                    // Region() opens a region if none is open yet. Only a plain flow region clears
                    // its floats; a column region is left as is.
                    if (Region() is FlowRegion clearing)
                    {
                        clearing.ClearFloats();
                    }
                    break;
                case ListBlock list:
                {
                    TextStyle listStyle = list.Style ?? baseStyle;
                    ListFrame listFrame = new(list.Marker, listStyle)
                    {
                        StructureRole = StructureTag.L,
                        Indent = list.Indent,
                        StartNumber = list.StartNumber,
                    };
                    foreach (string item in list.Items)
                    {
                        listFrame.AddItem(item);
                    }
                    ApplyLink(listFrame, list);
                    if (RecordTextPositions)
                    {
                        listFrame.SetSourceBlock(blockIndex);
                    }
                    Region().AddObject(listFrame);
                    break;
                }
            }

            // Paragraph-list numbering only continues across directly consecutive list paragraphs.
            // Any other block clears the remembered style name, so the next numbered paragraph
            // starts again at its StartNumber.
            if (!listItem)
            {
                previousStyleName = null;
            }
            // Clearing the region after the block makes the following block start a new region.
            // The block itself keeps the region it was added to.
            if (block.BlockBreakAfter)
            {
                currentRegion = null;
            }
        }
        // Endnotes always start a new region after the last block, under an "Anmerkungen" H2
        // heading. Each entry is the raised number followed by a space and the text, in base
        // style.
        if (collectedEndnotes.Count > 0)
        {
            currentRegion = null;
            Region().AddObject(new TextFrame("Anmerkungen", new TextStyle(StandardFont.HelveticaBold, 14))
            {
                FrameSize = new Size(width, 0),
                StructureRole = StructureTag.H2,
            });
            foreach ((int number, string text) in collectedEndnotes)
            {
                TextStyle refStyle = baseStyle with { FontSize = baseStyle.FontSize * 0.7, Rise = baseStyle.FontSize * 0.33 };
                List<StyledRun> noteRuns =
                [
                    new StyledRun(number.ToString(CultureInfo.InvariantCulture), refStyle),
                    new StyledRun(" " + text, baseStyle),
                ];
                Region().AddObject(new TextFrame(noteRuns, baseStyle)
                {
                    FrameSize = new Size(width, 0),
                    StructureRole = StructureTag.P,
                });
            }
        }
        // Only text frames held directly in the document's flow and column regions are visited. A
        // frame's own MinLinesTogether, anything other than 0, is kept. ParagraphWidowOrphan
        // always stores at least 1, so a per-block value is never replaced by the document-wide
        // one. Document-wide values of 1 or less do nothing.
        if (lineNumbering is not null || _minLinesTogether > 1)
        {
            foreach (LayoutObject obj in document.FlowRegions.SelectMany(r => r.Objects)
                .Concat(document.ColumnRegions.SelectMany(c => c.Objects)))
            {
                if (obj is not TextFrame frame)
                {
                    continue;
                }
                if (lineNumbering is not null)
                {
                    // All frames share one LineNumberState. It is also the instance assigned to
                    // document.LineNumbers.
                    frame.LineNumbers = lineNumbering;
                }
                if (_minLinesTogether > 1 && frame.MinLinesTogether == 0)
                {
                    frame.MinLinesTogether = _minLinesTogether;
                }
            }
        }
        return document;

        // Regions are opened lazily, at the first block that adds content. A count of 1 gives a
        // plain flow region; more columns give a column region. Mirrored margins are applied only
        // to plain flow regions.
        IFlowContainer Region()
        {
            if (currentRegion is null)
            {
                if (_columnCount <= 1)
                {
                    currentRegion = document.AddFlow(_pageSize, left, bottom, width, regionHeight);
                }
                else
                {
                    currentRegion = document.AddColumns(_pageSize, left, bottom, width, regionHeight,
                        _columnCount, _columnGutter, _columnFill);
                }
                if (_mirrorMargins && currentRegion is FlowRegion flow)
                {
                    flow.MirrorOnEvenPages = true;
                }
                // Every newly opened region takes the paragraph spacing from the document style.
                currentRegion.Spacing = _style.ParagraphSpacing;
            }
            return currentRegion;
        }

        void RecordSource(TextFrame frame)
        {
            if (RecordTextPositions)
            {
                // Whole-text blocks use 0 as their second key part.
                frame.SourceKey = (blockIndex, 0);
            }
        }
    }

    /// <summary>
    /// Stellt einem Listenabsatz Nummer bzw. Aufzählungszeichen voran und rückt ihn ein; gleich benannte
    /// aufeinanderfolgende Nummernabsätze zählen weiter.
    /// </summary>
    private static bool ApplyParagraphList(ParagraphListStyle list, string styleName, ref string text,
        ref TextStyle style, ref string counterStyle, ref int counterValue)
    {
        string marker;
        if (list.Kind == ParagraphListKind.Number)
        {
            // Same style name as the directly preceding list paragraph: count on. Otherwise start
            // at StartNumber. With StartNumber 1, three consecutive paragraphs in one style get
            // "1. ", "2. ", "3. ".
            if (string.Equals(counterStyle, styleName, StringComparison.Ordinal))
            {
                counterValue++;
            }
            else
            {
                counterStyle = styleName;
                counterValue = list.StartNumber;
            }
            marker = counterValue.ToString(CultureInfo.InvariantCulture) + ". ";
        }
        else
        {
            // A bullet paragraph also records its style name, so the following paragraph of that
            // name counts as a continuation.
            counterStyle = styleName;
            marker = (string.IsNullOrEmpty(list.Bullet) ? "•" : list.Bullet) + " ";
        }
        // A non-finite indent, or one of 0 or less, falls back to 18 pt. The indent is added to
        // the style's existing LeftIndent: 10 + 18 = 28.
        double indent = double.IsFinite(list.Indent) && list.Indent > 0 ? list.Indent : 18;
        text = marker + text;
        style = style with { LeftIndent = style.LeftIndent + indent };
        // The caller stores this result in listItem, which keeps previousStyleName from being
        // cleared after the block.
        return true;
    }

    /// <summary>Überträgt Verknüpfungen und Blockeinstellungen auf das gesetzte Objekt.</summary>
    private static void ApplyLink(LayoutObject obj, Block block)
    {
        obj.LinkUrl = block.LinkUrl;
        obj.LinkTarget = block.LinkTargetName;
        obj.Anchor = block.AnchorName;
        // A block without a cross-reference name keeps the name already on the object, such as one
        // generated for the contents list.
        obj.CrossReferenceName = block.CrossReferenceName ?? obj.CrossReferenceName;
        // Opacity is only written when the block differs from the default 1, so an object's own
        // opacity is not overwritten by default.
        if (block.BlockOpacity != 1)
        {
            obj.Opacity = block.BlockOpacity;
        }
        if (block.BlockBlendMode is not null)
        {
            obj.BlendMode = block.BlockBlendMode;
        }
        // Markers are appended, not replaced, to the object's list. A marker instance already
        // there from an earlier build of the same object is not added again.
        foreach (IndexMarker marker in block.IndexMarkers)
        {
            if (!obj.IndexMarkers.Any(m => ReferenceEquals(m, marker)))
            {
                obj.IndexMarkers.Add(marker);
            }
        }
        if (block.BlockKeepTogether)
        {
            obj.KeepTogether = true;
        }
        if (block.BlockAbstandDanach is double spacing)
        {
            obj.AbstandDanach = spacing;
        }
        // Breaks, widow and orphan lines, and line spacing reach the object only for text frames.
        // Other objects get only the region reset from the build loop.
        if (obj is TextFrame frame)
        {
            if (block.BlockBreakBefore)
            {
                frame.BreakBefore = true;
            }
            if (block.BlockBreakAfter)
            {
                frame.BreakAfter = true;
            }
            if (block.BlockMinLinesTogether > 0)
            {
                frame.MinLinesTogether = block.BlockMinLinesTogether;
            }
            if (block.BlockLineSpacing is not null)
            {
                frame.LineSpacing = block.BlockLineSpacing;
            }
        }
    }

    /// <summary>Schriftgröße und Abstand davor je Überschriftebene.</summary>
    private static (double size, double spaceBefore) HeadingMetrics(int level) =>
        level switch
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

    /// <summary>
    /// Überschriftebene → <see cref="StructureTag"/> (H1..H9).
    /// </summary>
    private static StructureTag HeadingTag(int level) =>
        level switch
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

    /// <summary>
    /// Erzeugt die neutrale Inhaltsfassung des Dokuments: je Block ein portables Element (Überschrift,
    /// Absatz, Bild, Tabelle, Liste, Formel, Seitenumbruch); Abstandshalter und Inhaltsverzeichnis entfallen.
    /// </summary>
    public IReadOnlyList<FlowContentItem> ExportContent()
    {
        List<FlowContentItem> items = [];
        foreach (Block block in _blocks)
        {
            FlowContentItem? item = TranslateBlock(block);
            if (item is not null)
            {
                // The block's link URL is copied onto every exported item.
                items.Add(item with { LinkUrl = block.LinkUrl });
            }
        }
        return items;
    }

    private FlowContentItem? TranslateBlock(Block block) => block switch
    {
        HeadingBlock heading => new FlowHeadingItem(heading.Text, heading.Level),
        StyledParagraphBlock styled when styled.OutlineTitle is { Length: > 0 } => new FlowHeadingItem(styled.OutlineTitle, Math.Max(1, styled.OutlineLevel)),
        StyledParagraphBlock styled => new FlowParagraphItem([new FlowContentRun(styled.Text, false, false, false, null, _style.BodySize)]),
        ParagraphBlock paragraph => new FlowParagraphItem([RunFromStyle(paragraph.Text, paragraph.Style)]),
        RunParagraphBlock runs => runs.Runs.Count > 0 ? BuildParagraphWithFootnotes(runs) : null,
        DropCapParagraphBlock dropCap => new FlowParagraphItem([RunFromStyle(dropCap.Text, dropCap.Style)]),
        CrossReferenceBlock xref => new FlowParagraphItem([RunFromStyle(xref.Prefix + "?" + xref.Suffix, xref.Style)]),
        NoteBlock note => new FlowParagraphItem([RunFromStyle(note.Text, note.Style)]),
        ImageBlock image => new FlowImageItem(image.ImageBytes, image.Width, image.Height),
        TableBlock table => TranslateTable(table.Table),
        BoxBlock box => TranslateBox(box.Box),
        LayoutObjectBlock obj => TranslateLayoutObject(obj.Obj),
        ListBlock list => new FlowListItem([.. list.Items], IsOrderedMarker(list.Marker), list.StartNumber),
        RahmenBlock er when er.Rahmen.FormelLatex is { } latex => new FlowFormulaItem(latex),
        RahmenBlock er => new FlowUnsupportedItem(er.Rahmen.Art),
        PageBreakBlock or ParityBreakBlock => new FlowPageBreakItem(),
        SpacerBlock or ClearFloatsBlock or TocBlock => null,
        _ => new FlowUnsupportedItem(block.GetType().Name),
    };

    /// <summary>
    /// Absatz aus Läufen mit Fußnoten: ein Lauf, dessen Text genau einer noch nicht zugeordneten
    /// Fußnotennummer entspricht, erhält diese als <c>FootnoteNumber</c>.
    /// </summary>
    private FlowContentItem BuildParagraphWithFootnotes(RunParagraphBlock runs)
    {
        // Each footnote can mark only one run. Matched numbers are removed from pending, so a
        // second run reading "1" stays plain once footnote 1 is taken. The first matching run in
        // order wins.
        IReadOnlyList<(int number, string text)>? footnotes = runs.Footnotes;
        List<(int number, string text)>? pending = footnotes is null ? null : [.. footnotes];
        List<FlowContentRun> contentRuns = [];
        foreach (StyledRun run in runs.Runs)
        {
            FlowContentRun content = WithRunFeatures(RunFromStyle(run.Text, run.Style ?? runs.Style), run);
            // A run counts as a reference only if its trimmed text parses as a whole
            // invariant-culture integer that is still pending. " 2 " matches footnote 2; "2a" does
            // not.
            if (pending is not null && int.TryParse(
                run.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)
                && pending.FindIndex(f => f.number == number) is int match && match >= 0)
            {
                content = content with { FootnoteNumber = number };
                pending.RemoveAt(match);
            }
            contentRuns.Add(content);
        }
        // The full footnote list is attached, including numbers no run matched.
        return new FlowParagraphItem(contentRuns) { Footnotes = footnotes };
    }

    /// <summary>
    /// Übernimmt Verknüpfung, Anker, Sprache, Hervorhebung und Querverweisziel eines Laufs in die
    /// neutrale Fassung.
    /// </summary>
    private static FlowContentRun WithRunFeatures(FlowContentRun run, StyledRun source) =>
        source.LinkUrl is null && source.LinkTarget is null && source.Anchor is null
            && source.Language is null
            && source.HighlightColor is null && source.CrossReferenceName is null
        ? run
        : run with
        {
            RunLinkUrl = source.LinkUrl,
            LinkTarget = source.LinkTarget,
            Anchor = source.Anchor,
            Language = source.Language,
            HighlightColor = source.HighlightColor,
            CrossReferenceName = source.CrossReferenceName,
        };

    private FlowContentRun RunFromStyle(string text, TextStyle? style)
    {
        // Without a style, the run is described in the body font and size.
        TextStyle resolved = style ?? new TextStyle(_style.BodyFont, _style.BodySize);
        return new FlowContentRun(
            text,
            IsBoldFont(resolved.Font) || NameContains(resolved.FontName, "bold"),
            IsItalicFont(resolved.Font) || NameContains(resolved.FontName, "italic") || NameContains(resolved.FontName, "oblique"),
            resolved.Underline,
            resolved.Color,
            resolved.FontSize > 0 ? resolved.FontSize : _style.BodySize)
        {
            Strikethrough = resolved.LineThrough,
            Rise = resolved.Rise,
            FontName = resolved.FontName,
        };
    }

    private static bool NameContains(string? name, string needle) => name is not null
        && name.Contains(needle, StringComparison.OrdinalIgnoreCase);

    private static bool IsBoldFont(StandardFont font) => font is StandardFont.HelveticaBold
        or StandardFont.HelveticaBoldOblique or StandardFont.TimesBold
        or StandardFont.TimesBoldItalic or StandardFont.CourierBold or StandardFont.CourierBoldOblique;

    private static bool IsItalicFont(StandardFont font) => font is StandardFont.HelveticaOblique
        or StandardFont.HelveticaBoldOblique or StandardFont.TimesItalic
        or StandardFont.TimesBoldItalic or StandardFont.CourierOblique or StandardFont.CourierBoldOblique;

    private static bool IsOrderedMarker(ListMarker marker) =>
        marker is ListMarker.Decimal or ListMarker.LowercaseAlpha or ListMarker.UppercaseAlpha
             or ListMarker.LowercaseRoman or ListMarker.UppercaseRoman;

    private FlowTableItem TranslateTable(TableFrame table)
    {
        int cols = table.ColumnWidths.Count;
        List<FlowTableCellItem> cells = [];
        // Every grid position becomes a cell, including positions covered by a merge. The merge
        // regions are passed on separately.
        for (int row = 0; row < table.RowCount; row++)
        {
            for (int col = 0; col < cols; col++)
            {
                cells.Add(new FlowTableCellItem(row, col, CellRuns(table.Cell(row, col))));
            }
        }
        return new FlowTableItem(table.RowCount, cols, cells, table.GetMergeRegions(), table.HeaderRowCount);
    }

    /// <summary>
    /// Die Läufe aller <see cref="TextFrame"/>s einer Tabellenzelle; andere Objekte werden übergangen.
    /// </summary>
    private IReadOnlyList<FlowContentRun> CellRuns(TableCell cell)
    {
        List<FlowContentRun> runs = [];
        foreach (LayoutObject child in cell.Objects)
        {
            if (child is TextFrame frame)
            {
                AppendFrameRuns(frame, runs);
            }
        }
        return runs;
    }

    private void AppendFrameRuns(TextFrame frame, List<FlowContentRun> runs)
    {
        // A frame's runs take precedence over its plain text. A frame with neither adds nothing.
        if (frame.Runs.Count > 0)
        {
            foreach (StyledRun run in frame.Runs)
            {
                runs.Add(RunFromStyle(run.Text, run.Style ?? frame.Style));
            }
        }
        else if (frame.Text.Length > 0)
        {
            runs.Add(RunFromStyle(frame.Text, frame.Style));
        }
    }

    private FlowContentItem? TranslateBox(BoxFrame box)
    {
        List<FlowContentRun> runs = [];
        foreach (LayoutObject child in box.Items)
        {
            AppendBoxChild(child, runs);
        }
        // A box without any text produces no item.
        return runs.Count > 0 ? new FlowParagraphItem(runs) : null;
    }

    /// <summary>
    /// Sammelt die Textobjekte einer <see cref="BoxFrame"/>, auch verschachtelter; andere Inhalte
    /// werden übergangen.
    /// </summary>
    private void AppendBoxChild(LayoutObject child, List<FlowContentRun> runs)
    {
        // Nested boxes are walked recursively. Children that are neither text nor box are skipped.
        switch (child)
        {
            case TextFrame frame:
                AppendFrameRuns(frame, runs);
                break;
            case BoxFrame innerBox:
                foreach (LayoutObject grandchild in innerBox.Items)
                {
                    AppendBoxChild(grandchild, runs);
                }
                break;
        }
    }

    private FlowContentItem? TranslateLayoutObject(LayoutObject obj) => obj switch
    {
        TextFrame frame => TranslateTextFrame(frame),
        TableFrame table => TranslateTable(table),
        ImageFrame image => new FlowImageItem(image.ImageBytes, 0, 0),
        ListFrame list => LayoutContentExport.TranslateList(list),
        BoxFrame box => TranslateBox(box),
        _ => new FlowUnsupportedItem(obj.GetType().Name),
    };

    private FlowContentItem? TranslateTextFrame(TextFrame frame)
    {
        List<FlowContentRun> runs = [];
        AppendFrameRuns(frame, runs);
        return runs.Count > 0 ? new FlowParagraphItem(runs) : null;
    }

    /// <summary>
    /// Einzelner Flussblock.
    /// </summary>
    public abstract record Block
    {
        /// <summary>
        /// Linkadresse, die über den gesamten Bereich dieses Blocks gelegt wird (siehe
        /// <see cref="LayoutObject.LinkUrl"/>); <see langword="null"/> ohne Link.
        /// </summary>
        public string? LinkUrl { get; set; }

        /// <summary>
        /// Name des Ankers im Dokument, auf den dieser Block verweist (siehe <see cref="LayoutObject.LinkTarget"/>).
        /// </summary>
        public string? LinkTargetName { get; set; }

        /// <summary>
        /// Name des Ankers, den dieser Block setzt (siehe <see cref="LayoutObject.Anchor"/>).
        /// </summary>
        public string? AnchorName { get; set; }

        /// <summary>
        /// Querverweis-Zielname des Blocks (siehe <see cref="LayoutObject.CrossReferenceName"/>).
        /// </summary>
        public string? CrossReferenceName { get; set; }

        /// <summary>Deckkraft dieses Blocks (siehe <see cref="LayoutObject.Opacity"/>).</summary>
        public double BlockOpacity { get; set; } = 1;

        /// <summary>Füllmodus dieses Blocks (siehe <see cref="LayoutObject.BlendMode"/>).</summary>
        public string? BlockBlendMode { get; set; }

        /// <summary>Registermarken dieses Blocks (siehe <see cref="LayoutObject.IndexMarkers"/>).</summary>
        public List<IndexMarker> IndexMarkers { get; } = [];

        /// <summary>
        /// Hält diesen Block beim Seitenumbruch zusammen (siehe <see cref="LayoutObject.KeepTogether"/>).
        /// </summary>
        public bool BlockKeepTogether { get; set; }

        /// <summary>Unbedingter Seitenumbruch vor diesem Block.</summary>
        public bool BlockBreakBefore { get; set; }

        /// <summary>
        /// Abstand nach diesem Block (siehe <see cref="LayoutObject.AbstandDanach"/>).
        /// </summary>
        public double? BlockAbstandDanach { get; set; }

        /// <summary>Unbedingter Seitenumbruch nach diesem Block.</summary>
        public bool BlockBreakAfter { get; set; }

        /// <summary>Mindestzahl zusammenhaltender Zeilen vor/nach einem Seitenumbruch für diesen Absatz.</summary>
        public int BlockMinLinesTogether { get; set; }

        /// <summary>Zeilenabstand für diesen Textblock (siehe <see cref="TextFrame.LineSpacing"/>).</summary>
        public LineSpacing? BlockLineSpacing { get; set; }
    }

    /// <summary>Überschrift der Ebenen 1..9.</summary>
    private sealed record HeadingBlock(
        string Text, int Level, bool KeepWithNext = false, TextStyle? Style = null) : Block;

    private sealed record ParagraphBlock(
        string Text, TextStyle? Style, bool KeepWithNext = false, bool? Hyphenate = null,
        string? HyphenLanguage = null) : Block;

    /// <summary>
    /// Absatz in einem benannten Absatzformat aus dem Formatkatalog, optional mit lokaler Abweichung
    /// und einzelnen Läufen.
    /// </summary>
    private sealed record StyledParagraphBlock(
        string Text, string StyleName, StyleOverride? Override,
        IReadOnlyList<StyledRunSpec>? Runs, StructureTag Role) : Block
    {
        /// <summary>
        /// Titel dieses Absatzes in Gliederung und Inhaltsverzeichnis (bei formatgebundenen Überschriften).
        /// </summary>
        public string? OutlineTitle { get; init; }

        /// <summary>Ebene dieses Absatzes in der Gliederung (siehe <see cref="OutlineTitle"/>).</summary>
        public int OutlineLevel { get; init; }
    }

    /// <summary>Absatz aus mehreren, je einzeln formatierten Läufen (<see cref="StyledRun"/>).</summary>
    private sealed record RunParagraphBlock(
        IReadOnlyList<StyledRun> Runs, TextStyle? Style, bool KeepWithNext = false,
        IReadOnlyList<(int number, string text)>? Footnotes = null, bool? Hyphenate = null,
        string? HyphenLanguage = null, string? StyleName = null) : Block;

    /// <summary>Absatz mit Initialbuchstaben.</summary>
    private sealed record DropCapParagraphBlock(
        string Text, DropCap Cap, TextStyle? Style, IReadOnlyList<double>? InitialColor) : Block;

    /// <summary>Vertikaler Leerraum.</summary>
    private sealed record SpacerBlock(double Height) : Block;

    /// <summary>Seitenumbruch.</summary>
    public sealed record PageBreakBlock : Block;

    /// <summary>Seitenumbruch auf eine linke bzw. rechte Seite.</summary>
    private sealed record ParityBreakBlock(PageParity Parity) : Block;

    /// <summary>Bild.</summary>
    private sealed record ImageBlock(
        ReadOnlyMemory<byte> ImageBytes, double Width, double Height, ImageFit Fit, string? AltText, string? SourcePath, bool KeepWithNext = false) : Block;

    /// <summary>Frei positioniertes, vom Text umflossenes Bild.</summary>
    private sealed record FloatingImageBlock(ReadOnlyMemory<byte> ImageBytes, double X, double Y, double Width, double Height, ImageFit Fit,
        Action<TextWrapSettings>? Configure, int PageOffset, string? AltText, string? SourcePath) : Block;

    /// <summary>Tabelle.</summary>
    private sealed record TableBlock(TableFrame Table) : Block;

    /// <summary>Box-Satz.</summary>
    private sealed record BoxBlock(BoxFrame Box) : Block;

    /// <summary>Erweiterungsrahmen, dessen Objekt erst beim Aufbau erzeugt wird (<see cref="ErweiterungsRahmen"/>).</summary>
    private sealed record RahmenBlock(ErweiterungsRahmen Rahmen) : Block;

    /// <summary>Beliebiges Layoutobjekt.</summary>
    private sealed record LayoutObjectBlock(LayoutObject Obj) : Block;

    /// <summary>Beendet den Umfluss der bisherigen Fließobjekte.</summary>
    private sealed record ClearFloatsBlock : Block;

    /// <summary>Aufzählung.</summary>
    private sealed record ListBlock(
        IReadOnlyList<string> Items, ListMarker Marker, TextStyle? Style, double Indent = 0, int StartNumber = 1) : Block;

    /// <summary>
    /// Querverweis: bleibt bis zum Layout offen, weil die Seite von <see cref="TargetName"/> erst dann
    /// feststeht; ohne aufgelöste Seite erscheint „?“ statt der Seitenzahl.
    /// </summary>
    private sealed record CrossReferenceBlock(string Prefix, string TargetName, string Suffix, TextStyle? Style) : Block;

    /// <summary>
    /// Inhaltsverzeichnis — wie <see cref="CrossReferenceBlock"/> stehen die Seitenzahlen der Einträge
    /// erst nach dem Layout fest.
    /// </summary>
    private sealed record TocBlock(TableOfContentsOptions Options) : Block;

    private sealed record NoteBlock(string Text, string NoteText, TextStyle? Style, bool IsEndnote) : Block;
}
