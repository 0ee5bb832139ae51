/*
 * Lays out styled runs, each with its own text style and possibly an inline box, inside a
 * rectangle or in per-line bands from a provider. LayoutRuns checks its arguments and builds a
 * ConcatRuns: one concatenated string with the owning run of each character and each run's style,
 * paragraph style and inline box, so the engine works purely with offsets into that string.
 * RunLayoutEngine splits the text at CR, LF or CRLF, sets tabbed paragraphs as one tab-stop line
 * and wraps the others over the bands, giving each line the ascent and advance of its tallest run
 * or box. Its fields carry the state between lines: current paragraph style and indents, last
 * baseline, counts of lines and attempts, and used height. When it stops early, the offset in
 * _cutAt lets ConcatRuns.RemainingAt rebuild the unplaced runs.
 */
using System;
using System.Collections.Generic;

namespace AlnoTo.Layout
{
    public static partial class TextLayout
    {
        /// <summary>
        /// Lays out a sequence of <see cref="StyledRun"/> objects: line
        /// breaks in the run text separate paragraphs, words are wrapped
        /// greedily into the available bands, each line's height follows the
        /// tallest run or inline box on it, and tabbed paragraphs are set on
        /// one line at tab stops.
        /// </summary>
        /// <param name="runs">The styled runs to lay out.  A run without a
        /// style falls back to <paramref name="paragraphStyle"/>.</param>
        /// <param name="x">Left edge of the wrap area.</param>
        /// <param name="y">Bottom edge of the wrap area.</param>
        /// <param name="width">Width of the wrap area.</param>
        /// <param name="height">Height of the wrap area.</param>
        /// <param name="paragraphStyle">Default paragraph and text style.</param>
        /// <param name="measure">Width measurement per (style, text) pair.</param>
        /// <param name="bands">Optional band provider, evaluated per line;
        /// <see langword="null"/> means a contiguous wrap area.</param>
        /// <returns>The placed runs, the runs not placed when the layout
        /// stopped, the height used and the number of lines.</returns>
        public static RunLayoutResult LayoutRuns(
            IReadOnlyList<StyledRun> runs,
            double x, double y,
            double width, double height,
            TextStyle paragraphStyle,
            Func<TextStyle, string, double> measure,
            TextLineBandProvider? bands = null)
        {
            // Null arguments throw at once; a null entry inside runs throws later, in
            // ConcatRuns.From.
            ArgumentNullException.ThrowIfNull(runs);
            ArgumentNullException.ThrowIfNull(paragraphStyle);
            ArgumentNullException.ThrowIfNull(measure);

            var concat = ConcatRuns.From(runs, paragraphStyle);

            // With no area or no text nothing is placed: RemainingAt(0) returns every run when
            // there is text, and an empty list when the concatenation is empty.
            if (width <= 0 || height <= 0 || concat.Text.Length == 0)
                return new RunLayoutResult(Array.Empty<PositionedRun>(), concat.RemainingAt(0), 0, 0);

            RunLayoutEngine engine = new(concat, x, y, width, height,
                                        paragraphStyle, measure, bands);
            return engine.Layout();
        }

        private readonly record struct MeasureKey(TextStyle Style, string PlacementText, double AdditionalAdvance);

        /// <summary>
        /// The concatenated text of the runs, with the owning run of every
        /// character and each run's effective style, paragraph style and
        /// inline box.
        /// </summary>
        private sealed class ConcatRuns
        {
            private readonly IReadOnlyList<StyledRun> _runs;
            private readonly int[] _runStart;

            private ConcatRuns(IReadOnlyList<StyledRun> runs, int[] runStart,
                string text, int[] runIndex,
                TextStyle[] cachedRunStyle, IInlineBox?[] inlineBoxes)
            {
                // Paragraph styles are copied per run; HasUnifiedParaStyles ends true as soon as
                // any run carries one, and only then does the engine switch styles per paragraph.
                PerRunParaStyle = new TextStyle?[runs.Count];

                for (int i = 0; i < runs.Count; ++i)
                {
                    PerRunParaStyle[i] = runs[i].ParagraphStyle;
                    HasUnifiedParaStyles = HasUnifiedParaStyles | !ReferenceEquals(runs[i].ParagraphStyle, null);
                }

                _runs = runs;
                _runStart = runStart;
                Text = text;
                RunIndex = runIndex;
                CachedRunStyle = cachedRunStyle;
                Inlines = inlineBoxes;
            }

            /// <summary>
            /// Concatenated text of all runs.
            /// </summary>
            public string Text { get; }

            /// <summary>
            /// Index of the run owning each character of <see cref="Text"/>.
            /// </summary>
            public int[] RunIndex { get; }

            /// <summary>Per-run effective style.</summary>
            public TextStyle[] CachedRunStyle { get; }

            /// <summary>
            /// Per-run paragraph style, <see langword="null"/> where the run
            /// carries none.
            /// </summary>
            public TextStyle?[] PerRunParaStyle { get; }

            /// <summary>
            /// Whether any run carries its own <see cref="StyledRun.ParagraphStyle"/>.
            /// </summary>
            public bool HasUnifiedParaStyles { get; }

            /// <summary>
            /// Per-run inline box, or <see langword="null"/> for runs that
            /// are plain text.
            /// </summary>
            public IInlineBox?[] Inlines { get; }

            /// <summary>
            /// Paragraph style of the run at concatenated offset <paramref name="cut"/>.
            /// </summary>
            public TextStyle? EffectiveParaStyleAt(int cut)
            {
                // Offsets outside the text, including its end, give null, so the engine falls back
                // to the caller's paragraph style for an empty final paragraph.
                if (!HasUnifiedParaStyles ||
                    cut < 0 || cut >= Text.Length)
                    return null;

                // The engine passes a paragraph's start offset, so the run owning its first
                // character decides the paragraph style.
                return PerRunParaStyle[RunIndex[cut]];
            }

            /// <summary>
            /// Builds the concatenation from a run sequence and the caller's
            /// fallback style.
            /// </summary>
            public static ConcatRuns From(IReadOnlyList<StyledRun> runs,
                TextStyle paragraphStyle)
            {
                int total = 0;
                int[] runStart = new int[runs.Count];
                TextStyle[] cachedRunStyle = new TextStyle[runs.Count];
                IInlineBox?[] inlineBoxes = new IInlineBox?[runs.Count];

                for (int i = 0; i < runs.Count; ++i)
                {
                    StyledRun run = runs[i]
                        ?? throw new ArgumentNullException(nameof(runs), "Runs list must not contain null entries.");

                    runStart[i] = total;
                    // A run without its own style uses the caller's paragraph style for measuring
                    // and placing.
                    cachedRunStyle[i] = run.Style ?? paragraphStyle;
                    inlineBoxes[i] = run.Inline;
                    // runStart[i] is the offset of run i in the concatenated text; total becomes
                    // the full length.
                    total += run.Text.Length;
                }

                // Concatenated text + per-character run index.
                string text = string.Create(total, (runs, runStart), static (chars, state) =>
                {
                    // Each run's text is copied into its slot, so run i occupies the range from
                    // runStart[i] to runStart[i] plus its length.
                    for (int i = 0; i < state.runs.Count; ++i)
                        state.runs[i].Text.AsSpan().CopyTo(chars[state.runStart[i]..]);
                });
                int[] runIndex = new int[total];
                // Example: runs "ab", "" and "cd" give runStart 0, 2, 2 and runIndex 0, 0, 2, 2;
                // an empty run owns no characters.
                for (int r = 0; r < runs.Count; ++r)
                {
                    int end = r + 1 < runs.Count ? runStart[r + 1] : total;
                    for (int idx = runStart[r]; idx < end; ++idx)
                        runIndex[idx] = r;
                }

                return new ConcatRuns(runs, runStart, text, runIndex,
                    cachedRunStyle, inlineBoxes);
            }

            /// <summary>
            /// The runs from concatenated offset <paramref name="cut"/> on;
            /// the run containing the offset is shortened to its rest.
            /// </summary>
            public IReadOnlyList<StyledRun> RemainingAt(int cut)
            {
                // At or past the end nothing remains; at or before the start every run remains
                // unchanged.
                if (cut >= Text.Length)
                    return Array.Empty<StyledRun>();
                if (cut <= 0)
                    return _runs;

                List<StyledRun> tail = new();

                for (int r = 0; r < _runs.Count; ++r)
                {
                    int start = _runStart[r];

                    // Runs ending at or before the cut are fully placed and dropped; runs starting
                    // at or after it are kept whole, empty ones included.
                    if (start + _runs[r].Text.Length <= cut)
                        continue;
                    // The run straddling the cut is copied with only its text after the cut: with
                    // runs "ab" and "cd", a cut at 3 leaves a copy of the second run with text
                    // "d".
                    StyledRun fresh = cut <= start ? _runs[r]
                        : _runs[r] with { Text = _runs[r].Text[(cut - start)..] };

                    tail.Add(fresh);
                }

                return tail;
            }
        }

        /// <summary>
        /// Places concatenated runs paragraph by paragraph, line by line.
        /// </summary>
        private sealed class RunLayoutEngine
        {
            private readonly ConcatRuns _concat;
            private readonly double _x;
            private readonly double _y;
            private readonly double _width;
            private readonly TextStyle _paragraphStyle;
            private readonly Func<TextStyle, string, double> _measure;
            private readonly TextLineBandProvider? _bands;

            /// <summary>
            /// Tab stops of the current paragraph style, replaced by ApplyParagraphStyle.
            /// </summary>
            private TabStopSettings _tabStops;

            // Top edge of the area; the first line's baseline lies one
            // ascent below it.
            private double _top;
            /// <summary>
            /// _defaultAscent and _defaultAdvance come from the caller's paragraph style; they are
            /// the minimum metrics of every line and the step of sunk lines.
            /// </summary>
            private readonly double _defaultAdvance;
            private readonly double _defaultAscent;
            /// <summary>
            /// _minimumBandWidth is two default ascents with a provider and zero without one.
            /// </summary>
            private readonly double _minimumBandWidth;

            /// <summary>
            /// Indents of the current paragraph style; negative or non-finite left and right
            /// indents count as zero.
            /// </summary>
            private double _leftIndent;
            private double _rightIndent;
            private double _firstLineIndent;
            private TextStyle _style;
            /// <summary>
            /// _lastBaseline is the baseline of the last placed or sunk line; it is only read once
            /// _atTop is false.
            /// </summary>
            private double _lastBaseline;
            private int _lines;
            /// <summary>
            /// _used is the height consumed: line advances, sunk lines, space before and paragraph
            /// spacing.
            /// </summary>
            private double _used;
            /// <summary>
            /// _attempts counts every line attempt, sunk lines included, and stops the layout at
            /// MaxLines even when no line is placed.
            /// </summary>
            private int _attempts;

            /// <summary>
            /// _firstLineOfParagraph selects the first-line indent; only CommitLine clears it, so
            /// sunk lines keep it.
            /// </summary>
            private bool _firstLineOfParagraph = true;
            private readonly List<PositionedRun> _placed = new();

            // No line has been placed or skipped yet.
            private bool _atTop = true;

            // Offset at which the layout stopped, or -1.
            private int _cutAt = -1;

            public RunLayoutEngine(ConcatRuns concat, double x, double y,
                double width, double height, TextStyle paragraphStyle,
                Func<TextStyle, string, double> measure, TextLineBandProvider? bands)
            {
                _concat = concat;
                _x = x;
                _y = y;
                _width = width;
                _paragraphStyle = paragraphStyle;
                _measure = measure;
                _bands = bands;

                _tabStops = paragraphStyle.Tabs ?? TabStopSettings.Default;
                _style = paragraphStyle;
                _top = y + height;
                _defaultAscent = FontSizeOf(paragraphStyle);
                _defaultAdvance = LineAdvanceOf(paragraphStyle);
                _leftIndent = double.IsFinite(paragraphStyle.LeftIndent) && paragraphStyle.LeftIndent > 0
                              ? paragraphStyle.LeftIndent
                              : 0;
                _rightIndent = double.IsFinite(paragraphStyle.RightIndent) && paragraphStyle.RightIndent > 0
                               ? paragraphStyle.RightIndent
                               : 0;
                // The first-line indent may be negative for a hanging first line but never beyond
                // the left indent: left 20 with TextIndent -30 gives -20, so the first line starts
                // at the area edge.
                _firstLineIndent = double.IsFinite(paragraphStyle.TextIndent)
                                   ? Math.Max(-_leftIndent, paragraphStyle.TextIndent)
                                   : 0;
                _minimumBandWidth = bands is null ? 0 : _defaultAscent * 2;
            }

            public RunLayoutResult Layout()
            {
                string text = _concat.Text;
                int start = 0;

                // start may equal the text length, so a trailing line break still yields one empty
                // final paragraph that adds its spacing.
                while (start <= text.Length && _cutAt < 0)
                {
                    int end = start;

                    // The paragraph ends at the next CR or LF, or at the text end.
                    while (end < text.Length && text[end] != '\n' && text[end] != '\r')
                        end++;

                    // Only when some run carries a paragraph style is the style switched, taken
                    // from the run at the paragraph start, with the caller's style as fallback.
                    if (_concat.HasUnifiedParaStyles)
                        ApplyParagraphStyle(_concat.EffectiveParaStyleAt(start) ?? _paragraphStyle);

                    double spaceBefore = double.IsFinite(_style.SpaceBefore) ? _style.SpaceBefore : 0;

                    if (spaceBefore != 0)
                    {
                        // Space before moves the top edge while nothing is placed, else the last
                        // baseline, so the next line's baseline drops by that amount.
                        if (_atTop)
                            _top -= spaceBefore;
                        else
                            _lastBaseline -= spaceBefore;

                        _used += spaceBefore;
                    }

                    LayoutParagraph(start, end);

                    // A paragraph that stopped the layout gets no paragraph spacing.
                    if (_cutAt >= 0)
                        break;

                    // Paragraph spacing is applied the same way as space before, to the top edge
                    // or to the last baseline.
                    if (_atTop)
                        _top -= _style.ParagraphSpacing;
                    else
                        _lastBaseline -= _style.ParagraphSpacing;
                    _used += _style.ParagraphSpacing;

                    if (end >= text.Length)
                        break;

                    // A CRLF pair is skipped as one break: for "a\r\nb" end is 1 and the next
                    // paragraph starts at 3; a lone CR or LF advances by one.
                    start = end + (text[end] == '\r' && end + 1 < text.Length && text[end + 1] == '\n' ? 2 : 1);
                }

                IReadOnlyList<StyledRun> remaining = _cutAt < 0
                    ? Array.Empty<StyledRun>()
                    : _concat.RemainingAt(_cutAt);

                return new RunLayoutResult(_placed, remaining, _used, _lines);
            }

            private void ApplyParagraphStyle(TextStyle style)
            {
                // Switching style replaces the tab stops and indents with the new style's values,
                // clamped as in the constructor.
                _style = style;
                _tabStops = style.Tabs ?? TabStopSettings.Default;
                _leftIndent = double.IsFinite(style.LeftIndent) && style.LeftIndent > 0 ? style.LeftIndent : 0;
                _rightIndent = double.IsFinite(style.RightIndent) && style.RightIndent > 0 ? style.RightIndent : 0;
                _firstLineIndent = double.IsFinite(style.TextIndent) ? Math.Max(-_leftIndent, style.TextIndent) : 0;
            }

            private void LayoutParagraph(int start, int end)
            {
                _firstLineOfParagraph = true;

                // A paragraph containing a tab is set as one tab-stop line and never wrapped.
                if (_concat.Text.AsSpan(start, end - start).IndexOf('\t') >= 0)
                {
                    LayoutTabbedLine(start, end);
                    return;
                }

                LayoutWrappedParagraph(start, end);
            }

            private void LayoutWrappedParagraph(int start, int end)
            {
                // words are half-open spans in the concatenated text; index is the next word to
                // place, carryStart the offset where the unplaced rest of words[index] begins
                // after a split, or -1.
                List<TextSpan> words = SplitWords(start, end);
                int index = 0;
                int carryStart = -1;

                // Start of a word, or of the carried rest of the current word.
                int StartOf(int word) =>
                    word != index || carryStart < 0 ? words[word].Start : carryStart;

                // Widths and starts go through StartOf, so a carried rest replaces its word only
                // at index, the first word of the next line.
                double WidthOf(int word) => MeasureSpan(StartOf(word), words[word].End);

                // The gap before a word is the width of the space right after the previous word,
                // in that space's run style.
                double GapBefore(int word) => SpaceWidthAt(words[word - 1].End);

                while (index < words.Count)
                {
                    // Stops at the line limit, the attempt limit, or once a placed or sunk line
                    // lies below the bottom edge.
                    if (_lines >= MaxLines || _attempts >= MaxLines || (!_atTop && _lastBaseline < _y))
                    {
                        // The cut offset is the carried rest or the next word; spaces before it
                        // are not part of the remainder.
                        _cutAt = carryStart >= 0 ? carryStart : words[index].Start;
                        return;
                    }

                    _attempts++;
                    // Bands are sought at a baseline estimated from the default metrics; the real
                    // baseline, from the line's tallest run, is computed only after its words are
                    // chosen.
                    List<TextLineBand>? fit = LineBands(EstimatedBaseline());

                    if (fit is null)
                    {
                        // No band can hold a line here: an empty line at the default advance is
                        // left and the loop tries again below.
                        SinkLine();
                        continue;
                    }

                    int wordStart = StartOf(index);
                    int wordEnd = words[index].End;
                    double widest = 0;
                    // widestBand is the widest indented band, where a split head is placed; ties
                    // keep the earlier band.
                    TextLineBand widestBand = fit[0];

                    foreach (TextLineBand candidate in fit)
                    {
                        if (candidate.Width > widest)
                        {
                            widest = candidate.Width;
                            widestBand = candidate;
                        }
                    }

                    int headEnd = -1;
                    int tailStart = -1;
                    bool hyphenate = false;
                    bool split = false;

                    // Only a word wider than every band is split: at the last fitting soft hyphen,
                    // which gets a visible hyphen, else at the last fitting CJK break opportunity.
                    if (MeasureSpan(wordStart, wordEnd) > widest)
                    {
                        if (TrySoftHyphenSplit(wordStart, wordEnd, widest, out headEnd, out tailStart))
                        {
                            split = true;
                            hyphenate = true;
                        }
                        else if (TryCjkSplit(wordStart, wordEnd, widest, out headEnd, out tailStart))
                        {
                            split = true;
                        }
                    }

                    // A word that would fit the full indented width, but not the
                    // bands at this line, sinks to a later line.
                    double indentedWidth = _width - _leftIndent - _rightIndent - (_firstLineOfParagraph ? _firstLineIndent : 0);
                    // With a provider, a word wider than the widest band but no wider than the
                    // indented width sinks the line to look for a wider band lower down: widest
                    // 120, indented width 300 and a 150-wide word sink; a 350-wide word does not
                    // and is set overfull. A band within half a unit of the indented width never
                    // triggers this, nor does a split word.
                    if (!split && _bands is not null && widest < indentedWidth - 0.5)
                    {
                        // This applies only with bands narrower than the indented area by more than
                        // half a unit. A word that fits the full indented width but no band here
                        // sinks to a later line in search of a wider band. A word wider than the
                        // whole indented area is not sunk.
                        if (MeasureSpan(wordStart, wordEnd) > widest)
                        {
                            if (MeasureSpan(wordStart, wordEnd) <= indentedWidth)
                            {
                                SinkLine();
                                continue;
                            }
                        }
                    }

                    if (split)
                    {
                        (double ascent, double advance) = LineMetrics(wordStart, wordEnd);
                        // Metrics cover the whole word, not only the head; the first line's
                        // baseline lies one ascent below the top, later ones one advance below the
                        // previous baseline.
                        double baseline = _atTop ? _top - ascent : _lastBaseline - advance;

                        // If this line falls below the bottom edge, the layout stops with the
                        // word, or its carried rest, unplaced.
                        if (baseline < _y)
                        {
                            _cutAt = wordStart;
                            return;
                        }

                        PlaceSplitHead(wordStart, headEnd, widestBand, baseline, hyphenate);
                        // A soft-hyphen split resumes after the hyphen character; a CJK split
                        // resumes at the break itself.
                        carryStart = tailStart;
                        CommitLine(baseline, advance);
                    }
                    else
                    {
                        (List<BandRange> ranges, int next) =
                            LayoutLineWithFittingBands(fit, index, words.Count, WidthOf, GapBefore);

                        // ranges is non-empty here because fit holds at least one band and a word
                        // remains.
                        int firstWord = ranges[0].First;
                        int lastWord = ranges[ranges.Count - 1].Last;
                        bool finalLine = next >= words.Count;

                        (double ascent, double advance) = LineMetrics(StartOf(firstWord), words[lastWord].End);
                        double baseline = _atTop ? _top - ascent : _lastBaseline - advance;

                        if (baseline < _y)
                        {
                            // Stopping here leaves the whole line, from its first word, unplaced.
                            _cutAt = StartOf(firstWord);
                            return;
                        }

                        foreach (BandRange range in ranges)
                        {
                            TextLineBand band = fit[range.Band];
                            int count = range.Last - range.First + 1;
                            // Content width of a band: the words plus the measured space after
                            // each preceding word, matching the gaps used while filling.
                            double content = 0;

                            for (int wordIndex = range.First; wordIndex <= range.Last; wordIndex++)
                            {
                                if (wordIndex > range.First)
                                    content += SpaceWidthAt(words[wordIndex - 1].End);

                                content += MeasureSpan(StartOf(wordIndex), words[wordIndex].End);
                            }

                            double xLine = band.X;
                            double extra = 0;

                            if (_style.Alignment == TextAlignment.Justify && !finalLine && count > 1)
                            {
                                // Justified bands add the spare width evenly to each gap: band
                                // 200, content 170 and four words give 10 extra per gap. Justify
                                // on a final line or a one-word band takes neither other branch
                                // and so stays left-aligned.
                                extra = (band.Width - content) / (count - 1);
                            }
                            else if (_style.Alignment == TextAlignment.Center)
                            {
                                xLine = band.X + (band.Width - content) / 2;
                            }
                            else if (_style.Alignment == TextAlignment.Right)
                            {
                                xLine = band.X + (band.Width - content);
                            }

                            double pen = xLine;

                            for (int wordIndex = range.First; wordIndex <= range.Last; wordIndex++)
                            {
                                if (wordIndex > range.First)
                                    pen += SpaceWidthAt(words[wordIndex - 1].End) + extra;

                                // PlaceSpan emits one positioned run per style run inside the word
                                // and moves the pen by the placed widths.
                                PlaceSpan(StartOf(wordIndex), words[wordIndex].End, ref pen, baseline);
                            }
                        }

                        // A completed line clears the carry; next is the first word of the
                        // following line.
                        carryStart = -1;
                        index = next;
                        CommitLine(baseline, advance);
                    }
                }
            }

            private void LayoutTabbedLine(int start, int end)
            {
                while (true)
                {
                    // A tabbed line is cut as a whole: the remainder starts at the paragraph
                    // start.
                    if (_lines >= MaxLines || _attempts >= MaxLines || (!_atTop && _lastBaseline < _y))
                    {
                        _cutAt = start;
                        return;
                    }

                    _attempts++;
                    TextLineBand band = WidestBand(EstimatedBaseline());

                    // Without a provider _minimumBandWidth is zero, so the indented area is always
                    // accepted; with one, a skipping or too narrow band sinks the line.
                    if (!band.Skip && band.Width >= _minimumBandWidth)
                    {
                        (double ascent, double advance) = LineMetrics(start, end);
                        double baseline = _atTop ? _top - ascent : _lastBaseline - advance;

                        if (baseline < _y)
                        {
                            _cutAt = start;
                            return;
                        }

                        // Fields start at the band's left edge, but stops are measured from _x,
                        // the unindented area edge.
                        PlaceTabbedLine(start, end, band.X, baseline);
                        CommitLine(baseline, advance);
                        return;
                    }

                    SinkLine();
                }
            }

            private void PlaceTabbedLine(int start, int end, double startX, double baseline)
            {
                // N tabs give N + 1 fields, empty ones included, so adjacent tabs step through
                // successive stops.
                List<TextSpan> fields = SplitAtTabs(start, end);
                double pen = startX;

                // The leading field is placed from startX without a stop.
                PlaceSpan(fields[0].Start, fields[0].End, ref pen, baseline);

                for (int n = 1; n < fields.Count; n++)
                {
                    TextSpan field = fields[n];
                    // The stop search and stop positions are both relative to _x.
                    TabStop stop = _tabStops.NextStopAfter(pen - _x);
                    double stopX = _x + stop.Position;
                    double fieldWidth = MeasureSpan(field.Start, field.End);

                    double fieldX = stop.Alignment switch
                    {
                        TabStopAlignment.Right => stopX - fieldWidth,
                        TabStopAlignment.Center => stopX - fieldWidth / 2,
                        TabStopAlignment.Decimal => DecimalAlignedX(field, stop, stopX, fieldWidth),
                        _ => stopX
                    };

                    // A field never starts left of the pen; an overlapping or non-finite position
                    // is moved to the pen, and then no leader is drawn.
                    if (!double.IsFinite(fieldX) || fieldX < pen)
                        fieldX = pen;

                    if (stop.Leader is char leader && fieldX > pen)
                    {
                        // Leaders take the style of the field's first character, or the caller's
                        // paragraph style for an empty field; they carry run index -1 because they
                        // belong to no run.
                        TextStyle leaderStyle = field.End > field.Start ? StyleAt(field.Start) : _paragraphStyle;
                        double leaderWidth = Measure(leaderStyle, leader.ToString());

                        if (double.IsFinite(leaderWidth) && leaderWidth > 0)
                        {
                            // Whole leader characters only, capped at MaxLeaderCharacters: a
                            // 30-wide gap with 4-wide dots gives 7.
                            int count = (int)Math.Min(Math.Floor((fieldX - pen) / leaderWidth), MaxLeaderCharacters);

                            if (count > 0)
                                _placed.Add(new PositionedRun(new string(leader, count), pen, baseline, leaderStyle, null, -1));
                        }
                    }

                    double fieldPen = fieldX;
                    PlaceSpan(field.Start, field.End, ref fieldPen, baseline);
                    // The pen continues from the field's start plus its measured width.
                    pen = fieldX + fieldWidth;
                }
            }

            private double DecimalAlignedX(TextSpan field, TabStop stop, double stopX, double fieldWidth)
            {
                // The text before the alignment character ends at the stop; without that character
                // the whole field ends there.
                int at = _concat.Text.AsSpan(field.Start, field.End - field.Start).IndexOf(stop.AlignmentCharacter);

                if (at >= 0)
                    return stopX - MeasureSpan(field.Start, field.Start + at);

                return stopX - fieldWidth;
            }

            /// <summary>
            /// Baseline of the next line at the default line advance.
            /// </summary>
            private double EstimatedBaseline()
            {
                // Estimates use the default metrics, since the line's content, and so its real
                // metrics, is not yet known.
                if (!_atTop)
                    return _lastBaseline - _defaultAdvance;

                return _top - _defaultAscent;
            }

            /// <summary>
            /// The bands at a baseline that can hold a line, narrowed by the
            /// paragraph indents, or <see langword="null"/> when none can.
            /// </summary>
            private List<TextLineBand>? LineBands(double baseline)
            {
                List<TextLineBand>? candidates;

                // The provider is asked for the strip between the estimated baseline and one
                // default ascent above; without a provider the whole area is the single band.
                if (_bands is not null)
                    candidates = FitBands(_bands(baseline + _defaultAscent, baseline), _minimumBandWidth);
                else
                    candidates = [new TextLineBand(_x, _width, false)];

                // Indents are applied after filtering, so a band that passed the minimum width may
                // be narrower once clipped.
                if (candidates is not null)
                    return ApplyIndents(candidates);

                return null;
            }

            /// <summary>
            /// Clips the bands to the area left by the paragraph indents (the
            /// first-line indent on the paragraph's first line only).
            /// </summary>
            private List<TextLineBand> ApplyIndents(List<TextLineBand> bands)
            {
                // left is never negative, since the first-line indent is clamped to at least minus
                // the left indent.
                double left = _leftIndent + (_firstLineOfParagraph ? _firstLineIndent : 0);

                if (left == 0 && _rightIndent == 0)
                    return bands;

                // Example: _x 0, width 400, left indent 20, first-line indent 30, right indent 10:
                // on a first line bands are clipped to 50..390, so a band 0..200 becomes X 50,
                // Width 150.
                double from = _x + left;
                double to = _x + _width - _rightIndent;
                List<TextLineBand> clipped = new(bands.Count);

                foreach (TextLineBand band in bands)
                {
                    double bandLeft = Math.Max(band.X, from);
                    double bandRight = Math.Min(band.X + band.Width, to);

                    if (bandRight > bandLeft)
                        clipped.Add(band with { X = bandLeft, Width = bandRight - bandLeft });
                }

                // When no band overlaps the indented area, a single zero-width band is returned
                // instead of null, at the indented left edge or the area's right edge, whichever
                // is smaller.
                if (clipped.Count <= 0)
                    return [new TextLineBand(Math.Min(from, _x + _width), 0, false)];

                return clipped;
            }

            private TextLineBand WidestBand(double baseline)
            {
                if (_bands is null)
                    return ApplyIndents([new TextLineBand(_x, _width, false)])[0];

                List<TextLineBand>? fit = FitBands(_bands(baseline + _defaultAscent, baseline), _minimumBandWidth);

                // A skipping band of zero width makes LayoutTabbedLine sink the line.
                if (fit is null)
                    return new TextLineBand(_x, 0, true);

                List<TextLineBand> indented = ApplyIndents(fit);
                TextLineBand widest = indented[0];

                // The widest indented band wins; ties keep the earlier one.
                foreach (TextLineBand band in indented)
                {
                    if (band.Width > widest.Width)
                        widest = band;
                }

                return widest;
            }

            /// <summary>
            /// Leaves one line empty at the default line advance.
            /// </summary>
            private void SinkLine()
            {
                // A sunk line at the top puts the baseline one default ascent below the top; later
                // ones step by the default advance. Either way the used height grows by the
                // default advance.
                _lastBaseline = _atTop ? _top - _defaultAscent : _lastBaseline - _defaultAdvance;
                _atTop = false;
                _used += _defaultAdvance;
            }

            private void CommitLine(double baseline, double advance)
            {
                // Committing a line ends the paragraph's first line and makes its baseline the
                // reference for the next.
                _firstLineOfParagraph = false;
                _lastBaseline = baseline;
                _atTop = false;
                _lines++;
                _used += advance;
            }

            private List<TextSpan> SplitWords(int start, int end)
            {
                List<TextSpan> words = new();
                string text = _concat.Text;
                // Only spaces separate words; tabbed paragraphs never reach here, and runs of
                // spaces produce no empty words.
                int position = start;

                while (position < end)
                {
                    while (position < end && text[position] == ' ')
                        position++;

                    int wordStart = position;

                    while (position < end && text[position] != ' ')
                        position++;

                    if (position > wordStart)
                        words.Add(new TextSpan(wordStart, position));
                }

                return words;
            }

            private List<TextSpan> SplitAtTabs(int start, int end)
            {
                List<TextSpan> fields = new();
                int fieldStart = start;

                for (int position = start; position < end; position++)
                {
                    if (_concat.Text[position] == '\t')
                    {
                        fields.Add(new TextSpan(fieldStart, position));
                        fieldStart = position + 1;
                    }
                }

                // The last field runs to the paragraph end, even when empty.
                fields.Add(new TextSpan(fieldStart, end));
                return fields;
            }

            private TextStyle StyleAt(int position) => _concat.CachedRunStyle[_concat.RunIndex[position]];

            /// <summary>
            /// A space at the text end, where no run owns a character, is measured in the caller's
            /// paragraph style.
            /// </summary>
            private double SpaceWidthAt(int position) =>
                Measure(position < _concat.Text.Length ? StyleAt(position) : _paragraphStyle, " ");

            /// <summary>
            /// Measured width of a text in a style, scaled horizontally; zero
            /// for a non-finite measurement.
            /// </summary>
            private double Measure(TextStyle style, string text)
            {
                // A non-finite width from the callback counts as zero.
                double raw = _measure(style, text);

                if (!double.IsFinite(raw))
                    return 0;

                // HorizontalScaling is a percentage: a raw width of 50 at 80 gives 40; a
                // non-finite scaling leaves the width unscaled.
                double scale = double.IsFinite(style.HorizontalScaling) ? style.HorizontalScaling / 100 : 1;
                double scaled = raw * scale;

                if (!double.IsFinite(scaled))
                    return 0;

                return scaled;
            }

            /// <summary>
            /// Width of the concatenated text between two offsets, run by run.
            /// </summary>
            private double MeasureSpan(int start, int end)
            {
                double total = 0;
                int runEnd;

                // The span is measured in maximal pieces owned by one run, each in that run's
                // style with soft hyphens removed.
                for (int runStart = start; runStart < end; runStart = runEnd)
                {
                    int run = _concat.RunIndex[runStart];
                    runEnd = runStart;

                    while (runEnd < end && _concat.RunIndex[runEnd] == run)
                        runEnd++;

                    IInlineBox? inline = _concat.Inlines[run];

                    // A piece from an inline-box run counts as the box's full width, whatever part
                    // of the run's text the span covers.
                    total += inline is null
                        ? Measure(_concat.CachedRunStyle[run],
                                  StripSoftHyphens(_concat.Text.Substring(runStart, runEnd - runStart)))
                        : inline.Width;
                }

                return total;
            }

            /// <summary>
            /// Places the concatenated text between two offsets at
            /// <paramref name="pen"/>, one positioned run per style run, and
            /// advances the pen.
            /// </summary>
            private void PlaceSpan(int start, int end, ref double pen, double baseline)
            {
                int runEnd;

                for (int runStart = start; runStart < end; runStart = runEnd)
                {
                    int run = _concat.RunIndex[runStart];
                    runEnd = runStart;

                    while (runEnd < end && _concat.RunIndex[runEnd] == run)
                        runEnd++;

                    TextStyle style = _concat.CachedRunStyle[run];
                    string segment = _concat.Text.Substring(runStart, runEnd - runStart);
                    IInlineBox? inline = _concat.Inlines[run];

                    if (inline is not null)
                    {
                        // An inline box is placed with its raw text segment and run index, and
                        // advances the pen by the box width.
                        _placed.Add(new PositionedRun(segment, pen, baseline, style, inline, run));
                        pen += inline.Width;
                    }
                    else
                    {
                        // Soft hyphens are not drawn inside text; a piece left empty adds no run
                        // and does not move the pen.
                        string visible = StripSoftHyphens(segment);

                        if (visible.Length > 0)
                        {
                            _placed.Add(new PositionedRun(visible, pen, baseline, style, null, run));
                            pen += Measure(style, visible);
                        }
                    }
                }
            }

            /// <summary>
            /// The last soft hyphen in a word at which the head plus a hyphen
            /// still fits <paramref name="limit"/>.
            /// </summary>
            private bool TrySoftHyphenSplit(int start, int end, double limit, out int headEnd, out int tailStart)
            {
                headEnd = -1;
                tailStart = -1;
                int best = -1;

                // Every soft hyphen is checked, not only up to the first failure, and the last
                // whose head plus a hyphen fits wins.
                for (int position = start; position < end; position++)
                {
                    if (_concat.Text[position] != SoftHyphen)
                        continue;

                    // The hyphen is measured in the style of the character before it, or the
                    // caller's paragraph style at the word start.
                    TextStyle style = position > start ? StyleAt(position - 1) : _paragraphStyle;

                    if (MeasureSpan(start, position) + Measure(style, "\u00AD") <= limit)
                        best = position;
                }

                if (best < 0)
                    return false;

                // The head ends before the soft hyphen and the tail starts after it, so the hyphen
                // character is consumed by the split.
                headEnd = best;
                tailStart = best + 1;
                return true;
            }

            /// <summary>
            /// The last CJK line-break opportunity in a word whose head still
            /// fits <paramref name="limit"/>.
            /// </summary>
            private bool TryCjkSplit(int start, int end, double limit, out int headEnd, out int tailStart)
            {
                headEnd = -1;
                tailStart = -1;
                int best = -1;
                int previous = -1;
                string text = _concat.Text;
                int position = start;

                while (position < end)
                {
                    int codePoint;
                    int step;

                    // A surrogate pair is read as one code point only when both halves lie inside
                    // the word.
                    if (char.IsHighSurrogate(text[position]) && position + 1 < end &&
                        char.IsLowSurrogate(text[position + 1]))
                    {
                        codePoint = char.ConvertToUtf32(text[position], text[position + 1]);
                        step = 2;
                    }
                    else
                    {
                        codePoint = text[position];
                        step = 1;
                    }

                    // Break opportunities lie between two code points, as
                    // CjkLineBreak.CanBreakBetween decides; position > start keeps the head
                    // non-empty.
                    if (previous >= 0 && position > start && CjkLineBreak.CanBreakBetween(previous, codePoint))
                    {
                        // Scanning stops at the first opportunity whose head no longer fits,
                        // keeping the last one that did.
                        if (!(MeasureSpan(start, position) <= limit))
                            break;

                        best = position;
                    }

                    previous = codePoint;
                    position += step;
                }

                if (best < 0)
                    return false;

                headEnd = best;
                // A CJK split consumes no character, so head end and tail start coincide.
                tailStart = best;
                return true;
            }

            /// <summary>
            /// Places the head of a split word in a band, aligned per the
            /// paragraph style, followed by a hyphen when requested.
            /// </summary>
            private void PlaceSplitHead(int start, int end, TextLineBand band, double baseline, bool hyphenate)
            {
                TextStyle hyphenStyle = end > start ? StyleAt(end - 1) : _paragraphStyle;
                // The head width includes the hyphen, so centered and right-aligned heads account
                // for it; justified heads are set at the band's left edge.
                double headWidth = MeasureSpan(start, end) + (hyphenate ? Measure(hyphenStyle, "\u00AD") : 0);

                double xHead = _style.Alignment switch
                {
                    TextAlignment.Center => band.X + (band.Width - headWidth) / 2,
                    TextAlignment.Right => band.X + (band.Width - headWidth),
                    _ => band.X
                };

                double pen = xHead;
                PlaceSpan(start, end, ref pen, baseline);

                // The hyphen is placed as a U+00AD run right after the head, with run index -1.
                if (hyphenate)
                    _placed.Add(new PositionedRun("\u00AD", pen, baseline, hyphenStyle, null, -1));
            }

            /// <summary>
            /// Ascent and line advance of a line: the largest of the defaults
            /// and of every run and inline box between the two offsets.
            /// </summary>
            private (double Ascent, double Advance) LineMetrics(int start, int end)
            {
                // The defaults act as a floor, so a line of small text never gets less than the
                // caller's paragraph metrics.
                double ascent = _defaultAscent;
                double advance = _defaultAdvance;

                for (int position = start; position < end; position++)
                {
                    int run = _concat.RunIndex[position];
                    IInlineBox? inline = _concat.Inlines[run];

                    if (inline is not null)
                    {
                        // An inline box contributes its ascent and ascent plus descent: with
                        // defaults 12 and 14.4, a box of ascent 20 and descent 5 makes the line
                        // (20, 25).
                        ascent = Math.Max(ascent, inline.Ascent);
                        advance = Math.Max(advance, inline.Ascent + inline.Descent);
                    }
                    else
                    {
                        TextStyle style = _concat.CachedRunStyle[run];
                        ascent = Math.Max(ascent, FontSizeOf(style));
                        advance = Math.Max(advance, LineAdvanceOf(style));
                    }
                }

                return (ascent, advance);
            }

            /// <summary>
            /// A style's font size, or zero when it is not positive.
            /// </summary>
            private static double FontSizeOf(TextStyle s)
            {
                // Non-finite, zero or negative sizes give zero.
                if (!double.IsFinite(s.FontSize) || !(s.FontSize > 0))
                    return 0;

                return s.FontSize;
            }

            /// <summary>
            /// A style's line height, or 1.2 times its font size.
            /// </summary>
            private static double LineAdvanceOf(TextStyle s)
            {
                // A missing or invalid line height falls back to 1.2 times the checked font size,
                // e.g. 14.4 for 12.
                if (!double.IsFinite(s.LineHeight) || !(s.LineHeight > 0))
                    return FontSizeOf(s) * 1.2;

                return s.LineHeight;
            }

            /// <summary>
            /// A half-open range of the concatenated text.
            /// </summary>
            private readonly record struct TextSpan(int Start, int End);
        }
    }
}
