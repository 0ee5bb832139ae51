/*
 * Converts a parsed HTML tree into calls on a FlowDocument. Convert first records the texts of
 * label elements, then Walk descends the nodes, resolves each element's computed style and hands
 * the element either to a dedicated handler or to plain flow. Dedicated handlers cover headings,
 * lists, tables, images, form fields, SVG, MathML, and positioned, floated, flex, grid,
 * multi-column and boxed blocks. Inline text collects in the shared _pending run list until a
 * block boundary calls Flush, which writes it as one paragraph; handlers that build nested frames
 * save and restore _pending around their work. Vertical margins are collapsed across calls through
 * the _rand*, _kastenUnten and _durchUnten fields, and skipped content, missing resources,
 * substituted fonts and characters outside WinAnsi are reported to the finding collector as
 * findings.
 */
using System.Globalization;
using System.Text;
using AlnoTo.Fonts;
using AlnoTo.Html;
using AlnoTo.Html.Css;
using AlnoTo.Layout;
using AlnoTo.Layout.Formel;
using AlnoTo.Layout.Pdf;
using AlnoTo.Pdf.Appearances;
using Wellavik.PDFTools.Layout;
using Wellavik.PDFTools.Svg;

namespace Wellavik.PDFTools.Html;

/// <summary>
/// Setzt den bereinigten DOM-Baum in den bestehenden Flussdokument-Vertrag. Keine
/// neue Layout-Maschine: Blöcke werden zu Absätzen, listen zu ListFrames, tabellen
/// zu TableFrames, Bilder zu ImageFrames/SvgFrames; Zeilenumbruch, Seitenumbruch
/// und die übrige Paginierung macht der <see cref="FlowDocument"/>.
///
/// Zeichensatz: die 14 Standardschriften kennen nur WinAnsi. Unpassende Zeichen
/// werden als Leerzeichen geschrieben und je Textblock als Beobachtung (HTML_CHARACTER_UNREPRESENTABLE) gemeldet.
/// </summary>
/// <param name="document">Das Flussdokument, in das geschrieben wird.</param>
/// <param name="styles">Die aufgelösten Stile je Element.</param>
/// <param name="resources">Der Ressourcen-Resolver (nur lokal, mit Größengrenze).</param>
/// <param name="options">Die Umsetzungsoptionen (Grundschrift, Schriftgroessen).</param>
/// <param name="findings">Der Beobachtungssammler.</param>
/// <param name="customFamilies">Die Schriftnamen fremder (eingebetteter) Schriften.</param>
internal sealed class HtmlFlowConverter(
    FlowDocument document,
    HtmlStyleResolver styles,
    HtmlResourceResolver resources,
    HtmlConversionOptions options,
    HtmlFindingCollector findings,
    IReadOnlySet<string> customFamilies)
{
    /// <summary>
    /// Stays empty. ResolvePseudoText formats a pseudo element's content against it first, to learn
    /// whether the content yields text at all before any real counter is changed.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> EmptyCounters = new Dictionary<string, int>();

    /// <summary>Inline-Tags, deren Inhalt innerhalb eines Kastens als Fließtext gesammelt wird.</summary>
    private static readonly HashSet<string> InlineTextTags = new(StringComparer.Ordinal)
    {
        "a", "b", "i", "em", "strong", "code", "span", "small", "u", "mark",
        "sub", "sup", "big", "tt", "br", "wbr", "abbr", "cite", "q", "s", "del", "ins",
        "label", "time", "bdi", "bdo", "kbd", "samp", "var", "font",
    };

    /// <summary>Container-Blöcke, die innerhalb eines Kastens rekursiv abgebildet werden.</summary>
    private static readonly HashSet<string> BoxableContainerTags = new(StringComparer.Ordinal)
    {
        "div", "section", "article", "header", "footer", "main", "aside", "nav", "p", "blockquote", "figure",
    };

    /// <summary>
    /// Blattige Blockelemente, die ein Kasten-Kind sein dürfen: Listen, Tabellen und
    /// Überschriften haben je ein eigenes Satzbild, das der Kasten aufnimmt.
    /// </summary>
    private static readonly HashSet<string> BoxableLeafBlockTags = new(StringComparer.Ordinal)
    {
        "ul", "ol", "table", "h1", "h2", "h3", "h4", "h5", "h6",
    };

    /// <summary>
    /// Die Auszeichnungs-Tags, die in Listenpunkten und Tabellenzellen eingeebnet
    /// werden und dort gemeldet werden.
    /// </summary>
    private static readonly string[] EmphasisTags =
        ["b", "strong", "i", "em", "code", "small", "u", "mark", "sub", "sup", "big", "tt"];

    /// <summary>
    /// Die Trennzeichen der Mindestbreiten-Messung: was zwischen ihnen steht, ist ein
    /// nicht umbrechbares Wort. Leerzeichen, Zeilenvorschub, Tabulator und das
    /// geschützte Leerzeichen.
    /// </summary>
    private static readonly char[] MinContentSeparators =
        [' ', '\n', '\t', '\u00A0'];

    /// <summary>
    /// Die Familien, von denen man annehmen darf, dass sie ohne Einbettung verfügbar
    /// sind (CSS-Schlüsselwörter, generische Familien, Standardschriften).
    /// Eine andere Familie wird als Ersetzung gemeldet.
    /// </summary>
    private static readonly HashSet<string> BuiltInFontFamilies = new(StringComparer.OrdinalIgnoreCase)
    {
        "serif", "sans-serif", "monospace", "cursive", "fantasy", "system-ui",
        "ui-serif", "ui-sans-serif", "ui-monospace", "ui-rounded", "emoji", "math", "fangsong",
        "inherit", "initial", "unset",
        // Übliche Namen der Standardschriften: ein font-family: Arial, sans-serif
        // bleibt meldefrei.
        "helvetica", "arial", "arial narrow", "helvetica neue", "times", "times new roman",
        "times roman", "courier", "courier new", "symbol", "zapfdingbats",
    };

    private readonly FlowDocument _document = document;
    private readonly HtmlStyleResolver _styles = styles;
    private readonly HtmlResourceResolver _resources = resources;
    private readonly HtmlFindingCollector _findings = findings;
    private readonly HtmlConversionOptions _options = options;
    private readonly IReadOnlySet<string> _customFamilies = customFamilies;

    /// <summary>
    /// Sums the lengths of the noted texts only; the separating spaces that NoteConverted adds to
    /// _convertedText are not counted, so this value is smaller than ConvertedText.Length by one
    /// per noted text.
    /// </summary>
    private int _convertedTextLength;

    /// <summary>Der Kasten eines relativ positionierten Containers, in den absolut positionierte Kinder gelegt werden.</summary>
    private BoxFrame? _relativeContainer;

    // --- Absatzsammlung ----------------------------------------------------

    private readonly List<InlineRun> _pending = [];
    /// <summary>
    /// CSS counters by name. Shared across the whole conversion and never cleared, so a counter
    /// keeps its value until a later counter-reset on some element sets it again.
    /// </summary>
    private readonly Dictionary<string, int> _counters = [];
    /// <summary>
    /// Maps an element id to the trimmed text of the first label whose for attribute names it;
    /// ConvertFormField uses it as the tooltip when the field has no title.
    /// </summary>
    private readonly Dictionary<string, string> _labelFor = new(StringComparer.Ordinal);
    /// <summary>
    /// One report is added for every text style that was resolved through the style catalog, so the
    /// same style may appear many times.
    /// </summary>
    private readonly List<StyleOverrideReport> _styleReports = [];
    /// <summary>
    /// Each noted text followed by one space, in the order the texts were written to the document.
    /// </summary>
    private readonly StringBuilder _convertedText = new();
    /// <summary>
    /// Font families already reported as substituted; case-insensitive, so "Foo" and "FOO" produce
    /// one finding together.
    /// </summary>
    private readonly HashSet<string> _notedSubstitutedFamilies = new(StringComparer.OrdinalIgnoreCase);

    // --- Abstandsverrechnung im Dokumentfluss (CSS §8.3.1) ---

    /// <summary>
    /// Noch offener unterer Außenabstand im Fluss; beim Beginn des nächsten Blocks
    /// mit dessen oberem Außenabstand verrechnet (der größere gilt).
    /// </summary>
    private double? _randUnten;

    /// <summary>
    /// Sum of the positive left margins of the enclosing plain-flow blocks. WalkBlock adds a
    /// block's margin before its children and restores the saved value afterwards, and MitEinzug
    /// applies the total to paragraphs and headings.
    /// </summary>
    private double _einzugLinks;
    private double _einzugRechts;

    /// <summary>
    /// Noch offener Unterrand innerhalb eines Kastens (Kind-Außenrand) — angerechnet
    /// beim nächsten Kind als Abstand nach dem letzten Kind bzw. durchgereicht an den
    /// umschließenden Kasten, wenn dieser unten weder Innenabstand noch Rahmen hat.
    /// </summary>
    private double? _kastenUnten;

    /// <summary>Außenrand-oben der gerade beginnenden Blöcke; aufeinanderfolgende Anfänge
    /// verrechnen ihn zum größten Wert, nach einem Blockende verfällt er.</summary>
    private double? _randOben;

    /// <summary>Der letzte Layoutpunkt war ein Blockende — der nächste Blockbeginn
    /// setzt dann <c>_randOben</c> zurück.</summary>
    private bool _randNachEnde;

    /// <summary>Der Außenrand unten des letzten schließenden rahmenlosen Containers,
    /// der an eine umschließende Eltern-Box nach oben weiterreicht.</summary>
    private double? _durchUnten;

    /// <summary>
    /// Das Ende einer Zeile statt eines Absatzwechsels — ein <c>&lt;br&gt;</c>:
    /// der Zeilenumbruch verbleibt im Zeichenstrom und wird nicht zerlegt.
    /// </summary>
    private const char Umbruch = '\u2028';

    /// <summary>
    /// Das geschützte Leerzeichen, das die Normalisierung vor einen <c>&lt;br&gt;</c>
    /// am Zeilenanfang setzt: so bleibt die eingeschobene Leerzeile erhalten.
    /// </summary>
    private const char LeereZeile = '\u00A0';

    /// <summary>Die Länge des umgesetzten Textes.</summary>
    public int ConvertedTextLength => _convertedTextLength;

    /// <summary>Der umgesetzte Text, Blöcke durch Leerzeichen getrennt.</summary>
    public string ConvertedText => _convertedText.ToString();

    /// <summary>Die Berichte der angewandten Formatvorlagen-Abweichungen.</summary>
    public IReadOnlyList<StyleOverrideReport> StyleOverrides => _styleReports;

    /// <summary>
    /// Called after text has been written so that ConvertedText and ConvertedTextLength mirror what
    /// reached the document; the trailing space separates one block from the next.
    /// </summary>
    private void NoteConverted(string text)
    {
        _convertedTextLength += text.Length;
        _convertedText.Append(text).Append(' ');
    }

    /// <summary>Setzt den Teilbaum ab <paramref name="node"/> ins Flussdokument.</summary>
    public void Convert(HtmlNode node, HtmlComputedStyle style)
    {
        // Labels are gathered over the whole subtree before walking, so a form field that appears
        // before its label still finds the label text as tooltip.
        ArgumentNullException.ThrowIfNull(node);
        ArgumentNullException.ThrowIfNull(style);
        CollectLabels(node);
        Walk(node, style, null);
        // The last block may end without a block boundary (for example trailing inline text), so
        // the remaining runs are written here.
        Flush();
    }

    /// <summary>
    /// Scans every label descendant with a non-empty for attribute. A label whose trimmed text is
    /// empty is ignored, and when two labels target the same id the first one in document order
    /// wins.
    /// </summary>
    private void CollectLabels(HtmlNode node)
    {
        foreach (var label in node.Descendants().Where(d => d.Kind == HtmlNodeKind.Element && d.Name == "label"))
        {
            string? target = label.Attribute("for");
            if (string.IsNullOrEmpty(target)) continue;
            string text = label.CollectText().Trim();
            if (text.Length > 0 && !_labelFor.ContainsKey(target))
                _labelFor[target] = text;
        }
    }

    /// <summary>
    /// Walks one node. Text goes into the pending runs, comments are dropped, and elements get
    /// their style resolved against the parent style before anything else. Skipped elements
    /// (script, head, form fields and so on) and hidden elements return before counters change. For
    /// block elements the margin bookkeeping RandBeginn and RandEnde brackets WalkBlock, so the
    /// collapse happens around the whole subtree, including any handler that consumes it.
    /// </summary>
    private void Walk(HtmlNode node, HtmlComputedStyle style, string? linkUrl)
    {
        switch (node.Kind)
        {
            case HtmlNodeKind.Text:
                AppendText(node.Text, style, linkUrl);
                return;
            case HtmlNodeKind.Comment:
                return;
        }

        bool isElement = node.Kind == HtmlNodeKind.Element;
        // Non-element, non-text nodes (the document root) pass the inherited style through
        // unchanged.
        var computed = isElement ? _styles.Resolve(node, style) : style;
        if (isElement && ReportBeforeSkipping(node, computed)) return;
        if (computed.Hidden) return;
        // Counters are applied on entering the element, before its ::before content is formatted,
        // so a counter-increment on the element is visible in its own pseudo content.
        if (isElement) ApplyCounters(computed.CounterReset, computed.CounterIncrement);

        bool isBlock = isElement && HtmlTags.IsBlock(node.Name);
        if (isBlock) RandBeginn(computed);
        WalkBlock(node, computed, linkUrl, isBlock);
        if (isBlock) RandEnde(computed);
    }

    /// <summary>
    /// Dispatches an element to the first handler that claims it; each handler returns false to let
    /// the element fall through to the next one, and the last fallback walks the children as plain
    /// flow. The order matters: transforms are checked before ordinary element handling,
    /// positioning before inline-block, and float, flex, grid and columns before the generic boxed
    /// block, so an element with several of these properties is treated by the earliest match.
    /// </summary>
    private void WalkBlock(HtmlNode node, HtmlComputedStyle computed, string? linkUrl, bool isBlockElement)
    {
        // Pending inline text belongs before the page break, so it is flushed first.
        if (isBlockElement && computed.PageBreakBefore)
        {
            Flush();
            _document.PageBreak();
        }

        bool isElement = node.Kind == HtmlNodeKind.Element;
        // Only headings, lists, tables and images are taken here; any other transformed element
        // returns false and is handled further down.
        if (isElement && computed.Box.Transform.HasValue && HandleTransformedLeaf(node, computed, linkUrl))
        {
            if (isBlockElement && computed.PageBreakAfter)
            {
                Flush();
                _document.PageBreak();
            }
            return;
        }
        if (isElement && HandleElement(node, computed, linkUrl))
        {
            if (isBlockElement && computed.PageBreakAfter)
            {
                Flush();
                _document.PageBreak();
            }
            return;
        }

        // An a element with a usable href starts a new link for its descendants; a fragment-only
        // or empty href keeps the inherited link.
        string? link = isElement && node.Name == "a" ? ResolveLinkTarget(node) ?? linkUrl : linkUrl;
        bool isBlock = isElement && HtmlTags.IsBlock(node.Name);

        if (isElement && computed.Position is HtmlPosition.Absolute or HtmlPosition.Fixed
            && HandleAbsoluteBlock(node, computed, link))
            return;
        if (isElement && !isBlock && computed.InlineBlock && computed.Box.HasVisibleBox && HandleInlineBlock(node, computed, link))
            return;
        if (isBlock && computed.WritingMode != null && HandleWritingModeBlock(node, computed))
            return;
        if (isBlock && computed.Position == HtmlPosition.Relative && HandleRelativeContainer(node, computed, link))
            return;
        // clear only flushes and ends the current floats; the element then continues to the next
        // checks, so it can still float, be a flex container and so on.
        if (isBlock && computed.Clear)
        {
            Flush();
            _document.ClearFloats();
        }
        if (isBlock && computed.Float != FloatSide.None && HandleFloatBlock(node, computed, link))
            return;
        if (isBlock && computed.Display == HtmlDisplay.Flex && HandleFlexBlock(node, computed, link))
            return;
        if (isBlock && computed.Display == HtmlDisplay.Grid && HandleGridBlock(node, computed, link))
            return;
        if (isBlock && computed.ColumnCount > 1 && HandleColumnsBlock(node, computed, link))
            return;
        // A block that draws nothing (no visible box) does not get here and is written as plain
        // paragraphs below.
        if (isBlock && computed.Box.HasVisibleBox && HandleBoxedBlock(node, computed, link))
            return;

        // Inline text before the block forms its own paragraph, separate from the block's content.
        if (isBlock) Flush();

        double savedLinks = _einzugLinks;
        double savedRechts = _einzugRechts;
        if (isBlock)
        {
            // Example: a div with margin-left 20pt inside one with margin-left 10pt gives 30pt for
            // paragraphs within the inner div; auto margins add nothing here.
            _einzugLinks += Einzug(computed.Box.Margin.Left, computed.Box.MarginLeftAuto);
            _einzugRechts += Einzug(computed.Box.Margin.Right, computed.Box.MarginRightAuto);
        }

        // Pseudo content is added as ordinary runs, so ::before text joins the first paragraph of
        // the block and ::after text the last one.
        if (isElement) AppendPseudoContent(node, computed, true, link);
        foreach (var child in node.Children)
            Walk(child, computed, link);
        if (isElement) AppendPseudoContent(node, computed, false, link);

        // The block's own style and tag become the paragraph style, so runs that match it are
        // written without their own style.
        if (isBlock) Flush(computed, node.Name);

        // Restored only after the closing Flush so that the block's last paragraph still carries
        // the block's indents.
        _einzugLinks = savedLinks;
        _einzugRechts = savedRechts;

        if (isBlockElement && computed.PageBreakAfter)
        {
            Flush();
            _document.PageBreak();
        }
    }

    /// <summary>
    /// Turns a margin into an indent: auto, infinite, NaN, zero and negative margins all give 0.
    /// Example: 12 stays 12, -5 gives 0.
    /// </summary>
    private static double Einzug(double rand, bool auto) =>
        auto || !double.IsFinite(rand) || !(rand > 0) ? 0 : rand;

    /// <summary>
    /// Adds the accumulated flow indents and, when a box model is given, the element's own
    /// horizontal margins to the style's indents. When both totals are not positive the style is
    /// returned unchanged.
    /// </summary>
    private TextStyle MitEinzug(TextStyle style, HtmlBoxModel? eigenerRand = null)
    {
        double links = _einzugLinks + (eigenerRand == null ? 0 : Einzug(eigenerRand.Margin.Left, eigenerRand.MarginLeftAuto));
        double rechts = _einzugRechts + (eigenerRand == null ? 0 : Einzug(eigenerRand.Margin.Right, eigenerRand.MarginRightAuto));
        if (links <= 0 && rechts <= 0) return style;
        return style with { LeftIndent = style.LeftIndent + links, RightIndent = style.RightIndent + rechts };
    }

    /// <summary>Beginn eines Blocks: der obere Außenabstand wird mit dem noch offenen
    /// unteren verrechnet (der größere gilt, vereinfachter CSS-Randkollaps).</summary>
    private void RandBeginn(HtmlComputedStyle computed)
    {
        // After a block has ended, the start margins of earlier openings no longer apply; only
        // consecutive openings without an end between them merge.
        if (_randNachEnde)
        {
            _randOben = null;
            _randNachEnde = false;
        }
        // Example: a div with margin-top 10 directly opening a p with margin-top 5 keeps 10,
        // because nested starts collapse to the largest value.
        if (computed.Box.VerticalMarginSet)
            _randOben = Math.Max(_randOben ?? 0, computed.Box.Margin.Top);
        // The spacing is the larger of the open bottom margin and the start margin. Example: a p
        // ending with margin-bottom 12 followed by a p with margin-top 8 calls AbstandDanach with
        // 12, not 20. Pending text is flushed first so the spacing follows it.
        if (_randUnten != null || _randOben != null)
        {
            Flush();
            _document.AbstandDanach(Math.Max(_randUnten ?? 0, _randOben ?? 0));
        }
    }

    /// <summary>Ende eines Blocks: sein unterer Außenabstand wird für den nächsten Block vorgemerkt.</summary>
    private void RandEnde(HtmlComputedStyle computed)
    {
        // A block without a set vertical margin contributes no bottom margin of its own, only what
        // a boxed child passed through _durchUnten.
        double? unten = computed.Box.VerticalMarginSet ? computed.Box.Margin.Bottom : null;
        // The bottom margin a boxed block passed out from its last child is merged in once and
        // then cleared.
        if (_durchUnten is { } innere) { unten = Math.Max(unten ?? 0, innere); _durchUnten = null; }
        // Consecutive closings merge: when the previous layout point was also a block end, the
        // larger of the open and the new bottom margin is kept; otherwise the new value replaces
        // the old one.
        _randUnten = _randNachEnde && _randUnten is { } offen ? Math.Max(offen, unten ?? 0) : unten;
        _randNachEnde = true;
    }

    /// <summary>
    /// Handles the elements that have their own layout item in the flow. Returns true when the
    /// element is fully written (its children must not be walked again) and false for every other
    /// tag.
    /// </summary>
    private bool HandleElement(HtmlNode node, HtmlComputedStyle style, string? linkUrl)
    {
        // Headings are written as one string: the text of the whole subtree, br kept as line
        // break, with ::before and ::after text put around it; inline formatting inside is not
        // kept.
        int level = HtmlTags.HeadingLevel(node.Name);
        if (level > 0)
        {
            Flush();
            string text = PrepareText(TextMitUmbruechen(node), style.PreserveWhitespace);
            string? before = ResolvePseudoText(node, style, true)?.Text;
            string? after = ResolvePseudoText(node, style, false)?.Text;
            text = (before ?? string.Empty) + text + (after ?? string.Empty);
            if (text.Length > 0)
            {
                string styleName = "h" + level;
                // When the style catalog defines h1, h2 and so on, the heading uses that paragraph
                // style plus the element's explicit deviations, and the resolved report is
                // recorded.
                if (_options.Styles?.GetParagraphStyle(styleName) != null)
                {
                    var deviation = DeviationOf(style);
                    _document.Heading(text, level, styleName, deviation);
                    _styleReports.Add(_options.Styles.Resolve(styleName, null, deviation).Report);
                }
                else
                {
                    var textStyle = ToTextStyle(style);
                    // Without an explicit font size, level 1 is 18pt, level 2 is 14pt and all
                    // deeper levels are 12pt.
                    if (!style.FontSizeIsExplicit)
                        textStyle = textStyle with { FontSize = level switch { 1 => 18.0, 2 => 14.0, _ => 12.0 } };
                    _document.Heading(text, level, MitEinzug(textStyle, style.Box));
                }
                NoteConverted(text);
                ApplyAnchorAndLink(node, linkUrl, style);
                // Must follow the Heading call, because it refers to the item just written.
                if (style.BreakInsideAvoid) _document.KeepTogether();
            }
            return true;
        }

        switch (node.Name)
        {
            // A br stays inside the current paragraph as the Umbruch character rather than ending
            // it; BuildRuns and NormalizeText turn it into a line feed later.
            case "br":
                _pending.Add(new InlineRun(Umbruch.ToString(), style, linkUrl));
                return true;
            // A horizontal rule is drawn as a one-column table with only a top line (see
            // HorizontalRule).
            case "hr":
                Flush();
                _document.Table(HorizontalRule());
                return true;
            case "img":
                Flush();
                ConvertImage(node, linkUrl, style);
                ApplyBlockOpacity(style);
                return true;
            case "ul":
            case "ol":
                Flush();
                ConvertList(node, style, linkUrl);
                return true;
            case "table":
                Flush();
                ConvertTable(node, style);
                return true;
            default:
                return false;
        }
    }

    /// <summary>Behandelt Elemente, die nicht als Fluss durchlaufen werden; <c>true</c>, wenn das Element erledigt ist.</summary>
    private bool ReportBeforeSkipping(HtmlNode node, HtmlComputedStyle computed)
    {
        // Returns true for elements that Walk must not descend into: script is reported,
        // head-related and template elements are silently dropped, svg and math are converted from
        // their markup, embedded media are reported as skipped, and form controls become form
        // fields. Any other tag returns false.
        switch (node.Name)
        {
            case "script":
                _findings.Add(HtmlFindingSeverity.Info, "HTML_SCRIPT_NOT_EXECUTED",
                    "Ein <script> wurde nicht ausgefuehrt. Inhalt, den die Seite erst im Browser erzeugt, steht deshalb nicht im PDF.", null);
                return true;
            case "noscript":
            case "template":
            case "style":
            case "title":
            case "link":
            case "meta":
            case "base":
            case "head":
                return true;
            case "svg":
                ConvertInlineSvg(node);
                return true;
            case "math":
                ConvertMathMl(node);
                return true;
            case "canvas":
            case "iframe":
            case "object":
            case "video":
            case "audio":
            case "embed":
                _findings.Add(HtmlFindingSeverity.Missing, "HTML_ELEMENT_SKIPPED",
                    "<" + node.Name + "> hat im PDF kein Gegenstueck und wurde uebergangen. Der Inhalt fehlt im Ergebnis.", null);
                return true;
            // Form controls flush pending text first, so the field follows the text before it in
            // the flow.
            case "select":
            case "button":
            case "textarea":
            case "input":
                Flush();
                ConvertFormField(node, computed);
                return true;
            default:
                return false;
        }
    }

    /// <summary>Setzt ein HTML-Formularelement als AcroForm-Feld.</summary>
    private void ConvertFormField(HtmlNode node, HtmlComputedStyle? computed = null)
    {
        // Copies only a three-component background colour and the top border (width and
        // three-component colour) into the field appearance; other colour forms are ignored. It is
        // applied only to the generic text input at the end of the method.
        void Style(FormFieldAppearanceOptions o)
        {
            if (computed == null) return;
            var background = computed.Box.BackgroundColor;
            if (background != null && background.Count == 3)
                o.BackgroundColor = AppearanceColor.Device(new double[] { background[0], background[1], background[2] });
            var border = computed.Box.BorderTop;
            if (border.IsVisible)
            {
                o.BorderWidth = border.Width;
                var color = border.Color;
                if (color != null && color.Count == 3)
                    o.BorderColor = AppearanceColor.Device(new double[] { color[0], color[1], color[2] });
            }
        }

        // Button caption from the element's trimmed text, with a fixed fallback when the button
        // has no text.
        string Caption(HtmlNode button)
        {
            string text = button.CollectText().Trim();
            return text.Length > 0 ? text : "Schaltflaeche";
        }

        // The field name comes from name, then id. The type is trimmed and lower-cased, so TYPE="
        // Checkbox " matches "checkbox".
        string? name = node.Attribute("name") ?? node.Attribute("id");
        string type = (node.Attribute("type") ?? string.Empty).Trim().ToLowerInvariant();
        string? tooltip = node.Attribute("title");
        // Without a title, a label pointing at the element's id supplies the tooltip, using the
        // map built by CollectLabels.
        if (tooltip == null)
        {
            string? id = node.Attribute("id");
            tooltip = !string.IsNullOrEmpty(id) && _labelFor.TryGetValue(id, out var label) ? label : null;
        }
        // Widths and heights from CSS; 0 means not set and each branch below substitutes its own
        // default.
        double width = computed?.Box.Width ?? 0;
        double height = computed?.Box.Height ?? 0;
        bool isButton = node.Name == "button" || type is "submit" or "reset" or "button";

        // A field without name cannot be filled in, so non-buttons are skipped with a finding;
        // buttons get a fixed default name instead.
        if (string.IsNullOrWhiteSpace(name))
        {
            if (!isButton)
            {
                _findings.Add(HtmlFindingSeverity.Missing, "HTML_ELEMENT_SKIPPED",
                    "<" + node.Name + "> hat keinen Namen (name/id) und wurde uebergangen — ein PDF-Formularfeld ohne Namen ist nicht ausfuellbar.", null);
                return;
            }
            name = "schaltflaeche";
        }

        switch (node.Name)
        {
            case "textarea":
            {
                // Example: rows="4" (also the default) gives 14 * 4 = 56pt; rows="30" would give
                // 420 and is capped at 240pt. An explicit CSS height wins over both.
                int rows = ParsePositiveInt(node.Attribute("rows")) ?? 4;
                double fieldWidth = width > 0 ? width : 240;
                double fieldHeight = height > 0 ? height : Math.Min(240, 14.0 * rows);
                var options = new TextFieldOptions
                {
                    Multiline = true,
                    Value = node.CollectText().Trim(),
                    Required = HasFlag(node, "required"),
                    ReadOnly = HasFlag(node, "readonly"),
                    Tooltip = tooltip,
                };
                // A missing or non-positive maxlength gives 0.
                options.MaxLen = ParsePositiveInt(node.Attribute("maxlength")) ?? 0;
                FlowDocumentFachrahmen.FormField(_document, FormFieldFrame.TextField(name, fieldWidth, fieldHeight, options));
                return;
            }
            case "select":
            {
                // Options with empty trimmed text are dropped, and the remaining texts serve both
                // as displayed text and as values.
                var options = node.Descendants()
                    .Where(d => d.Kind == HtmlNodeKind.Element && d.Name == "option")
                    .Select(o => (Text: o.CollectText().Trim(), Selected: o.Attribute("selected") != null))
                    .Where(t => t.Text.Length > 0)
                    .ToList();
                if (options.Count == 0)
                {
                    _findings.Add(HtmlFindingSeverity.Missing, "HTML_ELEMENT_SKIPPED", "<select> ohne <option> wurde uebergangen.", null);
                    return;
                }
                var values = options.Select(o => o.Text).ToList();
                bool required = HasFlag(node, "required");
                bool readOnly = HasFlag(node, "readonly");
                // With multiple, every selected option is passed; when none is selected,
                // SelectedValues stays null.
                if (node.Attribute("multiple") != null)
                {
                    var selected = options.Where(o => o.Selected).Select(o => o.Text).ToList();
                    FlowDocumentFachrahmen.FormField(_document, FormFieldFrame.ListBox(name,
                        width > 0 ? width : 240, height > 0 ? height : 60, values,
                        new ListBoxOptions
                        {
                            SelectedValues = selected.Count > 0 ? selected : null,
                            Required = required,
                            ReadOnly = readOnly,
                            Tooltip = tooltip,
                        }));
                    return;
                }
                // The last selected option wins. When none is selected, LastOrDefault returns the
                // default tuple whose Text is null, so the first option's text is used.
                string selectedValue = options.LastOrDefault(o => o.Selected).Text ?? values[0];
                FlowDocumentFachrahmen.FormField(_document, FormFieldFrame.ComboBox(name,
                    width > 0 ? width : 240, height > 0 ? height : 20, values,
                    new ComboBoxOptions
                    {
                        SelectedValue = selectedValue,
                        Required = required,
                        ReadOnly = readOnly,
                        Tooltip = tooltip,
                    }));
                return;
            }
            case "button":
                // Every button element gets a fixed 120 by 22 size; CSS width and height are not
                // used here.
                FlowDocumentFachrahmen.FormField(_document, FormFieldFrame.PushButton(name, 120, 22,
                    new PushButtonOptions { Caption = Caption(node), Tooltip = tooltip }));
                return;
        }

        switch (type)
        {
            case "checkbox":
                FlowDocumentFachrahmen.FormField(_document, FormFieldFrame.CheckBox(name, 12,
                    new CheckBoxOptions
                    {
                        Checked = node.Attribute("checked") != null,
                        Required = HasFlag(node, "required"),
                        ReadOnly = HasFlag(node, "readonly"),
                        Tooltip = tooltip,
                    }));
                return;
            case "radio":
            {
                string? value = node.Attribute("value");
                // A radio input becomes its own one-choice group named after the field, with its
                // value (or a fixed word when the value is blank) as the only choice.
                string choice = string.IsNullOrWhiteSpace(value) ? "gewaehlt" : value;
                FlowDocumentFachrahmen.FormField(_document, FormFieldFrame.RadioGroup(name, [choice],
                    new RadioGroupOptions
                    {
                        SelectedValue = node.Attribute("checked") != null ? choice : null,
                        Required = HasFlag(node, "required"),
                        ReadOnly = HasFlag(node, "readonly"),
                        Tooltip = tooltip,
                    }));
                return;
            }
            case "submit":
            case "reset":
            case "button":
            {
                // An input button's caption is its value attribute; only when that is missing is
                // the element text used.
                var options = new PushButtonOptions { Caption = node.Attribute("value") ?? Caption(node) };
                // Only type submit gets a submit action, using formaction when present; reset and
                // plain button types both get a reset action.
                options.Action = type == "submit"
                    ? PushButtonAction.Submit(node.Attribute("formaction") ?? "https://example.invalid/senden")
                    : PushButtonAction.Reset();
                options.Tooltip = tooltip;
                FlowDocumentFachrahmen.FormField(_document, FormFieldFrame.PushButton(name, 120, 22, options));
                return;
            }
            case "password":
            {
                // Without CSS width the size attribute sets the width at 7pt per character,
                // clamped to 60 to 400pt. Example: size="20" gives 140pt, size="5" gives 35 and is
                // raised to 60. Without size the width is 200pt.
                double fieldWidth = width > 0
                    ? width
                    : ParsePositiveInt(node.Attribute("size")) is { } size ? Math.Clamp(size * 7.0, 60, 400) : 200;
                var options = new TextFieldOptions
                {
                    Value = node.Attribute("value"),
                    Password = true,
                    Required = HasFlag(node, "required"),
                    ReadOnly = HasFlag(node, "readonly"),
                    Tooltip = tooltip,
                };
                options.MaxLen = ParsePositiveInt(node.Attribute("maxlength")) ?? 0;
                FlowDocumentFachrahmen.FormField(_document, FormFieldFrame.TextField(name, fieldWidth, height > 0 ? height : 20, options));
                return;
            }
            // Date and time types become plain fixed-size text fields holding the value attribute
            // as text.
            case "date":
            case "month":
            case "week":
            case "time":
            case "datetime-local":
                FlowDocumentFachrahmen.FormField(_document, FormFieldFrame.TextField(name, 120, 20,
                    new TextFieldOptions
                    {
                        Value = node.Attribute("value"),
                        Required = HasFlag(node, "required"),
                        ReadOnly = HasFlag(node, "readonly"),
                        Tooltip = tooltip,
                    }));
                return;
            // These input types are reported as skipped and produce no field.
            case "range":
            case "color":
            case "image":
            case "file":
                _findings.Add(HtmlFindingSeverity.Missing, "HTML_ELEMENT_SKIPPED",
                    "<input type=\"" + type + "\"> hat in AcroForm kein ehrliches Gegenstueck und wurde uebergangen.", null);
                return;
            // Hidden inputs are dropped without a finding.
            case "hidden":
                return;
        }

        // Every other type, including a missing type, text, email and number, falls through to a
        // single-line text field sized as for password.
        int? sizeAttribute = ParsePositiveInt(node.Attribute("size"));
        double textWidth = width > 0
            ? width
            : sizeAttribute is { } columns ? Math.Clamp(columns * 7.0, 60, 400) : 200;
        var textOptions = new TextFieldOptions
        {
            Value = node.Attribute("value"),
            Required = HasFlag(node, "required"),
            ReadOnly = HasFlag(node, "readonly"),
            Tooltip = tooltip,
        };
        textOptions.MaxLen = ParsePositiveInt(node.Attribute("maxlength")) ?? 0;
        Style(textOptions);
        FlowDocumentFachrahmen.FormField(_document, FormFieldFrame.TextField(name, textWidth, height > 0 ? height : 20, textOptions));
    }

    private static bool HasFlag(HtmlNode node, string attribute) => node.Attribute(attribute) != null;

    /// <summary>
    /// Parses with the invariant culture; 0, negative and non-numeric values all give null.
    /// Example: "3" gives 3, "0" gives null.
    /// </summary>
    private static int? ParsePositiveInt(string? value) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) && parsed > 0 ? parsed : null;

    /// <summary>
    /// Empty text nodes add no run; text-transform is applied per run, before whitespace is
    /// collapsed.
    /// </summary>
    private void AppendText(string text, HtmlComputedStyle style, string? linkUrl)
    {
        if (text.Length == 0) return;
        _pending.Add(new InlineRun(ApplyTextTransform(text, style.TextTransform), style, linkUrl));
    }

    private void AppendPseudoContent(HtmlNode node, HtmlComputedStyle computed, bool before, string? linkUrl)
    {
        // Only appended when the pseudo element resolves to non-empty text.
        if (ResolvePseudoText(node, computed, before) is ({ } text, { } pseudoStyle))
            AppendText(text, pseudoStyle, linkUrl);
    }

    /// <summary>Der Text von <c>::before</c>/<c>::after</c> samt seinem Stil, oder <c>null</c>.</summary>
    private (string Text, HtmlComputedStyle Style)? ResolvePseudoText(HtmlNode node, HtmlComputedStyle computed, bool before)
    {
        // Returns null when there is no pseudo style or its content yields nothing. The probe with
        // EmptyCounters comes first so that counter changes of a pseudo element without content
        // are never applied; only then are its counters updated and the content formatted with the
        // real counter values.
        var pseudo = _styles.ResolvePseudo(node, computed, before);
        if (pseudo == null) return null;
        if (HtmlStyleResolver.FormatContent(pseudo.Content, node, EmptyCounters) == null) return null;
        ApplyCounters(pseudo.CounterReset, pseudo.CounterIncrement);
        string? text = HtmlStyleResolver.FormatContent(pseudo.Content, node, _counters);
        if (string.IsNullOrEmpty(text)) return null;
        return (text, pseudo);
    }

    private void ApplyCounters(IReadOnlyList<(string Name, int Value)> reset, IReadOnlyList<(string Name, int Value)> increment)
    {
        // Resets are applied before increments, and an unknown counter starts from 0. Example:
        // counter-reset item 0 and counter-increment item 1 on the same element leave item at 1.
        foreach (var (name, value) in reset)
            _counters[name] = value;
        foreach (var (name, value) in increment)
            _counters[name] = (_counters.TryGetValue(name, out int current) ? current : 0) + value;
    }

    /// <summary>
    /// Without list-style-type, ol numbers decimally and every other list gets bullets; unknown
    /// type names also give bullets.
    /// </summary>
    private static ListMarker MarkerForList(string tagName, HtmlComputedStyle style)
    {
        string? type = style.ListStyleType;
        if (type == null)
            return tagName == "ol" ? ListMarker.Decimal : ListMarker.Bullet;
        return type switch
        {
            "decimal" => ListMarker.Decimal,
            "lower-roman" => ListMarker.LowercaseRoman,
            "upper-roman" => ListMarker.UppercaseRoman,
            "lower-alpha" or "lower-latin" => ListMarker.LowercaseAlpha,
            "upper-alpha" or "upper-latin" => ListMarker.UppercaseAlpha,
            "none" => ListMarker.None,
            "circle" => ListMarker.CircleBullet,
            "square" => ListMarker.SquareBullet,
            _ => ListMarker.Bullet,
        };
    }

    /// <summary>
    /// Uppercase and lowercase use invariant casing; capitalize uppercases only a letter that
    /// follows whitespace or starts the text.
    /// </summary>
    private static string ApplyTextTransform(string text, HtmlTextTransform transform)
    {
        switch (transform)
        {
            case HtmlTextTransform.Uppercase:
                return text.ToUpperInvariant();
            case HtmlTextTransform.Lowercase:
                return text.ToLowerInvariant();
            case HtmlTextTransform.Capitalize:
                var builder = new StringBuilder(text.Length);
                // Any non-whitespace character clears the word start, so a word beginning with a
                // digit or punctuation stays unchanged. Example: "hello world-wide (note)" becomes
                // "Hello World-wide (note)".
                bool wordStart = true;
                foreach (char c in text)
                {
                    if (char.IsWhiteSpace(c))
                    {
                        wordStart = true;
                        builder.Append(c);
                    }
                    else if (wordStart && char.IsLetter(c))
                    {
                        builder.Append(char.ToUpperInvariant(c));
                        wordStart = false;
                    }
                    else
                    {
                        builder.Append(c);
                        wordStart = false;
                    }
                }
                return builder.ToString();
            default:
                return text;
        }
    }

    /// <summary>Setzt die gesammelten Inline-Läufe als einen Absatz.</summary>
    private void Flush(HtmlComputedStyle? blockStyle = null, string? blockTag = null)
    {
        // Writes the pending runs as one paragraph and clears them. Nothing happens when no runs
        // are pending.
        if (_pending.Count == 0) return;

        var raw = new StringBuilder();
        // The whitespace mode of the first run decides for the whole paragraph.
        bool preserve = _pending[0].Style.PreserveWhitespace;
        bool hasInline = false;
        foreach (var run in _pending)
        {
            if (run.Inline != null) hasInline = true;
            else raw.Append(run.Text);
        }

        // A paragraph whose runs all share one emphasis becomes a plain string paragraph;
        // otherwise BuildRuns splits it into styled runs.
        var uniform = UniformStyle();
        string? link = UniformLink();
        // Replacement of non-WinAnsi characters is skipped only when the uniform style uses an
        // embedded font; BuildRuns does its own replacement on the run path.
        bool sanitize = uniform == null || !UsesCustomFont(uniform);
        string text = PrepareText(raw.ToString(), preserve, sanitize);
        // Runs that collapse to nothing (only whitespace) and contain no inline object are dropped
        // without writing a paragraph.
        if (text.Length == 0 && !hasInline)
        {
            _pending.Clear();
            return;
        }

        if (uniform != null && !hasInline)
            _document.Paragraph(text, MitEinzug(ToTextStyle(uniform, blockTag ?? "p")));
        else
            _document.Paragraph(BuildRuns(blockStyle, blockTag ?? "p"),
                MitEinzug(ToTextStyle(blockStyle ?? _pending[0].Style, blockTag ?? "p")));

        // Only the string text is noted, without the characters of inline objects.
        NoteConverted(text);
        // A link applies only when every non-blank run carries the same URL (see UniformLink).
        if (link != null) _document.Link(link);
        ApplyBlockOpacity(blockStyle ?? uniform);
        if (blockStyle != null && blockStyle.BreakInsideAvoid) _document.KeepTogether();
        _pending.Clear();
    }

    /// <summary>Setzt einen Block mit sichtbarem Boxmodell als Kasten.</summary>
    private bool HandleBoxedBlock(HtmlNode node, HtmlComputedStyle computed, string? linkUrl)
    {
        // Draws a block with visible box model as a BoxFrame. Its children are laid out by
        // BuildBoxContent into the box, and the box is written as one item. When the subtree holds
        // something a box cannot take, the box is dropped with a warning and the content flows
        // normally.
        if (!IsBoxable(node))
        {
            _findings.Add(HtmlFindingSeverity.Warning, "HTML_BOX_ON_COMPLEX_BLOCK",
                "<" + node.Name + "> traegt ein CSS-Boxmodell, enthaelt aber Elemente, die im Kasten (noch) nicht abgebildet werden "
                + "(Tabelle/Liste/Ueberschrift/Bild/Formularfeld). Der Kasten wird nicht gezeichnet; der Inhalt fliesst regulaer. "
                + "(Die Box-Abbildung deckt v1 verschachtelte Container-Bloecke mit Inline-Inhalt ab.)", null);
            return false;
        }

        Flush();
        var saved = new List<InlineRun>(_pending);
        _pending.Clear();
        var box = BuildBoxFrame(computed.Box);
        // Vertical margins of a flow block are already applied through RandBeginn and RandEnde, so
        // the box keeps only its horizontal margins.
        if (computed.Box.VerticalMarginSet)
            box.Margin = box.Margin with { Top = 0, Bottom = 0 };

        // The open child margin of an enclosing box is kept aside so the new box starts without
        // one, and restored afterwards for nesting.
        double? savedKastenUnten = _kastenUnten;
        _kastenUnten = null;
        BuildBoxContent(node, computed, linkUrl, box);
        // When the box has neither bottom padding nor a visible bottom border, the last child's
        // bottom margin passes out and RandEnde merges it with the box's own. Example: last child
        // margin-bottom 16, box margin-bottom 10, no padding: the flow receives 16.
        _durchUnten = computed.Box.Padding.Bottom <= 0 && !computed.Box.BorderBottom.IsVisible ? _kastenUnten : null;
        _kastenUnten = savedKastenUnten;

        // Restores runs that were pending before the box.
        _pending.Clear();
        _pending.AddRange(saved);
        _document.Box(box);
        ApplyAnchorAndLink(node, linkUrl, computed);
        return true;
    }

    /// <summary>Setzt eine transformierte Überschrift, Liste, Tabelle oder ein Bild in einen transformierten Kasten.</summary>
    private bool HandleTransformedLeaf(HtmlNode node, HtmlComputedStyle computed, string? linkUrl)
    {
        // Wraps a transformed heading, list, table or image in a box built from the element's CSS,
        // which carries the transform. Every other element returns false so WalkBlock can try the
        // other handlers.
        int level = HtmlTags.HeadingLevel(node.Name);
        if (level == 0 && node.Name is not ("ul" or "ol" or "table" or "img")) return false;

        Flush();
        var saved = new List<InlineRun>(_pending);
        _pending.Clear();
        var box = BuildBoxFrame(computed.Box);

        // The heading text is built the same way as in HandleElement, but without the
        // style-catalog path and the flow indents.
        if (level > 0)
        {
            string text = PrepareText(TextMitUmbruechen(node), computed.PreserveWhitespace);
            string? before = ResolvePseudoText(node, computed, true)?.Text;
            string? after = ResolvePseudoText(node, computed, false)?.Text;
            text = (before ?? string.Empty) + text + (after ?? string.Empty);
            if (text.Length > 0)
            {
                var textStyle = ToTextStyle(computed);
                if (!computed.FontSizeIsExplicit)
                    textStyle = textStyle with { FontSize = level switch { 1 => 18.0, 2 => 14.0, _ => 12.0 } };
                box.Add(new TextFrame(text, textStyle) { StructureRole = HeadingStructureTag(level) });
                NoteConverted(text);
            }
        }
        else if (node.Name is "ul" or "ol")
        {
            BuildListIntoBox(node, computed, linkUrl, box, 0);
        }
        else if (node.Name == "table")
        {
            var table = BuildTableFrame(node, computed);
            if (table != null) box.Add(table);
        }
        else
        {
            ConvertImage(node, linkUrl, computed, box);
        }

        _pending.Clear();
        _pending.AddRange(saved);
        // When nothing could be built (empty heading, table without rows, unreadable image) no box
        // is written, but the element still counts as handled.
        if (box.Items.Count > 0)
        {
            _document.Box(box);
            ApplyAnchorAndLink(node, linkUrl, computed);
            ApplyBlockOpacity(computed);
        }
        return true;
    }

    /// <summary>Setzt ein <c>inline-block</c> als verankertes Objekt im laufenden Absatz.</summary>
    private bool HandleInlineBlock(HtmlNode node, HtmlComputedStyle computed, string? linkUrl)
    {
        // Lays out an inline-block box and adds it to the current paragraph as an anchored object.
        // Pending runs are not flushed: they are set aside while the box content is built and then
        // the object joins them.
        if (!IsBoxable(node)) return false;

        var saved = new List<InlineRun>(_pending);
        _pending.Clear();
        var box = BuildBoxFrame(computed.Box);
        // The available width for content is the page reference width, not the width of the
        // surrounding block.
        double available = _styles.ReferenceWidth;
        BuildBoxContent(node, computed, linkUrl, box, available);
        _pending.Clear();
        _pending.AddRange(saved);

        // A fixed width counts with its horizontal margins; otherwise the box shrinks to its
        // longest line, clamped between 1 and the available width.
        double width = box.Width > 0 ? box.Width + box.Margin.Horizontal : ShrinkToFitWidth(box, available);
        double height = MeasureHeight(box, width);
        box.FrameSize = new Size(width, height);
        box.Layout(new Size(width, height));
        // The box sits on the text baseline at its last line's baseline. Example: a box 30 tall
        // with its last baseline 24 from the top gets a descent of 6 and an ascent of 24. Without
        // a baseline, or one below the box, the descent is 0 and the box sits on the line.
        double descent = box.LastLineBaselineFromTop() is { } baseline && baseline <= height ? height - baseline : 0;
        var anchored = new AnchoredObject(box, width, height - descent, descent);
        // U+FFFC stands in the text for the object; BuildRuns turns each such run into a separate
        // inline run.
        _pending.Add(new InlineRun("\uFFFC", computed, linkUrl, anchored));
        return true;
    }

    /// <summary>
    /// Example: content 250 wide in 400 available gives 250; content 600 wide is clamped to 400; an
    /// empty box gives 1.
    /// </summary>
    private static double ShrinkToFitWidth(BoxFrame box, double available) =>
        Math.Clamp(MaxContentWidth(box), 1, Math.Max(1, available));

    /// <summary>Die Breite, die ein Layoutobjekt ohne Umbruch beansprucht (seine längste
    /// Zeile). Ein Kasten mit fester Breite zählt mit width plus Außenrändern.</summary>
    private static double MaxContentWidth(LayoutObject obj)
    {
        // Padding, borders and margins add to the widest child of an auto-width box.
        if (obj is BoxFrame box)
        {
            // Ränder, Innenabstand und Rahmen des Kastens wiegen mit.
            double chrome = box.Margin.Horizontal + box.Padding.Horizontal
                + (box.BorderLeft?.Width ?? 0) + (box.BorderRight?.Width ?? 0);
            // A fixed-width box counts with its width plus horizontal margins, ignoring its
            // content.
            if (box.Width > 0) return box.Width + box.Margin.Horizontal;
            return (box.Items.Count == 0 ? 0 : box.Items.Max(MaxContentWidth)) + chrome;
        }
        if (obj is TextFrame text)
        {
            // Styled runs are walked as one text: a line feed ends the current line, inline
            // objects add their width, and the result is the widest line. Example: runs "ab\ncdef"
            // and "gh" measure the lines "ab" and "cdefgh".
            if (text.Runs.Count > 0)
            {
                Func<TextStyle, string, double> measure = MeasureSafe;
                double widest = 0, line = 0;
                foreach (var run in text.Runs)
                {
                    // Ein eingebettetes Objekt verlängert die Zeile; ein Umbruch beendet sie.
                    if (run.Inline is { } inline) { line += inline.Width; continue; }
                    string[] parts = run.Text.Split('\n');
                    for (int i = 0; i < parts.Length; i++)
                    {
                        if (i > 0)
                        {
                            widest = Math.Max(widest, line);
                            line = 0;
                        }
                        line += measure(run.Style ?? text.Style, parts[i]);
                    }
                }
                return Math.Max(widest, line);
            }
            // Plain text frames measure each line separately and return the widest; empty text
            // gives the width of an empty string.
            return text.Text.Split('\n').Select(s => MeasureSafe(text.Style, s)).DefaultIfEmpty(0).Max();
        }
        // Übrige Objekte zählen mit ihrer Rahmenbreite.
        return obj.FrameSize.Width;
    }

    /// <summary>Misst Text; bei unbekannter Schrift mit der Standardschrift als Rückfall.</summary>
    private static double MeasureSafe(TextStyle style, string text)
    {
        // When the font named in the style cannot be used, the measurement is repeated with the
        // font name removed.
        try { return StyleFontResolver.MeasureFor(style, null)(text); }
        catch (InvalidOperationException)
        {
            return StyleFontResolver.MeasureFor(style with { FontName = null }, null)(text);
        }
    }

    /// <summary>Lässt den Kasten in der Zielbreite legen und misst seine Höhe.</summary>
    private static double MeasureHeight(BoxFrame box, double width)
    {
        // Lays out against a very tall area so nothing is cut, then caps the height at that size;
        // a non-finite result gives 0.
        double required = box.Layout(new Size(width, 1_000_000)).NeededSize.Height;
        return double.IsFinite(required) ? Math.Min(required, 1_000_000) : 0.0;
    }

    /// <summary>
    /// Without a transform the container goes into the flow directly; with one it is wrapped in a
    /// box that only carries the transform.
    /// </summary>
    private void AddContainer(LayoutObject container, HtmlComputedStyle computed)
    {
        if (!computed.Box.Transform.HasValue)
        {
            _document.Object(container);
            return;
        }
        var box = new BoxFrame();
        CopyTransform(box, computed.Box);
        box.Add(container);
        _document.Box(box);
    }

    /// <summary>
    /// Copies the transform fields only; margins, borders and background are not taken over.
    /// </summary>
    private static void CopyTransform(BoxFrame box, HtmlBoxModel css)
    {
        box.Transform = css.Transform;
        box.Projective = css.Projective;
        box.TransformOriginX = css.TransformOriginX;
        box.TransformOriginY = css.TransformOriginY;
        box.Preserve3dChildren = css.Preserve3d;
    }

    private bool HandleWritingModeBlock(HtmlNode node, HtmlComputedStyle computed)
    {
        // Takes the whole subtree as one string. An empty text returns false so the element is
        // handled by the later handlers.
        string text = PrepareText(TextMitUmbruechen(node), computed.PreserveWhitespace);
        if (text.Length == 0) return false;

        Flush();
        // Only "vertical-rl" reads right to left; every other writing mode passes false.
        bool rightToLeft = computed.WritingMode == "vertical-rl";
        var rotated = new RotatedFrame(text, ToTextStyle(computed, node.Name), rightToLeft);
        var box = new BoxFrame();
        box.Add(rotated);
        CopyTransform(box, computed.Box);
        _document.Box(box);
        NoteConverted(text);
        return true;
    }

    private bool HandleColumnsBlock(HtmlNode node, HtmlComputedStyle computed, string? linkUrl)
    {
        // Each collected child becomes a box placed into one of computed.ColumnCount columns; when
        // the children cannot be collected the element falls through.
        if (!TryCollectContainerItems(node, computed, linkUrl, out var items, "columns")) return false;

        Flush();
        var columns = new ColumnsFrame(computed.ColumnCount, computed.ColumnGap);
        foreach (var (box, _) in items)
            columns.Add(box);
        var outer = new BoxFrame();
        outer.Add(columns);
        CopyTransform(outer, computed.Box);
        _document.Box(outer);
        return true;
    }

    private bool HandleFlexBlock(HtmlNode node, HtmlComputedStyle computed, string? linkUrl)
    {
        if (!TryCollectContainerItems(node, computed, linkUrl, out var items, "flex")) return false;

        var flex = new FlexFrame
        {
            Direction = computed.FlexDirection,
            Justify = computed.FlexJustify,
            AlignItems = computed.FlexAlign,
            Gap = computed.Gap,
            Wrap = computed.FlexWrap,
            FrameSize = new Size(_styles.ReferenceWidth, 0),
        };
        // Width distribution for items without a basis is computed only for row direction.
        bool row = computed.FlexDirection == FlexDirection.Row;
        // The basis of an item is its flex-basis, else its CSS width, else null (open).
        var bases = items
            .Select(item => item.Style.FlexBasis ?? (item.Box.Width > 0 ? item.Box.Width : null))
            .ToList();

        double share = 0;
        if (row)
        {
            double gaps = items.Count > 1 ? computed.Gap * (items.Count - 1) : 0;
            double fixedSum = bases.Where(x => x.HasValue).Sum(x => x!.Value);
            int open = bases.Count(x => !x.HasValue);
            // Open items share what the fixed bases and gaps leave. Example: reference width 500,
            // gap 10, three items of which one has width 100: gaps 20, remaining 380, each open
            // item gets 190. The share never goes below 0.
            share = open > 0 ? Math.Max(0, (_styles.ReferenceWidth - gaps - fixedSum) / open) : 0;
        }

        for (int i = 0; i < items.Count; i++)
        {
            var (box, style) = items[i];
            // In column direction open items are passed a basis of -1.
            double basis = bases[i] ?? (row ? share : -1);
            flex.Add(box, style.FlexGrow, style.FlexShrink, basis, style.FlexOrder, style.AlignSelf);
        }
        AddContainer(flex, computed);
        ApplyAnchorAndLink(node, linkUrl, computed);
        return true;
    }

    private bool HandleGridBlock(HtmlNode node, HtmlComputedStyle computed, string? linkUrl)
    {
        // Grid columns come from repeat(auto-fill/auto-fit, minmax(...)) when present, else from
        // the authored track list; without either, the grid falls back to normal flow with a
        // warning.
        IReadOnlyList<GridTrack> columns;
        if (computed.GridAutoFillMinPt > 0)
        {
            columns = BuildAutoFillColumns(computed.GridAutoFillMinPt, computed.Gap);
        }
        else if (computed.GridColumns is { Count: > 0 } authored)
        {
            columns = authored;
        }
        else
        {
            _findings.Add(HtmlFindingSeverity.Warning, "HTML_LAYOUT_UNSUPPORTED",
                "<" + node.Name + "> ist display:grid, aber grid-template-columns fehlt oder nutzt eine nicht unterstuetzte Spur "
                + "(feste Laengen, fr, minmax, auto und repeat(auto-fill/auto-fit, minmax(min, 1fr)) werden umgesetzt). "
                + "Der Inhalt fliesst untereinander.", null);
            return false;
        }

        if (!TryCollectContainerItems(node, computed, linkUrl, out var items, "grid")) return false;

        var grid = new GridFrame(columns)
        {
            ColumnGap = computed.Gap,
            RowGap = computed.Gap,
            FrameSize = new Size(_styles.ReferenceWidth, 0),
        };
        if (computed.GridRows is { Count: > 0 } rows)
            grid.WithRows(rows);
        foreach (var (box, style) in items)
            grid.Add(box, style.GridColumnSpan);
        AddContainer(grid, computed);
        ApplyAnchorAndLink(node, linkUrl, computed);
        return true;
    }

    private List<GridTrack> BuildAutoFillColumns(double minTrackPt, double gap)
    {
        double width = _styles.ReferenceWidth;
        // Fits as many tracks of the minimum width plus gap as the reference width allows, at
        // least one. Example: width 500, minimum 150, gap 10: floor(510 / 160) = 3 tracks of 1fr
        // each. A non-positive minimum plus gap yields one track.
        int count = minTrackPt + gap > 0 ? Math.Max(1, (int)Math.Floor((width + gap) / (minTrackPt + gap))) : 1;
        var tracks = new List<GridTrack>(count);
        for (int i = 0; i < count; i++)
            tracks.Add(GridTrack.Fraction(1));
        return tracks;
    }

    /// <summary>Setzt einen relativ positionierten Container, der absolut positionierte Kinder hat, als Kasten.</summary>
    private bool HandleRelativeContainer(HtmlNode node, HtmlComputedStyle computed, string? linkUrl)
    {
        // Only containers that actually have an absolutely or fixed positioned descendant are
        // boxed here; others fall through to the next handlers.
        if (!HasAbsoluteDescendant(node, computed) || !IsBoxable(node)) return false;

        Flush();
        var saved = new List<InlineRun>(_pending);
        _pending.Clear();
        // A container without visible box still gets a plain BoxFrame so positioned children have
        // a reference.
        var box = computed.Box.HasVisibleBox ? BuildBoxFrame(computed.Box) : new BoxFrame();
        // The previous container is kept and restored, so nested relative containers each collect
        // their own positioned children.
        var outer = _relativeContainer;
        _relativeContainer = box;
        BuildBoxContent(node, computed, linkUrl, box);
        _relativeContainer = outer;
        _pending.Clear();
        _pending.AddRange(saved);
        _document.Box(box);
        ApplyAnchorAndLink(node, linkUrl, computed);
        return true;
    }

    /// <summary>
    /// Builds a positioned child as a box and attaches it to the relative container instead of the
    /// current content box. The width is the child's CSS width, else the container's inner width
    /// minus left, at least 1.
    /// </summary>
    private void AddRelativeOverlay(HtmlNode node, HtmlComputedStyle computed, string? linkUrl, BoxFrame container, double containerInnerWidth)
    {
        double left = computed.PositionLeft ?? 0;
        double width = computed.Box.Width > 0 ? computed.Box.Width : Math.Max(1, containerInnerWidth - left);
        var saved = new List<InlineRun>(_pending);
        _pending.Clear();
        var box = computed.Box.HasVisibleBox ? BuildBoxFrame(computed.Box) : new BoxFrame();
        box.Width = width;
        BuildBoxContent(node, computed, linkUrl, box);
        _pending.Clear();
        _pending.AddRange(saved);

        // When neither left nor right is given, x defaults to 0; likewise y to 0 when neither top
        // nor bottom is given. A given right or bottom keeps the other coordinate null.
        double? x = computed.PositionLeft;
        if (x == null && computed.PositionRight == null) x = 0;
        double? y = computed.PositionTop;
        if (y == null && computed.PositionBottom == null) y = 0;
        container.AddRelativeOverlay(box, x, y, computed.PositionRight, computed.PositionBottom, width);
    }

    /// <summary>
    /// Searches the whole subtree, resolving each element's style against its parent's; it returns
    /// at the first positioned element found.
    /// </summary>
    private bool HasAbsoluteDescendant(HtmlNode node, HtmlComputedStyle parent)
    {
        foreach (var child in node.Children)
        {
            if (child.Kind != HtmlNodeKind.Element) continue;
            var childStyle = _styles.Resolve(child, parent);
            if (childStyle.Position is HtmlPosition.Absolute or HtmlPosition.Fixed || HasAbsoluteDescendant(child, childStyle))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Builds an absolutely or fixed positioned element as a box and writes it as an absolute
    /// object. Pending text is not flushed, so the positioned box does not split the surrounding
    /// paragraph.
    /// </summary>
    private bool HandleAbsoluteBlock(HtmlNode node, HtmlComputedStyle computed, string? linkUrl)
    {
        if (!IsBoxable(node))
        {
            _findings.Add(HtmlFindingSeverity.Warning, "HTML_LAYOUT_UNSUPPORTED",
                "<" + node.Name + "> ist absolut/fest positioniert, enthaelt aber Elemente, die (noch) nicht abgebildet werden. Der Inhalt fliesst an seiner Stelle.", null);
            return false;
        }

        // Width as for relative overlays, but measured against the page reference width. Example:
        // left 50 on a 500 wide reference without CSS width gives 450.
        double left = computed.PositionLeft ?? 0;
        double width = computed.Box.Width > 0 ? computed.Box.Width : Math.Max(1, _styles.ReferenceWidth - left);
        var saved = new List<InlineRun>(_pending);
        _pending.Clear();
        var box = computed.Box.HasVisibleBox ? BuildBoxFrame(computed.Box) : new BoxFrame();
        box.Width = width;
        BuildBoxContent(node, computed, linkUrl, box);
        _pending.Clear();
        _pending.AddRange(saved);

        double? x = computed.PositionLeft;
        if (x == null && computed.PositionRight == null) x = 0;
        double? y = computed.PositionTop;
        if (y == null && computed.PositionBottom == null) y = 0;
        // The same x/y defaults as in AddRelativeOverlay apply; the fixed flag and z-index are
        // passed on.
        _document.AbsoluteObject(box, x, y, computed.PositionRight, computed.PositionBottom, width,
            computed.Position == HtmlPosition.Fixed, computed.ZIndex);
        return true;
    }

    /// <summary>
    /// Writes a floated block as a box with a measured size. Without CSS width a float takes a
    /// third of the reference width.
    /// </summary>
    private bool HandleFloatBlock(HtmlNode node, HtmlComputedStyle computed, string? linkUrl)
    {
        if (!IsBoxable(node))
        {
            _findings.Add(HtmlFindingSeverity.Warning, "HTML_LAYOUT_UNSUPPORTED",
                "<" + node.Name + "> ist float, enthaelt aber Elemente, die im schwebenden Kasten (noch) nicht abgebildet werden. Der Inhalt fliesst untereinander.", null);
            return false;
        }

        Flush();
        var saved = new List<InlineRun>(_pending);
        _pending.Clear();
        double width = computed.Box.Width > 0 ? computed.Box.Width : _styles.ReferenceWidth / 3;
        var box = computed.Box.HasVisibleBox ? BuildBoxFrame(computed.Box) : new BoxFrame();
        box.Width = width;
        BuildBoxContent(node, computed, linkUrl, box);
        // The box is laid out at its width to measure its height, which becomes its frame size; a
        // non-finite height gives 0.
        double height = box.Layout(new Size(width, 1_000_000)).NeededSize.Height;
        box.FrameSize = new Size(width, double.IsFinite(height) ? height : 0);
        _pending.Clear();
        _pending.AddRange(saved);
        _document.FloatObject(box, computed.Float);
        ApplyAnchorAndLink(node, linkUrl, computed);
        return true;
    }

    /// <summary>Baut die Block-Kinder eines Flex-, Raster- oder Spalten-Containers je als Kasten.</summary>
    private bool TryCollectContainerItems(HtmlNode node, HtmlComputedStyle computed, string? linkUrl,
        out List<(BoxFrame Box, HtmlComputedStyle Style)> items, string kind)
    {
        // Checks all children before anything is built, so returning false leaves _pending and the
        // document untouched. Only block elements become items; whitespace-only text is ignored,
        // while a block child that is not boxable or any visible direct text aborts with a
        // warning.
        items = [];
        var children = new List<HtmlNode>();
        foreach (var child in node.Children)
        {
            if (child.Kind == HtmlNodeKind.Element && HtmlTags.IsBlock(child.Name))
            {
                if (!IsBoxable(child))
                {
                    _findings.Add(HtmlFindingSeverity.Warning, "HTML_LAYOUT_UNSUPPORTED",
                        $"<{node.Name}> ist display:{kind}, aber ein Kind <{child.Name}> enthaelt Elemente, "
                        + "die als Container-Kind (noch) nicht abgebildet werden. Der Inhalt fliesst untereinander.", null);
                    return false;
                }
                children.Add(child);
            }
            else if (child.Kind == HtmlNodeKind.Text && child.Text.Trim().Length > 0)
            {
                _findings.Add(HtmlFindingSeverity.Warning, "HTML_LAYOUT_UNSUPPORTED",
                    $"<{node.Name}> ist display:{kind}, enthaelt aber direkten Text neben Bloecken; "
                    + "anonyme Flex-/Raster-Items werden (noch) nicht gebildet. Der Inhalt fliesst untereinander.", null);
                return false;
            }
        }
        // A container without block children returns false and is handled as a normal block.
        if (children.Count == 0) return false;

        // The pending runs are flushed before the container; children hidden by CSS are skipped
        // but were still checked above.
        Flush();
        var saved = new List<InlineRun>(_pending);
        _pending.Clear();
        foreach (var child in children)
        {
            var childStyle = _styles.Resolve(child, computed);
            if (childStyle.Hidden) continue;
            string? childLink = child.Name == "a" ? ResolveLinkTarget(child) ?? linkUrl : linkUrl;
            items.Add((BuildContainerItem(child, childStyle, childLink), childStyle));
        }
        _pending.Clear();
        _pending.AddRange(saved);
        return true;
    }

    /// <summary>
    /// Builds one container item: a styled box if the child draws a box, otherwise a plain one,
    /// filled by BuildBoxContent. _pending is cleared before and after so that no text leaks
    /// between items.
    /// </summary>
    private BoxFrame BuildContainerItem(HtmlNode child, HtmlComputedStyle childComputed, string? childLink)
    {
        _pending.Clear();
        var box = childComputed.Box.HasVisibleBox ? BuildBoxFrame(childComputed.Box) : new BoxFrame();
        BuildBoxContent(child, childComputed, childLink, box);
        _pending.Clear();
        return box;
    }

    /// <summary>
    /// True when every child can be placed in a box; see IsBoxableChild.
    /// </summary>
    private static bool IsBoxable(HtmlNode node) => node.Children.All(IsBoxableChild);

    private static bool IsBoxableChild(HtmlNode d)
    {
        // Text and comment nodes, inline text tags and leaf blocks (lists, tables, headings) are
        // accepted whatever they contain. Container tags are accepted only when all their children
        // are; anything else, such as img or a form control, rejects the whole subtree. Example: a
        // div holding a p holding an img is not boxable.
        if (d.Kind != HtmlNodeKind.Element || InlineTextTags.Contains(d.Name) || BoxableLeafBlockTags.Contains(d.Name))
            return true;
        return BoxableContainerTags.Contains(d.Name) && d.Children.All(IsBoxableChild);
    }

    /// <summary>Füllt einen Kasten mit dem Inhalt von <paramref name="node"/>.</summary>
    private void BuildBoxContent(HtmlNode node, HtmlComputedStyle computed, string? linkUrl, BoxFrame box, double? availableWidth = null)
    {
        // The width available to the box: the given width when finite and positive, else the page
        // reference width.
        double available = availableWidth is { } given && double.IsFinite(given) && given > 0 ? given : _styles.ReferenceWidth;
        // The inner width is the CSS width when set, else the available width minus margins,
        // padding and visible borders, at least 1. Tables and nested boxes are laid out against
        // it.
        double inner = computed.Box.Width > 0 ? computed.Box.Width : Math.Max(1, available - HorizontalChrome(computed.Box));

        foreach (var child in node.Children)
        {
            // Inside a relative container, each absolutely or fixed positioned child becomes an
            // overlay of that container; pending text is flushed into the box first so it precedes
            // the overlay.
            var container = _relativeContainer;
            if (container != null && child.Kind == HtmlNodeKind.Element)
            {
                var positioned = _styles.Resolve(child, computed);
                if (positioned.Position is HtmlPosition.Absolute or HtmlPosition.Fixed)
                {
                    FlushPendingIntoBox(box, computed, node.Name);
                    AddRelativeOverlay(child, positioned, linkUrl, container, inner);
                    continue;
                }
            }

            // Text and inline elements are walked normally and collect into _pending until the
            // next block child or the end flushes them into the box.
            if (child.Kind != HtmlNodeKind.Element || InlineTextTags.Contains(child.Name))
            {
                Walk(child, computed, linkUrl);
                continue;
            }

            // A block child ends the pending text, which becomes a paragraph frame in the box
            // before the block.
            FlushPendingIntoBox(box, computed, node.Name);
            var style = _styles.Resolve(child, computed);
            if (style.Hidden) continue;

            string? link = child.Name == "a" ? ResolveLinkTarget(child) ?? linkUrl : linkUrl;
            // Only margins of children without a visible box collapse here; a child with visible
            // box keeps its margins on its own BoxFrame.
            bool collapses = style.Box.VerticalMarginSet && !style.Box.HasVisibleBox;
            double? top = collapses ? style.Box.Margin.Top : null;
            // The gap before this child is the larger of the previous child's open bottom margin
            // and this child's top margin, set as spacing after the box's last item. Example: open
            // 12 and top 8 give 12. With no previous item nothing is set.
            if (_kastenUnten != null || top != null)
            {
                var previous = box.LetztesKind;
                if (previous != null)
                    previous.AbstandDanach = Math.Max(_kastenUnten ?? 0, top ?? 0);
            }
            _kastenUnten = null;
            double? bottom = collapses ? style.Box.Margin.Bottom : null;

            // Headings inside a box take the whole subtree as one string, styled through the
            // catalog for h1 to h6 when present.
            int level = HtmlTags.HeadingLevel(child.Name);
            if (level > 0)
            {
                string text = PrepareText(TextMitUmbruechen(child), style.PreserveWhitespace);
                if (text.Length > 0)
                {
                    box.Add(new TextFrame(text, ToTextStyle(style, "h" + level)) { StructureRole = HeadingStructureTag(level) });
                    NoteConverted(text);
                }
                _kastenUnten = bottom;
            }
            else if (child.Name is "ul" or "ol")
            {
                BuildListIntoBox(child, style, link, box, 0);
                _kastenUnten = bottom;
            }
            else if (child.Name == "table")
            {
                var table = BuildTableFrame(child, style, inner);
                if (table != null) box.Add(table);
                _kastenUnten = bottom;
            }
            else if (style.Box.HasVisibleBox)
            {
                // A child with visible box becomes a nested BoxFrame laid out against this box's
                // inner width; its margins stay on the nested frame, so no margin carries over.
                var nested = BuildBoxFrame(style.Box);
                BuildBoxContent(child, style, link, nested, inner);
                _kastenUnten = null;
                box.Add(nested);
            }
            else
            {
                // A child without visible box is flattened: its children go straight into this
                // box, and its bottom margin merges with whatever its own last child left open.
                BuildBoxContent(child, style, link, box, inner);
                _kastenUnten = bottom is { } eigener ? Math.Max(_kastenUnten ?? 0, eigener) : _kastenUnten;
            }
        }
        // Text after the last block child becomes the box's final paragraph.
        FlushPendingIntoBox(box, computed, node.Name);
    }

    /// <summary>
    /// Adds the pending runs as a paragraph frame when they yield text, and always clears them.
    /// </summary>
    private void FlushPendingIntoBox(BoxFrame box, HtmlComputedStyle style, string tag)
    {
        var paragraph = BuildParagraphFrame(style, tag);
        if (paragraph != null) box.Add(paragraph);
        _pending.Clear();
    }

    /// <summary>
    /// Builds a paragraph frame from the pending runs like Flush does, but returns it instead of
    /// writing it, always replaces non-WinAnsi characters and applies neither flow indents, links
    /// nor opacity. Returns null when the runs collapse to nothing and hold no inline object.
    /// </summary>
    private TextFrame? BuildParagraphFrame(HtmlComputedStyle blockStyle, string blockTag)
    {
        if (_pending.Count == 0) return null;

        var raw = new StringBuilder();
        bool preserve = _pending[0].Style.PreserveWhitespace;
        bool hasInline = false;
        foreach (var run in _pending)
        {
            if (run.Inline != null) hasInline = true;
            else raw.Append(run.Text);
        }
        string text = PrepareText(raw.ToString(), preserve);
        if (text.Length == 0 && !hasInline) return null;

        // The text is noted before the style decision, and the caller adds the frame.
        NoteConverted(text);
        var uniform = UniformStyle();
        if (uniform != null && !hasInline)
            return new TextFrame(text, ToTextStyle(uniform, blockTag));
        return new TextFrame(BuildRuns(blockStyle, blockTag), ToTextStyle(blockStyle, blockTag));
    }

    /// <summary>
    /// Horizontal margins plus padding plus the widths of visible left and right borders.
    /// </summary>
    private static double HorizontalChrome(HtmlBoxModel css) =>
        css.Margin.Horizontal + css.Padding.Horizontal
        + (css.BorderLeft.IsVisible ? css.BorderLeft.Width : 0)
        + (css.BorderRight.IsVisible ? css.BorderRight.Width : 0);

    /// <summary>
    /// Levels 3 to 6 all share the H3 structure tag.
    /// </summary>
    private static StructureTag HeadingStructureTag(int level) => level switch
    {
        1 => StructureTag.H1,
        2 => StructureTag.H2,
        _ => StructureTag.H3,
    };

    /// <summary>
    /// Writes a list into a box: one ListFrame per level holding the direct item texts, followed by
    /// the frames of nested lists, each indented 18pt more per depth. Inline formatting in items is
    /// flattened without a finding here.
    /// </summary>
    private void BuildListIntoBox(HtmlNode list, HtmlComputedStyle style, string? linkUrl, BoxFrame box, int depth)
    {
        var items = new List<string>();
        var deeper = new List<(HtmlNode List, HtmlComputedStyle ItemStyle)>();
        foreach (var item in list.Children)
        {
            if (item.Kind != HtmlNodeKind.Element || item.Name is not ("li" or "dt" or "dd")) continue;
            var itemStyle = _styles.Resolve(item, style);
            if (itemStyle.Hidden) continue;

            // Nested ul/ol are left out of the item's own text and handled as deeper levels.
            var nestedLists = item.Children.Where(c => c.Kind == HtmlNodeKind.Element && c.Name is "ul" or "ol").ToList();
            string text = PrepareText(CollectTextWithout(item, nestedLists), itemStyle.PreserveWhitespace);
            if (text.Length > 0) items.Add(text);
            foreach (var nested in nestedLists)
                deeper.Add((nested, itemStyle));
        }

        if (items.Count > 0)
        {
            // Example: depth 2 gives an indent of 36pt.
            var frame = new ListFrame(MarkerForList(list.Name, style), ToTextStyle(style, "li")) { Indent = depth * 18.0 };
            foreach (var text in items)
            {
                frame.AddItem(text);
                NoteConverted(text);
            }
            box.Add(frame);
        }

        // Levels below depth 5 are dropped without a finding, so at most six levels appear inside
        // a box.
        if (depth + 1 >= 6) return;
        // Nested lists resolve against the item style and get no link.
        foreach (var (nested, nestedStyle) in deeper)
            BuildListIntoBox(nested, nestedStyle, null, box, depth + 1);
    }

    /// <summary>
    /// Loads a CSS background image as a fill. The bytes come from a data URI or from the resource
    /// resolver, and they are checked by parsing before the fill is built; any failure is reported
    /// and returns null, so BuildBoxFrame falls back to gradient or colour.
    /// </summary>
    private TableAreaFill? TryLoadBackgroundImage(string url, ImageFit fit = ImageFit.Cover,
        ImageAnchor anchor = ImageAnchor.Center, BackgroundRepeat repeat = BackgroundRepeat.None)
    {
        byte[] bytes;
        if (HtmlDataUri.IsDataUri(url))
        {
            if (!HtmlDataUri.TryDecode(url, out bytes))
            {
                _findings.Add(HtmlFindingSeverity.Warning, "HTML_IMAGE_UNSUPPORTED", "Eine data:-URI im Hintergrund liess sich nicht dekodieren.", null);
                return null;
            }
        }
        else
        {
            var status = _resources.TryRead(url, out bytes);
            if (status != HtmlResourceStatus.Ok)
            {
                ReportResource(status, url, "Ein Hintergrundbild");
                return null;
            }
        }

        // SVG content is detected by its first bytes and only checked for parseability here; fit
        // is the only placement option passed to an SVG fill.
        if (LooksLikeSvg(bytes))
        {
            try
            {
                SvgGraphic.Parse(bytes, null);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidDataException or NotSupportedException)
            {
                _findings.AddResource(HtmlResourceKind.Image, url, HtmlMissingReason.UnsupportedFormat);
                _findings.Add(HtmlFindingSeverity.Warning, "HTML_IMAGE_UNSUPPORTED", "Das SVG-Hintergrundbild '" + url + "' liess sich nicht lesen.", null);
                return null;
            }
            return TableAreaFill.SvgBild(bytes, fit);
        }

        // The raster image is decoded once only to check the format; the fill keeps the raw bytes.
        try
        {
            _ = new ImageFrame(bytes, ImageFit.Contain);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
        {
            _findings.AddResource(HtmlResourceKind.Image, url, HtmlMissingReason.UnsupportedFormat);
            _findings.Add(HtmlFindingSeverity.Warning, "HTML_IMAGE_UNSUPPORTED",
                "Das Hintergrundbild '" + url + "' liegt in einem Format vor, das diese Bibliothek nicht liest.", null);
            return null;
        }
        return TableAreaFill.Bild(bytes, fit, anchor, repeat);
    }

    /// <summary>Übersetzt das CSS-Boxmodell in einen Kasten.</summary>
    private BoxFrame BuildBoxFrame(HtmlBoxModel css)
    {
        // Edges equal to the top edge reuse its line style instead of building a new one.
        var top = ToLineStyle(css.BorderTop);
        var right = css.BorderRight == css.BorderTop ? top : ToLineStyle(css.BorderRight);
        var bottom = css.BorderBottom == css.BorderTop ? top : ToLineStyle(css.BorderBottom);
        var left = css.BorderLeft == css.BorderTop ? top : ToLineStyle(css.BorderLeft);

        var box = new BoxFrame
        {
            Margin = css.Margin,
            Padding = css.Padding,
            BorderTop = top,
            BorderRight = right,
            BorderBottom = bottom,
            BorderLeft = left,
            Shadow = css.Shadow,
            CornerRadius = css.CornerRadius,
            CornerRadiiPoints = css.CornerRadiiPoints,
            CornerRadiiPercent = css.CornerRadiiPercent,
            Outline = ToLineStyle(css.Outline),
            OutlineOffset = css.OutlineOffset,
            Transform = css.Transform,
            Projective = css.Projective,
            TransformOriginX = css.TransformOriginX,
            TransformOriginY = css.TransformOriginY,
            Preserve3dChildren = css.Preserve3d,
            Height = css.Height,
            ClipOverflow = css.ClipOverflow,
            ClipPathShape = css.ClipPath,
            CollapseChildMargins = true,
        };

        // Only one background is used, in this order: conic gradient, then a background image that
        // loads, then another gradient, then a colour.
        if (css.BackgroundConic != null)
            box.Background = TableAreaFill.Konisch(css.BackgroundConic);
        else if (css.BackgroundImageUrl is { } url
                 && TryLoadBackgroundImage(url, css.BackgroundImageFit, css.BackgroundImageAnchor, css.BackgroundImageRepeat) is { } image)
            box.Background = image;
        else if (css.BackgroundGradient != null)
            box.Background = TableAreaFill.Verlauf(css.BackgroundGradient);
        else if (css.BackgroundColor != null)
            box.Background = TableAreaFill.Solid(css.BackgroundColor);

        // Sizes from CSS are content sizes unless box-sizing is border-box, in which case padding
        // and visible borders are already included. Example: width 200 with 10pt padding each side
        // and 1pt borders gives a box width of 222.
        double borderX = (css.BorderLeft.IsVisible ? css.BorderLeft.Width : 0) + (css.BorderRight.IsVisible ? css.BorderRight.Width : 0);
        double borderY = (css.BorderTop.IsVisible ? css.BorderTop.Width : 0) + (css.BorderBottom.IsVisible ? css.BorderBottom.Width : 0);
        double extraX = css.BorderBox ? 0 : css.Padding.Horizontal + borderX;
        double extraY = css.BorderBox ? 0 : css.Padding.Vertical + borderY;
        if (css.Width > 0) box.Width = css.Width + extraX;
        if (css.MinWidth > 0) box.MinWidth = css.MinWidth + extraX;
        if (css.MaxWidth > 0) box.MaxWidth = css.MaxWidth + extraX;
        if (css.MinHeight > 0) box.MinHeight = css.MinHeight + extraY;
        if (css.MaxHeight > 0) box.MaxHeight = css.MaxHeight + extraY;

        // Auto margins become an alignment and their margin value is set to 0. Example: both sides
        // auto centres the box; only the left auto aligns it right.
        if (css.MarginLeftAuto || css.MarginRightAuto)
        {
            box.Alignment = css.MarginLeftAuto
                ? (css.MarginRightAuto ? BoxAlignment.Center : BoxAlignment.Right)
                : BoxAlignment.Left;
            box.Margin = box.Margin with
            {
                Left = css.MarginLeftAuto ? 0 : box.Margin.Left,
                Right = css.MarginRightAuto ? 0 : box.Margin.Right,
            };
        }
        return box;
    }

    /// <summary>Teilt die gesammelten Inline-Läufe in formatierte Textläufe auf.</summary>
    private List<StyledRun> BuildRuns(HtmlComputedStyle? blockStyle, string blockTag)
    {
        // Splits the pending runs into styled runs for one paragraph. owner maps every raw
        // character to the index of its run, so that whitespace collapsing, character replacement
        // and grouping can be done on the joined text while keeping each character's style.
        bool preserve = _pending[0].Style.PreserveWhitespace;
        var raw = new StringBuilder();
        var owner = new List<int>();
        for (int r = 0; r < _pending.Count; r++)
        {
            raw.Append(_pending[r].Text);
            for (int k = 0; k < _pending[r].Text.Length; k++)
                owner.Add(r);
        }

        var chars = new List<char>(raw.Length);
        var source = new List<int>(raw.Length);
        // With preserved whitespace, line feeds at both ends are removed and br markers become
        // line feeds; nothing else changes.
        if (preserve)
        {
            string all = raw.ToString();
            int start = 0, end = all.Length;
            while (start < end && all[start] == '\n') start++;
            while (end > start && all[end - 1] == '\n') end--;
            for (int i = start; i < end; i++)
            {
                chars.Add(all[i] == Umbruch ? '\n' : all[i]);
                source.Add(owner[i]);
            }
        }
        else
        {
            // Collapses whitespace like NormalizeText. A collapsed space is attributed to the run
            // of the last whitespace character before the next visible character, and it is
            // emitted only when a visible character follows, so trailing spaces disappear.
            bool pendingSpace = false;
            int spaceOwner = 0;
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (c == Umbruch)
                {
                    // A br at the start of the paragraph or right after another br gets a no-break
                    // space before its line feed, so the empty line keeps a height. Example:
                    // "a<br><br>b" becomes "a", line feed, no-break space, line feed, "b".
                    if (chars.Count == 0 || chars[^1] == '\n')
                    {
                        chars.Add(LeereZeile);
                        source.Add(owner[i]);
                    }
                    chars.Add('\n');
                    source.Add(owner[i]);
                    pendingSpace = false;
                }
                else if (c is ' ' or '\t' or '\n' or '\f' or '\r')
                {
                    // Whitespace at the start of the paragraph or right after a line break is
                    // dropped.
                    if (chars.Count > 0 && chars[^1] != '\n')
                    {
                        pendingSpace = true;
                        spaceOwner = owner[i];
                    }
                }
                else
                {
                    if (pendingSpace)
                    {
                        chars.Add(' ');
                        source.Add(spaceOwner);
                        pendingSpace = false;
                    }
                    chars.Add(c);
                    source.Add(owner[i]);
                }
            }
            // A trailing br produces no empty last line.
            if (chars.Count > 0 && chars[^1] == '\n')
            {
                chars.RemoveAt(chars.Count - 1);
                source.RemoveAt(source.Count - 1);
            }
        }

        // Characters outside WinAnsi become spaces and are reported once for this paragraph. Tabs,
        // line feeds and the placeholder characters of inline objects are left alone.
        int replaced = 0;
        byte encoded = 0;
        for (int i = 0; i < chars.Count; i++)
        {
            if (chars[i] is '\t' or '\n') continue;
            if (!WinAnsiEncoding.TryEncode(chars[i], out encoded) && _pending[source[i]].Inline == null)
            {
                chars[i] = ' ';
                replaced++;
            }
        }
        if (replaced > 0)
        {
            _findings.Add(HtmlFindingSeverity.Warning, "HTML_CHARACTER_UNREPRESENTABLE",
                $"{replaced} Zeichen lassen sich mit den 14 Standardschriften nicht darstellen "
                + "(diese koennen nur WinAnsi) und wurden durch ein Leerzeichen ersetzt. Fuer echtes Unicode braucht es eine eingebettete Schrift.", null);
        }

        // The largest font size among the block style and all runs, used as reference for
        // vertical-align.
        double maxFont = blockStyle?.FontSize ?? 0;
        foreach (int r in source)
        {
            if (_pending[r].Style.FontSize > maxFont)
                maxFont = _pending[r].Style.FontSize;
        }

        var runs = new List<StyledRun>();
        int pos = 0;
        // Consecutive characters whose runs share the same emphasis are merged into one styled
        // run; every inline object becomes its own run.
        while (pos < chars.Count)
        {
            int ownerIndex = source[pos];
            var run = _pending[ownerIndex];
            if (run.Inline is { } inline)
            {
                runs.Add(StyledRun.ForInline(inline, null));
                pos++;
                continue;
            }

            int end = pos;
            while (end < chars.Count
                   && _pending[source[end]].Inline == null
                   && (source[end] == ownerIndex || SameEmphasis(_pending[source[end]].Style, run.Style)))
                end++;

            var style = run.Style;
            TextStyle? textStyle;
            // A run whose style is the block style object itself gets no own style and takes the
            // paragraph style; all other runs get a full text style.
            if (SameEmphasis(style, blockStyle ?? style) && ReferenceEquals(style, blockStyle))
            {
                textStyle = null;
            }
            else
            {
                textStyle = ToTextStyle(style, blockTag);
                // vertical-align top, bottom and middle shift the run relative to the largest font
                // size on the line (see RiseForMode).
                if (style.VerticalAlignMode is { } mode)
                    textStyle = textStyle with { Rise = RiseForMode(mode, maxFont, style.FontSize) };
            }
            runs.Add(new StyledRun(new string(chars.GetRange(pos, end - pos).ToArray()), textStyle));
            pos = end;
        }
        return runs;
    }

    /// <summary>
    /// Example with the largest font 16 and a run at 10: top gives 0.8 * 6 = 4.8, bottom gives -0.2
    /// * 6 = -1.2, middle gives 0.25 * 16 - 0.3 * 10 = 1. Any other mode gives 0.
    /// </summary>
    private static double RiseForMode(string mode, double maxFont, double runFont) => mode switch
    {
        "top" => 0.8 * (maxFont - runFont),
        "bottom" => -0.2 * (maxFont - runFont),
        "middle" => 0.25 * maxFont - 0.3 * runFont,
        _ => 0,
    };

    /// <summary>
    /// Returns the style of the first non-blank run when all non-blank runs share its emphasis,
    /// else null. Null is also returned when every run is blank.
    /// </summary>
    private HtmlComputedStyle? UniformStyle()
    {
        HtmlComputedStyle? uniform = null;
        foreach (var run in _pending)
        {
            if (run.Text.Trim().Length == 0) continue;
            if (uniform == null) uniform = run.Style;
            else if (!SameEmphasis(uniform, run.Style)) return null;
        }
        return uniform;
    }

    /// <summary>
    /// Returns the link only when every non-blank run carries the same URL; a single non-blank run
    /// without link yields null.
    /// </summary>
    private string? UniformLink()
    {
        string? link = null;
        foreach (var run in _pending)
        {
            if (run.Text.Trim().Length == 0) continue;
            if (run.LinkUrl == null) return null;
            link ??= run.LinkUrl;
            if (!string.Equals(link, run.LinkUrl, StringComparison.Ordinal)) return null;
        }
        return link;
    }

    // --- Eingeebnete Auszeichnung ------------------------------------------

    private void ReportFlattenedEmphasis(HtmlNode container, string where)
    {
        // Lists each emphasis tag found in the subtree once, in order of first occurrence; without
        // such tags nothing is reported.
        var present = container.Descendants()
            .Where(d => d.Kind == HtmlNodeKind.Element && ((ReadOnlySpan<string>)EmphasisTags).Contains(d.Name))
            .Select(d => "<" + d.Name + ">").Distinct(StringComparer.Ordinal).ToList();
        if (present.Count == 0) return;
        _findings.Add(HtmlFindingSeverity.Warning, "HTML_INLINE_STYLE_FLATTENED",
            "Eine Auszeichnung (fett/kursiv/…) in einem Listenpunkt oder einer Tabellenzelle wurde "
            + "eingeebnet: dieser Baustein nimmt eine Zeichenkette, keine Textlaeufe. Der Text ist "
            + "vollstaendig, die Auszeichnung nicht. (Absaetze koennen es seit M128 — Listen und "
            + "Tabellenzellen noch nicht.)",
            where + " (" + container.ElementPath() + ") ohne " + string.Join(", ", present));
    }

    /// <summary>
    /// Decides whether two runs may be merged into one styled run. Sizes, rise, spacing and shadow
    /// offsets compare with a 0.01 tolerance, colours per component with 0.001, the font family
    /// case-insensitively; alignment and other block properties are not compared.
    /// </summary>
    private static bool SameEmphasis(HtmlComputedStyle left, HtmlComputedStyle right) =>
        left.Bold == right.Bold
        && left.Italic == right.Italic
        && left.Monospace == right.Monospace
        && Math.Abs(left.FontSize - right.FontSize) < 0.01
        && Math.Abs(left.Rise - right.Rise) < 0.01
        && left.Underline == right.Underline
        && left.LineThrough == right.LineThrough
        && Math.Abs(left.LetterSpacing - right.LetterSpacing) < 0.01
        && Math.Abs(left.WordSpacing - right.WordSpacing) < 0.01
        && SameColor(left.Color, right.Color)
        && string.Equals(left.FontFamily, right.FontFamily, StringComparison.OrdinalIgnoreCase)
        && SameColor(left.TextShadowColor, right.TextShadowColor)
        && Math.Abs(left.TextShadowOffsetX - right.TextShadowOffsetX) < 0.01
        && Math.Abs(left.TextShadowOffsetY - right.TextShadowOffsetY) < 0.01;

    /// <summary>
    /// Equal when both are the same list or both null; lists of different length never match.
    /// </summary>
    private static bool SameColor(IReadOnlyList<double>? a, IReadOnlyList<double>? b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (a == null || b == null || a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++)
        {
            if (Math.Abs(a[i] - b[i]) > 0.001) return false;
        }
        return true;
    }

    // --- Liste -------------------------------------------------------------

    private void ConvertList(HtmlNode list, HtmlComputedStyle style, string? linkUrl) =>
        ConvertListLevel(list, style, linkUrl, 0);

    /// <summary>Setzt eine Listenebene und steigt in verschachtelte Listen ab.</summary>
    private void ConvertListLevel(HtmlNode list, HtmlComputedStyle style, string? linkUrl, int depth)
    {
        // Die UNMITTELBAREN Kinder (lis): der lokale Text und die tieferen Listen.
        var items = new List<string>();
        // Writes one list level to the document and then descends into the nested lists of its
        // items. Each level is a separate document list, indented 18pt per depth.
        var deeper = new List<(HtmlNode List, HtmlComputedStyle ItemStyle)>();
        foreach (var c in list.Children)
        {
            // Only li, dt and dd children count as items; all other children of the list are
            // ignored.
            if (c.Kind != HtmlNodeKind.Element || c.Name is not ("li" or "dt" or "dd")) continue;
            var itemStyle = _styles.Resolve(c, style);
            if (itemStyle.Hidden) continue;

            // Nur der UNMITTELBARE Text des lis (Kind-Listen tragen ihren eigenen lis).
            string itemText = PrepareText(CollectTextWithout(c, c.Children.Where(
                k => k.Kind == HtmlNodeKind.Element && k.Name is "ul" or "ol").ToList()),
                itemStyle.PreserveWhitespace);
            // Items whose own text is empty, such as an li holding only a nested list, add no
            // entry but still contribute their nested lists.
            if (itemText.Length > 0)
            {
                ReportFlattenedEmphasis(c, "Ein Listenpunkt");
                items.Add(itemText);
            }
            foreach (var nested in c.Children.Where(k => k.Kind == HtmlNodeKind.Element && k.Name is "ul" or "ol"))
                deeper.Add((nested, itemStyle));
        }
        if (items.Count > 0)
        {
            // Only an ol uses its start attribute; a missing or non-positive value starts at 1.
            int start = list.Name == "ol" ? ParsePositiveInt(list.Attribute("start")) ?? 1 : 1;
            // Jede Ebene wird als eigene Liste gesetzt, um 18 pt je Tiefe eingerückt.
            _document.List(items, MarkerForList(list.Name, style), ToTextStyle(style, "li"), depth * 18.0, start);
            foreach (var item in items) NoteConverted(item);
            ApplyAnchorAndLink(list, linkUrl, style);
        }
        // Nested lists follow all items of their level, not the item that contains them.
        foreach (var (nested, nestedStyle) in deeper)
        {
            // At depth 5 a deeper list is no longer split into levels: its whole text, including
            // further nesting, becomes a single bullet at the current indent, and a finding is
            // added for each such list.
            if (depth + 1 >= 6)
            {
                // Ab der Höchsttiefe wird der übrige Text als ein Punkt gesetzt und gemeldet.
                string tail = PrepareText(TextMitUmbruechen(nested), nestedStyle.PreserveWhitespace);
                if (tail.Length > 0)
                {
                    _document.List(new[] { tail }, ListMarker.Bullet, ToTextStyle(nestedStyle, "li"), depth * 18.0, 1);
                    NoteConverted(tail);
                }
                _findings.Add(HtmlFindingSeverity.Warning, "HTML_NESTED_LIST_FLATTENED",
                    "Eine Liste ist tiefer als 6 Ebenen verschachtelt; ab dort wurde sie "
                    + "eingerechnet. Der Text ist vollstaendig, die Ebenen sind es nicht.", null);
            }
            else
            {
                ConvertListLevel(nested, nestedStyle, null, depth + 1);
            }
        }
    }

    /// <summary>Sammelt den Text eines Knotens ohne die ausgeschlossenen Kind-Teilbäume; <c>br</c> wird zum Zeilenumbruch.</summary>
    private static string CollectTextWithout(HtmlNode node, IReadOnlyList<HtmlNode> excluded)
    {
        // With nothing excluded the plain subtree text is used.
        if (excluded.Count == 0) return TextMitUmbruechen(node);

        var builder = new StringBuilder();
        // Text nodes contribute their text and br the Umbruch marker; comments contribute nothing
        // and excluded nodes are skipped with their whole subtree.
        void Walk(HtmlNode current)
        {
            foreach (var c in current.Children)
            {
                if (excluded.Contains(c)) continue;
                if (c.Kind == HtmlNodeKind.Text) builder.Append(c.Text);
                else if (c.Kind == HtmlNodeKind.Element && c.Name == "br") builder.Append(Umbruch);
                else if (c.Kind == HtmlNodeKind.Element) Walk(c);
            }
        }
        Walk(node);
        return builder.ToString();
    }

    // --- Tabelle -----------------------------------------------------------

    private void ConvertTable(HtmlNode table, HtmlComputedStyle style)
    {
        // Writes a table with its caption. A table without rows writes nothing, including its
        // caption.
        var frame = BuildTableFrame(table, style);
        if (frame == null) return;

        // Only the first caption that is a direct child is used; a hidden caption gives no text.
        var caption = table.Children.FirstOrDefault(c => c.Kind == HtmlNodeKind.Element && c.Name == "caption");
        HtmlComputedStyle? captionStyle = null;
        string? captionText = null;
        if (caption != null)
        {
            captionStyle = _styles.Resolve(caption, style);
            if (!captionStyle.Hidden)
                captionText = PrepareText(TextMitUmbruechen(caption), captionStyle.PreserveWhitespace);
        }
        // caption-side bottom places the caption after the table; every other value, and no
        // caption style, places it before.
        bool below = captionStyle?.CaptionSide == "bottom";

        if (!string.IsNullOrEmpty(captionText) && !below)
        {
            _document.Paragraph(captionText, ToTextStyle(captionStyle!, "p"));
            NoteConverted(captionText);
        }
        _document.Table(frame);
        if (!string.IsNullOrEmpty(captionText) && below)
        {
            _document.Paragraph(captionText, ToTextStyle(captionStyle!, "p"));
            NoteConverted(captionText);
        }
    }

    private TableFrame? BuildTableFrame(HtmlNode table, HtmlComputedStyle style, double? availableWidth = null)
    {
        // Builds the table frame. Rows of nested tables are excluded by CollectRows; returns null
        // when no row has a visible cell.
        var rows = CollectRows(table, style, out int headRows);
        if (rows.Count == 0) return null;

        // The column count is the largest sum of column spans over all rows, limited to 1 to 32.
        int columns = Math.Clamp(rows.Max(row => row.Sum(cell => cell.ColumnSpan)), 1, 32);
        // The table width starts from the available width and shrinks to an authored width when
        // that is smaller; a larger authored width does not widen it.
        double width = availableWidth is { } given && double.IsFinite(given) && given > 0 ? given : _styles.ReferenceWidth;
        double authored = TableWidthOf(table, style.Box).Resolve(width);
        if (authored > 0) width = Math.Min(width, authored);
        // With separate borders, border-spacing is put before, between and after the columns.
        // Example: 3 columns, spacing 2 and width 400 leave 400 - 8 = 392 for content.
        double spacing = style.BorderCollapse ? 0 : Math.Max(0, style.BorderSpacing);
        double gaps = (columns + 1) * spacing;
        double content = Math.Max(1, width - gaps);

        var frame = new TableFrame(ResolveColumnWidths(rows, columns, content, CollectColumnWidths(table, style)))
        {
            BorderSpacing = spacing,
        };
        // Rows from a leading thead become repeated header rows; without thead, the first row
        // counts as header when all its cells are th.
        if (headRows > 0)
            frame.HeaderRowCount = Math.Min(headRows, rows.Count);
        else
            frame.HasHeader = rows[0].All(cell => cell.IsHeader);

        var spans = new List<(int Row, int Column, int RowSpan, int ColumnSpan)>();
        for (int r = 0; r < rows.Count; r++)
        {
            var cells = new TableCell[columns];
            // Cells are placed left to right, and col advances by each cell's column span.
            int col = 0;
            foreach (var info in rows[r])
            {
                // Cells beyond the column count are dropped.
                if (col >= columns) break;
                // Cell text may break inside long words so that narrow columns keep the text
                // inside the cell.
                var cell = TableCell.Text(info.Text, ToTextStyle(info.Style) with { BreakLongWords = true });
                cell.VerticalAlignment = info.Style.CellVerticalAlign switch
                {
                    "middle" => VerticalAlignment.Middle,
                    "bottom" => VerticalAlignment.Bottom,
                    _ => VerticalAlignment.Top,
                };
                cells[col] = cell;
                NoteConverted(info.Text);
                if (info.ColumnSpan > 1 || info.RowSpan > 1)
                    spans.Add((r, col, info.RowSpan, info.ColumnSpan));
                col += info.ColumnSpan;
            }
            // Positions not filled by a cell, including those under a spanning cell, get empty
            // cells before merging.
            for (int c = 0; c < columns; c++)
                cells[c] ??= TableCell.Empty();
            frame.AddRow(cells);
        }
        // Merges are applied after all rows exist, since a row span reaches into later rows.
        ApplySpans(frame, spans, rows.Count, columns);
        return frame;
    }

    private void ApplySpans(TableFrame frame, List<(int Row, int Column, int RowSpan, int ColumnSpan)> spans, int rowCount, int columnCount)
    {
        foreach (var span in spans)
        {
            // Spans are clipped to the table. Example: rowspan 5 starting in the last of 4 rows
            // covers only that row, and a span that covers a single cell after clipping is
            // skipped.
            int lastRow = Math.Min(span.Row + span.RowSpan - 1, rowCount - 1);
            int lastColumn = Math.Min(span.Column + span.ColumnSpan - 1, columnCount - 1);
            if (lastRow <= span.Row && lastColumn <= span.Column) continue;
            try
            {
                // A merge that cannot be applied is reported and left out; the remaining spans are
                // still applied.
                frame.MergeCells(span.Row, span.Column, lastRow, lastColumn);
            }
            catch (ArgumentException)
            {
                _findings.Add(HtmlFindingSeverity.Warning, "HTML_TABLE_SPAN_DROPPED",
                    "Eine Zellverbindung (colspan/rowspan) liess sich nicht uebernehmen — die Tabelle erscheint ohne sie. Der Zellinhalt bleibt vollstaendig.", null);
            }
            catch (InvalidOperationException)
            {
                _findings.Add(HtmlFindingSeverity.Warning, "HTML_TABLE_SPAN_DROPPED",
                    "Zwei Zellverbindungen ueberschneiden sich; die spaetere wurde verworfen.", null);
            }
        }
    }

    private TableLength TableWidthOf(HtmlNode node, HtmlBoxModel css)
    {
        // The width attribute wins over CSS: first as a percentage, then as a length. After that
        // CSS percent and CSS width apply; without any, the default (0, 0) means not set.
        string? attribute = node.Attribute("width");
        if (!string.IsNullOrWhiteSpace(attribute))
        {
            double percent = HtmlStyleResolver.PercentOf(attribute);
            if (percent > 0) return new TableLength(0, percent);
            if (ParseAttributeLength(node, "width") is { } points) return new TableLength(points, 0);
        }
        if (css.WidthPercent > 0) return new TableLength(0, css.WidthPercent);
        return css.Width > 0 ? new TableLength(css.Width, 0) : default;
    }

    private List<TableLength> CollectColumnWidths(HtmlNode table, HtmlComputedStyle style)
    {
        var widths = new List<TableLength>();
        foreach (var child in table.Children)
        {
            if (child.Kind != HtmlNodeKind.Element || child.Name is not ("col" or "colgroup")) continue;
            var childStyle = _styles.Resolve(child, style);
            var width = TableWidthOf(child, childStyle.Box);
            // A colgroup with col children takes the widths and spans of its cols, using its own
            // width for cols without one; a colgroup without cols or a bare col counts as span
            // columns of its own width.
            var cols = child.Name == "colgroup"
                ? child.Children.Where(c => c.Kind == HtmlNodeKind.Element && c.Name == "col").ToList()
                : new List<HtmlNode>();
            if (cols.Count == 0)
            {
                AddColumnWidths(widths, width, child.Attribute("span"));
            }
            else
            {
                foreach (var col in cols)
                {
                    var colWidth = TableWidthOf(col, _styles.Resolve(col, childStyle).Box);
                    AddColumnWidths(widths, colWidth.IsSet ? colWidth : width, col.Attribute("span"));
                }
            }
        }
        return widths;
    }

    /// <summary>
    /// Verteilt die Tabellenbreite: angegebene Breiten gelten, die übrigen Spalten teilen
    /// den Rest, ohne unter ihre Mindestbreite (längstes Wort) zu fallen.
    /// </summary>
    private List<double> ResolveColumnWidths(List<List<TableCellInfo>> rows, int columns, double totalWidth, List<TableLength> columnSpecs)
    {
        // Computes column widths in order: authored widths from col elements, then widths of
        // single-column cells for columns still open, then the remainder is shared among open
        // columns without going below their minimum content width. Finally the sum is scaled down
        // to the table width and narrow columns are raised toward their minimum.
        double[] authored = new double[columns];
        for (int i = 0; i < columns && i < columnSpecs.Count; i++)
            authored[i] = columnSpecs[i].Resolve(totalWidth);

        foreach (var row in rows)
        {
            int col = 0;
            foreach (var cell in row)
            {
                if (col >= columns) break;
                // A cell width fills a column only when no col width was given and the cell spans
                // a single column; the first such cell in document order wins.
                if (cell.ColumnSpan == 1 && authored[col] <= 0 && cell.Width.IsSet)
                    authored[col] = cell.Width.Resolve(totalWidth);
                col += cell.ColumnSpan;
            }
        }

        var open = Enumerable.Range(0, columns).Where(i => authored[i] <= 0).ToList();
        // When nothing is authored, all columns get equal shares and are returned directly.
        // Example: 392 over 4 columns gives 98 each.
        if (open.Count == columns)
            return Enumerable.Repeat(totalWidth / columns, columns).ToList();

        double[] widths = new double[columns];
        double[] minimum = MinContentWidths(rows, columns);
        if (open.Count > 0)
        {
            // Example: total 400, column 0 authored 200, open columns 1 and 2 with minimums 120
            // and 50. Remaining 200 covers the needed 170, so no width is taken from column 0.
            double remaining = Math.Max(0, totalWidth - authored.Sum());
            double needed = open.Sum(i => minimum[i]);
            // When open columns need more than remains, authored columns give up width above their
            // own minimum, proportionally. Example: total 300, column 0 authored 250 with minimum
            // 50, open column 1 needing 100: slack 200, taken 50, column 0 shrinks to 200 and 100
            // remains.
            if (needed > remaining)
            {
                double slack = Enumerable.Range(0, columns).Where(i => authored[i] > 0)
                    .Sum(i => Math.Max(0, authored[i] - minimum[i]));
                double taken = Math.Min(slack, needed - remaining);
                if (taken > 0)
                {
                    for (int i = 0; i < columns; i++)
                    {
                        if (authored[i] > 0)
                            authored[i] -= Math.Max(0, authored[i] - minimum[i]) * taken / slack;
                    }
                    remaining += taken;
                }
            }

            // Open columns whose minimum exceeds an equal share are fixed at their minimum and the
            // share is recomputed until no column is too wide. In the first example: share 100,
            // column 1 (120) is fixed, then column 2 gets 200 - 120 = 80.
            var wide = new HashSet<int>();
            while (true)
            {
                int rest = open.Count - wide.Count;
                double each = rest > 0 ? (remaining - wide.Sum(i => minimum[i])) / rest : 0;
                var tooWide = open.Where(i => !wide.Contains(i) && minimum[i] > each).ToList();
                if (tooWide.Count == 0 || rest == 0)
                {
                    foreach (int i in open)
                        widths[i] = wide.Contains(i) ? minimum[i] : Math.Max(0, each);
                    break;
                }
                wide.UnionWith(tooWide);
            }
        }

        // Authored widths are used as they stand after any shrinking above.
        for (int i = 0; i < columns; i++)
        {
            if (authored[i] > 0) widths[i] = authored[i];
        }

        // When the widths exceed the table width, all are scaled by the same factor. Example: 500
        // in a table of 400 scales each by 0.8.
        double sum = widths.Sum();
        if (sum > totalWidth && sum > 0)
        {
            double scale = totalWidth / sum;
            for (int i = 0; i < columns; i++)
                widths[i] *= scale;
        }
        // Scaling may push columns below their minimum, which the next step evens out.
        RaiseToMinContent(widths, minimum);
        return widths.ToList();
    }

    /// <summary>
    /// Moves width from columns above their minimum to columns below it while keeping the total.
    /// Example: widths 30 and 170 with minimums 60 and 50: deficit 30, surplus 120, so column 0
    /// rises fully to 60 and column 1 gives up a quarter of its 120 surplus and ends at 140.
    /// </summary>
    private static void RaiseToMinContent(double[] widths, double[] minimum)
    {
        double deficit = 0;
        double surplus = 0;
        for (int i = 0; i < widths.Length; i++)
        {
            deficit += Math.Max(0, minimum[i] - widths[i]);
            surplus += Math.Max(0, widths[i] - minimum[i]);
        }
        // Nothing changes when the deficit is negligible or no column has width to spare.
        if (deficit <= 0.01 || surplus <= 0) return;

        // When the surplus is smaller than the deficit, columns below their minimum get only part
        // of the way. Example: widths 30 and 60, minimums 80 and 50: deficit 50, surplus 10,
        // column 0 rises by a fifth to 40, column 1 drops to 50.
        double raise = Math.Min(1, surplus / deficit);
        double lower = Math.Min(surplus, deficit) / surplus;
        for (int i = 0; i < widths.Length; i++)
        {
            widths[i] = widths[i] < minimum[i]
                ? widths[i] + (minimum[i] - widths[i]) * raise
                : widths[i] - (widths[i] - minimum[i]) * lower;
        }
    }

    /// <summary>Die Mindestbreite je Spalte: das breiteste nicht umbrechbare Wort samt Zellinnenabstand.</summary>
    private double[] MinContentWidths(List<List<TableCellInfo>> rows, int columns)
    {
        double[] widths = new double[columns];
        // The padding of a default table cell, counted on both sides, is added to each word width.
        double padding = 2 * new TableCell(Array.Empty<LayoutObject>()).Padding;
        foreach (var row in rows)
        {
            int col = 0;
            foreach (var cell in row)
            {
                if (col >= columns) break;
                if (cell.ColumnSpan == 1 && cell.Text.Length > 0)
                {
                    var style = ToTextStyle(cell.Style);
                    // Only single-column cells count; each piece between the separators is
                    // measured as a word that cannot break, and the widest one per column wins.
                    foreach (string word in cell.Text.Split(MinContentSeparators, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Measured with the document's font library, so the font of a cell style
                        // resolves as it will when drawn.
                        double width = TextSatz.Breite(style, word, _document._fontLibrary) + padding;
                        if (double.IsFinite(width) && width > widths[col])
                            widths[col] = width;
                    }
                }
                col += cell.ColumnSpan;
            }
        }
        return widths;
    }

    private List<List<TableCellInfo>> CollectRows(HtmlNode table, HtmlComputedStyle style, out int headRows)
    {
        var rows = new List<List<TableCellInfo>>();
        headRows = 0;
        // Header rows are counted only while every kept row so far came from a thead; the first
        // row from elsewhere ends the header for good.
        bool inHead = true;
        foreach (var tr in table.Descendants())
        {
            // Descendants include rows of nested tables; BelongsToTable keeps only rows whose
            // nearest table ancestor is this one.
            if (tr.Kind != HtmlNodeKind.Element || tr.Name != "tr" || !BelongsToTable(tr, table)) continue;
            var rowStyle = _styles.Resolve(tr, style);
            if (rowStyle.Hidden) continue;

            // The row number used in findings counts the kept rows, starting at 1.
            int rowNumber = rows.Count + 1;
            var cells = new List<TableCellInfo>();
            foreach (var td in tr.Children)
            {
                if (td.Kind != HtmlNodeKind.Element || td.Name is not ("td" or "th")) continue;
                var cellStyle = _styles.Resolve(td, rowStyle);
                if (cellStyle.Hidden) continue;
                ReportFlattenedEmphasis(td, $"Tabellenzeile {rowNumber}, Zelle {cells.Count + 1}");
                cells.Add(new TableCellInfo(
                    PrepareText(TextMitUmbruechen(td), cellStyle.PreserveWhitespace),
                    cellStyle,
                    ParseSpan(td.Attribute("colspan")),
                    ParseSpan(td.Attribute("rowspan")),
                    td.Name == "th",
                    TableWidthOf(td, cellStyle.Box)));
            }
            // A row without visible td or th is dropped and does not affect header counting.
            if (cells.Count == 0) continue;

            if (inHead && tr.Parent?.Name == "thead") headRows++;
            else inHead = false;
            rows.Add(cells);
        }
        return rows;
    }

    /// <summary>
    /// True when the first table element above the row is the given table.
    /// </summary>
    private static bool BelongsToTable(HtmlNode row, HtmlNode table)
    {
        var parent = row.Parent;
        while (parent != null && parent.Name != "table")
            parent = parent.Parent;
        return ReferenceEquals(parent, table);
    }

    /// <summary>
    /// Parsed with the current culture; a missing or invalid value gives 1 and others are clamped
    /// to 1 to 32. Example: "0" gives 1, "50" gives 32.
    /// </summary>
    private static int ParseSpan(string? value) =>
        int.TryParse(value, out int span) ? Math.Clamp(span, 1, 32) : 1;

    private TableFrame HorizontalRule()
    {
        // One empty cell across the reference width, with no borders except a 0.5pt solid top
        // line.
        var rule = new TableFrame([_styles.ReferenceWidth])
        {
            BorderWidth = 0,
            OuterTop = new TableLineStyle(0.5, null, TableLineDash.Solid),
        };
        rule.AddRow(new[] { TableCell.Empty() });
        return rule;
    }

    // --- Bilder, SVG, Formeln ----------------------------------------------

    private void ConvertImage(HtmlNode image, string? linkUrl, HtmlComputedStyle? style = null, BoxFrame? into = null)
    {
        // Reads the image bytes from a data URI or through the resource resolver; failures are
        // reported and write nothing.
        string? src = image.Attribute("src");
        string? alt = image.Attribute("alt");
        byte[] bytes;
        if (HtmlDataUri.IsDataUri(src))
        {
            if (!HtmlDataUri.TryDecode(src, out bytes))
            {
                _findings.Add(HtmlFindingSeverity.Warning, "HTML_IMAGE_UNSUPPORTED", "Eine data:-URI in einem <img> liess sich nicht dekodieren.", null);
                return;
            }
        }
        else
        {
            var status = _resources.TryRead(src, out bytes);
            if (status != HtmlResourceStatus.Ok)
            {
                ReportResource(status, src, "Ein Bild");
                return;
            }
        }

        // An attribute width counts in CSS pixels, so width="200" gives 150pt; without one, or
        // when larger, the reference width is used.
        double width = Math.Min(_styles.ReferenceWidth, ParseAttributeLength(image, "width") ?? _styles.ReferenceWidth);
        // Without a height attribute the height follows the image's aspect ratio, or 1:1 when its
        // size is unknown.
        double height = ParseAttributeLength(image, "height") ?? 0;
        try
        {
            // SVG takes priority over raster decoding whenever the first bytes contain an svg tag.
            if (LooksLikeSvg(bytes))
            {
                var svg = new SvgFrame(bytes, null);
                double ratio = svg.SourceHeight > 0 && svg.SourceWidth > 0 ? svg.SourceHeight / svg.SourceWidth : 1;
                if (into != null)
                {
                    svg.FrameSize = new Size(width, height > 0 ? height : width * ratio);
                    svg.StructureRole = StructureTag.Figure;
                    svg.StructureAltText = alt;
                    into.Add(svg);
                }
                else
                {
                    FlowDocumentFachrahmen.Svg(_document, bytes, width, height > 0 ? height : width * ratio, null, alt);
                }
            }
            else
            {
                // CSS filters are applied to raster images only.
                if (style?.Filter is { Count: > 0 } filter)
                    bytes = ImageColorFilter.Apply(bytes, filter);
                var probe = new ImageFrame(bytes, ImageFit.Contain);
                double ratio = probe.PixelWidth > 0 ? (double)probe.PixelHeight / probe.PixelWidth : 1;
                // object-fit matters only when a height is given; otherwise the frame already has
                // the image's proportions and contain is used.
                ImageFit fit = height > 0 ? style?.ObjectFit ?? ImageFit.Contain : ImageFit.Contain;
                // With a target box the frame is added to it; otherwise the image goes into the
                // document flow.
                if (into != null)
                {
                    into.Add(new ImageFrame(bytes, fit)
                    {
                        FrameSize = new Size(width, height > 0 ? height : width * ratio),
                        StructureRole = StructureTag.Figure,
                        StructureAltText = alt,
                    });
                }
                else
                {
                    _document.Image(bytes, width, height > 0 ? height : width * ratio, fit, alt, null);
                }
            }
        }
        catch (InvalidDataException)
        {
            _findings.AddResource(HtmlResourceKind.Image, src, HtmlMissingReason.UnsupportedFormat);
            _findings.Add(HtmlFindingSeverity.Missing, "HTML_IMAGE_UNSUPPORTED",
                "Das Bild '" + src + "' liegt in einem Format vor, das diese Bibliothek nicht liest (gelesen werden JPEG, PNG, TIFF und SVG). Es fehlt im PDF.", null);
            return;
        }
        catch (NotSupportedException)
        {
            _findings.AddResource(HtmlResourceKind.Image, src, HtmlMissingReason.UnsupportedFormat);
            _findings.Add(HtmlFindingSeverity.Missing, "HTML_IMAGE_UNSUPPORTED",
                "Das Bild '" + src + "' benutzt eine Spielart, die diese Bibliothek nicht umsetzt. Es fehlt im PDF.", null);
            return;
        }

        // Links and opacity apply only to images written into the flow; inside a box the caller
        // applies them to the box.
        if (into == null)
            ApplyAnchorAndLink(image, linkUrl);
    }

    private void ConvertMathMl(HtmlNode node)
    {
        // Without a usable math font the formula is skipped with a finding, before any translation
        // is tried.
        if (_options.MathFont is not { } font || font.Length == 0 || !MathFormula.IsUsableMathFont(font))
        {
            _findings.Add(HtmlFindingSeverity.Missing, "HTML_INLINE_MATH_SKIPPED",
                "Ein <math> (MathML) wurde nicht gesetzt: es ist keine brauchbare Mathe-Schrift angegeben (HtmlConversionOptions.MathFont). Es fehlt im PDF.", null);
            return;
        }

        // The MathML is translated to LaTeX and set as a left-aligned formula at 11pt; pending
        // text is flushed only when there is something to set.
        string latex = MathMlToLatex.Translate(node);
        if (string.IsNullOrWhiteSpace(latex))
        {
            _findings.Add(HtmlFindingSeverity.Missing, "HTML_INLINE_MATH_SKIPPED",
                "Ein <math> liess sich nicht in eine setzbare Formel uebersetzen und fehlt im PDF.", null);
            return;
        }

        Flush();
        FlowDocumentFormel.Formula(_document, latex, new FormulaOptions(font, 11, false, null), TextAlignment.Left);
    }

    /// <summary>
    /// Checks only the first 512 bytes, decoded as UTF-8, for "&lt;svg" in any case.
    /// </summary>
    private static bool LooksLikeSvg(byte[] bytes) =>
        Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 512)).Contains("<svg", StringComparison.OrdinalIgnoreCase);

    private void ConvertInlineSvg(HtmlNode node)
    {
        // The inline svg element is serialized back to markup and read as an SVG document.
        byte[] bytes = Encoding.UTF8.GetBytes(HtmlSvgSerializer.Serialize(node));
        try
        {
            var svg = new SvgFrame(bytes, null);
            // The width comes from the width attribute, else the SVG's own width, else the
            // reference width, and is capped at the reference width; the height from the height
            // attribute or the aspect ratio.
            double natural = svg.SourceWidth > 0 ? svg.SourceWidth : _styles.ReferenceWidth;
            double width = Math.Min(_styles.ReferenceWidth, ParseAttributeLength(node, "width") ?? natural);
            double ratio = svg.SourceHeight > 0 && svg.SourceWidth > 0 ? svg.SourceHeight / svg.SourceWidth : 1;
            double height = ParseAttributeLength(node, "height") ?? width * ratio;
            Flush();
            FlowDocumentFachrahmen.Svg(_document, bytes, width, height, null, node.Attribute("aria-label"));
        }
        catch (InvalidDataException)
        {
            _findings.Add(HtmlFindingSeverity.Missing, "HTML_INLINE_SVG_SKIPPED",
                "Ein eingebettetes <svg> liess sich nicht als gueltiges SVG lesen und fehlt im PDF.", null);
        }
        catch (NotSupportedException)
        {
            _findings.Add(HtmlFindingSeverity.Missing, "HTML_INLINE_SVG_SKIPPED",
                "Ein eingebettetes <svg> benutzt eine Spielart, die diese Bibliothek nicht umsetzt, und fehlt im PDF.", null);
        }
    }

    /// <summary>Liest eine Längenangabe aus einem Attribut; reine Zahlen sind CSS-Pixel (0,75 pt).</summary>
    private double? ParseAttributeLength(HtmlNode node, string attribute)
    {
        string? value = node.Attribute(attribute);
        if (string.IsNullOrWhiteSpace(value)) return null;

        // The context passes the body font size and the reference width for relative units.
        var context = new CssLengthContext(_options.Style.BodySize, _options.Style.BodySize, _styles.ReferenceWidth, 0, 0);
        // A bare positive number is read as CSS pixels at 0.75pt each. Example: "120" gives 90pt.
        if (CssLength.TryParseNumber(value, out double pixels) && pixels > 0)
            return pixels * 0.75;

        double length = 0;
        // Other values are parsed as CSS lengths; unparsable, zero or negative values give null.
        if (!CssLength.TryParse(value, ref context, out length) || !(length > 0)) return null;
        return length;
    }

    // --- Verweise, Deckkraft, Ressourcen -----------------------------------

    private string? ResolveLinkTarget(HtmlNode anchor)
    {
        // Fragment-only targets and blank hrefs produce no link; the target is trimmed.
        string? href = anchor.Attribute("href");
        if (string.IsNullOrWhiteSpace(href) || href.StartsWith('#')) return null;
        return href.Trim();
    }

    /// <summary>
    /// The node's own href wins over the inherited link. It is called right after an item is
    /// written, since the link and opacity are passed to the document at that point.
    /// </summary>
    private void ApplyAnchorAndLink(HtmlNode node, string? linkUrl, HtmlComputedStyle? style = null)
    {
        string? link = ResolveLinkTarget(node) ?? linkUrl;
        if (link != null) _document.Link(link);
        ApplyBlockOpacity(style);
    }

    /// <summary>
    /// Opacity is passed only below 1; a blend mode only when one is set.
    /// </summary>
    private void ApplyBlockOpacity(HtmlComputedStyle? style)
    {
        if (style != null && style.Opacity < 1) _document.Opacity(style.Opacity);
        if (style?.BlendMode != null) _document.BlendMode(style.BlendMode);
    }

    private void ReportResource(HtmlResourceStatus status, string? reference, string what, HtmlResourceKind kind = HtmlResourceKind.Image)
    {
        // Each failure is recorded as a missing resource with its reason and also as a finding
        // whose code depends on the status; any other status counts as not found.
        _findings.AddResource(kind, reference, status switch
        {
            HtmlResourceStatus.Remote => HtmlMissingReason.Remote,
            HtmlResourceStatus.Outside => HtmlMissingReason.OutsideDocument,
            HtmlResourceStatus.TooLarge => HtmlMissingReason.TooLarge,
            _ => HtmlMissingReason.NotFound,
        });

        switch (status)
        {
            case HtmlResourceStatus.Remote:
                _findings.Add(HtmlFindingSeverity.Missing, "HTML_RESOURCE_REMOTE",
                    what + " liegt unter einer URL ('" + reference + "'). Diese Umsetzung geht nie ins Netz; die Ressource fehlt im PDF.", null);
                return;
            case HtmlResourceStatus.Outside:
                _findings.Add(HtmlFindingSeverity.Missing, "HTML_RESOURCE_OUTSIDE_DOCUMENT",
                    what + " verweist mit '" + reference + "' aus dem Dokumentverzeichnis heraus. Aus Sicherheitsgruenden wird ausserhalb davon nichts gelesen; die Ressource fehlt im PDF.", null);
                return;
            case HtmlResourceStatus.TooLarge:
                _findings.Add(HtmlFindingSeverity.Missing, "HTML_RESOURCE_MISSING",
                    what + " ('" + reference + "') ueberschreitet die Groessengrenze und wurde nicht gelesen.", null);
                return;
            default:
                _findings.Add(HtmlFindingSeverity.Missing, "HTML_RESOURCE_MISSING",
                    what + " ('" + reference + "') wurde im Dokumentverzeichnis nicht gefunden und fehlt im PDF.", null);
                return;
        }
    }

    // --- Textstil ----------------------------------------------------------

    private string? CharacterStyleNameFor(HtmlComputedStyle style)
    {
        // Picks a character style in the order code, strong, em, using the first one the catalog
        // defines for an active property. Example: bold monospace text uses code when it exists.
        var catalog = _options.Styles;
        if (catalog == null) return null;
        foreach (var (active, name) in new[] { (style.Monospace, "code"), (style.Bold, "strong"), (style.Italic, "em") })
        {
            if (active && catalog.GetCharacterStyle(name) != null) return name;
        }
        return null;
    }

    /// <summary>Der Textstil, über die Formatvorlagen aufgelöst, sofern eine passt.</summary>
    private TextStyle ToTextStyle(HtmlComputedStyle style, string? paragraphStyleName)
    {
        // Without a catalog, or when neither the paragraph style nor a character style exists in
        // it, the style is built directly from CSS.
        var catalog = _options.Styles;
        if (catalog == null) return ToTextStyle(style);

        string? characterStyle = CharacterStyleNameFor(style);
        if (catalog.GetParagraphStyle(paragraphStyleName ?? string.Empty) == null && characterStyle == null)
            return ToTextStyle(style);

        // The catalog combines paragraph style, character style and the element's explicit
        // deviations; each resolution adds a report.
        var resolved = catalog.Resolve(paragraphStyleName, characterStyle, DeviationOf(style));
        _styleReports.Add(resolved.Report);
        return resolved.Style;
    }

    /// <summary>Die ausdrücklich gesetzten Abweichungen eines Elements von seiner Formatvorlage.</summary>
    private static StyleOverride DeviationOf(HtmlComputedStyle style)
    {
        // Alignment counts as a deviation only for left, center, right and justify; any other
        // value leaves it unset.
        StyleValue<TextAlignment> alignment;
        switch (style.Align)
        {
            case HtmlTextAlign.Center:
                alignment = TextAlignment.Center;
                break;
            case HtmlTextAlign.Right:
                alignment = TextAlignment.Right;
                break;
            case HtmlTextAlign.Justify:
                alignment = TextAlignment.Justify;
                break;
            case HtmlTextAlign.Left:
                alignment = TextAlignment.Left;
                break;
            default:
                alignment = StyleValue<TextAlignment>.Unset;
                break;
        }

        // Only explicit font size, colour, alignment and a positive line height deviate; all other
        // properties stay unset so the catalog values apply.
        return new StyleOverride
        {
            FontSize = style.FontSizeIsExplicit ? StyleValue<double>.Set(style.FontSize) : StyleValue<double>.Unset,
            Color = style.Color != null
                ? StyleValue<IReadOnlyList<double>>.Set(style.Color)
                : StyleValue<IReadOnlyList<double>>.Unset,
            Alignment = alignment,
            LineHeight = style.LineHeight > 0 ? StyleValue<double>.Set(style.LineHeight) : StyleValue<double>.Unset,
            Font = default, EmbeddedFont = default, FontName = default, Rise = default, RenderMode = default, HorizontalScaling = default, Casing = default, SmallCapsScale = default, Tracking = default, Underline = default, OpenTypeFeatures = default,
        };
    }

    /// <summary>
    /// Builds a text style from CSS alone. An unknown font family is reported first (once per
    /// family).
    /// </summary>
    private TextStyle ToTextStyle(HtmlComputedStyle style)
    {
        NoteFontSubstitution(style);
        // Monospace maps to Courier variants and bold or italic to Helvetica variants; only plain
        // text uses the configured body font. The family name is passed only when it is an
        // embedded font.
        StandardFont font = (style.Monospace, style.Bold, style.Italic) switch
        {
            (true, true, true) => StandardFont.CourierBoldOblique,
            (true, true, false) => StandardFont.CourierBold,
            (true, false, true) => StandardFont.CourierOblique,
            (true, false, false) => StandardFont.Courier,
            (false, true, true) => StandardFont.HelveticaBoldOblique,
            (false, true, false) => StandardFont.HelveticaBold,
            (false, false, true) => StandardFont.HelveticaOblique,
            _ => _options.Style.BodyFont,
        };
        TextAlignment alignment = style.Align switch
        {
            HtmlTextAlign.Center => TextAlignment.Center,
            HtmlTextAlign.Right => TextAlignment.Right,
            HtmlTextAlign.Justify => TextAlignment.Justify,
            _ => TextAlignment.Left,
        };

        // Text shadow, letter and word spacing, rise and decoration are copied as they are.
        return new TextStyle(font, style.FontSize, style.Color, alignment, style.LineHeight, 0, null,
            UsesCustomFont(style) ? style.FontFamily : null)
        {
            Underline = style.Underline,
            LineThrough = style.LineThrough,
            CharacterSpacing = style.LetterSpacing,
            WordSpacing = style.WordSpacing,
            NoWrap = style.NoWrap,
            TextIndent = style.TextIndent,
            Rise = style.Rise,
            TextShadowColor = style.TextShadowColor,
            TextShadowOffsetX = style.TextShadowOffsetX,
            TextShadowOffsetY = style.TextShadowOffsetY,
        };
    }

    /// <summary>
    /// True only for family names contained in the embedded family set; null gives false.
    /// </summary>
    private bool UsesCustomFont(HtmlComputedStyle style)
    {
        string? family = style.FontFamily;
        return family != null && _customFamilies.Contains(family);
    }

    /// <summary>Meldet je Familie einmal, dass eine unbekannte Schrift durch die Grundschrift ersetzt wird.</summary>
    private void NoteFontSubstitution(HtmlComputedStyle style)
    {
        // No finding for embedded families, generic or standard names, or a family already
        // reported.
        string? family = style.FontFamily;
        if (family == null || _customFamilies.Contains(family) || BuiltInFontFamilies.Contains(family)
            || !_notedSubstitutedFamilies.Add(family))
            return;

        _findings.Add(HtmlFindingSeverity.Warning, "HTML_FONT_SUBSTITUTED",
            "Die Schriftfamilie »" + family + "« ist weder eingebettet noch eine Standardschrift; der Text wird in der Grundschrift gesetzt. "
            + "Lege die Schrift bei (HtmlConversionOptions.Fonts oder @font-face).", null);
        _findings.AddResource(HtmlResourceKind.Font, family, HtmlMissingReason.NotFound);
    }

    // --- Textaufbereitung --------------------------------------------------

    /// <summary>Ersetzt Zeichen, die WinAnsi nicht kennt, und meldet sie.</summary>
    private string MakeRepresentable(string text)
    {
        // Text that WinAnsi can represent is returned unchanged; otherwise every other character
        // except tab and line feed becomes a no-break space and one finding reports the count.
        if (WinAnsiEncoding.IsRepresentable(text)) return text;

        var builder = new StringBuilder(text.Length);
        int replaced = 0;
        byte encoded = 0;
        foreach (char c in text)
        {
            if (c is '\t' or '\n' || WinAnsiEncoding.TryEncode(c, out encoded))
            {
                builder.Append(c);
            }
            else
            {
                replaced++;
                builder.Append('\u00A0');
            }
        }
        _findings.Add(HtmlFindingSeverity.Warning, "HTML_CHARACTER_UNREPRESENTABLE",
            $"{replaced} Zeichen lassen sich mit den 14 Standardschriften nicht darstellen (diese "
            + "koennen nur WinAnsi) und wurden durch ein Leerzeichen ersetzt. Fuer echtes Unicode braucht es eine eingebettete Schrift.", null);
        return builder.ToString();
    }

    /// <summary>
    /// Normalizes whitespace first and then replaces non-WinAnsi characters unless sanitize is
    /// false.
    /// </summary>
    private string PrepareText(string text, bool preserve, bool sanitize = true)
    {
        string normalized = NormalizeText(text, preserve);
        return sanitize ? MakeRepresentable(normalized) : normalized;
    }

    /// <summary>Der Text eines Teilbaums; <c>br</c> wird zum Zeilenumbruch, unsichtbare Elemente fallen weg.</summary>
    private static string TextMitUmbruechen(HtmlNode node)
    {
        // Text nodes add their text, br adds the Umbruch marker, and comments and elements for
        // which HtmlTags.IsInvisible is true are skipped with their subtree.
        void Sammle(HtmlNode current, StringBuilder builder)
        {
            if (current.Kind == HtmlNodeKind.Text)
            {
                builder.Append(current.Text);
                return;
            }
            if (current.Kind == HtmlNodeKind.Comment || HtmlTags.IsInvisible(current.Name)) return;
            if (current.Kind == HtmlNodeKind.Element && current.Name == "br")
            {
                builder.Append(Umbruch);
                return;
            }
            foreach (var child in current.Children)
                Sammle(child, builder);
        }

        var result = new StringBuilder();
        Sammle(node, result);
        return result.ToString();
    }

    /// <summary>Fasst Leerraum nach CSS zusammen; Umbrüche aus <c>br</c> bleiben als Zeilenvorschub erhalten.</summary>
    private static string NormalizeText(string text, bool preserve)
    {
        // With preserved whitespace the text stays as it is except that br markers become line
        // feeds and line feeds at both ends are removed.
        if (preserve) return text.Replace(Umbruch, '\n').Trim('\n');

        var builder = new StringBuilder(text.Length);
        bool pendingSpace = false;
        foreach (char c in text)
        {
            if (c == Umbruch)
            {
                if (builder.Length == 0 || builder[builder.Length - 1] == '\n')
                    builder.Append(LeereZeile);
                builder.Append('\n');
                pendingSpace = false;
            }
            else if (c is ' ' or '\t' or '\n' or '\f' or '\r')
            {
                // Whitespace after a line break or at the start is dropped; otherwise it becomes
                // at most one space, written only before the next visible character.
                pendingSpace = builder.Length > 0 && builder[builder.Length - 1] != '\n';
            }
            else
            {
                if (pendingSpace)
                {
                    builder.Append(' ');
                    pendingSpace = false;
                }
                builder.Append(c);
            }
        }
        // A single trailing line feed from a final br is removed.
        if (builder.Length > 0 && builder[builder.Length - 1] == '\n')
            builder.Length--;
        return builder.ToString();
    }

    /// <summary>
    /// Invisible edges give null, which leaves that side of a box or table without a line.
    /// </summary>
    internal static TableLineStyle? ToLineStyle(HtmlBorderEdge edge) =>
        edge.IsVisible ? new TableLineStyle(edge.Width, edge.Color, edge.Dash) : null;

    private static void AddColumnWidths(List<TableLength> into, TableLength width, string? span)
    {
        // Adds the width once per spanned column, but never beyond 32 entries in total.
        for (int i = 0; i < ParseSpan(span) && into.Count < 32; i++)
            into.Add(width);
    }

    /// <summary>Ein gesammelter Inline-Lauf eines Absatzes.</summary>
    /// <param name="Text">Der Text; bei einem eingebetteten Objekt das Objektersatzzeichen.</param>
    /// <param name="Style">Der Stil des Laufs.</param>
    /// <param name="LinkUrl">Das Verweisziel, falls der Lauf in einem Link steht.</param>
    /// <param name="Inline">Ein eingebettetes Objekt (inline-block), sonst <c>null</c>.</param>
    private readonly record struct InlineRun(string Text, HtmlComputedStyle Style, string? LinkUrl, IInlineBox? Inline = null);

    /// <summary>Eine gesammelte Tabellenzelle.</summary>
    /// <param name="Width">Die Breite, die die Zelle verlangt.</param>
    private readonly record struct TableCellInfo(
        string Text,
        HtmlComputedStyle Style,
        int ColumnSpan,
        int RowSpan,
        bool IsHeader,
        TableLength Width);

    /// <summary>Die Breitenangabe einer Zelle oder Spalte — Punkte oder Prozent.</summary>
    /// <param name="Points">Die festen Punkte; <c>0</c>, wenn es keine sind.</param>
    /// <param name="Percent">Der Prozentanteil (<c>0</c>–<c>100</c>); <c>0</c>, wenn es keiner ist.</param>
    private readonly record struct TableLength(double Points, double Percent)
    {
        /// <summary>Gibt es überhaupt eine Breitenangabe?</summary>
        public bool IsSet => Points > 0 || Percent > 0;

        /// <summary>Die Punkte der Angabe bei der Tabellenbreite.</summary>
        public double Resolve(double tableWidth) =>
            Percent > 0 ? tableWidth * Percent / 100.0 : Points;
    }
}
