using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout
{
    /// <summary>
    /// A text-layout engine: greedy or optimal word wrap, alignment and
    /// justification, paragraph indents, a baseline grid, tab stops and
    /// wrapping around excluded areas.  The text is measured through a
    /// callback, so the engine is independent of the font characteristics.
    /// </summary>
    public static partial class TextLayout
    {
        /// <summary>
        /// Safety limit on the number of laid-out lines, protecting against
        /// pathological input (for example a text consisting only of very
        /// many explicit line breaks).
        /// </summary>
        public const int MaxLines = 100000;

        /// <summary>
        /// Upper bound on the number of leader characters drawn in front of
        /// a tab field.
        /// </summary>
        private const int MaxLeaderCharacters = 4096;

        /// <summary>
        /// The soft hyphen (U+00AD), marking a discretionary hyphenation point.
        /// </summary>
        private const char SoftHyphen = '\u00AD';

        /// <summary>
        /// Punctuation that hangs into the right margin when optical margin
        /// alignment is on.
        /// </summary>
        private static readonly char[] SoftBreakPunctuation =
            ['.', ',', ';', ':', '!', '?', '\'', '"', '’', '”', '»', '›'];

        /// <summary>
        /// Characters after which a long word may be broken without
        /// inserting a hyphen.
        /// </summary>
        private static readonly char[] FallbackBreakCharacters =
            ['/', '\\', '-', '.', ',', '_', ':', ';', ')', ']'];

        /// <summary>
        /// Least width of a band, in em, that can hold a line.
        /// </summary>
        public const double MinimumWrapBandEmFactor = 2.0;

        /// <summary><p>Lays out <paramref name="text"/> within the rectangle
        /// <paramref name="x"/>,<paramref name="y"/> of the given size,
        /// measuring text with <paramref name="measure"/>.</p></summary>
        public static TextLayoutResult Layout(string text, double x, double y,
            double width, double height, TextStyle style,
            Func<string, double> measure, TextLineBandProvider? bands = null)
        {
            ArgumentNullException.ThrowIfNull(text);
            ArgumentNullException.ThrowIfNull(measure);

            // A non-positive area places nothing; the whole text is returned as the unplaced rest,
            // with zero height and zero lines.
            if (width <= 0 || height <= 0)
                return new TextLayoutResult(Array.Empty<PositionedWord>(), text, 0, 0);

            // Left/right paragraph indents: the wrap area moves in and
            // narrows by the two indents.  A negative indent is regarded as
            // zero.
            double leftIndent = double.IsFinite(style.LeftIndent) && style.LeftIndent > 0
                                ? style.LeftIndent : 0;
            double rightIndent = double.IsFinite(style.RightIndent) && style.RightIndent > 0
                                 ? style.RightIndent : 0;
            if (leftIndent > 0 || rightIndent > 0)
            {
                x += leftIndent;
                // Example: width 100 with indents 10 and 5 → x moves right by 10 and the width
                // becomes 85. Indents that use up the whole width place nothing.
                width -= leftIndent + rightIndent;

                if (width <= 0)
                    return new TextLayoutResult(Array.Empty<PositionedWord>(), text, 0, 0);
            }

            // The tab and band paths apply the left and right indents above, but not the baseline
            // grid, optical margins, optimal breaking or the first-line indent.
            if (text.Contains('\t', StringComparison.Ordinal))
                return LayoutWithTabs(text, x, y, width, height, style, measure, bands);

            if (bands is not null)
                return LayoutWithBands(text, x, y, width, height, style, measure, bands);

            // Example: font size 10 without a line height → 12.
            double lineHeight = style.LineHeight > 0 ? style.LineHeight : style.FontSize * 1.2;

            // Baseline grid: when set, lines are snapped onto the grid.
            double gridStep = double.IsFinite(style.BaselineGridStep)
                               && style.BaselineGridStep > 0
                               ? style.BaselineGridStep : 0;
            double gridOffset = double.IsFinite(style.BaselineGridOffset)
                                ? style.BaselineGridOffset : 0;

            bool optical = style.OpticalMarginAlignment;

            // Width of a single space separating the words, measured in the
            // style's font, then stretched by the user’s word-spacing
            // adjustment.
            double space = measure(" ");
            double interWord = space +
                (double.IsFinite(style.WordSpacing) ? style.WordSpacing : 0);

            // With NoWrap every word fits, so each paragraph becomes a single line.
            double wrap = style.NoWrap ? double.PositiveInfinity : width;

            // A first-line indent is applied only for a positive value; a
            // negative indent is regarded as zero.
            double textIndent = double.IsFinite(style.TextIndent) && style.TextIndent > 0
                                ? style.TextIndent : 0;

            // Y grows upward: y is the bottom edge, and baselines step down from top.
            double top = y + height;

            // Explicit line breaks split the text into paragraphs, each of
            // which is word-wrapped on its own; blank paragraphs in between
            // produce no lines.  The layout stops at the bottom edge of the
            // target area.
            string[] paragraphs = text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
            List<PositionedWord> placed = new();

            // The first baseline lies one font size below the top edge.
            double baseline_y = top - style.FontSize;

            int lines = 0;
            double bottom_used = 0;
            bool truncated = false;
            int cut_paragraph = -1;
            List<string>? cut_rest = null;

            for (int para = 0; para < paragraphs.Length && !truncated; para++)
            {
                // Runs of spaces collapse into one gap. A paragraph of only spaces has no words
                // and places no line, but still adds ParagraphSpacing below.
                string[] words = paragraphs[para].Split(' ', StringSplitOptions.RemoveEmptyEntries);

                // The lines of the paragraph are computed first and placed
                // afterwards; each line records where in the paragraph it
                // starts, so that the unplaced rest can be reported.
                int budget = MaxLines - lines;

                List<List<string>> remaining = new();
                List<(int Para, string? Carry)> rewind = new();
                int rewindPara = 0;
                string? rewindCarry = null;

                // The optimal breaker assumes lines of equal width and breaks only between words.
                // It runs only with no first-line indent, a finite positive width and every word
                // fitting unbroken; otherwise the greedy loop below is used.
                if (style.OptimalLineBreaking && !style.NoWrap &&
                    textIndent == 0 &&
                    words.Length > 0 && double.IsFinite(wrap) && wrap > 0 &&
                    Fits(words, wrap, measure))
                {
                    double[] widths = new double[words.Length];
                    for (int i = 0; i < words.Length; i++)
                        widths[i] = measure(StripSoftHyphens(words[i]));

                    foreach (int count in KnuthPlassLineBreaker.Break(widths, interWord, wrap))
                    {
                        // The budget counts lines from all earlier paragraphs, so MaxLines bounds
                        // the whole text.
                        if (remaining.Count >= budget)
                            break;

                        rewind.Add((rewindPara, rewindCarry));
                        rewindCarry = null;

                        var group = new List<string>(count);
                        // The bound on rewindPara stops a group from reading past the paragraph,
                        // even if the counts add up to more words than it has.
                        for (int i = 0; i < count && rewindPara < words.Length; rewindPara++, i++)
                            group.Add(StripSoftHyphens(words[rewindPara]));

                        remaining.Add(group);
                    }
                }
                else
                {
                    while ((rewindPara < words.Length || rewindCarry is not null) &&
                           remaining.Count < budget)
                    {
                        rewind.Add((rewindPara, rewindCarry));
                        List<string> lineWords = new();
                        double lineWidth = 0;
                        // Only the first line of the paragraph is indented.
                        double indent = (remaining.Count == 0 ? textIndent : 0);
                        double capacity = wrap - indent;

                        while (rewindPara < words.Length || rewindCarry is not null)
                        {
                            // A carried tail belongs to the word before rewindPara, which already
                            // counts as consumed. The tail is therefore always taken before
                            // words[rewindPara].
                            bool fromCarry = rewindCarry is not null;
                            string word = fromCarry ? rewindCarry! : words[rewindPara];
                            string piece = StripSoftHyphens(word);

                            double sep = (lineWords.Count > 0 ? interWord : 0);
                            double added = lineWidth + sep + measure(piece);

                            if (added <= capacity)
                            {
                                lineWords.Add(piece);
                                lineWidth = added;

                                if (fromCarry)
                                    rewindCarry = null;
                                else
                                    rewindPara++;

                                continue;
                            }

                            // The word does not fit.  First try a soft hyphen
                            // in the text (only when respected), then a break
                            // at a CJK character boundary.  Otherwise the word
                            // is carried whole to the next line; alone on a
                            // line it is broken when allowed, or set overfull.
                            double available = width - indent - lineWidth - sep;

                            // available is the room left on the line after the separator.
                            // Soft-hyphen and CJK heads must fit it, whereas a lone long word is
                            // broken against the full capacity.
                            if (style.RespectSoftHyphens && HasSoftHyphen(word) &&
                                TrySoftHyphenBreak(word, available, measure, out string fit, out string rest))
                            {
                                lineWords.Add(fit);
                                // The tail keeps any further soft hyphens, so it can be split
                                // again on the next line.
                                rewindCarry = rest;

                                if (!fromCarry)
                                    rewindPara++;

                                break;
                            }

                            // This is tried even when the line already holds words, so a CJK run
                            // can fill the remaining space.
                            if (TryBreakCjk(word, available, measure, out fit, out rest))
                            {
                                lineWords.Add(fit);
                                rewindCarry = rest;

                                if (!fromCarry)
                                    rewindPara++;

                                break;
                            }

                            // The word cannot be broken here and the line already holds words, so
                            // the word moves whole to the next line.
                            if (lineWords.Count > 0)
                                break;

                            // The word is alone on the line, so it is broken against the full
                            // capacity.
                            if (style.BreakLongWords &&
                                TryBreak(piece, capacity, measure, out fit, out rest))
                            {
                                lineWords.Add(fit);
                                rewindCarry = rest;

                                if (!fromCarry)
                                    rewindPara++;

                                break;
                            }

                            // Alone on the line and unbreakable, the word is set overfull, so
                            // every line consumes at least one word or tail.
                            lineWords.Add(piece);

                            if (fromCarry)
                                rewindCarry = null;
                            else
                                rewindPara++;

                            break;
                        }

                        remaining.Add(lineWords);
                    }
                }

                // Place this paragraph's lines until one falls below the
                // bottom edge or the line limit is reached.
                int overflowAt = -1;

                for (int line = 0; line < remaining.Count; line++)
                {
                    // Each line rounds the unsnapped running baseline to the nearest grid line.
                    // Example: offset 0, step 12, running baseline 100 → round(8.33) = 8 → 96.
                    double baseline =
                        gridStep > 0
                            ? gridOffset + Math.Round((baseline_y - gridOffset) / gridStep) * gridStep
                            : baseline_y;

                    // The test uses the snapped baseline, so a line that snaps below the bottom
                    // edge is cut even though its running baseline still lies inside the area.
                    if (lines >= MaxLines || baseline < y)
                    {
                        truncated = true;
                        overflowAt = line;
                        break;
                    }

                    List<string> lineWords = remaining[line];
                    bool finalLine = line == remaining.Count - 1;

                    double[] widths = lineWords.Select(measure).ToArray();

                    // Content width of the line, including inter-word spacing.
                    double content = widths.Sum() + (lineWords.Count - 1) * interWord;

                    // Only the first line carries the indent.
                    double indent = (line == 0 ? textIndent : 0);
                    double capacity = width - indent;

                    double xLine, spacingExtra;

                    if (style.Alignment == TextAlignment.Justify && !finalLine && lineWords.Count > 1)
                    {
                        // Justified lines expand to fill the line width; the
                        // last line of each paragraph is left as it is.
                        xLine = x + indent;
                        // Example: capacity 100, content 80, three words → each of the two gaps is
                        // interWord + 10.
                        spacingExtra = interWord + (capacity - content) / (lineWords.Count - 1);
                    }
                    else
                    {
                        // On an overfull line capacity - content is negative, so centred and
                        // right-aligned lines start left of the area.
                        xLine = style.Alignment switch
                        {
                            TextAlignment.Center => x + indent + (capacity - content) / 2,
                            TextAlignment.Right => x + indent + (capacity - content),
                            _ => x + indent
                        };
                        spacingExtra = interWord;
                    }

                    double xNext = xLine;

                    for (int i = 0; i < lineWords.Count; i++)
                    {
                        placed.Add(new PositionedWord(lineWords[i], xNext, baseline));
                        // A head split at a soft hyphen keeps its trailing U+00AD, so it is
                        // measured and placed together with the hyphen.
                        xNext += widths[i] + spacingExtra;
                    }

                    // Optical margins: trailing punctuation of the line's
                    // last word shifts that word by the punctuation's width.
                    if (optical && lineWords.Count > 0)
                    {
                        string last = lineWords[lineWords.Count - 1];

                        if (last.Length > 0 && IsHangingPunctuation(last[last.Length - 1]))
                        {
                            // Example: a last word "end." moves right by the width of ".".
                            double overhang = measure(last[last.Length - 1].ToString());
                            int lastIndex = placed.Count - 1;
                            placed[lastIndex] = placed[lastIndex] with
                            {
                                X = placed[lastIndex].X + overhang
                            };
                        }
                    }

                    lines++;
                    bottom_used += lineHeight;
                    baseline_y -= lineHeight;
                }

                if (truncated)
                {
                    cut_paragraph = para;
                    // rewind[overflowAt] records where the first unplaced line began: its word
                    // index and, when that line opened with the tail of a split word, that tail.
                    // The reported rest starts there, not at the start of the paragraph.
                    int resumeAt = rewind[overflowAt].Para;
                    string? resumeCarry = rewind[overflowAt].Carry;

                    List<string> rest = new();

                    if (resumeCarry is not null)
                        rest.Add(resumeCarry);

                    rest.AddRange(words.Skip(resumeAt));

                    cut_rest = rest;
                    break;
                }

                // The line budget ran out before the paragraph was complete.
                if (rewindPara < words.Length || rewindCarry is not null)
                {
                    // Line building was stopped early by the line budget. Every line above fitted,
                    // yet words or a carried tail are left over.
                    truncated = true;
                    cut_paragraph = para;

                    List<string> unplaced = new();

                    if (rewindCarry is not null)
                        unplaced.Add(rewindCarry);

                    unplaced.AddRange(words.Skip(rewindPara));

                    cut_rest = unplaced;
                    break;
                }

                // Paragraph spacing follows every paragraph, including the last one and blank
                // ones, and counts in the used height.
                baseline_y -= style.ParagraphSpacing;
                bottom_used += style.ParagraphSpacing;
            }

            string truncatedText;

            if (!truncated)
            {
                truncatedText = string.Empty;
            }
            else
            {
                List<string> segments = new();

                if (cut_rest is not null && cut_rest.Count > 0)
                    segments.Add(string.Join(' ', cut_rest));

                for (int i = cut_paragraph + 1; i < paragraphs.Length; i++)
                    segments.Add(paragraphs[i]);

                // The rest is rejoined with '\n' and single spaces, so the original break
                // characters and runs of spaces are not kept.
                truncatedText = string.Join('\n', segments);
            }

            return new TextLayoutResult(placed, truncatedText, bottom_used, lines);
        }

        /// <summary>
        /// Whether the character is a punctuation mark that hangs in the
        /// margin in optical-margin setting.
        /// </summary>
        private static bool IsHangingPunctuation(char c) => Array.IndexOf(SoftBreakPunctuation, c) >= 0;

        /// <summary>
        /// Whether the text contains a soft hyphen (U+00AD).
        /// </summary>
        private static bool HasSoftHyphen(string s) => s.IndexOf('\u00AD', StringComparison.Ordinal) >= 0;

        /// <summary>
        /// The text with soft hyphens removed.
        /// </summary>
        private static string StripSoftHyphens(string s) =>
            HasSoftHyphen(s) ? s.Replace("\u00AD", "") : s;
    }
}
