using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AlnoTo.Html.Css;

/// <summary>Represents one keyframe block inside a <c>@keyframes</c> rule.</summary>
/// <param name="Offset">The normalized offset in the range <c>[0, 1]</c> (from <c>0%</c> to <c>100%</c>).</param>
/// <param name="Declarations">The declarations defined inside this keyframe block.</param>
public sealed record CssKeyframe(double Offset, IReadOnlyList<CssDeclaration> Declarations);

/// <summary>Represents a parsed <c>@keyframes</c> rule, including all its keyframe blocks.</summary>
/// <param name="Name">The name of the animation, as declared in the <c>@keyframes</c> rule.</param>
/// <param name="Keyframes">The keyframe blocks of the rule.</param>
public sealed record CssKeyframesRule(string Name, IReadOnlyList<CssKeyframe> Keyframes);

/// <summary>Parses the body of a <c>@keyframes</c> rule into a list of <see cref="CssKeyframe"/> items.</summary>
internal static class CssKeyframesParser
{
    /// <summary>
    ///     Parses the raw text inside a <c>@keyframes</c> body and produces a keyframe list in source order.
    ///     Only valid offsets (<c>from</c>, <c>to</c>, or a percentage like <c>0%</c>) are accepted;
    ///     blocks with invalid selectors are skipped, and missing braces end the parse.
    /// </summary>
    /// <param name="body">The raw text between the outer braces of a <c>@keyframes</c> rule.</param>
    /// <param name="parseDeclarations">
    ///     A callback that parses declaration text and returns a read-only
    ///     list of <see cref="CssDeclaration"/> instances. Declarations with <see cref="CssDeclaration.IsImportant"/> = <see langword="true"/> are excluded by this parser.
    /// </param>
    /// <returns>A read-only list of successfully parsed keyframes, one per selector offset, in source order.</returns>
    public static IReadOnlyList<CssKeyframe> ParseBody(string body, Func<string, IReadOnlyList<CssDeclaration>> parseDeclarations)
    {
        var keyframes = new List<CssKeyframe>();
        var index = 0;

        // The cap is checked only before each block, so a block with several selectors can push
        // the count past it. For example, 999 keyframes plus "0%, 50%, 100%" gives 1002.
        while (index < body.Length && keyframes.Count < 1000)
        {
            // Text after the last block with no further opening brace is ignored.
            var open = body.IndexOf('{', index);
            if (open < 0)
            {
                break;
            }

            // The first closing brace ends the block, so declaration text cannot itself contain a
            // brace.
            var close = body.IndexOf('}', open + 1);
            if (close < 0)
            {
                break;
            }

            // The selector text runs from the end of the previous block and may carry whitespace;
            // each item is trimmed when split below.
            var selectors = body[index..open];
            var declarations = body[(open + 1)..close];
            // The position moves past the block before it is validated, so a rejected block is
            // skipped rather than retried.
            index = close + 1;

            var offsets = new List<double>();
            var valid = true;
            foreach (var raw in selectors.Split(','))
            {
                if (TryParseOffset(raw.Trim(), out var offset))
                {
                    offsets.Add(offset);
                }
                else
                {
                    valid = false;
                    break;
                }
            }

            // A selector list with an unknown member is ignored entirely to avoid attaching
            // an unbounded number of ambiguous offsets or partial declarations.
            if (!valid || offsets.Count is 0)
            {
                continue;
            }

            // @keyframes cannot contain !important.
            var parsed = parseDeclarations(declarations).Where(static d => !d.IsImportant).ToList();
            foreach (var offset in offsets)
            {
                keyframes.Add(new CssKeyframe(offset, parsed));
            }
        }

        return keyframes;
    }

    /// <summary>Attempts to parse the given selector text as a valid keyframe offset.</summary>
    /// <param name="selector">
    ///     The selector text from a <c>@keyframes</c> block. Accepted forms are
    ///     <c>from</c>, <c>to</c>, or a percentage between 0 and 100 (inclusive), e.g. <c>0%</c> or <c>50%</c>.
    ///     Comparison is case-insensitive.
    /// </param>
    /// <param name="offset">
    ///     When this method returns <see langword="true"/>, contains the parsed normalized offset in the range [0, 1].
    ///     The value is <c>0.0</c> for <c>from</c>, <c>1.0</c> for <c>to</c>, or the percentage divided by 100. When <see langword="false"/>, the value is <c>0.0</c> and should not be used.
    /// </param>
    /// <returns>
    ///     <see langword="true"/> if selector was successfully parsed into a valid offset; otherwise, <see langword="false"/>.
    /// </returns>
    private static bool TryParseOffset(string selector, out double offset)
    {
        offset = 0;
        // Invariant lowercasing lets FROM, To and similar spellings match.
        var normalized = selector.ToLowerInvariant();

        if (normalized is "from")
        {
            return true;
        }

        if (normalized is "to")
        {
            offset = 1;

            return true;
        }

        // The number before the percent sign is parsed with NumberStyles.Float, so "12.5%" gives
        // 0.125 and "5e1%" gives 0.5. Values outside 0 to 100 are rejected.
        if (!normalized.EndsWith('%') ||
            !double.TryParse(normalized[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var percentage) ||
            percentage is < 0 or > 100
        )
        {
            return false;
        }

        offset = percentage / 100d;

        return true;
    }
}
