/*
 * Lays out text inside a rectangle and returns positioned pieces for a renderer. Baselines start
 * one font size below y + height and step down towards y. Plain strings go through Layout:
 * tab-bearing text goes to LayoutWithTabs and band-constrained text goes to LayoutWithBands; any
 * other text is wrapped paragraph by paragraph in two passes, first breaking lines and then
 * placing them. All three return the placed words, the unplaced text, the height used and the line
 * count. Styled runs go through LayoutRuns, which flattens them into one string with a run index
 * per character (FlattenedRuns) and lets a RunLayoutEngine place lines that grow to their tallest
 * style or inline object. Each path stops at MaxLines lines, and the band-driven loops also count
 * skipped line attempts against MaxLines, so a caller always gets a remainder from which to
 * resume.
 */
using System.Buffers;
using AlnoTo.Grafik;
using AlnoTo.Text;

namespace AlnoTo.Layout
{
    /// <summary>
    /// A text fragment placed at an absolute position, ready for the renderer.
    /// </summary>
    public record struct PositionedWord(string Text, double X, double Y);

    /// <summary>
    /// A portion of flowing text placed at an absolute baseline position, together with the <see cref="TextStyle"/>
    /// it was measured and laid out in, so the renderer draws exactly what was measured.
    /// </summary>
    /// <remarks>
    /// <see cref="Box"/> is not text: when it is not <see langword="null"/> the piece is a placeholder for an
    /// inline object and the renderer draws the object itself at the piece's left edge, instead of
    /// text selected by <see cref="Style"/>. The box carries its own ascent and descent so the line
    /// grows to fit it.
    /// <see cref="SourceRun"/> is its index into the runs given to
    /// <see cref="TextLayout.LayoutRuns"/>. For pieces the layout generates itself (tab leaders, hyphens)
    /// it is &#8722;1.
    /// </remarks>
    public record struct PositionedRun(
        string Text, double X, double Y,
        TextStyle Style, IInlineBox? Box, int SourceRun);

    /// <summary>
    /// Result of a laid-out styled run sequence.
    /// </summary>
    public record struct RunLayoutResult(
        IReadOnlyList<PositionedRun> Words,
        IReadOnlyList<StyledRun> Remainder,
        double Consumed, int Lines);

    /// <summary>
    /// Lays out plain text into positioned word fragments within a rectangle, wrapping at word boundaries.
    /// </summary>
    public static class TextLayout
    {
        /// <summary>
        /// Maximum number of laid-out lines (and layout iterations) per call — bounds memory and work for pathological inputs.
        /// Reaching it is reported as overflow, so callers resume rather than silently losing text.
        /// </summary>
        public const int MaxLines = 100_000;

        /// <summary>
        /// Bands narrower than this many times the font size are not used for text.
        /// </summary>
        public const double MinimumWrapBandEmFactor = 2.0;

        /// <summary>
        /// Upper bound on the number of leader characters filling one tab gap; also bounds the allocation for ill-formed input.
        /// </summary>
        private const int MaxLeaderCharacters = 4096;

        /// <summary>
        /// Characters IsHangingPunctuation accepts at the end of a line for optical margin
        /// alignment: ASCII sentence punctuation plus straight and typographic closing quotes and
        /// guillemets.
        /// </summary>
        private static readonly char[] HangingPunctuation = new[] { '.', ',', ';', ':', '!', '?', '\'', '"', '’', '”', '»', '›' };

        /// <summary>
        /// Lays out <paramref name="text"/> into words positioned for the box <c>(<paramref name="x"/>,
        /// <paramref name="y"/>, <paramref name="width"/>, <paramref name="height"/>)</c>, measured with
        /// <paramref name="measure"/>. Explicit newlines are respected.
        /// </summary>
        /// <remarks>
        /// <para>Baselines fall top-down from just below the box's upper edge, one line advance (the
        /// style's leading, or 1.2&#160;&#215;&#160;font size when unset) per line, and only lines whose
        /// baseline lies at or above the lower edge are emitted — the rest is handed back as the layout
        /// text.</para>
        /// <para>Returns an empty layout (with the text as remainder) when either box dimension is
        /// non-positive, since no glyph can fit.</para>
        /// </remarks>
        /// <param name="bands">
        /// Optional per-line horizontal bands: given a line's ascender and baseline the provider returns
        /// the free segments of that line — or one with <see cref="TextLineBand.Skip"/> set for a line
        /// left empty. Segments narrower than 2&#215;<see cref="TextStyle.FontSize"/> are not used; a line
        /// without a usable segment is skipped. With <see langword="null"/> the layout is the plain one.
        /// </param>
        /// <returns>The positioned words and the text that did not fit.</returns>
        public static TextLayoutResult Layout(
            string text, double x, double y, double width, double height, TextStyle style,
            Func<string, double> measure, TextLineBandProvider? bands = null)
        {
            // Both checks run before the size test, so null arguments throw even when the box is
            // empty.
            ArgumentNullException.ThrowIfNull(text);
            ArgumentNullException.ThrowIfNull(measure);

            // The whole text comes back as remainder with zero height and zero lines, so the
            // caller can hand it unchanged to the next frame; nothing is measured on this path.
            if (width <= 0 || height <= 0)
            {
                return new TextLayoutResult(Array.Empty<PositionedWord>(), text, 0, 0);
            }

            // Paragraph indents are effectively the lines' frame boundaries: the left indent
            // shifts the whole block right, the right indent shifts the wrap limit left. All layout
            // below places lines within the adjusted frame.
            double leftIndent = double.IsFinite(style.LeftIndent) && style.LeftIndent > 0 ? style.LeftIndent : 0;
            // Only finite positive indents count; a negative or NaN indent is treated as zero
            // rather than widening the frame.
            double rightIndent = double.IsFinite(style.RightIndent) && style.RightIndent > 0 ? style.RightIndent : 0;
            // Indents narrow the frame before any path is chosen. Example: x 10, width 200, left
            // indent 20 and right indent 30 give x 30 and width 150. If the indents use up the
            // whole width, the text is returned untouched, as for an empty box.
            if (leftIndent > 0 || rightIndent > 0)
            {
                x += leftIndent;
                width -= leftIndent + rightIndent;
                if (width <= 0)
                {
                    return new TextLayoutResult(Array.Empty<PositionedWord>(), text, 0, 0);
                }
            }

            // Tab-bearing text needs stop-aware placement instead of single-space word joins.
            if (text.Contains('\t', StringComparison.Ordinal))
            {
                // The tab and band paths receive the already indented frame; the grid, optical
                // margin, text indent and optimal breaking settings read below are used only by
                // the two-pass layout in this method.
                return LayoutWithTabs(text, x, y, width, height, style, measure, bands);
            }

            // Lines interrupted by shapes are packed segment by segment.
            if (bands != null)
            {
                // Only tab-free text with a band provider gets here, because tab text was
                // dispatched first and handles bands itself.
                return LayoutWithBands(text, x, y, width, height, style, measure, bands);
            }

            // A positive baseline grid step snaps every baseline to the nearest grid line (shifted by the
            // grid offset); the line advance itself stays the style's.
            double effectiveLineHeight = style.LineHeight > 0 ? style.LineHeight : style.FontSize * 1.2;
            // Non-finite or non-positive steps disable snapping; 0 is the marker tested in pass 2.
            double requestedStep = double.IsFinite(style.BaselineGridStep) && style.BaselineGridStep > 0
                ? style.BaselineGridStep
                : 0;
            // The offset shifts the grid; a NaN or infinite offset falls back to a grid anchored
            // at zero.
            double gridOffset = double.IsFinite(style.BaselineGridOffset) ? style.BaselineGridOffset : 0;
            bool opticalMarginAlignment = style.OpticalMarginAlignment;
            // Measured once per call; every word gap in this path derives from this single width.
            double spaceWidth = measure(" ");
            // A word gap is one measured space plus the style's extra word spacing. Example: a 3
            // pt space with 1.5 pt word spacing separates words by 4.5 pt, in wrapping and in
            // placement alike.
            double wrapWidth = spaceWidth + (double.IsFinite(style.WordSpacing) ? style.WordSpacing : 0);
            // With NoWrap the limit is infinite, so every word with a finite width fits the
            // current line and the greedy loop below takes no break branch; such a paragraph
            // becomes one line however wide it is.
            double wrapLimit = style.NoWrap ? double.PositiveInfinity : width;

            // Text indent: the first line of each paragraph starts past x by this many points.
            double textIndent = double.IsFinite(style.TextIndent) && style.TextIndent > 0 ? style.TextIndent : 0;

            // The code treats y + height as the top edge: baselines start below it and decrease,
            // and a line whose baseline falls below y is overflow.
            double bottom = y + height;
            // The two-character CR LF sequence is listed first so it counts as one break, not two.
            // Each resulting string is a paragraph; an empty one yields no words and therefore no
            // line, only its paragraph spacing.
            string[] paragraphs = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);

            var placed = new List<PositionedWord>();

            // First baseline: one font size below the top edge, so a 12 pt font in a box whose top
            // is at 800 starts at 788. The value drops by the line advance for each placed line
            // and by the paragraph spacing after each paragraph.
            double baseline = bottom - style.FontSize;
            int lineCount = 0;
            double consumed = 0;
            bool overflow = false;
            // Index of the paragraph in which layout stopped; paragraphs after it go to the
            // remainder whole.
            int overflowParagraphIndex = -1;
            // Words of the stopped paragraph that were not placed, possibly led by the fragment of
            // a word split over two lines.
            List<string>? leftover = null;

            // The loop ends as soon as a paragraph overflows; lineCount and baseline carry across
            // paragraphs.
            for (int pi = 0; pi < paragraphs.Length && !overflow; pi++)
            {
                string paragraphText = paragraphs[pi];
                // Only spaces separate words, and runs of spaces collapse; tabs never reach this
                // path. Soft hyphens are still inside the words at this point.
                string[] paragraphWords = paragraphText.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Lines still allowed before MaxLines. Pass 1 stops breaking once it has produced
                // that many, so a huge paragraph cannot grow the line lists without bound.
                int remainingLineBudget = MaxLines - lineCount;

                // --- Pass 1: wrap the paragraph into lines, either optimally (Knuth-Plass) when every
                // word fits on a line of uniform width, or greedily. ---
                var paragraphLines = new List<List<string>>();
                // One entry per line with the index of its first word and any carried fragment
                // that opens it, so an overflow at any line can rebuild exactly the unplaced text.
                var lineStarts = new List<(int WordIndex, string? Carried)>(); // where each line starts, for the leftover
                // A word counts as taken once its first part is on a line; the rest of a split
                // word waits in carried without moving this index.
                int placedWords = 0;
                string? carried = null; // remainder of a word split over two lines
                // Optimal breaking needs lines of equal width and no word that is too long. It is
                // therefore used only without text indent and without NoWrap, and only when each
                // word, with soft hyphens removed, fits the wrap limit; otherwise the greedy loop
                // runs.
                if (style.OptimalLineBreaking
                    && !style.NoWrap
                    && textIndent == 0
                    && paragraphWords.Length > 0
                    && double.IsFinite(wrapLimit)
                    && wrapLimit > 0
                    && AllWordsFitOnALine(paragraphWords, wrapLimit, measure))
                {
                    // Words are measured once with soft hyphens removed; the optimal path never
                    // splits a word, so the marks only have to disappear.
                    var wordWidths = new double[paragraphWords.Length];
                    for (int i = 0; i < paragraphWords.Length; i++)
                    {
                        wordWidths[i] = measure(StripSoftHyphens(paragraphWords[i]));
                    }
                    // Each value yielded is the number of words on the next line, taken in order
                    // from placedWords.
                    foreach (int lineWordCount in KnuthPlassLineBreaker.Break(wordWidths, wrapWidth, wrapLimit))
                    {
                        // Stops at the line budget; words not yet taken are reported by the check
                        // after pass 2.
                        if (paragraphLines.Count >= remainingLineBudget)
                        {
                            break;
                        }
                        // Optimal lines start at a whole word, so the carried part recorded is
                        // null.
                        lineStarts.Add((placedWords, null));
                        var lineWords = new List<string>(lineWordCount);
                        // The second bound keeps the index inside the array even if the yielded
                        // counts add up to more words than exist.
                        for (int c = 0; c < lineWordCount && placedWords < paragraphWords.Length; placedWords++, c++)
                        {
                            lineWords.Add(StripSoftHyphens(paragraphWords[placedWords]));
                        }
                        paragraphLines.Add(lineWords);
                    }
                }
                else
                {
                    // Greedy path: each iteration builds one line and ends when the words and any
                    // carried fragment are used up or the line budget is reached.
                    while ((placedWords < paragraphWords.Length || carried != null)
                           && paragraphLines.Count < remainingLineBudget)
                    {
                        lineStarts.Add((placedWords, carried));
                        var lineWords = new List<string>();
                        double lineLast = 0;
                        // Text indent shortens only the paragraph's first line; later lines use
                        // the full wrap limit.
                        double indentHere = paragraphLines.Count == 0 ? textIndent : 0;
                        double segWidth = wrapLimit - indentHere;

                        // Fills the line word by word; a fragment carried from the previous line
                        // is taken before the next array word.
                        while (placedWords < paragraphWords.Length || carried != null)
                        {
                            var startsACarriedWord = carried != null;
                            string raw = startsACarriedWord ? carried! : paragraphWords[placedWords];
                            string stripped = StripSoftHyphens(raw);
                            // The word gap is counted only between words, not before the first
                            // word of a line.
                            double separatorLeading = lineWords.Count > 0 ? wrapWidth : 0;
                            double candidate = lineLast + separatorLeading + measure(stripped);

                            if (candidate <= segWidth)
                            {
                                // Soft hyphens are invisible while the word fits untouched.
                                lineWords.Add(stripped);
                                // lineLast is the right edge of the last word, the starting point
                                // for the next candidate.
                                lineLast = candidate;
                                // Only the source of the taken word advances: a fragment clears
                                // carried, an array word moves placedWords.
                                if (startsACarriedWord)
                                {
                                    carried = null;
                                }
                                else
                                {
                                    placedWords++;
                                }
                                continue;
                            }

                            // Space left for part of the word after the current content and a gap.
                            // Example: width 100, no indent, line end 70 and gap 4 leave 26 for a
                            // hyphenated prefix.
                            double remaining = width - indentHere - lineLast - separatorLeading;
                            // Break at a soft hyphen inside the word first: the author marked the syllable.
                            if (style.RespectSoftHyphens
                                && HasSoftHyphen(raw)
                                && TryBreakAtSoftHyphen(raw, remaining, measure, out var hyPrefix, out var hyRest))
                            {
                                // The prefix already ends in a visible hyphen; the rest keeps its
                                // own soft hyphens, so a later line can split it again.
                                lineWords.Add(hyPrefix);
                                carried = hyRest;
                                // A fragment is not in paragraphWords, so placedWords advances
                                // only when the split word came from the array.
                                if (startsACarriedWord)
                                {
                                    break;
                                }
                                placedWords++;
                                break;
                            }
                            // No soft hyphen, but East Asian text may still be split between its characters.
                            if (TryBreakBetweenCjk(raw, remaining, measure, out var cjkPrefix, out var cjkRest))
                            {
                                // A CJK break adds no hyphen, and the rest starts exactly at the
                                // break, so no character is lost.
                                lineWords.Add(cjkPrefix);
                                carried = cjkRest;
                                if (startsACarriedWord)
                                {
                                    break;
                                }
                                placedWords++;
                                break;
                            }
                            // The word cannot be split here and the line already has content: end
                            // the line and retry the word on the next one.
                            if (lineWords.Count > 0)
                            {
                                break;
                            }

                            // First word on the line and still too wide: break it at its own separators.
                            if (style.BreakLongWords && TryBreakLongWord(stripped, segWidth, measure, out var head, out var longRest))
                            {
                                // The long-word break is sized against the full segment width
                                // because this word is alone on the line; the head ends with a
                                // separator or with an added hyphen.
                                lineWords.Add(head);
                                carried = longRest;
                                if (startsACarriedWord)
                                {
                                    break;
                                }
                                placedWords++;
                                break;
                            }

                            // Last resort: the word is placed alone even though it is too wide, so
                            // every line takes at least one word and the loop progresses.
                            lineWords.Add(stripped);
                            if (startsACarriedWord)
                            {
                                // A carried fragment placed whole ends the carry; the next line
                                // resumes at placedWords.
                                carried = null;
                                break;
                            }
                            placedWords++;
                            break;
                        }

                        // Lines are only collected here; nothing is positioned until pass 2 knows
                        // whether the frame has room.
                        paragraphLines.Add(lineWords);
                    }
                }

                // --- Pass 2: place the lines until the frame's bottom is reached. ---
                int overflowLine = -1;
                // Lines are placed in order, so an overflow at line li leaves lines li onward
                // unplaced and recoverable through lineStarts[li].
                for (int li = 0; li < paragraphLines.Count; li++)
                {
                    // Snaps to the grid: offset + round((baseline − offset) / step) × step.
                    // Example: offset 0, step 12 and baseline 103 give 103 / 12 ≈ 8.58, which
                    // rounds to 9, so the line sits at 108. Only the drawn position snaps;
                    // baseline keeps advancing from its unsnapped value.
                    double lineBaseline = requestedStep > 0
                        ? gridOffset + Math.Round((baseline - gridOffset) / requestedStep) * requestedStep
                        : baseline;
                    // A line overflows when the line cap is reached or its (possibly snapped)
                    // baseline lies below y, the box's lower edge.
                    if (lineCount >= MaxLines || lineBaseline < y)
                    {
                        overflow = true;
                        overflowLine = li;
                        break;
                    }

                    var lineWords = paragraphLines[li];
                    // The paragraph's last line is not stretched by justification.
                    bool isLastLine = li == paragraphLines.Count - 1;
                    // Widths are measured again from the final line words, which may be hyphenated
                    // prefixes, so placement matches what is drawn.
                    var lineWidths = lineWords.Select(measure).ToArray();
                    // Natural width: all words plus one gap between each pair.
                    double contentAdvance = lineWidths.Sum() + (lineWords.Count - 1) * wrapWidth;
                    // Mirrors pass 1: only the paragraph's first line is indented.
                    double indent = li == 0 ? textIndent : 0;
                    double available = width - indent;
                    double x0, gap;
                    // Justification spreads the free space evenly over the gaps. Example:
                    // available 100, content 80 and three words make each of the two gaps 10
                    // wider. A single word or the last line falls through to the alignment switch.
                    if (style.Alignment == TextAlignment.Justify && !isLastLine && lineWords.Count > 1)
                    {
                        x0 = x + indent;
                        gap = wrapWidth + (available - contentAdvance) / (lineWords.Count - 1);
                    }
                    else
                    {
                        switch (style.Alignment)
                        {
                            case TextAlignment.Center:
                                // Centering splits the free space; with available 100 and content
                                // 80 the line starts 10 past the indent. A negative difference
                                // moves the line left of the frame.
                                x0 = x + indent + (available - contentAdvance) / 2;
                                gap = wrapWidth;
                                break;
                            case TextAlignment.Right:
                                // Right alignment puts the line's end on the frame's right edge:
                                // with available 100 and content 80 the line starts 20 past the
                                // indent.
                                x0 = x + indent + (available - contentAdvance);
                                gap = wrapWidth;
                                break;
                            default:
                                // Left alignment and any other value start at the indent with
                                // plain gaps.
                                x0 = x + indent;
                                gap = wrapWidth;
                                break;
                        }
                    }

                    double cx = x0;
                    for (int wi = 0; wi < lineWords.Count; wi++)
                    {
                        // Words are emitted at the running pen position; the pen then advances by
                        // the word's width plus the gap.
                        placed.Add(new PositionedWord(lineWords[wi], cx, lineBaseline));
                        cx += lineWidths[wi] + gap;
                    }

                    // Optical margin alignment: trailing punctuation hangs into the right margin.
                    if (opticalMarginAlignment && lineWords.Count > 0)
                    {
                        // Optical margin: if the line's final word ends in a hanging punctuation
                        // mark, that word is moved right by the mark's measured width, so the mark
                        // sits beyond where the text would otherwise end.
                        string lastWord = lineWords[^1];
                        if (lastWord.Length > 0 && IsHangingPunctuation(lastWord[^1]))
                        {
                            double hang = measure(lastWord[^1].ToString());
                            // The last entry in placed is this line's last word, because words are
                            // appended line by line.
                            int lastIndex = placed.Count - 1;
                            // The with expression creates a modified copy of the record struct,
                            // which replaces the list element.
                            placed[lastIndex] = placed[lastIndex] with { X = placed[lastIndex].X + hang };
                        }
                    }

                    // consumed grows by the unsnapped line advance, even when the grid moved the
                    // drawn baseline.
                    lineCount++;
                    consumed += effectiveLineHeight;
                    baseline -= effectiveLineHeight;
                }

                // Anything not placed becomes the leftover text, so the part that does not fit can flow
                // into a following frame.
                if (overflow)
                {
                    overflowParagraphIndex = pi;
                    // Rebuilds the unplaced text from the start of the overflowing line: its
                    // carried fragment, then every raw word from its word index on.
                    var (startWord, startCarried) = lineStarts[overflowLine];
                    leftover = new List<string>();
                    if (startCarried != null)
                    {
                        leftover.Add(startCarried);
                    }
                    // Raw words keep their soft hyphens, so the next frame can still break them.
                    leftover.AddRange(paragraphWords.Skip(startWord));
                    break;
                }

                // Pass 1 stopped at the line budget with words left; this is overflow too,
                // reported from where breaking stopped.
                if (placedWords < paragraphWords.Length || carried != null)
                {
                    overflow = true;
                    overflowParagraphIndex = pi;
                    leftover = new List<string>();
                    if (carried != null)
                    {
                        leftover.Add(carried);
                    }
                    leftover.AddRange(paragraphWords.Skip(placedWords));
                    break;
                }

                // Paragraph spacing follows every paragraph, including the last, and counts toward
                // the consumed height.
                baseline -= style.ParagraphSpacing;
                consumed += style.ParagraphSpacing;
            }

            if (!overflow)
            {
                // Everything fit, so the remainder is empty.
                return new TextLayoutResult(placed, "", consumed, lineCount);
            }

            var remainder = new List<string>();
            if (leftover != null && leftover.Count > 0)
            {
                // Leftover words are joined with single spaces, so the original runs of spaces are
                // not kept.
                remainder.Add(string.Join(' ', leftover));
            }
            // The paragraphs left over in full.
            for (int pi = overflowParagraphIndex + 1; pi < paragraphs.Length; pi++)
            {
                // Later paragraphs are copied verbatim and joined with line feeds, so CR and CR LF
                // breaks come back as LF.
                remainder.Add(paragraphs[pi]);
            }

            return new TextLayoutResult(placed, string.Join('\n', remainder), consumed, lineCount);
        }

        /// <summary>
        /// True when <paramref name="c"/> may hang into the right margin under optical margin alignment.
        /// </summary>
        private static bool IsHangingPunctuation(char c) => Array.IndexOf(HangingPunctuation, c) >= 0;

        /// <summary>
        /// Characters a too-wide word is preferably broken after: the last of these within the part that
        /// fits ends the head, which keeps the separator.
        /// </summary>
        private static readonly char[] BreakWordSeparators = { '/', '\\', '-', '.', ',', '_', ':', ';', ')', ']' };

        /// <summary>
        /// The soft hyphen code point U+00AD, shared by the string-based breakers here and by the
        /// flat-text breakers of RunLayoutEngine.
        /// </summary>
        private const char SoftHyphen = '\u00AD';

        /// <summary>
        /// True when <paramref name="text"/> carries an authored soft hyphen (U+00AD) - invisible,
        /// marking where a syllable may be split. Such text is stripped of the marks (<see cref="StripSoftHyphens"/>) before measuring and drawing.
        /// </summary>
        private static bool HasSoftHyphen(string text) => text.IndexOf(SoftHyphen, StringComparison.Ordinal) >= 0;

        /// <summary>Removes authored soft hyphens (U+00AD) - they draw nothing.</summary>
        private static string StripSoftHyphens(string text) => HasSoftHyphen(text) ? text.Replace("\u00AD", "") : text;

        /// <summary>True when every word, stripped of soft hyphens, fits within <paramref name="wrapWidth"/>.</summary>
        private static bool AllWordsFitOnALine(string[] words, double wrapWidth, Func<string, double> measure)
        {
            // Any word wider than the limit rules out optimal breaking for the whole paragraph; an
            // empty array returns true.
            foreach (string word in words)
            {
                if (measure(StripSoftHyphens(word)) > wrapWidth)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Longest soft-hyphen prefix of <paramref name="raw"/> that still fits
        /// <paramref name="available"/> with a visible hyphen added - the rest is a raw substring,
        /// keeping its own marks for whoever splits further.
        /// </summary>
        private static bool TryBreakAtSoftHyphen(string raw, double available, Func<string, double> measure, out string prefixWithHyphen, out string remainderRaw)
        {
            // The outputs start empty so that they are defined when the method returns false.
            prefixWithHyphen = "";
            remainderRaw = "";
            bool taken = false;
            // Scans the soft hyphens left to right and remembers the last prefix that fits.
            for (int i = 0; i < raw.Length; i++)
            {
                if (raw[i] != SoftHyphen)
                {
                    continue;
                }

                // Earlier marks inside the prefix are removed before measuring, since they draw
                // nothing.
                string prefix = StripSoftHyphens(raw.Substring(0, i));
                // A mark at the very start would leave an empty prefix, so it is not a break
                // point.
                if (prefix.Length == 0)
                {
                    continue;
                }

                string candidate = prefix + "-";
                // Prefixes only grow, so the first one that does not fit ends the search, relying
                // on widths growing with length. Example: a raw word with marks after "abc" and
                // after "abcdef", and room for "abc-" but not "abcdef-", yields prefix "abc-" and
                // the remainder after the second mark.
                if (measure(candidate) > available)
                {
                    break;
                }
                prefixWithHyphen = candidate;
                // The remainder starts after the mark and keeps any later marks.
                remainderRaw = raw.Substring(i + 1);
                taken = true;
            }
            return taken;
        }

        /// <summary>
        /// Longest break-after-separator prefix of <paramref name="word"/> that still fits
        /// <paramref name="available"/> (hyphen included), or false when not even the first character
        /// fits. Without a separator the word is cut where it stops fitting and gets a hyphen.
        /// </summary>
        private static bool TryBreakLongWord(string word, double available, Func<string, double> measure, out string head, out string remainder)
        {
            head = "";
            remainder = "";
            // A single character cannot be split, and nothing fits a non-positive width.
            if (word.Length < 2 || available <= 0)
            {
                return false;
            }

            int keep = 0;
            // Finds the longest prefix length whose rendered head fits; cut stops one short of the
            // word, so the remainder is never empty.
            for (int cut = 1; cut < word.Length; cut++)
            {
                string prefix = word.Substring(0, cut);
                // A prefix that already ends in '-' needs no extra hyphen.
                string candidate = prefix[^1] == '-' ? prefix : prefix + "-";
                if (measure(candidate) > available)
                {
                    // Stops at the first prefix that is too wide, relying on widths growing with
                    // length.
                    break;
                }
                keep = cut;
            }
            // Not even one character plus a hyphen fits.
            if (keep == 0)
            {
                return false;
            }

            // LastIndexOfAny searches backwards from keep − 1, so only separators inside the part
            // that fits count. Example: alpha-beta with keep 7 finds '-' at index 5, giving head
            // alpha- and remainder beta.
            int split = word.LastIndexOfAny(BreakWordSeparators, keep - 1);
            // This condition keeps the remainder non-empty.
            if (split >= 0 && split + 1 < word.Length)
            {
                // The separator stays with the head.
                head = word.Substring(0, split + 1);
                remainder = word.Substring(split + 1);
            }
            else
            {
                // No separator in the part that fits: cut at keep and add a hyphen. Example:
                // abcdefgh with keep 5 gives abcde- and fgh.
                head = word.Substring(0, keep) + "-";
                remainder = word.Substring(keep);
            }
            return true;
        }

        /// <summary>
        /// Longest prefix of <paramref name="raw"/> ending where East Asian line breaking allows a break
        /// (see <see cref="CjkLineBreak"/>) that still fits <paramref name="available"/>. No hyphen is added.
        /// </summary>
        private static bool TryBreakBetweenCjk(string raw, double available, Func<string, double> measure, out string prefix, out string remainderRaw)
        {
            prefix = "";
            remainderRaw = "";
            bool taken = false;
            // Code point before the current position; it stays −1 until the first character is
            // read, so no break is offered before it.
            int previous = -1;
            for (int i = 0; i < raw.Length; )
            {
                int code;
                int units;
                // A valid surrogate pair is read as one code point; a lone surrogate is passed on
                // as its own code unit.
                if (char.IsHighSurrogate(raw[i]) && i + 1 < raw.Length && char.IsLowSurrogate(raw[i + 1]))
                {
                    code = char.ConvertToUtf32(raw[i], raw[i + 1]);
                    units = 2;
                }
                else
                {
                    code = raw[i];
                    units = 1;
                }
                // CjkLineBreak.CanBreakBetween decides whether a break is allowed between two code
                // points; the text before position i is the candidate prefix.
                if (previous >= 0 && CjkLineBreak.CanBreakBetween(previous, code))
                {
                    string candidate = StripSoftHyphens(raw.Substring(0, i));
                    // A prefix made only of soft hyphens is empty after stripping and is not
                    // offered as a break.
                    if (candidate.Length == 0)
                    {
                        previous = code;
                        i += units;
                        continue;
                    }
                    // The first prefix that is too wide ends the search; the last one that fit is
                    // kept.
                    if (measure(candidate) > available)
                    {
                        break;
                    }
                    prefix = candidate;
                    // No hyphen is added and nothing is dropped: the remainder begins exactly at
                    // the break, raw and with its soft hyphens.
                    remainderRaw = raw.Substring(i);
                    taken = true;
                }
                previous = code;
                i += units;
            }
            return taken;
        }

        /// <summary>
        /// Lays out <paramref name="text"/> with tab-aware placement. A paragraph containing tabs takes
        /// one line, its cells placed at the tab stops; other paragraphs wrap greedily. Each line uses the
        /// widest usable band when <paramref name="bands"/> is given.
        /// </summary>
        private static TextLayoutResult LayoutWithTabs(
            string text,
            double x, double y, double width, double height,
            TextStyle style,
            Func<string, double> measure,
            TextLineBandProvider? bands)
        {
            // Without explicit tab settings, the default stops apply.
            var tabSettings = style.Tabs ?? TabStopSettings.Default;
            double effectiveLineHeight = style.LineHeight > 0 ? style.LineHeight : style.FontSize * 1.2;
            double spaceWidth = measure(" ");
            double wrapWidth = spaceWidth + (double.IsFinite(style.WordSpacing) ? style.WordSpacing : 0);
            double minimumBandWidth = style.FontSize * MinimumWrapBandEmFactor;
            // Picks the band for one line: the whole frame without a provider, a skip marker when
            // no segment is usable, and otherwise the widest usable segment. The provider receives
            // the line's top (baseline + font size) and its baseline.
            TextLineBand BandFor(double lineBaseline)
            {
                if (bands is null) { return new TextLineBand(x, width, false); }
                var segments = UsableSegments(bands(lineBaseline + style.FontSize, lineBaseline), minimumBandWidth);
                // A zero-width skip band; callers test Skip before using it.
                if (segments is null) { return new TextLineBand(x, 0, true); }
                var widest = segments[0];
                // Only a strictly wider segment replaces the current one, so ties keep the earlier
                // segment in the provider's order.
                foreach (var candidateBand in segments) { if (candidateBand.Width > widest.Width) { widest = candidateBand; } }
                return widest;
            }

            double bottom = y + height;
            string[] paragraphs = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            var placed = new List<PositionedWord>();
            // Same top-down start as Layout: the first baseline is one font size below y + height.
            double baseline = bottom - style.FontSize;
            int lineCount = 0;
            double consumed = 0;
            bool overflow = false;
            int overflowParagraphIndex = -1;
            // Text of the stopped paragraph to hand back: the whole tab paragraph, or the unplaced
            // words of a wrapped one.
            string? tabOverflow = null;
            // Counts every line attempt, placed or skipped, across all paragraphs, so a provider
            // that keeps refusing lines still ends in overflow after MaxLines attempts.
            int iterations = 0;

            for (int paragraphIndex = 0; paragraphIndex < paragraphs.Length && !overflow; paragraphIndex++)
            {
                string paragraph = paragraphs[paragraphIndex];
                // A tab paragraph is placed on a single line and is not wrapped.
                if (paragraph.Contains('\t', StringComparison.Ordinal))
                {
                    // This initial value only satisfies definite assignment; the loop below
                    // replaces it.
                    TextLineBand band = new TextLineBand(x, width, false);

                    while (true)
                    {
                        // Overflow moves the whole tab paragraph to the remainder, because a tab
                        // line is not split.
                        if (baseline < y || lineCount >= MaxLines || iterations++ >= MaxLines)
                        {
                            overflow = true;
                            overflowParagraphIndex = paragraphIndex;
                            tabOverflow = paragraph;
                            break;
                        }

                        // Probes lines downward until one offers a band at least
                        // MinimumWrapBandEmFactor font sizes wide; skipped lines take a line
                        // advance but are not counted as lines.
                        band = BandFor(baseline);
                        if (!band.Skip && band.Width >= minimumBandWidth)
                        {
                            break;
                        }
                        consumed += effectiveLineHeight;
                        baseline -= effectiveLineHeight;
                    }

                    if (overflow)
                    {
                        break;
                    }

                    // Cells start at the band's left edge, but tab stop positions are measured
                    // from the frame's x, so stops stay aligned when a band is shifted.
                    PlaceTabbedLine(paragraph, placed, band.X, baseline, x, tabSettings, measure);
                    lineCount++;
                    consumed += effectiveLineHeight;
                    baseline -= effectiveLineHeight;

                    // Tab paragraphs get paragraph spacing like wrapped ones.
                    baseline -= style.ParagraphSpacing;
                    consumed += style.ParagraphSpacing;
                    continue;
                }

                var words = paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries);

                // Paragraphs without tabs wrap greedily here.
                int wordIndex = 0;
                while (wordIndex < words.Length)
                {
                    // Same limits as the tab branch; on overflow the unplaced words are joined
                    // with single spaces.
                    if (baseline < y || lineCount >= MaxLines || iterations++ >= MaxLines)
                    {
                        overflow = true;
                        overflowParagraphIndex = paragraphIndex;
                        tabOverflow = string.Join(' ', words.Skip(wordIndex));
                        break;
                    }

                    var band = BandFor(baseline);
                    // Lines without a usable band are skipped: the baseline and the consumed
                    // height advance, the line count does not.
                    if (band.Skip || band.Width < minimumBandWidth)
                    {
                        consumed += effectiveLineHeight;
                        baseline -= effectiveLineHeight;
                        continue;
                    }

                    var lineWords = new List<string>();
                    double lineWidth = 0;
                    while (wordIndex < words.Length)
                    {
                        string candidate = words[wordIndex];
                        double candidateWidth = measure(candidate);
                        double lineAdvance = lineWidth + (lineWords.Count > 0 ? wrapWidth : 0) + candidateWidth;
                        // The first word on a line is taken even if it is wider than the band, so
                        // each placed line advances wordIndex.
                        if (lineWords.Count > 0 && lineAdvance > band.Width)
                        {
                            break;
                        }
                        lineWords.Add(candidate);
                        lineWidth = lineAdvance;
                        wordIndex++;
                    }

                    // lineComplete marks the paragraph's last line, which is not justified.
                    bool lineComplete = wordIndex >= words.Length;
                    var lineWidths = lineWords.Select(measure).ToArray();
                    double contentAdvance = lineWidths.Sum() + (lineWords.Count - 1) * wrapWidth;
                    double x0, gap;
                    if (style.Alignment == TextAlignment.Justify && !lineComplete && lineWords.Count > 1)
                    {
                        x0 = band.X;
                        // Justification uses the band's width: band 120, content 100 and three
                        // words give gaps of wrapWidth + 10.
                        gap = wrapWidth + (band.Width - contentAdvance) / (lineWords.Count - 1);
                    }
                    else
                    {
                        switch (style.Alignment)
                        {
                            case TextAlignment.Center:
                                x0 = band.X + (band.Width - contentAdvance) / 2;
                                gap = wrapWidth;
                                break;
                            case TextAlignment.Right:
                                x0 = band.X + (band.Width - contentAdvance);
                                gap = wrapWidth;
                                break;
                            default:
                                x0 = band.X;
                                gap = wrapWidth;
                                break;
                        }
                    }

                    double cx = x0;
                    for (int wi = 0; wi < lineWords.Count; wi++)
                    {
                        placed.Add(new PositionedWord(lineWords[wi], cx, baseline));
                        cx += lineWidths[wi] + gap;
                    }

                    lineCount++;
                    consumed += effectiveLineHeight;
                    baseline -= effectiveLineHeight;
                }

                if (overflow)
                {
                    break;
                }

                baseline -= style.ParagraphSpacing;
                consumed += style.ParagraphSpacing;
            }

            if (!overflow)
            {
                return new TextLayoutResult(placed, "", consumed, lineCount);
            }

            var remainder = new List<string>();
            // Remainder: the rest of the stopped paragraph, if any, then the later paragraphs
            // verbatim, joined by line feeds.
            if (!string.IsNullOrEmpty(tabOverflow))
            {
                remainder.Add(tabOverflow);
            }
            for (int paragraphIndex = overflowParagraphIndex + 1; paragraphIndex < paragraphs.Length; paragraphIndex++)
            {
                remainder.Add(paragraphs[paragraphIndex]);
            }
            return new TextLayoutResult(placed, string.Join('\n', remainder), consumed, lineCount);
        }

        /// <summary>
        /// Places one tab-containing paragraph on a single line: the text before the first tab at
        /// <paramref name="lineStartX"/>, every further cell at the next tab stop (left, right, centre or
        /// decimal aligned), never overlapping the previous cell, with leader characters filling the gap
        /// when the stop has a leader.
        /// </summary>
        private static void PlaceTabbedLine(
            string paragraph, List<PositionedWord> words, double lineStartX, double baseline,
            double frameLeftX, TabStopSettings tabs, Func<string, double> measure)
        {
            // n tabs give n + 1 cells; consecutive tabs produce empty cells, which still advance
            // to the next stop.
            string[] cells = paragraph.Split('\t');
            // columnX is the right end of what has been drawn so far; the next stop is searched
            // after it.
            double columnX = lineStartX;

            // An empty first cell draws nothing and leaves the pen at the line start.
            if (cells[0].Length > 0)
            {
                words.Add(new PositionedWord(cells[0], columnX, baseline));
                columnX += measure(cells[0]);
            }
            for (int cellIndex = 1; cellIndex < cells.Length; cellIndex++)
            {
                string cell = cells[cellIndex];
                // Stops are looked up relative to the frame's left edge, then converted back to an
                // absolute x.
                var stop = tabs.NextStopAfter(columnX - frameLeftX);
                double stopX = frameLeftX + stop.Position;
                double cellWidth = measure(cell);
                // A right stop ends the cell on the stop, a centre stop centres it, a decimal stop
                // puts its mark on the stop, and any other stop starts it there.
                double cellX = stop.Alignment switch
                {
                    TabStopAlignment.Right => stopX - cellWidth,
                    TabStopAlignment.Center => stopX - cellWidth / 2,
                    TabStopAlignment.Decimal => DecimalStart(cell, stop, stopX, cellWidth, measure),
                    _ => stopX,
                };
                // A cell that would start left of the current end, or at a non-finite position,
                // starts at the current end instead, so cells do not overlap.
                if (!double.IsFinite(cellX) || cellX < columnX)
                {
                    cellX = columnX;
                }

                // A leader fills the space between the previous cell and this one only when there
                // is a gap.
                if (stop.Leader is char filler && cellX > columnX)
                {
                    double glyphPitch = measure(filler.ToString());
                    if (double.IsFinite(glyphPitch) && glyphPitch > 0)
                    {
                        // Leader count: the gap divided by the leader glyph's width, rounded down
                        // and capped at MaxLeaderCharacters. Example: a 30 pt gap with a 4 pt dot
                        // gives 7 dots, 28 pt wide, starting at the previous cell's end.
                        int count = (int)Math.Min(Math.Floor((cellX - columnX) / glyphPitch), MaxLeaderCharacters);
                        if (count > 0)
                        {
                            words.Add(new PositionedWord(new string(filler, count), columnX, baseline));
                        }
                    }
                }

                if (cell.Length > 0)
                {
                    words.Add(new PositionedWord(cell, cellX, baseline));
                }

                // The next stop search starts after this cell, using its measured width even when
                // the cell is empty.
                columnX = cellX + cellWidth;
            }
        }

        /// <summary>
        /// Left start of a decimal-aligned cell: its alignment character meets the stop. A cell without
        /// that character ends on the stop instead.
        /// </summary>
        private static double DecimalStart(string segment, TabStop stop, double stopX, double segmentWidth, Func<string, double> measure)
        {
            // Position of the first alignment character in the cell, compared ordinally.
            int mark = segment.IndexOf(stop.AlignmentCharacter, StringComparison.Ordinal);
            // Example: for cell 12.50 the mark is at index 2; if "12" is 10 wide and the stop is
            // at 100, the cell starts at 90, which puts the mark on the stop.
            return mark >= 0
                ? stopX - measure(segment.Substring(0, mark))
                : stopX - segmentWidth;
        }

        /// <summary>
        /// The segments at least <paramref name="minimumBandWidth"/> wide, or <see langword="null"/> when
        /// there are none or a segment asks for the line to be skipped.
        /// </summary>
        private static List<TextLineBand>? UsableSegments(IReadOnlyList<TextLineBand> segments, double minimumBandWidth)
        {
            // An empty list means the line has no free space.
            if (segments.Count == 0)
            {
                return null;
            }

            var usable = new List<TextLineBand>(segments.Count);
            foreach (var segment in segments)
            {
                // A skip request overrides every other segment of the line, even wide ones already
                // collected.
                if (segment.Skip)
                {
                    return null;
                }
                // Narrow segments are dropped; the line is skipped only when none remain.
                if (segment.Width >= minimumBandWidth)
                {
                    usable.Add(segment);
                }
            }
            return usable.Count > 0 ? usable : null;
        }

        /// <summary>
        /// Packs words from <paramref name="startIndex"/> into the segments of one line, left to right.
        /// A first word too wide for an empty segment moves on to a later segment that can hold it.
        /// Returns the packed pieces and the index of the first word not placed.
        /// </summary>
        private static (List<PackedSegment> Segments, int Next) PackLine(
            IReadOnlyList<TextLineBand> segments, int startIndex, int wordCount,
            Func<int, double> measure, Func<int, double> spaceBefore)
        {
            // Words are taken strictly in order; each piece records which segment holds which word
            // indices.
            var packed = new List<PackedSegment>();
            int next = startIndex;
            // Segments are visited in list order; once every word is placed, the remaining
            // segments stay empty.
            for (int s = 0; s < segments.Count && next < wordCount; s++)
            {
                double segmentWidth = segments[s].Width;
                int first = next;
                double used = 0;
                // used is the right edge of the words already in this segment.
                for (; next < wordCount; next++)
                {
                    bool isFirst = next == first;
                    double advance = used + (isFirst ? 0 : spaceBefore(next)) + measure(next);
                    if (isFirst)
                    {
                        // Once the line has content, a word too wide for this segment is not
                        // forced in; it moves to a later segment or to the next line.
                        if (packed.Count > 0 && measure(next) > segmentWidth)
                        {
                            break;
                        }
                        // On an empty line, a word that is too wide skips ahead only if a later
                        // segment can hold it; otherwise it is placed here and overflows. So when
                        // segments is non-empty and words remain, at least one word is packed and
                        // callers may index packed[0].
                        if (packed.Count == 0 && measure(next) > segmentWidth && FitsLater(segments, s, measure(next)))
                        {
                            break;
                        }
                    }
                    else if (advance > segmentWidth)
                    {
                        // Later words stop at the first one that would overflow the segment; that
                        // word becomes the first candidate of the next segment.
                        break;
                    }
                    used = advance;
                }
                // Segments that received no words produce no piece, so piece.Segment values can
                // skip over segments.
                if (next > first)
                {
                    packed.Add(new PackedSegment(s, first, next - 1));
                }
            }
            // next is the first word not placed on this line; it equals wordCount when the
            // paragraph is finished.
            return (packed, next);
        }

        /// <summary>True when a segment after <paramref name="after"/> is at least <paramref name="width"/> wide.</summary>
        private static bool FitsLater(IReadOnlyList<TextLineBand> segments, int after, double width)
        {
            // Only segments after the current one count, and an equal width is enough.
            for (int i = after + 1; i < segments.Count; i++)
            {
                if (segments[i].Width >= width)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Lays out tab-free <paramref name="text"/> into the bands <paramref name="bands"/> supplies for
        /// each line. A word wider than every band is broken at a soft hyphen or between East Asian
        /// characters and placed alone in the widest band; otherwise the words are packed over the
        /// line's segments.
        /// </summary>
        private static TextLayoutResult LayoutWithBands(
            string text, double x, double y, double width, double height, TextStyle style,
            Func<string, double> measure, TextLineBandProvider bands)
        {
            // Same line advance, word gap and minimum band rules as LayoutWithTabs; only tab-free
            // text reaches this method.
            double effectiveLineHeight = style.LineHeight > 0 ? style.LineHeight : style.FontSize * 1.2;
            double spaceWidth = measure(" ");
            double wrapWidth = spaceWidth + (double.IsFinite(style.WordSpacing) ? style.WordSpacing : 0);
            double minimumBandWidth = style.FontSize * MinimumWrapBandEmFactor;

            double bottom = y + height;
            string[] paragraphs = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            var placed = new List<PositionedWord>();
            double baseline = bottom - style.FontSize;
            int lineCount = 0;
            double consumed = 0;
            bool overflow = false;
            int overflowParagraphIndex = -1;
            List<string>? leftover = null;
            int iterations = 0;

            for (int pi = 0; pi < paragraphs.Length && !overflow; pi++)
            {
                // Soft hyphens stay in the words; they are removed when measuring and drawing.
                string[] paragraphWords = paragraphs[pi].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                int index = 0;
                // When set, it stands in for paragraphWords[index], the word being broken over
                // lines.
                string? partialRaw = null; // rest of the current word after a break

                // WordAt lets packing and placement see the current fragment in place of the whole
                // word without copying the array.
                string WordAt(int wi) => wi == index && partialRaw != null ? partialRaw : paragraphWords[wi];
                double WidthAt(int wi) => measure(StripSoftHyphens(WordAt(wi)));

                while (index < paragraphWords.Length)
                {
                    // Leftover on overflow: the pending fragment followed by the words after it,
                    // or else the words from index on.
                    if (baseline < y || lineCount >= MaxLines || iterations >= MaxLines)
                    {
                        overflow = true;
                        overflowParagraphIndex = pi;
                        leftover = partialRaw != null
                            ? new List<string> { partialRaw }.Concat(paragraphWords.Skip(index + 1)).ToList()
                            : paragraphWords.Skip(index).ToList();
                        break;
                    }
                    // Skipped lines count as iterations too, which bounds the loop when the
                    // provider keeps refusing lines.
                    iterations++;

                    // The provider is asked about the line at the current baseline, with its top
                    // at baseline + font size; a null result means the line is skipped.
                    var segments = UsableSegments(bands(baseline + style.FontSize, baseline), minimumBandWidth);
                    if (segments == null)
                    {
                        consumed += effectiveLineHeight;
                        baseline -= effectiveLineHeight;
                        continue;
                    }

                    string current = WordAt(index);
                    double widest = 0;
                    // widest starts at 0, so the first segment with a positive width becomes the
                    // widest; ties keep the earlier one.
                    TextLineBand widestBand = segments[0];
                    foreach (var segment in segments)
                    {
                        if (segment.Width > widest)
                        {
                            widest = segment.Width;
                            widestBand = segment;
                        }
                    }

                    string? prefix = null;
                    string? rest = null;
                    // Only a word wider than every segment is broken: first at a soft hyphen, then
                    // between CJK characters, both measured against the widest segment.
                    if (WidthAt(index) > widest)
                    {
                        if (HasSoftHyphen(current) && TryBreakAtSoftHyphen(current, widest, measure, out var hyPrefix, out var hyRest))
                        {
                            prefix = hyPrefix;
                            rest = hyRest;
                        }
                        else if (TryBreakBetweenCjk(current, widest, measure, out var cjkPrefix, out var cjkRest))
                        {
                            prefix = cjkPrefix;
                            rest = cjkRest;
                        }
                    }

                    // A broken word fills the line alone in the widest segment; the prefix counts
                    // as a line and the rest waits in partialRaw for the next line.
                    if (prefix != null)
                    {
                        double prefixWidth = measure(prefix);
                        // Justified and left alignment both start a lone prefix at the band's left
                        // edge.
                        double prefixX = style.Alignment switch
                        {
                            TextAlignment.Center => widestBand.X + (widestBand.Width - prefixWidth) / 2,
                            TextAlignment.Right => widestBand.X + (widestBand.Width - prefixWidth),
                            _ => widestBand.X,
                        };
                        placed.Add(new PositionedWord(prefix, prefixX, baseline));
                        partialRaw = rest;
                        lineCount++;
                        consumed += effectiveLineHeight;
                        baseline -= effectiveLineHeight;
                        continue;
                    }

                    // No break is needed or possible, so the words are packed into the segments;
                    // an unbreakable word wider than every segment is still placed alone by
                    // PackLine.
                    var (packed, next) = PackLine(segments, index, paragraphWords.Length, WidthAt, _ => wrapWidth);
                    // The paragraph's last line is not justified.
                    bool lineComplete = next >= paragraphWords.Length;
                    foreach (var piece in packed)
                    {
                        var band = segments[piece.Segment];
                        int count = piece.Last - piece.First + 1;
                        // Content width of each segment: its words plus one gap between each pair.
                        double contentAdvance = (count - 1) * wrapWidth;
                        for (int wi = piece.First; wi <= piece.Last; wi++)
                        {
                            contentAdvance += WidthAt(wi);
                        }

                        double x0, gap;
                        if (style.Alignment == TextAlignment.Justify && !lineComplete && count > 1)
                        {
                            x0 = band.X;
                            gap = wrapWidth + (band.Width - contentAdvance) / (count - 1);
                        }
                        else
                        {
                            switch (style.Alignment)
                            {
                                case TextAlignment.Center:
                                    x0 = band.X + (band.Width - contentAdvance) / 2;
                                    gap = wrapWidth;
                                    break;
                                case TextAlignment.Right:
                                    x0 = band.X + (band.Width - contentAdvance);
                                    gap = wrapWidth;
                                    break;
                                default:
                                    x0 = band.X;
                                    gap = wrapWidth;
                                    break;
                            }
                        }

                        double cx = x0;
                        for (int wi = piece.First; wi <= piece.Last; wi++)
                        {
                            // Words are drawn without soft hyphens, and the pen steps by the same
                            // stripped width that was used for layout.
                            placed.Add(new PositionedWord(StripSoftHyphens(WordAt(wi)), cx, baseline));
                            cx += WidthAt(wi) + gap;
                        }
                    }

                    // Any fragment has now been placed by packing, so the carry is cleared before
                    // moving on.
                    partialRaw = null;
                    index = next;
                    lineCount++;
                    consumed += effectiveLineHeight;
                    baseline -= effectiveLineHeight;
                }

                if (overflow)
                {
                    break;
                }

                baseline -= style.ParagraphSpacing;
                consumed += style.ParagraphSpacing;
            }

            if (!overflow)
            {
                return new TextLayoutResult(placed, "", consumed, lineCount);
            }

            var remainder = new List<string>();
            if (leftover != null && leftover.Count > 0)
            {
                remainder.Add(string.Join(' ', leftover));
            }
            for (int pi = overflowParagraphIndex + 1; pi < paragraphs.Length; pi++)
            {
                remainder.Add(paragraphs[pi]);
            }
            return new TextLayoutResult(placed, string.Join('\n', remainder), consumed, lineCount);
        }

        /// <summary>
        /// Lays out a sequence of styled runs (text of several styles and inline objects) within the box,
        /// measured per style with <paramref name="measure"/>. Returns the positioned pieces and the runs
        /// that did not fit.
        /// </summary>
        public static RunLayoutResult LayoutRuns(
            IReadOnlyList<StyledRun> runs, double x, double y, double width, double height,
            TextStyle paragraphStyle, Func<TextStyle, string, double> measure, TextLineBandProvider? bands = null)
        {
            ArgumentNullException.ThrowIfNull(runs);
            ArgumentNullException.ThrowIfNull(paragraphStyle);
            ArgumentNullException.ThrowIfNull(measure);

            // Flattening comes before the size test so that the remainder can be built from it.
            var flat = FlattenedRuns.Build(runs, paragraphStyle);
            // No room or no text means nothing is placed. The remainder is every run when there is
            // text, and an empty list when the text is empty, because SliceFrom returns nothing at
            // an offset at or past the end.
            if (width <= 0 || height <= 0 || flat.Text.Length == 0)
            {
                return new RunLayoutResult(Array.Empty<PositionedRun>(), flat.SliceFrom(0), 0, 0);
            }

            // The engine holds all mutable layout state for one call and is used once.
            var engine = new RunLayoutEngine(flat, x, y, width, height, paragraphStyle, measure, bands);
            return engine.Run();
        }

        /// <summary>Words <see cref="First"/> to <see cref="Last"/> of a line placed in segment <see cref="Segment"/>.</summary>
        private readonly record struct PackedSegment(int Segment, int First, int Last);

        private readonly record struct RunPiece(TextStyle Style, string Text, double Width);

        /// <summary>
        /// Lays out flattened styled runs paragraph by paragraph; lines grow to the tallest style or
        /// inline object they hold.
        /// </summary>
        private sealed class RunLayoutEngine
        {
            private readonly FlattenedRuns _flat;
            private readonly double _x;
            private readonly double _y;
            private readonly double _width;
            private readonly TextStyle _paragraphStyle;
            private readonly Func<TextStyle, string, double> _measure;
            private readonly TextLineBandProvider? _bands;
            private TabStopSettings _tabs;
            /// <summary>
            /// Top edge from which the first line hangs; SpaceBefore lowers it when nothing has
            /// been placed yet.
            /// </summary>
            private double _top;
            /// <summary>
            /// Line advance and ascent of the call's paragraphStyle. They drive provisional
            /// baselines and skipped lines, and paragraph formats applied later do not change them.
            /// </summary>
            private readonly double _paragraphLineHeight;
            private readonly double _paragraphFontSize;
            /// <summary>
            /// Zero without a band provider, so the single frame band always qualifies.
            /// </summary>
            private readonly double _minimumBandWidth;
            private double _leftIndent;
            private double _rightIndent;
            private double _firstLineIndent;
            /// <summary>
            /// Current paragraph format; alignment, spacing, indents and tabs follow it.
            /// </summary>
            private TextStyle _para;
            /// <summary>
            /// Baseline of the last committed or skipped line; meaningful only once _firstLine is
            /// false.
            /// </summary>
            private double _previousBaseline;
            private int _lineCount;
            private double _consumedHeight;
            /// <summary>
            /// Counts line attempts, skipped ones included, up to MaxLines.
            /// </summary>
            private int _iterations;
            /// <summary>
            /// True until a line of the current paragraph is committed; it decides whether the
            /// first-line indent applies.
            /// </summary>
            private bool _paragraphStart = true;
            private readonly List<PositionedRun> _pieces = new List<PositionedRun>();
            /// <summary>
            /// True until the first line of the whole call is committed or skipped; the first
            /// baseline hangs from _top, later ones from _previousBaseline.
            /// </summary>
            private bool _firstLine = true;
            /// <summary>
            /// Character offset in the flattened text where layout stopped, or −1 while everything
            /// fits.
            /// </summary>
            private int _overflowOffset = -1;

            public RunLayoutEngine(
                FlattenedRuns flat, double x, double y, double width, double height,
                TextStyle paragraphStyle, Func<TextStyle, string, double> measure, TextLineBandProvider? bands)
            {
                _flat = flat;
                _x = x;
                _y = y;
                _width = width;
                _paragraphStyle = paragraphStyle;
                _measure = measure;
                _bands = bands;
                _tabs = paragraphStyle.Tabs ?? TabStopSettings.Default;
                _para = paragraphStyle;
                _top = y + height;
                _paragraphFontSize = SizeOf(paragraphStyle);
                _paragraphLineHeight = LineHeightOf(paragraphStyle);
                _leftIndent = double.IsFinite(paragraphStyle.LeftIndent) && paragraphStyle.LeftIndent > 0 ? paragraphStyle.LeftIndent : 0;
                _rightIndent = double.IsFinite(paragraphStyle.RightIndent) && paragraphStyle.RightIndent > 0 ? paragraphStyle.RightIndent : 0;
                // Must follow the left indent, which bounds it from below.
                _firstLineIndent = double.IsFinite(paragraphStyle.TextIndent) ? Math.Max(-_leftIndent, paragraphStyle.TextIndent) : 0;
                _minimumBandWidth = bands == null ? 0 : _paragraphFontSize * MinimumWrapBandEmFactor;
            }

            public RunLayoutResult Run()
            {
                string text = _flat.Text;
                int start = 0;
                // The condition start <= text.Length lets text that ends in a line break produce a
                // final empty paragraph; empty paragraphs add no line, only their spacing.
                while (start <= text.Length && _overflowOffset < 0)
                {
                    int end = start;
                    // A paragraph ends at the next CR or LF, or at the end of the text.
                    while (end < text.Length && text[end] != '\n' && text[end] != '\r')
                    {
                        end++;
                    }

                    if (_flat.HasParagraphStyles)
                    {
                        // A paragraph takes the paragraph style of the run holding its first
                        // character. It falls back to the call's style when that run has none or
                        // when the paragraph starts at the end of the text.
                        UseParagraphFormat(_flat.ParagraphStyleAt(start) ?? _paragraphStyle);
                    }

                    double spaceBefore = double.IsFinite(_para.SpaceBefore) ? _para.SpaceBefore : 0;
                    // Space before lowers the top when nothing has been placed yet, and otherwise
                    // the previous baseline, so the next line hangs from the lowered point; it
                    // applies to the first paragraph too.
                    if (spaceBefore != 0)
                    {
                        if (_firstLine)
                        {
                            _top -= spaceBefore;
                        }
                        else
                        {
                            _previousBaseline -= spaceBefore;
                        }
                        _consumedHeight += spaceBefore;
                    }

                    LayoutParagraph(start, end);
                    if (_overflowOffset >= 0)
                    {
                        break;
                    }

                    // Spacing follows every paragraph, including the last, and goes into the
                    // consumed height.
                    _previousBaseline -= _para.ParagraphSpacing;
                    _consumedHeight += _para.ParagraphSpacing;
                    if (end >= text.Length)
                    {
                        break;
                    }
                    // CR LF counts as one break, as does a lone CR or LF.
                    start = end + (text[end] == '\r' && end + 1 < text.Length && text[end + 1] == '\n' ? 2 : 1);
                }

                // The remainder starts at the overflow offset, cutting the run it falls into.
                IReadOnlyList<StyledRun> remainder = _overflowOffset < 0
                    ? Array.Empty<StyledRun>()
                    : _flat.SliceFrom(_overflowOffset);
                return new RunLayoutResult(_pieces, remainder, _consumedHeight, _lineCount);
            }

            private void UseParagraphFormat(TextStyle format)
            {
                // Applies a paragraph's own format, validating indents as the constructor does;
                // the paragraph font size and line height stay those of the call's style.
                _para = format;
                _tabs = format.Tabs ?? TabStopSettings.Default;
                _leftIndent = double.IsFinite(format.LeftIndent) && format.LeftIndent > 0 ? format.LeftIndent : 0;
                _rightIndent = double.IsFinite(format.RightIndent) && format.RightIndent > 0 ? format.RightIndent : 0;
                _firstLineIndent = double.IsFinite(format.TextIndent) ? Math.Max(-_leftIndent, format.TextIndent) : 0;
            }

            private void LayoutParagraph(int start, int end)
            {
                // Reset for each paragraph, so its first committed line gets the first-line
                // indent.
                _paragraphStart = true;
                // Any tab in the paragraph switches it to single-line tab placement.
                if (_flat.Text.AsSpan(start, end - start).IndexOf('\t') >= 0)
                {
                    LayoutTabbedParagraph(start, end);
                    return;
                }
                LayoutWrappedParagraph(start, end);
            }

            private void LayoutWrappedParagraph(int start, int end)
            {
                // Word ranges are split on spaces only; every other character, including the text
                // of inline objects, belongs to a word.
                List<TextRange> words = WordRanges(start, end);
                int index = 0;
                // Offset inside words[index] where the unplaced rest of a broken word begins, or
                // −1.
                int carryStart = -1; // start of the rest of a word broken on the previous line

                // Only the current word can be partial, so every other index uses its full range.
                int EffectiveStart(int wi) => wi == index && carryStart >= 0 ? carryStart : words[wi].Start;
                double WordWidth(int wi) => MeasureRange(EffectiveStart(wi), words[wi].End);
                // The gap before word wi is the width of a space in the style of the character
                // right after the previous word, which is that space itself.
                double SpaceBefore(int wi) => SpaceWidthAt(words[wi - 1].End);

                while (index < words.Count)
                {
                    // Overflow before a line is tried: the remainder starts at the pending
                    // fragment or at the current word.
                    if (_lineCount >= MaxLines || _iterations >= MaxLines || (!_firstLine && _previousBaseline < _y))
                    {
                        _overflowOffset = carryStart >= 0 ? carryStart : words[index].Start;
                        return;
                    }
                    _iterations++;

                    // Bands are queried at a provisional baseline based on the paragraph style,
                    // because the line's real metrics depend on which words it will hold.
                    List<TextLineBand>? segments = UsableBandsFor(ProvisionalBaseline());
                    if (segments == null)
                    {
                        // No usable segment, so the engine moves down one paragraph line and tries
                        // again.
                        SkipDisplacedLine();
                        continue;
                    }

                    int effStart = EffectiveStart(index);
                    double widest = 0;
                    TextLineBand widestBand = segments[0];
                    foreach (var segment in segments)
                    {
                        if (segment.Width > widest)
                        {
                            widest = segment.Width;
                            widestBand = segment;
                        }
                    }

                    int prefixEnd = -1;
                    int remainderStart = -1;
                    bool withHyphen = false;
                    bool broken = false;
                    // Width of what remains of the current word, with soft hyphens removed and
                    // inline objects counted by their box width.
                    double wordWidth = MeasureRange(effStart, words[index].End);
                    // Only a word wider than every segment is broken, first at a soft hyphen, then
                    // between CJK characters.
                    if (wordWidth > widest)
                    {
                        if (TryBreakWordAtSoftHyphen(effStart, words[index].End, widest, out prefixEnd, out remainderStart))
                        {
                            broken = true;
                            withHyphen = true;
                        }
                        else if (TryBreakWordAtCjk(effStart, words[index].End, widest, out prefixEnd, out remainderStart))
                        {
                            broken = true;
                        }
                    }

                    // A word that fits the full width but not this narrowed line waits for a wider line.
                    double indentedWidth = _width - _leftIndent - _rightIndent - (_paragraphStart ? _firstLineIndent : 0);
                    // With bands, if no break was found and the widest segment is more than 0.5 pt
                    // narrower than the indented width, a word that fits the indented width but
                    // not this line makes the line be skipped. Example: indented width 300, widest
                    // segment 120 and word 150 lead to a skip.
                    if (!broken && _bands != null && widest < indentedWidth - 0.5 && wordWidth > widest && wordWidth <= indentedWidth)
                    {
                        SkipDisplacedLine();
                        continue;
                    }

                    if (broken)
                    {
                        // The metrics cover the whole remaining word, not just the prefix.
                        var (ascent, lineHeight) = MetricsFor(effStart, words[index].End);
                        // The first line hangs its ascent from the top; later lines sit one line
                        // height below the previous baseline.
                        double lineBaseline = _firstLine ? _top - ascent : _previousBaseline - lineHeight;
                        // No room for this line, so the remainder starts at the fragment.
                        if (lineBaseline < _y)
                        {
                            _overflowOffset = effStart;
                            return;
                        }
                        EmitLinePrefix(effStart, prefixEnd, widestBand, lineBaseline, withHyphen);
                        // The rest begins after the soft hyphen, or at the CJK break.
                        carryStart = remainderStart;
                        CommitLine(lineBaseline, lineHeight);
                        continue;
                    }

                    // Segments are non-empty here and words remain, so PackLine places at least
                    // one word and packed[0] exists.
                    var (packed, next) = PackLine(segments, index, words.Count, WordWidth, SpaceBefore);
                    int first = packed[0].First;
                    int last = packed[^1].Last;
                    bool isLastLine = next >= words.Count;
                    // The metrics span the first to the last packed word, including the spaces
                    // between them.
                    var (lineAscent, lineAdvance) = MetricsFor(EffectiveStart(first), words[last].End);
                    double baseline = _firstLine ? _top - lineAscent : _previousBaseline - lineAdvance;
                    if (baseline < _y)
                    {
                        _overflowOffset = EffectiveStart(first);
                        return;
                    }

                    foreach (var piece in packed)
                    {
                        var band = segments[piece.Segment];
                        int count = piece.Last - piece.First + 1;
                        double contentWidth = 0;
                        for (int wi = piece.First; wi <= piece.Last; wi++)
                        {
                            if (wi > piece.First)
                            {
                                contentWidth += SpaceWidthAt(words[wi - 1].End);
                            }
                            contentWidth += MeasureRange(EffectiveStart(wi), words[wi].End);
                        }

                        double startX = band.X;
                        double extraGap = 0;
                        // Justification spreads each segment's leftover width over its gaps; the
                        // paragraph's last line and single words keep their natural gaps.
                        if (_para.Alignment == TextAlignment.Justify && !isLastLine && count > 1)
                        {
                            extraGap = (band.Width - contentWidth) / (count - 1);
                        }
                        else if (_para.Alignment == TextAlignment.Center)
                        {
                            startX = band.X + (band.Width - contentWidth) / 2;
                        }
                        else if (_para.Alignment == TextAlignment.Right)
                        {
                            startX = band.X + (band.Width - contentWidth);
                        }

                        double pen = startX;
                        for (int wi = piece.First; wi <= piece.Last; wi++)
                        {
                            if (wi > piece.First)
                            {
                                // Spaces move the pen by their measured width and are not emitted
                                // as pieces.
                                pen += SpaceWidthAt(words[wi - 1].End) + extraGap;
                            }
                            EmitRange(EffectiveStart(wi), words[wi].End, ref pen, baseline);
                        }
                    }

                    // Any fragment was packed whole, so the carry is cleared.
                    carryStart = -1;
                    index = next;
                    CommitLine(baseline, lineAdvance);
                }
            }

            private void LayoutTabbedParagraph(int start, int end)
            {
                while (true)
                {
                    // Tab paragraphs are not split, so overflow moves the whole paragraph to the
                    // remainder.
                    if (_lineCount >= MaxLines || _iterations >= MaxLines || (!_firstLine && _previousBaseline < _y))
                    {
                        _overflowOffset = start;
                        return;
                    }
                    _iterations++;

                    // The widest usable indented band at the provisional baseline; a skip band
                    // fails the test below.
                    TextLineBand band = BandFor(ProvisionalBaseline());
                    if (!band.Skip && band.Width >= _minimumBandWidth)
                    {
                        var (ascent, lineHeight) = MetricsFor(start, end);
                        // The metrics cover the whole paragraph, since it becomes one line.
                        double baseline = _firstLine ? _top - ascent : _previousBaseline - lineHeight;
                        if (baseline < _y)
                        {
                            _overflowOffset = start;
                            return;
                        }
                        PlaceTabbedLine(start, end, band.X, baseline);
                        CommitLine(baseline, lineHeight);
                        return;
                    }

                    SkipDisplacedLine();
                }
            }

            private void PlaceTabbedLine(int start, int end, double lineStartX, double baseline)
            {
                // The ranges between tabs; empty ones still use up a stop.
                List<TextRange> segments = TabSegments(start, end);
                double pen = lineStartX;
                // The text before the first tab starts at the band's left edge.
                EmitRange(segments[0].Start, segments[0].End, ref pen, baseline);
                for (int i = 1; i < segments.Count; i++)
                {
                    TextRange segment = segments[i];
                    // Stops are relative to the frame's x, not to the band or the indent.
                    TabStop stop = _tabs.NextStopAfter(pen - _x);
                    double stopX = _x + stop.Position;
                    double segmentWidth = MeasureRange(segment.Start, segment.End);
                    double segmentX = stop.Alignment switch
                    {
                        TabStopAlignment.Right => stopX - segmentWidth,
                        TabStopAlignment.Center => stopX - segmentWidth / 2,
                        TabStopAlignment.Decimal => DecimalStart(segment, stop, stopX, segmentWidth),
                        _ => stopX,
                    };
                    // A segment is not placed left of the pen or at a non-finite position.
                    if (!double.IsFinite(segmentX) || segmentX < pen)
                    {
                        segmentX = pen;
                    }

                    if (stop.Leader is char leader && segmentX > pen)
                    {
                        // The leader takes the style of the segment's first character, or the
                        // call's paragraph style for an empty segment.
                        TextStyle leaderStyle = segment.End > segment.Start ? StyleAt(segment.Start) : _paragraphStyle;
                        double leaderWidth = WidthOf(leaderStyle, leader.ToString());
                        if (double.IsFinite(leaderWidth) && leaderWidth > 0)
                        {
                            // The count is rounded down and capped, so a gap narrower than one
                            // leader character draws none.
                            int count = (int)Math.Min(Math.Floor((segmentX - pen) / leaderWidth), MaxLeaderCharacters);
                            if (count > 0)
                            {
                                // Leaders are generated text, so their source run is −1 and they
                                // carry no inline box.
                                _pieces.Add(new PositionedRun(new string(leader, count), pen, baseline, leaderStyle, null, -1));
                            }
                        }
                    }

                    // The next pen is the segment's start plus its measured width; this matches
                    // how far EmitRange moved, since both use WidthOf or the box width.
                    double segmentPen = segmentX;
                    EmitRange(segment.Start, segment.End, ref segmentPen, baseline);
                    pen = segmentX + segmentWidth;
                }
            }

            private double DecimalStart(TextRange segment, TabStop stop, double stopX, double segmentWidth)
            {
                // The mark is searched only inside the segment; the width before it is measured
                // across any style changes.
                int mark = _flat.Text.AsSpan(segment.Start, segment.End - segment.Start).IndexOf(stop.AlignmentCharacter);
                return mark >= 0
                    ? stopX - MeasureRange(segment.Start, segment.Start + mark)
                    : stopX - segmentWidth;
            }

            /// <summary>
            /// Where the next line would sit if it used the paragraph style's metrics.
            /// </summary>
            private double ProvisionalBaseline()
                => _firstLine ? _top - _paragraphFontSize : _previousBaseline - _paragraphLineHeight;

            private List<TextLineBand>? UsableBandsFor(double baseline)
            {
                // Without a provider the single frame-wide band is used; in both cases the
                // segments are then clipped to the indents.
                List<TextLineBand>? segments = _bands != null
                    ? UsableSegments(_bands(baseline + _paragraphFontSize, baseline), _minimumBandWidth)
                    : new List<TextLineBand> { new TextLineBand(_x, _width, false) };
                return segments != null ? Indented(segments) : null;
            }

            /// <summary>Clips the segments to the paragraph's indents (first-line indent on a paragraph's first line).</summary>
            private List<TextLineBand> Indented(List<TextLineBand> segments)
            {
                // The left edge includes the first-line indent only until the paragraph's first
                // line is committed.
                double left = _leftIndent + (_paragraphStart ? _firstLineIndent : 0);
                // With no indents the list is returned as it is.
                if (left == 0 && _rightIndent == 0)
                {
                    return segments;
                }

                double minX = _x + left;
                double maxX = _x + _width - _rightIndent;
                var clipped = new List<TextLineBand>(segments.Count);
                foreach (var segment in segments)
                {
                    // Each segment is clipped to the indented frame. Example: frame 0 to 200, left
                    // indent 20, first-line indent 15 and right indent 10 give 35 to 190, so a
                    // segment from 0 to 100 becomes 35 to 100, width 65.
                    double from = Math.Max(segment.X, minX);
                    double to = Math.Min(segment.X + segment.Width, maxX);
                    if (to > from)
                    {
                        clipped.Add(segment with { X = from, Width = to - from });
                    }
                }
                // If clipping removes everything, a zero-width band at the indented left edge
                // (kept inside the frame) is returned, so callers still get at least one segment.
                if (clipped.Count == 0)
                {
                    return new List<TextLineBand> { new TextLineBand(Math.Min(minX, _x + _width), 0, false) };
                }
                return clipped;
            }

            private TextLineBand BandFor(double baseline)
            {
                // Without a provider the indented frame is the band; Indented returns at least one
                // band for a non-empty input.
                if (_bands == null)
                {
                    return Indented(new List<TextLineBand> { new TextLineBand(_x, _width, false) })[0];
                }

                var segments = UsableSegments(_bands(baseline + _paragraphFontSize, baseline), _minimumBandWidth);
                if (segments == null)
                {
                    // Skip marker with zero width, tested by the caller.
                    return new TextLineBand(_x, 0, true);
                }

                var indented = Indented(segments);
                var widest = indented[0];
                foreach (var segment in indented)
                {
                    if (segment.Width > widest.Width)
                    {
                        widest = segment;
                    }
                }
                return widest;
            }

            private void SkipDisplacedLine()
            {
                // Moves down one paragraph line without placing anything; _paragraphStart stays
                // set, so the paragraph's first text line still gets its indent.
                _previousBaseline = _firstLine ? _top - _paragraphFontSize : _previousBaseline - _paragraphLineHeight;
                _firstLine = false;
                // Skipped height counts as consumed, but not as a line.
                _consumedHeight += _paragraphLineHeight;
            }

            private void CommitLine(double baseline, double lineHeight)
            {
                // The only place where lines are counted; clearing _paragraphStart ends the
                // first-line indent.
                _paragraphStart = false;
                _previousBaseline = baseline;
                _firstLine = false;
                _lineCount++;
                _consumedHeight += lineHeight;
            }

            private List<TextRange> WordRanges(int start, int end)
            {
                var words = new List<TextRange>();
                int i = start;
                while (i < end)
                {
                    // Leading and repeated spaces are skipped, so the ranges hold no spaces and
                    // none is empty.
                    while (i < end && _flat.Text[i] == ' ')
                    {
                        i++;
                    }
                    int wordStart = i;
                    while (i < end && _flat.Text[i] != ' ')
                    {
                        i++;
                    }
                    if (i > wordStart)
                    {
                        words.Add(new TextRange(wordStart, i));
                    }
                }
                return words;
            }

            private List<TextRange> TabSegments(int start, int end)
            {
                var segments = new List<TextRange>();
                int segmentStart = start;
                for (int i = start; i < end; i++)
                {
                    if (_flat.Text[i] == '\t')
                    {
                        segments.Add(new TextRange(segmentStart, i));
                        segmentStart = i + 1;
                    }
                }
                // The text after the last tab is added even when it is empty.
                segments.Add(new TextRange(segmentStart, end));
                return segments;
            }

            /// <summary>
            /// StyleIndex holds the run index of each character, which also indexes Styles and
            /// InlineBoxes.
            /// </summary>
            private TextStyle StyleAt(int index) => _flat.Styles[_flat.StyleIndex[index]];

            /// <summary>
            /// Past the end of the text, the call's paragraph style measures the space.
            /// </summary>
            private double SpaceWidthAt(int index)
                => WidthOf(index < _flat.Text.Length ? StyleAt(index) : _paragraphStyle, " ");

            private double WidthOf(TextStyle style, string text)
            {
                // Non-finite measurements count as zero width, so NaN does not spread into
                // positions.
                double measured = _measure(style, text);
                if (!double.IsFinite(measured))
                {
                    return 0;
                }
                // HorizontalScaling is a percentage: 80 turns a 50 pt measurement into 40 pt, and
                // a non-finite value means no scaling.
                double scale = double.IsFinite(style.HorizontalScaling) ? style.HorizontalScaling / 100 : 1;
                double scaled = measured * scale;
                return double.IsFinite(scaled) ? scaled : 0;
            }

            private double MeasureRange(int start, int end)
            {
                double total = 0;
                int i = start;
                while (i < end)
                {
                    // Walks maximal stretches of one run and measures each stretch in one call.
                    int styleIndex = _flat.StyleIndex[i];
                    int runEnd = i;
                    while (runEnd < end && _flat.StyleIndex[runEnd] == styleIndex)
                    {
                        runEnd++;
                    }
                    IInlineBox? box = _flat.InlineBoxes[styleIndex];
                    // An inline object counts its box width once per stretch, whatever its text;
                    // text counts its visible characters.
                    total += box == null
                        ? WidthOf(_flat.Styles[styleIndex], Visible(_flat.Text.Substring(i, runEnd - i)))
                        : box.Width;
                    i = runEnd;
                }
                return total;
            }

            private void EmitRange(int start, int end, ref double pen, double baseline)
            {
                // Emits one piece per run stretch and advances the pen exactly as MeasureRange
                // counts widths.
                int i = start;
                while (i < end)
                {
                    int styleIndex = _flat.StyleIndex[i];
                    int runEnd = i;
                    while (runEnd < end && _flat.StyleIndex[runEnd] == styleIndex)
                    {
                        runEnd++;
                    }
                    TextStyle style = _flat.Styles[styleIndex];
                    string piece = _flat.Text.Substring(i, runEnd - i);
                    IInlineBox? box = _flat.InlineBoxes[styleIndex];
                    if (box != null)
                    {
                        // Inline objects keep their raw text and carry the box; SourceRun is the
                        // run index.
                        _pieces.Add(new PositionedRun(piece, pen, baseline, style, box, styleIndex));
                        pen += box.Width;
                    }
                    else
                    {
                        string visible = Visible(piece);
                        // A stretch made only of soft hyphens draws nothing and does not move the
                        // pen.
                        if (visible.Length > 0)
                        {
                            _pieces.Add(new PositionedRun(visible, pen, baseline, style, null, styleIndex));
                            pen += WidthOf(style, visible);
                        }
                    }
                    i = runEnd;
                }
            }

            /// <summary>
            /// Same as StripSoftHyphens, for the flattened text.
            /// </summary>
            private static string Visible(string s)
                => s.IndexOf(SoftHyphen, StringComparison.Ordinal) >= 0 ? s.Replace("\u00AD", "") : s;

            private bool TryBreakWordAtSoftHyphen(int effStart, int wordEnd, double segWidth, out int prefixEnd, out int remainderStart)
            {
                prefixEnd = -1;
                remainderStart = -1;
                int best = -1;
                // Unlike the string version, every mark is tested and the last one that fits wins,
                // with no stop at the first failure.
                for (int i = effStart; i < wordEnd; i++)
                {
                    if (_flat.Text[i] != SoftHyphen)
                    {
                        continue;
                    }
                    // The hyphen is measured in the style of the character before the mark.
                    TextStyle hyphenStyle = i > effStart ? StyleAt(i - 1) : _paragraphStyle;
                    if (MeasureRange(effStart, i) + WidthOf(hyphenStyle, "-") <= segWidth)
                    {
                        best = i;
                    }
                }
                if (best < 0)
                {
                    return false;
                }
                // The prefix ends before the mark and the rest starts after it, so the mark itself
                // is not drawn.
                prefixEnd = best;
                remainderStart = best + 1;
                return true;
            }

            private bool TryBreakWordAtCjk(int effStart, int wordEnd, double segWidth, out int prefixEnd, out int remainderStart)
            {
                prefixEnd = -1;
                remainderStart = -1;
                int best = -1;
                int previous = -1;
                int i = effStart;
                while (i < wordEnd)
                {
                    int code;
                    int units;
                    // Surrogate pairs are joined only within the word's range.
                    if (char.IsHighSurrogate(_flat.Text[i]) && i + 1 < wordEnd && char.IsLowSurrogate(_flat.Text[i + 1]))
                    {
                        code = char.ConvertToUtf32(_flat.Text[i], _flat.Text[i + 1]);
                        units = 2;
                    }
                    else
                    {
                        code = _flat.Text[i];
                        units = 1;
                    }
                    // The condition i > effStart offers no break before the first character.
                    if (previous >= 0 && i > effStart && CjkLineBreak.CanBreakBetween(previous, code))
                    {
                        if (MeasureRange(effStart, i) > segWidth)
                        {
                            break;
                        }
                        best = i;
                    }
                    previous = code;
                    i += units;
                }
                if (best < 0)
                {
                    return false;
                }
                prefixEnd = best;
                // The prefix end and the rest's start coincide, because CJK breaks drop nothing.
                remainderStart = best;
                return true;
            }

            private void EmitLinePrefix(int effStart, int prefixEnd, TextLineBand segment, double baseline, bool withHyphen)
            {
                TextStyle hyphenStyle = prefixEnd > effStart ? StyleAt(prefixEnd - 1) : _paragraphStyle;
                // The hyphen's width is included so that center and right alignment place prefix
                // and hyphen together.
                double prefixWidth = MeasureRange(effStart, prefixEnd) + (withHyphen ? WidthOf(hyphenStyle, "-") : 0);
                double pen = _para.Alignment switch
                {
                    TextAlignment.Center => segment.X + (segment.Width - prefixWidth) / 2,
                    TextAlignment.Right => segment.X + (segment.Width - prefixWidth),
                    _ => segment.X,
                };
                EmitRange(effStart, prefixEnd, ref pen, baseline);
                if (withHyphen)
                {
                    // The hyphen is a generated piece with source run −1, drawn right after the
                    // prefix.
                    _pieces.Add(new PositionedRun("-", pen, baseline, hyphenStyle, null, -1));
                }
            }

            /// <summary>The line's ascent and advance: the largest of the paragraph's and of every style or inline object in the range.</summary>
            private (double Ascent, double LineHeight) MetricsFor(int start, int end)
            {
                // The paragraph metrics are the floor, so a line is not smaller than the paragraph
                // style.
                double ascent = _paragraphFontSize;
                double lineHeight = _paragraphLineHeight;
                for (int i = start; i < end; i++)
                {
                    int styleIndex = _flat.StyleIndex[i];
                    IInlineBox? box = _flat.InlineBoxes[styleIndex];
                    if (box != null)
                    {
                        ascent = Math.Max(ascent, box.Ascent);
                        // An inline object's height is its ascent plus its descent. Example: a 10
                        // pt paragraph (advance 12) and a box with ascent 20 and descent 5 give
                        // ascent 20 and advance 25.
                        lineHeight = Math.Max(lineHeight, box.Ascent + box.Descent);
                    }
                    else
                    {
                        TextStyle style = _flat.Styles[styleIndex];
                        ascent = Math.Max(ascent, SizeOf(style));
                        // Text uses its font size as ascent and its line height as advance.
                        lineHeight = Math.Max(lineHeight, LineHeightOf(style));
                    }
                }
                return (ascent, lineHeight);
            }

            /// <summary>
            /// Invalid or non-positive sizes count as zero.
            /// </summary>
            private static double SizeOf(TextStyle style)
                => double.IsFinite(style.FontSize) && style.FontSize > 0 ? style.FontSize : 0;

            /// <summary>
            /// Falls back to 1.2 × font size, so 10 pt gives 12.
            /// </summary>
            private static double LineHeightOf(TextStyle style)
                => double.IsFinite(style.LineHeight) && style.LineHeight > 0 ? style.LineHeight : SizeOf(style) * 1.2;

            /// <summary>
            /// Half-open range [Start, End) in the flattened text.
            /// </summary>
            private readonly record struct TextRange(int Start, int End);
        }

        /// <summary>
        /// The runs' text joined into one string, with the style (and inline object) of every character.
        /// </summary>
        private sealed class FlattenedRuns
        {
            private readonly IReadOnlyList<StyledRun> _runs;
            /// <summary>
            /// Offset of each run's first character in Text.
            /// </summary>
            private readonly int[] _runStart;

            private FlattenedRuns(IReadOnlyList<StyledRun> runs, int[] runStart, string text, int[] styleIndex, TextStyle[] styles, IInlineBox?[] inlineBoxes)
            {
                // Paragraph styles per run, looked up through StyleIndex like Styles.
                ParagraphStyles = new TextStyle?[runs.Count];
                for (int i = 0; i < runs.Count; i++)
                {
                    ParagraphStyles[i] = runs[i].ParagraphStyle;
                    HasParagraphStyles |= runs[i].ParagraphStyle is not null;
                }
                _runs = runs;
                _runStart = runStart;
                Text = text;
                StyleIndex = styleIndex;
                Styles = styles;
                InlineBoxes = inlineBoxes;
            }

            public string Text { get; }

            public int[] StyleIndex { get; }

            public TextStyle[] Styles { get; }

            public TextStyle?[] ParagraphStyles { get; }

            public bool HasParagraphStyles { get; }

            public TextStyle? ParagraphStyleAt(int offset)
            {
                if (!HasParagraphStyles || offset < 0 || offset >= Text.Length)
                {
                    return null;
                }
                // The character's run index selects that run's paragraph style.
                return ParagraphStyles[StyleIndex[offset]];
            }

            public IInlineBox?[] InlineBoxes { get; }

            public static FlattenedRuns Build(IReadOnlyList<StyledRun> runs, TextStyle paragraphStyle)
            {
                int length = 0;
                var runStart = new int[runs.Count];
                var styles = new TextStyle[runs.Count];
                var inlineBoxes = new IInlineBox?[runs.Count];
                for (int i = 0; i < runs.Count; i++)
                {
                    // A null run throws; the message text is passed to the exception unchanged.
                    StyledRun run = runs[i] ?? throw new ArgumentNullException(nameof(runs), "Ein Textlauf ist null.");
                    runStart[i] = length;
                    // Runs without their own style use the paragraph style.
                    styles[i] = run.Style ?? paragraphStyle;
                    inlineBoxes[i] = run.Inline;
                    // Empty runs take no characters and share their start offset with the next
                    // run.
                    length += run.Text.Length;
                }

                // string.Create writes every run's text straight into one buffer at its offset.
                string text = string.Create(length, (runs, runStart), static (span, state) =>
                {
                    for (int i = 0; i < state.runs.Count; i++)
                    {
                        state.runs[i].Text.AsSpan().CopyTo(span.Slice(state.runStart[i]));
                    }
                });

                // Maps each character to its run. Example: runs ab, an empty run and cde give
                // starts 0, 2 and 2 and indices 0, 0, 2, 2, 2; the empty run owns no character.
                var styleIndex = new int[length];
                for (int i = 0; i < runs.Count; i++)
                {
                    int runEnd = i + 1 < runs.Count ? runStart[i + 1] : length;
                    for (int c = runStart[i]; c < runEnd; c++)
                    {
                        styleIndex[c] = i;
                    }
                }

                return new FlattenedRuns(runs, runStart, text, styleIndex, styles, inlineBoxes);
            }

            /// <summary>The runs from <paramref name="offset"/> on, the first one cut where the offset falls inside it.</summary>
            public IReadOnlyList<StyledRun> SliceFrom(int offset)
            {
                // At or past the end nothing remains.
                if (offset >= Text.Length)
                {
                    return Array.Empty<StyledRun>();
                }
                if (offset <= 0)
                {
                    // Offset 0 returns the original list itself.
                    return _runs;
                }

                var slice = new List<StyledRun>();
                for (int i = 0; i < _runs.Count; i++)
                {
                    int start = _runStart[i];
                    // Runs ending at or before the offset are dropped, and the one containing it
                    // is cut. Example: runs ab and cde at offset 3 leave one run with the text de.
                    if (start + _runs[i].Text.Length > offset)
                    {
                        // The with expression copies the run's record, keeping its style,
                        // paragraph style and inline object.
                        slice.Add(offset <= start
                            ? _runs[i]
                            : _runs[i] with { Text = _runs[i].Text.Substring(offset - start) });
                    }
                }
                return slice;
            }
        }
    }
}
