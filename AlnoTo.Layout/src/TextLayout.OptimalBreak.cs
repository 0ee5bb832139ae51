/*
 * Lays out plain text in two special cases: LayoutWithTabs for text containing tabs, where tabbed
 * paragraphs become single tab-stop lines and the rest wrap greedily, and LayoutWithBands for text
 * whose lines come from a band provider. Both split the text at CR, LF or CRLF and walk downward
 * from one font size below the top edge, one line advance at a time. They stop at the bottom edge,
 * at MaxLines lines or at MaxLines band queries, and return the unplaced rest joined with LF.
 * FitBands filters a provider's bands for either path, and a line that finds no usable band stays
 * empty and sinks. In band layout, LayoutLineWithFittingBands spreads one line's words over
 * several bands using WiderBandFollows; a word too wide for every band is split with
 * TrySoftHyphenBreak or TryBreakCjk, and its tail is carried to the next line.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout
{
    public static partial class TextLayout
    {
        /// <summary>
        /// Words <see cref="First"/> to <see cref="Last"/> (inclusive) of a
        /// line, set in the fitting band with index <see cref="Band"/>.
        /// </summary>
        private readonly record struct BandRange(int Band, int First, int Last);

        /// <summary>
        /// Lays out text containing tabs: a paragraph with tabs is set on a
        /// single line with its fields at tab stops; other paragraphs are
        /// wrapped greedily.  Each line goes into the widest band that can
        /// hold it.
        /// </summary>
        private static TextLayoutResult LayoutWithTabs(string text, double x, double y,
            double width, double height, TextStyle style, Func<string, double> measure,
            TextLineBandProvider? bands)
        {
            // Tab stops come from the style, or TabStopSettings.Default when it has none; one
            // setting serves every tabbed paragraph of the text.
            TabStopSettings tabs = style.Tabs ?? TabStopSettings.Default;
            // Line advance is LineHeight when positive, else 1.2 times FontSize: 10-unit text
            // without a line height moves 12 down per line.
            double lineHeight = style.LineHeight > 0 ? style.LineHeight : style.FontSize * 1.2;

            // interWord is the measured space plus a finite WordSpacing; a space of 3 with
            // WordSpacing 1.5 gives 4.5, used alike for filling lines and placing words, so
            // measured and placed widths agree.
            double space = measure(" ");
            double interWord = space +
                (double.IsFinite(style.WordSpacing) ? style.WordSpacing : 0);

            // A band narrower than two em cannot hold a line; the line sinks
            // to the next one.
            double tabMinimumWrapWidth = style.FontSize * 2;

            // The area is given by its bottom edge y, so the top is y + height and baselines
            // decrease as lines are added.
            double top = y + height;
            // Listing CRLF before LF and CR makes a Windows line break count as one boundary
            // rather than two with an empty paragraph between.
            string[] paragraphs = text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
            List<PositionedWord> placed = new();

            // The first baseline sits one font size below the top edge; each line, placed or sunk,
            // subtracts the line advance.
            double baselineY = top - style.FontSize;
            // lines counts placed lines only; bottomUsed is the height consumed, including empty
            // sunk lines and paragraph spacing.
            int lines = 0;
            double bottomUsed = 0;
            bool truncated = false;
            // On truncation cutParagraph and cutRest record the paragraph and its unplaced text,
            // from which the returned remainder is rebuilt.
            int cutParagraph = -1;
            string? cutRest = null;
            // attempts counts every band query, sunk lines included, so an area where no band ever
            // fits still stops after MaxLines tries although lines stays zero.
            int attempts = 0;

            for (int para = 0; para < paragraphs.Length && !truncated; para++)
            {
                string paragraph = paragraphs[para];

                // A paragraph containing any tab is set as one tab-stop line and never wrapped,
                // however long it is.
                if (paragraph.Contains('\t', StringComparison.Ordinal))
                {
                    // A tabbed paragraph is one line, set in the first band
                    // wide enough to hold a line.
                    TextLineBand band = new(x, width, false);

                    // Sink one line at a time until a band is usable; if the bottom edge or a
                    // limit comes first, the whole paragraph becomes the unplaced rest.
                    while (true)
                    {
                        if (baselineY < y || lines >= MaxLines || attempts >= MaxLines)
                        {
                            truncated = true;
                            cutParagraph = para;
                            cutRest = paragraph;
                            break;
                        }

                        attempts++;
                        band = NextPlacableLineBand(baselineY);

                        // A band is usable when it is not skipping and at least two em wide;
                        // otherwise the line stays empty and the baseline drops by one advance.
                        if (!band.Skip && band.Width >= tabMinimumWrapWidth)
                            break;

                        bottomUsed += lineHeight;
                        baselineY -= lineHeight;
                    }

                    if (truncated)
                        break;

                    // Fields start at the band's left edge, but tab stops are measured from x, the
                    // area's left edge, so stops keep their positions when a band is narrowed.
                    LayoutTabbedParagraph(paragraph, placed, band.X, baselineY, x,
                        tabs, measure);

                    lines++;
                    bottomUsed += lineHeight;
                    baselineY -= lineHeight;
                }
                else
                {
                    // Splitting on single spaces with empty entries removed collapses runs of
                    // spaces; an empty or all-space paragraph places no line but still adds
                    // paragraph spacing.
                    string[] words = paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    int index = 0;

                    while (index < words.Length)
                    {
                        if (baselineY < y || lines >= MaxLines || attempts >= MaxLines)
                        {
                            truncated = true;
                            cutParagraph = para;
                            // The unplaced words are rejoined with single spaces, so original runs
                            // of spaces are not kept in the remainder.
                            cutRest = string.Join(' ', words.Skip(index));
                            break;
                        }

                        attempts++;
                        // Without a provider this band is the whole area; otherwise it is the
                        // widest usable band at this baseline.
                        TextLineBand band = NextPlacableLineBand(baselineY);

                        // Skipped or too narrow a band: the line stays empty.
                        if (band.Skip || band.Width < tabMinimumWrapWidth)
                        {
                            bottomUsed += lineHeight;
                            baselineY -= lineHeight;
                            continue;
                        }

                        List<string> pieces = new();
                        double lineWidth = 0;

                        // Greedy fill: words are added while the running width, with interWord
                        // between words, stays within the band; e.g. band 100 and words 40, 30, 35
                        // with interWord 4 reach 74, then 113 sends the third word on. The first
                        // word is always taken, so an overlong word sits alone and overfull
                        // instead of stalling the loop.
                        while (index < words.Length)
                        {
                            string piece = words[index];
                            double pieceWidth = measure(piece);
                            // Filling uses interWord, as placement below does.
                            double added = lineWidth + (pieces.Count > 0 ? interWord : 0) + pieceWidth;

                            if (pieces.Count > 0 && added > band.Width)
                                break;

                            pieces.Add(piece);
                            lineWidth = added;
                            index++;
                        }

                        // finalLine is true when this line took the paragraph's last word; that
                        // line is never justified.
                        bool finalLine = index >= words.Length;

                        // Widths are measured again for placement; their sum plus one interWord
                        // per gap is the content width.
                        double[] widths = pieces.Select(measure).ToArray();
                        double content = widths.Sum() + (pieces.Count - 1) * interWord;

                        // Justified lines expand to fill the band; the final
                        // line of the paragraph is laid out as usual.
                        double xLine, spacingExtra;

                        // Justify example: band 200, three words of total 150 with interWord 5
                        // give content 160; each gap becomes 5 + 40 / 2 = 25, so the last word
                        // ends at the band's right edge.
                        if (style.Alignment == TextAlignment.Justify && !finalLine && pieces.Count > 1)
                        {
                            xLine = band.X;
                            spacingExtra = interWord + (band.Width - content) / (pieces.Count - 1);
                        }
                        else
                        {
                            // Center and right shift the line start by the spare band width; when
                            // content overflows the band the shift is negative and the line starts
                            // left of the band.
                            xLine = style.Alignment switch
                            {
                                TextAlignment.Center => band.X + (band.Width - content) / 2,
                                TextAlignment.Right => band.X + (band.Width - content),
                                _ => band.X
                            };

                            spacingExtra = interWord;
                        }

                        double xNext = xLine;

                        for (int i = 0; i < pieces.Count; i++)
                        {
                            placed.Add(new PositionedWord(pieces[i], xNext, baselineY));
                            xNext += widths[i] + spacingExtra;
                        }

                        lines++;
                        bottomUsed += lineHeight;
                        baselineY -= lineHeight;
                    }

                    if (truncated)
                        break;
                }

                // Paragraph spacing follows every completed paragraph, the last one included, and
                // counts toward the used height.
                baselineY -= style.ParagraphSpacing;
                bottomUsed += style.ParagraphSpacing;
            }

            string truncatedText;

            if (!truncated)
            {
                truncatedText = string.Empty;
            }
            else
            {
                // The remainder is the cut paragraph's rest followed by all later paragraphs,
                // joined with LF whatever breaks the input used.
                List<string> segments = new();

                // An empty rest adds no leading empty segment.
                if (!string.IsNullOrEmpty(cutRest))
                    segments.Add(cutRest!);

                for (int i = cutParagraph + 1; i < paragraphs.Length; i++)
                    segments.Add(paragraphs[i]);

                truncatedText = string.Join('\n', segments);
            }

            return new TextLayoutResult(placed, truncatedText, bottomUsed, lines);

            // The widest band at a baseline that can hold a line, a skipping
            // band when none can, or the whole area without a band provider.
            TextLineBand NextPlacableLineBand(double baseline)
            {
                if (bands is null)
                    return new TextLineBand(x, width, false);

                // The provider is asked for the strip one font size tall between the baseline and
                // baseline + FontSize; FitBands keeps only bands at least two em wide.
                List<TextLineBand>? fit = FitBands(bands(baseline + style.FontSize, baseline), tabMinimumWrapWidth);

                // A zero-width skipping band tells the caller to sink this line.
                if (fit is null)
                    return new TextLineBand(x, 0, true);

                // Of several fitting bands the widest wins; on equal widths the earlier one is
                // kept.
                TextLineBand widest = fit[0];

                foreach (TextLineBand candidate in fit)
                {
                    if (candidate.Width > widest.Width)
                        widest = candidate;
                }

                return widest;
            }
        }

        /// <summary>
        /// Places one tabbed paragraph on a line: the text before the first
        /// tab starts at <paramref name="startX"/>, each further field at its
        /// tab stop (measured from <paramref name="origin"/>), preceded by the
        /// stop's leader characters.
        /// </summary>
        private static void LayoutTabbedParagraph(string paragraph, List<PositionedWord> placed,
            double startX, double baseline, double origin, TabStopSettings tabs,
            Func<string, double> measure)
        {
            // Splitting at each tab keeps empty fields, so N tabs give N + 1 fields and two
            // adjacent tabs move through two successive stops.
            string[] fields = paragraph.Split('\t', StringSplitOptions.None);
            double pen = startX;

            // The leading field is placed at startX without a stop; an empty one places nothing
            // and leaves the pen there.
            if (fields[0].Length > 0)
            {
                placed.Add(new PositionedWord(fields[0], pen, baseline));
                pen += measure(fields[0]);
            }

            for (int i = 1; i < fields.Length; i++)
            {
                string field = fields[i];
                // Stops are looked up and positioned relative to origin, so the pen is converted
                // to that frame before asking for the next stop.
                TabStop stop = tabs.NextStopAfter(pen - origin);
                double stopX = origin + stop.Position;
                double fieldWidth = measure(field);

                // The stop's alignment decides where the field begins: a right stop at 300 with a
                // 40-wide field starts it at 260, a center stop at 280, a decimal stop per
                // DecimalTabX, any other at the stop itself.
                double fieldX = stop.Alignment switch
                {
                    TabStopAlignment.Right => stopX - fieldWidth,
                    TabStopAlignment.Center => stopX - fieldWidth / 2,
                    TabStopAlignment.Decimal => DecimalTabX(field, stop, stopX, fieldWidth, measure),
                    _ => stopX
                };

                // A field never starts left of the pen: if alignment would overlap earlier text,
                // or gives a non-finite value, it starts at the pen, and then no leader is drawn.
                if (!double.IsFinite(fieldX) || fieldX < pen)
                    fieldX = pen;

                if (stop.Leader is char leader && fieldX > pen)
                {
                    double leaderWidth = measure(leader.ToString());

                    if (double.IsFinite(leaderWidth) && leaderWidth > 0)
                    {
                        // The leader fills the gap with whole characters only, capped at
                        // MaxLeaderCharacters: a 50-wide gap with a 4-wide dot gives floor(12.5) =
                        // 12 dots, placed from the pen.
                        int count = (int)Math.Min(Math.Floor((fieldX - pen) / leaderWidth), MaxLeaderCharacters);

                        if (count > 0)
                            placed.Add(new PositionedWord(new string(leader, count), pen, baseline));
                    }
                }

                if (field.Length > 0)
                    placed.Add(new PositionedWord(field, fieldX, baseline));

                // The pen moves to the field's end, the reference for the next stop lookup.
                pen = fieldX + fieldWidth;
            }
        }

        /// <summary>
        /// Start of a field at a decimal tab: the alignment character sits
        /// on the stop, or the field ends there when it has none.
        /// </summary>
        private static double DecimalTabX(string field, TabStop stop, double stopX,
            double fieldWidth, Func<string, double> measure)
        {
            // Example: field "12.50" with alignment character '.' gives at = 2, so the field
            // starts at stopX minus the width of "12" and the point lands on the stop.
            int at = field.IndexOf(stop.AlignmentCharacter, StringComparison.Ordinal);

            if (at >= 0)
                return stopX - measure(field.Substring(0, at));

            // Without the alignment character the field behaves as right-aligned and ends at the
            // stop.
            return stopX - fieldWidth;
        }

        /// <summary>
        /// The bands at a line that are at least <paramref name="minimumWidth"/>
        /// wide, or <see langword="null"/> when there are none or when a band
        /// asks for the line to be skipped.
        /// </summary>
        private static List<TextLineBand>? FitBands(IReadOnlyList<TextLineBand> allawable, double minimumWidth)
        {
            if (allawable.Count == 0)
                return null;

            List<TextLineBand> fit = new(allawable.Count);

            foreach (TextLineBand band in allawable)
            {
                // A single skipping band vetoes the whole line, even when other bands are wide
                // enough.
                if (band.Skip)
                    return null;

                if (band.Width >= minimumWidth)
                    fit.Add(band);
            }

            // Null rather than an empty list signals that no band can hold the line, so callers
            // test only for null.
            return fit.Count > 0 ? fit : null;
        }

        /// <summary>
        /// Lays out the words of one line within fitting bands: the words
        /// are grouped per band by accumulating width.  A word wider than
        /// its band is left for a later, wider band; once a band holds
        /// words, such a word ends the line.
        /// </summary>
        private static (List<BandRange> Ranges, int NextWord) LayoutLineWithFittingBands(
            IReadOnlyList<TextLineBand> bands, int first, int count,
            Func<int, double> wordWidth, Func<int, double> pairKern)
        {
            List<BandRange> ranges = new();
            int index = first;

            // Bands are filled in list order and words never return to an earlier band; the loop
            // ends when bands or words run out.
            for (int line = 0; line < bands.Count && index < count; line++)
            {
                double bandWidth = bands[line].Width;
                int start = index;
                double used = 0;

                while (index < count)
                {
                    // The first word of a band has no separator; pairKern(index) gives the gap
                    // before the word at index.
                    bool initial = index == start;
                    double sep = initial ? 0 : pairKern(index);
                    double added = used + sep + wordWidth(index);

                    if (initial)
                    {
                        // Once some band holds words, a word wider than the current band is not
                        // forced in: this band stays empty and the word tries the later bands, and
                        // if none holds it, it opens the next line.
                        if (ranges.Count > 0 && wordWidth(index) > bandWidth)
                            break;

                        // Before any band holds words, a too-wide word skips this band only when a
                        // later band can hold it; otherwise it is set overfull here. Example:
                        // bands 40 and 100, words 60 and 20 with gap 5: band 0 is skipped since
                        // 100 ≥ 60, and band 1 takes both (60 + 5 + 20 = 85).
                        if (ranges.Count == 0 && wordWidth(index) > bandWidth &&
                            WiderBandFollows(bands, line, wordWidth(index)))
                            break;
                    }
                    else if (added > bandWidth)
                        break;

                    // Reaching here means the word fits or is a first word being forced in; a
                    // later word that would pass the band width has already ended this band and
                    // will open the next one.
                    used = added;
                    index++;
                }

                // Bands that received no words add no range; Band keeps the index into the given
                // list so callers can find its position and width.
                if (index > start)
                    ranges.Add(new BandRange(line, start, index - 1));
            }

            // NextWord is the first word not placed. With at least one band and one word left some
            // range is always produced, since a skipped first word is guaranteed a later band wide
            // enough for it.
            return (ranges, index);
        }

        /// <summary>
        /// Whether some band after <paramref name="line"/> is wide enough for
        /// a word of width <paramref name="wordWidth"/>.
        /// </summary>
        private static bool WiderBandFollows(IReadOnlyList<TextLineBand> bands, int line, double wordWidth)
        {
            // Only bands after the given one are checked; equal width counts as wide enough,
            // matching the strict greater-than test that pushes a word out of a band.
            for (int next = line + 1; next < bands.Count; next++)
            {
                if (bands[next].Width >= wordWidth)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Lays out text whose lines are set in bands supplied by
        /// <paramref name="bands"/> (for example beside an illustration).
        /// A word wider than every band is split at a soft hyphen or a CJK
        /// boundary when possible, the rest carried to the next line.
        /// </summary>
        private static TextLayoutResult LayoutWithBands(string text, double x, double y,
            double width, double height, TextStyle style,
            Func<string, double> measure, TextLineBandProvider bands)
        {
            // Here baseline holds the line advance: LineHeight when positive, else 1.2 times
            // FontSize.
            double baseline = style.LineHeight > 0 ? style.LineHeight : style.FontSize * 1.2;

            double space = measure(" ");
            double interWord = space +
                (double.IsFinite(style.WordSpacing) ? style.WordSpacing : 0);

            // A band narrower than two em cannot hold a line; the line sinks
            // to the next one.
            double lineMinimumWrapWidth = style.FontSize * 2;

            double top = y + height;
            string[] paragraphs = text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
            List<PositionedWord> placed = new();

            double baselineY = top - style.FontSize;
            int lines = 0;
            double bottomUsed = 0;
            bool truncated = false;
            int cutParagraph = -1;
            List<string>? cutRest = null;
            int attempts = 0;

            for (int paragraph = 0; paragraph < paragraphs.Length && !truncated; paragraph++)
            {
                // Each paragraph splits on single spaces with empties dropped; soft hyphens stay
                // in the words until they are measured or placed.
                string[] words = paragraphs[paragraph].Split(' ', StringSplitOptions.RemoveEmptyEntries);

                int index = 0;
                // carry holds the unplaced rest of words[index] after a split; WordAt and WidthAt
                // substitute it for that word only, so the band layout sees the rest in place of
                // the whole word.
                string? carry = null;

                // The word at a position, or the carried rest of the current word.
                string WordAt(int wordIndex) =>
                    wordIndex != index || carry is null ? words[wordIndex] : carry;

                // Widths ignore soft hyphens, as placement removes them.
                double WidthAt(int wordIndex) => measure(StripSoftHyphens(WordAt(wordIndex)));

                while (index < words.Length)
                {
                    if (baselineY < y || lines >= MaxLines || attempts >= MaxLines)
                    {
                        truncated = true;
                        cutParagraph = paragraph;
                        // The unplaced rest starts with the carry in place of its source word,
                        // then the later words; they are rejoined with single spaces below.
                        cutRest = carry is not null
                            ? new List<string> { carry }.Concat(words.Skip(index + 1)).ToList()
                            : words.Skip(index).ToList();
                        break;
                    }

                    attempts++;
                    // Bands at least two em wide in the strip one font size above the baseline;
                    // null means the line sinks.
                    List<TextLineBand>? fit = FitBands(bands(baselineY + style.FontSize, baselineY), lineMinimumWrapWidth);

                    if (fit is null)
                    {
                        // No band can hold a line here: the line sinks.
                        bottomUsed += baseline;
                        baselineY -= baseline;
                        continue;
                    }

                    string word = WordAt(index);
                    double lineExtent = 0;
                    // reference is the widest fitting band; a word too long for it is split and
                    // its head placed there.
                    TextLineBand reference = fit[0];

                    foreach (TextLineBand band in fit)
                    {
                        if (band.Width > lineExtent)
                        {
                            lineExtent = band.Width;
                            reference = band;
                        }
                    }

                    string? head = null;
                    string? tail = null;

                    // Only a word wider than the widest band is split: first at a soft hyphen,
                    // then at a CJK break opportunity. If neither works, head stays null and
                    // LayoutLineWithFittingBands sets the word overfull in the first band.
                    if (WidthAt(index) > lineExtent)
                    {
                        if (HasSoftHyphen(word) && TrySoftHyphenBreak(
                                word, lineExtent, measure, out string softHead, out string softTail))
                        {
                            head = softHead;
                            tail = softTail;
                        }
                        else if (TryBreakCjk(word, lineExtent, measure, out string cjkHead, out string cjkTail))
                        {
                            head = cjkHead;
                            tail = cjkTail;
                        }
                    }

                    if (head is not null)
                    {
                        // A head from TrySoftHyphenBreak ends in U+00AD, so its measured width
                        // includes the visible hyphen.
                        double headWidth = measure(head);

                        // The head sits alone on its line; justified text is set left here, since
                        // only center and right shift it.
                        double xHead = style.Alignment switch
                        {
                            TextAlignment.Center => reference.X + (reference.Width - headWidth) / 2,
                            TextAlignment.Right => reference.X + (reference.Width - headWidth),
                            _ => reference.X
                        };

                        placed.Add(new PositionedWord(head, xHead, baselineY));
                        // index is left unchanged, so the next line begins with the tail through
                        // WordAt.
                        carry = tail;
                    }
                    else
                    {
                        // Bands are filled using interWord, as placement below does.
                        var layout = LayoutLineWithFittingBands(fit, index, words.Length,
                            WidthAt,
                            _ => interWord);

                        List<BandRange> ranges = layout.Ranges;
                        int next = layout.NextWord;
                        // finalLine is true when this line reaches the paragraph's end; that line
                        // is not justified.
                        bool finalLine = next >= words.Length;

                        foreach (BandRange range in ranges)
                        {
                            TextLineBand bandAt = fit[range.Band];
                            int first = range.First, last = range.Last;
                            int count = last - first + 1;

                            // Content width of a band: its words' widths plus one interWord per
                            // gap.
                            double content = (count - 1) * interWord;

                            for (int i = first; i <= last; i++)
                                content += WidthAt(i);

                            double xLine, xSpacing;

                            if (style.Alignment == TextAlignment.Justify && !finalLine && count > 1)
                            {
                                xLine = bandAt.X;
                                // Justification spreads the band's spare width over the gaps: band
                                // 150 with three words of content 120 gives each gap interWord +
                                // 15.
                                xSpacing = interWord + (bandAt.Width - content) / (count - 1);
                            }
                            else
                            {
                                xLine = style.Alignment switch
                                {
                                    TextAlignment.Center => bandAt.X + (bandAt.Width - content) / 2,
                                    TextAlignment.Right => bandAt.X + (bandAt.Width - content),
                                    _ => bandAt.X
                                };

                                xSpacing = interWord;
                            }

                            double xNext = xLine;

                            for (int i = first; i <= last; i++)
                            {
                                // Words are placed without soft hyphens, consistent with WidthAt,
                                // which advances the position.
                                placed.Add(new PositionedWord(StripSoftHyphens(WordAt(i)), xNext, baselineY));
                                xNext += WidthAt(i) + xSpacing;
                            }
                        }

                        // A completed band line ends any carry; the next line starts at next with
                        // whole words.
                        carry = null;
                        index = next;
                    }

                    // A split head and a band line each count as one line and one advance.
                    lines++;
                    bottomUsed += baseline;
                    baselineY -= baseline;
                }

                if (truncated)
                    break;

                baselineY -= style.ParagraphSpacing;
                bottomUsed += style.ParagraphSpacing;
            }

            string truncatedText;

            if (!truncated)
            {
                truncatedText = string.Empty;
            }
            else
            {
                List<string> segments = new();

                if (cutRest is not null && cutRest.Count > 0)
                    segments.Add(string.Join(' ', cutRest));

                for (int i = cutParagraph + 1; i < paragraphs.Length; i++)
                    segments.Add(paragraphs[i]);

                truncatedText = string.Join('\n', segments);
            }

            return new TextLayoutResult(placed, truncatedText, bottomUsed, lines);
        }
    }
}
