using AlnoTo.Fonts;
using AlnoTo.Text;
using AlnoTo.Text.Hyphenation;

namespace AlnoTo.Layout;

/// <summary>
/// A block of text laid out into a box at a specific size. Flat text routes
/// through <see cref="TextLayout.Layout"/>; styled content ("runs") through
/// <see cref="TextLayout.LayoutRuns"/>. Each call is a one-shot fit; the
/// remainder is handed on via <see cref="Continuation"/> to flow across containers.
/// </summary>
public sealed class TextFrame : LayoutObject
{
    /// <summary>Height of the unbounded measuring box.</summary>
    private const double HeightCap = 1e6;

    /// <summary>Shown in place of a cross-reference whose target page is unknown.</summary>
    public const string UnresolvedCrossReference = "?";

    /// <summary>
    /// The width the last layout resolved (available ∩ FrameSize), read by
    /// <see cref="Draw"/> without re-measuring. Zero before any layout.
    /// </summary>
    private double _lastWidth;
    /// <summary>
    /// Box height the last layout resolved, insets included. It is 0 before layout, which sends
    /// Draw to FrameSize.Height.
    /// </summary>
    private double _fixedHeight;
    /// <summary>
    /// Inner text height the last layout placed. -1 marks "not laid out yet" for vertical
    /// alignment.
    /// </summary>
    private double _renderedHeight = -1;
    private readonly IReadOnlyList<StyledRun>? _runs;
    private LineSpacing? _lineSpacing;
    private string? _hyphenationLanguage;
    private TextStyle? _resolvedStyle;
    private IReadOnlyDictionary<string, int>? _crossReferencePages;

    /// <summary>
    /// Where the last line's baseline fell measured down from the top INSET of
    /// the laid-out box, or <c>null</c> before any layout or when no line was set.
    /// </summary>
    public double? LastBaselineFromTop { get; private set; }

    public TextFrame(string text, TextStyle? style = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        Text = text;
        Style = style ?? new TextStyle(StandardFont.Helvetica, 12);
    }

    public TextFrame(IReadOnlyList<StyledRun> runs, TextStyle? style = null)
    {
        ArgumentNullException.ThrowIfNull(runs);

        // Snapshot runs once at construction so later changes to the caller's
        // collection do not leak into this frame. Turn a null entry into a
        // clear ArgumentNullException rather than a later
        // NullReferenceException in the Select below.
        var snapshot = new List<StyledRun>(runs.Count);
        foreach (var r in runs)
        {
            snapshot.Add(r ?? throw new ArgumentNullException(nameof(runs),
                "TextFrame runs must not contain null entries."));
        }
        _runs = snapshot;
        // Text mirrors the concatenated run text for callers that read Text. Layout and drawing of
        // a runs frame use the runs.
        Text = string.Concat(snapshot.Select(r => r.Text));
        Style = style ?? new TextStyle(StandardFont.Helvetica, 12);
    }

    public string Text { get; }
    /// <summary>
    /// A null _runs marks a flat frame. A frame built from an empty run list still lays out and
    /// draws as runs.
    /// </summary>
    public IReadOnlyList<StyledRun> Runs => _runs ?? Array.Empty<StyledRun>();
    public TextStyle Style { get; }

    /// <summary>
    /// Font library for measurement and embedded drawing. Null falls back to
    /// a fresh library at layout time.
    /// </summary>
    public FontLibrary? Fonts { get; set; }

    /// <summary>
    /// Exclusion regions the text wraps around. Null (or empty) keeps the
    /// classic full-width flow.
    /// </summary>
    public IReadOnlyList<WrapObstacle>? WrapObstacles { get; set; }

    /// <summary>
    /// Document-wide default-tab settings, used as the fallback when this
    /// frame's style carries no tabs of its own.
    /// </summary>
    public TabStopSettings? DocumentTabStops { get; set; }

    /// <summary>
    /// Line-numbering state for this frame, or null when no line numbers
    /// are drawn.
    /// </summary>
    public LineNumberState? LineNumbers { get; set; }

    /// <summary>
    /// Minimum number of lines the paragraph must present inside one box, or
    /// <c>0</c> when off.
    /// </summary>
    public int MinLinesTogether { get; set; }

    /// <summary>
    /// Source identity (story key, part index) of the text this frame carries.
    /// <see cref="Draw"/> scopes the canvas to this key while it draws; null
    /// leaves the canvas's key untouched.
    /// </summary>
    public (int StoryKey, int Index)? SourceKey { get; set; }

    /// <summary>
    /// Per-paragraph keep wishes: do not split the paragraph across a box
    /// boundary, nor separate it from the paragraph that follows.
    /// </summary>
    public bool KeepParagraphTogether
    {
        get => KeepTogether;
        set => KeepTogether = value;
    }

    public bool KeepWithNextParagraph
    {
        get => KeepWithNext;
        set => KeepWithNext = value;
    }

    /// <summary>
    /// Force a box break BEFORE this frame.
    /// </summary>
    public bool BreakBefore
    {
        get => _breakBefore;
        set => _breakBefore = value;
    }
    private bool _breakBefore;

    /// <summary>
    /// Force a box break AFTER this frame.
    /// </summary>
    public bool BreakAfter
    {
        get => _breakAfter;
        set => _breakAfter = value;
    }
    private bool _breakAfter;

    /// <summary>
    /// Paragraph line-spacing wish. Null (the default) leaves the style's
    /// line height untouched; <see cref="EffectiveStyle"/> folds a resolved
    /// value into the line height.
    /// </summary>
    public LineSpacing? LineSpacing
    {
        get => _lineSpacing;
        set => _lineSpacing = value;
    }

    /// <summary>
    /// Runtime hyphenation for THIS span, or null when the span is not
    /// hyphenated at layout (see <see cref="EffectiveText"/>).
    /// </summary>
    public Hyphenator? Hyphenator
    {
        get => _hyphenator;
        set => _hyphenator = value;
    }
    private Hyphenator? _hyphenator;

    /// <summary>
    /// Whether runtime hyphenation applies to this span's text, or null to let
    /// the enclosing hyphenation scope decide.
    /// </summary>
    public bool? HyphenationEnabled
    {
        get => _hyphenationEnabled;
        set => _hyphenationEnabled = value;
    }
    private bool? _hyphenationEnabled;

    /// <summary>
    /// The chosen hyphenation language tag; null leaves the choice to the
    /// scope.
    /// </summary>
    public string? HyphenationLanguage
    {
        get => _hyphenationLanguage;
        set => _hyphenationLanguage = value;
    }

    /// <summary>
    /// Insets between the laid-out box and its text area. They shrink the
    /// wrap measure and add to the measured height.
    /// Non-finite/negative components coerce to 0.
    /// </summary>
    public BoxInsets Padding
    {
        get => _padding;
        set => _padding = new BoxInsets(
            NonNegative(value.Top), NonNegative(value.Right),
            NonNegative(value.Bottom), NonNegative(value.Left));
    }
    private BoxInsets _padding;

    /// <summary>
    /// How the text sits in a box TALLER than its laid-out height.
    /// </summary>
    public VerticalAlignment VerticalAlignment
    {
        get => _vAlign;
        set => _vAlign = value;
    }
    private VerticalAlignment _vAlign;

    /// <summary>
    /// NaN, infinities, negatives and zero all become 0; a left inset of -3 is stored as 0.
    /// </summary>
    private static double NonNegative(double v) => double.IsFinite(v) && v > 0 ? v : 0;

    /// <summary>
    /// The text actually handed to layout: <see cref="Text"/> after
    /// <see cref="DocumentTextTransform"/> and, when set, hyphenated by
    /// <see cref="Hyphenator"/> with soft hyphens.
    /// </summary>
    public string EffectiveText => ApplyHyphenation(FilterText(Text), Hyphenator);

    /// <summary>
    /// Optional text filter applied before layout and hyphenation. Null
    /// (default) leaves <see cref="EffectiveText"/> identical to the plain text.
    /// </summary>
    public Func<string, string>? DocumentTextTransform { get; set; }

    /// <summary>
    /// The enclosing story's hyphenation scope, overridden by a run's own
    /// hyphenation switch when it carries one.
    /// </summary>
    public HyphenationSetting InheritedHyphenation { get; set; }

    /// <summary>
    /// The document's hyphenator, used when resolving a run's hyphenation
    /// setting.
    /// </summary>
    public Hyphenator? DocumentHyphenator { get; set; }

    public IReadOnlyList<StyledRun> EffectiveRuns
    {
        get
        {
            var runs = _runs ?? Array.Empty<StyledRun>();
            if (runs.Count == 0) return runs;

            // Only runs carrying their own hyphenation switch need a per-run
            // resolution.
            bool any = false;
            for (int i = 0; i < runs.Count; i++)
            {
                if (runs[i].Hyphenate.HasValue
                    || !string.IsNullOrWhiteSpace(runs[i].HyphenationLanguage))
                {
                    any = true;
                    break;
                }
            }
            if (!any)
            {
                // Without per-run switches the frame's hyphenator, text
                // transform and cross-reference numbers apply to every
                // text run; with none of them the runs pass unchanged.
                if (Hyphenator is null && DocumentTextTransform is null
                    && !HatLaufQuerverweise)
                {
                    return runs;
                }
                var passthrough = new StyledRun[runs.Count];
                for (int i = 0; i < runs.Count; i++)
                {
                    var r = runs[i];
                    // Inline runs keep their text; transform, hyphenation and page numbers touch
                    // text runs only.
                    passthrough[i] = r.Inline is not null ? r : r with
                    {
                        Text = ApplyHyphenation(RunText(r), Hyphenator)
                    };
                }
                return passthrough;
            }

            var resolved = new StyledRun[runs.Count];
            for (int i = 0; i < runs.Count; i++)
            {
                var run = runs[i];
                if (run.Inline is not null)
                {
                    // Inline runs pass through unchanged.
                    resolved[i] = run;
                    continue;
                }
                // The run's own switch overrides the inherited scope and is resolved against
                // DocumentHyphenator. In this branch the frame's Hyphenator plays no part, and a
                // null result leaves the run unhyphenated.
                var h = HyphenationResolver.Resolve(
                    InheritedHyphenation.Override(
                        new HyphenationSetting(run.Hyphenate, run.HyphenationLanguage)),
                    DocumentHyphenator);
                var text = RunText(run);
                // With no hyphenator and RunText returning the very same string, the original run
                // object is reused instead of copied.
                resolved[i] = (h is null && ReferenceEquals(text, run.Text))
                    ? run
                    : run with { Text = ApplyHyphenation(text, h) };
            }
            return resolved;
        }
    }

    private string FilterText(string text) =>
        DocumentTextTransform is null ? text : DocumentTextTransform(text);

    /// <summary>
    /// U+00AD is the soft hyphen, invisible unless a line breaks at it.
    /// </summary>
    private static string ApplyHyphenation(string text, Hyphenator? hyphenator)
        => hyphenator is null ? text : hyphenator.HyphenateText(text, '\u00AD');

    /// <summary>
    /// Stamp the enclosing box's resolved run style, used instead of
    /// <see cref="Style"/> as the base of <see cref="EffectiveStyle"/>.
    /// </summary>
    public void ApplyResolvedStyle(TextStyle? style) => _resolvedStyle = style;

    /// <summary>
    /// Frame style with the document default tabs (when the style has none)
    /// and the frame's line-spacing wish applied. Every measure and draw of
    /// this frame shares THIS value.
    /// </summary>
    public TextStyle EffectiveStyle
    {
        get
        {
            var style = _resolvedStyle ?? Style;
            // Document tabs apply only when the style has none; the style's own tabs win.
            if (style.Tabs is null && DocumentTabStops is not null)
            {
                style = style with
                {
                    Tabs = DocumentTabStops
                };
            }
            // Line-spacing wish folded in (never mutates Style); a wish
            // that resolves to no height keeps the style's line height.
            var ls = LineSpacing;
            if (ls is not null)
            {
                // A wish that resolves to null keeps the style's line height.
                if (ls.Resolve(style.FontSize, style.LineHeight) is { } lh)
                {
                    style = style with
                    {
                        LineHeight = lh
                    };
                }
            }
            return style;
        }
    }

    /// <summary>
    /// Free horizontal lanes for a row band of the text area, minus every
    /// obstacle. Null (no provider) when no obstacles are stamped, when an
    /// input is not finite, or when <see cref="Sizing"/> is
    /// <see cref="SizingMode.AutoSize"/>. Obstacle coordinates are translated by
    /// <paramref name="offsetX"/>/<paramref name="offsetY"/> into the area's.
    /// </summary>
    private TextLineBandProvider? MakeRowProvider(
        double areaX, double areaWidth, double offsetX, double offsetY)
    {
        var obstacles = WrapObstacles;
        // No obstacles, or any non-finite input, yields no provider and the full-width flow.
        if (obstacles is null || obstacles.Count <= 0
            || !double.IsFinite(areaX) || !double.IsFinite(areaWidth)
            || !double.IsFinite(offsetX) || !double.IsFinite(offsetY))
        {
            return null;
        }
        // Fit mode ignores obstacles and lays the text at full width.
        if (Sizing == SizingMode.AutoSize)
        {
            return null;
        }

        double aLeft = areaX, aRight = areaX + areaWidth;
        return (rowTop, rowBottom) =>
        {
            var lanes = new List<(double L, double R)> { (aLeft, aRight) };
            List<(double Start, double End)>? transient = null;
            foreach (var o in obstacles)
            {
                double oBottom = o.Bottom - offsetY, oTop = o.Top - offsetY;
                // Rows run in y-up space with rowTop above rowBottom. A row that only touches the
                // obstacle's top or bottom edge is not blocked.
                if (rowTop <= oBottom || rowBottom >= oTop) continue; // no rows

                if (o.JumpBelow)
                {
                    double oLeftJ = o.Left - offsetX;
                    if (o.Right - offsetX <= aLeft || oLeftJ >= aRight) continue;
                    // A jump-below obstacle that overlaps both row and area wins outright. One
                    // zero-width flagged band is returned, and cuts already made by earlier
                    // obstacles are dropped.
                    return new[] { new TextLineBand(aLeft, 0, true) };
                }

                // Contour obstacle: cut the line's span by the contour's
                // blocked x ranges for this row band.
                if (o.Contour is { } contour)
                {
                    // One scratch list serves every contour obstacle of this row. It is cleared
                    // before each query so spans never carry over.
                    transient ??= new List<(double Start, double End)>();
                    transient.Clear();
                    contour.BlockedIntervals(
                        rowTop + offsetY, rowBottom + offsetY, transient);
                    foreach (var blocked in transient)
                    {
                        Subtract(lanes, blocked.Start - offsetX, blocked.End - offsetX);
                    }
                    if (lanes.Count != 0) continue;
                    // An empty band array means no room at all on this row, unlike a null
                    // provider, which means no obstacles.
                    return Array.Empty<TextLineBand>();
                }

                double oLeft = o.Left - offsetX, oRight = o.Right - offsetX;
                if (oRight <= aLeft || oLeft >= aRight) continue; // column apart

                (double L, double R) cut = o.Side switch
                {
                    TextWrapSide.LeftOnly => (oLeft, aRight),
                    TextWrapSide.RightOnly => (aLeft, oRight),
                    _ => (oLeft, oRight),
                };
                Subtract(lanes, cut.L, cut.R);
                if (lanes.Count == 0) return Array.Empty<TextLineBand>(); // hole
            }

            var bands = new TextLineBand[lanes.Count];
            for (int i = 0; i < lanes.Count; i++)
            {
                bands[i] = new TextLineBand(
                    lanes[i].L, lanes[i].R - lanes[i].L, false);
            }
            return bands;
        };
    }

    /// <summary>
    /// Punch the blocked span out of the free-lane list, keeping the parts
    /// left and right of it.
    /// </summary>
    private static void Subtract(List<(double L, double R)> free, double L, double R)
    {
        // An empty or inverted span cuts nothing.
        if (R <= L) return;
        // Walking backwards keeps unvisited indices stable while lanes are removed and inserted at
        // k.
        for (int k = free.Count - 1; k >= 0; k--)
        {
            var (fl, fr) = free[k];
            if (R <= fl || L >= fr) continue;
            free.RemoveAt(k);
            // The right part is inserted first so the left part lands before it. Cutting (30,60)
            // from (0,100) leaves (0,30),(60,100) in order.
            if (R < fr) free.Insert(k, (R, fr));
            if (L > fl) free.Insert(k, (fl, L));
        }
    }

    public override LayoutObject ResolveBindings(Func<string, string> substitute)
    {
        TextFrame resolved;
        if (_runs is not null)
        {
            // Substitute placeholders within each run independently;
            // styling stays per run.
            var resolvedRuns = new List<StyledRun>(_runs.Count);
            foreach (var r in _runs)
            {
                // Inline runs have no text to substitute.
                resolvedRuns.Add(r.Inline is not null
                    ? r
                    : r with { Text = substitute(r.Text) });
            }
            resolved = new TextFrame(resolvedRuns, Style);
        }
        else
        {
            resolved = new TextFrame(substitute(Text), Style);
        }
        resolved.Fonts = Fonts;
        resolved.LineNumbers = LineNumbers;
        resolved.LineSpacing = LineSpacing;
        resolved.BreakBefore = BreakBefore;
        resolved.BreakAfter = BreakAfter;
        resolved.Padding = Padding;
        resolved.DocumentTabStops = DocumentTabStops;
        resolved.Hyphenator = Hyphenator;
        resolved.HyphenationEnabled = HyphenationEnabled;
        resolved.HyphenationLanguage = HyphenationLanguage;
        resolved.InheritedHyphenation = InheritedHyphenation;
        resolved.DocumentHyphenator = DocumentHyphenator;
        resolved.SourceKey = SourceKey;
        CopyBaseTo(resolved);
        return resolved;
    }

    public override LayoutObject Clone()
    {
        // The runs constructor takes a fresh snapshot, so the clone never shares a run list with
        // this frame.
        var c = _runs is not null ? new TextFrame(_runs, Style) : new TextFrame(Text, Style);
        c.Fonts = Fonts;
        c.LineNumbers = LineNumbers;
        c.BreakBefore = BreakBefore;
        c.BreakAfter = BreakAfter;
        c.MinLinesTogether = MinLinesTogether;
        c.LineSpacing = LineSpacing;
        c.SourceKey = SourceKey;
        c.Padding = Padding;
        c.VerticalAlignment = VerticalAlignment;
        c.DocumentTabStops = DocumentTabStops;
        c.Hyphenator = Hyphenator;
        c.HyphenationEnabled = HyphenationEnabled;
        c.HyphenationLanguage = HyphenationLanguage;
        c.InheritedHyphenation = InheritedHyphenation;
        c.DocumentHyphenator = DocumentHyphenator;
        c.DocumentTextTransform = DocumentTextTransform;
        c.CrossReferencePages = CrossReferencePages;
        c.WrapObstacles = WrapObstacles;
        CopyBaseTo(c);
        return c;
    }

    /// <summary>
    /// Line counts at the box width (or the frame's own width when the box
    /// has none): the lines that fit inside the box height, and the lines
    /// the whole text needs. Flat layout only; runs return (0,0).
    /// </summary>
    public (int NarrowLines, int BaseLines) LineFit(Size box)
    {
        if (_runs is not null) return (0, 0);
        double narrow = box.Width > 0 ? box.Width : FrameSize.Width;
        // The negated test also rejects NaN.
        if (!(narrow > 0)) return (0, 0);
        var fonts = Fonts ?? new FontLibrary();
        var style = EffectiveStyle;
        var measure = StyleFontResolver.MeasureFor(style, fonts);
        string text = EffectiveText;
        int narrowLines = TextLayout.Layout(
            text, 0, 0, narrow, HeightCap, style, measure).LineCount;
        // With no box height, both layouts use HeightCap, so NarrowLines equals BaseLines.
        double height = box.Height > 0 ? box.Height : HeightCap;
        int narrowInSame = height > 0
            ? TextLayout.Layout(text, 0, 0, narrow, height, style, measure).LineCount
            : 0;
        return (narrowInSame, narrowLines);
    }

    /// <summary>
    /// Continuation frame for overflow text, carrying the state the follow-on
    /// box needs to measure and draw exactly like the original: fonts, tabs,
    /// hyphenation, link, line numbering, line spacing, source key, padding,
    /// vertical alignment, wrap obstacles and resolved style.
    /// </summary>
    public TextFrame Continuation(string text) =>
        new(text, Style)
        {
            Fonts = Fonts,
            DocumentTabStops = DocumentTabStops,
            Hyphenator = Hyphenator,
            HyphenationEnabled = HyphenationEnabled,
            HyphenationLanguage = HyphenationLanguage,
            InheritedHyphenation = InheritedHyphenation,
            DocumentHyphenator = DocumentHyphenator,
            LinkUrl = LinkUrl,
            LinkTarget = LinkTarget,
            LineNumbers = LineNumbers,
            LineSpacing = LineSpacing,
            MinLinesTogether = MinLinesTogether,
            SourceKey = SourceKey,
            Padding = Padding,
            VerticalAlignment = VerticalAlignment,
            WrapObstacles = WrapObstacles,
            _resolvedStyle = _resolvedStyle
        };

    public override LayoutResult Layout(Size available)
    {
        var fonts = Fonts ?? new FontLibrary();
        var style = EffectiveStyle;

        // A fixed frame width caps the wrap width at the frame; otherwise
        // the full available width is used.
        double wrapWidth = FrameSize.Width > 0
            ? Math.Min(available.Width, FrameSize.Width) : available.Width;

        if (_runs is not null)
        {
            return LayoutRuns(
                available,
                fonts,
                style,
                wrapWidth);
        }

        var measure = StyleFontResolver.MeasureFor(style, fonts);

        // The layout text is EffectiveText — the input text after transform
        // and hyphenation.
        string text = EffectiveText;
        // y grows upward, so Y + FrameSize.Height is the frame's top edge, and the top inset is
        // subtracted from it.
        double frameBottom = Y + FrameSize.Height;
        var pad = _padding;
        // The padding insets the wrap width; measured height grows by
        // top + bottom.
        double innerW = Math.Max(0, wrapWidth - pad.Left - pad.Right);
        double innerTop = frameBottom - pad.Top;

        // This first pass runs in the unbounded box to get the full natural height. With no width
        // left, nothing is placed: zero height and all text remaining.
        var block = innerW > 0
            ? TextLayout.Layout(
                text, 0, 0, innerW, HeightCap, style, measure,
                MakeRowProvider(0, innerW, X + pad.Left, innerTop - HeightCap))
            : new TextLayoutResult(Array.Empty<PositionedWord>(), text, 0, 0);
        var size = new Size(
            wrapWidth,
            block.ConsumedHeight + pad.Top + pad.Bottom);
        _lastWidth = wrapWidth;
        LastBaselineFromTop = block.Words.Count > 0
            ? HeightCap - block.Words[^1].Baseline + pad.Top // last line's baseline, measured from the top INSET of the box
            : null;

        // In Fit mode _fixedHeight includes the insets and _renderedHeight excludes them, so Draw
        // finds no spare height to align into.
        if (Sizing == SizingMode.AutoSize)
        {
            // Shrink-to-fit: report the content height and never overflow.
            _fixedHeight = size.Height;
            _renderedHeight = block.ConsumedHeight;
            return new LayoutResult(size, size, null);
        }

        double fixedH = FrameSize.Height > 0
            ? Math.Min(available.Height, FrameSize.Height) : available.Height;
        // A fixed height's content budget shrinks by the vertical insets.
        double innerH = Math.Max(0, fixedH - pad.Top - pad.Bottom);

        // The second pass is bounded by the inner height of the box; its remainder becomes the
        // overflow.
        var natural = innerW > 0 && innerH > 0
            ? TextLayout.Layout(
                text, 0, 0, innerW, innerH, style, measure,
                MakeRowProvider(0, innerW, X + pad.Left, innerTop - innerH))
            : new TextLayoutResult(Array.Empty<PositionedWord>(), text, 0, 0);
        _fixedHeight = fixedH;
        _renderedHeight = natural.ConsumedHeight;

        LayoutObject? overflow = null;
        // A continuation is made only when at least one line was placed, so a box that takes
        // nothing never hands the same text onward again.
        if (natural.RemainingText.Length > 0 && natural.ConsumedHeight > 0)
        {
            overflow = Continuation(natural.RemainingText);
        }

        // The first size is what this box holds and the second the full unbounded size. For 200
        // points of text, insets 5 + 5, and a box fitting 96, this reports 106 and 210.
        return new LayoutResult(
            new Size(wrapWidth, natural.ConsumedHeight + pad.Top + pad.Bottom),
            size,
            overflow);
    }

    private LayoutResult LayoutRuns(
        Size available,
        FontLibrary fonts,
        TextStyle baseStyle,
        double wrapWidth)
    {
        var runs = EffectiveRuns;
        var runMeasure = StyleFontResolver.RunMeasureFor(fonts);

        double frameBottom = Y + FrameSize.Height;
        var pad = _padding;
        double innerW = Math.Max(0, wrapWidth - pad.Left - pad.Right);
        double innerTop = frameBottom - pad.Top;

        var block = innerW > 0
            ? TextLayout.LayoutRuns(
                runs, 0, 0, innerW, HeightCap, baseStyle, runMeasure,
                MakeRowProvider(0, innerW, X + pad.Left, innerTop - HeightCap))
            : new RunLayoutResult(Array.Empty<PositionedRun>(), runs, 0, 0);
        var size = new Size(
            wrapWidth,
            block.ConsumedHeight + pad.Top + pad.Bottom);
        _lastWidth = wrapWidth;
        LastBaselineFromTop = block.Pieces.Count > 0
            ? HeightCap - block.Pieces[^1].Baseline + pad.Top // last line's baseline, measured from the top INSET of the box
            : null;

        if (Sizing == SizingMode.AutoSize)
        {
            // Shrink-to-fit: report the content height and never overflow.
            _fixedHeight = size.Height;
            _renderedHeight = block.ConsumedHeight;
            return new LayoutResult(size, size, null);
        }

        double fixedH = FrameSize.Height > 0
            ? Math.Min(available.Height, FrameSize.Height) : available.Height;
        double innerH = Math.Max(0, fixedH - pad.Top - pad.Bottom);

        var natural = innerW > 0 && innerH > 0
            ? TextLayout.LayoutRuns(
                runs, 0, 0, innerW, innerH, baseStyle, runMeasure,
                MakeRowProvider(0, innerW, X + pad.Left, innerTop - innerH))
            : new RunLayoutResult(Array.Empty<PositionedRun>(), runs, 0, 0);
        _fixedHeight = fixedH;
        _renderedHeight = natural.ConsumedHeight;

        LayoutObject? overflow = null;
        if (natural.RemainingRuns.Count > 0 && natural.ConsumedHeight > 0)
        {
            overflow = new TextFrame(natural.RemainingRuns, Style)
            {
                Fonts = Fonts,
                CrossReferencePages = CrossReferencePages,
                DocumentTabStops = DocumentTabStops,
                LinkUrl = LinkUrl,
                LinkTarget = LinkTarget,
                LineNumbers = LineNumbers,
                LineSpacing = LineSpacing,
                MinLinesTogether = MinLinesTogether,
                SourceKey = SourceKey
            };
        }

        return new LayoutResult(
            new Size(wrapWidth, natural.ConsumedHeight + pad.Top + pad.Bottom),
            size,
            overflow);
    }

    public override void Draw(IZeichenflaeche canvas, double originX, double originY)
    {
        ArgumentNullException.ThrowIfNull(canvas);

        double x = originX + X;
        double y = originY + Y;
        // Draw reuses the width and height the last layout resolved, falling back to FrameSize
        // before any layout.
        double width = _lastWidth > 0 ? _lastWidth : FrameSize.Width;
        double height = _fixedHeight > 0 ? _fixedHeight : FrameSize.Height;
        // Returning before Save keeps Save and Restore balanced.
        if (!double.IsFinite(x) || !double.IsFinite(y)
            || !double.IsFinite(width) || !double.IsFinite(height)
            || width <= 0 || height <= 0)
        {
            return;
        }
        // Rotation, opacity, blend mode, flips and drop shadow wrap the
        // whole frame in one saved graphics state.
        double rot = double.IsFinite(Rotation) ? Rotation : 0;
        double opa = double.IsFinite(Opacity) ? Opacity : 1;
        bool modifiers = rot != 0 || opa != 1 || BlendMode is not null
            || FlipH || FlipV || DropShadow is not null;
        double cx = 0, cy = 0;
        if (modifiers)
        {
            canvas.Save();
            // Rotation and flips pivot on the box centre.
            cx = x + width / 2;
            cy = y + height / 2;
            ApplyObjectTransform(canvas, rot, cx, cy);
            if (opa != 1) canvas.SetOpacity(opa);
            if (BlendMode is { } blend) canvas.SetBlendMode(blend);
        }
        // Effects behind the glyphs (and the paragraph fill, below).
        DrawDropShadow(canvas, x, y, width, height);
        DrawGlowBehind(canvas, x, y, width, height);

        var pad = Padding;
        double innerX = x + pad.Left, innerW = width - pad.Left - pad.Right;
        double innerH = height - pad.Top - pad.Bottom;
        // Vertical alignment: a box TALLER than the laid-out text shifts it
        // down by none, half or all of the spare height.
        double margin = _renderedHeight >= 0
            ? Math.Max(0, innerH - _renderedHeight)
            : 0;
        double vOff = _vAlign switch
        {
            VerticalAlignment.Middle => margin / 2,
            VerticalAlignment.Bottom => margin,
            _ => 0.0
        };
        double textBottom = y + pad.Bottom;
        // The text block keeps its bottom and loses vOff from its height, so its top edge moves
        // down by exactly the alignment shift.
        double textHeight = innerH - vOff;

        // Obstacles are shifted by the same amounts the text area moved: the gap between
        // FrameSize's height and the drawn height, plus the alignment shift. Each row then meets
        // the obstacles where it met them during layout.
        TextLineBandProvider? drawRows = MakeRowProvider(
            innerX, innerW, 0, FrameSize.Height - height + vOff);

        // Paragraph fill and rules above/below, wrapped in a save/restore so
        // their colours and line widths do not leak into following drawing.
        var style = EffectiveStyle;
        if (style.HasParagraphDecoration)
        {
            canvas.Save();
            var bg = style.ParagraphBackgroundColor;
            if (bg is not null)
            {
                canvas.SetFillColor(bg);
                // The fill covers the whole box, insets included.
                canvas.DrawRectangle(x, y, width, height, true, false);
            }
            var ruleAbove = style.RuleAboveColor;
            if (ruleAbove is not null)
            {
                canvas.SetStrokeColor(ruleAbove);
                canvas.SetLineWidth(
                    double.IsFinite(style.RuleAboveWidth) && style.RuleAboveWidth > 0
                        ? style.RuleAboveWidth : 0.5);
                // With y upward, the rule above runs along the top edge y + height and the rule
                // below along y.
                canvas.DrawLine(x, y + height, x + width, y + height);
            }
            var ruleBelow = style.RuleBelowColor;
            if (ruleBelow is not null)
            {
                canvas.SetStrokeColor(ruleBelow);
                canvas.SetLineWidth(
                    double.IsFinite(style.RuleBelowWidth) && style.RuleBelowWidth > 0
                        ? style.RuleBelowWidth : 0.5);
                canvas.DrawLine(x, y, x + width, y);
            }
            canvas.Restore();
        }

        // Scope the text drawing to this frame's source key, restoring the
        // canvas's previous key afterwards.
        var priorSourceKey = canvas.SourceKey;
        if (SourceKey is { } sk)
        {
            canvas.SourceKey = sk;
        }

        IReadOnlyList<double> wordBaselines;
        // No text area means no baselines, so no line numbers are drawn either.
        if (innerW <= 0 || textHeight <= 0)
        {
            wordBaselines = Array.Empty<double>();
        }
        else if (_runs is not null) // Runs win over flat Text (frame invariant).
        {
            wordBaselines = canvas
                .DrawRunBlock(EffectiveRuns, innerX, textBottom,
                    innerW, textHeight, EffectiveStyle,
                    drawRows)
                .Pieces
                .Select(p => p.Baseline)
                .ToList();
        }
        else
        {
            wordBaselines = canvas
                .DrawTextBlock(
                    EffectiveText, innerX, textBottom,
                    innerW, textHeight, EffectiveStyle,
                    drawRows)
                .Words
                .Select(w => w.Baseline)
                .ToList();
        }
        // The prior key is put back even when this frame set none, leaving the canvas as found.
        canvas.SourceKey = priorSourceKey;

        // One line number per distinct visual line baseline, set into the
        // gutter left of the text area.
        var ln = LineNumbers;
        if (ln is not null && ln.Active && wordBaselines.Count > 0)
        {
            DrawLineNumbers(canvas, wordBaselines, innerX, ln);
        }

        DrawFrontEffects(canvas, x, y, width, height);
        if (modifiers) canvas.Restore();
    }

    private static void DrawLineNumbers(
        IZeichenflaeche canvas,
        IReadOnlyList<double> baselines,
        double innerX,
        LineNumberState state)
    {
        int step = state.Options.Interval < 1 ? 1 : state.Options.Interval;
        var style = state.Options.Style
                    ?? new TextStyle(
                        StandardFont.Helvetica,
                        8,
                        new[] { 0.4, 0.4, 0.4 });

        // The drawn block reports one baseline per word or piece; collapse
        // them to one line per distinct baseline, taken top-down
        // (most-positive y first in PDF space).
        double? last = null;
        foreach (var baseline in baselines.OrderByDescending(b => b))
        {
            // Words on one visual line share a baseline. Baselines within 0.01 count as one line,
            // including words in separate lanes beside an obstacle.
            if (last is not null && Math.Abs(last.Value - baseline) < 0.01)
            {
                continue;
            }
            last = baseline;
            // Every line advances the counter; only every interval-th line
            // gets a label.
            int n = state.Next(canvas);
            if (n % step != 0)
            {
                continue;
            }

            string label = n.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Right-align the label against the gutter.
            double labelWidth = canvas.MeasureText(label, style.Font, style.FontSize);
            // The label's right edge sits Gutter to the left of the text area. innerX 72, gutter 6
            // and a label 10 wide give x = 56.
            double labelX = innerX - state.Options.Gutter - labelWidth;
            if (double.IsFinite(labelX) && double.IsFinite(baseline))
            {
                canvas.DrawText(label, labelX, baseline, style.Font, style.FontSize, style.Color);
            }
        }
    }

    /// <summary>
    /// Page index (zero-based) per cross-reference name, used to fill in the
    /// text of runs that carry a cross-reference.
    /// </summary>
    public IReadOnlyDictionary<string, int>? CrossReferencePages
    {
        get => _crossReferencePages;
        set => _crossReferencePages = value;
    }

    /// <summary>
    /// True when any run carries a cross-reference name.
    /// </summary>
    public bool HatLaufQuerverweise
    {
        get
        {
            var runs = Runs;
            for (int i = 0; i < runs.Count; i++)
            {
                string? name = runs[i].CrossReferenceName;
                // An empty name counts as no cross-reference, matching RunText.
                if (name is not null && name.Length > 0)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// A run's layout text: the one-based target page for a cross-reference
    /// (or <see cref="UnresolvedCrossReference"/> when unknown), otherwise
    /// the run text after <see cref="DocumentTextTransform"/>.
    /// </summary>
    private string RunText(StyledRun run)
    {
        string? name = run.CrossReferenceName;
        if (name is not null && name.Length > 0)
        {
            var pages = CrossReferencePages;
            if (pages is null || !pages.TryGetValue(name, out int page))
            {
                // A missing map or an unknown name prints the placeholder instead of throwing.
                return UnresolvedCrossReference;
            }
            // Stored pages are zero-based, so index 0 prints as "1". For a cross-reference, the
            // run's own text and the text transform are ignored.
            return (page + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        return FilterText(run.Text);
    }
}
