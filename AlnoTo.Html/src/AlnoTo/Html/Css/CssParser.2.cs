/*
 * Turns CSS source text into a stylesheet of selector rules, keyframe sets, starting-style rules
 * and lists of unsupported selectors and media preludes. It also parses standalone inline
 * declarations and selector lists. Parse walks the text once with a cursor. Style rules are split
 * into selectors and declarations, at-rules are read as keyframes, entered as @starting-style or
 * matching @media blocks, or skipped. For entered blocks it keeps stacks of closing-brace
 * positions so that it can leave each block when the cursor reaches that brace. Shared helpers do
 * the low-level scanning for block ends, top-level splits and comment removal, and they all treat
 * quoted strings as opaque.
 */
using System.Globalization;
using System.Text;

namespace AlnoTo.Html.Css;

/// <summary>
/// Parses CSS subsets into stylesheets and inline declaration blocks.
/// </summary>
public static class CssParser
{
    /// <summary>Parses a CSS document into supported rules and unsupported remainders.</summary>
    /// <param name="css">CSS source text.</param>
    /// <param name="limits">Resource limits for parsing.</param>
    /// <param name="mediaType">Optional media type used to evaluate media queries.</param>
    /// <param name="viewportWidthPx">Optional viewport width used to evaluate media queries.</param>
    /// <returns>The parsed stylesheet.</returns>
    public static CssStylesheet Parse(string css, CssLimits limits, string? mediaType = null, double? viewportWidthPx = null)
    {
        ArgumentNullException.ThrowIfNull(css);
        ArgumentNullException.ThrowIfNull(limits);
        // Truncation happens before comment stripping, so comment text counts toward
        // MaxCharacters; stripping then replaces each comment with a space.
        string source = StripComments(css.Length > limits.MaxCharacters ? css[..limits.MaxCharacters] : css);
        var rules = new List<CssRule>();
        var unsupported = new List<string>();
        var unsupportedMedia = new List<string>();
        var keyframes = new Dictionary<string, CssKeyframesRule>(StringComparer.Ordinal);
        var startingStyle = new List<CssRule>();
        // order numbers regular rules and startingStyleOrder numbers starting-style rules; each
        // rule gets the next number, so the two sequences are independent.
        int order = 0;
        int startingStyleOrder = 0;
        int position = 0;
        // End-positions of currently-entered matching @media blocks.
        var mediaEnds = new List<int>();
        // End-positions of currently-entered @starting-style blocks.
        var startingStyleEnds = new List<int>();
        // Stops as soon as either rule list reaches MaxRules, even if the other list still has
        // room.
        while (position < source.Length && rules.Count < limits.MaxRules && startingStyle.Count < limits.MaxRules)
        {
            SkipWhitespace(source, ref position);
            // The outer loop repeats because leaving one kind of block and stepping past its brace
            // can land exactly on the end of an enclosing block of the other kind.
            while ((mediaEnds.Count > 0 && position >= mediaEnds[^1])
                || (startingStyleEnds.Count > 0 && position >= startingStyleEnds[^1]))
            {
                // Each stored end is the index of a block's closing brace; popping it and
                // advancing by one consumes that brace. For example, in "@media print { a { x: 1 }
                // }" the cursor reaches the last '}' after the inner rule, pops it and moves past
                // it.
                while (mediaEnds.Count > 0 && position >= mediaEnds[^1])
                {
                    mediaEnds.RemoveAt(mediaEnds.Count - 1);
                    position = Math.Min(position + 1, source.Length);
                    SkipWhitespace(source, ref position);
                }
                while (startingStyleEnds.Count > 0 && position >= startingStyleEnds[^1])
                {
                    startingStyleEnds.RemoveAt(startingStyleEnds.Count - 1);
                    position = Math.Min(position + 1, source.Length);
                    SkipWhitespace(source, ref position);
                }
            }
            if (position >= source.Length)
            {
                break;
            }
            // At-rules are tried in a fixed order: keyframes, then @starting-style, then @media
            // (only when a media type is given), else skipped. With no mediaType, every @media
            // block is skipped whole rather than entered.
            if (source[position] == '@')
            {
                if (TryReadKeyframes(source, ref position, limits, out CssKeyframesRule keyframesRule))
                {
                    // A later @keyframes with the same name replaces the earlier one.
                    keyframes[keyframesRule.Name] = keyframesRule;
                }
                else if (!TryEnterStartingStyleBlock(source, ref position, startingStyleEnds)
                    && (mediaType is null || !TryEnterMediaBlock(source, ref position, mediaType, viewportWidthPx, unsupportedMedia, mediaEnds)))
                {
                    SkipAtRule(source, ref position);
                }
                continue;
            }
            int preludeStart = position;
            int blockStart = source.IndexOf('{', position);
            // Trailing text with no opening brace cannot form a rule and ends parsing.
            if (blockStart < 0)
            {
                break;
            }
            string preludeText = source[preludeStart..blockStart];
            position = blockStart + 1;
            // FindBlockEnd returns the source length when the braces are unbalanced, so the body
            // runs to the end and the clamp below keeps the cursor in range.
            int blockEnd = FindBlockEnd(source, position);
            string blockText = source[position..blockEnd];
            position = Math.Min(blockEnd + 1, source.Length);
            // Peel nested @starting-style blocks out of this rule body - their declarations
            // transition from rather than applying to the element.
            IReadOnlyList<IReadOnlyList<CssDeclaration>> nestedStartingStyles = ExtractNestedStartingStyleBlocks(ref blockText, limits);
            IReadOnlyList<CssDeclaration> declarations = ParseDeclarations(blockText, limits);
            // A rule with nothing usable is dropped before its selectors are checked, so its
            // selectors are never reported as unsupported.
            if (declarations.Count == 0 && nestedStartingStyles.Count == 0)
            {
                continue;
            }
            // A rule inside an @starting-style block lives in the starting-style layer alone;
            // any other supported rule goes to the regular stylesheet.
            bool nestedInStartingStyle = startingStyleEnds.Count > 0;
            // Each comma-separated selector becomes its own rule. The rules share the same
            // declaration list and take consecutive order numbers, so "a, b { ... }" yields two
            // rules.
            foreach (string selectorText in SplitTopLevel(preludeText, ','))
            {
                if (rules.Count >= limits.MaxRules || startingStyle.Count >= limits.MaxRules)
                {
                    break;
                }
                string trimmed = selectorText.Trim();
                if (trimmed.Length == 0)
                {
                    continue;
                }
                if (TryParseSelector(trimmed, limits, out CssSelector? selector) && selector is not null)
                {
                    if (nestedInStartingStyle)
                    {
                        if (declarations.Count > 0)
                        {
                            startingStyle.Add(new CssRule(selector, declarations, startingStyleOrder++));
                        }
                    }
                    else
                    {
                        if (declarations.Count > 0)
                        {
                            rules.Add(new CssRule(selector, declarations, order++));
                        }
                        // Every nested @starting-style block is paired with every selector, so two
                        // selectors and two nested blocks give four starting-style rules.
                        foreach (IReadOnlyList<CssDeclaration> nested in nestedStartingStyles)
                        {
                            if (startingStyle.Count >= limits.MaxRules)
                            {
                                break;
                            }
                            startingStyle.Add(new CssRule(selector, nested, startingStyleOrder++));
                        }
                    }
                }
                else
                {
                    // Selectors that fail to parse are kept as trimmed text, while the other
                    // selectors in the same list still produce rules.
                    unsupported.Add(trimmed);
                }
            }
        }
        // The shared Empty instance is returned only when all five collections are empty.
        return rules.Count == 0 && unsupported.Count == 0 && unsupportedMedia.Count == 0 && keyframes.Count == 0 && startingStyle.Count == 0
            ? CssStylesheet.Empty
            : new CssStylesheet(rules, unsupported, unsupportedMedia, keyframes, startingStyle);
    }

    /// <summary>Enters an @starting-style block and tracks where it ends.</summary>
    private static bool TryEnterStartingStyleBlock(string text, ref int position, List<int> startingStyleEnds)
    {
        // Only the keyword is compared here. A longer word such as "@starting-stylex" passes this
        // check but is rejected by the prelude test below.
        if (string.Compare(text, position, "@starting-style", 0, "@starting-style".Length, StringComparison.OrdinalIgnoreCase) != 0)
        {
            return false;
        }
        // This searches from the keyword itself, so the brace found is the first one after it, and
        // anything between them is the prelude.
        int blockStart = text.IndexOf('{', position);
        if (blockStart < 0)
        {
            return false;
        }
        string prelude = text[(position + "@starting-style".Length)..blockStart];
        if (prelude.Length > 0 && !prelude.All(char.IsWhiteSpace))
        {
            return false; // Reject malformed prelude; leave the block to be skipped.
        }
        int blockEnd = FindBlockEnd(text, blockStart + 1);
        // The cursor moves just inside the brace so the block's rules are parsed by the main loop.
        // The recorded end lets the loop leave the block when it reaches the closing brace.
        position = blockStart + 1;
        startingStyleEnds.Add(blockEnd);
        return true;
    }

    /// <summary>
    /// Peels every nested @starting-style block out of the rule body text (removing it from the body), returning
    /// each block's declarations in order so they can be folded into starting-style-only rules.
    /// </summary>
    private static List<IReadOnlyList<CssDeclaration>> ExtractNestedStartingStyleBlocks(ref string block, CssLimits limits)
    {
        List<IReadOnlyList<CssDeclaration>>? nested = null;
        int searchFrom = 0;
        while (true)
        {
            // Matching ignores case and can land anywhere in the body text, including inside a
            // value.
            int index = block.IndexOf("@starting-style", searchFrom, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                break;
            }
            int afterKeyword = index + "@starting-style".Length;
            int blockStart = block.IndexOf('{', afterKeyword);
            if (blockStart < 0)
            {
                break;
            }
            string prelude = block[afterKeyword..blockStart];
            // When text follows the keyword before the brace, that occurrence is left in place and
            // the search resumes after the keyword.
            if (prelude.Length > 0 && !prelude.All(char.IsWhiteSpace))
            {
                searchFrom = afterKeyword;
                continue;
            }
            int blockEnd = FindBlockEnd(block, blockStart + 1);
            // The body is parsed as plain declarations. A block with no valid declarations is
            // still removed below but adds no entry.
            IReadOnlyList<CssDeclaration> declarations = ParseDeclarations(block[(blockStart + 1)..Math.Min(blockEnd, block.Length)], limits);
            if (declarations.Count > 0)
            {
                (nested ??= new List<IReadOnlyList<CssDeclaration>>()).Add(declarations);
            }
            int end = Math.Min(blockEnd + 1, block.Length);
            // The block and its braces are cut out so the remaining body parses without them. The
            // search restarts at the cut point because later text has shifted left.
            block = block[..index] + block[end..];
            searchFrom = index;
        }
        // Returns an empty list rather than null when nothing was found, so callers can loop over
        // the result directly.
        return nested ?? new List<IReadOnlyList<CssDeclaration>>();
    }

    /// <summary>Reads a supported @keyframes block and its frame declarations.</summary>
    private static bool TryReadKeyframes(string text, ref int position, CssLimits limits, out CssKeyframesRule rule)
    {
        rule = null!;
        string[] keywords = { "@keyframes", "@-webkit-keyframes", "@-moz-keyframes", "@-o-keyframes" };
        int start = position;
        // A keyword only counts when it is followed by whitespace or a quote, so "@keyframesx" or
        // a keyword at the very end of the text does not match.
        string? keyword = keywords.FirstOrDefault(k =>
            string.Compare(text, start, k, 0, k.Length, StringComparison.OrdinalIgnoreCase) == 0
            && start + k.Length < text.Length
            && (char.IsWhiteSpace(text[start + k.Length]) || text[start + k.Length] is '"' or '\''));
        if (keyword is null)
        {
            return false;
        }
        int blockStart = text.IndexOf('{', position + keyword.Length);
        if (blockStart < 0)
        {
            return false;
        }
        // Surrounding whitespace and quotes are removed, so both @keyframes spin and @keyframes
        // "spin" give the name spin.
        string name = text[(position + keyword.Length)..blockStart]
            .Trim()
            .Trim('"', '\'')
            .Trim();
        if (name.Length == 0 || name.Any(char.IsWhiteSpace))
        {
            return false; // Reject names with internal whitespace (malformed or unquoted).
        }
        int blockEnd = FindBlockEnd(text, blockStart + 1);
        string body = text[(blockStart + 1)..Math.Min(blockEnd, text.Length)];
        // The cursor moves past the closing brace, or to the end of text when the block is
        // unbalanced.
        position = Math.Min(blockEnd + 1, text.Length);
        // The frame bodies are parsed by CssKeyframesParser, which is given ParseDeclarations with
        // the same limits to handle each frame's declarations.
        rule = new CssKeyframesRule(name, CssKeyframesParser.ParseBody(body, b => ParseDeclarations(b, limits)));
        return true;
    }

    /// <summary>
    /// Enters or skips a supported @media block. Returns true when the block was handled (entered or skipped);
    /// false leaves the caller free to handle the at-rule another way.
    /// </summary>
    private static bool TryEnterMediaBlock(string text, ref int position, string mediaType, double? viewportWidthPx, List<string> unsupportedMedia, List<int> mediaEnds)
    {
        if (string.Compare(text, position, "@media", 0, "@media".Length, StringComparison.OrdinalIgnoreCase) != 0)
        {
            return false;
        }
        int blockStart = text.IndexOf('{', position);
        if (blockStart < 0)
        {
            return false;
        }
        // The prelude is the trimmed text between "@media" and the first brace, for example
        // "screen and (min-width: 600px)".
        string prelude = text[(position + "@media".Length)..blockStart].Trim();
        int blockEnd = FindBlockEnd(text, blockStart + 1);
        CssMediaResult result = CssMediaQuery.Evaluate(prelude, mediaType, viewportWidthPx);
        // A matching block is entered so its rules join the main stylesheet. Any other result
        // skips the whole block, and only an Unsupported result records the prelude.
        if (result == CssMediaResult.Matches)
        {
            position = blockStart + 1;
            mediaEnds.Add(blockEnd);
        }
        else
        {
            if (result == CssMediaResult.Unsupported)
            {
                unsupportedMedia.Add(prelude);
            }
            position = Math.Min(blockEnd + 1, text.Length);
        }
        // Once the keyword and a brace are found the block is always consumed, so the caller never
        // also runs SkipAtRule on it.
        return true;
    }

    /// <summary>Parses a standalone inline style declaration list.</summary>
    /// <param name="declarations">CSS declaration text without selectors.</param>
    /// <param name="limits">Resource limits for parsing.</param>
    /// <returns>The parsed declarations.</returns>
    public static IReadOnlyList<CssDeclaration> ParseInlineDeclarations(string declarations, CssLimits limits)
    {
        ArgumentNullException.ThrowIfNull(declarations);
        ArgumentNullException.ThrowIfNull(limits);
        // Uses the same truncate-then-strip steps as Parse, but there are no selectors or at-rules
        // here.
        return ParseDeclarations(StripComments(declarations.Length > limits.MaxCharacters ? declarations[..limits.MaxCharacters] : declarations), limits);
    }

    /// <summary>Parses comma-separated selector syntax without committing to a selector engine.</summary>
    /// <param name="selectorListText">Selector-list text to parse.</param>
    /// <param name="limits">Resource limits for parsing.</param>
    /// <param name="selectors">Parsed selectors from the list.</param>
    /// <returns>True when at least one selector parsed; false when any top-level item is unsupported or no item remains.</returns>
    public static bool TryParseSelectorList(string selectorListText, CssLimits limits, out IReadOnlyList<CssSelector> selectors)
    {
        ArgumentNullException.ThrowIfNull(selectorListText);
        ArgumentNullException.ThrowIfNull(limits);
        var parsed = new List<CssSelector>();
        selectors = parsed;
        // The list is truncated to MaxCharacters before splitting, so a selector cut off at the
        // limit may fail to parse.
        foreach (string part in SplitTopLevel(selectorListText.Length > limits.MaxCharacters ? selectorListText[..limits.MaxCharacters] : selectorListText, ','))
        {
            string trimmed = part.Trim();
            if (trimmed.Length == 0)
            {
                continue;
            }
            // One bad item rejects the whole list, and the out value is reset to an empty array so
            // no partial result escapes.
            if (!TryParseSelector(trimmed, limits, out CssSelector? selector) || selector is null)
            {
                selectors = Array.Empty<CssSelector>();
                return false;
            }
            parsed.Add(selector);
            // Stops collecting once MaxRules selectors are parsed; the remaining items are not
            // checked.
            if (parsed.Count >= limits.MaxRules)
            {
                break;
            }
        }
        return parsed.Count > 0;
    }

    /// <summary>Parses a selector into compound selectors joined by combinators.</summary>
    private static bool TryParseSelector(string selectorText, CssLimits limits, out CssSelector? selector)
    {
        selector = null;
        if (!TryTokenizeSelector(selectorText, out List<(CssCombinator Combinator, string Text)> tokens))
        {
            return false;
        }
        var compounds = new List<CssCompoundSelector>();
        foreach ((CssCombinator combinator, string text) in tokens)
        {
            // A selector with more compounds than MaxSelectorParts is rejected outright rather
            // than shortened.
            if (compounds.Count >= limits.MaxSelectorParts || !TryParseCompound(text, combinator, out CssCompoundSelector? compound) || compound is null)
            {
                return false;
            }
            compounds.Add(compound);
        }
        if (compounds.Count == 0)
        {
            return false;
        }
        // A pseudo-element may appear only in the last compound, so "p::before span" is rejected
        // while "div p::after" is accepted.
        for (int index = 0; index < compounds.Count - 1; index++)
        {
            if (compounds[index].PseudoElement != CssPseudoElement.None)
            {
                return false;
            }
        }
        selector = new CssSelector(compounds);
        return true;
    }

    /// <summary>Splits a selector into compound tokens, recording the combinator that precedes each one.</summary>
    private static bool TryTokenizeSelector(string text, out List<(CssCombinator Combinator, string Text)> tokens)
    {
        // The result is assigned to the out parameter before scanning, so even on failure the
        // caller receives the partly filled list.
        var result = new List<(CssCombinator, string)>();
        tokens = result;
        var builder = new StringBuilder();
        CssCombinator combinator = CssCombinator.None;
        bool explicitSet = false;
        void Push()
        {
            result.Add((combinator, builder.ToString()));
            builder.Clear();
            // Starting with None for the first token and switching to Descendant after each push
            // means that "div p" gives (None, div) then (Descendant, p).
            combinator = CssCombinator.Descendant; // A following token without an explicit combinator is a descendant token.
            explicitSet = false;
        }
        // Parentheses and brackets share one depth counter. Everything inside them, spaces and
        // combinator characters included, is kept in the current token, so "[title='a b']" stays
        // one token.
        int depth = 0;
        for (int index = 0; index < text.Length; index++)
        {
            char character = text[index];
            if (character is '(' or '[')
            {
                depth++;
                builder.Append(character);
                continue;
            }
            if (character is ')' or ']')
            {
                if (depth == 0)
                {
                    return false;
                }
                depth--;
                builder.Append(character);
                continue;
            }
            if (depth > 0)
            {
                builder.Append(character);
                continue;
            }
            // Whitespace ends a token but does not fix the combinator, so a following '>' can
            // still override the Descendant default.
            if (char.IsWhiteSpace(character))
            {
                if (builder.Length > 0)
                {
                    Push();
                }
                continue;
            }
            // For example, "ul > li + li" gives (None, ul), (Child, li), (AdjacentSibling, li). A
            // leading combinator, or two combinators in a row, makes the selector invalid.
            if (character is '>' or '+' or '~')
            {
                if (builder.Length > 0)
                {
                    Push();
                }
                else if (tokens.Count == 0 || explicitSet)
                {
                    return false;
                }
                combinator = character == '>' ? CssCombinator.Child : character == '+' ? CssCombinator.AdjacentSibling : CssCombinator.GeneralSibling;
                explicitSet = true;
                continue;
            }
            builder.Append(character);
        }
        // Unclosed parentheses or brackets invalidate the selector.
        if (depth != 0)
        {
            return false;
        }
        if (builder.Length > 0)
        {
            Push();
        }
        else if (explicitSet)
        {
            return false;
        }
        return tokens.Count > 0;
    }

    /// <summary>
    /// Reads one compound such as "div#main.card[data-x]:first-child" into its parts. It returns
    /// false on any syntax outside the supported subset, and it requires a type name or universal
    /// selector to come before ids, classes, attributes and pseudo-classes.
    /// </summary>
    private static bool TryParseCompound(string text, CssCombinator combinator, out CssCompoundSelector? compound)
    {
        compound = null;
        string? typeName = null;
        string? id = null;
        List<string>? classes = null;
        List<CssAttributeSelector>? attributes = null;
        List<CssNthChild>? nthChild = null;
        CssPseudoElement pseudoElement = CssPseudoElement.None;
        bool universal = false;
        int index = 0;
        while (index < text.Length)
        {
            char character = text[index];
            if (character == '*')
            {
                // A second '*', or '*' after a type name, is invalid.
                if (typeName is not null || universal)
                {
                    return false;
                }
                universal = true;
                index++;
                continue;
            }
            if (character == '|')
            {
                // Namespace separator: "|name" or "|*"; any prefix read before the bar is discarded.
                if (id is not null || classes is not null || attributes is not null || nthChild is not null)
                {
                    return false;
                }
                // Whatever was read before the bar is treated as a namespace prefix and dropped,
                // so "svg|rect" keeps only rect and "*|a" keeps only a.
                typeName = null;
                universal = false;
                index++;
                if (index < text.Length && text[index] == '*')
                {
                    universal = true;
                    index++;
                }
                else if (index < text.Length && IsNameStartCharacter(text[index]))
                {
                    int nameStart = index;
                    while (index < text.Length && IsNameCharacter(text[index]))
                    {
                        index++;
                    }
                    typeName = text[nameStart..index];
                }
                else
                {
                    return false;
                }
                continue;
            }
            if (character == '#' || character == '.')
            {
                index++;
                int nameStart = index;
                // A name may begin with a digit or hyphen here, because only IsNameCharacter is
                // checked; a bare "#" or "." with no name fails.
                while (index < text.Length && IsNameCharacter(text[index]))
                {
                    index++;
                }
                if (index == nameStart)
                {
                    return false;
                }
                string name = text[nameStart..index];
                if (character == '.')
                {
                    (classes ??= new List<string>()).Add(name);
                }
                else
                {
                    // A compound may hold at most one id; any number of classes is allowed.
                    if (id is not null)
                    {
                        return false;
                    }
                    id = name;
                }
                continue;
            }
            if (character == '[')
            {
                // The attribute ends at the first ']', so a ']' inside a quoted value cuts the
                // attribute short.
                int closing = text.IndexOf(']', index);
                if (closing < 0 || !TryParseAttribute(text.Substring(index + 1, closing - index - 1), out CssAttributeSelector attribute))
                {
                    return false;
                }
                (attributes ??= new List<CssAttributeSelector>()).Add(attribute);
                index = closing + 1;
                continue;
            }
            if (character == ':')
            {
                index++;
                bool doubleColon = index < text.Length && text[index] == ':';
                if (doubleColon)
                {
                    index++;
                }
                int nameStart = index;
                while (index < text.Length && IsNameCharacter(text[index]))
                {
                    index++;
                }
                // Pseudo names are matched case-insensitively and take any name characters,
                // including the empty name after a lone ':'.
                string pseudoName = text[nameStart..index].ToLowerInvariant();
                if (pseudoName is "before" or "after")
                {
                    // A before or after pseudo-element, with either one or two colons, must end
                    // the compound and may appear only once.
                    if (pseudoElement != CssPseudoElement.None || index != text.Length)
                    {
                        return false;
                    }
                    pseudoElement = pseudoName == "before" ? CssPseudoElement.Before : CssPseudoElement.After;
                    continue;
                }
                if (doubleColon)
                {
                    return false; // Remaining ::pseudo-element names are outside the static subset.
                }
                // Structural pseudo-classes become CssNthChild(A, B, FromEnd) constraints.
                // first-child is (0, 1) counted from the start and last-child is the same counted
                // from the end; only-child adds both.
                if (pseudoName == "first-child")
                {
                    (nthChild ??= new List<CssNthChild>()).Add(new CssNthChild(0, 1, FromEnd: false));
                }
                else if (pseudoName == "last-child")
                {
                    (nthChild ??= new List<CssNthChild>()).Add(new CssNthChild(0, 1, FromEnd: true));
                }
                else if (pseudoName == "only-child")
                {
                    (nthChild ??= new List<CssNthChild>()).Add(new CssNthChild(0, 1, FromEnd: false));
                    nthChild.Add(new CssNthChild(0, 1, FromEnd: true));
                }
                else if ((pseudoName == "nth-child" || pseudoName == "nth-last-child") && index < text.Length && text[index] == '(')
                {
                    // The argument ends at the first ')', and nth-last-child reuses the parsed
                    // expression with FromEnd set to true.
                    int closing = text.IndexOf(')', index);
                    if (closing < 0 || !TryParseNthChild(text[(index + 1)..closing], out CssNthChild expression))
                    {
                        return false;
                    }
                    (nthChild ??= new List<CssNthChild>()).Add(pseudoName == "nth-last-child" ? expression with { FromEnd = true } : expression);
                    index = closing + 1;
                }
                else
                {
                    // Any other pseudo-class, such as :hover, or nth-child without parentheses,
                    // makes the compound unsupported.
                    return false;
                }
                continue;
            }
            if (IsNameStartCharacter(character))
            {
                if (typeName is not null || universal || id is not null || classes is not null || attributes is not null || nthChild is not null)
                {
                    return false;
                }
                int nameStart = index;
                while (index < text.Length && IsNameCharacter(text[index]))
                {
                    index++;
                }
                typeName = text[nameStart..index];
                continue;
            }
            return false;
        }
        // Lists that were never created are replaced by empty lists, so consumers never see null
        // collections.
        compound = new CssCompoundSelector
        {
            TypeName = typeName,
            Id = id,
            Classes = classes ?? new List<string>(),
            Attributes = attributes ?? new List<CssAttributeSelector>(),
            NthChild = nthChild ?? new List<CssNthChild>(),
            Combinator = combinator,
            PseudoElement = pseudoElement
        };
        return true;
    }

    /// <summary>Parses "odd", "even", an integer, or "An+B" (either part optional, whitespace ignored).</summary>
    private static bool TryParseNthChild(string arg, out CssNthChild expr)
    {
        expr = default;
        // Lowercasing and removing spaces turns " 2N + 1 " into "2n+1" before matching.
        string trimmed = arg.Trim().ToLowerInvariant().Replace(" ", string.Empty);
        if (trimmed.Length == 0)
        {
            return false;
        }
        if (trimmed == "odd")
        {
            // odd is 2n+1 and even is 2n+0.
            expr = new CssNthChild(2, 1, false);
            return true;
        }
        if (trimmed == "even")
        {
            expr = new CssNthChild(2, 0, false);
            return true;
        }
        // With no 'n' the argument must be a plain signed integer, so "3" gives (0, 3).
        int nIndex = trimmed.IndexOf('n');
        if (nIndex < 0)
        {
            if (int.TryParse(trimmed, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int constant))
            {
                expr = new CssNthChild(0, constant, false);
                return true;
            }
            return false;
        }
        string aPart = trimmed[..nIndex];
        // int.MinValue marks "not a bare sign" so the digits are parsed next. For example, "-n+3"
        // gives A -1 and B 3, and "2n" gives A 2 and B 0.
        int aValue = aPart switch
        {
            "" or "+" => 1,
            "-" => -1,
            _ => int.MinValue
        };
        if (aValue == int.MinValue && !int.TryParse(aPart, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out aValue))
        {
            return false;
        }
        string bPart = trimmed[(nIndex + 1)..];
        int bValue = 0;
        // B may carry its own sign, for example "+1" or "-2", and defaults to 0 when absent.
        if (bPart.Length > 0 && !int.TryParse(bPart, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out bValue))
        {
            return false;
        }
        expr = new CssNthChild(aValue, bValue, false);
        return true;
    }

    /// <summary>Parses the inside of a "[...]" attribute selector: name, optional match operator, optional quoted value.</summary>
    private static bool TryParseAttribute(string inner, out CssAttributeSelector attribute)
    {
        attribute = default;
        inner = inner.Trim();
        if (inner.Length == 0)
        {
            return false;
        }
        var match = CssAttributeMatch.Exists;
        int operatorIndex = -1;
        int operatorLength = 0;
        // The scan stops at the first operator. A two-character operator such as "^=" is caught at
        // its first character before the '=' is seen, so "[lang|=en]" becomes a DashMatch.
        for (int index = 0; index < inner.Length; index++)
        {
            char ch = inner[index];
            if (ch == '=')
            {
                match = CssAttributeMatch.Equals;
                operatorIndex = index;
                operatorLength = 1;
                break;
            }
            if (index + 1 < inner.Length && inner[index + 1] == '=' && ch is '^' or '$' or '*' or '|' or '~')
            {
                match = ch switch
                {
                    '^' => CssAttributeMatch.Prefix,
                    '$' => CssAttributeMatch.Suffix,
                    '*' => CssAttributeMatch.Contains,
                    '~' => CssAttributeMatch.Includes,
                    _ => CssAttributeMatch.DashMatch
                };
                operatorIndex = index;
                operatorLength = 2;
                break;
            }
        }
        if (operatorIndex < 0)
        {
            // A bare name means a presence test. The name is lowercased and its value is empty.
            string presenceName = inner.ToLowerInvariant();
            if (!IsAttributeName(presenceName))
            {
                return false;
            }
            attribute = new CssAttributeSelector(presenceName, CssAttributeMatch.Exists, string.Empty);
            return true;
        }
        // Attribute names are lowercased but values keep their case.
        string parsedName = inner[..operatorIndex].Trim().ToLowerInvariant();
        if (!IsAttributeName(parsedName))
        {
            return false;
        }
        string value = inner[(operatorIndex + operatorLength)..].Trim();
        // Quotes are removed only when both ends use the same quote character; unquoted values are
        // taken as written.
        if (value.Length >= 2 && ((value[0] == '"' && value[^1] == '"') || (value[0] == '\'' && value[^1] == '\'')))
        {
            value = value[1..^1];
        }
        attribute = new CssAttributeSelector(parsedName, match, value);
        return true;
    }

    /// <summary>
    /// Requires a non-empty name that starts with a letter, '_' or non-ASCII character and then
    /// contains only name characters.
    /// </summary>
    private static bool IsAttributeName(string name)
    {
        if (name.Length == 0 || !IsNameStartCharacter(name[0]))
        {
            return false;
        }
        foreach (char ch in name)
        {
            if (!IsNameCharacter(ch))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Accepts ASCII letters, underscore and any character above 0x7F.
    /// </summary>
    private static bool IsNameStartCharacter(char character)
    {
        return char.IsAsciiLetter(character) || character == '_' || character > 0x7F;
    }

    /// <summary>
    /// Adds ASCII digits and hyphen to the start set.
    /// </summary>
    private static bool IsNameCharacter(char character)
    {
        return IsNameStartCharacter(character) || char.IsAsciiDigit(character) || character == '-';
    }

    /// <summary>
    /// Splits a body on top-level semicolons into lowercased property names, raw values and
    /// important flags. It keeps at most MaxDeclarationsPerRule entries and drops malformed parts
    /// instead of failing.
    /// </summary>
    private static IReadOnlyList<CssDeclaration> ParseDeclarations(string block, CssLimits limits)
    {
        var declarations = new List<CssDeclaration>();
        // Semicolons inside parentheses or quotes do not split, so a value like url("a;b") stays
        // whole.
        foreach (string part in SplitTopLevel(block, ';'))
        {
            if (declarations.Count >= limits.MaxDeclarationsPerRule)
            {
                break;
            }
            string trimmed = part.Trim();
            if (trimmed.Length == 0)
            {
                continue;
            }
            int colon = trimmed.IndexOf(':', StringComparison.Ordinal);
            if (colon <= 0)
            {
                continue;
            }
            string name = trimmed[..colon].Trim();
            string value = trimmed[(colon + 1)..].Trim();
            if (name.Length == 0 || value.Length == 0)
            {
                continue;
            }
            bool important = false;
            // The text after the last '!' is trimmed before comparing, so "red ! IMPORTANT" counts
            // as important and leaves the value "red".
            int bang = value.LastIndexOf('!');
            if (bang >= 0 && value[(bang + 1)..].Trim().Equals("important", StringComparison.OrdinalIgnoreCase))
            {
                important = true;
                value = value[..bang].TrimEnd();
                // A declaration made only of "!important" has no value and is dropped.
                if (value.Length == 0)
                {
                    continue;
                }
            }
            declarations.Add(new CssDeclaration(name.ToLowerInvariant(), value, important));
        }
        return declarations;
    }

    private static string StripComments(string css)
    {
        if (css.IndexOf("/*", StringComparison.Ordinal) < 0)
        {
            return css;
        }
        var builder = new StringBuilder(css.Length);
        int index = 0;
        char stringQuote = '\0';
        while (index < css.Length)
        {
            char character = css[index];
            if (stringQuote != '\0')
            {
                builder.Append(character);
                // Escaped characters are copied in pairs so an escaped quote does not end the
                // string.
                if (character == '\\' && index + 1 < css.Length)
                {
                    builder.Append(css[index + 1]);
                    index += 2;
                    continue;
                }
                if (character == stringQuote)
                {
                    stringQuote = '\0';
                }
                index++;
                continue;
            }
            if (character == '"' || character == '\'')
            {
                stringQuote = character;
                builder.Append(character);
                index++;
                continue;
            }
            if (character == '/' && index + 1 < css.Length && css[index + 1] == '*')
            {
                int end = css.IndexOf("*/", index + 2, StringComparison.Ordinal);
                // An unterminated comment drops all remaining text.
                if (end < 0)
                {
                    break;
                }
                builder.Append(' ');
                index = end + 2;
                continue;
            }
            builder.Append(character);
            index++;
        }
        return builder.ToString();
    }

    private static void SkipWhitespace(string text, ref int position)
    {
        while (position < text.Length && char.IsWhiteSpace(text[position]))
        {
            position++;
        }
    }

    /// <summary>
    /// Skips an unsupported at-rule. Statement forms end after the first ';' and block forms end
    /// after their matching brace. Without either, the rest of the text is consumed.
    /// </summary>
    private static void SkipAtRule(string text, ref int position)
    {
        int index = position;
        while (index < text.Length && text[index] != ';' && text[index] != '{')
        {
            index++;
        }
        if (index >= text.Length)
        {
            position = text.Length;
            return;
        }
        if (text[index] == ';')
        {
            position = index + 1;
            return;
        }
        int blockEnd = FindBlockEnd(text, index + 1);
        position = Math.Min(blockEnd + 1, text.Length);
    }

    /// <summary>
    /// Expects start to be just past an opening brace, which is why depth begins at 1. It returns
    /// the index of the matching '}', ignoring braces inside quotes, or the text length when there
    /// is no match.
    /// </summary>
    private static int FindBlockEnd(string text, int start)
    {
        int depth = 1;
        char stringQuote = '\0';
        for (int index = start; index < text.Length; index++)
        {
            char character = text[index];
            if (stringQuote != '\0')
            {
                // Inside a string a backslash skips the next character, so an escaped quote cannot
                // close it.
                if (character == '\\')
                {
                    index++;
                    continue;
                }
                if (character == stringQuote)
                {
                    stringQuote = '\0';
                }
                continue;
            }
            switch (character)
            {
                case '"' or '\'':
                    stringQuote = character;
                    break;
                case '{':
                    depth++;
                    break;
                case '}':
                    depth--;
                    if (depth == 0)
                    {
                        return index;
                    }
                    break;
            }
        }
        return text.Length;
    }

    /// <summary>
    /// Splits on the separator only outside quotes and parentheses. Brackets are not tracked, and
    /// an unmatched ')' is ignored rather than driving the depth negative.
    /// </summary>
    private static List<string> SplitTopLevel(string text, char separator)
    {
        var parts = new List<string>();
        int start = 0;
        char stringQuote = '\0';
        int parenthesisDepth = 0;
        for (int index = 0; index < text.Length; index++)
        {
            char character = text[index];
            if (stringQuote != '\0')
            {
                if (character == '\\')
                {
                    index++;
                    continue;
                }
                if (character == stringQuote)
                {
                    stringQuote = '\0';
                }
                continue;
            }
            switch (character)
            {
                case '"' or '\'':
                    stringQuote = character;
                    continue;
                case '(':
                    parenthesisDepth++;
                    continue;
                case ')':
                    if (parenthesisDepth > 0)
                    {
                        parenthesisDepth--;
                    }
                    continue;
            }
            if (character == separator && parenthesisDepth == 0)
            {
                parts.Add(text[start..index]);
                start = index + 1;
            }
        }
        // The final part is always added, so the result has at least one entry, possibly empty;
        // callers trim and skip empty parts.
        parts.Add(text[start..]);
        return parts;
    }
}
