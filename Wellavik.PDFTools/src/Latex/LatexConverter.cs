/*
 * Converts LaTeX source to PDF bytes without a TeX engine and returns them with a report of the
 * document class, the packages and the constructs that were dropped or only approximated. Convert
 * builds a Renderer whose Run tokenizes the source, splices in \input files and expands macros. It
 * then makes separate passes for geometry, the beamer class and its overlays, fontspec and
 * microtype, and labels, citations and bibliography data, before walking the preamble and body
 * tokens. Body handlers append styled runs to a per-paragraph buffer that FlushParagraph turns
 * into FlowDocument paragraphs; headings, lists, tables, math, images and spacers go straight to
 * the FlowDocument. After layout, header and footer lines are stamped and link annotations are
 * placed by searching the extracted text. When \vfill occurred, Convert measures the free space on
 * a one-page result and runs a fresh Renderer with that spacer height filled in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AlnoTo.Fonts;
using AlnoTo.Layout;
using AlnoTo.Layout.Formel;
using AlnoTo.Layout.Pdf;
using AlnoTo.Pdf;
using AlnoTo.Pdf.Extraction;
using AlnoTo.Pdf.Rendering;
using AlnoTo.Text.Hyphenation;
using Wellavik.PDFTools.Annotations;

namespace Wellavik.PDFTools.Latex;

/// <summary>
/// LaTeX → PDF (Zyklus 32): eine Strecke fuer <c>article</c>-Dokumente ohne
/// TeX-Maschinerie — Makro-Expansion mit Scoping und <c>\input</c>
/// (<see cref="LatexMacroExpander"/>), Absaetze, Gruppen,
/// Abschnitte, Listen, Hervorhebungen, Farben, typografische Ersetzungen und Mathe
/// (Zyklus 15/30).
/// </summary>
/// <remarks>
/// Sichtbar fehlende Belege melden <see cref="LatexConversionResult.UnsupportedConstructs"/>;
/// der Satz geht weiter.
/// </remarks>
public static class LatexConverter
{
    /// <summary>
    /// Base font size in points. It is the default Style.Size, the \normalsize size, the size of
    /// inline formulas and of fallback math text, and the unit for em in ParseLength (1em = 11pt).
    /// </summary>
    private const double BaseFontSize = 11;

    /// <summary>Konvertiert eine LaTeX-Zeichenkette.</summary>
    public static LatexConversionResult Convert(string source, LatexConversionOptions? options = null)
    {
        // A null source throws here, outside the try block, so it is not turned into an error
        // report like the exception types filtered below.
        ArgumentNullException.ThrowIfNull(source);
        try
        {
            // The same options object is shared by both renderer runs below, so the second pass
            // sees the same base directory, fonts and math font.
            var effective = options ?? new LatexConversionOptions();
            var renderer = new Renderer(effective);
            var result = renderer.Run(source);
            // The free height of the page is only known after layout. The first run sets each
            // \vfill as a spacer of VfillHeightInput, which is still 0, and counts them. The
            // measured gap then feeds a second, fresh Renderer that repeats the whole conversion
            // with that height per spacer. A new instance is needed because Run accumulates state
            // such as counters, labels and notes that is never reset.
            if (renderer.VfillCount > 0)
            {
                var gap = MeasureVfill(result.Pdf, renderer.VfillCount, renderer.BottomMargin);
                // A gap of 0 (several pages, no text, or a point or less of room) keeps the first
                // result unchanged.
                if (gap > 0)
                    return new Renderer(effective) { VfillHeightInput = gap }.Run(source);
            }
            return result;
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or ArgumentException or InvalidOperationException or FormatException)
        {
            // Fallback result: an empty A4 document and a report with no class, no packages, the
            // single note "Interner Fehler beim Satz" and zero paragraph counters.
            return new LatexConversionResult(
                FlowDocumentPdf.Build(new FlowDocument(PageSize.A4)),
                new LatexConversionReport(null, [], ["Interner Fehler beim Satz"], 0, 0));
        }
    }

    /// <summary>
    /// Computes the height per \vfill for the second pass. Only a PDF with exactly one page is
    /// measured. The smallest Y of any text run on that page, minus the bottom margin and a further
    /// fixed 22 points, is split evenly over the spacers. Example: lowest Y 300, bottom margin 56
    /// and two \vfill give (300 - 56 - 22) / 2 = 111 points each. A space of one point or less
    /// returns 0.
    /// </summary>
    private static double MeasureVfill(byte[] pdf, int vfillCount, double bottomMargin)
    {
        if (vfillCount <= 0) return 0;
        var loaded = AlnoTo.Pdf.Structure.PdfDocument.Load(pdf, null).Document;
        // An unloadable document, or one with zero or several pages, returns 0, so Convert keeps
        // the first result.
        if (loaded is null || AlnoTo.Pdf.Pages.PageEditing.EnumeratePages(loaded.Resolver, loaded.Catalog).Count != 1) return 0;
        var runs = PageTextExtractor.Extract(pdf);
        var lowest = double.PositiveInfinity;
        foreach (var r in runs)
            if (r.PageIndex == 0 && r.Y < lowest) lowest = r.Y;
        // With no text run on the first page, lowest stays at infinity; returning 0 avoids
        // dividing an infinite space.
        if (double.IsInfinity(lowest)) return 0;
        var space = lowest - bottomMargin - 22;
        return space > 1 ? space / vfillCount : 0;
    }

    /// <summary>Fontspec-Wahl des Dokuments: die Familien-Namen je Rolle und Schnitt (Zyklus 57).</summary>
    private sealed class FontspecChoice
    {
        /// <summary>
        /// Maps a role and cut key such as "main-bold-italic" to the FontLibrary key that
        /// ResolveFontspec registered. Ordinal comparison makes role names case-sensitive.
        /// </summary>
        private readonly Dictionary<string, string> _names = new Dictionary<string, string>(StringComparer.Ordinal);

        public bool Any => _names.Count > 0;

        public void Set(string role, bool bold, bool italic, string name)
            => _names[Key(role, bold, italic)] = name;

        /// <summary>
        /// Looks up the exact cut first, then the regular cut of the same role. A document that
        /// only loaded a regular main font therefore still gets that font name for bold or italic
        /// text. It returns null when the role has no entry at all, and ToTextStyle then keeps the
        /// standard font.
        /// </summary>
        public string? Get(string role, bool bold, bool italic)
            => _names.TryGetValue(Key(role, bold, italic), out var n) ? n
                : _names.TryGetValue(Key(role, false, false), out var regular) ? regular : null;

        /// <summary>
        /// Builds keys like "mono", "main-bold" or "main-bold-italic". Set and Get both go through
        /// this function, so the keys they use always match.
        /// </summary>
        private static string Key(string role, bool bold, bool italic)
            => role + (bold ? "-bold" : string.Empty) + (italic ? "-italic" : string.Empty);
    }

    /// <summary>Aktueller Schriftstil innerhalb einer LaTeX-Gruppe.</summary>
    private sealed class Style
    {
        /// <summary>
        /// These fields are mutable. Declarations such as \bfseries change the instance passed in,
        /// while argument commands and groups work on a Clone, which confines the change to that
        /// argument or group.
        /// </summary>
        public bool Bold;
        public bool Italic;
        public bool Mono;
        public bool Underline;
        public double Size = BaseFontSize;
        /// <summary>
        /// Color components as handed to TextStyle; null means the default [0] chosen in
        /// ToTextStyle. Clone shares the list reference, and the code here only ever replaces the
        /// list, never edits it.
        /// </summary>
        public IReadOnlyList<double>? Color;
        public bool OpticalMargin; // microtype (Zyklus 56)

        public Style Clone() => new()
        {
            Bold = Bold, Italic = Italic, Mono = Mono, Underline = Underline,
            Size = Size, Color = Color, OpticalMargin = OpticalMargin
        };

        public TextStyle ToTextStyle(FontspecChoice? fonts = null)
        {
            // Mono wins over bold and italic, so \texttt{\textbf{x}} stays plain Courier.
            // Otherwise bold and italic combine into one of the four Helvetica cuts.
            var font = Mono ? StandardFont.Courier
                : Bold ? (Italic ? StandardFont.HelveticaBoldOblique : StandardFont.HelveticaBold)
                : Italic ? StandardFont.HelveticaOblique : StandardFont.Helvetica;
            var style = new TextStyle(font, Size, Color ?? [0]) { Underline = Underline, OpticalMarginAlignment = OpticalMargin };
            // Eine in diesem Dokument via Fontspec gewaehlte Familie (Zyklus 57) traegt den Text.
            var wished = fonts?.Get(Mono ? "mono" : "main", Bold, Italic);
            // Only the "mono" and "main" roles are looked up. A missing bold or italic cut falls
            // back to the role's regular font through FontspecChoice.Get. Without any match, the
            // standard font chosen above stays.
            return wished is null ? style : style with { FontName = wished };
        }
    }

    /// <summary>Leerer Zwischenraum fester Breite im Textfluss (\hspace).</summary>
    private sealed class BlankInlineBox : IInlineBox
    {
        /// <summary>
        /// Non-finite or non-positive widths, for example from a negative \hspace, collapse to 0,
        /// so the box never takes negative space.
        /// </summary>
        public BlankInlineBox(double width) => Width = double.IsFinite(width) && width > 0 ? width : 0;

        public double Width { get; }

        public double Ascent => 0;

        public double Descent => 0;

        /// <summary>
        /// Draws nothing; the box only reserves its Width in the line.
        /// </summary>
        public void Draw(IZeichenflaeche canvas, double xPoints, double baselinePoints)
        {
            // Unsichtbarer Zwischenraum.
        }
    }

    // Der Satz als eigener Lauf, damit ein Seiten-Nachlauf (Vorgang 138) ihn
    // mit geschaetzter Zeilenluecke wiederholen kann.
    private sealed class Renderer
    {
        /// <summary>
        /// Read for BaseDirectory, FontDirectories and MathFont.
        /// </summary>
        private LatexConversionOptions _options;
        /// <summary>
        /// Replaced by ApplyGeometry and ScanBeamer before any content is added. Page size and
        /// margins must therefore be settled before the body pass, and fonts are attached only to
        /// the final instance.
        /// </summary>
        private FlowDocument _flow;
        /// <summary>
        /// Styled runs of the paragraph being built. FlushParagraph turns them into one
        /// FlowDocument block and clears the list. \hfill stores an index into it (_fillSplit).
        /// </summary>
        private readonly List<StyledRun> _runs;
        /// <summary>
        /// Notes on constructs that were dropped or approximated; Run removes duplicates for the
        /// report.
        /// </summary>
        private readonly List<string> _unsupported;
        private readonly List<string> _packages;
        private readonly Dictionary<string, IReadOnlyList<double>> _colors;
        /// <summary>
        /// The class name goes into the report. Title, author and date are read in the preamble and
        /// feed \maketitle, beamer templates and the default beamer footer.
        /// </summary>
        private string? _documentClass;
        private string? _title, _author, _date;
        private bool _hasToc;
        /// <summary>
        /// Counters for section, subsection, subsubsection and one deeper level. SectionNumber and
        /// AddChapter maintain them during the body pass, in step with the local array in PreScan.
        /// </summary>
        private readonly int[] _counters = new int[4];
        private int _chapterCounter, _partCounter;
        private bool _hasChapters;
        private readonly Dictionary<string, string> _labels = new(StringComparer.Ordinal);
        /// <summary>
        /// Numbers run from 1 in order of first \bibitem. They are used for \cite when no .bib
        /// database is loaded, and for thebibliography entry numbers.
        /// </summary>
        private readonly Dictionary<string, int> _bibKeys = new(StringComparer.Ordinal); // bibitem-Schluessel -> Nummer
        private readonly Dictionary<string, BibTexEntry> _bibDatabase = new(StringComparer.Ordinal);
        private readonly List<string> _bibDatabaseOrder = new();
        /// <summary>
        /// Together with _citationSeen, this keeps each key cited by \cite, \citep or \citet once,
        /// in order of first citation.
        /// </summary>
        private readonly List<string> _citationOrder = new();
        private readonly HashSet<string> _citationSeen = new(StringComparer.Ordinal);
        private readonly List<string> _nociteKeys = new();
        private bool _nociteAll;
        /// <summary>
        /// Holds the enum's default value until \bibliographystyle or a biblatex style option sets
        /// it.
        /// </summary>
        private BibliographyStyle _bibStyle;
        private BstProgram? _bstProgram;
        private string _bstStyleName = string.Empty;
        /// <summary>
        /// Output text of a successful .bst run. Once it is set, citations use _bstLabels and the
        /// bibliography is drawn from this text instead of the built-in formatter.
        /// </summary>
        private string? _bstBbl;
        private readonly Dictionary<string, string> _bstLabels = new(StringComparer.Ordinal);
        private string? _bibSortingName;
        /// <summary>
        /// Author-year suffix per key, from BibliographyFormatter.DisambiguationSuffixes; the map
        /// stays empty unless the style is AuthorYear.
        /// </summary>
        private IReadOnlyDictionary<string, string> _bibYearSuffix = new Dictionary<string, string>(StringComparer.Ordinal);
        private bool _bibDatabaseLoaded;
        private IReadOnlyDictionary<string, int>? _bibNumberByKey;
        private IReadOnlyList<string> _bibOrderedKeys = [];
        private int _figureCounter;
        private int _tableCounter;
        private string? _currentFloat;
        /// <summary>
        /// Six slots, left, centre and right of header and footer. Null means an empty slot.
        /// "{page}" is passed unchanged to HeaderFooterStamper wherever the page number should
        /// appear.
        /// </summary>
        private string? _hL, _hC, _hR, _fL, _fC, _fR; // fancyhdr (Zyklus 31)
        private bool _hasHeaderFooter;
        /// <summary>
        /// Footnotes met in the current paragraph. FlushParagraph hands them to
        /// ParagraphWithFootnotes together with that paragraph and then clears the list.
        /// </summary>
        private readonly List<(int Number, string Text)> _pendingFootnotes = new();
        private int _footnoteCounter;
        private bool _hasFootnotes;
        private readonly Dictionary<string, int> _userCounters = new(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _theorems = new(StringComparer.Ordinal); // Umgebung -> Theoremkopf
        private readonly Dictionary<string, int> _theoremCounters = new(StringComparer.Ordinal);
        private readonly Dictionary<string, double> _userLengths = new(StringComparer.Ordinal); // in Punkt
        /// <summary>
        /// With _paraLinkCount and _paraHasNonLinkText, this decides in FlushParagraph whether a
        /// paragraph that is a single link and nothing else becomes a whole-paragraph link.
        /// </summary>
        private string? _paraLinkUrl;              // Link-Absatz-Erkennung
        private int _paraLinkCount;
        private bool _paraHasNonLinkText;
        private string? _language;                 // babel/polyglossia (Zyklus 55)
        private bool _germanShorthands;
        /// <summary>
        /// Set by \hfill, \dotfill and \hrulefill. The paragraph is split at _fillSplit, the run
        /// count when the command was met. _fillLeader is the fill character, or null for blank
        /// space. Only one split per paragraph is kept; a later fill command overwrites it.
        /// </summary>
        private bool _fillPending;                 // \hfill / \dotfill
        private char? _fillLeader;
        private int _fillSplit;
        /// <summary>
        /// Counts for the report: paragraphs set as one uniform run with optimal line breaking, and
        /// mixed-style paragraphs pre-broken by TryOptimalPreBreakMixed.
        /// </summary>
        private int _optimalParagraphs;
        private int _optimalRunParagraphs;
        /// <summary>
        /// Number of \vfill commands met in this run; Convert reads it after Run to decide on a
        /// second pass.
        /// </summary>
        internal int VfillCount { get; private set; }
        internal double BottomMargin => _flow.MarginBottom;
        /// <summary>
        /// Spacer height used for each \vfill. It is 0 in the first pass and set by Convert through
        /// an object initializer for the second.
        /// </summary>
        internal double VfillHeightInput;
        private readonly List<(string Text, string Url)> _paraLinks = new();
        private readonly List<(string Text, string Url)> _inlineLinks = new();
        private readonly FontspecChoice _fonts = new(); // Fontspec-Wahl (Zyklus 57)
        /// <summary>
        /// Loaded system fonts under keys like "ltx-main-b"; _flow.UseFonts is only called when at
        /// least one cut was registered.
        /// </summary>
        private readonly FontLibrary _fontLibrary = new();
        /// <summary>
        /// Raw requests from \setmainfont and the related commands: role, family, and the BoldFont
        /// and ItalicFont option values, which are empty when absent.
        /// </summary>
        private readonly List<(string Role, string Family, string Bold, string Italic)> _fontspecWishes = new();
        /// <summary>
        /// Set by ScanFontspec before the body pass. NewStyle copies it into every style it
        /// creates, which turns on optical margin alignment for that text.
        /// </summary>
        private bool _microtype;                       // typografische Extras (Zyklus 56)
        /// <summary>
        /// _beamer comes from the document class, and frame, \frametitle and overlay handling
        /// depend on it. _frames counts frames so that every frame after the first starts on a new
        /// page.
        /// </summary>
        private bool _beamer;                          // Folienstapel (Zyklus 59)
        private int _frames;
        private bool _beamerTheme;
        private string? _beamerFootTemplate, _beamerHeadTemplate;
        /// <summary>
        /// Set by an empty \setbeamertemplate{frametitle}{}. Frame titles are then still read but
        /// not set as headings.
        /// </summary>
        private bool _beamerHideFrameTitle;

        public Renderer(LatexConversionOptions options)
        {
            _options = options;
            // Default A4 page with outline generation; ApplyGeometry or ScanBeamer may replace it.
            _flow = new FlowDocument(PageSize.A4) { GenerateOutline = true };
            _runs = new List<StyledRun>();
            _unsupported = new List<string>();
            _packages = new List<string>();
            _colors = new Dictionary<string, IReadOnlyList<double>>(StringComparer.OrdinalIgnoreCase);
            _inlineLinks = new();
        }

        /// <summary>Neuer Stil mit den aktiven typografischen Extras (microtype).</summary>
        private Style NewStyle() => new() { OpticalMargin = _microtype };

        /// <summary>
        /// Runs the whole conversion once. Counters, labels, notes and the token-derived state are
        /// not reset, so a second call on the same instance would carry them over.
        /// </summary>
        public LatexConversionResult Run(string source)
        {
            var tokens = TexTokenizer.Tokenize(source);
            // \input/\include (Zyklus 52) — Quelle vor der Expansion (Makros
            // aus der Datei sind bekannt); eine nicht gefundene Datei bleibt
            // eine Meldung.
            var expanded = LatexMacroExpander.Expand(ExpandInputs(tokens, 0), _unsupported);
            // Order matters. Geometry comes first and ScanBeamer second, so a beamer class
            // replaces any geometry page. Both replace _flow, which is why fonts are attached only
            // after them.
            ApplyGeometry(expanded);
            ScanBeamer(expanded); // Folienstapel (Zyklus 59)
            // Overlay expansion runs only for beamer documents. It happens before the remaining
            // passes, which therefore see one frame copy per slide.
            if (_beamer) expanded = ExpandBeamerOverlays(expanded);
            ScanFontspec(expanded); // Schriftwahl (Zyklus 57)
            ResolveFontspec();
            if (_fonts.Any) _flow.UseFonts(_fontLibrary);
            // PreScan fills labels, citation order and .bib data before the body is set, so \ref
            // and \cite to later parts resolve. FinalizeBibliography needs the complete citation
            // list and must follow it.
            PreScan(expanded);  // Gliederung, \label, Zitate, \bibliographystyle
            FinalizeBibliography(); // \cite fuer zitierte .bib-Eintraege formatieren
            // Without \begin{document}, docStart is negative and the whole token list is treated
            // as body. Otherwise the tokens up to it go to ProcessPreamble.
            var docStart = FindDocumentStart(expanded);
            var inBody = docStart < 0;
            var index = 0;
            while (index < expanded.Count)
            {
                var t = expanded[index];
                // The begin token and its {document} group are skipped. The loop stops at
                // \end{document}, so nothing after it is processed.
                if (t.Kind == TexTokenKind.ControlWord && t.Value == "begin" && PeekEnvName(expanded, index) == "document")
                {
                    inBody = true;
                    index = SkipToAfterGroup(expanded, index + 1);
                    continue;
                }
                if (t.Kind == TexTokenKind.ControlWord && t.Value == "end" && PeekEnvName(expanded, index) == "document")
                    break;
                if (!inBody)
                {
                    // Both handlers advance the shared index past whatever they consume through
                    // the ref parameter.
                    ProcessPreamble(expanded, ref index);
                    continue;
                }
                ProcessBody(expanded, ref index);
            }
            // The last paragraph has no following break, so it is flushed explicitly before
            // hyphenation and layout.
            FlushParagraph();
            // Silbentrennung (Zyklus 55) als Nachlauf vor dem Satz.
            var hyphenator = BundledHyphenationPatterns.ForLanguage(_language);
            // Patterns come from the language found by DetectLanguage. When ForLanguage returns
            // null, no hyphenation is applied.
            if (hyphenator is not null) _flow.Hyphenate(hyphenator);
            byte[] pdf;
            FootnoteReport? footnoteReport = null;
            TableOfContentsResult tocResult = default;
            // Footnotes and a table of contents use different build paths. With footnotes, the
            // footnote build is chosen, and a \tableofcontents in the same document adds a note.
            if (_hasFootnotes)
            {
                if (_hasToc)
                    _unsupported.Add("Inhaltsverzeichnis + Fussnoten zugleich (TOC-Seitenzahlen ohne Fixpunkt)");
                pdf = FlowDocumentPdf.BuildWithFootnotes(_flow, out footnoteReport);
            }
            else
            pdf = _hasToc ? FlowDocumentPdf.BuildWithTableOfContents(_flow, out tocResult) : FlowDocumentPdf.Build(_flow);

            // Beamer-Vorlagen (Zyklus 60): ausdrueckliche Vorlagen-Texte treten
            // an die Stelle der Standard-Fusszeile.
            var hasTemplateLines = _beamerFootTemplate is not null || _beamerHeadTemplate is not null;
            // An explicit footline or headline template overwrites all three slots of its bar. The
            // text goes to the centre and left and right are cleared; an empty template clears the
            // bar entirely.
            if (hasTemplateLines)
            {
                _hasHeaderFooter = true;
                if (_beamerFootTemplate is not null)
                {
                    _fL = null;
                    _fR = null;
                    _fC = _beamerFootTemplate.Length > 0 ? _beamerFootTemplate : null;
                }
                if (_beamerHeadTemplate is not null)
                {
                    _hL = null;
                    _hR = null;
                    _hC = _beamerHeadTemplate.Length > 0 ? _beamerHeadTemplate : null;
                }
            }
            // Beamer-Folienleiste (Zyklus 59): eine Standardfolie und das Theme
            // kennen Kopf- und Fusszeile, deren letzter Eintrag die Foliennummer ist.
            if (_beamerTheme && _beamerFootTemplate is null && (!_hasHeaderFooter || hasTemplateLines))
            {
                // The theme footer (author, title, frame number) applies only without a footline
                // template. It also requires that no other header or footer was requested, unless
                // the request came from a headline template alone.
                _hasHeaderFooter = true;
                _fL = _author ?? string.Empty;
                _fC = _title ?? string.Empty;
                _fR = "{page}";
            }
            if (_hasHeaderFooter)
            {
                // Stamping failures of the filtered exception types keep the unstamped PDF and add
                // a note.
                try
                {
                    // Slot texts pass through unchanged, including "{page}"; 9 and 28 are fixed
                    // arguments of HeaderFooterOptions.
                    pdf = Editing.HeaderFooterStamper.Stamp(pdf, new Editing.HeaderFooterOptions(
                        _hL, _hC, _hR, _fL, _fC, _fR, 9, 28));
                }
                catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or ArgumentException)
                {
                    _unsupported.Add("Kopf-/Fusszeilen nicht setzbar"); // Vorgang 139: nie ganz ohne Bericht
                }
            }
            // Links that shared a paragraph with other text are annotated only now, because their
            // positions come from text extracted from the finished PDF.
            if (_inlineLinks.Count > 0)
                pdf = AddInlineLinkAnnotations(pdf, _inlineLinks);
            // Duplicate notes, such as the same unknown command met many times, appear once in the
            // report.
            var report = new LatexConversionReport(
                _documentClass, _packages, [.. _unsupported.Distinct()],
                _optimalParagraphs, _optimalRunParagraphs);
            return new LatexConversionResult(pdf, report);
        }
        // ---------------------------------------------------------- beamer

        private static readonly string[] OverlayCommands =
            ["item", "only", "uncover", "visible", "onslide", "alert", "action"];

        /// <summary>Hoechstzahl der Folien, die ein einzelner Frame aus Overlays erzeugt.</summary>
        private const int MaxOverlaySlides = 500;

        private static bool IsOverlayCommand(string name) => Array.IndexOf(OverlayCommands, name) >= 0;

        /// <summary>
        /// Parses the leading &lt;...&gt; of a text token. "&lt;3&gt;" gives 3-3, "&lt;2-&gt;"
        /// gives 2 to int.MaxValue (an open end), "&lt;-3&gt;" gives 1-3, and "&lt;1,4-5&gt;" gives
        /// two ranges. Any part that is not a positive number, or a range whose end precedes its
        /// start, rejects the whole spec; the caller then keeps the tokens unchanged. rest receives
        /// the text after '&gt;'.
        /// </summary>
        private static bool TryParseOverlaySpec(string text, out OverlaySpec spec, out string rest)
        {
            spec = null!;
            rest = string.Empty;
            // Requires at least three characters and a '>' no earlier than index 2, so "<>" and
            // "<" are rejected before splitting.
            if (text.Length < 3 || text[0] != '<') return false;
            var close = text.IndexOf('>');
            if (close < 2) return false;
            var ranges = new List<OverlayRange>();
            foreach (var part in text.Substring(1, close - 1).Split(
                ',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var dash = part.IndexOf('-');
                if (dash < 0)
                {
                    if (!int.TryParse(part, out var slideValue) || slideValue < 1) return false;
                    ranges.Add(new OverlayRange(slideValue, slideValue));
                    continue;
                }
                var a = part.Substring(0, dash).Trim();
                var b = part.Substring(dash + 1).Trim();
                var from = 1;
                var to = int.MaxValue;
                if (a.Length > 0 && (!int.TryParse(a, out from) || from < 1)) return false;
                if (b.Length > 0 && (!int.TryParse(b, out to) || to < from)) return false;
                ranges.Add(new OverlayRange(from, to));
            }
            // A spec like "<,>" splits into no parts and is rejected, so every accepted spec has
            // at least one range.
            if (ranges.Count == 0) return false;
            spec = new OverlaySpec(ranges);
            rest = text.Substring(close + 1);
            return true;
        }

        /// <summary>
        /// Zerlegt einen Frame in seine Token, die Bereiche mit Overlay-Angabe
        /// und die Positionen der \pause-Marken.
        /// </summary>
        private static (List<TexToken> Tokens, List<OverlayRegion> Regions, List<int> PausePositions) PrepareFrame(
            IReadOnlyList<TexToken> frame)
        {
            // tokens is the rewritten frame. Pause positions and region bounds are indices into
            // this list, not into frame, because spec tokens are dropped while copying.
            var tokens = new List<TexToken>(frame.Count);
            var regions = new List<OverlayRegion>();
            var pause = new List<int>();
            var itemBlockStart = -1;
            OverlaySpec? itemBlockSpec = null;
            for (var index = 0; index < frame.Count; index++)
            {
                var token = frame[index];
                // An \item spec covers everything up to the next \item or the next \end of any
                // environment. The block is closed before the current token is copied, so that
                // token lies outside the region.
                if (itemBlockSpec is not null && token.Kind == TexTokenKind.ControlWord
                    && token.Value is "item" or "end")
                {
                    regions.Add(new OverlayRegion(itemBlockStart, tokens.Count, itemBlockSpec, true));
                    itemBlockStart = -1;
                    itemBlockSpec = null;
                }
                // A \pause stays in the output at the recorded index; ExpandBeamerOverlays cuts
                // there and filters the token itself out.
                if (token.Kind == TexTokenKind.ControlWord && token.Value == "pause")
                {
                    pause.Add(tokens.Count);
                    tokens.Add(token);
                    continue;
                }
                // Only an overlay command directly followed by a text token that parses as a spec
                // is treated as an overlay. Anything else, including \item without a spec, is
                // copied unchanged.
                if (token.Kind != TexTokenKind.ControlWord || !IsOverlayCommand(token.Value)
                    || index + 1 >= frame.Count || frame[index + 1].Kind != TexTokenKind.Text
                    || !TryParseOverlaySpec(frame[index + 1].Value, out var spec, out var rest))
                {
                    tokens.Add(token);
                    continue;
                }
                index++; // die Overlay-Angabe gehoert dem Befehl
                // \item keeps its command token and opens an item block. Text after '>' in the
                // same token is kept as a separate token inside the block.
                if (token.Value == "item")
                {
                    itemBlockStart = tokens.Count;
                    itemBlockSpec = spec;
                    tokens.Add(token);
                    if (rest.Length > 0) tokens.Add(new TexToken(TexTokenKind.Text, rest));
                    continue;
                }
                // Other overlay commands are dropped themselves. The text after the spec and a
                // directly following balanced {...} argument form the region. Example: \only<2>{x}
                // becomes the tokens {x}, shown only on slide 2.
                var start = tokens.Count;
                if (rest.Length > 0) tokens.Add(new TexToken(TexTokenKind.Text, rest));
                // Depth counting copies the braces too, so nested groups in the argument stay
                // intact. index ends on the closing brace, ready for the loop's increment.
                if (index + 1 < frame.Count && frame[index + 1].Kind == TexTokenKind.BeginGroup)
                {
                    var depth = 0;
                    var content = index + 1;
                    while (content < frame.Count)
                    {
                        var inner = frame[content];
                        if (inner.Kind == TexTokenKind.BeginGroup) depth++; else if (inner.Kind == TexTokenKind.EndGroup) depth--;
                        tokens.Add(inner);
                        content++;
                        if (depth == 0) break;
                    }
                    index = content - 1;
                }
                // \alert regions do not hide. They still raise the slide total through MaxSlide,
                // but their content shows on every slide.
                regions.Add(new OverlayRegion(start, tokens.Count, spec,
                    token.Value != "alert"));
            }
            // An item block still open at the end of the frame is closed after the last token.
            if (itemBlockSpec is not null)
                regions.Add(new OverlayRegion(itemBlockStart, tokens.Count, itemBlockSpec, true));
            return (tokens, regions, pause);
        }

        /// <summary>Einzelne Overlay-Angabe eines Blocks oder eines Vortragsschritts.</summary>
        private readonly record struct OverlayRange(int From, int To);

        /// <summary>
        /// Overlay-Angabe zwischen zwei spitzen Klammern (Vorgang 176):
        /// durch Beistriche getrennte Nummern und abgegrenzte Spannen.
        /// Ein offenes Ende heisst „bis zur Folie, die zuletzt setzt".
        /// </summary>
        private sealed record OverlaySpec(IReadOnlyList<OverlayRange> Ranges)
        {
            public bool Covers(int slide)
                => Ranges.Any(r => slide >= r.From && slide <= r.To);

            /// <summary>
            /// Number of slides a spec asks for: the largest finite end, or the start of an open
            /// range. Example: &lt;1,3-&gt; needs 3 slides. An empty range list gives 1.
            /// </summary>
            public int MaxSlide
                => Ranges.Count == 0 ? 1
                   : Ranges.Max(r => r.To == int.MaxValue ? r.From : r.To);
        }

        /// <summary>Ausgeblendeter Token-Bereich mit seiner Overlay-Angabe.</summary>
        private readonly record struct OverlayRegion(int Start, int End, OverlaySpec Spec, bool Hides);

        /// <summary>
        /// Setzt jeden Frame mit \pause oder Overlay-Angaben als Folge
        /// kumulativer Folien aus; alle uebrigen Token gehen unveraendert weiter.
        /// </summary>
        private List<TexToken> ExpandBeamerOverlays(IReadOnlyList<TexToken> tokens)
        {
            // Tokens outside frames are copied unchanged.
            var output = new List<TexToken>(tokens.Count);
            for (var index = 0; index < tokens.Count; index++)
            {
                if (tokens[index].Kind != TexTokenKind.ControlWord || tokens[index].Value != "begin"
                    || PeekEnvName(tokens, index) != "frame")
                {
                    output.Add(tokens[index]);
                    continue;
                }
                // Den gesamten Body einschliesslich \end{frame} lesen.
                var begin = index;
                // depth counts every \begin and \end, not only those of frames. The frame
                // therefore ends at the \end that balances its own \begin, and end then points
                // past that environment's name group.
                var depth = 0;
                var end = index;
                for (var at = index; at < tokens.Count; at++)
                {
                    if (tokens[at].Kind == TexTokenKind.ControlWord && tokens[at].Value == "begin") { depth++; continue; }
                    if (tokens[at].Kind == TexTokenKind.ControlWord && tokens[at].Value == "end")
                    {
                        depth--;
                        if (depth == 0) { end = SkipToAfterGroup(tokens, at + 1); break; }
                    }
                }
                // No balancing \end was found, so the \begin token is copied on its own and
                // scanning continues with the next token.
                if (end <= begin) { output.Add(tokens[index]); continue; }
                var frame = new List<TexToken>();
                for (var at = begin; at < end; at++) frame.Add(tokens[at]);
                var (body, regions, pausePositions) = PrepareFrame(frame);
                // Frames without \pause and without accepted overlay specs are emitted once, as
                // prepared.
                if (pausePositions.Count == 0 && regions.Count == 0)
                {
                    output.AddRange(body);
                    index = end - 1;
                    continue;
                }
                // Slide count: one more than the number of pauses, raised to the highest slide any
                // spec names. Example: two \pause and an <4-> spec give max(3, 4) = 4 slides.
                var slides = pausePositions.Count + 1;
                foreach (var region in regions) slides = Math.Max(slides, region.Spec.MaxSlide);
                if (slides > MaxOverlaySlides)
                {
                    _unsupported.Add($"Beamer: Overlay-Angabe mit {slides} Folien — gesetzt werden die ersten {MaxOverlaySlides}");
                    slides = MaxOverlaySlides;
                }
                // trailing is the last \end and everything after it in the frame, i.e. the closing
                // \end{frame}. It is appended to every slide cut short by a \pause, so each copy
                // remains a complete frame.
                var trailing = new List<TexToken>();
                for (var at = body.Count - 1; at >= 0; at--)
                {
                    trailing.Insert(0, body[at]);
                    if (body[at].Kind == TexTokenKind.ControlWord && body[at].Value == "end") break;
                }
                // Slide n shows the body up to the n-th \pause, or all of it once the pauses are
                // used up, without \pause tokens and without regions whose spec excludes n.
                // Example: one \pause at index 10 of a 20-token body gives slide 1 = tokens 0..9
                // plus \end{frame}, and slide 2 = every token except the \pause.
                for (var slide = 1; slide <= slides; slide++)
                {
                    var cut = slide - 1 < pausePositions.Count ? pausePositions[slide - 1] : body.Count;
                    for (var at = 0; at < cut; at++)
                    {
                        if (body[at].Kind == TexTokenKind.ControlWord && body[at].Value == "pause") continue;
                        if (!IsHiddenOnSlide(regions, at, slide)) output.Add(body[at]);
                    }
                    if (cut < body.Count) output.AddRange(trailing);
                }
                index = end - 1;
            }
            return output;
        }

        /// <summary>
        /// A token is hidden when any hiding region that contains it excludes the slide. With
        /// overlapping regions, all of them must cover the slide for the token to appear.
        /// </summary>
        private static bool IsHiddenOnSlide(IReadOnlyList<OverlayRegion> regions, int index, int slide)
        {
            foreach (var region in regions)
                if (region.Hides && index >= region.Start && index < region.End && !region.Spec.Covers(slide)) return true;
            return false;
        }

        /// <summary>
        /// \documentclass{beamer} (Zyklus 59) schaltet das Folienstapel- und
        /// Fusszeilen-Verhalten frei; die Klassenoption 169 waehlt
        /// die wide-Folie.
        /// </summary>
        private void ScanBeamer(IReadOnlyList<TexToken> tokens)
        {
            // Only the first \documentclass is checked; any other class returns at once and leaves
            // _beamer false.
            var class169 = false;
            for (var index = 0; index < tokens.Count; index++)
            {
                var token = tokens[index];
                if (token.Kind != TexTokenKind.ControlWord || token.Value != "documentclass") continue;
                var at = index + 1;
                var options = ReadOptionalRaw(tokens, ref at) ?? string.Empty;
                if (PlainText(ReadGroupArg(tokens, ref at)).Trim() != "beamer") return;
                _beamer = true;
                // "169" anywhere in the class options selects the wide slide.
                class169 = options.Contains("169", StringComparison.Ordinal);
                break;
            }
            if (!_beamer) return;
            // Breite x Hoehe in mm: 4:3 = 128 x 96 (362.83 x 272.13 pt),
            // wide = 160 x 90 (453.54 x 255.12 pt) — Beamer-Standardfolien.
            var width = (class169 ? 160d : 128d) * 2.834645669291339;
            var height = (class169 ? 90d : 96d) * 2.834645669291339;
            // The slide page replaces any geometry page set before. DocumentStyle takes the top,
            // right, bottom and left margins (18, 20, 14, 20 points) in the same order as in
            // ParseGeometry.
            _flow = new FlowDocument(
                new PageSize(width, height),
                new DocumentStyle(18, 20, 14, 20, StandardFont.Helvetica, BaseFontSize, 0, 6))
            { GenerateOutline = true };
        }
        // ------------------------------------ Schriftwahl fontspec (Zyklus 57)

        /// <summary>Einsammeln der \set...font-Aufrufe und des microtype-Pakets.</summary>
        private void ScanFontspec(IReadOnlyList<TexToken> tokens)
        {
            // Scans the whole token list, preamble and body alike. ProcessPreamble later only
            // skips these commands' arguments.
            for (var index = 0; index < tokens.Count; index++)
            {
                var token = tokens[index];
                if (token.Kind != TexTokenKind.ControlWord) continue;
                if (token.Value is "setmainfont" or "setsansfont" or "setmonofont" or "setromanfont")
                {
                    // \setromanfont and \setmainfont share the "main" role.
                    var role = token.Value switch
                    {
                        "setmonofont" => "mono",
                        "setsansfont" => "sans",
                        _ => "main",
                    };
                    var at = index + 1;
                    var options = ReadOptionalRaw(tokens, ref at);
                    var family = PlainText(ReadGroupArg(tokens, ref at)).Trim();
                    // An empty family name is ignored without a note.
                    if (family.Length == 0) continue;
                    _fontspecWishes.Add((role, family,
                        OptionValue(options, "BoldFont"), OptionValue(options, "ItalicFont")));
                    continue;
                }
                // \usepackage{microtype} (Zyklus 56): Protrusion/Expansion als
                // typografische Schalter — der optische Randausgleich wirkt,
                // die Glyphenstauchung nicht.
                if (token.Value == "usepackage")
                {
                    var at = index + 1;
                    ReadOptionalRaw(tokens, ref at);
                    if (PlainText(ReadGroupArg(tokens, ref at)).Trim() == "microtype")
                    {
                        _microtype = true;
                        _unsupported.Add("microtype: der optische Randausgleich (Protrusion) wirkt; die Font-Expansion (Glyphen leicht stauchen/dehnen) ist nicht umgesetzt");
                    }
                }
            }
        }

        /// <summary>
        /// Gewuenschte Familien auf Systemschriften auflegen, die in den
        /// erlaubten Ordnern stehen (<see cref="SystemFontMatcher"/>). Eine nicht
        /// aufgeloeste Familie faellt auf die Standard-14-Schrift zurueck und wird gemeldet.
        /// </summary>
        private void ResolveFontspec()
        {
            // Without fontspec requests, no directory is consulted and no note is added.
            if (_fontspecWishes.Count == 0) return;
            // Vorgang 150: welche Ordner erlaubt sind, sagt die Gegenstelle —
            // ohne Liste bleibt es bei den Standard-14-Schriften (mit Meldung).
            var directories = _options.FontDirectories;
            // Font lookup is limited to the directories in the options. Null or empty leaves every
            // request on the standard fonts, with one note.
            if (directories is null || directories.Count <= 0)
            {
                _unsupported.Add("fontspec: keine Schriftordner erlaubt (LatexConversionOptions.FontDirectories) — es bleibt bei den Standard-14-Schriften");
                return;
            }
            IReadOnlyList<SystemFont> available;
            // A directory set that cannot be listed stops all fontspec resolution with one note.
            try { available = SystemFonts.ListIn(directories); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _unsupported.Add("fontspec: die Schriftordner sind nicht lesbar");
                return;
            }
            foreach (var (role, family, boldFamily, italicFamily) in _fontspecWishes)
            {
                var loaded = false;
                // Each request tries all four cuts. Bold-only uses the BoldFont option and
                // italic-only the ItalicFont option when given; regular and bold-italic use the
                // main family. The match name gets ",Bold" and/or ",Italic" appended, for example
                // "Family,Bold,Italic".
                foreach (var (bold, italic) in new[] { (false, false), (true, false), (false, true), (true, true) })
                {
                    var wish = bold && !italic && boldFamily.Length > 0 ? boldFamily
                        : italic && !bold && italicFamily.Length > 0 ? italicFamily : family;
                    var name = wish + (bold ? ",Bold" : string.Empty) + (italic ? ",Italic" : string.Empty);
                    var match = SystemFontMatcher.Match(name, available);
                    // Cuts without a match are skipped; FontspecChoice.Get later falls back to the
                    // role's regular cut for them.
                    if (match is null) continue;
                    try
                    {
                        // Library keys name one role and cut, e.g. "ltx-mono" for regular
                        // monospace or "ltx-main-b-i" for bold italic main text.
                        var key = "ltx-" + role + (bold ? "-b" : string.Empty) + (italic ? "-i" : string.Empty);
                        _fontLibrary.Add(key, match.Load());
                        _fonts.Set(role, bold, italic, key);
                        loaded = true;
                    }
                    catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException) { }
                }
                // A cut that fails to load is skipped silently; only a request where no cut loaded
                // at all gets this note.
                if (!loaded) _unsupported.Add($"fontspec: die Schriftfamilie '{family}' ist in den erlaubten Ordnern nicht zu finden");
            }
        }

        /// <summary>Wert eines key=value aus einer fontspec-Optionszeile.</summary>
        private static string OptionValue(string? options, string key)
        {
            // Returns the value of key=value in a comma list, with the key compared
            // case-insensitively and surrounding braces removed: OptionValue("BoldFont={X B},
            // Scale=0.9", "boldfont") gives "X B". A missing option list or key gives an empty
            // string, which ResolveFontspec reads as "use the main family".
            if (string.IsNullOrWhiteSpace(options)) return string.Empty;
            foreach (var part in options.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var eq = part.IndexOf('=');
                if (eq > 0 && part.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                    return part.Substring(eq + 1).Trim().Trim('{', '}').Trim();
            }
            return string.Empty;
        }

        /// <summary>
        /// Vorab-Durchgang (Vorgang 87): Gliederung, \label-Nummern, Zitate und
        /// Literaturangaben vorab, damit Querverweise unabhaengig vom Absatzfluss aufloesen.
        /// </summary>
        private void PreScan(IReadOnlyList<TexToken> tokens)
        {
            // Recomputes heading numbers with local counters the same way SectionNumber and
            // AddChapter will in the body pass, so a label gets the number of the heading it
            // follows. Example: \section, \section, \subsection, \label{x} gives x = "2.1". With
            // \chapter, \chapter, \section, \subsection before the label it gives "2.1.1".
            var pre = new int[4];
            var chapterCounter = 0;
            var hasChapters = false;
            // Steps this level, zeroes all deeper levels and joins levels 1 to level with dots,
            // with the chapter number in front once any \chapter was seen.
            string NumberOf(int level)
            {
                pre[level - 1]++;
                for (var deeper = level; deeper < pre.Length; deeper++) pre[deeper] = 0;
                var parts = pre.Take(level);
                return hasChapters ? string.Join('.', new[] { chapterCounter }.Concat(parts)) : string.Join('.', parts);
            }
            // Number of the last numbered heading; a label before any such heading gets "?".
            var current = string.Empty;
            var anonymous = 0;
            // A '*' control symbol right after the command marks an unnumbered heading. For
            // sections it neither steps counters nor changes current; a starred \chapter still
            // resets the section counters.
            bool Starred(int at) => at < tokens.Count && tokens[at].Kind == TexTokenKind.ControlSymbol && tokens[at].Value == "*";
            for (var index = 0; index < tokens.Count; index++)
            {
                var token = tokens[index];
                if (token.Kind != TexTokenKind.ControlWord) continue;
                switch (token.Value)
                {
                    case "chapter": hasChapters = true; if (!Starred(index + 1)) chapterCounter++; for (var j = 0; j < pre.Length; j++) pre[j] = 0; current = chapterCounter.ToString(CultureInfo.InvariantCulture); break;
                    case "section": if (!Starred(index + 1)) current = NumberOf(1); break;
                    case "subsection": if (!Starred(index + 1)) current = NumberOf(2); break;
                    case "subsubsection": if (!Starred(index + 1)) current = NumberOf(3); break;
                    case "label":
                        {
                            var at = index + 1;
                            var key = PlainText(ReadGroupArg(tokens, ref at)).Trim();
                            // Only the first \label with a given key is kept, matching the lookup
                            // done by \ref.
                            if (key.Length > 0 && !_labels.ContainsKey(key)) _labels[key] = current.Length > 0 ? current : "?";
                            break;
                        }
                    case "bibitem":
                        {
                            var at = index + 1;
                            SkipOptional(tokens, ref at);
                            var key = PlainText(ReadGroupArg(tokens, ref at)).Trim();
                            // \bibitem keys are numbered 1, 2, ... in order of first appearance;
                            // the optional [label] is skipped here.
                            if (key.Length > 0 && !_bibKeys.ContainsKey(key)) _bibKeys[key] = ++anonymous;
                            break;
                        }
                    case "citep" or "citet" or "cite":
                        {
                            var at = index + 1;
                            SkipOptional(tokens, ref at);
                            // A multi-key \cite{a,b} is split on commas. HashSet.Add returns false
                            // for repeats, so the order is that of first citation.
                            foreach (var key in SplitBibKeys(PlainText(ReadGroupArg(tokens, ref at)).Trim()))
                                if (_citationSeen.Add(key)) _citationOrder.Add(key);
                            break;
                        }
                    case "nocite":
                        {
                            var at = index + 1;
                            var keys = PlainText(ReadGroupArg(tokens, ref at)).Trim();
                            // \nocite{*} selects the whole database in FinalizeBibliography; other
                            // \nocite keys come after the cited ones.
                            if (keys == "*") _nociteAll = true;
                            else _nociteKeys.AddRange(SplitBibKeys(keys));
                            break;
                        }
                    case "bibliographystyle":
                        {
                            var at = index + 1;
                            var name = PlainText(ReadGroupArg(tokens, ref at)).Trim();
                            // Sets the built-in style from the name and tries a matching .bst
                            // file. A found and readable .bst takes precedence later, in
                            // FinalizeBibliography.
                            _bibStyle = BibliographyFormatter.StyleFromName(name);
                            LoadBstStyle(name);
                            break;
                        }
                    case "usepackage":
                        {
                            // \usepackage[defernumbers=true,style=alphabetic,...]{biblatex}
                            var at = index + 1;
                            var options = ReadOptionalRaw(tokens, ref at);
                            var package = PlainText(ReadGroupArg(tokens, ref at)).Trim();
                            // Only biblatex with options matters here; its style and sorting
                            // options adjust the built-in bibliography.
                            if (package != "biblatex" || options.Length == 0) break;
                            ApplyBiblatexOptions(options);
                            break;
                        }
                    case "bibliography" or "addbibresource":
                        {
                            var at = index + 1;
                            var files = PlainText(ReadGroupArg(tokens, ref at)).Trim();
                            // Each \bibliography or \addbibresource loads its files at once, so
                            // data from several such commands accumulates.
                            LoadBibDatabase(files);
                            break;
                        }
                }
            }
        }

        // ------------------------------------------ \input/\include (Zyklus 52)

        private IReadOnlyList<TexToken> ExpandInputs(IReadOnlyList<TexToken> tokens, int depth)
        {
            // Without a base directory the tokens come back unchanged and \input stays in place as
            // a command token. Nesting deeper than 8 levels also stops expansion, which bounds a
            // file that inputs itself.
            if (depth > 8 || string.IsNullOrEmpty(_options.BaseDirectory)) return tokens;
            var result = new List<TexToken>(tokens.Count);
            var index = 0;
            while (index < tokens.Count)
            {
                var token = tokens[index];
                // The file name is the following group or single token. The file's tokens are
                // expanded recursively and spliced in place of the command, before macro
                // expansion, so definitions inside included files reach LatexMacroExpander.
                if (token.Kind == TexTokenKind.ControlWord && token.Value is "input" or "include")
                {
                    index++;
                    var name = PlainText(ReadGroupArg(tokens, ref index)).Trim();
                    var content = ReadTexFile(name);
                    // A missing or unreadable file drops the command and adds one note per
                    // occurrence.
                    if (content is not null)
                        result.AddRange(ExpandInputs(TexTokenizer.Tokenize(content), depth + 1));
                    else
                        _unsupported.Add($"\\input/\\include {name} (nicht gefunden/kein Basisverzeichnis)");
                    continue;
                }
                result.Add(token);
                index++;
            }
            return result;
        }

        private string? ReadTexFile(string name)
        {
            try
            {
                // ResolveFile tries the name as given, then with ".tex", then with the image and
                // PDF extensions. I/O, permission and path errors count as "not found".
                var path = ResolveFile(name, ".tex");
                return path is null ? null : File.ReadAllText(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                return null;
            }
        }

        private string? ReadBibFile(string name)
        {
            try
            {
                var path = ResolveFile(name, ".bib");
                return path is null ? null : File.ReadAllText(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                return null;
            }
        }

        /// <summary>Laedt eine .bst-Datei aus dem Basisverzeichnis (Vorgang 141).</summary>
        private void LoadBstStyle(string styleName)
        {
            // An empty name does nothing. A style with no .bst file under the base directory is
            // not an error; the built-in formatter for the style name stays in charge.
            if (styleName.Length == 0) return;
            string? source;
            try
            {
                var path = ResolveFile(styleName, ".bst");
                source = path is null ? null : File.ReadAllText(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                _unsupported.Add($"\\bibliographystyle {styleName}: die .bst-Datei ist nicht lesbar ({ex.GetType().Name}).");
                return;
            }
            if (source is null) return; // Datei nicht im Baum — der eigene Weg greift
            // A parse error leaves _bstProgram as it was and adds a note. A successful parse
            // replaces any earlier .bst and remembers its name for later notes.
            try { _bstProgram = BstReader.Read(source); _bstStyleName = styleName; }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
            { _unsupported.Add($"\\bibliographystyle {styleName}: die .bst-Datei ist nicht lesbar ({ex.Message})"); }
        }

        /// <summary>Fuehrt das geladene .bst mit der geordneten .bib-Datenbank aus.</summary>
        private void RunBstStyle(IReadOnlyList<string> order)
        {
            // Every key in order must exist in _bibDatabase; FinalizeBibliography filters the keys
            // before calling.
            if (_bstProgram is null) return;
            var entries = new List<BibTexEntry>();
            foreach (var key in order) entries.Add(_bibDatabase[key]);
            var run = BstInterpreter.Run(_bstProgram, entries);
            foreach (var warning in run.Warnings) _unsupported.Add($".bst {_bstStyleName}: {warning}");
            // A failed run reports its gaps and clears _bstProgram. Because _bstBbl stays null,
            // FinalizeBibliography continues with the built-in formatting.
            if (!run.Ok)
            {
                foreach (var gap in run.Unsupported) _unsupported.Add($".bst {_bstStyleName}: {gap}");
                _unsupported.Add($"\\bibliographystyle {_bstStyleName}: der Stil liess sich nicht ausfuehren — das Literaturverzeichnis entsteht nach dem eingebauten Weg.");
                _bstProgram = null;
                return;
            }
            _bstBbl = run.Bbl;
            CollectBstLabels(run.Bbl);
        }

        /// <summary>Marken der erzeugten \bibitem-Eintraege (eckige Klammern oder Zaehler).</summary>
        private void CollectBstLabels(string bbl)
        {
            // Scans the .bst output for \bibitem[label]{key}. The label is the bracket text, or
            // the running count of \bibitem occurrences when no brackets are present. Example:
            // "\bibitem[AB99]{x}" maps x to "AB99", and a third, bracketless "\bibitem{y}" maps y
            // to "3". An unclosed bracket or brace stops the scan.
            var at = 0;
            var number = 0;
            while (true)
            {
                at = bbl.IndexOf("\\bibitem", at, StringComparison.Ordinal);
                if (at < 0) break;
                at += "\\bibitem".Length;
                number++;
                var label = string.Empty;
                while (at < bbl.Length && char.IsWhiteSpace(bbl[at])) at++;
                if (at < bbl.Length && bbl[at] == '[')
                {
                    var close = bbl.IndexOf(']', at);
                    if (close < 0) break;
                    label = bbl[(at + 1)..close];
                    at = close + 1;
                }
                while (at < bbl.Length && char.IsWhiteSpace(bbl[at])) at++;
                if (at < bbl.Length && bbl[at] == '{')
                {
                    var close = bbl.IndexOf('}', at);
                    if (close < 0) break;
                    var key = bbl[(at + 1)..close];
                    at = close + 1;
                    _bstLabels[key] = label.Length > 0 ? label : number.ToString(CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// Weitere biblatex-Optionen auf die eigene Darstellung abbilden
        /// (Vorgang 110): Reihenfolge und Zaehlung werden beim
        /// Literaturverzeichnis umgesetzt, biblatex/biber selbst laeuft nicht.
        /// </summary>
        private void ApplyBiblatexOptions(string options)
        {
            // Only key=value parts count. style, bibstyle and citestyle all set the one built-in
            // style, and a later option overwrites an earlier one. sorting is stored by name and
            // resolved in FinalizeBibliography.
            foreach (var part in options.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var eq = part.IndexOf('=');
                if (eq <= 0) continue;
                var key = part.Substring(0, eq).Trim().ToLowerInvariant();
                var value = part.Substring(eq + 1).Trim();
                switch (key)
                {
                    case "style" or "bibstyle" or "citestyle":
                        _bibStyle = BibliographyFormatter.StyleFromName(value);
                        break;
                    case "sorting":
                        _bibSortingName = value;
                        break;
                }
            }
        }

        /// <summary>
        /// Splits on commas, trims, and drops empty entries: "a, b,,c" gives a, b, c.
        /// </summary>
        private static IReadOnlyList<string> SplitBibKeys(string keys)
            => keys.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        /// <summary>
        /// Loads every comma-separated file. The first entry for a key wins across all files, and
        /// _bibDatabaseOrder keeps file order, which \nocite{*} uses. _bibDatabaseLoaded is set
        /// once any file was read, even one without entries.
        /// </summary>
        private void LoadBibDatabase(string names)
        {
            foreach (var file in SplitBibKeys(names))
            {
                var source = ReadBibFile(file);
                if (source is null)
                {
                    _unsupported.Add($"\\bibliography/\\addbibresource {file} (nicht gefunden/kein Basisverzeichnis)");
                    continue;
                }
                var database = BibTexParser.Parse(source);
                foreach (var gap in database.Unsupported)
                    _unsupported.Add($".bib {file}: {gap}");
                foreach (var entry in database.Entries)
                    if (_bibDatabase.TryAdd(entry.Key, entry))
                        _bibDatabaseOrder.Add(entry.Key);
                _bibDatabaseLoaded = true;
            }
        }

        /// <summary>
        /// Nach dem Vorablauf: zitierte .bib-Eintraege bekommen ihre Reihenfolge,
        /// Marken (Autor-Jahr oder Nummer) und gegebenenfalls den .bst-Lauf.
        /// </summary>
        private void FinalizeBibliography()
        {
            // Without a .bib database there is nothing to finalize; citations then fall back to
            // \bibitem numbers.
            if (!_bibDatabaseLoaded) return;
            // Selection is all database entries for \nocite{*}; otherwise it is the cited keys in
            // citation order, followed by \nocite keys. Unknown keys are dropped and repeats are
            // kept once.
            var keys = _nociteAll ? _bibDatabaseOrder
                : _citationOrder.Concat(_nociteKeys);
            var selected = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var key in keys)
                if (_bibDatabase.ContainsKey(key) && seen.Add(key)) selected.Add(key);
            // An explicit biblatex sorting name wins over the style's default sorting. None keeps
            // the selection order, so entries are then numbered by first citation.
            var sorting = BibliographyFormatter.SortingFromName(_bibSortingName, BibliographyFormatter.DefaultSorting(_bibStyle));
            if (sorting != BibliographySorting.None)
            {
                var sorted = new List<string>(selected);
                sorted.Sort((x, y) => BibliographyFormatter.CompareForSorting(_bibDatabase[x], _bibDatabase[y], sorting));
                selected = sorted;
            }
            _bibOrderedKeys = selected;
            if (_bstProgram is not null)
            {
                // The .bst gets the cited and \nocite keys in citation order, or the full
                // selection when nothing was cited or \nocite{*} was used. Successful .bst output
                // ends finalization; suffixes and numbers are then not computed.
                var run = _citationOrder.Concat(_nociteKeys).Distinct().Where(_bibDatabase.ContainsKey).ToArray();
                RunBstStyle(run.Length > 0 && !_nociteAll ? run! : selected);
                if (_bstBbl is not null) return;
            }
            // Only author-year styles compute suffixes, through
            // BibliographyFormatter.DisambiguationSuffixes; other styles get an empty map.
            _bibYearSuffix = _bibStyle == BibliographyStyle.AuthorYear
                ? BibliographyFormatter.DisambiguationSuffixes(selected.Select(k => _bibDatabase[k]))
                : new Dictionary<string, string>(StringComparer.Ordinal);
            // Numeric styles number the final order from 1, so the third selected key cites as 3.
            if (_bibStyle == BibliographyStyle.Numeric)
            {
                var numbers = new Dictionary<string, int>(StringComparer.Ordinal);
                for (var position = 0; position < selected.Count; position++) numbers[selected[position]] = position + 1;
                _bibNumberByKey = numbers;
            }
        }

        /// <summary>Zitiermarke fuer \cite/\citep/\citet (biblatex-Befehlsnamen).</summary>
        private string FormatCitation(string name, IReadOnlyList<string> keys)
        {
            // Order of precedence: without a .bib database, \bibitem numbers; with .bst output,
            // its labels; for a numeric style, positions; otherwise author-year text. Unknown keys
            // show "?". Example: numeric keys at positions 2 and 5 give "[2, 5]".
            if (!_bibDatabaseLoaded)
            {
                var placeholder = keys.Select(k => _bibKeys.TryGetValue(k, out var number) ? number.ToString() : "?");
                return "[" + string.Join(", ", placeholder) + "]";
            }
            if (_bstBbl is not null)
            {
                var fromStyle = keys.Select(k => _bstLabels.GetValueOrDefault(k, "?"));
                return "[" + string.Join(", ", fromStyle) + "]";
            }
            if (_bibStyle == BibliographyStyle.Numeric)
            {
                var numbers = keys.Select(k => _bibNumberByKey is not null && _bibNumberByKey.TryGetValue(k, out var number)
                    ? number.ToString() : "?");
                return "[" + string.Join(", ", numbers) + "]";
            }
            // \citet joins textual citations with ", "; \cite and \citep put author-year marks in
            // one pair of parentheses, separated by "; ".
            if (name == "citet")
                return string.Join(", ", keys.Select(k => BibliographyFormatter.FormatCiteTextual(_bibDatabase.GetValueOrDefault(k), k, SuffixFor(k))));
            return "(" + string.Join("; ", keys.Select(k => BibliographyFormatter.FormatCiteAuthorYear(_bibDatabase.GetValueOrDefault(k), k, SuffixFor(k)))) + ")";
        }

        private string SuffixFor(string key) => _bibYearSuffix.TryGetValue(key, out var suffix) ? suffix : string.Empty;

        private void RenderBibliographyFromBib()
        {
            // With .bst output, the bibliography comes from that text. Otherwise each key in
            // _bibOrderedKeys becomes a 10-point Helvetica paragraph under a "Literatur" heading,
            // with the number in front for numeric styles.
            if (_bstBbl is not null) { RenderBstBibliography(_bstBbl); return; }
            FlushParagraph();
            _flow.Heading("Literatur", 1);
            foreach (var key in _bibOrderedKeys)
            {
                // The fields are TeX text ("The {\TeX}book"), so the entry is flattened like body text.
                var text = PlainText(TexTokenizer.Tokenize(BibliographyFormatter.FormatReference(_bibDatabase[key], SuffixFor(key))));
                var marker = _bibStyle == BibliographyStyle.Numeric
                    ? BibliographyFormatter.FormatCiteNumeric(_bibNumberByKey?.GetValueOrDefault(key)) + "  " : string.Empty;
                _flow.Paragraph(marker + text, new TextStyle(StandardFont.Helvetica, 10, [0]));
            }
        }

        /// <summary>
        /// Datei relativ zum Basisverzeichnis; Pfade ausserhalb des Verzeichnisses
        /// werden nicht aufgeloest. Ohne Endung wird die Standard-Endung und dann
        /// eine Bild-/PDF-Endung probiert.
        /// </summary>
        private string? ResolveFile(string name, string? defaultExtension = null)
        {
            // Resolves a name against the base directory. Backslashes become '/', the combined
            // path is normalized, and it must start with the base directory plus a separator,
            // compared case-insensitively. Example: "img/a" with base "/doc" tries /doc/img/a,
            // then that path with the default extension, then .pdf, .png, .jpg, .jpeg and .gif.
            // "../x" normalizes outside /doc and gives null.
            var baseDirectory = _options.BaseDirectory;
            if (string.IsNullOrEmpty(baseDirectory)) return null;
            var relative = name.Replace('\\', '/');
            var full = Path.GetFullPath(Path.Combine(baseDirectory, relative));
            var root = Path.GetFullPath(baseDirectory);
            // The trailing separator makes a path such as /doc2/x fail the prefix test for base
            // /doc.
            if (!root.EndsWith(Path.DirectorySeparatorChar)) root += Path.DirectorySeparatorChar;
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return null;
            if (File.Exists(full)) return full;
            if (defaultExtension is not null && File.Exists(full + defaultExtension)) return full + defaultExtension;
            foreach (var extension in new[] { ".pdf", ".png", ".jpg", ".jpeg", ".gif" })
                if (File.Exists(full + extension)) return full + extension;
            return null;
        }

        /// <summary>Seitenformat und Raender aus \usepackage[...]{geometry} und \geometry{...}.</summary>
        private void ApplyGeometry(IReadOnlyList<TexToken> tokens)
        {
            var options = string.Empty;
            for (var index = 0; index < tokens.Count; index++)
            {
                var token = tokens[index];
                if (token.Kind == TexTokenKind.ControlWord && token.Value == "usepackage")
                {
                    var at = index + 1;
                    var raw = ReadOptionalRaw(tokens, ref at);
                    if (PlainText(ReadGroupArg(tokens, ref at)).Trim() == "geometry") options += "," + raw;
                }
                else if (token.Kind == TexTokenKind.ControlWord && token.Value == "geometry")
                {
                    var at = index + 1;
                    options += "," + PlainText(ReadGroupArg(tokens, ref at)).Trim();
                }
            }
            if (options.Length == 0) return;
            var (size, style) = ParseGeometry(options);
            _flow = new FlowDocument(size, style) { GenerateOutline = true };
        }

        private static (PageSize Size, DocumentStyle Style) ParseGeometry(string opts)
        {
            // Starts from A4 and a 56-point margin; a specific side wins over margin, which wins
            // over 56. Example: "a5paper,landscape,margin=2cm,left=1in" gives 595.28 x 419.53
            // points, a left margin of 72, and about 56.69 on the other three sides.
            var width = PageSize.A4.WidthPoints;
            var height = PageSize.A4.HeightPoints;
            var landscape = false;
            double? margin = null, left = null, right = null, top = null, bottom = null;
            foreach (var part in opts.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var eq = part.IndexOf('=');
                // Keys are lower-cased. Parts without '=' are flags such as a4paper, and unknown
                // keys are ignored.
                var key = (eq < 0 ? part : part.Substring(0, eq)).Trim().ToLowerInvariant();
                var value = eq < 0 ? string.Empty : part.Substring(eq + 1).Trim();
                switch (key)
                {
                    case "a4paper": (width, height) = (595.28, 841.89); break;
                    case "a5paper": (width, height) = (419.53, 595.28); break;
                    case "a3paper": (width, height) = (841.89, 1190.55); break;
                    case "letterpaper": (width, height) = (612, 792); break;
                    case "legalpaper": (width, height) = (612, 1008); break;
                    case "landscape": landscape = true; break;
                    case "portrait": landscape = false; break;
                    case "margin": margin = ParseLength(value); break;
                    case "lmargin" or "left" or "inner": left = ParseLength(value); break;
                    case "rmargin" or "right" or "outer": right = ParseLength(value); break;
                    case "tmargin" or "top": top = ParseLength(value); break;
                    case "bmargin" or "bottom": bottom = ParseLength(value); break;
                }
            }
            // Landscape swaps only a portrait size, so an already wide size is not turned back to
            // portrait.
            if (landscape && height > width) (width, height) = (height, width);
            var style = new DocumentStyle(
                top ?? margin ?? 56, right ?? margin ?? 56, bottom ?? margin ?? 56, left ?? margin ?? 56,
                StandardFont.Helvetica, BaseFontSize, 0, 6);
            return (new PageSize(width, height), style);
        }

        /// <summary>TeX-Laenge in Punkt; \textwidth/\linewidth als Satzspiegelbreite.</summary>
        private static double ParseLength(string value)
        {
            // Returns points. \textwidth and \linewidth count as 468 points times an optional
            // leading factor, so "0.5\textwidth" gives 234. cm and mm scale by 28.3465 per cm, in
            // by 72 and pc by 12; ex counts as 5 points and em as BaseFontSize. pt, bp and bare
            // numbers stay as they are. An unparsable number gives 56.
            value = value.Trim().ToLowerInvariant();
            if (value.Contains("textwidth") || value.Contains("linewidth"))
            {
                var factor = 1d;
                var slash = value.IndexOf("\\", StringComparison.Ordinal);
                if (slash > 0 && double.TryParse(value.Substring(0, slash).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var f))
                    factor = f;
                return 468 * factor;
            }
            var unit = new[] { "cm", "mm", "in", "bp", "pt", "pc", "ex", "em" }
                .FirstOrDefault(u => value.EndsWith(u, StringComparison.Ordinal));
            var number = unit is null ? value : value.Substring(0, value.Length - unit.Length);
            if (!double.TryParse(number.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var amount)) return 56;
            return unit switch
            {
                "cm" => amount * 28.3465,
                "mm" => amount * 2.83465,
                "in" => amount * 72,
                "pc" => amount * 12,
                "ex" => amount * 5,
                "em" => amount * BaseFontSize,
                _ => amount
            };
        }

        private void ProcessPreamble(IReadOnlyList<TexToken> tokens, ref int i)
        {
            // Handles one token before \begin{document}; non-command tokens are skipped. Macros
            // were expanded earlier, so only commands that affect metadata, layout or state need a
            // case here.
            var token = tokens[i];
            if (token.Kind != TexTokenKind.ControlWord) { i++; return; }
            switch (token.Value)
            {
                // The class name is recorded for the report; its options are skipped here, since
                // ScanBeamer already read them.
                case "documentclass":
                    i++;
                    SkipOptional(tokens, ref i);
                    _documentClass = PlainText(ReadGroupArg(tokens, ref i)).Trim();
                    return;
                case "usepackage":
                    {
                        i++;
                        // Packages are listed for the report in the order met, duplicates
                        // included. babel and the language packages also set hyphenation and
                        // German shorthands.
                        var options = ReadOptionalRaw(tokens, ref i);
                        var package = PlainText(ReadGroupArg(tokens, ref i)).Trim();
                        _packages.Add(package);
                        DetectLanguage(package, options);
                        return;
                    }
                case "title":
                    i++;
                    _title = PlainText(ReadGroupArg(tokens, ref i)).Trim();
                    return;
                case "author":
                    i++;
                    _author = PlainText(ReadGroupArg(tokens, ref i)).Trim();
                    return;
                case "date":
                    i++;
                    _date = PlainText(ReadGroupArg(tokens, ref i)).Trim();
                    return;
                case "setmainfont" or "setsansfont" or "setmonofont" or "setromanfont":
                    // bereits von ScanFontspec ausgewertet; hier nur die Argumente ueberspringen
                    i++;
                    ReadOptionalRaw(tokens, ref i);
                    ReadGroupArg(tokens, ref i);
                    return;
                case "usetheme" or "usecolortheme":
                    i++;
                    SkipOptional(tokens, ref i);
                    ReadGroupArg(tokens, ref i);
                    _beamerTheme = true;
                    return;
                case "setbeamertemplate" or "setbeamercolor" or "setbeamerfont":
                    HandleBeamerTemplate(tokens, ref i, token.Value);
                    return;
                case "definecolor":
                    i++;
                    DefineColor(tokens, ref i);
                    return;
                // PreScan already handled these; only the argument is consumed.
                case "bibliographystyle" or "addbibresource":
                    i++;
                    ReadGroupArg(tokens, ref i);
                    return;
                default:
                    // Page-style, fancyhdr, counter, theorem and length commands work in the
                    // preamble as in the body. Anything else is skipped one token at a time, and
                    // its arguments are then passed over as plain tokens.
                    if (HandleFancyCommand(tokens, ref i, token.Value)) return;
                    if (TryCounterCommand(tokens, ref i, token.Value, NewStyle())) return;
                    i++;
                    return;
            }
        }

        /// <summary>Beamer-Vorlagen (Zyklus 60): footline/headline und leere frametitle-/navigation-symbols-Vorlagen.</summary>
        private void HandleBeamerTemplate(IReadOnlyList<TexToken> tokens, ref int i, string name)
        {
            // Reads [opt]{element}[opt]{body} in full before checking the command name, so every
            // variant consumes its arguments. body is empty only for a literal {}.
            i++;
            SkipOptional(tokens, ref i);
            var element = PlainText(ReadGroupArg(tokens, ref i)).Trim().ToLowerInvariant();
            SkipOptional(tokens, ref i);
            var body = ReadGroupArg(tokens, ref i);
            var empty = body.Count == 0;
            var text = BeamerTemplateText(body);
            if (name != "setbeamertemplate")
            {
                _unsupported.Add($"Beamer: \\{name} wirkt nicht — ein eigenes Farb- und Schriftschema gibt es nicht");
                return;
            }
            // footline and headline store the mapped text even when it is empty. An empty string
            // later clears the bar in Run, while null means no template. A body whose macros all
            // map to nothing gets a note because the bar ends up empty.
            if (element is "footline" or "headline")
            {
                if (element == "footline") _beamerFootTemplate = text;
                else _beamerHeadTemplate = text;
                if (!empty && text.Length == 0)
                    _unsupported.Add($"Beamer: \\setbeamertemplate{{{element}}} enthaelt nur Makros, die sich nicht abbilden lassen — die Leiste bleibt leer");
                return;
            }
            switch (element)
            {
                // Only empty frametitle and navigation symbols templates have an effect. Nothing
                // here draws navigation symbols, so the empty form is accepted without a note.
                case "frametitle" when empty:
                    _beamerHideFrameTitle = true;
                    return;
                case "navigation symbols" when empty:
                    return;
            }
            _unsupported.Add($"Beamer: \\setbeamertemplate{{{element}}} wirkt nicht (nur footline/headline sowie die leeren Vorlagen fuer frametitle und navigation symbols sind abgebildet)");
        }

        private string BeamerTemplateText(IReadOnlyList<TexToken> body)
        {
            // Flattens a template. Text is kept, ~ becomes a space, \insertframenumber and
            // \insertpagenumber become "{page}", and title, author and date macros become the
            // preamble values read so far. \title must therefore come before the template for its
            // value to appear. Other commands and all braces vanish, and no typography is applied.
            var sb = new System.Text.StringBuilder();
            foreach (var token in body)
            {
                switch (token.Kind)
                {
                    case TexTokenKind.Text:
                        sb.Append(token.Value);
                        break;
                    case TexTokenKind.ActiveTilde:
                        sb.Append(' ');
                        break;
                    case TexTokenKind.ControlWord:
                        sb.Append(token.Value switch
                        {
                            "insertframenumber" or "insertpagenumber" => "{page}",
                            "inserttitle" or "insertshorttitle" => _title ?? string.Empty,
                            "insertauthor" or "insertshortauthor" => _author ?? string.Empty,
                            "insertdate" or "insertshortdate" => _date ?? string.Empty,
                            _ => string.Empty
                        });
                        break;
                }
            }
            return sb.ToString().Trim();
        }

        /// <summary>fancyhdr- und \pagestyle-Befehle (Zyklus 31).</summary>
        private bool HandleFancyCommand(IReadOnlyList<TexToken> tokens, ref int i, string name)
        {
            // Returns true when it consumed the command. \pagestyle{plain} sets the centre footer,
            // and {headings} the right header, to "{page}". {fancy} only turns stamping on, and
            // any other style is consumed without effect, leaving earlier slot texts in place.
            switch (name)
            {
                case "pagestyle" or "thispagestyle":
                    {
                        i++;
                        var style = PlainText(ReadGroupArg(tokens, ref i)).Trim();
                        if (style == "fancy") _hasHeaderFooter = true;
                        else if (style == "plain") { _fC = "{page}"; _hasHeaderFooter = true; }
                        else if (style == "headings") { _hR = "{page}"; _hasHeaderFooter = true; }
                        return true;
                    }
                case "lhead":
                    i++;
                    _hL = HeaderText(ReadGroupArg(tokens, ref i));
                    _hasHeaderFooter = true;
                    return true;
                case "chead":
                    i++;
                    _hC = HeaderText(ReadGroupArg(tokens, ref i));
                    _hasHeaderFooter = true;
                    return true;
                case "rhead":
                    i++;
                    _hR = HeaderText(ReadGroupArg(tokens, ref i));
                    _hasHeaderFooter = true;
                    return true;
                case "lfoot":
                    i++;
                    _fL = HeaderText(ReadGroupArg(tokens, ref i));
                    _hasHeaderFooter = true;
                    return true;
                case "cfoot":
                    i++;
                    _fC = HeaderText(ReadGroupArg(tokens, ref i));
                    _hasHeaderFooter = true;
                    return true;
                case "rfoot":
                    i++;
                    _fR = HeaderText(ReadGroupArg(tokens, ref i));
                    _hasHeaderFooter = true;
                    return true;
                case "fancyhead":
                    SetFancyPositioned(tokens, ref i, header: true);
                    return true;
                case "fancyfoot":
                    SetFancyPositioned(tokens, ref i, header: false);
                    return true;
                case "fancyhf":
                    i++;
                    // \fancyhf{} clears all six slots; a non-empty argument leaves the slots as
                    // they are but still turns stamping on.
                    if (PlainText(ReadGroupArg(tokens, ref i)).Trim().Length == 0)
                        _hL = _hC = _hR = _fL = _fC = _fR = null;
                    _hasHeaderFooter = true;
                    return true;
                default:
                    return false;
            }
        }

        private void SetFancyPositioned(IReadOnlyList<TexToken> tokens, ref int i, bool header)
        {
            // The position letters choose a single slot: any L wins, then any R, otherwise the
            // centre. [LE,RO] therefore sets only the left slot, and [C] or no option sets the
            // centre; E and O are not distinguished.
            i++;
            var position = ReadOptionalRaw(tokens, ref i).ToUpperInvariant();
            var text = HeaderText(ReadGroupArg(tokens, ref i));
            var slot = position.Contains('L') ? 'L' : position.Contains('R') ? 'R' : 'C';
            if (header)
            {
                if (slot == 'L') _hL = text;
                else if (slot == 'R') _hR = text;
                else _hC = text;
            }
            else if (slot == 'L') _fL = text;
            else if (slot == 'R') _fR = text;
            else _fC = text;
            _hasHeaderFooter = true;
        }

        private string HeaderText(IReadOnlyList<TexToken> tokens)
        {
            // Concatenates text and mapped control words, with \thepage as "{page}". Braces and
            // other token kinds are dropped. Text inside nested braces is kept, because
            // ReadGroupArg returns their inner tokens too.
            var sb = new System.Text.StringBuilder();
            foreach (var token in tokens)
            {
                if (token.Kind == TexTokenKind.ControlWord)
                    sb.Append(token.Value == "thepage" ? "{page}" : ControlWordText(token.Value));
                else if (token.Kind == TexTokenKind.Text)
                    sb.Append(token.Value);
            }
            return sb.ToString().Trim();
        }

        private void ProcessBody(IReadOnlyList<TexToken> tokens, ref int i)
        {
            // Dispatches one body token. Each call starts from a new style, so a declaration like
            // \bfseries only lasts as long as that style object is in use, i.e. inside the group
            // or argument being rendered.
            var token = tokens[i];
            switch (token.Kind)
            {
                case TexTokenKind.ParBreak:
                    FlushParagraph();
                    i++;
                    return;
                case TexTokenKind.BeginGroup:
                    RenderGroup(tokens, ref i, NewStyle());
                    return;
                case TexTokenKind.MathShift:
                    RenderMath(tokens, ref i, token.Value == "$$");
                    return;
                case TexTokenKind.ControlWord:
                    // Block commands flush the paragraph or build whole blocks; any other command
                    // is rendered inline.
                    if (TryBlockCommand(tokens, ref i)) return;
                    RenderInlineCommand(tokens, ref i, NewStyle());
                    return;
                default:
                    RenderInline(tokens, ref i, NewStyle());
                    return;
            }
        }

        private bool TryBlockCommand(IReadOnlyList<TexToken> tokens, ref int i)
        {
            // Returns false for commands it does not handle, so the caller renders them inline;
            // every handled case consumes its arguments.
            var name = tokens[i].Value;
            switch (name)
            {
                case "section": AddHeading(tokens, ref i, 1); return true;
                case "subsection": AddHeading(tokens, ref i, 2); return true;
                case "subsubsection": AddHeading(tokens, ref i, 3); return true;
                // \paragraph and \subparagraph become unnumbered level-3 headings and leave the
                // section counters alone.
                case "paragraph" or "subparagraph": AddHeading(tokens, ref i, 3, numbered: false); return true;
                case "chapter": AddChapter(tokens, ref i); return true;
                case "part": AddPart(tokens, ref i); return true;
                case "maketitle":
                    FlushParagraph();
                    EmitTitle();
                    i++;
                    return true;
                case "newpage" or "clearpage" or "cleardoublepage":
                    FlushParagraph();
                    _flow.PageBreak();
                    i++;
                    return true;
                case "tableofcontents":
                    FlushParagraph();
                    _flow.TableOfContents(null);
                    _hasToc = true;
                    i++;
                    return true;
                case "begin":
                    BeginEnvironment(tokens, ref i);
                    return true;
                // Closes a beamer frame: the pending paragraph is flushed and the {frame} group
                // skipped. The page break comes with the next \begin{frame}.
                case "end" when PeekEnvName(tokens, i) == "frame":
                    FlushParagraph();
                    i = SkipToAfterGroup(tokens, i + 1);
                    return true;
                case "frametitle" when _beamer:
                    {
                        FlushParagraph();
                        i++;
                        var title = PlainText(ReadGroupArg(tokens, ref i)).Trim();
                        if (title.Length > 0 && !_beamerHideFrameTitle) _flow.Heading(title, 1);
                        return true;
                    }
                // Overlays were already resolved into separate slides, so only a remaining <...>
                // token right after the command is dropped. A following {...} argument stays and
                // is rendered as normal text.
                case "pause" or "onslide" or "uncover" or "visible" or "only" when _beamer:
                    // Overlays sind vorab aufgeloest; nur die Angabe selbst faellt weg.
                    i++;
                    SkipOverlaySpec(tokens, ref i);
                    return true;
                case "usetheme" or "usecolortheme":
                    i++;
                    SkipOptional(tokens, ref i);
                    ReadGroupArg(tokens, ref i);
                    _beamerTheme = true;
                    return true;
                case "setbeamertemplate" or "setbeamercolor" or "setbeamerfont":
                    HandleBeamerTemplate(tokens, ref i, name);
                    return true;
                case "pagestyle" or "thispagestyle" or "fancyhf" or "fancyhead" or "fancyfoot"
                    or "lhead" or "chead" or "rhead" or "lfoot" or "cfoot" or "rfoot":
                    HandleFancyCommand(tokens, ref i, name);
                    return true;
                case "bibliography":
                    i++;
                    ReadGroupArg(tokens, ref i);
                    // \bibliography in the body draws the list at this point; its files were
                    // already loaded by PreScan. Without any .bib, the command only adds a note.
                    if (_bibDatabaseLoaded) RenderBibliographyFromBib();
                    else _unsupported.Add("\\bibliography (keine .bib geladen)");
                    return true;
                case "printbibliography":
                    i++;
                    SkipOptional(tokens, ref i);
                    if (_bibDatabaseLoaded) RenderBibliographyFromBib();
                    else _unsupported.Add("\\printbibliography (keine .bib geladen)");
                    return true;
                case "bibliographystyle" or "addbibresource" or "nocite":
                    i++;
                    ReadGroupArg(tokens, ref i);
                    return true;
                default:
                    return false;
            }
        }

        private void BeginEnvironment(IReadOnlyList<TexToken> tokens, ref int i)
        {
            // Reads the environment name, then moves past \begin{name}. Each handler consumes up
            // to and including its own \end.
            var env = PeekEnvName(tokens, i);
            i = SkipToAfterGroup(tokens, i + 1);
            switch (env)
            {
                case "frame" when _beamer:
                    {
                        FlushParagraph();
                        // Each frame after the first starts a new page. After overlay expansion
                        // every slide is its own frame copy, so every slide gets its own page.
                        if (_frames > 0) _flow.PageBreak();
                        _frames++;
                        // Folientitel als {...}-Argument direkt nach \begin{frame}
                        while (i < tokens.Count && (tokens[i].Kind == TexTokenKind.Text && tokens[i].Value.Trim().Length == 0
                            || tokens[i].Kind == TexTokenKind.ParBreak)) i++;
                        if (i >= tokens.Count || tokens[i].Kind != TexTokenKind.BeginGroup) return;
                        var title = PlainText(ReadGroupArg(tokens, ref i)).Trim();
                        if (title.Length > 0 && !_beamerHideFrameTitle) _flow.Heading(title, 1);
                        return;
                    }
                // description is treated like itemize, with bullets; item labels in [...] are
                // skipped by RenderList.
                case "itemize" or "description":
                    RenderList(tokens, ref i, ListMarker.Bullet);
                    return;
                case "enumerate":
                    RenderList(tokens, ref i, ListMarker.Decimal);
                    return;
                // These environments only flush paragraphs around their content; alignment and
                // indentation are not changed. verbatim content is still read as TeX tokens, hence
                // the note.
                case "quote" or "quotation" or "center" or "flushleft" or "flushright" or "sloppypar" or "verbatim":
                    if (env == "verbatim") _unsupported.Add("verbatim (als Fliesstext genaehert)");
                    RenderUntilEnd(tokens, ref i, env);
                    return;
                // figure, figure* and wrapfigure share the figure counter; table and table* share
                // the table counter.
                case "figure" or "figure*" or "table" or "table*" or "wrapfigure":
                    RenderFloat(tokens, ref i, env.StartsWith("table", StringComparison.Ordinal) ? "table" : "figure");
                    return;
                case "tikzpicture":
                    RenderTikzPicture(tokens, ref i);
                    return;
                case "thebibliography":
                    // The widest-label argument of thebibliography is read and dropped.
                    ReadGroupArg(tokens, ref i);
                    RenderBibliography(tokens, ref i);
                    return;
                case "tabular" or "tabular*" or "array" or "longtable":
                    RenderTabular(tokens, ref i, env);
                    return;
                case "equation" or "equation*" or "displaymath" or "align" or "align*" or "gather" or "gather*"
                    or "multline" or "multline*" or "eqnarray" or "eqnarray*" or "flalign" or "flalign*"
                    or "alignat" or "alignat*":
                    RenderMathEnvironment(tokens, ref i, env);
                    return;
                default:
                    // Environments declared with \newtheorem become numbered theorem blocks. All
                    // other unknown environments are skipped together with their content, with
                    // nesting of the same name counted.
                    if (_theorems.TryGetValue(env, out var caption))
                        RenderTheorem(tokens, ref i, env, caption);
                    else
                    {
                        _unsupported.Add($"Umgebung {env} (Folgeschritt)");
                        SkipEnvironment(tokens, ref i, env);
                    }
                    return;
            }
        }

        private void RenderTheorem(IReadOnlyList<TexToken> tokens, ref int i, string env, string caption)
        {
            // Each theorem environment has its own counter, starting at 1. Example: the second
            // \begin{satz}[Euler], with caption "Satz", opens with a bold "Satz 2 (Euler). ", and
            // the body follows in the same paragraph.
            FlushParagraph();
            var note = ReadOptionalRaw(tokens, ref i).Trim();
            var number = _theoremCounters[env] = _theoremCounters.GetValueOrDefault(env) + 1;
            var head = note.Length > 0 ? $"{caption} {number} ({note}). " : $"{caption} {number}. ";
            AddText(head, new Style { Bold = true });
            RenderUntilEnd(tokens, ref i, env);
        }

        /// <summary>\begin{tikzpicture} (Zyklus 58): Quelltext an den TikZ-Parser, Zeichnung als Box.</summary>
        private void RenderTikzPicture(IReadOnlyList<TexToken> tokens, ref int i)
        {
            // Collects the raw text up to the \end that balances the picture; nested environments
            // are counted, so their \end does not stop the scan. The text goes to TikzParser,
            // whose notes join the report. A picture without operations adds nothing to the page.
            FlushParagraph();
            var start = i;
            var depth = 0;
            while (i < tokens.Count)
            {
                if (tokens[i].Kind == TexTokenKind.ControlWord && tokens[i].Value == "begin") depth++;
                else if (tokens[i].Kind == TexTokenKind.ControlWord && tokens[i].Value == "end")
                {
                    if (depth <= 0) break;
                    depth--;
                }
                i++;
            }
            var source = new System.Text.StringBuilder();
            for (var at = start; at < i; at++) source.Append(RawText(tokens[at]));
            // i is on the closing \end, and skipping its name group leaves i after the
            // environment. With no closing \end, i is already at the end of the tokens.
            i = SkipToAfterGroup(tokens, i + 1);
            var picture = TikzParser.Parse(source.ToString());
            foreach (var note in picture.Notes) _unsupported.Add(note);
            if (picture.Operations.Count == 0) return;
            var box = new BoxFrame();
            box.Add(new TikzFrame(picture));
            _flow.Box(box);
        }

        private void RenderUntilEnd(IReadOnlyList<TexToken> tokens, ref int i, string env)
        {
            // Renders body tokens until \end{env} at this level; nested environments consume their
            // own ends through ProcessBody. Without a matching \end, the rest of the document is
            // rendered here.
            while (i < tokens.Count)
            {
                if (IsEnd(tokens, i, env))
                {
                    i = SkipToAfterGroup(tokens, i + 1);
                    FlushParagraph();
                    return;
                }
                ProcessBody(tokens, ref i);
            }
        }

        private void RenderList(IReadOnlyList<TexToken> tokens, ref int i, ListMarker marker)
        {
            // Items are flattened to plain text with InlineText, so styling, math and links inside
            // items do not carry over. Text before the first \item is skipped, and the first \end
            // of any name closes the list.
            FlushParagraph();
            var items = new List<string>();
            var current = new System.Text.StringBuilder();
            var started = false;
            void Flush()
            {
                // Nothing is recorded before the first \item; an item without text still yields an
                // empty string.
                if (!started) return;
                items.Add(current.ToString().Trim());
                current.Clear();
            }
            while (i < tokens.Count)
            {
                var token = tokens[i];
                if (token.Kind == TexTokenKind.ControlWord && token.Value == "end")
                {
                    Flush();
                    i = SkipToAfterGroup(tokens, i + 1);
                    // 18 and 1 are fixed arguments of FlowDocument.List. A list with no \item
                    // produces no block.
                    if (items.Count > 0) _flow.List(items, marker, NewStyle().ToTextStyle(_fonts), 18, 1);
                    return;
                }
                if (token.Kind == TexTokenKind.ControlWord && token.Value == "item")
                {
                    Flush();
                    started = true;
                    i++;
                    SkipOptional(tokens, ref i);
                }
                else if (token.Kind == TexTokenKind.ControlWord && token.Value == "begin")
                {
                    // A nested list is set as its own block. Items so far are emitted as one list,
                    // the inner list is rendered recursively, and the outer list continues at its
                    // next \item. Text between the inner \end and that \item is skipped, because
                    // started is false.
                    _unsupported.Add("verschachtelte Liste (als eigener Block)");
                    var nested = PeekEnvName(tokens, i) == "enumerate" ? ListMarker.Decimal : ListMarker.Bullet;
                    i = SkipToAfterGroup(tokens, i + 1);
                    Flush();
                    started = false;
                    if (items.Count > 0)
                    {
                        _flow.List(items, marker, NewStyle().ToTextStyle(_fonts), 18, 1);
                        items.Clear();
                    }
                    RenderList(tokens, ref i, nested);
                }
                else if (started)
                    current.Append(InlineText(tokens, ref i));
                else
                    i++;
            }
        }

        private void RenderFloat(IReadOnlyList<TexToken> tokens, ref int i, string kind)
        {
            // Floats are set in place. The counter is stepped before the content so that \caption
            // inside sees this float's number. _currentFloat is saved and restored, so a nested
            // float does not change the outer caption label.
            FlushParagraph();
            SkipOptional(tokens, ref i);
            var outer = _currentFloat;
            _currentFloat = kind;
            if (kind == "figure") _figureCounter++;
            else _tableCounter++;
            // Any of these end names closes the float, so \begin{figure*} may also end with
            // \end{figure}.
            var ends = kind == "table" ? new[] { "table", "table*" } : new[] { "figure", "figure*", "wrapfigure" };
            while (i < tokens.Count)
            {
                var pos = i;
                if (ends.Any(e => IsEnd(tokens, pos, e)))
                {
                    i = SkipToAfterGroup(tokens, i + 1);
                    break;
                }
                ProcessBody(tokens, ref i);
            }
            FlushParagraph();
            _currentFloat = outer;
        }

        /// <summary>
        /// Literaturverzeichnis aus einem \bibitem-Korpus (bst-Ausgabe, Zyklus 82):
        /// der interpretierte Modus zeichnet die Eintraege wortgetreu.
        /// </summary>
        private void RenderBstBibliography(string bbl)
        {
            // Finds \begin{thebibliography} in the .bst output, skips its optional and width
            // arguments, and renders the entries as a thebibliography environment; other \begin
            // groups are stepped over.
            var tokens = TexTokenizer.Tokenize(bbl);
            var at = 0;
            while (at < tokens.Count)
            {
                if (tokens[at].Kind == TexTokenKind.ControlWord && tokens[at].Value == "begin")
                {
                    var next = at + 1;
                    if (PlainText(ReadGroupArg(tokens, ref next)).Trim() == "thebibliography")
                    {
                        SkipOptional(tokens, ref next);
                        ReadGroupArg(tokens, ref next); // Breitenargument
                        at = next;
                        break;
                    }
                    at = next;
                    continue;
                }
                at++;
            }
            if (at >= tokens.Count) { _unsupported.Add($".bst {_bstStyleName}: der erzeugte Text enthaelt kein \\begin{{thebibliography}}."); return; }
            RenderBibliography(tokens, ref at);
        }

        private void RenderBibliography(IReadOnlyList<TexToken> tokens, ref int i)
        {
            FlushParagraph();
            _flow.Heading("Literatur", 1);
            // An entry is flushed when the next \bibitem or the \end arrives. Its marker is the
            // optional label or its number; the number comes from PreScan's \bibitem numbering, or
            // is the previous number plus 1 for keys PreScan did not see. Example: \bibitem[AB]{k}
            // gives "[AB]  text".
            var number = 0;
            var marker = string.Empty;
            var text = new System.Text.StringBuilder();
            void FlushEntry()
            {
                if (number > 0)
                {
                    var shown = marker.Length > 0 ? marker : number.ToString();
                    _flow.Paragraph($"[{shown}]  {text.ToString().Trim()}",
                        new TextStyle(StandardFont.Helvetica, 10, [0]));
                    text.Clear();
                    marker = string.Empty;
                }
            }
            while (i < tokens.Count)
            {
                var token = tokens[i];
                if (IsEnd(tokens, i, "thebibliography")) { FlushEntry(); i = SkipToAfterGroup(tokens, i + 1); return; }
                if (token.Kind == TexTokenKind.ControlWord && token.Value == "bibitem")
                {
                    FlushEntry();
                    i++;
                    var keyMarker = ReadOptionalRaw(tokens, ref i).Trim();
                    var key = PlainText(ReadGroupArg(tokens, ref i)).Trim();
                    marker = keyMarker;
                    number = _bibKeys.TryGetValue(key, out var n) ? n : number + 1;
                    continue;
                }
                // Entry text is accumulated flat, without styling.
                text.Append(InlineText(tokens, ref i));
            }
        }

        private void RenderMathEnvironment(IReadOnlyList<TexToken> tokens, ref int i, string env)
        {
            // Collects raw LaTeX up to \end{env}. Align-like environments are wrapped in aligned
            // so that & and \\ keep their meaning. gather and multline split on \\ into separate
            // centred formulas. equation and the rest replace & and \\ with spaces and set a
            // single formula.
            FlushParagraph();
            var content = new System.Text.StringBuilder();
            while (i < tokens.Count && !IsEnd(tokens, i, env)) { content.Append(RawText(tokens[i])); i++; }
            if (i < tokens.Count) i = SkipToAfterGroup(tokens, i + 1);
            if (env is "align" or "align*" or "eqnarray" or "flalign*" or "alignat*" or "eqnarray*" or "flalign" or "alignat")
            {
                EmitDisplayMath("\\begin{aligned} " + content.ToString().Trim() + " \\end{aligned}");
                return;
            }
            if (env is "gather" or "gather*" or "multline" or "multline*")
            {
                // Mehrere Formeln, jede ein zentrierter Absatz — die Zeilenanzahl
                // bleibt eine gemeldete Annaeherung (unaligned).
                _unsupported.Add($"Mathe-Umgebung {env} (mehrzeilig, zentriert)");
                var emitted = false;
                // RawText writes the \\ control symbol as two backslashes, which this split
                // matches. Empty pieces, such as after a final \\, are skipped; if all pieces are
                // empty, one empty formula is emitted.
                foreach (var piece in content.ToString().Split("\\\\", StringSplitOptions.None))
                {
                    var formula = piece.Replace("&", " ").Trim();
                    if (formula.Length == 0) continue;
                    EmitDisplayMath(formula);
                    emitted = true;
                }
                if (!emitted) EmitDisplayMath(string.Empty);
                return;
            }
            EmitDisplayMath(content.ToString().Replace("&", " ").Replace("\\\\", " "));
        }

        private void RenderTabular(IReadOnlyList<TexToken> tokens, ref int i, string env)
        {
            // Reads [pos], the width for tabular*, and the column spec. A spec with no columns
            // skips the whole environment.
            FlushParagraph();
            SkipOptional(tokens, ref i);
            if (env == "tabular*") ReadGroupArg(tokens, ref i); // Breitenargument
            var (columns, hasRules) = ParseColumnSpec(PlainSpec(ReadGroupArg(tokens, ref i)));
            if (columns < 1)
            {
                SkipEnvironment(tokens, ref i, env);
                if (env == "array") _unsupported.Add("array (Folgeschritt)");
                return;
            }
            var rows = new List<List<(string Text, int Span)>>();
            var current = new List<(string Text, int Span)>();
            var cell = new System.Text.StringBuilder();
            // Carries a \multicolumn span to the end of its cell. EndCell takes the larger of the
            // given span and the pending one, then resets it to 1.
            var pendingSpan = 1;
            void EndCell(int span)
            {
                current.Add((cell.ToString().Trim(), Math.Max(span, pendingSpan)));
                pendingSpan = 1;
                cell.Clear();
            }
            void EndRow()
            {
                EndCell(1);
                // A row with only one empty cell is dropped, which removes the empty row after a
                // final \\. Example: "a & b \\ \hline" followed by \end gives one row [a, b].
                if (current.Any(c => c.Text.Length > 0) || current.Count > 1) rows.Add(current.ToList());
                current = new List<(string Text, int Span)>();
            }
            while (i < tokens.Count)
            {
                var token = tokens[i];
                if (IsEnd(tokens, i, env))
                {
                    // Content pending before \end is kept as a last row.
                    if (cell.Length > 0 || current.Count > 0) EndRow();
                    i = SkipToAfterGroup(tokens, i + 1);
                    break;
                }
                if (token.Kind == TexTokenKind.AlignTab)
                {
                    EndCell(1);
                    i++;
                    continue;
                }
                if (token.Kind == TexTokenKind.ControlSymbol && token.Value == "\\")
                {
                    EndRow();
                    i++;
                    // A row break \\[len] also consumes its optional spacing.
                    SkipOptional(tokens, ref i);
                    continue;
                }
                if (token.Kind == TexTokenKind.ControlWord)
                {
                    switch (token.Value)
                    {
                        case "hline" or "toprule" or "midrule" or "bottomrule":
                            hasRules = true;
                            i++;
                            continue;
                        case "cline":
                            hasRules = true;
                            i++;
                            ReadGroupArg(tokens, ref i);
                            continue;
                        case "multicolumn":
                            {
                                i++;
                                var span = 1;
                                // The span is clamped to 1..columns, and the column spec of
                                // \multicolumn only matters for '|'. Example:
                                // \multicolumn{2}{|c|}{Total} appends Total with span 2 and turns
                                // rules on.
                                if (int.TryParse(PlainText(ReadGroupArg(tokens, ref i)).Trim(), out var n)) span = Math.Clamp(n, 1, columns);
                                if (PlainSpec(ReadGroupArg(tokens, ref i)).Contains('|')) hasRules = true;
                                cell.Append(PlainText(ReadGroupArg(tokens, ref i)).Trim());
                                pendingSpan = span;
                                continue;
                            }
                        // \multirow reads its row count and width arguments and keeps only the
                        // text.
                        case "multirow":
                            _unsupported.Add("\\multirow (als Einzelzelle genaehert)");
                            i++;
                            ReadGroupArg(tokens, ref i);
                            ReadGroupArg(tokens, ref i);
                            cell.Append(PlainText(ReadGroupArg(tokens, ref i)).Trim());
                            continue;
                    }
                }
                // Everything else adds its flattened text to the current cell.
                cell.Append(InlineText(tokens, ref i));
            }
            BuildTable(rows, columns, hasRules);
        }

        private void BuildTable(List<List<(string Text, int Span)>> rows, int ncols, bool hasRules)
        {
            // Columns get equal widths of 468/ncols points; rules give a 0.6 border, otherwise
            // none. Cells beyond ncols are dropped, spans are clamped to the remaining columns,
            // and gaps are filled with blank cells. Example: 3 columns and row [x spanning 2, c]
            // put x in column 0, merge columns 0-1, and put c in column 2, with column 1 blank.
            rows = rows.Where(r => r.Count > 0).ToList();
            if (rows.Count == 0) return;
            var table = new TableFrame(Enumerable.Repeat(468d / ncols, ncols).ToList()) { BorderWidth = hasRules ? 0.6 : 0 };
            var merges = new List<(int Row, int Column, int Span)>();
            for (var row = 0; row < rows.Count; row++)
            {
                var cells = new TableCell[ncols];
                var column = 0;
                foreach (var (text, span) in rows[row])
                {
                    if (column >= ncols) break;
                    // Empty text becomes a single space, so every cell holds a TextFrame with
                    // text.
                    cells[column] = new TableCell([new TextFrame(text.Length == 0 ? " " : text, new TextStyle(StandardFont.Helvetica, 10, [0]))]);
                    if (span > 1) merges.Add((row, column, Math.Min(span, ncols - column)));
                    column += Math.Max(1, span);
                }
                for (var c = 0; c < ncols; c++)
                    cells[c] ??= new TableCell([new TextFrame(" ", new TextStyle(StandardFont.Helvetica, 10, [0]))]);
                table.AddRow(cells);
            }
            foreach (var (row, column, span) in merges)
            {
                // Merges are applied after all rows exist; a span that MergeCells rejects with
                // ArgumentException stays unmerged.
                try { table.MergeCells(row, column, row, column + span - 1); }
                catch (ArgumentException) { } // nicht verbindbare Spanne bleibt einzeln
            }
            _flow.Table(table);
        }

        private static string PlainSpec(IReadOnlyList<TexToken> tokens)
        {
            // Keeps only text and braces, so commands in a spec vanish: ">{\bfseries}l" becomes
            // ">{}l", which counts as one column.
            var sb = new System.Text.StringBuilder();
            foreach (var t in tokens)
                sb.Append(t.Kind switch
                {
                    TexTokenKind.Text => t.Value,
                    TexTokenKind.BeginGroup => "{",
                    TexTokenKind.EndGroup => "}",
                    _ => string.Empty
                });
            return sb.ToString();
        }

        /// <summary>Spaltenzahl und senkrechte Linien einer tabular-Spaltenangabe.</summary>
        private static (int Columns, bool HasRules) ParseColumnSpec(string spec)
        {
            // Counts l, c, r, X, m and b as one column each, and p as one column with its {width}
            // skipped. '|' marks rules, and *{n}{spec} adds n times the inner count. Any other
            // {...}, such as @{} or the width of m, is skipped. Example: "|l*{3}{c}|p{2cm}" gives
            // 5 columns with rules.
            var columns = 0;
            var rules = false;
            for (var k = 0; k < spec.Length; k++)
            {
                switch (spec[k])
                {
                    case 'l' or 'c' or 'r' or 'X' or 'm' or 'b':
                        columns++;
                        break;
                    case 'p':
                        {
                            columns++;
                            var open = spec.IndexOf('{', k);
                            if (open < 0) break;
                            var close = spec.IndexOf('}', open);
                            if (close >= 0) k = close;
                            break;
                        }
                    case '|':
                        rules = true;
                        break;
                    case '*':
                        {
                            var open = spec.IndexOf('{', k);
                            var close = open < 0 ? -1 : spec.IndexOf('}', open);
                            var bodyOpen = close < 0 ? -1 : spec.IndexOf('{', close);
                            // A malformed *{n}{...} is ignored: it adds no columns and skips
                            // nothing.
                            if (bodyOpen < 0 || !int.TryParse(spec.Substring(open + 1, close - open - 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var repeat)) break;
                            var depth = 0;
                            var end = bodyOpen;
                            for (; end < spec.Length; end++)
                            {
                                if (spec[end] == '{') depth++;
                                else if (spec[end] == '}' && --depth == 0) break;
                            }
                            var (innerColumns, innerRules) = ParseColumnSpec(spec.Substring(bodyOpen + 1, Math.Min(end, spec.Length) - bodyOpen - 1));
                            columns += Math.Max(0, repeat) * innerColumns;
                            rules |= innerRules;
                            k = end;
                            break;
                        }
                    case '{':
                        {
                            var close = spec.IndexOf('}', k);
                            if (close >= 0) k = close;
                            break;
                        }
                }
            }
            return (columns, rules);
        }

        private void RenderGroup(IReadOnlyList<TexToken> tokens, ref int i, Style style)
        {
            // i enters on the '{'. The group renders with a clone, so declarations inside end at
            // the matching '}', and nested groups get clones of that clone. A missing '}' ends the
            // group at the end of the tokens.
            i++;
            var inner = style.Clone();
            var depth = 1;
            while (i < tokens.Count && depth > 0)
            {
                var token = tokens[i];
                if (token.Kind == TexTokenKind.EndGroup)
                {
                    depth--;
                    i++;
                }
                else if (token.Kind == TexTokenKind.BeginGroup)
                    RenderGroup(tokens, ref i, inner);
                else
                    RenderToken(tokens, ref i, inner);
            }
        }

        private void RenderInline(IReadOnlyList<TexToken> tokens, ref int i, Style style)
            => RenderToken(tokens, ref i, style);

        /// <summary>
        /// Renders exactly one token or construct with the given style. ~ becomes a no-break space,
        /// and control symbols map through SpecialSymbol, so \\ becomes a line break.
        /// </summary>
        private void RenderToken(IReadOnlyList<TexToken> tokens, ref int i, Style style)
        {
            var token = tokens[i];
            switch (token.Kind)
            {
                case TexTokenKind.Text:
                    AddText(token.Value, style);
                    i++;
                    return;
                case TexTokenKind.ActiveTilde:
                    AddText("\u00A0", style);
                    i++;
                    return;
                case TexTokenKind.MathShift:
                    RenderMath(tokens, ref i, token.Value == "$$");
                    return;
                case TexTokenKind.BeginGroup:
                    RenderGroup(tokens, ref i, style);
                    return;
                case TexTokenKind.ControlSymbol:
                    AddText(SpecialSymbol(token.Value), style);
                    i++;
                    return;
                case TexTokenKind.ParBreak:
                    FlushParagraph();
                    i++;
                    return;
                case TexTokenKind.ControlWord:
                    RenderInlineCommand(tokens, ref i, style);
                    return;
                default:
                    i++;
                    return;
            }
        }

        private void RenderInlineCommand(IReadOnlyList<TexToken> tokens, ref int i, Style style)
        {
            // Argument commands such as \textbf render their argument with a modified clone.
            // Declarations such as \bfseries, \color and the size names change the style passed
            // in, so they last until the enclosing group ends.
            var name = tokens[i].Value;
            switch (name)
            {
                case "textbf":
                    i++;
                    RenderArgWithStyle(tokens, ref i, style, s => s.Bold = true);
                    return;
                case "textit" or "emph":
                    i++;
                    RenderArgWithStyle(tokens, ref i, style, s => s.Italic = true);
                    return;
                case "texttt":
                    i++;
                    RenderArgWithStyle(tokens, ref i, style, s => s.Mono = true);
                    return;
                case "underline":
                    i++;
                    RenderArgWithStyle(tokens, ref i, style, s => s.Underline = true);
                    return;
                case "textrm" or "textsf" or "textnormal" or "text":
                    i++;
                    RenderArgWithStyle(tokens, ref i, style, _ => { });
                    return;
                // The colour name is resolved before the argument is rendered; unknown names give
                // black.
                case "textcolor":
                    {
                        i++;
                        var colorName = PlainText(ReadGroupArg(tokens, ref i)).Trim();
                        RenderArgWithStyle(tokens, ref i, style, s => s.Color = ResolveColor(colorName));
                        return;
                    }
                case "color":
                    i++;
                    style.Color = ResolveColor(PlainText(ReadGroupArg(tokens, ref i)).Trim());
                    return;
                case "bfseries" or "bf":
                    style.Bold = true;
                    i++;
                    return;
                case "itshape" or "it" or "em":
                    style.Italic = true;
                    i++;
                    return;
                case "ttfamily" or "tt":
                    style.Mono = true;
                    i++;
                    return;
                // These reset weight, shape and family, but keep size, colour and underline.
                case "normalfont" or "rmfamily" or "sffamily":
                    style.Bold = false;
                    style.Italic = false;
                    style.Mono = false;
                    i++;
                    return;
                // Size declarations set fixed point sizes, from 6 for \tiny to 26 for \Huge;
                // \normalsize returns to BaseFontSize.
                case "tiny": style.Size = 6; i++; return;
                case "scriptsize": style.Size = 7; i++; return;
                case "footnotesize": style.Size = 8; i++; return;
                case "small": style.Size = 9; i++; return;
                case "normalsize": style.Size = BaseFontSize; i++; return;
                case "large": style.Size = 13; i++; return;
                case "Large": style.Size = 16; i++; return;
                case "LARGE": style.Size = 19; i++; return;
                case "huge": style.Size = 22; i++; return;
                case "Huge": style.Size = 26; i++; return;
                // A newline character inside a run is how a forced line break is represented.
                case "newline" or "linebreak" or "\\":
                    AddText("\n", style);
                    i++;
                    return;
                case "par":
                    FlushParagraph();
                    i++;
                    return;
                case "noindent" or "indent" or "centering" or "raggedright" or "raggedleft":
                    i++;
                    return;
                // Ends the paragraph and adds a spacer of VfillHeightInput points, which is 0 in
                // Convert's first pass, and counts itself for the second pass.
                case "vfill":
                    FlushParagraph();
                    _flow.Spacer(VfillHeightInput);
                    VfillCount++;
                    i++;
                    return;
                // Fill commands add no run. They mark the current run count as the split point,
                // and FlushParagraph turns the paragraph into text, tab, text, with a right tab at
                // the content width.
                case "hfill":
                    _fillPending = true;
                    _fillLeader = null;
                    _fillSplit = _runs.Count;
                    i++;
                    return;
                case "dotfill":
                    _fillPending = true;
                    _fillLeader = '.';
                    _fillSplit = _runs.Count;
                    i++;
                    return;
                case "hrulefill":
                    _fillPending = true;
                    _fillLeader = '_';
                    _fillSplit = _runs.Count;
                    i++;
                    return;
                case "smallskip":
                    FlushParagraph();
                    _flow.Spacer(3);
                    i++;
                    return;
                case "medskip":
                    FlushParagraph();
                    _flow.Spacer(6);
                    i++;
                    return;
                case "bigskip":
                    FlushParagraph();
                    _flow.Spacer(12);
                    i++;
                    return;
                case "vspace":
                    i++;
                    // A starred \vspace* is read like \vspace, and negative lengths become 0.
                    if (i < tokens.Count && tokens[i].Kind == TexTokenKind.ControlSymbol && tokens[i].Value == "*") i++;
                    FlushParagraph();
                    _flow.Spacer(Math.Max(0, ParseLength(PlainText(ReadGroupArg(tokens, ref i)))));
                    return;
                case "hspace":
                    i++;
                    if (i < tokens.Count && tokens[i].Kind == TexTokenKind.ControlSymbol && tokens[i].Value == "*") i++;
                    // Becomes an invisible inline box of the parsed width. Inline boxes make
                    // RunsAreUniform and TryOptimalPreBreakMixed fall back to the plain paragraph
                    // path.
                    _runs.Add(StyledRun.ForInline(
                        new BlankInlineBox(ParseLength(PlainText(ReadGroupArg(tokens, ref i)))), style.ToTextStyle(_fonts)));
                    return;
                // Box commands render their argument inline with the current style; no frame or
                // width is applied.
                case "mbox" or "hbox" or "makebox" or "fbox":
                    i++;
                    SkipOptional(tokens, ref i);
                    RenderArgWithStyle(tokens, ref i, style, _ => { });
                    return;
                case "LaTeX": AddText("LaTeX", style); i++; return;
                case "TeX": AddText("TeX", style); i++; return;
                case "ldots" or "dots": AddText("…", style); i++; return;
                case "textbackslash": AddText("\\", style); i++; return;
                case "textasciitilde": AddText("~", style); i++; return;
                case "textasciicircum": AddText("^", style); i++; return;
                case "S": AddText("§", style); i++; return;
                case "P": AddText("¶", style); i++; return;
                case "copyright": AddText("©", style); i++; return;
                case "dag": AddText("†", style); i++; return;
                case "quad": AddText("\u2003", style); i++; return;
                case "qquad": AddText("\u2003\u2003", style); i++; return;
                // Spacing commands map to one plain space.
                case " " or "," or ";" or ":" or "!":
                    AddText(" ", style);
                    i++;
                    return;
                case "caption":
                    {
                        FlushParagraph();
                        i++;
                        SkipOptional(tokens, ref i);
                        var text = PlainText(ReadGroupArg(tokens, ref i)).Trim();
                        // Uses the float counter already stepped by RenderFloat. A caption outside
                        // any float is labelled as a figure, numbered 1 when no figure came
                        // before. Example: inside the second table the caption reads "Tabelle 2:
                        // text".
                        var (label, number) = _currentFloat == "table"
                            ? ("Tabelle", _tableCounter)
                            : ("Abbildung", _figureCounter == 0 ? 1 : _figureCounter);
                        _flow.Paragraph($"{label} {number}: {text}",
                            new TextStyle(StandardFont.HelveticaOblique, 9, [0.2, 0.2, 0.2]));
                        return;
                    }
                case "footnote":
                    {
                        // The mark is the footnote number in a run at 70% of the current size,
                        // raised by 33% of that size. The note text is flattened and stays pending
                        // until FlushParagraph. Numbers run through the whole document.
                        i++;
                        var number = ++_footnoteCounter;
                        var text = PlainText(ReadGroupArg(tokens, ref i)).Trim();
                        var markStyle = style.ToTextStyle(_fonts) with { FontSize = style.Size * 0.7, Rise = style.Size * 0.33 };
                        _runs.Add(new StyledRun(number.ToString(CultureInfo.InvariantCulture), markStyle));
                        _pendingFootnotes.Add((number, text));
                        _hasFootnotes = true;
                        return;
                    }
                case "marginpar":
                    _unsupported.Add("\\marginpar (inline genaehert)");
                    i++;
                    AddText(" (", style);
                    RenderArgWithStyle(tokens, ref i, style, _ => { });
                    AddText(")", style);
                    return;
                // Labels were resolved in PreScan; here the argument is only consumed.
                case "label":
                    i++;
                    ReadGroupArg(tokens, ref i);
                    return;
                case "ref" or "eqref":
                    {
                        i++;
                        // Unknown keys give "?"; \eqref puts parentheses around the same number.
                        var key = PlainText(ReadGroupArg(tokens, ref i)).Trim();
                        var number = _labels.GetValueOrDefault(key, "?");
                        AddText(name == "eqref" ? "(" + number + ")" : number, style);
                        return;
                    }
                case "pageref":
                    _unsupported.Add("\\pageref (Seitenzahl, Folgeschritt)");
                    i++;
                    ReadGroupArg(tokens, ref i);
                    AddText("?", style);
                    return;
                // The keys are formatted by FormatCitation; a [note] before them is skipped.
                case "cite" or "citep" or "citet":
                    {
                        i++;
                        SkipOptional(tokens, ref i);
                        var keys = PlainText(ReadGroupArg(tokens, ref i)).Trim();
                        AddText(FormatCitation(name, SplitBibKeys(keys)), style);
                        return;
                    }
                case "url" or "href":
                    {
                        i++;
                        var url = UrlText(ReadGroupArg(tokens, ref i)).Trim();
                        var shown = name == "href" ? PlainText(ReadGroupArg(tokens, ref i)) : url;
                        var linkStyle = style.Clone();
                        linkStyle.Color = [0, 0, 0.8];
                        linkStyle.Underline = true;
                        if (name == "url") linkStyle.Mono = true;
                        var text = ApplyTypography(shown);
                        _runs.Add(new StyledRun(text, linkStyle.ToTextStyle(_fonts)));
                        _paraLinkUrl = url;
                        _paraLinkCount++;
                        if (url.Length > 0) _paraLinks.Add((text, url));
                        return;
                    }
                case "includegraphics":
                    {
                        i++;
                        // Options such as width=, height= and scale= are read by EmitGraphics,
                        // which resolves the file against the base directory.
                        var opts = ReadOptionalRaw(tokens, ref i);
                        var file = PlainText(ReadGroupArg(tokens, ref i)).Trim();
                        EmitGraphics(file, opts);
                        return;
                    }
                default:
                    // Unknown commands are noted. A directly following {...} is rendered as a
                    // group with the current style, so its text still appears.
                    if (TryCounterCommand(tokens, ref i, name, style)) return;
                    _unsupported.Add($"\\{name} (unbekannt)");
                    i++;
                    if (i < tokens.Count && tokens[i].Kind == TexTokenKind.BeginGroup) RenderGroup(tokens, ref i, style);
                    return;
            }
        }

        /// <summary>Zaehler, Theoreme und Laengen (\newcounter, \newtheorem, \setlength, \the...).</summary>
        private bool TryCounterCommand(IReadOnlyList<TexToken> tokens, ref int i, string name, Style style)
        {
            // Returns true when it consumed a counter, theorem or length command. Counters and
            // lengths are plain dictionaries keyed by name; undefined counters read as 0, and
            // \stepcounter on an unknown name creates it.
            switch (name)
            {
                case "newcounter":
                    i++;
                    SkipOptional(tokens, ref i);
                    _userCounters[PlainText(ReadGroupArg(tokens, ref i)).Trim()] = 0;
                    return true;
                case "newtheorem":
                    {
                        i++;
                        if (i < tokens.Count && tokens[i].Kind == TexTokenKind.ControlSymbol && tokens[i].Value == "*") i++;
                        var env = PlainText(ReadGroupArg(tokens, ref i)).Trim();
                        SkipOptional(tokens, ref i);
                        var caption = PlainText(ReadGroupArg(tokens, ref i)).Trim();
                        SkipOptional(tokens, ref i);
                        // In \newtheorem{env}[shared]{Caption}[within] both optional parts are
                        // skipped, so each environment numbers on its own. An empty caption falls
                        // back to the environment name.
                        if (env.Length > 0) _theorems[env] = caption.Length > 0 ? caption : env;
                        return true;
                    }
                case "setcounter":
                    {
                        i++;
                        var counter = PlainText(ReadGroupArg(tokens, ref i)).Trim();
                        _userCounters[counter] = ReadIntArg(tokens, ref i);
                        return true;
                    }
                case "addtocounter":
                    {
                        i++;
                        var counter = PlainText(ReadGroupArg(tokens, ref i)).Trim();
                        var delta = ReadIntArg(tokens, ref i);
                        _userCounters[counter] = _userCounters.GetValueOrDefault(counter) + delta;
                        return true;
                    }
                case "stepcounter" or "refstepcounter":
                    {
                        i++;
                        var counter = PlainText(ReadGroupArg(tokens, ref i)).Trim();
                        _userCounters[counter] = _userCounters.GetValueOrDefault(counter) + 1;
                        return true;
                    }
                case "arabic" or "roman" or "Roman" or "alph" or "Alph":
                    {
                        i++;
                        var counter = PlainText(ReadGroupArg(tokens, ref i)).Trim();
                        AddText(FormatCounter(name, _userCounters.GetValueOrDefault(counter)), style);
                        return true;
                    }
                case "newlength":
                    i++;
                    _userLengths[LengthKey(ReadGroupArg(tokens, ref i))] = 0;
                    return true;
                case "setlength":
                    {
                        i++;
                        var key = LengthKey(ReadGroupArg(tokens, ref i));
                        _userLengths[key] = ParseLength(PlainText(ReadGroupArg(tokens, ref i)));
                        return true;
                    }
                case "addtolength":
                    {
                        i++;
                        var key = LengthKey(ReadGroupArg(tokens, ref i));
                        _userLengths[key] = _userLengths.GetValueOrDefault(key) + ParseLength(PlainText(ReadGroupArg(tokens, ref i)));
                        return true;
                    }
                default:
                    // \theX prints counter X as an integer, or length X with one decimal and "pt";
                    // counters win on a name clash. Example: \setlength{\mylen}{1cm} followed by
                    // \themylen prints "28.3pt". Other \the... names are not handled here.
                    if (name.StartsWith("the", StringComparison.Ordinal) && name.Length > 3)
                    {
                        var counter = name.Substring(3);
                        if (_userCounters.TryGetValue(counter, out var value))
                        {
                            i++;
                            AddText(value.ToString(CultureInfo.InvariantCulture), style);
                            return true;
                        }
                        if (_userLengths.TryGetValue(counter, out var length))
                        {
                            i++;
                            AddText(length.ToString("0.0", CultureInfo.InvariantCulture) + "pt", style);
                            return true;
                        }
                    }
                    return false;
            }
        }

        private int ReadIntArg(IReadOnlyList<TexToken> tokens, ref int i)
        {
            // Accepts \value{name} or an integer literal; anything else reads as 0. Example:
            // \setcounter{a}{\value{b}} copies the value of b.
            var arg = ReadGroupArg(tokens, ref i);
            var at = 0;
            SkipSpaceTokens(arg, ref at);
            if (at < arg.Count && arg[at].Kind == TexTokenKind.ControlWord && arg[at].Value == "value")
            {
                at++;
                return _userCounters.GetValueOrDefault(PlainText(ReadGroupArg(arg, ref at)).Trim());
            }
            var text = PlainText(arg).Trim();
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;
        }

        private string LengthKey(IReadOnlyList<TexToken> tokens)
        {
            // A length argument is normally a control word like \parskip, whose name is the key. A
            // plain-text argument has its leading backslash removed, so both spellings give
            // "parskip".
            foreach (var t in tokens)
                if (t.Kind == TexTokenKind.ControlWord) return t.Value;
            return PlainText(tokens).Trim().TrimStart('\\');
        }

        /// <summary>
        /// \alph and \Alph map 1..26 to letters and print other values as digits; \roman
        /// lower-cases ToRoman. Example: 3 gives iii, c and C, while 27 with \alph gives 27.
        /// </summary>
        private static string FormatCounter(string style, int value) => style switch
        {
            "roman" => ToRoman(value).ToLowerInvariant(),
            "Roman" => ToRoman(value),
            "alph" => value is >= 1 and <= 26 ? ((char)('a' + value - 1)).ToString() : value.ToString(CultureInfo.InvariantCulture),
            "Alph" => value is >= 1 and <= 26 ? ((char)('A' + value - 1)).ToString() : value.ToString(CultureInfo.InvariantCulture),
            _ => value.ToString(CultureInfo.InvariantCulture)
        };

        private static string ToRoman(int n)
        {
            // Greedy subtraction over values that include the subtractive pairs. Example: 1994
            // takes M (994 left), CM (94), XC (4) and IV, giving MCMXCIV. Zero and negatives
            // return "0".
            if (n <= 0) return "0";
            int[] values = [1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1];
            string[] symbols = ["M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I"];
            var sb = new System.Text.StringBuilder();
            for (var k = 0; k < values.Length; k++)
            {
                while (n >= values[k])
                {
                    sb.Append(symbols[k]);
                    n -= values[k];
                }
            }
            return sb.ToString();
        }

        private void RenderArgWithStyle(IReadOnlyList<TexToken> tokens, ref int i, Style style, Action<Style> modify)
        {
            // The argument is a group or, without braces, the next single token, so \textbf x
            // makes only x bold. At the end of the tokens nothing is rendered.
            SkipSpaceTokens(tokens, ref i);
            var inner = style.Clone();
            modify(inner);
            if (i < tokens.Count && tokens[i].Kind == TexTokenKind.BeginGroup)
            {
                RenderGroup(tokens, ref i, inner);
                return;
            }
            if (i < tokens.Count) RenderToken(tokens, ref i, inner);
        }

        private void RenderMath(IReadOnlyList<TexToken> tokens, ref int i, bool display)
        {
            // Reads raw LaTeX up to a math shift with the same delimiter; an unclosed $ takes the
            // rest of the document. $$ gives display math, which ends the paragraph, while $ stays
            // inline.
            var delimiter = tokens[i].Value;
            i++;
            var content = new System.Text.StringBuilder();
            while (i < tokens.Count && !(tokens[i].Kind == TexTokenKind.MathShift && tokens[i].Value == delimiter))
            {
                content.Append(RawText(tokens[i]));
                i++;
            }
            if (i < tokens.Count) i++;
            var latex = content.ToString().Trim();
            if (display || delimiter == "$$")
            {
                EmitDisplayMath(latex);
                return;
            }
            EmitInlineMath(latex);
        }

        private void AddHeading(IReadOnlyList<TexToken> tokens, ref int i, int level, bool numbered = true)
        {
            FlushParagraph();
            i++;
            // The star and an optional [short title] are consumed. Numbered headings call
            // SectionNumber, which steps the counter; starred or unnumbered ones leave the
            // counters unchanged. With chapters, \section maps to heading level 2 (clamped to
            // 1..6) so that chapters keep level 1; without chapters, levels stay within 1..3.
            // Example: the second \section after chapter 3 reads "3.2  Title".
            var starred = false;
            if (i < tokens.Count && tokens[i].Kind == TexTokenKind.ControlSymbol && tokens[i].Value == "*")
            {
                starred = true;
                i++;
            }
            SkipOptional(tokens, ref i);
            var title = PlainText(ReadGroupArg(tokens, ref i)).Trim();
            var prefix = numbered && !starred ? SectionNumber(level) + "  " : string.Empty;
            var headingLevel = _hasChapters ? Math.Clamp(level + 1, 1, 6) : Math.Clamp(level, 1, 3);
            _flow.Heading(prefix + title, headingLevel);
        }

        private void AddChapter(IReadOnlyList<TexToken> tokens, ref int i)
        {
            FlushParagraph();
            i++;
            var starred = false;
            if (i < tokens.Count && tokens[i].Kind == TexTokenKind.ControlSymbol && tokens[i].Value == "*")
            {
                starred = true;
                i++;
            }
            SkipOptional(tokens, ref i);
            var title = PlainText(ReadGroupArg(tokens, ref i)).Trim();
            // A starred chapter is unnumbered, but it still turns on chapter numbering and resets
            // the section counters, as in PreScan.
            _hasChapters = true;
            // Kapitel-Gliederung: alle Abschnittszaehler werden zu Kapitelbeginn zurueckgesetzt.
            for (var level = 0; level < _counters.Length; level++) _counters[level] = 0;
            var prefix = starred ? string.Empty : (++_chapterCounter).ToString() + "  ";
            _flow.Heading(prefix + title, 1);
        }

        private void AddPart(IReadOnlyList<TexToken> tokens, ref int i)
        {
            FlushParagraph();
            i++;
            var starred = false;
            if (i < tokens.Count && tokens[i].Kind == TexTokenKind.ControlSymbol && tokens[i].Value == "*")
            {
                starred = true;
                i++;
            }
            SkipOptional(tokens, ref i);
            var title = PlainText(ReadGroupArg(tokens, ref i)).Trim();
            // Parts are numbered in Roman numerals, so the second \part reads "Teil II  Title".
            // Part numbers do not enter section numbers.
            var prefix = starred ? string.Empty : "Teil " + ToRoman(++_partCounter) + "  ";
            _flow.Heading(prefix + title, 1);
        }

        private string SectionNumber(int level)
        {
            // Same rule as NumberOf in PreScan, applied to the shared counters; both must stay in
            // step so that \ref shows the printed number.
            _counters[level - 1]++;
            for (var deeper = level; deeper < _counters.Length; deeper++) _counters[deeper] = 0;
            var parts = _counters.Take(level);
            return _hasChapters ? string.Join('.', new[] { _chapterCounter }.Concat(parts)) : string.Join('.', parts);
        }

        private void EmitTitle()
        {
            // Uses the \title, \author and \date read in the preamble. A blank author or date is
            // left out of the byline, which joins the rest with a dash.
            if (!string.IsNullOrEmpty(_title)) _flow.Heading(_title, 1);
            var byline = string.Join("  —  ", new[] { _author, _date }.Where(s => !string.IsNullOrWhiteSpace(s)));
            if (byline.Length > 0)
                _flow.Paragraph(byline, new TextStyle(StandardFont.HelveticaOblique, BaseFontSize, [0.3, 0.3, 0.3]));
        }

        private void EmitInlineMath(string latex)
        {
            // The math font comes from the options, otherwise the bundled one. A usable font
            // composes the formula as an inline box at BaseFontSize. A compose error, or no usable
            // font, adds a note and sets the raw LaTeX in Courier instead.
            var fontBytes = _options.MathFont ?? BundledMathFont.Bytes;
            if (fontBytes is not null && MathFormula.IsUsableMathFont(fontBytes.Value))
            {
                try
                {
                    var formula = MathFormula.Compose(latex, new FormulaOptions(fontBytes.Value, BaseFontSize));
                    _runs.Add(StyledRun.ForInline(new FormulaInlineBox(formula), null));
                    return;
                }
                catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or ArgumentException)
                {
                    _unsupported.Add($"Mathematik nicht setzbar: {latex}");
                }
            }
            else
            {
                _unsupported.Add("Mathematik ohne gestellte Mathe-Schrift (als Roh-LaTeX gesetzt)");
            }
            _runs.Add(new StyledRun(latex, new TextStyle(StandardFont.Courier, BaseFontSize, [0])));
        }

        private void EmitDisplayMath(string latex)
        {
            FlushParagraph();
            // Display formulas are 13 points, centred, in their own block; the fallback is a
            // Courier paragraph with the raw LaTeX.
            var fontBytes = _options.MathFont ?? BundledMathFont.Bytes;
            if (fontBytes is not null && MathFormula.IsUsableMathFont(fontBytes.Value))
            {
                try
                {
                    FlowDocumentFormel.Formula(_flow, latex,
                        new FormulaOptions(fontBytes.Value, 13, true), TextAlignment.Center);
                    return;
                }
                catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or ArgumentException)
                {
                    _unsupported.Add($"Mathematik nicht setzbar: {latex}");
                }
            }
            else
            {
                _unsupported.Add("Mathematik ohne gestellte Mathe-Schrift (als Roh-LaTeX gesetzt)");
            }
            _flow.Paragraph(latex, new TextStyle(StandardFont.Courier, BaseFontSize, [0]));
        }

        private void EmitGraphics(string name, string opts)
        {
            // PDF files are noted and skipped. Other files are read and probed for their pixel
            // size to get the height-to-width ratio, which is 0.75 when the pixel width is
            // unknown.
            var fullPath = ResolveFile(name);
            if (fullPath is null)
            {
                _unsupported.Add($"\\includegraphics {name} (nicht gefunden/kein Basisverzeichnis)");
                return;
            }
            if (fullPath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                _unsupported.Add("\\includegraphics einer PDF-Datei (Folgeschritt)");
                return;
            }
            byte[] data;
            double ratio;
            try
            {
                data = File.ReadAllBytes(fullPath);
                var probe = new ImageFrame(data, ImageFit.Stretch);
                ratio = probe.PixelWidth > 0 ? (double)probe.PixelHeight / probe.PixelWidth : 0.75;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException or ArgumentException)
            {
                _unsupported.Add($"\\includegraphics {name} (nicht lesbar)");
                return;
            }
            double? width = null, height = null, scale = null;
            foreach (var part in opts.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var eq = part.IndexOf('=');
                if (eq < 0) continue;
                var key = part.Substring(0, eq).Trim().ToLowerInvariant();
                var value = part.Substring(eq + 1).Trim();
                switch (key)
                {
                    case "width": width = ParseLength(value); break;
                    case "height": height = ParseLength(value); break;
                    case "scale" when double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var s): scale = s; break;
                }
            }
            // A width alone keeps the ratio, a height alone derives the width, neither gives 300
            // points wide, and both are used as given; scale then multiplies the result. Example:
            // a 400 x 300 pixel image with width=6cm becomes about 170.1 x 127.6 points, and
            // scale=0.5 halves both. Each side is at least 1 point.
            var w = width ?? (height.HasValue ? height.Value / (ratio > 0 ? ratio : 0.75) : 300);
            var h = height ?? w * (ratio > 0 ? ratio : 0.75);
            if (scale.HasValue) { w *= scale.Value; h *= scale.Value; }
            FlushParagraph();
            _flow.Image(data, Math.Max(1, w), Math.Max(1, h), ImageFit.Stretch, name);
        }

        private void AddText(string text, Style style)
        {
            // Only non-whitespace text marks the paragraph as having content besides links, which
            // FlushParagraph needs for link detection.
            if (text.Length == 0) return;
            if (text.Trim().Length > 0) _paraHasNonLinkText = true;
            _runs.Add(new StyledRun(ApplyTypography(text), style.ToTextStyle(_fonts)));
        }

        private void FlushParagraph()
        {
            // An empty paragraph still resets link and fill state, so a fill mark or link flag
            // does not carry into the next paragraph.
            if (_runs.Count == 0) { _paraLinkUrl = null; _paraLinkCount = 0; _paraHasNonLinkText = false; _fillPending = false; _fillLeader = null; return; }
            var baseStyle = new TextStyle(StandardFont.Helvetica, BaseFontSize, [0]);
            // With a fill mark, the paragraph becomes plain text: the runs before the mark, a tab,
            // and the runs after it, all in base Helvetica, so run styles and inline boxes are
            // dropped. A single right tab at the content width, with the leader (dots, underscores
            // or blank), pushes the second part to the right edge.
            if (_fillPending)
            {
                // \hfill / \dotfill (Zyklus 60): der Lauf zerfaellt an der Stelle
                // in zwei Portionen, die Leerraum- bzw. Fuellstrecke ist eine
                // rechtsbuendige Tabulatorlinie.
                var before = ConcatRunText(0, _fillSplit);
                var after = ConcatRunText(_fillSplit, _runs.Count);
                var tabs = new TabStopSettings(
                    new[] { new TabStop(_flow.ContentWidth, TabStopAlignment.Right, '.', _fillLeader) },
                    36);
                var fillStyle = baseStyle with { Tabs = tabs };
                if (_pendingFootnotes.Count > 0)
                {
                    _flow.ParagraphWithFootnotes(new[] { new StyledRun(before + "\t" + after, fillStyle) }, _pendingFootnotes.ToArray(), fillStyle);
                    _pendingFootnotes.Clear();
                }
                else
                    _flow.Paragraph(before + "\t" + after, fillStyle);
                _fillPending = false;
                _fillLeader = null;
                _inlineLinks.AddRange(_paraLinks);
                _paraLinks.Clear();
                _paraLinkUrl = null;
                _paraLinkCount = 0;
                _paraHasNonLinkText = false;
                _runs.Clear();
                return;
            }
            // Paragraphs with footnotes keep their runs as they are and skip the optimal-breaking
            // paths.
            if (_pendingFootnotes.Count > 0)
            {
                _flow.ParagraphWithFootnotes(_runs.ToArray(), _pendingFootnotes.ToArray(), baseStyle);
                _pendingFootnotes.Clear();
            }
            else
            {
                // Uniform runs merge into one text with the first run's style and optimal line
                // breaking. Mixed runs may first be pre-broken into words and hard line ends;
                // either way they are set as runs.
                if (RunsAreUniform())
                {
                    _flow.Paragraph(ConcatRunText(0, _runs.Count), _runs[0].Style! with { OptimalLineBreaking = true });
                    _optimalParagraphs++;
                }
                else
                {
                    if (TryOptimalPreBreakMixed())
                        _optimalRunParagraphs++;
                    _flow.Paragraph(_runs.ToArray(), baseStyle);
                }
            }
            // A paragraph that is one link and nothing else becomes a whole-block link. Otherwise
            // its links wait for AddInlineLinkAnnotations after layout.
            if (_paraLinkCount == 1 && !_paraHasNonLinkText && !string.IsNullOrEmpty(_paraLinkUrl))
                _flow.Link(_paraLinkUrl!);
            else
                _inlineLinks.AddRange(_paraLinks);
            _paraLinks.Clear();
            _paraLinkUrl = null;
            _paraLinkCount = 0;
            _paraHasNonLinkText = false;
            _runs.Clear();
        }

        /// <summary>
        /// Echte Link-Annotationen (Zyklus 127) fuer Links, die neben Text stehen —
        /// auch mitten im Absatzfluss (Vorgang 183). Der Linktext wird in den
        /// extrahierten Textlaeufen gesucht; bereits verknuepfte Laeufe werden
        /// nicht erneut verwendet.
        /// </summary>
        private static byte[] AddInlineLinkAnnotations(byte[] pdf, List<(string Text, string Url)> links)
        {
            // Matches link text against extracted text runs with all whitespace removed. From each
            // unused, non-blank run it joins the following runs on the same page and line (Y
            // within 1 point) until the text is at least as long as the target, then accepts a
            // prefix match. The rectangle spans from the first run's X to the farthest run end,
            // and from 0.25 font sizes below Y to 0.9 above. Used runs are marked, so a repeated
            // link text binds to its next occurrence.
            string Strip(string w) => new string(w.ToCharArray().Where(x => !char.IsWhiteSpace(x)).ToArray());
            var runs = PageTextExtractor.Extract(pdf);
            if (runs.Count == 0) return pdf;
            var usedRuns = new HashSet<int>();
            foreach (var (text, url) in links)
            {
                var target = Strip(text);
                if (target.Length == 0 || string.IsNullOrEmpty(url)) continue;
                for (var start = 0; start < runs.Count; start++)
                {
                    if (usedRuns.Contains(start) || Strip(runs[start].Text).Length == 0) continue;
                    var combined = new System.Text.StringBuilder();
                    var x0 = runs[start].X;
                    var x1 = runs[start].X;
                    var y = runs[start].Y;
                    var size = runs[start].FontSize;
                    var page = runs[start].PageIndex;
                    var used = new List<int>();
                    var found = false;
                    for (var j = start; j < runs.Count; j++)
                    {
                        if (runs[j].PageIndex != page || Math.Abs(runs[j].Y - y) > 1) break;
                        combined.Append(Strip(runs[j].Text));
                        used.Add(j);
                        x1 = Math.Max(x1, runs[j].X + runs[j].AdvanceWidth);
                        var nowText = combined.ToString();
                        if (nowText.Length >= target.Length)
                        {
                            found = nowText.StartsWith(target, StringComparison.Ordinal);
                            break;
                        }
                    }
                    // Each link is annotated at most once, at its first match; a link whose text
                    // is not found is skipped without a note.
                    if (!found) continue;
                    var rect = new AlnoTo.Pdf.Pages.PdfRectangle(x0, y - size * 0.25, x1, y + size * 0.9);
                    pdf = Wellavik.PDFTools.Annotations.PdfLinkAnnotator.AddUrlLink(pdf, page, rect, url);
                    foreach (var u in used) usedRuns.Add(u);
                    break;
                }
            }
            return pdf;
        }

        /// <summary>
        /// Vorgang 217 / Knuth-Plass: Absaetze aus Laeufen gleichen einfachen
        /// Stils ohne Bilder oder Formeln werden als ein Absatz mit optimalem
        /// Zeilenumbruch (<see cref="KnuthPlassLineBreaker"/>) gesetzt.
        /// </summary>
        private bool RunsAreUniform()
        {
            // Uniform means no inline boxes, and every run's style equal to the first run's in the
            // fields SameSimpleStyle compares; Tabs and OpticalMarginAlignment are not among them.
            if (_runs.Count == 0 || _runs[0].Style is not { } head) return false;
            foreach (var r in _runs)
            {
                if (r.Inline is not null || r.Style is not { } s || !SameSimpleStyle(head, s)) return false;
            }
            return true;
        }

        /// <summary>
        /// Vorgang 246: Absaetze mit gemischten Laufstilen (etwa mit <c>\textbf</c>)
        /// ohne Boxen, Formeln und Zeilenumbrueche werden vorab nach Knuth-Plass
        /// (<see cref="KnuthPlassLineBreaker"/>) gebrochen: jedes Wort wird ein eigener
        /// Lauf, die Zeilenenden werden harte Umbrueche.
        /// </summary>
        private bool TryOptimalPreBreakMixed()
        {
            // Splits the runs into words on spaces, keeping the style of each piece. Text with no
            // space between runs joins into one word, so "\textbf{foo}bar" is one word in two
            // styles. The method gives up for inline boxes, newlines, fewer than 3 words, no
            // content width, or any word wider than the line.
            var tokens = new List<List<(string Word, TextStyle Style)>>();
            var joinNext = false;
            foreach (var r in _runs)
            {
                if (r.Inline is not null || r.Text.IndexOf('\n', StringComparison.Ordinal) >= 0 || r.Style is not { } s) return false;
                // Pieces with no space between them, also across runs, stay one word.
                var parts = r.Text.Split(' ');
                for (var p = 0; p < parts.Length; p++)
                {
                    // joinNext is cleared at each space within a run and left set at a run's end,
                    // so the next run's first piece joins only when no space separated them.
                    if (p > 0) joinNext = false;
                    if (parts[p].Length == 0) continue;
                    if (joinNext && tokens.Count > 0) tokens[^1].Add((parts[p], s));
                    else tokens.Add(new List<(string Word, TextStyle Style)> { (parts[p], s) });
                    joinNext = true;
                }
            }
            if (tokens.Count < 3) return false; // einzelne Woerter ohne Bruchnutzen
            var width = _flow.ContentWidth;
            if (width <= 0) return false;
            var widths = new double[tokens.Count];
            for (var i = 0; i < tokens.Count; i++)
            {
                // Widths use Standard-14 metrics for each piece's font and size.
                widths[i] = tokens[i].Sum(t => Standard14Fonts.Measure(t.Style.Font, t.Word, t.Style.FontSize));
                if (widths[i] > width) return false; // Ueberlangwort — voller Pfad
            }
            var space = Standard14Fonts.Measure(tokens[0][0].Style.Font, " ", tokens[0][0].Style.FontSize);
            var breaks = KnuthPlassLineBreaker.Break(widths, space, width);
            if (breaks.Count <= 1) return false;
            var replacement = new List<StyledRun>(tokens.Count);
            var tokenIndex = 0;
            for (var i = 0; i < breaks.Count; i++)
            {
                var count = breaks[i];
                for (var k = 0; k < count; k++)
                {
                    // Words on a line are joined by spaces. The last word of every line except the
                    // final one ends with a newline, which acts as a hard break.
                    var suffix = k == count - 1 ? (i < breaks.Count - 1 ? "\n" : string.Empty) : " ";
                    var pieces = tokens[tokenIndex];
                    for (var q = 0; q < pieces.Count; q++)
                        replacement.Add(new StyledRun(pieces[q].Word + (q == pieces.Count - 1 ? suffix : string.Empty), pieces[q].Style));
                    tokenIndex++;
                }
            }
            _runs.Clear();
            _runs.AddRange(replacement);
            return true;
        }

        /// <summary>Gleiche Schrift, Groesse, Ausrichtung, Hochstellung, Unterstreichung und Farbe?</summary>
        private static bool SameSimpleStyle(TextStyle a, TextStyle b)
            => a.Font == b.Font
                && a.Underline == b.Underline
                && a.FontSize.Equals(b.FontSize)
                && a.Alignment == b.Alignment
                && a.Rise.Equals(b.Rise)
                && string.Equals(a.FontName, b.FontName, StringComparison.Ordinal)
                && ReferenceEquals(a.EmbeddedFont, b.EmbeddedFont)
                && ColorsEqual(a.Color, b.Color);

        private static bool ColorsEqual(IReadOnlyList<double> a, IReadOnlyList<double> b)
        {
            // Two nulls are equal and one null is not. Otherwise the lists must match element by
            // element, so [0] and [0, 0, 0] differ.
            if (a is null || b is null) return a is null && b is null;
            if (a.Count != b.Count) return false;
            for (var i = 0; i < a.Count; i++) if (!a[i].Equals(b[i])) return false;
            return true;
        }

        private string ConcatRunText(int from, int to)
        {
            var sb = new System.Text.StringBuilder();
            // Inline boxes contribute no text, and the bounds are clamped to the run list.
            for (var k = Math.Max(0, from); k < Math.Min(to, _runs.Count); k++)
                if (_runs[k].Inline is null) sb.Append(_runs[k].Text);
            return sb.ToString();
        }

        // ------------------------------------------------------- text helpers

        private string PlainText(IReadOnlyList<TexToken> tokens)
        {
            // Flattens tokens to text. Groups lose their braces but keep their content, ~ becomes
            // a space, and most control words vanish (see ControlWordText). Typography
            // replacements apply to the result.
            var sb = new System.Text.StringBuilder();
            foreach (var t in tokens)
                sb.Append(t.Kind switch
                {
                    TexTokenKind.Text => t.Value,
                    TexTokenKind.ActiveTilde => " ",
                    TexTokenKind.ControlSymbol => SpecialSymbol(t.Value),
                    TexTokenKind.ControlWord => ControlWordText(t.Value),
                    _ => string.Empty
                });
            return ApplyTypography(sb.ToString());
        }

        /// <summary>Address text of \url and \href, kept as written.</summary>
        private static string UrlText(IReadOnlyList<TexToken> tokens)
        {
            // Keeps text as written, without typography, so "--" is not turned into a dash. \% and
            // \# give % and #, and other tokens keep their raw form, such as "~".
            var sb = new System.Text.StringBuilder();
            foreach (var t in tokens)
                sb.Append(t.Kind switch
                {
                    TexTokenKind.ControlSymbol => t.Value,
                    TexTokenKind.ControlWord => ControlWordText(t.Value),
                    _ => RawText(t)
                });
            return sb.ToString();
        }

        /// <summary>
        /// Only these names produce text; any other control word gives an empty string in
        /// plain-text contexts.
        /// </summary>
        private static string ControlWordText(string name) => name switch
        {
            "LaTeX" => "LaTeX",
            "TeX" => "TeX",
            "ldots" or "dots" => "…",
            "textbackslash" => "\\",
            " " or "!" or "," or ":" or ";" => " ",
            _ => string.Empty
        };

        /// <summary>
        /// Advances past one token. A group is flattened to its plain text, as <see cref="PlainText"/>
        /// gives it.
        /// </summary>
        private string InlineText(IReadOnlyList<TexToken> tokens, ref int i)
        {
            // Math shifts, alignment tabs and paragraph breaks give empty text but are still
            // consumed.
            var t = tokens[i];
            i++;
            return t.Kind switch
            {
                TexTokenKind.Text => ApplyTypography(t.Value),
                TexTokenKind.ActiveTilde => " ",
                TexTokenKind.ControlSymbol => SpecialSymbol(t.Value),
                TexTokenKind.ControlWord => ControlWordText(t.Value),
                TexTokenKind.BeginGroup => InlineGroupText(tokens, ref i),
                _ => string.Empty
            };
        }

        private string InlineGroupText(IReadOnlyList<TexToken> tokens, ref int i)
        {
            // i starts after the '{'. Nested braces are dropped and their contents kept, and the
            // matching '}' is consumed; without one, the rest of the tokens is taken.
            var inner = new List<TexToken>();
            var depth = 1;
            while (i < tokens.Count && depth > 0)
            {
                var t = tokens[i];
                if (t.Kind == TexTokenKind.BeginGroup) depth++;
                else if (t.Kind == TexTokenKind.EndGroup)
                {
                    depth--;
                    if (depth == 0) { i++; break; }
                }
                else inner.Add(t);
                i++;
            }
            return PlainText(inner);
        }

        /// <summary>
        /// Rebuilds LaTeX source for math and TikZ. Control words get a trailing space so that
        /// "\alpha x" does not fuse into "\alphax"; control symbols get none.
        /// </summary>
        private static string RawText(TexToken t) => t.Kind switch
        {
            TexTokenKind.Text => t.Value,
            TexTokenKind.ControlWord => "\\" + t.Value + " ",
            TexTokenKind.ControlSymbol => "\\" + t.Value,
            TexTokenKind.Parameter => "#" + t.Value,
            TexTokenKind.AlignTab => "&",
            TexTokenKind.BeginGroup => "{",
            TexTokenKind.EndGroup => "}",
            TexTokenKind.ActiveTilde => "~",
            _ => string.Empty
        };

        /// <summary>
        /// "\\" becomes a line break, "\-" a soft hyphen and "\/" (italic correction) nothing. Any
        /// other control symbol stands for itself.
        /// </summary>
        private static string SpecialSymbol(string symbol) => symbol switch
        {
            "&" => "&",
            "%" => "%",
            "$" => "$",
            "#" => "#",
            "_" => "_",
            "{" => "{",
            "}" => "}",
            " " => " ",
            "\\" => "\n",
            "-" => "\u00AD",
            "/" => string.Empty,
            _ => symbol
        };

        /// <summary>babel/polyglossia-Sprachwahl (Zyklus 55) merken.</summary>
        private void DetectLanguage(string package, string? options)
        {
            var candidates = new List<string>();
            if (package == "babel")
                candidates.AddRange(options!.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            else if (package is "ngerman" or "german" or "english" or "french" or "spanish" or "italian")
                candidates.Add(package);
            if (candidates.Count == 0) return;
            _language = candidates[^1].Replace("main=", string.Empty, StringComparison.Ordinal).Trim();
            if (candidates.Any(l => l.Contains("german", StringComparison.OrdinalIgnoreCase)
                || l.Equals("austrian", StringComparison.OrdinalIgnoreCase) || l.Equals("naustrian", StringComparison.OrdinalIgnoreCase)))
                _germanShorthands = true;
        }

        /// <summary>
        /// ngerman-/babel-german-Kurzformen (Zyklus 55): "` und "' als typografische
        /// Anfuehrungen, "a usw. als Umlaute, "= und "- als Trennhilfen; dazu
        /// Gedankenstriche aus -- und --- sowie Anfuehrungszeichen aus `` und ''.
        /// </summary>
        private string ApplyTypography(string text)
        {
            if (text.Length == 0) return text;
            var s = text;
            // Replacement order matters: "---" before "--", and a doubled backquote before a
            // single one. With German shorthands, "a gives ä and "s gives ß before the dashes are
            // replaced, so Stra"se -- gut becomes Straße – gut.
            if (_germanShorthands && s.Contains('"'))
            {
                s = s.Replace("\"`", "„").Replace("\"'", "“")
                     .Replace("\"a", "ä").Replace("\"o", "ö").Replace("\"u", "ü")
                     .Replace("\"A", "Ä").Replace("\"O", "Ö").Replace("\"U", "Ü").Replace("\"s", "ß").Replace("\"S", "ß")
                     .Replace("\"=", "-").Replace("\"-", "\u00AD");
            }
            s = s.Replace("---", "—").Replace("--", "–");
            s = s.Replace("``", "“").Replace("''", "”");
            s = s.Replace("`", "‘").Replace("´", "’");
            return s;
        }

        private void DefineColor(IReadOnlyList<TexToken> tokens, ref int i)
        {
            // Reads \definecolor{name}{model}{spec}. Invalid specs and empty names are ignored,
            // and a later definition of the same name replaces the earlier one.
            var name = PlainText(ReadGroupArg(tokens, ref i)).Trim();
            var model = PlainText(ReadGroupArg(tokens, ref i)).Trim();
            var spec = PlainText(ReadGroupArg(tokens, ref i)).Trim();
            var value = ParseColorSpec(model, spec);
            if (name.Length > 0 && value is not null) _colors[name] = value;
        }

        private static IReadOnlyList<double>? ParseColorSpec(string model, string spec)
        {
            try
            {
                // Model names are case-insensitive. rgb takes three values in 0..1; rgb255 and
                // rgb256 divide by 255; gray takes one value; html takes six hex digits, so FF8000
                // gives [1, 0.502, 0]. Parse errors, wrong counts and unknown models give null.
                var parts = spec.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                return model.ToLowerInvariant() switch
                {
                    "rgb" when parts.Length == 3 => new System.Collections.Generic.List<double>(
                        parts.Select(p => double.Parse(p, CultureInfo.InvariantCulture))),
                    "rgb255" or "rgb256" when parts.Length == 3 => new System.Collections.Generic.List<double>(
                        parts.Select(p => double.Parse(p, CultureInfo.InvariantCulture) / 255)),
                    "gray" when parts.Length == 1 => (IReadOnlyList<double>)[double.Parse(parts[0], CultureInfo.InvariantCulture)],
                    "html" when spec.Length == 6 => (IReadOnlyList<double>)[
                        System.Convert.ToInt32(spec[..2], 16) / 255d, System.Convert.ToInt32(spec.Substring(2, 2), 16) / 255d, System.Convert.ToInt32(spec[4..], 16) / 255d],
                    _ => null
                };
            }
            catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
            {
                return null;
            }
        }

        private IReadOnlyList<double> ResolveColor(string name)
        {
            // Defined colours are looked up first and case-insensitively, so \definecolor can
            // shadow a built-in name. Unknown names fall back to [0], the same value as black.
            if (_colors.TryGetValue(name, out var custom)) return custom;
            return name.ToLowerInvariant() switch
            {
                "black" => [0],
                "white" => [1, 1, 1],
                "red" => [1, 0, 0],
                "green" => [0, 0.5, 0],
                "blue" => [0, 0, 1],
                "cyan" => [0, 1, 1],
                "magenta" => [1, 0, 1],
                "yellow" => [1, 1, 0],
                "gray" or "grey" => [0.5, 0.5, 0.5],
                "lightgray" or "lightgrey" => [0.83, 0.83, 0.83],
                "darkgray" or "darkgrey" => [0.33, 0.33, 0.33],
                "orange" => [1, 0.5, 0],
                "purple" => [0.5, 0, 0.5],
                "violet" => [0.5, 0, 1],
                "brown" => [0.6, 0.4, 0.2],
                "pink" => [1, 0.75, 0.8],
                "teal" => [0, 0.5, 0.5],
                "olive" => [0.5, 0.5, 0],
                "lime" => [0.75, 1, 0],
                "navy" => [0, 0, 0.5],
                _ => [0]
            };
        }

        /// <summary>Liest ein Argument: eine Gruppe {...} oder ein einzelnes Token.</summary>
        private IReadOnlyList<TexToken> ReadGroupArg(IReadOnlyList<TexToken> tokens, ref int i)
        {
            // Returns a group's inner tokens, nested braces included, and leaves i after the
            // closing '}'; a missing '}' takes the rest. Without braces, a single text, control
            // word or control symbol token is the argument. Any other token gives an empty list,
            // and i stays on it.
            SkipSpaceTokens(tokens, ref i);
            if (i < tokens.Count && tokens[i].Kind == TexTokenKind.BeginGroup)
            {
                var arg = new List<TexToken>();
                i++;
                var depth = 1;
                while (i < tokens.Count && depth > 0)
                {
                    var t = tokens[i];
                    if (t.Kind == TexTokenKind.BeginGroup) { depth++; arg.Add(t); }
                    else if (t.Kind == TexTokenKind.EndGroup) { depth--; if (depth > 0) arg.Add(t); }
                    else arg.Add(t);
                    i++;
                }
                return arg;
            }
            // einzelnen Token-Arg nehmen: \overline\alpha, \sqrt{...}
            if (i < tokens.Count && (tokens[i].Kind is TexTokenKind.Text or TexTokenKind.ControlWord or TexTokenKind.ControlSymbol))
            {
                var single = tokens[i];
                i++;
                return [single];
            }
            return [];
        }

        /// <summary>Inhalt eines optionalen Arguments <c>[...]</c>, sonst leer.</summary>
        private static string ReadOptionalRaw(IReadOnlyList<TexToken> tokens, ref int i)
        {
            // Only a text token that starts with '[' and contains ']' counts: "[a,b] rest" returns
            // "a,b" and puts " rest" into a token of its own. An option spread over several
            // tokens, for example one containing a command, is not read.
            SkipSpaceTokens(tokens, ref i);
            if (i < tokens.Count && tokens[i].Kind == TexTokenKind.Text)
            {
                var text = tokens[i].Value.TrimStart();
                // The bracket must close inside the same text token. Text after ']' becomes a token
                // of its own, so the caller still reads it.
                if (text.StartsWith('['))
                {
                    var close = text.IndexOf(']');
                    if (close >= 1)
                    {
                        SplitAfterOption(tokens, i, text, close);
                        i++; return text.Substring(1, close - 1);
                    }
                }
            }
            return string.Empty;
        }

        private static void SkipOverlaySpec(IReadOnlyList<TexToken> tokens, ref int i)
        {
            // Consumes a text token only when it is a complete <...> spec with nothing after '>';
            // "<2>text" is left untouched.
            if (i >= tokens.Count || tokens[i].Kind != TexTokenKind.Text) return;
            var text = tokens[i].Value;
            if (!text.StartsWith('<') || text.IndexOf('>') <= 0 || text.Substring(text.IndexOf('>') + 1).Trim().Length != 0) return;
            i++;
        }

        private static void SkipOptional(IReadOnlyList<TexToken> tokens, ref int i)
        {
            // Works like ReadOptionalRaw, but discards the option text.
            SkipSpaceTokens(tokens, ref i);
            if (i < tokens.Count && tokens[i].Kind == TexTokenKind.Text)
            {
                var text = tokens[i].Value.TrimStart();
                if (text.StartsWith('['))
                {
                    var close = text.IndexOf(']');
                    // Consumes the option once the text token holds a ']'. The option content is
                    // discarded; text after ']' stays for the caller.
                    if (close >= 0)
                    {
                        SplitAfterOption(tokens, i, text, close);
                        i++;
                    }
                }
            }
        }

        /// <summary>
        /// Teilt "[...] Text" in zwei Text-Token, damit der Text hinter ']' gelesen wird. Ein
        /// spaeterer Lauf ueber dieselbe Liste findet die Angabe unveraendert vor.
        /// </summary>
        private static void SplitAfterOption(IReadOnlyList<TexToken> tokens, int i, string text, int close)
        {
            // Splits only when non-blank text follows ']' and the list is a List<TexToken>. The
            // list is changed in place, and the inserted token shifts later indices by one.
            // Otherwise the whole token, including any text after ']', is consumed with the
            // option.
            if (text[(close + 1)..].Trim().Length == 0 || tokens is not List<TexToken> list) return;
            list[i] = new TexToken(TexTokenKind.Text, text[..(close + 1)]);
            list.Insert(i + 1, new TexToken(TexTokenKind.Text, text[(close + 1)..]));
        }

        private static void SkipSpaceTokens(IReadOnlyList<TexToken> tokens, ref int i)
        {
            while (i < tokens.Count && tokens[i].Kind == TexTokenKind.Text && string.IsNullOrWhiteSpace(tokens[i].Value)) i++;
        }

        private static int FindDocumentStart(IReadOnlyList<TexToken> tokens)
        {
            for (var index = 0; index < tokens.Count; index++)
                if (tokens[index].Kind == TexTokenKind.ControlWord && tokens[index].Value == "begin"
                    && PeekEnvName(tokens, index) == "document") return index;
            return -1;
        }
        private static string PeekEnvName(IReadOnlyList<TexToken> tokens, int beginIndex)
        {
            // Returns the trimmed raw text of the first group after \begin or \end without moving
            // any index, and an empty string when no group follows. Nested braces do not extend
            // the name; it stops at the first '}'.
            var j = beginIndex + 1;
            while (j < tokens.Count && tokens[j].Kind == TexTokenKind.Text && string.IsNullOrWhiteSpace(tokens[j].Value)) j++;
            if (j >= tokens.Count || tokens[j].Kind != TexTokenKind.BeginGroup) return string.Empty;
            var sb = new System.Text.StringBuilder();
            j++;
            while (j < tokens.Count && tokens[j].Kind != TexTokenKind.EndGroup)
            {
                sb.Append(RawText(tokens[j]));
                j++;
            }
            return sb.ToString().Trim();
        }

        private static int SkipToAfterGroup(IReadOnlyList<TexToken> tokens, int afterKeyword)
        {
            // Skips whitespace text and, if a group follows, the whole balanced group. Example:
            // starting after \end in "\end {itemize} x", it returns the index of the text after
            // '}'. Without a group, it returns the first non-blank token.
            var j = afterKeyword;
            while (j < tokens.Count && tokens[j].Kind == TexTokenKind.Text && string.IsNullOrWhiteSpace(tokens[j].Value)) j++;
            if (j < tokens.Count && tokens[j].Kind == TexTokenKind.BeginGroup)
            {
                var depth = 0;
                do
                {
                    if (tokens[j].Kind == TexTokenKind.BeginGroup) depth++;
                    else if (tokens[j].Kind == TexTokenKind.EndGroup) depth--;
                    j++;
                }
                while (j < tokens.Count && depth > 0);
            }
            return j;
        }

        private static bool IsEnd(IReadOnlyList<TexToken> tokens, int i, string env)
            => tokens[i].Kind == TexTokenKind.ControlWord && tokens[i].Value == "end" && PeekEnvName(tokens, i) == env;

        private void SkipEnvironment(IReadOnlyList<TexToken> tokens, ref int i, string env)
        {
            // i starts inside the environment at depth 1. Nested environments of the same name
            // raise the depth, and i ends after the matching \end; without one, all remaining
            // tokens are skipped.
            var depth = 1;
            while (i < tokens.Count && depth > 0)
            {
                if (tokens[i].Kind == TexTokenKind.ControlWord && tokens[i].Value == "begin" && PeekEnvName(tokens, i) == env) depth++;
                else if (IsEnd(tokens, i, env))
                {
                    depth--;
                    if (depth == 0) { i = SkipToAfterGroup(tokens, i + 1); return; }
                }
                i++;
            }
        }
    }
}
