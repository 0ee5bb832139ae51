/*
 * Turns a list of Code128Char into Code 128 code values starting with a start code, and builds an
 * annotated text of the same steps alongside. Encode dispatches on the subset option.
 * EncodeAutomatic runs a shortest-path search over positions and subsets, and Expand_Back_Choice
 * walks its back records from the cheapest end state to emit codes and text. EncodeFixed and
 * EncodeSubsetC use a single subset and throw on the first char it cannot carry. The returned list
 * holds neither check value nor stop code.
 */
using App.Text;
using AlnoTo.Barcode;
using System;
using System.Collections.Generic;
using System.Text;

namespace CharsetSupport
{
    /// <summary>
    /// Picks a code-value sequence for a run of <see cref="Code128Char"/>:
    /// in automatic mode a dynamic-programming choice of subsets with the fewest symbols,
    /// otherwise a single fixed subset.
    /// </summary>
    internal static class Code128Encoder
    {
        /// <summary>
        /// Subset indexes, used as the second dimension of the cost and back tables and as the
        /// entries of Cost01.
        /// </summary>
        private const int A = 0;
        private const int B = 1;
        private const int C = 2;

        /// <summary>
        /// Marks unreachable states. Reachable costs are skipped before any step is added to this
        /// value, and a quarter of int.MaxValue keeps sums well clear of overflow.
        /// </summary>
        private const int Infinity = int.MaxValue / 4;
        public static IReadOnlyList<int> Encode(
            IReadOnlyList<Code128Char> chars,
            Code128Subset subset,
            out StringBuilder sourceAsciiTextBuilder)
        {
            // Any enum value not listed, including one outside the named members, throws
            // BarcodeEncodingException.
            return subset switch
            {
                Code128Subset.Automatic => EncodeAutomatic(chars, out sourceAsciiTextBuilder),
                Code128Subset.A => EncodeFixed(chars, A, out sourceAsciiTextBuilder),
                Code128Subset.B => EncodeFixed(chars, B, out sourceAsciiTextBuilder),
                Code128Subset.C => EncodeSubsetC(chars, out sourceAsciiTextBuilder),
                _ => throw new BarcodeEncodingException($"Unsupported Code 128 subset: {subset}.")
            };
        }

        /// <summary>
        /// Example: for "12" the cheapest path is start C plus one pair, two values in total,
        /// giving [105, 12] against three values for A or B.
        /// </summary>
        private static IReadOnlyList<int> EncodeAutomatic(
            IReadOnlyList<Code128Char> chars,
            out StringBuilder sb)
        {
            var count = chars.Count;
            // cost[p, s] is the fewest code values that encode the first p chars and leave the
            // symbol in subset s, and back[p, s] records the step that achieved it.
            var cost = new int[count + 1, 3];
            var back = new Transition[count + 1, 3];
            for (int position = 0; position <= count; position++)
            {
                for (int subset = 0; subset < 3; subset++)
                {
                    cost[position, subset] = Infinity;
                }
            }

            foreach (var subset in Cost01)
            {
                // Any subset can open the symbol, and the start code itself costs one value.
                cost[0, subset] = 1;
                back[0, subset] = new Transition(-1, subset, TransitionKind.Start);
            }

            // Positions are processed in increasing order, and every step either moves forward by
            // one or two chars or stays put for a switch. All ways into position i are therefore
            // final before it is expanded.
            for (int i = 0; i <= count; i++)
            {
                // subset-change transitions at this position
                Relax(cost, back, i);

                // The switch pass still runs at the end position, but no char is read there.
                if (i == count)
                {
                    continue;
                }

                var item = chars[i];
                foreach (var subset in Cost01)
                {
                    int old = cost[i, subset];
                    if (old >= Infinity)
                    {
                        continue;
                    }

                    // Subset C consumes FNC1 or a two-digit pair.
                    if (subset == C)
                    {
                        // C takes FNC1 for one value, or two adjacent digits for one value. A lone
                        // digit or any other char gives no C step.
                        if (item.IsFnc)
                        {
                            Relax(cost, back, i + 1, C, old + 1, new Transition(i, C, TransitionKind.Fnc1));
                        }
                        else if (item.IsDigit && i + 1 < count && chars[i + 1].IsDigit)
                        {
                            Relax(cost, back, i + 2, C, old + 1, new Transition(i, C, TransitionKind.DigitPair));
                        }

                        continue;
                    }

                    // Subsets A, B; A glyph for the other subset can be spelled with SHIFT.
                    bool charSubsetCovers = subset == A ? item.CanBeSubsetA : item.CanBeSubsetB;
                    // A char the current subset covers costs one value. Otherwise, when the other
                    // of A and B covers it, SHIFT plus its value costs two and the subset stays
                    // the same. Since A covers 0 to 95 and B covers 32 to 127, one of the two
                    // always applies.
                    if (charSubsetCovers)
                    {
                        Relax(cost, back, i + 1, subset, old + 1, new Transition(i, subset, TransitionKind.Char));
                    }
                    else if (subset == A ? item.CanBeSubsetB : item.CanBeSubsetA)
                    {
                        Relax(cost, back, i + 1, subset, old + 2, new Transition(i, subset, TransitionKind.Shift));
                    }
                }
            }

            // Ties go to the first subset in Cost01 order (B, then C, then A), because only a
            // strictly lower cost replaces the best. Example: "AB" costs 3 ending in A or in B,
            // and B is chosen.
            int best_ending = -1;
            int best_cost = Infinity;
            foreach (var subset in Cost01)
            {
                if (cost[count, subset] < best_cost)
                {
                    best_cost = cost[count, subset];
                    best_ending = subset;
                }
            }

            if (best_ending < 0)
            {
                throw new BarcodeEncodingException("Unable to encode the data as Code 128.");
            }

            return Expand_Back_Choice(chars, back, count, best_ending, out sb);
        }

        private static void Relax(int[,] cost, Transition[,] back, int position)
        {
            // The row is copied first so every switch starts from the costs reached by chars, not
            // from another switch made at this same position.
            Span<int> row =
            [
                cost[position, A],
                cost[position, B],
                cost[position, C],
            ];

            foreach (var destination_Subset in Cost01)
            {
                foreach (var source_Subset in Cost01)
                {
                    if (source_Subset == destination_Subset)
                    {
                        continue;
                    }

                    int sourceCost = row[source_Subset];
                    if (sourceCost < Infinity)
                    {
                        // A switch costs one value and keeps the position. Its record keeps the
                        // source subset so the backtrack can continue from there.
                        Relax(cost, back, position, destination_Subset, sourceCost + 1, new Transition(position, source_Subset, TransitionKind.Switch));
                    }
                }
            }
        }

        private static void Relax(
            int[,] cost,
            Transition[,] back,
            int position,
            int subset,
            int newCost,
            Transition via)
        {
            // Only a strictly lower cost replaces the stored one, so the first transition to reach
            // a cost keeps it; this is what makes the Cost01 order decide ties.
            if (newCost < cost[position, subset])
            {
                cost[position, subset] = newCost;
                back[position, subset] = via;
            }
        }

        private static IReadOnlyList<int> Expand_Back_Choice(
            IReadOnlyList<Code128Char> chars,
            Transition[,] back,
            int end_position,
            int end_subset,
            out StringBuilder asciiText)
        {
            // Follows the back records from the chosen end state to the Start record, then
            // reverses them into emission order. Each record describes the step into its state, so
            // the state's subset is the subset after that step.
            var steps = new List<(Transition Back, int Position, int Subset)>();
            int position = end_position;
            int subset = end_subset;
            while (true)
            {
                var record = back[position, subset];
                steps.Add((record, position, subset));
                if (record.Kind == TransitionKind.Start)
                {
                    break;
                }
                // For every kind except Switch the previous position is earlier. A Switch keeps
                // the position and changes only the subset.
                position = record.PreviousPosition;
                subset = record.PreviousSubset;
            }

            steps.Reverse();

            var codeValues = new List<int>(steps.Count + 1);
            asciiText = new StringBuilder();
            // Set after a digit pair so that the next adjacent pair is separated by a space in the
            // text, and cleared by any other step. Example: "1234" gives codes [105, 12, 34] and
            // text "[SC]12 34".
            bool lastToken_For_digit = false;

            foreach (var step in steps)
            {
                var record = step.Back;
                int stepSubset = step.Subset;
                switch (record.Kind)
                {
                    case TransitionKind.Start:
                        codeValues.Add(stepSubset switch
                        {
                            A => Code128Tables.StartA,
                            B => Code128Tables.StartB,
                            _ => Code128Tables.StartC,
                        });
                        asciiText.Append(stepSubset switch
                        {
                            A => FormattableString.Invariant($"[SA]"),
                            B => FormattableString.Invariant($"[SB]"),
                            _ => FormattableString.Invariant($"[SC]")
                        });
                        lastToken_For_digit = false;
                        break;

                    case TransitionKind.Switch:
                        // The switch code is chosen by the destination subset, which is the
                        // state's own subset.
                        codeValues.Add(stepSubset switch
                        {
                            A => Code128Tables.CodeA,
                            B => Code128Tables.CodeB,
                            _ => Code128Tables.CodeC,
                        });
                        asciiText.Append(stepSubset switch
                        {
                            A => FormattableString.Invariant($"[SBAC]"),
                            B => FormattableString.Invariant($"[SACB]"),
                            _ => FormattableString.Invariant($"[SABC]"),
                        });
                        lastToken_For_digit = false;
                        break;

                    case TransitionKind.Char:
                        {
                            // For Char, Shift and DigitPair steps, PreviousPosition is the index
                            // of the first char consumed.
                            var item = chars[record.PreviousPosition];
                            codeValues.Add(stepSubset == A ? item.CodeValueA : item.CodeValueB);
                            asciiText.Append(item.ToText());
                            lastToken_For_digit = false;
                        }
                        break;

                    case TransitionKind.Shift:
                        {
                            var item = chars[record.PreviousPosition];
                            codeValues.Add(Code128Tables.ShiftCode);
                            // The shifted char uses the other subset's code value, while the
                            // state's subset stays unchanged for the next char.
                            codeValues.Add(stepSubset == A ? item.CodeValueB : item.CodeValueA);
                            asciiText.Append(stepSubset == A ? StringTable.GetString180() : StringTable.GetString179()).Append(item.ToText());
                            lastToken_For_digit = false;
                        }
                        break;

                    case TransitionKind.DigitPair:
                        {
                            char left, right;
                            {
                                var item = chars[record.PreviousPosition];
                                left = item.Value;
                                item = chars[record.PreviousPosition + 1];
                                right = item.Value;
                            }
                            // Example: '4' and '7' give 4*10 + 7 = 47.
                            codeValues.Add((left - '0') * 10 + (right - '0'));
                            if (lastToken_For_digit)
                            {
                                asciiText.Append(' ');
                            }

                            asciiText.Append(left).Append(right);
                            lastToken_For_digit = true;
                        }
                        break;

                    case TransitionKind.Fnc1:
                        codeValues.Add(Code128Tables.Fnc1Code);
                        asciiText.Append("[FNC1]");
                        lastToken_For_digit = false;
                        break;

                    default:
                        throw new BarcodeEncodingException($"Unexpected Code128 step {record.Kind} during expansion.");
                }
            }

            return codeValues;
        }

        private static IReadOnlyList<int> EncodeFixed(
            IReadOnlyList<Code128Char> chars,
            int subset,
            out StringBuilder asciiText)
        {
            // Used only in the error message.
            var label = subset == A ? FormattableString.Invariant($"Code 128 Subset A") : FormattableString.Invariant($"Code 128 Subset B");
            var codeValues = new List<int>(chars.Count + 1)
            {
                subset == A ? Code128Tables.StartA : Code128Tables.StartB
            };
            asciiText = new StringBuilder(subset == A ? FormattableString.Invariant($"[SA]") : FormattableString.Invariant($"[SB]"));

            foreach (var item in chars)
            {
                // Fixed mode never uses SHIFT, so a char outside the chosen subset, such as 'a' in
                // subset A, throws.
                bool isSupport = subset == A ? item.CanBeSubsetA : item.CanBeSubsetB;
                if (!isSupport)
                {
                    throw new BarcodeEncodingException(
                        $"Character '{item.ToText()}' is not available in {label}.");
                }

                codeValues.Add(subset == A ? item.CodeValueA : item.CodeValueB);
                asciiText.Append(item.ToText());
            }

            return codeValues;
        }

        private static IReadOnlyList<int> EncodeSubsetC(
            IReadOnlyList<Code128Char> chars,
            out StringBuilder asciiText)
        {

            var codeValues = new List<int>(chars.Count / 2 + 1) { Code128Tables.StartC };
            asciiText = new StringBuilder(FormattableString.Invariant($"[SC]"));
            bool last_Token_For_Digit = false;
            // Each digit takes its successor with it, and the i++ at the end skips that successor.
            // FNC1 may stand between pairs but not inside one. Example: "123" encodes 12 and then
            // throws at '3'.
            for (int i = 0; i < chars.Count; i++)
            {
                var item = chars[i];
                if (item.IsFnc)
                {
                    codeValues.Add(Code128Tables.Fnc1Code);
                    asciiText.Append("[FNC1]");
                    last_Token_For_Digit = false;
                    continue;
                }

                if (!item.IsDigit)
                {
                    throw new BarcodeEncodingException($"Code 128 Subset C only encodes two-digit pairs; got token [{item.ToText()}].");
                }

                if (i + 1 >= chars.Count || !chars[i + 1].IsDigit)
                {
                    throw new BarcodeEncodingException("Code 128 Subset C requires the data to have an even number of digits.");
                }

                char high, low;
                {
                    high = item.Value;
                    low = chars[i + 1].Value;
                }
                codeValues.Add((high - '0') * 10 + (low - '0'));
                if(last_Token_For_Digit)
                {
                    asciiText.Append(' ');
                }
                asciiText.Append(high).Append(low);
                last_Token_For_Digit = true;
                i++;
            }

            return codeValues;
        }

        /// <summary>
        /// Holds the three subset indexes in the order B, C, A. Every loop over subsets uses this
        /// order, which settles cost ties in favour of the earlier subset.
        /// </summary>
        private static readonly int[] Cost01 = [B, C, A];

        /// <summary>
        /// PreviousSubset equals the state's own subset for every kind except Switch, and
        /// PreviousPosition is -1 for Start.
        /// </summary>
        private readonly record struct Transition(int PreviousPosition, int PreviousSubset, TransitionKind Kind);

        private enum TransitionKind
        {
            Start = 0,      // set current subset; record the start symbol
            Char = 1,       // emit the code value of a character the subset directly supports
            Shift = 2,      // emit SHIFT + the other-subset code value
            DigitPair = 3,  // emit a two-digit pair (subset C)
            Fnc1 = 4,       // emit FNC1 (subset C)
            Switch = 5,     // emit a subset-change symbol
        }
    }
}
