/*
 * Measures, splits and draws a block of text that is either a plain string or a list of styled
 * runs, within a width taken from the available space and an optional frame size. Layout first
 * lays the text out at a practically unbounded height to get its natural size and last baseline.
 * Unless Sizing holds its default, it then lays the text out again in the frame height and returns
 * the cut-off text as a new frame. Layout stores the wrap width, draw height and text height in
 * fields that Draw reads later, so Draw depends on an earlier Layout and otherwise falls back to
 * FrameSize. Both steps apply the text transform, hyphenation, cross-reference page numbers and
 * wrap obstacles through shared helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlnoTo.Fonts;
using AlnoTo.Text.Hyphenation;

namespace AlnoTo.Layout;

/// <summary>
/// Ein positionsloser Textblock, der in eine Breite umbricht. Layout misst den umbrochenen Text und meldet als
/// Restobjekt den abgeschnittenen Rest.
/// </summary>
public sealed class TextFrame : LayoutObject
{
    /// <summary>Hoehe, mit der ohne Begrenzung gemessen wird.</summary>
    private const double UnboundedHeight = 1e6;

    /// <summary>Seitenzahl, die ein Querverweis ohne bekannte Zielseite zeigt.</summary>
    public const string UnresolvedCrossReference = "?";

    /// <summary>
    /// Der im letzten <see cref="Layout"/> gemessene Grundlinien-Versatz der letzten Zeile von der Oberkante;
    /// <c>null</c>, solange nichts gesetzt wurde.
    /// </summary>
    public double? LastBaselineFromTop { get; private set; }

    /// <summary>Die letzte gemessene Texthoehe; negativ, solange noch nichts gemessen ist.</summary>
    private double _lastTextHeight = -1d;

    /// <summary>
    /// Builds a frame from plain text; a null text throws, and a missing style falls back to
    /// Helvetica at size 12.
    /// </summary>
    public TextFrame(string text, TextStyle? style = null)
    {
        _ = (text ?? throw new ArgumentNullException(nameof(text)));
        Text = text;
        Style = style ?? new TextStyle(StandardFont.Helvetica, 12);
    }

    /// <summary>Textlaeufe mit eigener Schrift/Groesse.</summary>
    private readonly IReadOnlyList<StyledRun>? _runs;

    /// <summary>Der von aussen aufgeloeste Stil; ohne Aufloesung gilt der rohe Stil.</summary>
    private TextStyle? _resolvedStyle;

    public TextFrame(IReadOnlyList<StyledRun> runs, TextStyle? style = null)
    {
        ArgumentNullException.ThrowIfNull(runs);
        // Copies the runs into a new list, so later changes to the caller's list do not affect
        // this frame; a null entry throws here rather than during layout.
        var copy = new List<StyledRun>(runs.Count);
        foreach (var run in runs)
            copy.Add(run ?? throw new ArgumentNullException(nameof(runs), "Ein Textlauf ist null."));
        _runs = copy;
        // Text holds the runs' texts joined without separators, e.g. runs "Hal" and "lo" give
        // "Hallo".
        Text = string.Concat(copy.Select(r => r.Text));
        Style = style ?? new TextStyle(StandardFont.Helvetica, 12);
    }

    /// <summary>Der reine Text; bei Laeufen deren zusammengesetzter Text.</summary>
    public string Text { get; }

    /// <summary>
    /// Plain-text frames report an empty list here, so callers can loop over it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<StyledRun> Runs => _runs ?? Array.Empty<StyledRun>();

    public TextStyle Style { get; }

    /// <summary>Die registrierten Schriften; ohne Bindung gilt die Standardbibliothek.</summary>
    public FontLibrary? Fonts { get; set; }

    /// <summary>Hindernisse, um die der Block links/rechts herum oder darunter umbricht.</summary>
    public IReadOnlyList<WrapObstacle>? WrapObstacles { get; set; }

    /// <summary>Dokumentweiter Tabulatorraster; gilt, wenn der Stil keinen eigenen hat.</summary>
    public TabStopSettings? DocumentTabStops { get; set; }

    /// <summary>Die laufende Zeilennummerierung; unbelegt werden keine Zeilennummern gezeichnet.</summary>
    public LineNumberState? LineNumbers { get; set; }

    public int MinLinesTogether { get; set; }

    public (int Zeile, int Spalte)? SourceKey { get; set; }

    /// <summary>
    /// Aliases the inherited KeepTogether flag, so setting either one changes both;
    /// KeepWithNextParagraph below does the same for KeepWithNext.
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

    public bool BreakBefore { get; set; }

    public bool BreakAfter { get; set; }

    public LineSpacing? LineSpacing { get; set; }

    public AlnoTo.Text.Hyphenation.Hyphenator? Hyphenator { get; set; }

    public bool? HyphenationEnabled { get; set; }

    public string? HyphenationLanguage { get; set; }

    private BoxInsets _padding;

    /// <summary>
    /// Innenabstaende; die Textflaeche zieht sie von der Rahmengroesse ab. Negative oder nicht endliche Werte
    /// werden auf Null gekappt.
    /// </summary>
    public BoxInsets Padding
    {
        get => _padding;
        // Each side passes through Sauber, so a Top of -3 or NaN is stored as 0 while 4 stays 4;
        // Layout and Draw subtract these insets from widths and heights.
        set => _padding = new BoxInsets(
            Sauber(value.Top),
            Sauber(value.Right),
            Sauber(value.Bottom),
            Sauber(value.Left));
    }

    public VerticalAlignment VerticalAlignment { get; set; }

    /// <summary>
    /// Keeps the value only when it is finite and greater than zero; zero, negative values, NaN and
    /// infinities all become 0.
    /// </summary>
    private static double Sauber(double wert)
        => double.IsFinite(wert) && wert > 0 ? wert : 0;

    /// <summary>Der umgeformte und gegebenenfalls getrennte Text.</summary>
    public string EffectiveText
    {
        get
        {
            // The transform runs before hyphenation, so the hyphenator sees the transformed text
            // and the soft hyphens (U+00AD) it inserts never pass through the transform.
            var raw = Umgeformt(Text);
            return Hyphenator is null ? raw : Hyphenator.HyphenateText(raw, '\u00AD');
        }
    }

    /// <summary>Umformung des Textes vor dem Messen und Setzen.</summary>
    public Func<string, string>? DocumentTextTransform { get; set; }

    /// <summary>Die geerbte Trennungseinstellung.</summary>
    public AlnoTo.Text.Hyphenation.HyphenationSetting InheritedHyphenation { get; set; }

    /// <summary>Der geerbte Worttrenner.</summary>
    public AlnoTo.Text.Hyphenation.Hyphenator? DocumentHyphenator { get; set; }

    /// <summary>Die Laeufe mit umgeformtem und je Lauf getrenntem Text; Inline-Laeufe bleiben unveraendert.</summary>
    public IReadOnlyList<StyledRun> EffectiveRuns
    {
        get
        {
            var source = _runs ?? Array.Empty<StyledRun>();
            // Plain-text frames and frames without runs return the empty source as it is.
            if (source.Count == 0)
                return source;
            // Checks whether any run carries its own hyphenation flag or language; the per-run
            // resolution further down is needed only in that case.
            var trennungAendern = false;
            foreach (var run in source)
            {
                if (run.Hyphenate is not null || !string.IsNullOrWhiteSpace(run.HyphenationLanguage))
                {
                    trennungAendern = true;
                    break;
                }
            }
            if (!trennungAendern)
            {
                // Without a frame hyphenator, a text transform or any cross-reference run, nothing
                // would change, so the original list is returned instead of a copy.
                if (Hyphenator is null && DocumentTextTransform is null && !HatLaufQuerverweise)
                    return source;
                var umgebautUmgeformt = new StyledRun[source.Count];
                for (var i = 0; i < source.Count; i++)
                {
                    // Every text run gets the frame's Hyphenator here; inline runs keep their
                    // content because they carry no text to transform.
                    umgebautUmgeformt[i] = source[i].Inline is null
                        ? source[i] with { Text = Hyphenate(Umgeformt(source[i]), Hyphenator) }
                        : source[i];
                }
                return umgebautUmgeformt;
            }
            var effective = new StyledRun[source.Count];
            for (var i = 0; i < source.Count; i++)
            {
                var run = source[i];
                if (run.Inline is not null)
                {
                    effective[i] = run;
                    continue;
                }
                // The run's own flag and language override the inherited setting, and the resolver
                // picks the hyphenator from that result and the document hyphenator; this branch
                // does not consult the frame's Hyphenator property.
                var haertung = InheritedHyphenation.Override(new AlnoTo.Text.Hyphenation.HyphenationSetting(
                    run.Hyphenate, run.HyphenationLanguage));
                var hyphenator = HyphenationResolver.Resolve(haertung, DocumentHyphenator);
                var umgeformt = Umgeformt(run);
                // A run is reused as it is when no hyphenator applies and the transform left its
                // text identical, so no copy is made for it.
                effective[i] = hyphenator is null && umgeformt == run.Text
                    ? run
                    : run with { Text = Hyphenate(umgeformt, hyphenator) };
            }
            return effective;
        }
    }

    private string Umgeformt(string text)
        => DocumentTextTransform is { } transform ? transform(text) : text;

    private static string Hyphenate(string text, AlnoTo.Text.Hyphenation.Hyphenator? hyphenator)
        => hyphenator is null ? text : hyphenator.HyphenateText(text, '\u00AD');

    /// <summary>Setzt den von aussen aufgeloesten Stil, der vor dem rohen Stil gilt.</summary>
    public void ApplyResolvedStyle(TextStyle style)
    {
        _resolvedStyle = style;
    }

    /// <summary>Der wirksame Stil: aufgeloester oder roher Stil, mit Dokumenttabulatoren und Zeilenabstand.</summary>
    public TextStyle EffectiveStyle
    {
        get
        {
            // A style set through ApplyResolvedStyle takes precedence over the style given to the
            // constructor.
            var style = _resolvedStyle ?? Style;
            // Document tab stops apply only when the style has none of its own; a style's own tabs
            // always win.
            if (style.Tabs == null && DocumentTabStops != null)
                style = style with { Tabs = DocumentTabStops };
            // When LineSpacing resolves to a value for this font size and line height, that value
            // replaces the line height; a null result keeps the style's own line height.
            if (LineSpacing?.Resolve(style.FontSize, style.LineHeight) is { } lineHeight)
                style = style with { LineHeight = lineHeight };
            return style;
        }
    }

    /// <summary>Liefert je Zeile die freien Baender neben den Umbruchhindernissen; <c>null</c> ohne Hindernisse.</summary>
    private TextLineBandProvider? BuildBandProvider(double blockX, double blockWidth, double shiftX, double shiftY)
    {
        var obstacles = WrapObstacles;
        // With no obstacles, or with any non-finite position or shift, there is no provider and
        // every line uses the full block width.
        if (obstacles == null || obstacles.Count <= 0 || !double.IsFinite(blockX) || !double.IsFinite(blockWidth)
            || !double.IsFinite(shiftX) || !double.IsFinite(shiftY))
        {
            return null;
        }
        // A frame whose Sizing holds its default value also wraps without obstacles.
        if (Sizing == default)
            return null;
        var blockLeft = blockX;
        var blockRight = blockX + blockWidth;
        // The callback gets a line's top and bottom in layout coordinates and returns that line's
        // free horizontal bands, starting from the whole block width.
        return new TextLineBandProvider((lineTop, lineBottom) =>
        {
            var free = new List<(double Left, double Right)> { (blockLeft, blockRight) };
            List<(double Left, double Right)>? blocked = null;
            foreach (var obstacle in obstacles)
            {
                // shiftX and shiftY move obstacle coordinates into line coordinates. With a text
                // top at 700 and shiftY = 700 − 1e6 from Layout, an obstacle top at 650 becomes
                // 1e6 − 50, which is 50 below the top of the text.
                var bottom = obstacle.Bottom - shiftY;
                var top = obstacle.Top - shiftY;
                // A line that lies fully below the obstacle (its top at or under the obstacle's
                // bottom) or fully above it (its bottom at or over the obstacle's top) is not
                // affected by that obstacle.
                if (lineTop <= bottom || lineBottom >= top)
                {
                    if (!double.IsNaN(lineTop) && !double.IsNaN(lineBottom) && !double.IsNaN(bottom) && !double.IsNaN(top))
                        continue;
                    if (lineTop <= bottom || lineBottom >= top)
                        continue;
                }
                // A jump-below obstacle that overlaps the block horizontally leaves the line a
                // single zero-width band at the block's left edge, flagged true, instead of any
                // room beside it; the other obstacles are not checked for that line.
                if (obstacle.JumpBelow)
                {
                    var jumpLeft = obstacle.Left - shiftX;
                    if (obstacle.Right - shiftX <= blockLeft || jumpLeft >= blockRight)
                        continue;
                    return [new TextLineBand(blockLeft, 0d, true)];
                }
                // A contour obstacle reports its own blocked intervals: the line span is shifted
                // back into obstacle coordinates for the query, and each interval is shifted into
                // line coordinates before it is subtracted.
                var contour = obstacle.Contour;
                if (contour != null)
                {
                    // The scratch list is created at most once per callback and cleared before
                    // each contour fills it.
                    blocked ??= new List<(double Left, double Right)>();
                    blocked.Clear();
                    contour.BlockedIntervals(lineTop + shiftY, lineBottom + shiftY, blocked);
                    foreach (var (left, right) in blocked)
                        SubtractInterval(free, left - shiftX, right - shiftX);
                    // Once no free room is left, the line gets no bands and the remaining
                    // obstacles are skipped.
                    if (free.Count == 0)
                        return Array.Empty<TextLineBand>();
                    continue;
                }
                var obstacleLeft = obstacle.Left - shiftX;
                var obstacleRight = obstacle.Right - shiftX;
                if (obstacleRight <= blockLeft || obstacleLeft >= blockRight)
                    continue;
                // LeftOnly blocks from the obstacle's left edge to the block's right edge, so text
                // stays only to its left. RightOnly blocks from the block's left edge to the
                // obstacle's right edge. Any other side blocks only the obstacle's own width, so
                // text can flow on both sides.
                var (blockedLeft, blockedRight) = obstacle.Side switch
                {
                    TextWrapSide.LeftOnly => (obstacleLeft, blockRight),
                    TextWrapSide.RightOnly => (blockLeft, obstacleRight),
                    _ => (obstacleLeft, obstacleRight),
                };
                SubtractInterval(free, blockedLeft, blockedRight);
                if (free.Count == 0)
                    return Array.Empty<TextLineBand>();
            }
            // Each remaining free interval becomes one band given by its left edge and width, e.g.
            // (0,30) and (60,100) give bands 0/30 and 60/40.
            var bands = new TextLineBand[free.Count];
            for (var i = 0; i < free.Count; i++)
                bands[i] = new TextLineBand(free[i].Left, free[i].Right - free[i].Left, false);
            return bands;
        });
    }

    /// <summary>Zieht das gesperrte Intervall von den freien Intervallen ab.</summary>
    private static void SubtractInterval(List<(double Left, double Right)> free, double blockedLeft, double blockedRight)
    {
        // An empty or inverted interval blocks nothing.
        if (blockedRight <= blockedLeft)
            return;
        // Walks backwards so that removing and inserting at index i never shifts entries not yet
        // visited. Example: [(0,100)] minus (30,60) removes (0,100), inserts (60,100) and then
        // (0,30) in front of it, leaving [(0,30),(60,100)] in left-to-right order.
        for (var i = free.Count - 1; i >= 0; i--)
        {
            var (left, right) = free[i];
            // Intervals that only touch the blocked one at an edge stay whole.
            if (blockedRight <= left || blockedLeft >= right)
                continue;
            free.RemoveAt(i);
            if (blockedRight < right)
                free.Insert(i, (blockedRight, right));
            if (blockedLeft > left)
                free.Insert(i, (left, blockedLeft));
        }
    }

    /// <summary>
    /// Returns a new frame in which the text, or the text of each non-inline run, has passed
    /// through substitute; inline runs are taken over as they are.
    /// </summary>
    public override LayoutObject ResolveBindings(Func<string, string> substitute)
    {
        TextFrame copy;
        if (_runs != null)
        {
            var runs = new List<StyledRun>(_runs.Count);
            foreach (var run in _runs)
                runs.Add(run.Inline is null ? run with { Text = substitute(run.Text) } : run);
            copy = new TextFrame(runs, Style);
        }
        else
        {
            copy = new TextFrame(substitute(Text), Style);
        }
        // The copy takes over the settings listed below, and CopyBaseTo adds the base object's
        // state.
        copy.Fonts = Fonts;
        copy.Padding = Padding;
        copy.LineSpacing = LineSpacing;
        copy.BreakBefore = BreakBefore;
        copy.BreakAfter = BreakAfter;
        copy.Hyphenator = Hyphenator;
        copy.HyphenationEnabled = HyphenationEnabled;
        copy.HyphenationLanguage = HyphenationLanguage;
        copy.LineNumbers = LineNumbers;
        CopyBaseTo(copy);
        return copy;
    }

    public override LayoutObject Clone()
    {
        // The runs constructor copies the run list again, so the clone and the original do not
        // share one list object.
        var copy = _runs != null ? new TextFrame(_runs, Style) : new TextFrame(Text, Style);
        copy.Fonts = Fonts;
        copy.LineNumbers = LineNumbers;
        copy.BreakBefore = BreakBefore;
        copy.BreakAfter = BreakAfter;
        copy.MinLinesTogether = MinLinesTogether;
        copy.LineSpacing = LineSpacing;
        copy.SourceKey = SourceKey;
        copy.Padding = Padding;
        copy.VerticalAlignment = VerticalAlignment;
        copy.Hyphenator = Hyphenator;
        copy.DocumentTabStops = DocumentTabStops;
        copy.WrapObstacles = WrapObstacles;
        CopyBaseTo(copy);
        return copy;
    }

    /// <summary>Zaehlt, wie viele Zeilen in die Box passen und wie viele der Text insgesamt braucht.</summary>
    public (int Fitting, int Total) LineFit(Size box)
    {
        // Frames built from runs are not counted and report (0, 0).
        if (_runs != null)
            return (0, 0);
        // A non-positive box width falls back to the frame width; when neither is positive, or the
        // width is NaN, the result is (0, 0).
        var width = box.Width > 0d ? box.Width : FrameSize.Width;
        if (!(width > 0d))
            return (0, 0);
        var fonts = Fonts ?? new FontLibrary();
        var style = EffectiveStyle;
        var measure = StyleFontResolver.MeasureFor(style, fonts);
        var text = EffectiveText;
        // Total comes from a layout at the unbounded height, and Fitting from a layout in the box
        // height, or at the unbounded height when the box gives none; a text needing 7 lines in a
        // box that holds 4 returns (4, 7).
        var total = TextLayout.Layout(text, 0d, 0d, width, UnboundedHeight, style, measure, null).LineCount;
        var height = box.Height > 0d ? box.Height : UnboundedHeight;
        var fitting = height > 0d ? TextLayout.Layout(text, 0d, 0d, width, height, style, measure, null).LineCount : 0;
        return (fitting, total);
    }

    /// <summary>Ein Folgeblock mit dem Resttext und den Einstellungen dieses Blocks.</summary>
    public TextFrame Continuation(string text)
        => new TextFrame(text, Style)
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
            _resolvedStyle = _resolvedStyle,
        };

    public override LayoutResult Layout(Size available)
    {
        // Without bound fonts, a fresh FontLibrary is used for measuring.
        var fonts = Fonts ?? new FontLibrary();
        var style = EffectiveStyle;
        // A positive frame width caps the available width, e.g. 400 available and a frame width of
        // 250 give 250; without a frame width the full available width is used.
        var wrapWidth = FrameSize.Width > 0d ? Math.Min(available.Width, FrameSize.Width) : available.Width;
        if (_runs != null)
            return LayoutRuns(available, fonts, style, wrapWidth);

        var measure = StyleFontResolver.MeasureFor(style, fonts);
        var text = EffectiveText;
        // Y is the frame's bottom edge, so adding the height gives its top; the text starts
        // padding.Top below that.
        var frameTop = Y + FrameSize.Height;
        var padding = _padding;
        var innerWidth = Math.Max(0d, wrapWidth - padding.Left - padding.Right);
        var textTop = frameTop - padding.Top;
        // The natural layout uses an effectively unlimited height so it measures the whole text; a
        // zero inner width gives an empty result with all text left over.
        var natural = innerWidth > 0d
            ? TextLayout.Layout(text, 0d, 0d, innerWidth, UnboundedHeight, style, measure,
                BuildBandProvider(0d, innerWidth, X + padding.Left, textTop - UnboundedHeight))
            : new TextLayoutResult(Array.Empty<PositionedWord>(), text, 0d, 0);
        var naturalSize = new Size(wrapWidth, natural.ConsumedHeight + padding.Top + padding.Bottom);
        // Stored for Draw, which wraps at the same width.
        _lastWrapWidth = wrapWidth;
        var words = natural.Words;
        // The layout's top sits at UnboundedHeight, so UnboundedHeight minus the last word's
        // baseline is that word's distance below the text top; adding padding.Top measures from
        // the frame top, e.g. baseline 999 990 and padding 2 give 12.
        LastBaselineFromTop = words.Count > 0
            ? UnboundedHeight - words[words.Count - 1].Baseline + padding.Top
            : null;
        // With Sizing at its default, the frame is never split: it reports its natural size as
        // both sizes and returns no rest.
        if (Sizing == default)
        {
            _lastDrawHeight = naturalSize.Height;
            _lastTextHeight = natural.ConsumedHeight;
            return new LayoutResult(naturalSize, naturalSize, null);
        }

        // The frame height caps the available height in the same way as the width above.
        var frameHeight = FrameSize.Height > 0d ? Math.Min(available.Height, FrameSize.Height) : available.Height;
        var innerHeight = Math.Max(0d, frameHeight - padding.Top - padding.Bottom);
        var fitted = innerWidth > 0d && innerHeight > 0d
            ? TextLayout.Layout(text, 0d, 0d, innerWidth, innerHeight, style, measure,
                BuildBandProvider(0d, innerWidth, X + padding.Left, textTop - innerHeight))
            : new TextLayoutResult(Array.Empty<PositionedWord>(), text, 0d, 0);
        _lastDrawHeight = frameHeight;
        _lastTextHeight = fitted.ConsumedHeight;
        LayoutObject? rest = null;
        // A rest frame is created only when text is left over and some height was used; when
        // nothing fits at all, no rest is returned.
        if (fitted.RemainingText.Length > 0 && fitted.ConsumedHeight > 0d)
            rest = Continuation(fitted.RemainingText);
        // The first size uses the height actually consumed, which can be less than the frame
        // height; the natural size follows as the second size.
        return new LayoutResult(new Size(wrapWidth, fitted.ConsumedHeight + padding.Top + padding.Bottom), naturalSize, rest);
    }

    private LayoutResult LayoutRuns(Size available, FontLibrary library, TextStyle style, double wrapWidth)
    {
        var runs = EffectiveRuns;
        // The run measure draws on the font library, so each run can be measured in its own font
        // and size.
        var measure = StyleFontResolver.RunMeasureFor(library);
        var frameTop = Y + FrameSize.Height;
        var padding = _padding;
        var innerWidth = Math.Max(0d, wrapWidth - padding.Left - padding.Right);
        var textTop = frameTop - padding.Top;
        // Mirrors the plain-text path in Layout, working on runs and pieces instead of text and
        // words.
        var natural = innerWidth > 0d
            ? TextLayout.LayoutRuns(runs, 0d, 0d, innerWidth, UnboundedHeight, style, measure,
                BuildBandProvider(0d, innerWidth, X + padding.Left, textTop - UnboundedHeight))
            : new RunLayoutResult(Array.Empty<PositionedRun>(), runs, 0d, 0);
        var naturalSize = new Size(wrapWidth, natural.ConsumedHeight + padding.Top + padding.Bottom);
        _lastWrapWidth = wrapWidth;
        var pieces = natural.Pieces;
        LastBaselineFromTop = pieces.Count > 0
            ? UnboundedHeight - pieces[pieces.Count - 1].Baseline + padding.Top
            : null;
        if (Sizing == default)
        {
            _lastDrawHeight = naturalSize.Height;
            _lastTextHeight = natural.ConsumedHeight;
            return new LayoutResult(naturalSize, naturalSize, null);
        }

        var frameHeight = FrameSize.Height > 0d ? Math.Min(available.Height, FrameSize.Height) : available.Height;
        var innerHeight = Math.Max(0d, frameHeight - padding.Top - padding.Bottom);
        var fitted = innerWidth > 0d && innerHeight > 0d
            ? TextLayout.LayoutRuns(runs, 0d, 0d, innerWidth, innerHeight, style, measure,
                BuildBandProvider(0d, innerWidth, X + padding.Left, textTop - innerHeight))
            : new RunLayoutResult(Array.Empty<PositionedRun>(), runs, 0d, 0);
        _lastDrawHeight = frameHeight;
        _lastTextHeight = fitted.ConsumedHeight;
        LayoutObject? rest = null;
        // The rest frame takes over the remaining runs, which have already passed through
        // EffectiveRuns, together with the settings listed, including the cross-reference page
        // table.
        if (fitted.RemainingRuns.Count > 0 && fitted.ConsumedHeight > 0d)
        {
            rest = new TextFrame(fitted.RemainingRuns, Style)
            {
                Fonts = Fonts,
                DocumentTabStops = DocumentTabStops,
                LinkUrl = LinkUrl,
                LinkTarget = LinkTarget,
                LineNumbers = LineNumbers,
                LineSpacing = LineSpacing,
                MinLinesTogether = MinLinesTogether,
                SourceKey = SourceKey,
                CrossReferencePages = CrossReferencePages,
            };
        }
        return new LayoutResult(new Size(wrapWidth, fitted.ConsumedHeight + padding.Top + padding.Bottom), naturalSize, rest);
    }

    /// <summary>Umbruchbreite und Zeichenhoehe des letzten <see cref="Layout"/>.</summary>
    private double _lastWrapWidth, _lastDrawHeight;

    public override void Draw(IZeichenflaeche canvas, double originX, double originY)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        var x = originX + X;
        var y = originY + Y;
        // Draw uses the width and height recorded by the last Layout and falls back to FrameSize
        // before any Layout; a result that is non-positive or non-finite draws nothing.
        var width = _lastWrapWidth > 0d ? _lastWrapWidth : FrameSize.Width;
        var height = _lastDrawHeight > 0d ? _lastDrawHeight : FrameSize.Height;
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(width) || !double.IsFinite(height)
            || width <= 0d || height <= 0d)
        {
            return;
        }

        // A non-finite rotation or opacity counts as none, that is 0 and 1.
        var rotation = double.IsFinite(Rotation) ? Rotation : 0d;
        var opacity = double.IsFinite(Opacity) ? Opacity : 1d;
        // Canvas state is saved only when a transform or effect is set, and it is restored at the
        // end of Draw so the changes do not carry over to later objects.
        var transformed = rotation != 0d || opacity != 1d || BlendMode != null || DropShadow != null || FlipH || FlipV;
        if (transformed)
        {
            canvas.Save();
            // Rotation and flips are applied around the block's centre.
            ApplyObjectTransform(canvas, rotation, x + width / 2d, y + height / 2d);
            if (opacity != 1d)
                canvas.SetOpacity(opacity);
            if (BlendMode != null)
                canvas.SetBlendMode(BlendMode);
        }
        DrawDropShadow(canvas, x, y, width, height);
        DrawGlowBehind(canvas, x, y, width, height);

        var padding = _padding;
        var textLeft = x + padding.Left;
        var textWidth = width - padding.Left - padding.Right;
        var textHeight = height - padding.Top - padding.Bottom;
        // Slack is the part of the inner height the last Layout left unused, and it stays 0 before
        // any measurement because _lastTextHeight is then negative. An inner height of 100 with a
        // text height of 60 gives a slack of 40, so Middle shifts the text down by 20 and Bottom
        // by 40.
        var slack = _lastTextHeight >= 0d ? Math.Max(0d, textHeight - _lastTextHeight) : 0d;
        var offset = VerticalAlignment switch
        {
            VerticalAlignment.Middle => slack / 2d,
            VerticalAlignment.Bottom => slack,
            _ => 0d,
        };
        var textBottom = y + padding.Bottom;
        // Shrinking the height while keeping the bottom fixed moves the top of the text down by
        // the offset.
        var drawHeight = textHeight - offset;
        // The vertical shift includes the alignment offset, so obstacle bands are looked up for
        // the shifted text.
        var bands = BuildBandProvider(textLeft, textWidth, 0d, FrameSize.Height - height + offset);

        var style = EffectiveStyle;
        // Background and rules get their own Save/Restore, so their colours and line width do not
        // affect the text.
        if (style.HasParagraphDecoration)
        {
            canvas.Save();
            if (style.ParagraphBackgroundColor is { } background)
            {
                canvas.SetFillColor(background);
                canvas.DrawRectangle(x, y, width, height, true, false);
            }
            if (style.RuleAboveColor is { } above)
            {
                canvas.SetStrokeColor(above);
                // A rule width that is missing, zero, negative or non-finite falls back to 0.5;
                // the rule above runs along the top edge and the rule below along the bottom edge.
                canvas.SetLineWidth(double.IsFinite(style.RuleAboveWidth) && style.RuleAboveWidth > 0d ? style.RuleAboveWidth : 0.5);
                canvas.DrawLine(x, y + height, x + width, y + height);
            }
            if (style.RuleBelowColor is { } below)
            {
                canvas.SetStrokeColor(below);
                canvas.SetLineWidth(double.IsFinite(style.RuleBelowWidth) && style.RuleBelowWidth > 0d ? style.RuleBelowWidth : 0.5);
                canvas.DrawLine(x, y, x + width, y);
            }
            canvas.Restore();
        }

        // This block's SourceKey is set only while its text is drawn, and the previous key is
        // restored afterwards.
        var previousSourceKey = canvas.SourceKey;
        if (SourceKey.HasValue)
            canvas.SourceKey = SourceKey;
        IReadOnlyList<double> baselines;
        // A non-positive width or height left after padding and alignment draws no text and no
        // line numbers.
        if (textWidth <= 0d || drawHeight <= 0d)
        {
            baselines = Array.Empty<double>();
        }
        else if (_runs != null)
        {
            // Only the baselines of the drawn pieces are kept; they feed the line numbers.
            baselines = canvas.DrawRunBlock(EffectiveRuns, textLeft, textBottom, textWidth, drawHeight, EffectiveStyle, bands)
                .Pieces.Select(p => p.Baseline).ToList();
        }
        else
        {
            baselines = canvas.DrawTextBlock(EffectiveText, textLeft, textBottom, textWidth, drawHeight, EffectiveStyle, bands)
                .Words.Select(w => w.Baseline).ToList();
        }
        canvas.SourceKey = previousSourceKey;

        var lineNumbers = LineNumbers;
        // Line numbers need an active numbering state and at least one drawn line.
        if (lineNumbers != null && lineNumbers.Active && baselines.Count > 0)
            DrawLineNumbers(canvas, baselines, textLeft, lineNumbers);

        // Front effects are drawn after the text and still inside the saved transform.
        DrawFrontEffects(canvas, x, y, width, height);
        if (transformed)
            canvas.Restore();
    }

    /// <summary>Zeichnet links der Textflaeche je Grundlinie eine Zeilennummer, von oben nach unten gezaehlt.</summary>
    private static void DrawLineNumbers(IZeichenflaeche canvas, IReadOnlyList<double> baselines, double textLeft, LineNumberState state)
    {
        // An interval below 1 counts as 1, so then every line is numbered; without its own style
        // the label uses grey 8-point Helvetica.
        var interval = state.Options.Interval < 1 ? 1 : state.Options.Interval;
        var style = state.Options.Style ?? new TextStyle(StandardFont.Helvetica, 8, [0.4, 0.4, 0.4]);
        double? previous = null;
        // Sorting from highest to lowest baseline goes from top to bottom. Words on one line share
        // a baseline, so a value within 0.01 of the previous one counts as the same line.
        foreach (var baseline in baselines.OrderByDescending(b => b))
        {
            if (previous is { } last && Math.Abs(last - baseline) < 0.01)
                continue;
            previous = baseline;
            var number = state.Next(canvas);
            if (number % interval != 0)
                continue;
            var label = number.ToString(CultureInfo.InvariantCulture);
            var labelWidth = canvas.MeasureText(label, style.Font, style.FontSize);
            // The label's right edge sits Gutter units to the left of the text area.
            var labelX = textLeft - state.Options.Gutter - labelWidth;
            if (double.IsFinite(labelX) && double.IsFinite(baseline))
                canvas.DrawText(label, labelX, baseline, style.Font, style.FontSize, style.Color);
        }
    }

    /// <summary>Seitenzahlen (0-basiert) der Querverweisziele nach Namen.</summary>
    public IReadOnlyDictionary<string, int>? CrossReferencePages { get; set; }

    /// <summary>Ob ein Lauf einen Querverweis traegt.</summary>
    public bool HatLaufQuerverweise
    {
        get
        {
            // True as soon as any run names a cross-reference target; plain-text frames have no
            // runs and give false.
            foreach (var run in Runs)
                if (!string.IsNullOrEmpty(run.CrossReferenceName))
                    return true;
            return false;
        }
    }

    /// <summary>
    /// Wie <see cref="Umgeformt(string)"/>; ein Querverweislauf traegt stattdessen die Seitenzahl seines Ziels
    /// oder <see cref="UnresolvedCrossReference"/>, solange sie unbekannt ist.
    /// </summary>
    private string Umgeformt(StyledRun run)
    {
        // A cross-reference run shows its target page counted from 1, so a stored page of 4 gives
        // "5"; an unknown target gives UnresolvedCrossReference, and the text transform is not
        // applied to either.
        var name = run.CrossReferenceName;
        if (!string.IsNullOrEmpty(name))
        {
            if (CrossReferencePages is { } pages && pages.TryGetValue(name, out var page))
                return (page + 1).ToString(CultureInfo.InvariantCulture);
            return UnresolvedCrossReference;
        }
        return Umgeformt(run.Text);
    }
}
