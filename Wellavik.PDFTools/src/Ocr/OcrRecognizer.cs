using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AlnoTo.Fonts;

namespace Wellavik.PDFTools.Ocr
{
    /// <summary>
    /// Section recognition — classifies every glyph cell of a line image with a
    /// <see cref="IOcrClassifier"/> and assembles the matches back into words and text lines.
    /// This is the OCR entry point: one call, image in, text page out.
    /// </summary>
    public static class OcrRecognizer
    {
        /// <summary>
        /// This is subtracted from the score of every cell.
        /// </summary>
        internal const double CjkCellPenalty = 0.3;

        /// <summary>Recognises the image with the given model — the convenience entry.</summary>
        public static OcrTextPage Recognize(OcrImage image, OcrModel model, OcrSegmentationOptions segmentation = null)
        {
            return Recognize(image, model, new OcrRecognitionOptions { Segmentation = segmentation });
        }

        /// <summary>Recognises the image with the given model and the full options.</summary>
        public static OcrTextPage Recognize(OcrImage image, OcrModel model, OcrRecognitionOptions options)
        {
            System.ArgumentNullException.ThrowIfNull(model);
            System.ArgumentNullException.ThrowIfNull(options);
            return Recognize(image, (IOcrClassifier)model, options);
        }

        /// <summary>Recognises the image with any classifier.</summary>
        public static OcrTextPage Recognize(OcrImage image, IOcrClassifier classifier, OcrSegmentationOptions segmentation = null)
        {
            return Recognize(image, classifier, new OcrRecognitionOptions { Segmentation = segmentation });
        }

        /// <summary>Recognises the image with any classifier and the full options.</summary>
        public static OcrTextPage Recognize(OcrImage image, IOcrClassifier classifier, OcrRecognitionOptions options)
        {
            System.ArgumentNullException.ThrowIfNull(classifier);
            System.ArgumentNullException.ThrowIfNull(options);

            var sizeAware = classifier as ISizeAwareClassifier;

            // A classifier that can be restricted matches only the allowed characters.
            if (!string.IsNullOrEmpty(options.AllowedCharacters) && classifier is IRestrictableClassifier restrictable)
            {
                // Runes are used so that a character outside the Basic Multilingual Plane counts
                // as one code point.
                var allowed = options.AllowedCharacters.EnumerateRunes().Select(r => r.Value).ToHashSet();
                // Restriction takes precedence over the size-aware path. The metric is passed only
                // when SizeWeight is positive.
                return RecognizeCore(image, options, (crop, metric) => restrictable.ClassifyRestricted(
                    crop, options.SizeWeight > 0 ? metric : null, options.SizeWeight, allowed));
            }

            return RecognizeCore(image, options, (crop, metric) => sizeAware != null && options.SizeWeight > 0 && metric.HasValue
                ? sizeAware.ClassifyWithSize(crop, metric.Value, options.SizeWeight)
                : classifier.Classify(crop));
        }

        // The per-cell match is a parameter, so the restricted and the size-aware match
        // share the assembling.
        private static OcrTextPage RecognizeCore(
            OcrImage image, OcrRecognitionOptions options,
            System.Func<GlyphBitmap, OcrVerticalMetric?, OcrMatch> classify)
        {
            System.ArgumentNullException.ThrowIfNull(image);
            System.ArgumentNullException.ThrowIfNull(options);

            var page = OcrSegmenter.Segment(image, options.Segmentation);

            // 2.9.0 — CJK cells are parts, not merged letters. Every line recognises its parts
            // on its own, in parallel; the lines assemble in order at the end.
            if (options.CjkCells)
            {
                // Each parallel iteration writes only its own slot, so the lines keep page order
                // without locking.
                var cjkLines = new OcrTextLine[page.Lines.Count];
                Parallel.For(0, page.Lines.Count, k =>
                {
                    var boxes = page.Lines[k].Words.SelectMany(w => w.Glyphs).Select(g => g.Box).ToList();
                    int reference = options.SizeWeight > 0 && boxes.Count > 0 ? boxes.Max(g => g.Height) : 0;
                    int baseline = boxes.Count > 0 ? boxes.Max(g => g.Bottom) : 0;
                    cjkLines[k] = new OcrTextLine(page.Lines[k].Box,
                        RecognizeCjkLine(image, boxes, reference, baseline, options, classify));
                });
                // This path returns directly. No shaping, context rules, tabular joining, spell
                // correction or line-break joining is applied to CJK lines.
                return new OcrTextPage(cjkLines);
            }

            int inkThreshold = (options.Segmentation ?? new OcrSegmentationOptions()).InkThreshold;
            var lines = new List<OcrTextLine>();
            // This is carried across lines, so the first word of a line is corrected in the
            // context of the last word of the line before.
            string previous = null; // 1.9.0 ‒ spell checking sees context across the whole page

            foreach (var line in page.Lines)
            {
                var glyphs = line.Words.SelectMany(w => w.Glyphs).ToList();

                // The size reference is the tallest glyph of the line
                int reference = options.SizeWeight > 0 && glyphs.Count > 0 ? glyphs.Max(g => g.Box.Height) : 0;
                int baseline = glyphs.Count > 0 ? glyphs.Max(g => g.Box.Bottom) : 0;
                // This is computed even when SizeWeight is 0, because the touching split and Shape
                // need it.
                int splitReference = glyphs.Count > 0 ? glyphs.Max(g => g.Box.Height) : 0; // independent of the size weight

                // Without a size reference the metric is null, and the classifier falls back to
                // the plain match. Example: reference 40, baseline 140, box Y 110 and height 20
                // give (0.5, 0.75).
                var classifyGlyph = (OcrBox box) => classify(
                    image.Crop(box),
                    reference > 0
                        ? new OcrVerticalMetric((double)box.Height / reference, (double)(baseline - box.Y) / reference)
                        : null);

                // 10.1.1 — candidates and boxes; a glyph the model refuses may be two touching ones
                System.Func<OcrGlyphBox, IEnumerable<(OcrBox Box, OcrMatch Match)>> split =
                    !options.SplitTouching
                        ? g => [(g.Box, classifyGlyph(g.Box))]
                        : g => OcrTouchingSplit.Recognize(image, g.Box, splitReference, inkThreshold, classifyGlyph);

                double xHeight = XHeight(glyphs.Select(g => g.Box).ToList());
                var words = new List<OcrTextWord>();
                // 16.1.1 — the widths of each word's first and last glyph, for the tabular 1s
                var ends = new List<(int From, int To)>();
                var telltales = new List<int>(); // the widths of the digits other than 1
                foreach (var word in line.Words)
                {
                    var text = new StringBuilder();
                    // Widths are set before the rejection test, so a rejected glyph still counts
                    // as the first or last width. A first box of width zero leaves From unset
                    // until a wider box comes.
                    int from = 0, padding = 0;
                    // 10.1.1 — split glyphs yield several boxes per cell
                    foreach (var (box, match) in word.Glyphs.SelectMany(split))
                    {
                        if (from == 0) from = box.Width;
                        padding = box.Width;

                        if (!match.HasMatch || match.Distance > options.MaxDistance || match.Confidence < options.MinConfidence)
                        {
                            if (!options.DropRejected) text.Append(options.Placeholder);
                            continue;
                        }
                        // After a placeholder the text is no longer empty, so the next glyph does
                        // not count as first for the low-quote rule.
                        text.Append(DotOrStem(Shape(match.Text, box, xHeight, splitReference, text.Length == 0), image.Crop(box)));

                        // This reads the model's raw text, not the shaped text, and only accepted
                        // single-character digits. A 1 is left out because its width is what the
                        // join corrects.
                        if (match.Text is ['0' or '2' or '3' or '4' or '5' or '6' or '7' or '8' or '9'])
                            telltales.Add(box.Width);
                    }
                    words.Add(new OcrTextWord(word.Box, text.ToString()));
                    ends.Add((from, padding));
                }

                var boxes = glyphs.Select(g => g.Box).ToList();
                var sgmtnOpt = options.Segmentation ?? new OcrSegmentationOptions();
                // Joining runs before ByContext, so a number joined here is judged as one word.
                words = JoinTabularOnes(words, ends, DigitWidth(telltales, boxes), OcrSegmenter.WordGap(boxes, sgmtnOpt.WordGapFactor));
                words = words.Select(w => w with { Text = ByContext(w.Text) }).ToList();

                var corrector = options.WordCorrector;

                // v2 — per-language spell checking: every word, in the context of the last
                if (corrector != null)
                {
                    for (int k = 0; k < words.Count; k++)
                    {
                        words[k] = words[k] with { Text = corrector.Correct(words[k].Text, previous) };
                        previous = words[k].Text;
                    }
                }

                lines.Add(new OcrTextLine(line.Box, words));
            }

            // 17.1.1 — a hyphen at the end of a line plus a word on the next one: one word
            var lineCorrector = options.WordCorrector;
            if (lineCorrector != null) JoinLineBreaks(lines, lineCorrector);

            return new OcrTextPage(lines);
        }

        // A line of CJK parts: the parts are grouped into character cells, each cell is
        // classified once (the matches are cached), and the size reference is the line's.
        // The cells split into words at wide gaps, but never between two CJK characters.
        private static List<OcrTextWord> RecognizeCjkLine(
            OcrImage image, List<OcrBox> parts, int reference, int baseline,
            OcrRecognitionOptions options, System.Func<GlyphBitmap, OcrVerticalMetric?, OcrMatch> classify)
        {
            var words = new List<OcrTextWord>();
            if (parts.Count == 0) return words;

            double em = OcrSegmenter.CjkEm(parts);
            // The cache belongs to one line, so the parallel lines share nothing. GroupCjkCells
            // may score a candidate box more than once, and the word loop reads the same boxes
            // again, but each box is classified only once.
            var cache = new Dictionary<OcrBox, OcrMatch>();
            OcrMatch match(OcrBox box) => cache.TryGetValue(box, out var hit)
                ? hit
                : cache[box] = classify(image.Crop(box),
                    reference > 0 ? new OcrVerticalMetric((double)box.Height / reference, (double)(baseline - box.Y) / reference) : null);

            var cells = OcrSegmenter.GroupCjkCells(parts, box =>
            {
                var m = match(box);
                if (!m.HasMatch) return -10.0;
                // Distance is clamped to 0..1, and the floor of 1e-4 keeps the logarithm finite.
                // Example: distance 0.2 gives ln 0.8 ≈ -0.22, minus the penalty 0.3 ≈ -0.52.
                // Distance 1 gives ln 0.0001 ≈ -9.21, minus 0.3 ≈ -9.51, which is still above the
                // -10 for no match.
                double score = System.Math.Log(System.Math.Max(1e-4, 1.0 - System.Math.Clamp(m.Distance, 0, 1))) - CjkCellPenalty;
                // A narrow cell is no ideograph, whatever the model says; CJK punctuation and
                // full-width forms may be narrow
                bool ideograph = IsCjk(m.Codepoint) && m.Codepoint is not (>= 0xFF01 and <= 0xFF65 or >= 0x3000 and <= 0x303F);
                // Example: with em 40 and width 12, 12 / 40 = 0.3, so the score loses 6 × 0.2 =
                // 1.2. From a width of 20, half an em, there is no loss.
                if (ideograph && box.Width < 0.5 * em) score -= 6.0 * (0.5 - box.Width / em);
                return score;
            }, em);

            var text = new StringBuilder();
            var wordCells = new List<OcrBox>();
            double wordGapFactor = options.Segmentation?.WordGapFactor ?? new OcrSegmentationOptions().WordGapFactor;
            OcrBox previous = null;
            bool previousCjk = false;
            void flushWord()
            {
                if (wordCells.Count == 0) return;
                var box = wordCells.Aggregate((a, b) => new OcrBox(
                    System.Math.Min(a.X, b.X), System.Math.Min(a.Y, b.Y),
                    System.Math.Max(a.Right, b.Right) - System.Math.Min(a.X, b.X),
                    System.Math.Max(a.Bottom, b.Bottom) - System.Math.Min(a.Y, b.Y)));
                words.Add(new OcrTextWord(box, text.ToString()));
                text.Clear();
                wordCells.Clear();
            }
            foreach (var cell in cells)
            {
                var m = match(cell);
                bool isMatch = m.HasMatch && m.Distance <= options.MaxDistance && m.Confidence >= options.MinConfidence;
                bool cjk = isMatch && IsCjk(m.Codepoint);
                // Rejected cells count as not CJK, so a wide gap next to one still splits the
                // word. No gap ever splits two matched CJK characters.
                if (previous != null && cell.X - previous.Right > wordGapFactor * em && !(cjk && previousCjk)) flushWord();
                if (isMatch) text.Append(m.Text);
                else if (!options.DropRejected) text.Append(options.Placeholder);
                wordCells.Add(cell);
                previous = cell;
                previousCjk = cjk;
            }
            flushWord();
            return words;
        }

        // CJK symbols, kana, ideographs and their extensions, compatibility ideographs and
        // the full-width forms.
        internal static bool IsCjk(int codepoint)
        {
            // The parameter is an int, not a char, so the supplementary-plane ranges fit.
            return codepoint is >= 0x3000 and <= 0x30FF
                or >= 0x3400 and <= 0x4DBF
                or >= 0x4E00 and <= 0x9FFF
                or >= 0xF900 and <= 0xFAFF
                or >= 0xFF01 and <= 0xFF65
                or >= 0xFFE0 and <= 0xFFE6
                or >= 0x20000 and <= 0x2FA1F;
        }

        // Letters whose capital differs from them only in size.
        private const string SameShapeLetters = "cosvwxz";

        /// <summary>
        /// Order matters: the period test runs before the dash test, so a short dash, ellipsis or
        /// underscore never reaches Dash. Example: width 10 is below 1.8 × height 8 = 14.4, so it
        /// reads ".". For same-shape letters with x-height 20 and a tallest glyph of at least 26,
        /// height 22 reads lower-case and height 28 reads upper-case.
        /// </summary>
        internal static string Shape(string text, OcrBox box, double xHeight, int tallest, bool first)
        {
            System.ArgumentNullException.ThrowIfNull(text);
            System.ArgumentNullException.ThrowIfNull(box);

            // 1.4.2 — a dash-like glyph that is not clearly wider than it is tall is a period
            if (text is "…" or "_" or "-" or "–" or "—" && box.Width < 1.8 * box.Height)
                return ".";

            // A dash is read by its width against the x-height
            if (text is "-" or "–" or "—")
                return Dash(box.Width, xHeight);

            // A low single quote that does not open the word is a comma
            if (text == '‚'.ToString() && !first) return ",";

            // 12.1.0 — a letter whose capital has the same shape reads by its height against the
            // x-height, where the line has taller glyphs
            if (text.Length == 1 && SameShapeLetters.Contains(char.ToLowerInvariant(text[0]), System.StringComparison.Ordinal) && xHeight > 0 && tallest >= 1.3 * xHeight)
                return box.Height < 1.2 * xHeight ? text.ToLowerInvariant() : text.ToUpperInvariant();

            return Letters(text); // 11.3.0
        }

        // `1`, `l`, `I` and `|` look alike, as do `0` and `O`; the word decides. A word of
        // digits with look-alikes and number punctuation is a number; otherwise O runs within
        // numbers read as 0, and 0, 1 and | next to letters read as letters.
        internal static string ByContext(string word)
        {
            System.ArgumentNullException.ThrowIfNull(word);

            // Example: "l2O" has a digit, nothing but digits, look-alikes and number punctuation,
            // and at least one look-alike, so it reads "120".
            if (word.Any(char.IsAsciiDigit)
                && word.All(c => char.IsAsciiDigit(c) || IsDigitLookalike(c) || IsNumberPunctuation(c))
                && word.Any(IsDigitLookalike))
            {
                return string.Concat(word.Select(c => c is 'O' or 'o' ? '0' : c is 'I' or 'l' or '|' ? '1' : c));
            }

            word = LowerL(ZeroInNumbers(word));
            if (!word.Any(IsAmbiguousDigit)) return word;

            // Letters are counted once, before any replacement, so letters made by this loop do
            // not count.
            int letters = word.Count(char.IsLetter);
            bool hasDigit = word.Any(c => char.IsAsciiDigit(c) && !IsAmbiguousDigit(c));
            char[] chars = word.ToCharArray();
            for (int k = 0; k < chars.Length; k++)
            {
                char c = chars[k];
                if (!IsAmbiguousDigit(c)) continue;

                int before = k - 1;
                while (before >= 0 && IsAmbiguousDigit(chars[before])) before--;
                int after = k + 1;
                while (after < chars.Length && IsAmbiguousDigit(chars[after])) after++;

                bool letterBefore = before >= 0 && char.IsLetter(chars[before]);
                bool letterAfter = after < chars.Length && char.IsLetter(chars[after]);
                bool atEdge = before < 0 || after >= chars.Length;

                // A | becomes a letter next to any letter. A 0 or 1 needs letters on both sides,
                // or a letter on one side at the word's edge in a word of at least two letters and
                // no digit 2 to 9. The neighbours are the nearest characters outside the run of 0,
                // 1 and |.
                bool isLetter = c == '|'
                    ? letterBefore || letterAfter
                    : letterBefore && letterAfter || (letterBefore || letterAfter) && atEdge && letters >= 2 && !hasDigit;
                if (isLetter)
                {
                    // The result is a capital only when every letter neighbour is upper-case:
                    // "H0use" reads "House", and "H0USE" reads "HOUSE".
                    bool upper = (!letterBefore || char.IsUpper(chars[before])) && (!letterAfter || char.IsUpper(chars[after]));
                    chars[k] = c == '0' ? (upper ? 'O' : 'o') : (upper ? 'I' : 'l');
                }
            }
            return new string(chars);
        }

        // A stem glyph with a detached dot on top is an i; an i without one is an l.
        internal static string DotOrStem(string text, GlyphBitmap glyph)
        {
            System.ArgumentNullException.ThrowIfNull(glyph);

            if (text is "i" or "l" or "I" or "1" or "|")
            {
                bool dotted = HasDetachedTop(glyph);
                return text == "i" ? (dotted ? "i" : "l") : (dotted ? "i" : text);
            }
            return text;
        }

        // Ink, blank rows, then ink again: a dot over a stem.
        private static bool HasDetachedTop(GlyphBitmap glyph)
        {
            int ink = OcrGlyphFeature.InkThreshold(glyph);
            int blobTop = -1, gapTop = -1, stemTop = -1, stemBottom = -1;
            for (int y = 0; y < glyph.Height; y++)
            {
                bool any = false;
                for (int x = 0; x < glyph.Width && !any; x++)
                    any = glyph.At(x, y) >= ink;

                if (!any)
                {
                    if (blobTop >= 0 && gapTop < 0) gapTop = y;
                    continue;
                }

                if (blobTop < 0) blobTop = y;
                else if (gapTop >= 0 && stemTop < 0) stemTop = y;
                stemBottom = y;
            }
            if (blobTop < 0 || gapTop < 0 || stemTop < 0) return false;

            // Only the first blank gap after the first ink counts, and blank rows below the last
            // ink row do not add to the height. Example: ink in rows 0–2, blank rows 3–4 and ink
            // in rows 5–19 give a height of 20. The blob ends within 3 ≤ 8 rows and the stem spans
            // 15 ≥ 8, so the blob is a dot.
            double height = stemBottom - blobTop + 1;
            // The blob is a dot when it stays in the top two fifths of the letter and the stem
            // runs through at least two fifths of it — a stem's own top end is not a dot.
            return gapTop - blobTop <= 0.4 * height && stemBottom - stemTop + 1 >= 0.4 * height;
        }

        // A run of O or o within a number is zeros: between digits, after or before a digit
        // when the run is capitals, or after a decimal separator.
        private static string ZeroInNumbers(string word)
        {
            if (!word.Any(char.IsAsciiDigit) || !word.Any(c => c is 'O' or 'o')) return word;

            char[] chars = word.ToCharArray();
            int k = 0;
            while (k < chars.Length)
            {
                if (chars[k] is not ('O' or 'o'))
                {
                    k++;
                    continue;
                }

                int start = k;
                while (k < chars.Length && chars[k] is 'O' or 'o') k++;

                bool digitBefore = start > 0 && char.IsAsciiDigit(chars[start - 1]);
                bool digitAfter = k < chars.Length && char.IsAsciiDigit(chars[k]);
                bool letterBefore = start > 0 && char.IsLetter(chars[start - 1]);
                bool letterAfter = k < chars.Length && char.IsLetter(chars[k]);
                bool decimalBefore = start > 1 && chars[start - 1] is ',' or '.' && char.IsAsciiDigit(chars[start - 2]);
                bool codeBefore = digitBefore && start > 1 && char.IsUpper(chars[start - 2]);
                bool capitals = Enumerable.Range(start, k - start).All(n => chars[n] == 'O');

                // A lower-case o run becomes zeros only between two digits. A capital run after a
                // digit stays when that digit follows a capital letter, as in "A1O". Examples:
                // "1OO" reads "100", and "5.O" reads "5.0".
                bool zero = digitBefore && digitAfter
                    || capitals && digitBefore && !letterAfter && !codeBefore
                    || capitals && digitAfter && !letterBefore
                    || capitals && decimalBefore && !letterAfter;
                if (zero)
                {
                    for (int p = start; p < k; p++) chars[p] = '0';
                }
            }
            return new string(chars);
        }

        // I after a lower-case letter, or between a letter and a lower-case one, is l;
        // ] next to letters is l unless the word opens a bracket.
        private static string LowerL(string word)
        {
            if (!word.Contains('I', System.StringComparison.Ordinal) && !word.Contains(']', System.StringComparison.Ordinal))
                return word;

            // A [ anywhere in the word keeps every ] as it is.
            bool bracketOpen = word.Contains('[', System.StringComparison.Ordinal);
            char[] chars = word.ToCharArray();
            for (int k = 0; k < chars.Length; k++)
            {
                bool lowerBefore = k > 0 && char.IsLower(chars[k - 1]);
                bool betweenLetters = k > 0 && char.IsLetter(chars[k - 1]) && k + 1 < chars.Length && char.IsLower(chars[k + 1]);
                if (chars[k] == 'I' && (lowerBefore || betweenLetters))
                {
                    chars[k] = 'l';
                }
                else if (chars[k] == ']' && !bracketOpen)
                {
                    if (lowerBefore || k + 1 < chars.Length && char.IsLetter(chars[k + 1]))
                        chars[k] = 'l';
                }
            }
            return new string(chars);
        }

        // Ligatures read as their letters.
        internal static string Letters(string text)
        {
            return text switch
            {
                "ﬀ" => "ff",
                "ﬁ" => "fi",
                "ﬂ" => "fl",
                "ﬃ" => "ffi",
                "ﬄ" => "ffl",
                "ﬅ" or "ﬆ" => "st",
                _ => text,
            };
        }

        // A dash by its width against the x-height: hyphen, en dash, em dash.
        internal static string Dash(int width, double xHeight)
        {
            // Without an x-height every dash reads as a hyphen. Example with x-height 20: width 12
            // (0.6) is a hyphen, width 20 (1.0) is an en dash and width 30 (1.5) is an em dash.
            if (xHeight <= 0) return "-";
            double ratio = width / xHeight;
            return ratio < 0.75 ? "-" : ratio < 1.4 ? "–" : "—";
        }

        // The x-height: the lower quartile of the heights of the glyphs at least two fifths
        // as tall as the tallest.
        internal static double XHeight(IReadOnlyList<OcrBox> glyphs)
        {
            if (glyphs.Count == 0) return 0;
            int tallest = glyphs.Max(g => g.Height);
            var heights = glyphs.Where(g => 5 * g.Height >= 2 * tallest).Select(g => g.Height).Order().ToArray();
            // Glyphs under two fifths of the tallest, such as dots, are left out, and index Length
            // / 4 picks the lower quartile. Example: a tallest of 30 keeps heights from 12 up, so
            // [15, 15, 16, 22, 30] gives index 1, which is 15.
            return heights.Length == 0 ? 0 : heights[heights.Length / 4];
        }

        // The tabular digit width: the median width of the line's digits other than 1, else
        // the median width of its glyphs of at least half the tallest height.
        internal static double DigitWidth(List<int> digitWidths, IReadOnlyList<OcrBox> glyphs)
        {
            // Index Count / 2 takes the upper of the two middle values for an even count: [10, 12,
            // 12, 14] gives 12.
            if (digitWidths.Count > 0)
                return digitWidths.OrderBy(w => w).ElementAt(digitWidths.Count / 2);
            if (glyphs.Count == 0) return 0;
            int tallest = glyphs.Max(g => g.Height);
            var valid = glyphs.Where(g => g.Height * 2 >= tallest).Select(g => g.Width).OrderBy(w => w).ToArray();
            return valid.Length == 0 ? 0 : valid[valid.Length / 2];
        }

        // 16.1.1 — a 1 narrower than the tabular digit width stands in a wider cell, so the gap
        // to its neighbour looks wider than it is. Counting each such 1 at the tabular width,
        // a gap that is no word gap joins the two words. Repeated, so a run of three stays one number.
        internal static List<OcrTextWord> JoinTabularOnes(List<OcrTextWord> words, List<(int From, int To)> ends, double digitWidth, int wordGap)
        {
            // half the difference to the tabular width, if it is wider - per side (1.7.0)
            double Excess(int width) => System.Math.Max(0, (digitWidth - width) / 2);

            // With fewer than two words the input list itself is returned. Ends must hold one
            // entry per word, in the same order.
            if (words.Count < 2) return words;
            var merged = new List<OcrTextWord> { words[0] };
            var mergedEnds = new List<(int From, int To)> { ends[0] };
            for (int k = 1; k < words.Count; k++)
            {
                var left = merged[^1];
                var right = words[k];
                double gap = right.Box.X - left.Box.Right;
                // a 1 ending the left word and a 1 starting the right one each shrink the gap
                // by their excess; the gap keeps the decimals
                double ink = gap
                    - (left.Text.EndsWith('1') ? Excess(mergedEnds[^1].To) : 0)
                    - (right.Text.StartsWith('1') ? Excess(ends[k].From) : 0);
                // Joins only when a narrow 1 at a facing end actually shrank the gap (ink < gap),
                // so two words with no 1 between them never join here, however close they are.
                // Example: with a digit width of 12, a 1 of width 4 on each side has an excess of
                // 4, so a gap of 10 counts as 2.
                if (ink <= wordGap && ink < gap)
                {
                    int x0 = System.Math.Min(left.Box.X, right.Box.X), y0 = System.Math.Min(left.Box.Y, right.Box.Y);
                    var box = new OcrBox(x0, y0,
                        System.Math.Max(left.Box.Right, right.Box.Right) - x0,
                        System.Math.Max(left.Box.Bottom, right.Box.Bottom) - y0);
                    merged[^1] = new OcrTextWord(box, left.Text + right.Text);
                    // The merged entry keeps the first glyph width of the run and takes the last
                    // glyph width of the right word, so the next comparison sees the 1 that now
                    // ends the run.
                    mergedEnds[^1] = (mergedEnds[^1].From, ends[k].To); // through the run
                }
                else
                {
                    merged.Add(right);
                    mergedEnds.Add(ends[k]);
                }
            }
            return merged;
        }

        // The last word of a line and the first of the next one become one word on the first
        // line when the corrector joins them.
        private static void JoinLineBreaks(List<OcrTextLine> lines, OcrWordCorrector corrector)
        {
            for (int k = 0; k + 1 < lines.Count; k++)
            {
                var current = lines[k].Words;
                var next = lines[k + 1].Words;
                if (current.Count == 0 || next.Count == 0) continue;
                var joined = corrector.JoinLineBreak(current[^1].Text, next[0].Text);
                if (joined == null) continue;
                // The joined word keeps the box of the word on the first line. The next line loses
                // its first word and may end up empty, and then it is skipped as the current line
                // of the next step.
                lines[k] = lines[k] with
                {
                    Words = current.Take(current.Count - 1).Append(current[^1] with { Text = joined }).ToList()
                };
                lines[k + 1] = lines[k + 1] with { Words = next.Skip(1).ToList() };
            }
        }

        // Punctuation that may stand within a number.
        internal static bool IsNumberPunctuation(char c)
        {
            return c is '%' or '\'' or '(' or ')' or ',' or '-' or '.' or '/' or ':' or ';' or '[' or ']' or '–' or '’';
        }

        // Letters and marks that look like a digit.
        internal static bool IsDigitLookalike(char c)
        {
            return c is 'I' or 'O' or 'l' or 'o' or '|';
        }

        // Digits and marks that may as well be letters.
        internal static bool IsAmbiguousDigit(char c)
        {
            return c is '0' or '1' or '|';
        }
    }
}
