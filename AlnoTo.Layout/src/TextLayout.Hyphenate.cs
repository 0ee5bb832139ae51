using System;

namespace AlnoTo.Layout
{
    public static partial class TextLayout
    {
        /// <summary>
        /// Whether every word fits the line unbroken; the optimal break
        /// model breaks only between words, so otherwise the paragraph falls
        /// back to the greedy wrap.
        /// </summary>
        private static bool Fits(string[] words, double width, Func<string, double> measure)
        {
            foreach (string word in words)
            {
                if (measure(StripSoftHyphens(word)) > width)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Splits a word at its last soft hyphen (U+00AD) that still fits,
        /// adding a hyphen at the break.
        /// </summary>
        private static bool TrySoftHyphenBreak(string text, double width,
            Func<string, double> measure, out string head, out string tail)
        {
            head = string.Empty;
            tail = string.Empty;
            bool found = false;

            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != '\u00AD')
                    continue;

                // Earlier soft hyphens are removed from the head, while the tail keeps its own.
                // Example: soft hyphens in "in-for-ma-tion" with room for "infor" plus a hyphen →
                // head "infor" + U+00AD, tail "ma" + U+00AD + "tion".
                string part = StripSoftHyphens(text.Substring(0, i));

                // A leading soft hyphen would give an empty head, so it is never used as a break.
                if (part.Length == 0)
                    continue;

                string fit = part + '\u00AD';

                // Scanning stops at the first soft hyphen whose head is too wide, on the
                // assumption that head width grows with length. The head ends up at the last soft
                // hyphen that fits.
                if (measure(fit) > width)
                    break;

                head = fit;
                tail = text.Substring(i + 1);
                found = true;
            }

            return found;
        }

        /// <summary>
        /// Breaks a word that is too long for the line: after the last break
        /// character within the fitting part, or else at the fitting length
        /// with a hyphen inserted.
        /// </summary>
        private static bool TryBreak(string text, double width,
            Func<string, double> measure, out string head, out string tail)
        {
            head = string.Empty;
            tail = string.Empty;

            // A single character cannot be split.
            if (text.Length < 2 || width <= 0)
                return false;

            // The longest prefix that fits with a hyphen appended.
            int fit_length = 0;

            // n stays below text.Length, so the head is never the whole word and the tail is never
            // empty.
            for (int n = 1; n < text.Length; n++)
            {
                string part = text.Substring(0, n);

                // A prefix that already ends in '-' is measured as it is; any other prefix is
                // measured with the hyphen that would be appended.
                string fit = part.EndsWith("-", StringComparison.Ordinal)
                             ? part
                             : part + "\u00AD";

                if (measure(fit) <= width)
                    fit_length = n;
                else
                    break;
            }

            if (fit_length == 0)
                return false;

            // Last break character inside the fitting part.
            int cut = text.LastIndexOfAny(FallbackBreakCharacters, fit_length - 1);

            // LastIndexOfAny searches backward from fit_length - 1, so cut lies inside the fitting
            // prefix. The break character stays on the head and no hyphen is added.
            if (cut >= 0 && cut + 1 < text.Length)
            {
                head = text.Substring(0, cut + 1);
                tail = text.Substring(cut + 1);
                return true;
            }

            head = text.Substring(0, fit_length) + '\u00AD';
            tail = text.Substring(fit_length);
            return true;
        }

        /// <summary>
        /// Splits a word at the last CJK line-break opportunity whose head
        /// still fits the width.
        /// </summary>
        private static bool TryBreakCjk(string text, double width, Func<string, double> measure,
            out string head, out string tail)
        {
            head = string.Empty;
            tail = string.Empty;

            bool found = false;
            int previous = -1;

            for (int n = 0; n < text.Length;)
            {
                int codePoint;
                int step;

                // A surrogate pair is read as one code point; an unpaired surrogate is taken at
                // its own value.
                if (char.IsHighSurrogate(text[n]) && n + 1 < text.Length
                                                  && char.IsLowSurrogate(text[n + 1]))
                {
                    codePoint = char.ConvertToUtf32(text[n], text[n + 1]);
                    step = 2;
                }
                else
                {
                    codePoint = text[n];
                    step = 1;
                }

                // previous starts at -1, so there is no break before the first code point.
                if (previous >= 0 && CjkLineBreak.CanBreakBetween(previous, codePoint))
                {
                    string part = StripSoftHyphens(text.Substring(0, n));

                    // A break with only soft hyphens before it would give an empty head, so it is
                    // skipped. The tail keeps its soft hyphens.
                    if (part.Length == 0)
                    {
                        previous = codePoint;
                        n += step;
                        continue;
                    }

                    if (measure(part) > width)
                        break;

                    head = part;
                    tail = text.Substring(n);
                    found = true;
                }

                previous = codePoint;
                n += step;
            }

            return found;
        }
    }
}
