using AlnoTo.Grafik;
using AlnoTo.Fonts;
using System.Globalization;
using AlnoTo.Text.Hyphenation;

namespace AlnoTo.Layout;

// ══════════════════════════════════════════════════════════════════
// Dokument und Seiten
// ══════════════════════════════════════════════════════════════════

/// <summary>
/// The laid-out document: pages carrying positioned objects, plus inline-flow
/// containers.
/// </summary>
public sealed partial class LayoutDocument
{
    /// <summary>
    /// Counts every page, fixed and flow, as checked when a flow page is created.
    /// </summary>
    private const int MAX_PAGES = 10000;
    private const int MAX_TREE_DEPTH = 64;
    /// <summary>
    /// Points added to a balanced column height so the content split doesn't spill into one more
    /// column.
    /// </summary>
    private const double BALANCE_SLACK = 12d;
    private const int MAX_MASTER_CHAIN = 64;
    /// <summary>
    /// Tolerance in points for fit and overflow comparisons.
    /// </summary>
    private const double EPSILON = 0.001;
    private const int MAX_CROSS_REFERENCE_PASSES = 3;
    private const int MAX_NACHLAUF_SIEHE = 64;

    /// <summary>
    /// The character→position map of the last layout run (selection, copy).
    /// </summary>
    public FlowTextMap? LastTextMap { get; private set; }

    /// <summary>
    /// The page-number ranges of this document, by physical page index, in
    /// ascending order: each from its start index to the next range's start.
    /// </summary>
    public IReadOnlyList<(int PageIndex, PageLabelStyle Style, string? Prefix, int StartNumber)> PageLabelRanges => _pageLabelRanges;

    /// <summary>Removes all page-number ranges.</summary>
    public void ClearPageLabelRanges() => _pageLabelRanges.Clear();

    /// <summary>The document's pages, in order.</summary>
    public IReadOnlyList<LayoutPage> Pages => _pages;

    /// <summary>Backing list for <see cref="Pages"/>.</summary>
    public readonly List<LayoutPage> _pages = new();

    /// <summary>The reported placements of the last layout.</summary>
    private readonly List<PlacedObject> _placements = new();

    /// <summary>Inline-flow layout regions, in order.</summary>
    public IReadOnlyList<FlowRegion> FlowRegions => _flowRegions;

    /// <summary>Backing list for <see cref="FlowRegions"/>.</summary>
    public readonly List<FlowRegion> _flowRegions = new();

    /// <summary>Backing list for <see cref="PageLabelRanges"/>.</summary>
    public readonly List<(int PageIndex, PageLabelStyle Style, string? Prefix, int StartNumber)> _pageLabelRanges = new();

    /// <summary>Backing collection for <see cref="TextAnnotations"/>.</summary>
    private readonly FlowAnnotations _textAnnotations = new();

    /// <summary>Text annotations of the document's flows.</summary>
    public FlowAnnotations TextAnnotations => _textAnnotations;

    /// <summary>The font library used for the document's text.</summary>
    public FontLibrary Fonts { get; private set; } = new();

    /// <summary>
    /// Style sheets for text frames: a frame naming a style gets that style
    /// resolved from this catalog at layout time.
    /// </summary>
    public StyleCatalog? Styles { get; set; }
    public Hyphenator? Hyphenator { get; set; }
    public string? HyphenationLanguage { get; set; }
    public bool? HyphenationEnabled { get; set; }

    /// <summary>
    /// The document's hyphenation defaults as an inheritance level: explicit
    /// settings on text frames and table cells override it.
    /// </summary>
    public HyphenationSetting HyphenationRoot => new(HyphenationEnabled, HyphenationLanguage);

    /// <summary>Bleed around every page, applied to pages that don't pass their own.</summary>
    public PageBleed DefaultBleed { get; set; } = PageBleed.None;

    /// <summary>
    /// Document-level default tab stop settings, handed to every text frame.
    /// </summary>
    public TabStopSettings? DefaultTabStops { get; set; }

    /// <summary>
    /// Area around the printed content, passed through to the output —
    /// separate from the bleed.
    /// </summary>
    public PageBleed DefaultPasteboard { get; set; } = PageBleed.None;

    /// <summary>
    /// The editor's working margin around each page sheet, in points; 0
    /// switches it off. When positive, page objects lying wholly outside the
    /// sheet are not drawn.
    /// </summary>
    public double EditorPasteboardMargin { get; set; }

    /// <summary>Layout page rotation in degrees when a page sets none (0 = upright).</summary>
    public int DefaultPageRotation { get; set; }

    /// <summary>
    /// Printer's marks (Marken) rendered into the bleed area of each page.
    /// </summary>
    public PrinterMarks? PrinterMarks { get; set; }

    /// <summary>
    /// Die lines (Stanzlinien) of the document.
    /// </summary>
    public IList<DieLineShape> DieLines { get; } = new List<DieLineShape>();

    /// <summary>Document info: title.</summary>
    public string? Title { get; set; }

    /// <summary>Document info: author.</summary>
    public string? Author { get; set; }

    /// <summary>Document info: subject.</summary>
    public string? Subject { get; set; }

    /// <summary>Document info: creating application.</summary>
    public string? Creator { get; set; }

    /// <summary>Document info: keywords.</summary>
    public string? Keywords { get; set; }

    /// <summary>Document info: modified date.</summary>
    public DateTimeOffset? Modified { get; set; }
    public LayoutWatermark? Watermark { get; set; }

    /// <summary>Adds a new named content layer.</summary>
    public PdfLayer AddLayer(string name, bool visible = true)
    {
        // Only an empty name is rejected; duplicate names are not checked.
        if (string.IsNullOrEmpty(name)) throw new ArgumentException(LayoutStrings.LayerNameRequired(), nameof(name));
        var layer = new PdfLayer(name, visible, true);
        _layers.Add(layer);
        return layer;
    }

    /// <summary>
    /// Fonts embedded in the source document: family name → content bytes.
    /// <see cref="RegisterCarriedFonts"/> adds the absent ones to <see cref="Fonts"/>.
    /// </summary>
    public IDictionary<string, ReadOnlyMemory<byte>> EmbeddedFonts { get; } = new Dictionary<string, ReadOnlyMemory<byte>>(StringComparer.Ordinal);

    /// <summary>
    /// The source document's original parts by logical path, for export to carry
    /// unchanged.
    /// </summary>
    public IDictionary<string, ReadOnlyMemory<byte>> OriginalParts { get; } = new Dictionary<string, ReadOnlyMemory<byte>>(StringComparer.Ordinal);

    /// <summary>The format family of the parts kept in <see cref="OriginalParts"/>.</summary>
    public string? OriginalPartsFormat { get; set; }

    /// <summary>
    /// The carried format's theme (PPTX), for export to carry unchanged. Null
    /// when nothing was carried.
    /// </summary>
    public PptxThemeInfo? PptxTheme { get; set; }

    /// <summary>The carried format's sections (PPTX).</summary>
    public IList<PptxSectionInfo> PptxSections { get; } = new List<PptxSectionInfo>();

    /// <summary>
    /// The carried format's slide-layout placeholders (PPTX).
    /// </summary>
    public IList<PptxPlaceholderInfo> PptxLayoutPlaceholders { get; } = new List<PptxPlaceholderInfo>();

    /// <summary>
    /// PPTX slide layouts of the carried format.
    /// </summary>
    public IList<PptxLayoutInfo> PptxLayouts { get; } = new List<PptxLayoutInfo>();

    /// <summary>
    /// The XLSX-specific extras for export to carry unchanged. Null when nothing
    /// was carried.
    /// </summary>
    public XlsxWorkbookInfo? XlsxWorkbook { get; set; }

    /// <summary>
    /// The carried IDML document's resources for export to carry unchanged.
    /// Null when nothing was carried.
    /// </summary>
    public IdmlResourcesInfo? IdmlResources { get; set; }

    /// <summary>Content layers (PDF optional content), in creation order.</summary>
    public IReadOnlyList<PdfLayer> Layers => _layers;

    /// <summary>Backing list for <see cref="Layers"/>.</summary>
    public readonly List<PdfLayer> _layers = new();

    /// <summary>
    /// Looks up a layer by name (the first match; layer names are unique by
    /// convention but the list doesn't enforce it).
    /// </summary>
    public PdfLayer? FindLayer(string name)
        => name == null ? null : _layers.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// Renames a layer and updates every object's association (objects
    /// previously tagged with the old name carry the new one). Returns false
    /// when the layer doesn't exist or the new name is already taken.
    /// </summary>
    public bool RenameLayer(string oldName, string newName)
    {
        // Blank names are rejected. Renaming a layer to its own name is allowed, since it only
        // finds itself.
        if (string.IsNullOrWhiteSpace(newName)) return false;
        var layer = FindLayer(oldName);
        if (layer == null || (FindLayer(newName) != null
            && !string.Equals(oldName, newName, StringComparison.Ordinal))) return false;
        layer.Name = newName;
        // Objects name their layers by string, so every matching tag is rewritten; objects reached
        // by AllObjects are covered.
        foreach (var o in AllObjects())
            for (int i = 0; i < o.LayerNames.Count; i++)
                if (string.Equals(o.LayerNames[i], oldName, StringComparison.Ordinal))
                    o.LayerNames[i] = newName;
        return true;
    }

    /// <summary>
    /// Removes a layer, detaching it from every object (objects tagged with it
    /// stay, minus that tag). Returns false when the layer doesn't exist.
    /// </summary>
    public bool RemoveLayer(string name)
    {
        var layer = FindLayer(name);
        if (layer == null) return false;
        _layers.Remove(layer);
        foreach (var o in AllObjects())
        {
            // Removes every occurrence, since one object may list the same name more than once.
            while (o.LayerNames.Remove(name)) { }
            // Conditional frames hold the layer itself, not its name, so that reference is cleared
            // separately.
            if (o is ConditionalFrame cf && cf.Layer == layer) cf.Layer = null;
        }
        return true;
    }

    /// <summary>
    /// Iterative walk over page objects, master items and flow region objects. Shared objects are
    /// visited once by reference, and children below MAX_TREE_DEPTH are not walked.
    /// </summary>
    private IEnumerable<LayoutObject> AllObjects()
    {
        var stack = new Stack<(LayoutObject o, int depth)>(_pages.SelectMany(p => p.Objects)
            .Concat(_masterPages.SelectMany(m => m.Items).Select(i => i.Object))
            .Concat(_flowRegions.SelectMany(f => f.Objects))
            .Select(o => (o, 0)));
        var seen = new HashSet<LayoutObject>(ReferenceEqualityComparer.Instance);
        while (stack.Count > 0)
        {
            var (o, depth) = stack.Pop();
            if (!seen.Add(o)) continue;
            yield return o;
            if (depth < MAX_TREE_DEPTH) foreach (var c in o.Children) stack.Push((c, depth + 1));
        }
    }

    /// <summary>
    /// Exact layer-visibility and print output rule for one object: it's drawn
    /// in any of its layers that is visible <b>and</b> printable; an object
    /// only in a non-visible layer isn't drawn at all; one with no layers always
    /// outputs.
    /// </summary>
    public (bool Output, PdfLayer? PrintingContentLayer) LayerOutput(LayoutObject obj)
    {
        if (obj.LayerNames.Count == 0) return (true, null);
        // Names with no matching layer are dropped; an object naming only unknown layers outputs
        // like an untagged one.
        var layers = obj.LayerNames.Select(FindLayer).OfType<PdfLayer>().ToList();
        if (layers.Count == 0) return (true, null);
        return (layers.Exists(l => l.Visible && l.Printable), layers.Find(l => l.Visible && l.Printable));
    }

    private void BerechneEbenenWirkung()
    {
        foreach (var o in AllObjects())
            o.LayerSuppressed = !LayerOutput(o).Output;
    }

    /// <summary>
    /// Generate a bookmark tree from the headings collected during layout —
    /// added after the explicit <see cref="Outlines"/>. Off by default.
    /// </summary>
    public bool GenerateOutline { get; set; }

    /// <summary>PDF outline (bookmarks) — title, target page index, point target on that page.</summary>
    public IReadOnlyList<OutlineItem> Outlines => _outlines;
    private readonly List<OutlineItem> _outlines = new();
    public void ClearOutlines() => _outlines.Clear();
    public OutlineItem AddOutline(string title, int pageIndex, double x = 0d, double y = 0d)
    {
        if (string.IsNullOrEmpty(title)) throw new ArgumentException(LayoutStrings.OutlineTitleRequired(), nameof(title));
        // Non-finite coordinates fall back to 0; the page index is stored without a check.
        var item = new OutlineItem(title, pageIndex, double.IsFinite(x) ? x : 0d, double.IsFinite(y) ? y : 0d);
        _outlines.Add(item);
        return item;
    }
    public void AddOutlineRoot(OutlineItem item) => _outlines.Add(item);

    /// <summary>Uses the given font library for the document's text.</summary>
    public LayoutDocument UseFonts(FontLibrary library)
    {
        ArgumentNullException.ThrowIfNull(library, nameof(library));
        Fonts = library;
        return this;
    }

    /// <summary>Enables tagging. <paramref name="language"/> is the natural-language code for <c>/Lang</c> (e.g. <c>"en-US"</c>).</summary>
    public LayoutDocument EnableTagging(string language)
    {
        if (string.IsNullOrEmpty(language)) throw new ArgumentException(LayoutStrings.TaggingLanguageRequired(), nameof(language));
        _taggingLanguage = language;
        return this;
    }
    /// <summary>The tagging language (BCP 47) or null.</summary>
    public string? TaggingLanguage => _taggingLanguage;
    /// <summary>Stop tagging (back to untagged content).</summary>
    public void DisableTagging() => _taggingLanguage = null;

    /// <summary>The natural language for PDF tagging (if set) — set by <see cref="EnableTagging"/>.</summary>
    public string? _taggingLanguage;

    // ── master pages ──

    /// <summary>
    /// Master pages, in creation order.
    /// </summary>
    public IReadOnlyList<MasterPage> MasterPages => _masterPages;

    /// <summary>Backing list for <see cref="MasterPages"/>.</summary>
    private readonly List<MasterPage> _masterPages = new();

    /// <summary>The master used when a page names none.</summary>
    public string? DefaultMasterPageName { get; set; }
    public IReadOnlyDictionary<string, string>? MasterData { get; set; }

    /// <summary>Document-level text variables substituted into flow text.</summary>
    public IReadOnlyDictionary<string, string>? TextVariables
    {
        get => _textVariables;
        // Only assignment clears the cached transform; changes inside the same collection are not
        // seen until it is assigned again.
        set { _textVariables = value; _textTransformValid = false; }
    }

    /// <summary>Document text conditions — segments whose condition is hidden are removed (names case-insensitive).</summary>
    public IReadOnlyList<TextCondition>? TextConditions
    {
        get => _textConditions;
        set { _textConditions = value; _textTransformValid = false; }
    }

    private IReadOnlyDictionary<string, string>? _textVariables;
    private IReadOnlyList<TextCondition>? _textConditions;
    private Func<string, string>? _textTransform;
    private bool _textTransformValid;

    /// <summary>
    /// Document text transform for conditions and variables, built once and
    /// reused until either of them is replaced. Null when both are empty.
    /// </summary>
    public Func<string, string>? TextTransform
    {
        get
        {
            // The valid flag is separate from the value, so a null result is cached as well.
            if (_textTransformValid) return _textTransform;
            _textTransform = BuildTextTransform();
            _textTransformValid = true;
            return _textTransform;
        }
    }

    /// <summary>
    /// Wendet bedingten Text und Textvariablen an — wie der TextTransform des
    /// Dokuments.
    /// </summary>
    private Func<string, string>? BuildTextTransform()
    {
        Dictionary<string, bool>? hidden = null;
        if (_textConditions != null && _textConditions.Count > 0)
        {
            hidden = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in _textConditions)
            {
                var nm = c?.Name;
                // Null entries and names are skipped, and a later condition of the same name,
                // ignoring case, wins.
                if (nm != null) hidden[nm] = c!.Visible;
            }
        }
        // The copy ignores key case; two keys differing only in case make the copy throw
        // ArgumentException.
        var variables = _textVariables != null && _textVariables.Count > 0 ? new Dictionary<string, string>(_textVariables, StringComparer.OrdinalIgnoreCase) : null;
        if (hidden == null && variables == null) return null;
        string Transform(string s)
        {
            var r = s;
            // Conditions are applied before variables, so text inserted by a variable is not
            // subject to conditions.
            if (hidden != null) r = ConditionalText.Apply(r, hidden);
            if (variables != null) r = AlnoTo.Layout.TextVariables.Substitute(r, variables);
            return r;
        }
        return Transform;
    }

    /// <summary>Adds a master page of the given size.</summary>
    public MasterPage AddMasterPage(string name, PageSize size) => CreateMasterPage(name, size, false);

    /// <summary>Master spread.</summary>
    public MasterPage AddMasterSpread(string name, PageSize size) => CreateMasterPage(name, size, true);
    private MasterPage CreateMasterPage(string name, PageSize size, bool spread)
    {
        if (string.IsNullOrEmpty(name)) throw new ArgumentException(LayoutStrings.MasterNameRequired(), nameof(name));
        var master = new MasterPage(name, size, spread);
        AttachMasterPage(master);
        return master;
    }

    /// <summary>Adds an already constructed master page (e.g. one from PowerPoint slide layouts).</summary>
    public void AttachMasterPage(MasterPage master)
    {
        // Master names are unique, compared case-sensitively.
        if (_masterPages.Exists(bn => string.Equals(bn.Name, master.Name, StringComparison.Ordinal)))
            throw new ArgumentException(LayoutStrings.DuplicateMasterPrefix() + master.Name + LayoutStrings.DuplicateMasterSuffix(), nameof(master));
        _masterPages.Add(master);
    }

    /// <summary>The named master page (case-sensitive, first match) or null.</summary>
    public MasterPage? FindMasterPage(string name) => _masterPages.Find(bn => string.Equals(bn.Name, name, StringComparison.Ordinal));

    // ── Masterobjakte

    /// <summary>
    /// The items of the master context: the master chain of <paramref name="name"/>
    /// from root to it, an item of a deeper master overrides one of the same name
    /// (in its position), and at the end there's one item per distinct name, each
    /// with that name's last override. Throws <see cref="InvalidOperationException"/>
    /// when the master doesn't exist or the chain is cyclic.
    /// </summary>
    public IReadOnlyList<MasterPageItem> ResolveMasterItems(string name)
    {
        if (string.IsNullOrEmpty(name)) throw new ArgumentException(LayoutStrings.MasterNameRequired(), nameof(name));
        var chain = BuildMasterChain(name);
        var order = new List<string>();
        var byName = new Dictionary<string, MasterPageItem>(StringComparer.Ordinal);
        // Walks from the root master towards the named one. The root fixes the order, and deeper
        // masters replace items of the same name in place. Example: root A, B and child B', C give
        // A, B', C.
        for (int i = chain.Count - 1; i >= 0; i--)
            foreach (var item in chain[i].Items)
            {
                if (!byName.ContainsKey(item.Name)) order.Add(item.Name);
                byName[item.Name] = item;
            }
        var result = new List<MasterPageItem>(order.Count);
        foreach (var n in order) result.Add(byName[n]);
        return result;
    }

    /// <summary>
    /// The chain of master <paramref name="name"/>: the master itself first,
    /// then its bases. Throws on a cycle, an over-long chain or a missing master.
    /// </summary>
    private List<MasterPage> BuildMasterChain(string name)
    {
        var chain = new List<MasterPage>();
        var seen = new List<string>();
        var visited = new HashSet<string>(StringComparer.Ordinal);
        string? cur = name;
        while (cur != null)
        {
            // The repeated name is listed before the cycle check, so the message shows the full
            // loop.
            seen.Add(cur);
            if (!visited.Add(cur))
                throw new InvalidOperationException(LayoutStrings.MasterChainPrefix() + name + LayoutStrings.MasterChainCycle() + string.Join(LayoutStrings.MasterChainSeparator(), seen) + LayoutStrings.MasterChainCycleSuffix());
            // The length check follows the list, so a chain of more than MAX_MASTER_CHAIN names
            // throws.
            if (seen.Count > MAX_MASTER_CHAIN) throw new InvalidOperationException(LayoutStrings.MasterChainPrefix() + name + LayoutStrings.MasterChainTooLong() + MAX_MASTER_CHAIN + LayoutStrings.MasterChainTooLongSuffix());
            var m = FindMasterPage(cur);
            if (m == null)
            {
                // A missing first master is named itself. Otherwise the message names the master
                // whose base is missing, seen[^2].
                if (chain.Count == 0) throw new InvalidOperationException(LayoutStrings.MissingMasterPrefix() + cur + LayoutStrings.MissingMasterSuffix());
                throw new InvalidOperationException(LayoutStrings.MissingBasePrefix() + seen[seen.Count - 2] + LayoutStrings.MissingBaseMiddle() + cur + LayoutStrings.MissingBaseSuffix());
            }
            chain.Add(m);
            cur = m.BasedOn;
        }
        return chain;
    }

    /// <summary>
    /// The master items for a page: the master's <see cref="ResolveMasterItems"/>,
    /// with the page's overrides' objects (by item name) substituted;
    /// <see cref="LayoutPage.HiddenMasterItems"/> drop the item. Override/hide of
    /// an item name the master doesn't contain → exception.
    /// </summary>
    private List<LayoutObject> ResolveMasterObjects(string name, LayoutPage? page)
    {
        var items = ResolveMasterItems(name);
        var result = new List<LayoutObject>(items.Count);
        foreach (var item in items)
            if (page == null || !page.HiddenMasterItems.Contains(item.Name, StringComparer.Ordinal))
                result.Add(page != null && page.MasterItemOverrides.TryGetValue(item.Name, out var o) ? o : item.Object);
        if (page != null)
        {
            // Override and hide keys are checked against the whole resolved chain, after the
            // result is built.
            foreach (var key in page.MasterItemOverrides.Keys)
                if (!items.Any(i => string.Equals(i.Name, key, StringComparison.Ordinal)))
                    throw new InvalidOperationException(LayoutStrings.UnknownOverridePrefix() + key + LayoutStrings.UnknownOverrideSuffix() + LayoutStrings.InMasterPrefix() + name + LayoutStrings.InMasterSuffix());
            foreach (var key in page.HiddenMasterItems)
                if (!items.Any(i => string.Equals(i.Name, key, StringComparison.Ordinal)))
                    throw new InvalidOperationException(LayoutStrings.UnknownHiddenPrefix() + key + LayoutStrings.UnknownHiddenSuffix() + LayoutStrings.InMasterPrefix() + name + LayoutStrings.InMasterSuffix());
        }
        return result;
    }

    /// <summary>
    /// Resolved placements of a page: one <see cref="PlacedObjectKind.LayoutFrame"/>
    /// entry per placed frame, at concrete (X, Y) and frame size. Empty until the
    /// first <see cref="Durchlaufe"/>; not persistent.
    /// </summary>
    public IReadOnlyList<PlacedObject> PlacementsOfPage(LayoutPage page)
    {
        int index = _pages.IndexOf(page);
        // Indices are creation indices from whichever pass ran last.
        return index < 0 ? Array.Empty<PlacedObject>()
            : _placements.Where(o => o.PageIndex == index && o.Kind == PlacedObjectKind.LayoutFrame).ToList();
    }

    // ── pages

    /// <summary>
    /// Attaches a page: sets <see cref="LayoutPage.Owner"/> and appends it in
    /// document order.
    /// </summary>
    private void AttachPage(LayoutPage page)
    {
        page.Owner = this;
        _pages.Add(page);
    }

    /// <summary>Effective master name of a page: its own, else <see cref="DefaultMasterPageName"/>.</summary>
    private string? EffectiveMasterName(LayoutPage? page) => page?.MasterPageName ?? DefaultMasterPageName;

    /// <summary>
    /// Line numbering state; activated for real layout passes and reset at the
    /// start of each of them. Null draws no numbers.
    /// </summary>
    public LineNumberState? LineNumbers { get; set; }

    /// <summary>Draws the master items of a page (or of a flow page when <paramref name="page"/> is null), with page number and total page count.</summary>
    private void DrawMasterItems(LayoutPage? page, IZeichenflaeche surface, int pageIndex, int total, List<OverflowEntry> overflow, IDokumentAusgabe output, StructureElement? structureRoot, DrawCollectors collectors)
    {
        string? master = EffectiveMasterName(page);
        if (master == null) return;
        MasterPage? located = FindMasterPage(master);
        if (located == null) throw new InvalidOperationException($"Seite {pageIndex}: Masterseiteion {master} ist nicht vorhanden.");
        MasterPage mp = located;
        // Only real pages are checked against the master's kind; flow pages take theirs from the
        // master.
        if (page != null && mp.IsSpread != page.IsSpread)
            throw new InvalidOperationException("Seite " + pageIndex + LayoutStrings.SpreadMismatchMaster() + master + LayoutStrings.SpreadMismatchIntro()
                + LayoutStrings.SpreadMismatchPage() + (page.IsSpread ? LayoutStrings.Spread() : LayoutStrings.SinglePage())
                + LayoutStrings.SpreadMismatchMasterKind() + (mp.IsSpread ? LayoutStrings.Spread() : LayoutStrings.SinglePage())
                + LayoutStrings.SpreadMismatchEnd() + LayoutStrings.SpreadMismatchHint());
        // Flow pages get a context page of the master's size and kind for layout and the off-page
        // test.
        LayoutPage ctx = page ?? new LayoutPage(mp.Size, mp.IsSpread);
        var documentMasterData = MasterData;
        var pageMasterData = page?.MasterData;
        foreach (var template in ResolveMasterObjects(master, page))
        {
            // With no master data at either level the templates are used as they stand.
            var o = documentMasterData == null && pageMasterData == null
                ? template
                : template.ResolveBindings(ResolveBinding);
            // The label follows the settled output position, since PageLabel maps the index first.
            if (o is PageNumberFrame pn) pn.SetPageContext(PageLabel(pageIndex), total);
            PrepareObject(o, Fonts);
            DrawObject(o, ctx, surface, pageIndex, overflow, output, structureRoot, collectors, EditorPasteboardMargin > 0d);
        }
        // Page master data wins over document master data, and an unknown key becomes an empty
        // string.
        string ResolveBinding(string k) => PlaceholderSubstitution.Substitute(k, key =>
        {
            if (pageMasterData != null && pageMasterData.TryGetValue(key, out var pageValue)) return pageValue;
            if (documentMasterData != null && documentMasterData.TryGetValue(key, out var documentValue)) return documentValue;
            return string.Empty;
        });
    }

    private int CountPages(Action<IZeichenflaeche, int, int>? perPageAfterContent)
    {
        // The flag is restored in finally, so a failing pass doesn't leave the document counting.
        _countingPagesOnly = true;
        try
        {
            RunPass(null);
            return _lastPageCount;
        }
        finally { _countingPagesOnly = false; }
    }

    private bool NeedsTotalPageCount()
    {
        // Only master items, page overrides and top-level page objects are checked; when none
        // needs the total, the counting pass is skipped.
        foreach (var master in _masterPages)
            foreach (var item in master.Items)
                if (item.Object is PageNumberFrame { NeedsTotal: true }) return true;
        foreach (var page in _pages)
        {
            foreach (var o in page.MasterItemOverrides.Values)
                if (o is PageNumberFrame { NeedsTotal: true }) return true;
            foreach (var o in page.Objects)
                if (o is PageNumberFrame { NeedsTotal: true }) return true;
        }
        return false;
    }

    /// <summary>Appends a page with the given size and returns it.</summary>
    public LayoutPage AddPage(PageSize size)
    {
        var page = new LayoutPage(size);
        AttachPage(page);
        return page;
    }

    /// <summary>Appends a page with the size of the last page (A4 when there is none).</summary>
    public LayoutPage AddPageBreak() => AddPage(LastPageSize());

    /// <summary>Appends a page at the next page position with the given size.</summary>
    public LayoutPage AddPageBreak(PageSize size) => AddPage(size);

    /// <summary>
    /// A page that lands on a right-hand page position: if the next one is a
    /// left-hand position, a filler page of the same size is inserted right
    /// before. Size as with <see cref="AddPageBreak()"/>.
    /// </summary>
    public LayoutPage AddPageBreakToRightPage() => AddPageOnParity(PageParity.Odd, LastPageSize());

    /// <summary>A page onto a right-hand page position with leading filler page if needed.</summary>
    public LayoutPage AddPageBreakToRightPage(PageSize size) => AddPageOnParity(PageParity.Odd, size);

    /// <summary>
    /// A page that lands on a left-hand page position: if the next one is a
    /// right-hand position, a filler page of the same size is inserted right
    /// before. Size as with <see cref="AddPageBreak()"/>.
    /// </summary>
    public LayoutPage AddPageBreakToLeftPage() => AddPageOnParity(PageParity.Even, LastPageSize());

    /// <summary>A page onto a left-hand page position with a leading filler page in the requested size when needed.</summary>
    public LayoutPage AddPageBreakToLeftPage(PageSize size) => AddPageOnParity(PageParity.Even, size);

    private LayoutPage AddPageOnParity(PageParity parity, PageSize fillerPageSize)
    {
        // The next page's 1-based number is Count + 1, and odd numbers are right-hand pages.
        // Example: 3 pages give page 4, a left-hand page.
        bool rightPosition = (_pages.Count + 1) % 2 == 1;
        bool wantsRight = parity == PageParity.Odd;
        // The filler page gets the same size as the page that follows it.
        if (rightPosition != wantsRight) AddPage(fillerPageSize);
        return AddPage(fillerPageSize);
    }

    private PageSize LastPageSize() => _pages.Count > 0 ? _pages[^1].Size : PageSize.A4;

    /// <summary>
    /// Inserts a new page at the given 0-based position using the provided size.
    /// </summary>
    public LayoutPage InsertPage(int index, PageSize size)
    {
        var page = new LayoutPage(size) { Owner = this };
        // Out-of-range indices are clamped to the ends. Later pages shift by one, while page-label
        // ranges and bookmarks keep their indices.
        _pages.Insert(Math.Clamp(index, 0, _pages.Count), page);
        return page;
    }

    /// <summary>
    /// Removes the page at the given 0-based position. Out-of-range values are ignored.
    /// </summary>
    public void RemovePage(int index)
    {
        if (index >= 0 && index < _pages.Count) _pages.RemoveAt(index);
    }

    /// <summary>
    /// Lays out a cover into an empty document: one page per
    /// <see cref="CoverLayout.PageSizes"/> entry with the cover's
    /// <see cref="CoverLayout.Bleed"/>; the crease lines are added to
    /// <see cref="DieLines"/> and the cover's page labels become page-number ranges.
    /// </summary>
    public IReadOnlyList<LayoutPage> AddCover(CoverLayout cover, DieLine? crease = null)
    {
        ArgumentNullException.ThrowIfNull(cover, nameof(cover));
        // An empty document gives cover pages indices 0 to n−1, matching the indices of the
        // cover's page labels.
        if (_pages.Count > 0) throw new InvalidOperationException(LayoutStrings.CoverNeedsEmptyDocument());
        var pages = new List<LayoutPage>(cover.PageSizes.Count);
        foreach (var size in cover.PageSizes)
        {
            var page = new LayoutPage(size) { Bleed = cover.Bleed };
            AttachPage(page);
            pages.Add(page);
        }
        foreach (var line in cover.CreaseLines(crease)) DieLines.Add(line);
        // Style None gives a label of the text alone. Labels must come in ascending index order,
        // or AddPageLabelRange throws.
        foreach (var (index, text) in cover.PageLabels) AddPageLabelRange(index, PageLabelStyle.None, text);
        return pages;
    }

    /// <summary>Appends a page with an explicit rotation (degrees) and optional per-page bleed/pasteboard overrides.</summary>
    public LayoutPage AddPage(PageSize size, int rotation, PageBleed? bleed = null, PageBleed? pasteboard = null)
    {
        var page = new LayoutPage(size) { Rotation = rotation, Bleed = bleed, Pasteboard = pasteboard };
        AttachPage(page);
        return page;
    }

    /// <summary>Appends a spread page (two page halves).</summary>
    public LayoutPage AddSpread(PageSize size, int rotation = 0, PageBleed? bleed = null, PageBleed? pasteboard = null)
    {
        var page = new LayoutPage(size, isSpread: true) { Rotation = rotation, Bleed = bleed, Pasteboard = pasteboard };
        AttachPage(page);
        return page;
    }

    /// <summary>
    /// Inline-flow layout region: its content flows inside the region and
    /// continues on newly added pages of the region's page size.
    /// </summary>
    public FlowRegion AddFlow(PageSize pageSize, double x, double y, double width, double height)
    {
        var region = new FlowRegion(pageSize, x, y, width, height);
        _flowRegions.Add(region);
        _flow.Add(region);
        return region;
    }

    /// <summary>Removes one inline-flow region — <c>false</c> when it isn't registered.</summary>
    public bool RemoveFlow(FlowRegion region)
    {
        ArgumentNullException.ThrowIfNull(region, nameof(region));
        if (!_flowRegions.Remove(region)) return false;
        _flow.Remove(region);
        return true;
    }

    /// <summary>
    /// Mehrspaltige Blöcke, in Erstellungsreihenfolge.
    /// </summary>
    public IReadOnlyList<MultiColumnRegion> ColumnRegions => _columnRegions;

    /// <summary>Backing list for <see cref="ColumnRegions"/>.</summary>
    public readonly List<MultiColumnRegion> _columnRegions = new();

    /// <summary>The flow containers and page parity breaks, in document order.</summary>
    private readonly List<object> _flow = new();

    /// <summary>
    /// Entfernt einen mehrspaltigen Block — <c>false</c> wenn er nicht registriert
    /// ist.
    /// </summary>
    public bool RemoveColumns(MultiColumnRegion columns)
    {
        ArgumentNullException.ThrowIfNull(columns, nameof(columns));
        if (!_columnRegions.Remove(columns)) return false;
        _flow.Remove(columns);
        return true;
    }

    /// <summary>
    /// Adds a multi-column block whose content runs through its
    /// <paramref name="columnCount"/> columns and continues on new pages;
    /// <see cref="ColumnFill.Balance"/> evens out the column heights when the
    /// content fits on one page.
    /// </summary>
    public MultiColumnRegion AddColumns(PageSize pageSize, double x, double y, double width, double height,
        int columnCount, double gutter = 12, ColumnFill fill = ColumnFill.Balance)
    {
        var region = new MultiColumnRegion(pageSize, x, y, width, height, columnCount, gutter, fill);
        _columnRegions.Add(region);
        _flow.Add(region);
        return region;
    }

    /// <summary>
    /// Die Inhaltsbehälter des Dokuments in Dokumentreihenfolge — einspaltige
    /// (<see cref="FlowRegion"/>) und mehrspaltige (<see cref="MultiColumnRegion"/>).
    /// </summary>
    public IEnumerable<object> FlowContainersInOrder => _flow.Where(c => c is FlowRegion or MultiColumnRegion);

    /// <summary>
    /// Adds a page parity break between flow containers: when the next flow page
    /// would not land on a <paramref name="parity"/> position, an empty
    /// <paramref name="fillerPageSize"/> page is inserted before it.
    /// </summary>
    public void AddPageParityBreak(PageParity parity, PageSize fillerPageSize)
        => _flow.Add(new BreakSpec(parity, fillerPageSize));

    /// <summary>
    /// Every page index ≥ <paramref name="startPageIndex"/> (and before the next
    /// range) counts up from <paramref name="startNumber"/> in the given style
    /// (optionally prefixed). Ranges must be added in ascending index order;
    /// otherwise <see cref="ArgumentException"/> is thrown.
    /// </summary>
    public LayoutDocument AddPageLabelRange(int startPageIndex, PageLabelStyle style, string? prefix = null, int startNumber = 1)
    {
        if (startPageIndex < 0) throw new ArgumentException(LayoutStrings.StartPageIndexNegative(), nameof(startPageIndex));
        if (startNumber < 1) throw new ArgumentException(LayoutStrings.StartNumberTooSmall(), nameof(startNumber));
        // Starts must strictly increase; a second range at the same index is rejected.
        if (_pageLabelRanges.Count > 0 && startPageIndex <= _pageLabelRanges[^1].PageIndex)
            throw new ArgumentException($"Seitenzahl-Bereich ab Index {startPageIndex} liegt vor dem vorhandenen Bereich ab {_pageLabelRanges[^1].PageIndex} — in aufsteigender Reihenfolge hinzufügen.", nameof(startPageIndex));
        _pageLabelRanges.Add((startPageIndex, style, prefix, startNumber));
        return this;
    }

    /// <summary>
    /// Index of the page-number range (0 = the first) in which the given page index falls, or
    /// -1 when there are no ranges or the page lies before the first range start.
    /// </summary>
    public int PageLabelRangeOrdinal(int pageIndex)
    {
        int ordinal = -1;
        // The scan depends on ascending starts and stops at the first start beyond the page.
        for (int i = 0; i < _pageLabelRanges.Count && _pageLabelRanges[i].PageIndex <= pageIndex; i++)
            ordinal = i;
        return ordinal;
    }

    /// <summary>
    /// Page number of the page with the given index: <see cref="PageLabelRanges"/>
    /// rule when a range covers it (its style/prefix applied to start number +
    /// offset), otherwise plain <c>pageIndex + 1</c>.
    /// </summary>
    public string PageLabel(int pageIndex)
    {
        // Ranges apply to output positions. Example: ranges (0, lower Roman, 1) and (4, decimal,
        // 1) give index 2 "iii" and index 5 "2".
        pageIndex = PositionOf(pageIndex);
        int ordinal = PageLabelRangeOrdinal(pageIndex);
        if (ordinal < 0) return (pageIndex + 1).ToString(CultureInfo.InvariantCulture);
        var (start, style, prefix, startNumber) = _pageLabelRanges[ordinal];
        int num = startNumber + (pageIndex - start);
        string numText = style switch
        {
            PageLabelStyle.Decimal => num.ToString(CultureInfo.InvariantCulture),
            PageLabelStyle.UppercaseRoman => PageLabelFormatting.ToRoman(num),
            PageLabelStyle.LowercaseRoman => PageLabelFormatting.ToRoman(num).ToLowerInvariant(),
            PageLabelStyle.UppercaseLetters => PageLabelFormatting.ToLetters(num),
            PageLabelStyle.LowercaseLetters => PageLabelFormatting.ToLetters(num).ToLowerInvariant(),
            _ => string.Empty,
        };
        return (prefix ?? string.Empty) + numText;
    }

    // ── layout and rendering

    /// <summary>
    /// Lays out the document into a scene sequence (<see cref="SzenenFolge"/>),
    /// after settling page positions and cross-reference targets.
    /// </summary>
    public SzenenFolge RenderSzenen()
    {
        // The settling methods take a per-page callback; none is passed here.
        Action<IZeichenflaeche, int, int>? unused = null;
        if (_pages.Count == 0 && _flowRegions.Count == 0 && _columnRegions.Count == 0)
            throw new InvalidOperationException(LayoutStrings.NothingToRender());
        // Page positions first: cross-reference targets are mapped through them, and page labels
        // depend on them.
        EnsurePagePositions(unused);
        // Target pages are settled by extra layout passes before the final pass reads them through
        // PrepareObject.
        EnsureRunCrossReferencePages(unused);
        RegisterCarriedFonts();
        var ausgabe = new SzenenAusgabe(Fonts, DefaultBleed, DefaultPasteboard);
        // The final, real pass; every earlier pass ran into a discarded scene output.
        Durchlaufe(ausgabe, out _, null, null);
        return ausgabe.Folge;
    }

    /// <summary>A layout pass into a throw-away scene output, for counting and collecting.</summary>
    private void RunPass(CrossReferenceCollector? crossReferences = null)
    {
        RegisterCarriedFonts();
        Durchlaufe(new SzenenAusgabe(Fonts, DefaultBleed, DefaultPasteboard), out _, null, null, crossReferences);
    }

    /// <summary>Adds the <see cref="EmbeddedFonts"/> that <see cref="Fonts"/> doesn't know yet.</summary>
    public void RegisterCarriedFonts()
    {
        foreach (var (name, data) in EmbeddedFonts)
            if (!Fonts.Knows(name)) Fonts.Add(name, data);
    }

    private int _lastPageCount;
    private int[]? _pagePositions;
    private int[]? _renderedPagePositions;
    private bool _inPagePositioning;
    private bool _inCrossReferencePreparation;

    /// <summary>True while a pass only counts pages (no total page count, no line numbers).</summary>
    public bool _countingPagesOnly;

    /// <summary>The pages each flow container produced in the last pass: first page index and page count.</summary>
    private readonly List<(object Container, int FirstPage, int PageCount)> _flowPageRanges = new();

    /// <summary>The flow page ranges of the last real (non-counting) pass.</summary>
    private (object Container, int FirstPage, int PageCount)[] _renderedFlowPageRanges = Array.Empty<(object, int, int)>();

    /// <summary>
    /// Lays out and draws the whole document into <paramref name="ausgabe"/>:
    /// pages with their master items and objects, then the flow containers on
    /// new pages, then footnotes, page order, bookmarks and collectors.
    /// </summary>
    public void Durchlaufe(IDokumentAusgabe ausgabe, out LayoutReport report, Action<IZeichenflaeche, int, int>? perPageAfterContent, IndexCollector? index,
        CrossReferenceCollector? crossReferences = null, OutlineCollector? headingPages = null, FootnoteCollector? footnotes = null, CrossReferenceCollector? framePages = null)
    {
        var outline = GenerateOutline ? new OutlineCollector() : null;
        var collectors = new DrawCollectors
        {
            Index = index,
            Outline = outline,
            CrossReferences = crossReferences,
            HeadingPages = headingPages,
            Footnotes = footnotes ?? (HasPageFootnotes() ? new FootnoteCollector() : null),
            FramePages = framePages,
        };
        var structureRoot = ausgabe.Strukturwurzel;
        bool tagged = structureRoot != null;
        var overflow = new List<OverflowEntry>();
        // The total page count needs a separate counting pass. It is skipped while counting, which
        // also stops the counting pass from recursing, so counting passes see a total of 0.
        int totalPages = !_countingPagesOnly && NeedsTotalPageCount() ? CountPages(perPageAfterContent) : 0;
        var lineNumbers = LineNumbers;
        if (lineNumbers != null)
        {
            // Line numbers are not advanced by counting passes, and every real pass starts them
            // afresh.
            lineNumbers.Active = !_countingPagesOnly;
            if (!_countingPagesOnly) lineNumbers.Reset();
        }
        var surfaces = new List<IZeichenflaeche>();
        var pageSurfaces = new IZeichenflaeche[_pages.Count];
        var objectLocation = new Dictionary<LayoutObject, (int, IZeichenflaeche)>();
        var obstaclesByPage = new Dictionary<int, IReadOnlyList<(LayoutObject, WrapObstacle)>>();
        // Layer suppression is computed once per pass, before any object is prepared; later layer
        // changes take effect on the next pass.
        BerechneEbenenWirkung();

        // Every page surface exists before any page is drawn. A linked chain can then flow into a
        // frame on a later page, and each page's wrap obstacles include objects listed after the
        // text that wraps round them.
        for (int i = 0; i < _pages.Count; i++)
        {
            var page = _pages[i];
            var bleed = page.Bleed ?? ausgabe.StandardAnschnitt;
            var pasteboard = page.Pasteboard ?? ausgabe.StandardMontage;
            int rotation = page.Rotation ?? DefaultPageRotation;
            var surface = ausgabe.NeueSeite(page.Size, bleed, pasteboard, rotation, page.IsSpread);
            pageSurfaces[i] = surface;
            surfaces.Add(surface);
            foreach (var o in page.Objects)
                if (o is ConnectorFrame connector) connector.Resolve(page.Objects);
            var obstacles = new List<(LayoutObject, WrapObstacle)>();
            foreach (var o in page.Objects)
            {
                PrepareObject(o, Fonts);
                objectLocation[o] = (i, surface);
                // Layer-suppressed objects do not push text aside.
                if (!o.LayerSuppressed && o.ToWrapObstacle(0d, 0d) is { } obstacle)
                    obstacles.Add((o, obstacle));
            }
            obstaclesByPage[i] = obstacles;
        }

        // A frame that another frame links to is drawn only as part of its chain, starting from
        // the chain's head.
        var linkTargets = new HashSet<LayoutObject>();
        foreach (var page in _pages)
            foreach (var o in page.Objects)
                if (o.LinkNext != null) linkTargets.Add(o.LinkNext);

        for (int i = 0; i < _pages.Count; i++)
        {
            var page = _pages[i];
            var surface = pageSurfaces[i];
            // Master items are drawn first, so page objects lie above them.
            DrawMasterItems(page, surface, i, totalPages, overflow, ausgabe, structureRoot, collectors);
            foreach (var o in page.Objects)
            {
                if (linkTargets.Contains(o)) continue;
                if (o is PageNumberFrame pn) pn.SetPageContext(PageLabel(i), totalPages);
                if (o.LayerSuppressed) continue;
                // A frame without LinkNext is drawn on its own. Otherwise it is the head of a
                // chain, since chain members were skipped above.
                if (o.LinkNext == null)
                {
                    ApplyWrapObstacles(o, obstaclesByPage, i);
                    var layer = LayerOutput(o).PrintingContentLayer;
                    // Only standalone frames are bracketed in their printing content layer.
                    if (layer != null) surface.BeginLayer(layer);
                    DrawObject(o, page, surface, i, overflow, ausgabe, structureRoot, collectors, EditorPasteboardMargin > 0d);
                    if (layer != null) surface.EndLayer();
                }
                else
                {
                    DrawLinkedChain(o, surface, objectLocation, overflow, ausgabe, structureRoot, collectors, obstaclesByPage);
                }
            }
        }

        // The counter is an array so that helpers and local functions share and advance one value.
        // Flow pages are numbered after all fixed pages.
        var pageCounter = new[] { _pages.Count };
        _flowPageRanges.Clear();
        foreach (var container in _flow)
        {
            int firstPage = pageCounter[0];
            LayOutContainer(container);
            // Each container's range is in creation indices; page order, footnotes and
            // RenderedPagesOf rely on it. A parity break gets a range too, holding zero or one
            // filler page.
            _flowPageRanges.Add((container, firstPage, pageCounter[0] - firstPage));
        }

        // Footnotes are drawn after the flows, once every flow page exists.
        DrawPageFootnotes(collectors.Footnotes, surfaces);
        var order = ComputePageOrder(surfaces.Count);
        if (order != null) ausgabe.Seitenfolge(order);
        StoreRenderedPageOrder(order);
        if (perPageAfterContent != null) ausgabe.NachJederSeite(perPageAfterContent, order, tagged);
        // Explicit bookmarks come before the generated outline.
        foreach (var item in _outlines) ausgabe.Lesezeichen(item);
        if (outline != null)
            foreach (var item in outline.BuildRoots()) ausgabe.Lesezeichen(item);
        collectors.NachlaeufeAnwenden();
        ausgabe.Abschliessen();

        // Placements, text map and page count come from whichever pass ran last, counting passes
        // included.
        _placements.Clear();
        foreach (var surface in surfaces) _placements.AddRange(surface.Placements);
        LastTextMap = FlowTextMap.FromPages([.. surfaces.Select(surface => surface.SourceGlyphs)]);
        _lastPageCount = surfaces.Count;
        report = new LayoutReport(overflow);

        void LayOutContainer(object container)
        {
            if (container is FlowRegion region)
            {
                LayOutFlowRegion(region, ausgabe, pageCounter, overflow, surfaces, structureRoot, collectors, obstaclesByPage, totalPages);
                return;
            }
            if (container is MultiColumnRegion columns)
            {
                LayOutColumns(columns, ausgabe, pageCounter, overflow, surfaces, structureRoot, collectors, totalPages);
                return;
            }
            if (container is BreakSpec pageBreak)
            {
                // The next flow page gets 1-based number pageCounter + 1, and an odd number is a
                // right-hand page. Example: after 5 pages the next is page 6, a left-hand page, so
                // an odd-parity break inserts one filler page.
                bool rightPosition = (pageCounter[0] + 1) % 2 == 1;
                bool wantsRight = pageBreak.Parity == PageParity.Odd;
                if (rightPosition != wantsRight)
                    NewFlowPage(ausgabe, pageBreak.FillerPageSize, DefaultPageRotation, pageCounter, surfaces);
            }
        }
    }

    /// <summary>Lays out and draws one page object, recording overflow.</summary>
    private static void DrawObject(LayoutObject obj, LayoutPage page, IZeichenflaeche surface, int pageIndex, List<OverflowEntry> overflow, IDokumentAusgabe output, StructureElement? structureRoot, DrawCollectors collectors, bool skipOffPage = false)
    {
        // A default Sizing auto-sizes the frame. Its width is the frame width if positive, else
        // the sheet width, its height is unbounded, and the frame takes the needed size. A fixed
        // frame keeps its size, and only a shortfall beyond EPSILON is reported as overflow.
        var available = obj.Sizing == default
            ? new Size(obj.FrameSize.Width > 0d ? obj.FrameSize.Width : page.SheetWidthPoints, double.PositiveInfinity)
            : obj.FrameSize;
        var result = obj.Layout(available);
        if (obj.Sizing == default)
            obj.FrameSize = result.NeededSize;
        else if (Overflows(result))
            overflow.Add(new OverflowEntry(obj, pageIndex, result.NeededSize, result.NeededSize.Height - obj.FrameSize.Height, false));
        // The off-page test runs after layout so it sees the final frame size; overflow is
        // recorded even for frames that are not drawn.
        if (skipOffPage && IsOffPage(obj, page)) return;
        var element = OpenStructureElement(structureRoot, obj);
        DrawNamed(obj, surface, pageIndex, element, structureRoot != null);
        obj.EmitLinks(surface, output, pageIndex, 0d, 0d, collectors);
        DrawOverflowMarker(surface, obj, overflow, pageIndex, structureRoot != null);
    }

    /// <summary>True when the object lies wholly outside the page sheet.</summary>
    private static bool IsOffPage(LayoutObject obj, LayoutPage page)
    {
        double width = page.SheetWidthPoints;
        double height = page.Size.HeightPoints;
        double right = obj.X + obj.FrameSize.Width;
        double top = obj.Y + obj.FrameSize.Height;
        // A frame that only touches a sheet edge from outside counts as off the page.
        return right <= 0d || obj.X >= width || top <= 0d || obj.Y >= height;
    }

    /// <summary>Opens a structure element for an object with a structure role (null when untagged).</summary>
    private static StructureElement? OpenStructureElement(StructureElement? structureRoot, LayoutObject obj)
    {
        if (structureRoot == null || obj.StructureRole is not { } role) return null;
        var element = structureRoot.AddChild(role);
        if (obj.StructureAltText is { } altText) element.AltText = altText;
        if (obj.StructureActualText is { } actualText) element.ActualText = actualText;
        return element;
    }

    private static void DrawNamed(LayoutObject obj, IZeichenflaeche surface, int pageIndex, StructureElement? element, bool tagged)
    {
        bool named = !string.IsNullOrEmpty(obj.FrameName);
        if (named) surface.BeginNamedObject(obj.FrameName);
        DrawFrameContent(obj, surface, pageIndex, element, tagged);
        if (named) surface.EndNamedObject();
    }

    private static void DrawFrameContent(LayoutObject obj, IZeichenflaeche surface, int pageIndex, StructureElement? element, bool tagged)
    {
        surface.NoteNamed(obj.FrameName, PlacedObjectKind.LayoutFrame, obj.X, obj.Y, obj.FrameSize.Width, obj.FrameSize.Height);
        if (element != null)
        {
            obj.DrawTagged(surface, 0d, 0d, element, pageIndex);
            return;
        }
        // In tagged output, content without its own structure element is marked as an artifact.
        if (tagged)
        {
            surface.BeginArtifact();
            obj.Draw(surface, 0d, 0d);
            surface.EndArtifact();
            return;
        }
        obj.Draw(surface, 0d, 0d);
    }

    /// <summary>Flows the content of a linked frame chain through its frames.</summary>
    private void DrawLinkedChain(LayoutObject obj, IZeichenflaeche surface, Dictionary<LayoutObject, (int, IZeichenflaeche)> objectLocation, List<OverflowEntry> overflow, IDokumentAusgabe output, StructureElement? structureRoot, DrawCollectors collectors, Dictionary<int, IReadOnlyList<(LayoutObject, WrapObstacle)>> obstaclesByPage)
    {
        // The chain starts on the head frame's page; later frames supply their own page and
        // surface.
        var (startPage, _) = objectLocation[obj];
        var box = new FlowBox(obj.X, obj.Y, obj.FrameSize, obj.Sizing, obj.Rotation, obj.Opacity, startPage, surface, obj);
        var element = OpenStructureElement(structureRoot, obj);
        bool tagged = structureRoot != null;
        var next = obj.LinkNext;
        int currentPage = startPage;
        var outcome = FlowLayout.Run(obj, box,
            _ =>
            {
                // Past the last frame of the chain no box is left, so the remaining content ends
                // as overflow.
                if (next == null) return null;
                // Every chain member must be an object of some page, since only page objects were
                // recorded with their location.
                if (!objectLocation.TryGetValue(next, out var location))
                    throw new InvalidOperationException(LayoutStrings.LinkedFrameNotPlaced());
                var nextBox = new FlowBox(next.X, next.Y, next.FrameSize, next.Sizing, next.Rotation, next.Opacity, location.Item1, location.Item2, next);
                next = next.LinkNext;
                // currentPage tracks the frame being filled, so wrap obstacles come from that
                // frame's page.
                currentPage = location.Item1;
                return nextBox;
            },
            (content, b, _) =>
            {
                // All frames of the chain write into the one structure element opened for the
                // head.
                DrawNamed(content, b.Canvas, b.PageIndex, element, tagged);
                content.EmitLinks(b.Canvas, output, b.PageIndex, 0d, 0d, collectors);
            },
            content =>
            {
                PrepareObject(content, Fonts);
                ApplyWrapObstacles(content, obstaclesByPage, currentPage);
            });
        if (outcome.Overflow == null && !outcome.DroppedContent) return;
        var last = outcome.Steps[^1];
        var owner = last.Box.Owner;
        // Overflow of a chain is reported against its last frame and page.
        overflow.Add(new OverflowEntry(owner, last.Box.PageIndex, last.Result.NeededSize, last.Result.NeededSize.Height - owner.FrameSize.Height, false));
        DrawOverflowMarker(last.Box.Canvas, owner, overflow, last.Box.PageIndex, tagged);
    }

    /// <summary>Positions a flowed content step in its box and draws it.</summary>
    private static void DrawFlowStep(LayoutObject content, FlowBox box, LayoutResult result, StructureElement? element, bool tagged, IDokumentAusgabe output, DrawCollectors collectors)
    {
        // Coordinates grow upward, and Y is the bottom edge. Auto-sized content is pinned to the
        // top of its box. Example: box Y 100, height 500, needed 120 gives Y 480.
        if (content.Sizing == default)
        {
            content.FrameSize = result.NeededSize;
            content.Y = box.Y + box.FrameSize.Height - result.NeededSize.Height;
        }
        else if (FlowLayout.HasOwnFrameSize(content) && result.PlacedSize.Height > 0d)
        {
            content.Y = box.Y + box.FrameSize.Height - content.FrameSize.Height;
        }
        DrawNamed(content, box.Canvas, box.PageIndex, element, tagged);
        content.EmitLinks(box.Canvas, output, box.PageIndex, 0d, 0d, collectors);
    }

    /// <summary>Flows one single-column region over as many new pages as it needs.</summary>
    private void LayOutFlowRegion(FlowRegion region, IDokumentAusgabe output, int[] pageCounter, List<OverflowEntry> overflow, List<IZeichenflaeche> surfaces, StructureElement? structureRoot, DrawCollectors collectors, Dictionary<int, IReadOnlyList<(LayoutObject, WrapObstacle)>> obstaclesByPage, int totalPages)
    {
        bool tagged = structureRoot != null;
        // An empty region creates no page.
        if (region.Objects.Count == 0) return;
        // Region pages count from 0, matching the page numbers of the region's floating objects.
        int regionPage = -1;
        // floatLimit is the lowest bottom edge of the side floats on the current page, and a clear
        // marker moves the flow below it.
        double floatLimit = region.Y + region.Height;
        // bottom rises as bottom page floats stack up, so in-flow content ends above them.
        double bottom = region.Y;
        int pageIndex = 0;
        // Assigned by the StartNextPage call right below, before any use.
        IZeichenflaeche surface = null!;
        double top = 0d;
        StartNextPage();
        for (int t = 0; t < region.Objects.Count; t++)
        {
            var obj = region.Objects[t];
            if (obj is FloatClearMarker)
            {
                top = Math.Min(top, floatLimit);
            }
            else if (obj.AnchorPlacement is { } anchor)
            {
                // An anchored object with no room left starts a new page.
                if (top - bottom <= 0d) StartNextPage();
                double columnX = region.XOnPage(pageIndex);
                PlaceAnchored(obj, anchor, new AnchorContext(top, columnX, region.Width, columnX, region.Width, region.Y, region.Y + region.Height, region.PageSize.WidthPoints, region.PageSize.HeightPoints, pageIndex + 1),
                    pageIndex, surface, obstaclesByPage, structureRoot, output, collectors, tagged);
            }
            else if (obj.Float != default)
            {
                // A side float leaves top unchanged; text moves aside through the float's wrap
                // obstacle.
                double floatBottom = PlaceFloat(obj, region, top, pageIndex, surface, obstaclesByPage, structureRoot, output, collectors, tagged);
                floatLimit = Math.Min(floatLimit, floatBottom);
            }
            else if (obj.PageFloatTop)
            {
                // A top page float goes only at the top of a page. Once anything has been placed,
                // it starts a new page.
                if (top < region.Y + region.Height - EPSILON) StartNextPage();
                PrepareObject(obj, Fonts);
                var element = OpenStructureElement(structureRoot, obj);
                var savedSize = obj.FrameSize;
                // Without its own size the object is laid out in the space above; the saved size
                // is restored after drawing.
                if (!FlowLayout.HasOwnFrameSize(obj)) obj.FrameSize = new Size(region.Width, top - region.Y);
                var result = obj.Layout(obj.FrameSize);
                double height = obj.Sizing == default ? result.NeededSize.Height : result.PlacedSize.Height;
                // A non-finite or negative height counts as 0, so top and bottom stay finite.
                if (!double.IsFinite(height) || height < 0d) height = 0d;
                if (obj.Sizing == default) obj.FrameSize = result.NeededSize;
                obj.X = region.XOnPage(pageIndex);
                obj.Y = top - height;
                DrawNamed(obj, surface, pageIndex, element, tagged);
                obj.EmitLinks(surface, output, pageIndex, 0d, 0d, collectors);
                top -= height + region.Spacing;
                obj.FrameSize = savedSize;
            }
            else if (obj.PageFloatBottom)
            {
                PrepareObject(obj, Fonts);
                var element = OpenStructureElement(structureRoot, obj);
                var savedSize = obj.FrameSize;
                // Measured against the space left on the current page. When it doesn't fit above
                // the stacked bottom floats, it goes to the bottom of a new page.
                if (!FlowLayout.HasOwnFrameSize(obj)) obj.FrameSize = new Size(region.Width, top - bottom);
                var result = obj.Layout(obj.FrameSize);
                double height = obj.Sizing == default ? result.NeededSize.Height : result.PlacedSize.Height;
                if (!double.IsFinite(height) || height < 0d) height = 0d;
                if (obj.Sizing == default) obj.FrameSize = result.NeededSize;
                if (top - height < bottom - EPSILON) StartNextPage();
                obj.X = region.XOnPage(pageIndex);
                obj.Y = bottom;
                DrawNamed(obj, surface, pageIndex, element, tagged);
                obj.EmitLinks(surface, output, pageIndex, 0d, 0d, collectors);
                bottom += height + region.Spacing;
                obj.FrameSize = savedSize;
            }
            else
            {
                PrepareObject(obj, Fonts);
                var element = OpenStructureElement(structureRoot, obj);
                var savedSize = obj.FrameSize;
                // With no room left the object starts on a new page with the full region height.
                double available = top - bottom;
                if (available <= 0d)
                {
                    StartNextPage();
                    available = region.Height;
                }
                // On a full page the fit test is skipped; the content then splits across pages in
                // the flow run below.
                bool fullHeight = available >= region.Height;
                var box = new FlowBox(region.XOnPage(pageIndex), bottom, new Size(region.Width, available), obj.Sizing, obj.Rotation, obj.Opacity, pageIndex, surface, null);
                if (!fullHeight)
                {
                    bool ownSize = FlowLayout.HasOwnFrameSize(obj);
                    if (!ownSize) obj.FrameSize = box.FrameSize;
                    var trial = obj.Layout(box.FrameSize);
                    // An auto-sized object doesn't fit when it needs more than the space left. A
                    // fixed one doesn't fit when none of it could be placed although it needs
                    // space.
                    bool doesNotFit = obj.Sizing == default
                        ? trial.NeededSize.Height > available + EPSILON
                        : trial.PlacedSize.Height <= 0d && trial.NeededSize.Height > 0d;
                    if (doesNotFit)
                    {
                        StartNextPage();
                        available = region.Height;
                        box = FullPageBox(obj);
                        if (!ownSize) obj.FrameSize = box.FrameSize;
                    }
                }
                if (obj is TextFrame text && text.MinLinesTogether > 1 && box.FrameSize.Height < region.Height - EPSILON)
                {
                    var (fitting, total) = text.LineFit(box.FrameSize);
                    int minLines = text.MinLinesTogether;
                    // The frame moves whole when a split would leave fewer than MinLinesTogether
                    // lines on either side, and all its lines fit on a full page. Example: 10
                    // lines, minimum 3: 2 fitting lines move it, 5 do not.
                    if (fitting > 0 && fitting < total && (fitting < minLines || total - fitting < minLines)
                        && text.LineFit(new Size(region.Width, region.Height)).Item1 >= total && total > 0)
                    {
                        StartNextPage();
                        available = region.Height;
                        box = FullPageBox(obj);
                    }
                }
                // Keep rules apply only when the box is shorter than a full page, so a fresh page
                // is never left for another.
                if ((obj.KeepTogether || obj.KeepWithNext) && box.FrameSize.Height < region.Height - EPSILON)
                {
                    bool moveToNextPage = false;
                    if (obj.KeepTogether)
                    {
                        bool keepOwnSize = FlowLayout.HasOwnFrameSize(obj);
                        if (!keepOwnSize) obj.FrameSize = box.FrameSize;
                        // Kept together: it splits here but fits whole on a full page, so it
                        // moves.
                        if (obj.Layout(box.FrameSize).Remainder != null)
                        {
                            obj.FrameSize = new Size(region.Width, region.Height);
                            if (obj.Layout(obj.FrameSize).Remainder == null) moveToNextPage = true;
                            if (keepOwnSize) obj.FrameSize = savedSize;
                        }
                    }
                    if (!moveToNextPage && obj.KeepWithNext && NextFlowObject(region.Objects, t) != null)
                    {
                        if (!FlowLayout.HasOwnFrameSize(obj)) obj.FrameSize = box.FrameSize;
                        var placed = obj.Layout(box.FrameSize);
                        if (placed.Remainder == null)
                        {
                            // The space left after this object and its following spacing must take
                            // the next in-flow objects kept with it.
                            double remaining = box.FrameSize.Height - placed.PlacedSize.Height - (obj.AbstandDanach ?? region.Spacing);
                            if (remaining <= 0d) moveToNextPage = true;
                            else if (!FollowersFit(region, t + 1, remaining)) moveToNextPage = true;
                        }
                    }
                    if (moveToNextPage)
                    {
                        StartNextPage();
                        available = region.Height;
                        box = FullPageBox(obj);
                    }
                    // The frame size may have been changed by the probes above, so it is reset to
                    // the final box.
                    if (!FlowLayout.HasOwnFrameSize(obj)) obj.FrameSize = box.FrameSize;
                }
                var outcome = FlowLayout.Run(obj, box,
                    _ =>
                    {
                        (pageIndex, surface) = NextPage();
                        // Each continuation gets a fresh page with master items and floats, and a
                        // full-height box.
                        return FullPageBox(obj);
                    },
                    (content, b, r) => DrawFlowStep(content, b, r, element, tagged, output, collectors),
                    PrepareForLayout);
                var last = outcome.Steps[^1];
                // The following object continues on the page where this one ended.
                pageIndex = last.Box.PageIndex;
                surface = last.Box.Canvas;
                // Dropped content, or a single step that placed nothing although space was needed,
                // is reported as overflow and marked.
                if (outcome.DroppedContent || NothingPlaced(outcome))
                {
                    var content = last.Content;
                    overflow.Add(new OverflowEntry(content, last.Box.PageIndex, last.Result.NeededSize, last.Result.NeededSize.Height - last.Box.FrameSize.Height, false));
                    DrawOverflowMarker(last.Box.Canvas, content, overflow, last.Box.PageIndex, tagged);
                }
                // The next object starts below the last placed part, less this object's own
                // AbstandDanach or the region spacing.
                top = last.Box.Y + last.Box.FrameSize.Height - last.Result.PlacedSize.Height - (obj.AbstandDanach ?? region.Spacing);
                obj.FrameSize = savedSize;
            }
        }

        FlowBox FullPageBox(LayoutObject obj)
            => new(region.XOnPage(pageIndex), region.Y, new Size(region.Width, region.Height), obj.Sizing, obj.Rotation, obj.Opacity, pageIndex, surface, null);

        void StartNextPage()
        {
            (pageIndex, surface) = NextPage();
            top = region.Y + region.Height;
        }

        (int Index, IZeichenflaeche Surface) NextPage()
        {
            // A new page resets the float limit and the bottom stack. Master items are drawn
            // before any flow content.
            var page = NewFlowPage(output, region.PageSize, DefaultPageRotation, pageCounter, surfaces);
            regionPage++;
            floatLimit = region.Y + region.Height;
            bottom = region.Y;
            DrawMasterItems(null, page.Surface, page.Index, totalPages, overflow, output, structureRoot, collectors);
            page.Surface.MarkUnderlayStart();
            var obstacles = new List<(LayoutObject, WrapObstacle)>();
            foreach (var (floating, onPage) in region.FloatingObjects)
            {
                // Floating objects are drawn only on the region page they name.
                if (onPage != regionPage) continue;
                PrepareObject(floating, Fonts);
                floating.Layout(floating.FrameSize);
                var element = OpenStructureElement(structureRoot, floating);
                DrawNamed(floating, page.Surface, page.Index, element, tagged);
                floating.EmitLinks(page.Surface, output, page.Index, 0d, 0d, collectors);
                if (floating.ToWrapObstacle(0d, 0d) is { } obstacle) obstacles.Add((floating, obstacle));
            }
            // The page's obstacle list holds only this region's floating objects for that page.
            obstaclesByPage[page.Index] = obstacles;
            return page;
        }

        void PrepareForLayout(LayoutObject content)
        {
            PrepareObject(content, Fonts);
            ApplyWrapObstacles(content, obstaclesByPage, pageIndex);
        }
    }

    /// <summary>The next in-flow object after index <paramref name="index"/>, or null.</summary>
    private static LayoutObject? NextFlowObject(IReadOnlyList<LayoutObject> objects, int index)
    {
        int next = NextFlowIndex(objects, index);
        return next >= 0 ? objects[next] : null;
    }

    /// <summary>Index of the next in-flow object (no float, clear marker or anchored object) after <paramref name="index"/>, or -1.</summary>
    private static int NextFlowIndex(IReadOnlyList<LayoutObject> objects, int index)
    {
        for (int i = index + 1; i < objects.Count; i++)
        {
            var o = objects[i];
            if (o is not FloatClearMarker && o.Float == default && o.AnchorPlacement is null) return i;
        }
        return -1;
    }

    /// <summary>True when the in-flow objects from <paramref name="start"/> that are kept with their next fit into <paramref name="space"/>.</summary>
    private bool FollowersFit(FlowRegion region, int start, double space)
    {
        int i = FirstFlowIndexFrom(region.Objects, start);
        double remaining = space;
        int guard = 0;
        // The guard caps the walk at 4096 objects so a long chain cannot run on indefinitely.
        while (i >= 0 && guard++ < 4096)
        {
            if (remaining <= 0d) return false;
            var o = region.Objects[i];
            PrepareObject(o, Fonts);
            var savedSize = o.FrameSize;
            // The probe size is temporary; the saved size is restored right after layout.
            if (!FlowLayout.HasOwnFrameSize(o)) o.FrameSize = new Size(region.Width, remaining);
            var result = o.Layout(o.FrameSize);
            o.FrameSize = savedSize;
            double height;
            bool fits;
            if (o.Sizing == default)
            {
                height = result.NeededSize.Height;
                fits = height <= remaining + EPSILON;
            }
            else
            {
                height = result.PlacedSize.Height;
                fits = height > 0d;
            }
            if (!fits) return false;
            // The walk ends at the first object not kept with its next one; it must fit as well.
            if (!o.KeepWithNext) return true;
            int next = NextFlowIndex(region.Objects, i);
            if (next < 0) return true;
            remaining -= height + (o.AbstandDanach ?? region.Spacing);
            i = next;
        }
        return true;
    }

    /// <summary><paramref name="index"/> when that object is in-flow, else the next in-flow index.</summary>
    private static int FirstFlowIndexFrom(IReadOnlyList<LayoutObject> objects, int index)
    {
        if (index >= 0 && index < objects.Count && objects[index] is not FloatClearMarker
            && objects[index].Float == default && objects[index].AnchorPlacement is null)
            return index;
        return NextFlowIndex(objects, index);
    }

    /// <summary>Places and draws a side float of a flow region; returns its bottom edge.</summary>
    private double PlaceFloat(LayoutObject obj, FlowRegion region, double top, int pageIndex, IZeichenflaeche surface, Dictionary<int, IReadOnlyList<(LayoutObject, WrapObstacle)>> obstaclesByPage, StructureElement? structureRoot, IDokumentAusgabe output, DrawCollectors collectors, bool tagged)
    {
        PrepareObject(obj, Fonts);
        // An unsized float is measured at three quarters of the region width. Example: a 400 pt
        // region gives 300 pt.
        if (obj.FrameSize.Width <= 0d || obj.FrameSize.Height <= 0d)
            obj.FrameSize = obj.Layout(new Size(Math.Min(region.Width, region.Width / 2d + region.Width / 4d), region.Height)).NeededSize;
        var size = obj.FrameSize;
        double columnX = region.XOnPage(pageIndex);
        // A left float sits at the column's left edge, a right float flush with its right edge;
        // its top edge sits at the current top.
        obj.X = obj.Float == FloatSide.Left ? columnX : columnX + region.Width - size.Width;
        obj.Y = top - size.Height;
        obj.Layout(size);
        // The float's own wrap settings are overwritten, so text flows past it on the opposite
        // side.
        obj.TextWrap.Mode = TextWrapMode.BoundingBox;
        obj.TextWrap.Side = obj.Float == FloatSide.Left ? TextWrapSide.RightOnly : TextWrapSide.LeftOnly;
        var element = OpenStructureElement(structureRoot, obj);
        DrawNamed(obj, surface, pageIndex, element, tagged);
        obj.EmitLinks(surface, output, pageIndex, 0d, 0d, collectors);
        AddWrapObstacle(obstaclesByPage, pageIndex, obj);
        // The float's bottom edge, used as the new float limit.
        return obj.Y;
    }

    /// <summary>Places and draws an anchored object at the position its placement computes.</summary>
    private void PlaceAnchored(LayoutObject obj, AnchoredPlacement anchor, AnchorContext context, int pageIndex, IZeichenflaeche surface, Dictionary<int, IReadOnlyList<(LayoutObject, WrapObstacle)>> obstaclesByPage, StructureElement? structureRoot, IDokumentAusgabe output, DrawCollectors collectors, bool tagged)
    {
        PrepareObject(obj, Fonts);
        // An unsized anchored object is measured at the column width and the content height.
        if (obj.FrameSize.Width <= 0d || obj.FrameSize.Height <= 0d)
            obj.FrameSize = obj.Layout(new Size(context.ColumnWidth, context.ContentTop - context.ContentBottom)).NeededSize;
        var (x, y) = anchor.Place(context, obj);
        // A non-finite position skips drawing and adds no wrap obstacle.
        if (!double.IsFinite(x) || !double.IsFinite(y)) return;
        var size = obj.FrameSize;
        obj.X = x;
        obj.Y = y;
        obj.Layout(size);
        var element = OpenStructureElement(structureRoot, obj);
        surface.DrawLayered(anchor.BehindText, anchor.StackOrder, layer => DrawNamed(obj, layer, pageIndex, element, tagged));
        obj.EmitLinks(surface, output, pageIndex, 0d, 0d, collectors);
        AddWrapObstacle(obstaclesByPage, pageIndex, obj);
    }

    private static void AddWrapObstacle(Dictionary<int, IReadOnlyList<(LayoutObject, WrapObstacle)>> obstaclesByPage, int pageIndex, LayoutObject obj)
    {
        if (obj.ToWrapObstacle(0d, 0d) is not { } obstacle) return;
        // The page's list is replaced by an extended copy, so any list already taken from the
        // dictionary stays unchanged.
        var list = obstaclesByPage.TryGetValue(pageIndex, out var existing)
            ? new List<(LayoutObject, WrapObstacle)>(existing)
            : new List<(LayoutObject, WrapObstacle)>();
        list.Add((obj, obstacle));
        obstaclesByPage[pageIndex] = list;
    }

    /// <summary>Flows one multi-column block column by column over as many new pages as it needs.</summary>
    private void LayOutColumns(MultiColumnRegion columns, IDokumentAusgabe output, int[] pageCounter, List<OverflowEntry> overflow, List<IZeichenflaeche> surfaces, StructureElement? structureRoot, DrawCollectors collectors, int totalPages)
    {
        bool tagged = structureRoot != null;
        if (columns.Objects.Count == 0) return;
        double columnTop = columns.Y + columns.Height;
        double columnWidth = columns.ColumnWidth;
        int columnCount = columns.ColumnCount;
        double columnHeight = columns.Height;
        if (columns.Fill == ColumnFill.Balance)
        {
            var (totalHeight, minHeight) = MeasureForBalance(columns, columnWidth);
            if (totalHeight <= columnCount * columns.Height + EPSILON)
            {
                // Balancing applies only when all content fits in one page of columns. Example:
                // 900 pt of content in 3 columns of 600 pt gives ceil(300) + 12 = 312 pt. That is
                // raised to the tallest unbroken object and capped at the block height.
                double balanced = Math.Ceiling(totalHeight / columnCount) + BALANCE_SLACK;
                balanced = Math.Max(balanced, minHeight);
                columnHeight = Math.Min(columns.Height, balanced);
            }
        }
        // Columns fill from columnTop down to this edge, so a balanced block uses only its upper
        // columnHeight.
        double bottom = columnTop - columnHeight;
        int column = 0;
        // Wrap obstacles here hold only the block's own floats and anchored objects, not those of
        // fixed pages.
        var obstaclesByPage = new Dictionary<int, IReadOnlyList<(LayoutObject, WrapObstacle)>>();
        int regionPage = -1;
        var (pageIndex, surface) = NextPage();
        double top = columnTop;
        foreach (var obj in columns.Objects)
        {
            if (obj.AnchorPlacement is { } anchor)
            {
                // An anchored object with no room left in the column moves on to the next column.
                if (top - bottom <= 0d) NextColumn();
                PlaceAnchored(obj, anchor, new AnchorContext(top, columns.ColumnX(column), columnWidth, columns.X, columns.Width, columns.Y, columnTop, columns.PageSize.WidthPoints, columns.PageSize.HeightPoints, pageIndex + 1),
                    pageIndex, surface, obstaclesByPage, structureRoot, output, collectors, tagged);
                continue;
            }
            PrepareObject(obj, Fonts);
            var element = OpenStructureElement(structureRoot, obj);
            var savedSize = obj.FrameSize;
            double available = top - bottom;
            if (available <= 0d)
            {
                NextColumn();
                available = columnHeight;
            }
            // A column counts as full within EPSILON, and only a partly filled column gets the fit
            // test.
            bool fullColumn = available >= columnHeight - EPSILON;
            var box = new FlowBox(columns.ColumnX(column), bottom, new Size(columnWidth, available), obj.Sizing, obj.Rotation, obj.Opacity, pageIndex, surface, null);
            if (!fullColumn)
            {
                bool ownSize = FlowLayout.HasOwnFrameSize(obj);
                if (!ownSize) obj.FrameSize = box.FrameSize;
                var trial = obj.Layout(box.FrameSize);
                bool doesNotFit = obj.Sizing != default
                    ? trial.PlacedSize.Height <= 0d && trial.NeededSize.Height > 0d
                    : trial.NeededSize.Height > available + EPSILON;
                if (doesNotFit)
                {
                    NextColumn();
                    box = FullColumnBox(obj);
                    if (!ownSize) obj.FrameSize = box.FrameSize;
                }
            }
            var outcome = FlowLayout.Run(obj, box,
                _ =>
                {
                    // Content that runs over moves to the next column, or to a new page after the
                    // last column.
                    NextColumn();
                    return FullColumnBox(obj);
                },
                (content, b, r) => DrawFlowStep(content, b, r, element, tagged, output, collectors),
                PrepareForLayout);
            var last = outcome.Steps[^1];
            pageIndex = last.Box.PageIndex;
            surface = last.Box.Canvas;
            if (outcome.DroppedContent || NothingPlaced(outcome))
            {
                var content = last.Content;
                overflow.Add(new OverflowEntry(content, last.Box.PageIndex, last.Result.NeededSize, last.Result.NeededSize.Height - last.Box.FrameSize.Height, false));
                DrawOverflowMarker(last.Box.Canvas, content, overflow, last.Box.PageIndex, tagged);
            }
            top = last.Box.Y + last.Box.FrameSize.Height - last.Result.PlacedSize.Height - (obj.AbstandDanach ?? columns.Spacing);
            obj.FrameSize = savedSize;
        }

        FlowBox FullColumnBox(LayoutObject obj)
            => new(columns.ColumnX(column), bottom, new Size(columnWidth, columnHeight), obj.Sizing, obj.Rotation, obj.Opacity, pageIndex, surface, null);

        (int Index, IZeichenflaeche Surface) NextPage()
        {
            var page = NewFlowPage(output, columns.PageSize, DefaultPageRotation, pageCounter, surfaces);
            regionPage++;
            DrawMasterItems(null, page.Surface, page.Index, totalPages, overflow, output, structureRoot, collectors);
            page.Surface.MarkUnderlayStart();
            foreach (var (floating, floatColumn, onPage) in columns.ColumnFloats)
                if (onPage == regionPage && floatColumn >= 0 && floatColumn < columnCount)
                    PlaceColumnFloat(floating, columns, floatColumn, columnTop, page.Index, page.Surface, obstaclesByPage, structureRoot, output, collectors, tagged);
            return page;
        }

        void NextColumn()
        {
            column++;
            if (column >= columnCount)
            {
                (pageIndex, surface) = NextPage();
                // After the last column, filling restarts in the first column of a new page.
                column = 0;
            }
            top = columnTop;
        }

        void PrepareForLayout(LayoutObject content)
        {
            PrepareObject(content, Fonts);
            ApplyWrapObstacles(content, obstaclesByPage, pageIndex);
        }
    }

    /// <summary>Places and draws a side float in one column of a multi-column block.</summary>
    private void PlaceColumnFloat(LayoutObject obj, MultiColumnRegion columns, int column, double top, int pageIndex, IZeichenflaeche surface, Dictionary<int, IReadOnlyList<(LayoutObject, WrapObstacle)>> obstaclesByPage, StructureElement? structureRoot, IDokumentAusgabe output, DrawCollectors collectors, bool tagged)
    {
        PrepareObject(obj, Fonts);
        double width = columns.ColumnWidth;
        if (obj.FrameSize.Width <= 0d || obj.FrameSize.Height <= 0d)
            obj.FrameSize = obj.Layout(new Size(Math.Min(width, width / 2d + width / 4d), columns.Height)).NeededSize;
        var size = obj.FrameSize;
        double columnX = columns.ColumnX(column);
        obj.X = obj.Float == FloatSide.Left ? columnX : columnX + width - size.Width;
        obj.Y = top - size.Height;
        obj.Layout(size);
        obj.TextWrap.Mode = TextWrapMode.BoundingBox;
        obj.TextWrap.Side = obj.Float == FloatSide.Left ? TextWrapSide.RightOnly : TextWrapSide.LeftOnly;
        var element = OpenStructureElement(structureRoot, obj);
        DrawNamed(obj, surface, pageIndex, element, tagged);
        obj.EmitLinks(surface, output, pageIndex, 0d, 0d, collectors);
        AddWrapObstacle(obstaclesByPage, pageIndex, obj);
    }

    /// <summary>
    /// Total content height of a multi-column block at the given column width, and
    /// the height of its tallest object that fits unbroken into half its height.
    /// </summary>
    private (double TotalHeight, double MinHeight) MeasureForBalance(MultiColumnRegion region, double columnWidth)
    {
        // The probe height of 1e7 pt makes the available height effectively unbounded, so each
        // object reports its whole height.
        var probe = new Size(columnWidth, 1e7);
        double total = 0d;
        double minHeight = 0d;
        bool first = true;
        LayoutObject? previous = null;
        foreach (var o in region.Objects)
        {
            // Anchored objects are placed off the flow, so they add nothing to the balanced
            // height.
            if (o.AnchorPlacement is not null) continue;
            PrepareObject(o, Fonts);
            var savedSize = o.FrameSize;
            if (!FlowLayout.HasOwnFrameSize(o)) o.FrameSize = probe;
            var result = o.Layout(probe);
            double height = o.Sizing == default ? result.NeededSize.Height : result.PlacedSize.Height;
            // Only objects taller than 4 pt get the half-height probe; shorter ones never raise
            // the minimum.
            if (height > 4d)
            {
                var half = new Size(columnWidth, height / 2d);
                if (!FlowLayout.HasOwnFrameSize(o)) o.FrameSize = half;
                if (o.Layout(half).Remainder == null) minHeight = Math.Max(minHeight, height);
            }
            // The gap before an object is the previous object's AbstandDanach, else the block
            // spacing; there is none before the first object.
            if (!first) total += previous?.AbstandDanach ?? region.Spacing;
            total += height;
            first = false;
            previous = o;
            o.FrameSize = savedSize;
        }
        return (total, minHeight);
    }

    /// <summary>True when a single flow step placed nothing of content that needs space.</summary>
    private static bool NothingPlaced(FlowOutcome outcome)
    {
        // Only single-step runs are judged; a run that went on to further boxes placed something.
        if (outcome.Steps.Count != 1) return false;
        var step = outcome.Steps[0];
        if (step.Result.PlacedSize.Height <= 0d) return step.Result.NeededSize.Height > EPSILON;
        return false;
    }

    /// <summary>Creates the next flow page in the output and counts it.</summary>
    private static (int Index, IZeichenflaeche Surface) NewFlowPage(IDokumentAusgabe output, PageSize pageSize, int rotation, int[] pageCounter, List<IZeichenflaeche> surfaces)
    {
        // The counter starts at the fixed page count, so the limit covers all pages. Example:
        // 9,990 fixed pages leave room for 10 flow pages.
        if (pageCounter[0] >= MAX_PAGES)
            throw new InvalidOperationException(LayoutStrings.PageLimitPrefix() + MAX_PAGES + LayoutStrings.PageLimitSuffix());
        // Flow pages are never spreads, and use the output's default bleed and pasteboard.
        var surface = output.NeueSeite(pageSize, output.StandardAnschnitt, output.StandardMontage, rotation, false);
        surfaces.Add(surface);
        int index = pageCounter[0];
        pageCounter[0]++;
        return (index, surface);
    }

    /// <summary>Hands a text frame the wrap obstacles of its page, except its own.</summary>
    private static void ApplyWrapObstacles(LayoutObject obj, Dictionary<int, IReadOnlyList<(LayoutObject, WrapObstacle)>> obstaclesByPage, int pageIndex)
    {
        if (obj is not TextFrame text) return;
        if (!obstaclesByPage.TryGetValue(pageIndex, out var obstacles) || obstacles.Count == 0)
        {
            text.WrapObstacles = null;
            return;
        }
        var own = new List<WrapObstacle>(obstacles.Count);
        foreach (var (source, obstacle) in obstacles)
            if (!ReferenceEquals(source, obj)) own.Add(obstacle);
        text.WrapObstacles = own.Count > 0 ? own : null;
    }

    private void PrepareObject(LayoutObject obj, FontLibrary fonts) => PrepareObject(obj, fonts, 0, HyphenationRoot);

    /// <summary>Hands fonts, styles, tab stops, text transform, cross references and hyphenation down the object tree.</summary>
    private void PrepareObject(LayoutObject obj, FontLibrary fonts, int depth, HyphenationSetting inherited)
    {
        // Depths 0 through MAX_TREE_DEPTH are allowed; deeper nesting throws rather than recursing
        // further.
        if (depth > MAX_TREE_DEPTH)
            throw new InvalidOperationException(LayoutStrings.NestingTooDeepPrefix() + MAX_TREE_DEPTH + LayoutStrings.NestingTooDeepSuffix() + LayoutStrings.NestingTooDeepHint());
        if (obj is TextFrame text)
        {
            text.Fonts = fonts;
            var styles = Styles;
            if (styles != null && !string.IsNullOrEmpty(text.StyleName))
                text.ApplyResolvedStyle(styles.Resolve(text.StyleName, text.CharacterStyleName, null).Style);
            text.DocumentTabStops = DefaultTabStops;
            text.DocumentTextTransform = TextTransform;
            // Frames read the cross-reference targets settled before the pass.
            text.CrossReferencePages = RunCrossReferencePages;
            // Hyphenation inherits document, then table, column and cell, then frame, each level
            // overriding the one before.
            var hyphenation = inherited.Override(new HyphenationSetting(text.HyphenationEnabled, text.HyphenationLanguage));
            text.Hyphenator = HyphenationResolver.Resolve(hyphenation, Hyphenator);
            text.InheritedHyphenation = hyphenation;
            text.DocumentHyphenator = Hyphenator;
        }
        else if (obj is DropCapFrame dropCap)
        {
            dropCap.Fonts = fonts;
        }
        if (obj is TableFrame table)
        {
            var tableSetting = inherited.Override(table.Hyphenation);
            for (int row = 0; row < table.RowCount; row++)
            {
                var cells = table.Row(row);
                for (int col = 0; col < cells.Count; col++)
                {
                    var cellSetting = tableSetting.Override(table.ColumnHyphenation(col)).Override(cells[col].Hyphenation ?? default);
                    foreach (var child in cells[col].Objects) PrepareObject(child, fonts, depth + 1, cellSetting);
                }
            }
            // A table's content is prepared through its cells, not through Children.
            return;
        }
        foreach (var child in obj.Children) PrepareObject(child, fonts, depth + 1, inherited);
    }

    private static bool Overflows(LayoutResult result) => result.PlacedSize.Height + EPSILON < result.NeededSize.Height;

    /// <summary>Draws the overflow marker at the frame's top right corner when the frame overflowed on this page.</summary>
    private static void DrawOverflowMarker(IZeichenflaeche surface, LayoutObject obj, List<OverflowEntry> overflow, int pageIndex, bool tagged)
    {
        if (!obj.Overflow.Show) return;
        // A marker appears only where an overflow entry exists for this object on this page.
        if (!overflow.Exists(e => ReferenceEquals(e.Object, obj) && e.PageIndex == pageIndex)) return;
        double size = obj.Overflow.Size;
        double x = obj.X + obj.FrameSize.Width - size;
        double y = obj.Y + obj.FrameSize.Height - size;
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(size) || size <= 0d) return;
        if (tagged) surface.BeginArtifact();
        surface.Save();
        surface.SetFillColor(obj.Overflow.Color);
        surface.DrawRectangle(x, y, size, size, true, false);
        surface.Restore();
        if (tagged) surface.EndArtifact();
    }

    /// <summary>The output page positions the region's pages got in the last rendering.</summary>
    public IReadOnlyList<int> RenderedPagesOf(FlowRegion region)
    {
        ArgumentNullException.ThrowIfNull(region, nameof(region));
        return RenderedPagesOfContainer(region);
    }

    /// <summary>The output page positions the block's pages got in the last rendering.</summary>
    public IReadOnlyList<int> RenderedPagesOf(MultiColumnRegion columns)
    {
        ArgumentNullException.ThrowIfNull(columns, nameof(columns));
        return RenderedPagesOfContainer(columns);
    }

    /// <summary>The output page position the page got in the last rendering.</summary>
    public int RenderedPageOf(int pageIndex)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(pageIndex, nameof(pageIndex));
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(pageIndex, _pages.Count, nameof(pageIndex));
        var positions = _renderedPagePositions;
        // Without a rendered reordering, or for pages beyond the last rendering, the page keeps
        // its own index.
        if (positions == null || pageIndex >= positions.Length) return pageIndex;
        return positions[pageIndex];
    }

    private IReadOnlyList<int> RenderedPagesOfContainer(object container)
    {
        foreach (var (candidate, firstPage, pageCount) in _renderedFlowPageRanges)
            if (candidate == container)
                return [.. Enumerable.Range(firstPage, pageCount).Select(RenderedPosition)];
        return Array.Empty<int>();
    }

    /// <summary>The settled output position of a page by creation index (itself when no reordering applies).</summary>
    public int PositionOf(int creationIndex)
    {
        var positions = _pagePositions;
        // Out-of-range indices, or no settled positions, map to themselves.
        if (positions == null || creationIndex < 0 || creationIndex >= positions.Length) return creationIndex;
        return positions[creationIndex];
    }

    private IReadOnlyDictionary<string, int> MapToPositions(IReadOnlyDictionary<string, int> pagesByName)
    {
        if (_pagePositions != null)
            return pagesByName.ToDictionary(p => p.Key, p => PositionOf(p.Value), StringComparer.Ordinal);
        return pagesByName;
    }

    /// <summary>The page a flow container is inserted before, when it names a valid one.</summary>
    private int? InsertPosition(object container)
    {
        int? before = container switch
        {
            FlowRegion region => region.InsertBeforePage,
            MultiColumnRegion columns => columns.InsertBeforePage,
            _ => null,
        };
        // A negative index is clamped to 0. An index at or beyond the fixed page count means no
        // insert position, so the container's pages go to the end.
        if (before is int value && value < _pages.Count) return Math.Max(0, value);
        return null;
    }

    private bool HasPositionedFlow() => _flow.Any(IsPositionedContainer);

    /// <summary>True when the flow container is inserted before a valid page.</summary>
    private bool IsPositionedContainer(object container) => InsertPosition(container).HasValue;

    /// <summary>
    /// The output order of all pages: each flow container's pages before the page
    /// it is inserted before, the others at the end. Null when nothing is positioned.
    /// </summary>
    private int[]? ComputePageOrder(int total)
    {
        // Without a positioned container the output keeps creation order, and callers treat null
        // as "no reordering".
        if (!HasPositionedFlow()) return null;
        var order = new List<int>(total);
        var taken = new bool[total];
        for (int page = 0; page < _pages.Count; page++)
        {
            // A container's pages go right before the fixed page it names. Example: fixed pages
            // 0–2 and a container that produced pages 3–4, inserted before page 1, give 0, 3, 4,
            // 1, 2.
            foreach (var (container, firstPage, pageCount) in _flowPageRanges)
                if (InsertPosition(container) == page) Take(firstPage, pageCount);
            Take(page, 1);
        }
        // Containers with no valid insert position, parity breaks included, follow all fixed pages
        // in document order.
        foreach (var (container, firstPage, pageCount) in _flowPageRanges)
            if (!InsertPosition(container).HasValue) Take(firstPage, pageCount);
        // Sweeps up any page not yet taken, in creation order, so every index from 0 to total−1
        // appears exactly once.
        Take(0, total);
        return order.ToArray();

        void Take(int start, int count)
        {
            for (int i = start; i < start + count && i < total; i++)
            {
                // The taken flags keep a page from being listed twice when ranges overlap or
                // repeat.
                if (i >= 0 && !taken[i])
                {
                    taken[i] = true;
                    order.Add(i);
                }
            }
        }
    }

    private static int[] Invert(int[] order)
    {
        var positions = new int[order.Length];
        // Turns "creation index at output slot i" into "output slot of creation index". Example:
        // order [2, 0, 1] gives positions [1, 2, 0].
        for (int i = 0; i < order.Length; i++) positions[order[i]] = i;
        return positions;
    }

    /// <summary>
    /// Settles the output positions of pages when flow containers are inserted
    /// between pages, by a counting pass; page numbers then follow the output order.
    /// </summary>
    public void EnsurePagePositions(Action<IZeichenflaeche, int, int>? perPageAfterContent)
    {
        // Neither nested settling nor a counting pass may start another counting pass.
        if (_inPagePositioning || _inCrossReferencePreparation || _countingPagesOnly) return;
        // Reset before counting, so the counting pass numbers pages in creation order rather than
        // by a stale mapping.
        _pagePositions = null;
        if (!HasPositionedFlow()) return;
        _inPagePositioning = true;
        _countingPagesOnly = true;
        try
        {
            // A counting pass gives each container's page range; the real order is computed from
            // that, not from the pass's own output.
            RunPass(null);
            var order = ComputePageOrder(_lastPageCount);
            _pagePositions = order != null ? Invert(order) : null;
        }
        catch (InvalidOperationException) { _pagePositions = null; }
        finally { _countingPagesOnly = false; _inPagePositioning = false; }
    }

    private void StoreRenderedPageOrder(int[]? order)
    {
        // Only a real pass records what the output saw; counting and cross-reference passes would
        // otherwise overwrite it.
        if (_countingPagesOnly || _inCrossReferencePreparation) return;
        _renderedPagePositions = order == null ? null : Invert(order);
        _renderedFlowPageRanges = _flowPageRanges.ToArray();
    }

    private int RenderedPosition(int index)
    {
        var positions = _renderedPagePositions;
        if (positions == null || index >= positions.Length) return index;
        return positions[index];
    }

    private bool HasPageFootnotes() => _flowRegions.Any(r => r.PageFootnotes);

    /// <summary>Draws the collected footnotes at the foot of the pages of regions with page footnotes.</summary>
    private void DrawPageFootnotes(FootnoteCollector? collector, List<IZeichenflaeche> surfaces)
    {
        if (collector == null || !HasPageFootnotes()) return;
        var byPage = collector.ByPage();
        foreach (var (container, firstPage, pageCount) in _flowPageRanges)
        {
            if (container is not FlowRegion region || !region.PageFootnotes) continue;
            // p is a creation index, the same index footnotes were collected under.
            for (int p = firstPage; p < firstPage + pageCount && p < surfaces.Count; p++)
                if (byPage.TryGetValue(p, out var marks))
                    FootnoteCollector.DrawFoot(surfaces[p], marks, region.XOnPage(p), region.Width, region.Y);
        }
    }

    /// <summary>Sections of the document's flows.</summary>
    public IList<FlowSectionRange> Sections { get; } = new List<FlowSectionRange>();

    /// <summary>Document fields.</summary>
    public IList<DocumentField> DocumentFields { get; } = new List<DocumentField>();

    /// <summary>Document info: category.</summary>
    public string? Category { get; set; }

    /// <summary>Document info: comments.</summary>
    public string? Comments { get; set; }

    /// <summary>Document info: company.</summary>
    public string? Company { get; set; }

    /// <summary>Document info: content status.</summary>
    public string? ContentStatus { get; set; }

    /// <summary>Document info: creation date.</summary>
    public DateTimeOffset? Created { get; set; }

    /// <summary>Document info: last modified by.</summary>
    public string? LastModifiedBy { get; set; }

    /// <summary>
    /// Takes over the flow containers of another document, in its order.
    /// </summary>
    public void AdoptFlowContainers(LayoutDocument source)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));
        foreach (var container in source.FlowContainersInOrder)
        {
            // Only regions and column blocks are taken, not parity breaks; the source keeps its
            // containers as well.
            if (container is FlowRegion region) { _flowRegions.Add(region); _flow.Add(region); }
            else if (container is MultiColumnRegion columns) { _columnRegions.Add(columns); _flow.Add(columns); }
        }
    }

    /// <summary>
    /// Appends the flow containers of another document at the end of this one.
    /// </summary>
    public void AppendFlowContainers(LayoutDocument source)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));
        // Adopting from itself would add to _flow while enumerating it, which List enumeration
        // rejects.
        if (ReferenceEquals(source, this)) throw new ArgumentException(LayoutStrings.CannotAppendSelf(), nameof(source));
        AdoptFlowContainers(source);
    }

    /// <summary>Removes all pages.</summary>
    public void ClearPages() => _pages.Clear();

    /// <summary>The page of each run cross-reference target, as settled by <see cref="EnsureRunCrossReferencePages"/>.</summary>
    public IReadOnlyDictionary<string, int>? RunCrossReferencePages { get; private set; }

    /// <summary>
    /// Settles the run cross-reference targets: repeats collecting passes until
    /// the target pages no longer change (at most a few passes).
    /// </summary>
    public void EnsureRunCrossReferencePages(Action<IZeichenflaeche, int, int>? perPageAfterContent)
    {
        // Without any text frame carrying run cross references, no extra passes are run and the
        // previous map is kept.
        if (_inCrossReferencePreparation || _inPagePositioning || !CrossReferenceFamiliesReachable()) return;
        _inCrossReferencePreparation = true;
        try
        {
            // The first pass always differs from the initial null map. A second pass with
            // unchanged targets stops the loop, and after the pass limit the last map stands even
            // if it is still changing.
            for (int pass = 0; pass < MAX_CROSS_REFERENCE_PASSES; pass++)
            {
                var collector = new CrossReferenceCollector();
                RunPass(collector);
                // Targets are stored as output positions, so page positions must be settled before
                // this runs; RenderSzenen does it in that order.
                var pages = MapToPositions(collector.PagesByName);
                if (SamePages(RunCrossReferencePages, pages)) break;
                RunCrossReferencePages = pages;
            }
        }
        catch (InvalidOperationException) { }
        finally { _inCrossReferencePreparation = false; }
    }

    private static bool SamePages(IReadOnlyDictionary<string, int>? previous, IReadOnlyDictionary<string, int> current)
    {
        // A missing previous map or a different count always counts as changed.
        if (previous == null || previous.Count != current.Count) return false;
        foreach (var (name, page) in current)
            if (!previous.TryGetValue(name, out var prev) || prev != page) return false;
        return true;
    }

    /// <summary>True when any page or flow object contains text frames with run cross references.</summary>
    private bool CrossReferenceFamiliesReachable()
    {
        foreach (var page in _pages)
            foreach (var obj in page.Objects)
                if (ReachesCrossReferences(obj, 0)) return true;
        foreach (var region in _flowRegions)
            foreach (var obj in region.Objects)
                if (ReachesCrossReferences(obj, 0)) return true;
        foreach (var columns in _columnRegions)
            foreach (var obj in columns.Objects)
                if (ReachesCrossReferences(obj, 0)) return true;
        return false;
    }

    private static bool ReachesCrossReferences(LayoutObject obj, int depth)
    {
        // Beyond this depth the search gives up and reports no cross references for that branch.
        if (depth > MAX_NACHLAUF_SIEHE) return false;
        if (obj is TextFrame { HatLaufQuerverweise: true }) return true;
        foreach (var child in obj.Children)
            if (ReachesCrossReferences(child, depth + 1)) return true;
        return false;
    }

    /// <summary>A page parity break between flow containers.</summary>
    private readonly record struct BreakSpec(PageParity Parity, PageSize FillerPageSize);
}
