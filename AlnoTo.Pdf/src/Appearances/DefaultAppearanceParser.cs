using System;
using System.Collections.Generic;
using System.Globalization;

namespace AlnoTo.Pdf.Appearances
{
    /// <summary>
    /// Parses a form field's default appearance (<c>/DA</c>) string — the content-stream snippet, like
    /// <c>"/Helv 12 Tf 0 g"</c>, that states how the field's text should be drawn.
    /// </summary>
    public static class DefaultAppearanceParser
    {
        /// <summary>
        /// Parses <paramref name="da"/> for its <c>Tf</c> font operands and <c>g</c>/<c>rg</c>/<c>k</c>
        /// non-stroking color operands (the last operator of each kind wins; stroking operators —
        /// <c>G</c>/<c>RG</c>/<c>K</c> — are ignored).
        /// </summary>
        /// <param name="da">The raw <c>/DA</c> string.</param>
        /// <returns>The parsed operands; members are absent/empty rather than thrown over when the
        /// string simply omits an operator.</returns>
        public static PdfDefaultAppearance Parse(string da)
        {
            // A null separator array splits on any whitespace, and empty entries are dropped, so
            // "/Helv  12 Tf 0 g" yields five tokens.
            string[] tokens = da.Split(default(char[])!, StringSplitOptions.RemoveEmptyEntries);

            string? fontResourceName = null;
            double fontSize = 0.0;
            IReadOnlyList<double> fillComponents = Array.Empty<double>();

            for (int index = 0; index < tokens.Length; index++)
            {
                string token = tokens[index];
                if (token == "Tf")
                {
                    // Tf counts only when two tokens precede it and the first starts with a slash;
                    // otherwise earlier font values stand.
                    if (index >= 2 && tokens[index - 2].StartsWith('/'))
                    {
                        // The slash is stripped: "/Helv" becomes "Helv".
                        fontResourceName = tokens[index - 2][1..];
                        fontSize = ParseNumber(tokens[index - 1]);
                    }
                    continue;
                }

                if (token == "g")
                {
                    // A colour operator with too few preceding tokens is skipped and the earlier
                    // fill stands.
                    if (index >= 1)
                    {
                        fillComponents = ReadOperands(tokens, index, 1);
                    }
                    continue;
                }

                if (token == "rg")
                {
                    if (index >= 3)
                    {
                        fillComponents = ReadOperands(tokens, index, 3);
                    }
                    continue;
                }

                if (token == "k")
                {
                    if (index >= 4)
                    {
                        fillComponents = ReadOperands(tokens, index, 4);
                    }
                }
            }

            return new PdfDefaultAppearance(fontResourceName, fontSize, fillComponents);
        }

        private static IReadOnlyList<double> ReadOperands(string[] tokens, int operatorIndex, int count)
        {
            double[] values = new double[count];
            for (int operand = 0; operand < count; operand++)
            {
                // Operands are the count tokens just before the operator, in order; "0 0 1 rg"
                // gives [0, 0, 1].
                values[operand] = ParseNumber(tokens[operatorIndex - count + operand]);
            }

            return values;
        }

        private static double ParseNumber(string token)
        {
            // Invariant culture makes "0.5" parse the same in every locale; an unparsable token
            // becomes 0 rather than throwing.
            return double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : 0.0;
        }
    }
}
