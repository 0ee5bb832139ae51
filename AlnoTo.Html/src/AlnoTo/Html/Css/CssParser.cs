/*
 * Turns CSS text into a CssStylesheet by walking the comment-free text with one index. At-rules go
 * to dedicated handlers: keyframes, bare @supports blocks, and @media blocks evaluated against the
 * media type and viewport width. Style rules have their selector lists split on top-level commas,
 * tokenized into compound selectors and validated, while their bodies are split on top-level
 * semicolons into declarations. FindBlockEnd and SplitTopLevel skip over quoted text, so braces,
 * commas and semicolons inside strings never end a block or a piece. Rules inside bare @supports
 * blocks, and @supports blocks nested in a rule body, are kept in a separate deferred list with
 * their own order counter. The class holds no state; everything lives in locals of each call.
 */
using System.Globalization;
using System.Text;
using Entities;

namespace AlnoTo.Html.Css;

/// <summary>
/// A deliberately small CSS parser. It strips comments that would
/// otherwise hide declarations from the scanner, reads style rules,
/// records selectors it does not support, and stops when the
/// configured limits are exhausted.
/// </summary>
public static class CssParser
{
    public static CssStylesheet Parse(
        string css,
        CssLimits limits,
        string? mediaType = null,
        double? viewportWidthPx = null)
    {
        ArgumentNullException.ThrowIfNull(css, nameof(css));
        ArgumentNullException.ThrowIfNull(limits, nameof(limits));

        // Truncation happens before comment removal, so a comment cut open by the limit makes
        // RemoveComments drop everything from its start. All later offsets refer to this cleaned
        // string, not to the caller's input.
        var source = RemoveComments(css.Length > limits.MaxCharacters ? css[..limits.MaxCharacters] : css);
        var rules = new List<CssRule>();
        var unsupportedSelectors = new List<string>();
        var unsupportedAtRules = new List<string>();
        // Keys are compared ordinally, so keyframes names are case-sensitive, and a later block
        // with the same name replaces an earlier one.
        var keyframes = new Dictionary<string, CssKeyframesRule>(StringComparer.Ordinal);
        // Holds rules from bare @supports blocks and from @supports blocks nested inside a rule
        // body. They are numbered by deferredRuleOrder, so their order values run independently of
        // ruleOrder.
        var deferredMatchingRules = new List<CssRule>();
        var index = 0;
        var ruleOrder = 0;
        var deferredRuleOrder = 0;
        // Stacks of the closing-brace positions of the @media and @supports blocks the scanner is
        // currently inside; the last entry is the innermost block.
        var mediaDepth = new List<int>();
        var supportsDepth = new List<int>();

        // Parsing ends as soon as either rule list reaches MaxRules, even if input remains.
        while (index < source.Length && rules.Count < limits.MaxRules && deferredMatchingRules.Count < limits.MaxRules)
        {
            SkipWhitespace(source, ref index);
            // When the scanner reaches the recorded closing brace of the innermost @media block,
            // that frame is popped and the brace stepped over. The while loop handles several
            // blocks closing in a row, as in '} }'. An unclosed block was recorded as
            // source.Length, so its frame pops at end of input.
            while (mediaDepth.Count > 0 && index >= mediaDepth[^1])
            {
                mediaDepth.RemoveAt(mediaDepth.Count - 1);
                index = Math.Min(index + 1, source.Length);
                SkipWhitespace(source, ref index);
            }

            // Only one @supports frame is closed per pass; the continue reruns the whitespace and
            // @media checks before anything else is read.
            if (supportsDepth.Count > 0 && index >= supportsDepth[^1])
            {
                supportsDepth.RemoveAt(supportsDepth.Count - 1);
                index = Math.Min(index + 1, source.Length);
                SkipWhitespace(source, ref index);
                continue;
            }

            // Popping frames can step past the last character.
            if (index >= source.Length)
            {
                break;
            }

            // The at-rule handlers are tried in a fixed order, and each one that returns true has
            // already moved index. Anything left over falls to SkipAtRule, including @supports
            // with a condition and every @media when mediaType is null.
            if (source[index] == '@')
            {
                if (TryParseKeyframes(source, ref index, limits, out var definition))
                {
                    // definition is set whenever TryParseKeyframes returns true.
                    keyframes[definition!.Name] = definition;
                    continue;
                }

                if (TryEnterSupportsRule(source, ref index, supportsDepth))
                {
                    continue;
                }

                if (mediaType is not null &&
                    TryEnterMediaRule(source, ref index, mediaType, viewportWidthPx, unsupportedAtRules, mediaDepth))
                {
                    continue;
                }

                SkipAtRule(source, ref index);
                continue;
            }

            var selectorStart = index;
            // With no opening brace left, the trailing text cannot form a rule and is discarded.
            var openBrace = source.IndexOf('{', index);
            if (openBrace < 0)
            {
                break;
            }

            var selectorText = source[selectorStart..openBrace];
            index = openBrace + 1;
            // For an unclosed block FindBlockEnd returns source.Length, so the body runs to the
            // end of input and the loop then ends.
            var closeBrace = FindBlockEnd(source, index);
            var body = source[index..closeBrace];
            index = Math.Min(closeBrace + 1, source.Length);

            // This must run before ParseDeclarations because it rewrites body, cutting out each
            // bare @supports block so its contents are not read as plain declarations.
            var nestedDeclarations = ExtractDeclarationNestedMatchingRules(ref body, limits);
            var declarations = ParseDeclarations(body, limits);
            // A rule with nothing usable is dropped before its selectors are examined, so its
            // selectors are not reported as unsupported either.
            if (declarations.Count == 0 && nestedDeclarations.Count == 0)
            {
                continue;
            }

            // Inside a bare @supports block, only the rule's own declarations are kept, and they
            // go to the deferred list. nestedDeclarations is used only on the unconditional path.
            var conditionalRule = supportsDepth.Count > 0;
            // Each comma-separated selector becomes its own rule, sharing the same declaration
            // list and taking the next order value. On an empty list, 'a, b { color: red }' yields
            // two rules with orders 0 and 1.
            foreach (var selectorTextPart in SplitTopLevel(selectorText, ','))
            {
                // The caps are checked per selector, so a long selector list can stop part-way;
                // the outer loop condition then ends parsing.
                if (rules.Count >= limits.MaxRules)
                {
                    break;
                }

                if (deferredMatchingRules.Count >= limits.MaxRules)
                {
                    break;
                }

                var selectorPart = selectorTextPart.Trim();
                if (selectorPart.Length == 0)
                {
                    continue;
                }

                if (TryParseSelector(selectorPart, limits, out var selector))
                {
                    if (conditionalRule)
                    {
                        if (declarations.Count > 0)
                        {
                            deferredMatchingRules.Add(new CssRule(selector!, declarations, deferredRuleOrder++));
                        }
                    }
                    else
                    {
                        if (declarations.Count > 0)
                        {
                            rules.Add(new CssRule(selector!, declarations, ruleOrder++));
                        }

                        // Each nested @supports declaration list becomes a deferred rule for this
                        // selector, so 'a, b' with two nested blocks adds four deferred rules.
                        foreach (var nestedDeclaration in nestedDeclarations)
                        {
                            if (deferredMatchingRules.Count >= limits.MaxRules)
                            {
                                break;
                            }

                            deferredMatchingRules.Add(new CssRule(selector!, nestedDeclaration, deferredRuleOrder++));
                        }
                    }
                }
                else
                {
                    // Only the trimmed selector text is recorded; no rule is created for it.
                    unsupportedSelectors.Add(selectorPart);
                }
            }
        }

        return rules.Count == 0 && unsupportedSelectors.Count == 0 &&
               unsupportedAtRules.Count == 0 && keyframes.Count == 0 &&
               deferredMatchingRules.Count == 0
            ? CssStylesheet.Empty : new CssStylesheet(
                rules, unsupportedSelectors, unsupportedAtRules, keyframes, deferredMatchingRules);
    }

    private static bool TryEnterSupportsRule(string source, ref int index, List<int> supportsDepth)
    {
        if (string.Compare(source, index, "@supports", 0, 9,
                StringComparison.OrdinalIgnoreCase) != 0)
        {
            return false;
        }

        var brace = source.IndexOf('{', index);
        if (brace < 0)
        {
            return false;
        }

        var condition = source[(index + 9)..brace];
        if (condition.Length > 0 && !condition.All(char.IsWhiteSpace))
        {
            return false;
        }

        var blockEnd = FindBlockEnd(source, brace + 1);
        index = brace + 1;
        supportsDepth.Add(blockEnd);
        return true;
    }

    private static List<IReadOnlyList<CssDeclaration>> ExtractDeclarationNestedMatchingRules(ref string body, CssLimits limits)
    {
        List<IReadOnlyList<CssDeclaration>>? nested = null;
        var index = 0;

        while (true)
        {
            var start = body.IndexOf("@supports", index, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                break;
            }

            var headerStart = start + "@supports".Length;
            var brace = body.IndexOf('{', headerStart);
            if (brace < 0)
            {
                break;
            }

            if (body[headerStart..brace].Length > 0 &&
                !body[headerStart..brace].All(char.IsWhiteSpace))
            {
                // A @supports with a condition stays in the body, and the search resumes just
                // after its keyword.
                index = headerStart;
                continue;
            }

            var blockEnd = FindBlockEnd(body, brace + 1);
            // Math.Min covers the unclosed case, where FindBlockEnd returns body.Length.
            var declarations = ParseDeclarations(
                body[(brace + 1)..Math.Min(blockEnd, body.Length)], limits);
            if (declarations.Count > 0)
            {
                (nested ??= []).Add(declarations);
            }

            var removeEnd = Math.Min(blockEnd + 1, body.Length);
            body = string.Concat(body.AsSpan(0, start), body.AsSpan(removeEnd));
            // The search restarts at the cut point because the text after it has shifted left.
            index = start;
        }

        return nested ?? [];
    }

    private static bool TryParseKeyframes(
        string source, ref int index, CssLimits limits,
        out CssKeyframesRule? keyframes)
    {
        keyframes = null;
        var start = index;
        var prefix = new[] { "@keyframes", "@-webkit-keyframes", "@-moz-keyframes", "@-o-keyframes" }
            .FirstOrDefault(value =>
                string.Compare(source, start, value, 0, value.Length,
                    StringComparison.OrdinalIgnoreCase) == 0 &&
                start + value.Length < source.Length &&
                (char.IsWhiteSpace(source[start + value.Length]) ||
                 source[start + value.Length] is '"' or '\''));
        if (prefix is null)
        {
            return false;
        }

        var brace = source.IndexOf('{', index + prefix.Length);
        if (brace < 0)
        {
            return false;
        }

        var name = source[(index + prefix.Length)..brace].Trim()
            .Trim('"', '\'').Trim();
        if (name.Length == 0 || name.Any(char.IsWhiteSpace))
        {
            return false;
        }

        var blockEnd = FindBlockEnd(source, brace + 1);
        var body = source[(brace + 1)..Math.Min(blockEnd, source.Length)];
        // index only moves past the block once the name checks have passed.
        index = Math.Min(blockEnd + 1, source.Length);
        keyframes = new CssKeyframesRule(name, KeyframeReader.ParseKeyframes(body,
            value => ParseDeclarations(value, limits)));
        return true;
    }

    private static bool TryEnterMediaRule(
        string source,
        ref int index,
        string mediaType,
        double? viewportWidthPx,
        List<string> unsupportedAtRules,
        List<int> mediaDepth)
    {
        if (string.Compare(source, index, "@media", 0, 6, StringComparison.OrdinalIgnoreCase) != 0)
        {
            return false;
        }

        var brace = source.IndexOf('{', index);
        if (brace < 0)
        {
            return false;
        }

        // The query is everything between the keyword and the first '{', trimmed, passed to
        // Evaluate unchanged.
        var query = source[(index + 6)..brace].Trim();
        var blockEnd = FindBlockEnd(source, brace + 1);

        switch (CssMediaQuery.Evaluate(query, mediaType, viewportWidthPx))
        {
            case CssMediaResult.Matches:
                index = brace + 1;
                mediaDepth.Add(blockEnd);
                return true;

            case CssMediaResult.Unsupported:
                // Only unsupported queries are recorded; a query that simply does not match is
                // skipped without a record.
                unsupportedAtRules.Add(query);
                break;
        }

        index = Math.Min(blockEnd + 1, source.Length);
        return true;
    }

    /// <summary>
    /// Parses a bare declaration list with no selector or braces. It is truncated to MaxCharacters,
    /// stripped of comments and split on top-level semicolons under the MaxDeclarationsPerRule cap.
    /// </summary>
    public static IReadOnlyList<CssDeclaration> ParseInlineDeclarations(string declarations, CssLimits limits)
    {
        ArgumentNullException.ThrowIfNull(declarations, nameof(declarations));
        ArgumentNullException.ThrowIfNull(limits, nameof(limits));
        var source = RemoveComments(declarations.Length > limits.MaxCharacters
            ? declarations[..limits.MaxCharacters] : declarations);
        return ParseDeclarations(source, limits);
    }

    /// <summary>
    /// Parses a comma-separated CSS selector list (the same syntax as a
    /// stylesheet rule, without the declaration block). The rule cap is
    /// shared with the stylesheet.
    /// </summary>
    public static bool TryParseSelectorList(string selectorListText, CssLimits limits, out IReadOnlyList<CssSelector> selectors)
    {
        // Unlike Parse, this does not remove comments. One invalid selector fails the whole list
        // and leaves selectors empty.
        ArgumentNullException.ThrowIfNull(selectorListText, nameof(selectorListText));
        ArgumentNullException.ThrowIfNull(limits, nameof(limits));

        var source = selectorListText.Length > limits.MaxCharacters
            ? selectorListText[..limits.MaxCharacters] : selectorListText;
        var result = new List<CssSelector>();
        // selectors is bound to the list being filled, so on success the caller receives its final
        // contents.
        selectors = result;
        foreach (var part in SplitTopLevel(source, ','))
        {
            var text = part.Trim();
            if (text.Length == 0)
            {
                continue;
            }

            if (!TryParseSelector(text, limits, out var selector))
            {
                selectors = Array.Empty<CssSelector>();
                return false;
            }

            result.Add(selector!);
            // At most MaxRules selectors are kept; the rest are neither parsed nor checked.
            if (result.Count >= limits.MaxRules)
            {
                break;
            }
        }

        // Blank input, or input made only of empty pieces, yields false with an empty list.
        return result.Count > 0;
    }

    /// <summary>
    /// Builds a selector from the compound tokens in source order, each carrying the combinator
    /// that links it to the one before. It fails when tokenizing fails, when any compound fails, or
    /// when there are more than MaxSelectorParts compounds, since the count is checked before each
    /// addition.
    /// </summary>
    private static bool TryParseSelector(string text, CssLimits limits, out CssSelector? selector)
    {
        selector = null;
        if (!TokenizeSelector(text, out var parts))
        {
            return false;
        }

        var compounds = new List<CssCompoundSelector>();
        foreach (var part in parts)
        {
            if (compounds.Count >= limits.MaxSelectorParts || !TryParseCompound(part.Text, part.Combinator, out var compound))
            {
                return false;
            }

            compounds.Add(compound!);
        }

        if (compounds.Count == 0)
        {
            return false;
        }

        // ::before and ::after may appear only in the last compound, so 'p::before span' is
        // rejected.
        for (var index = 0; index < compounds.Count - 1; index++)
        {
            if (compounds[index].PseudoElement != CssPseudoElement.None)
            {
                return false;
            }
        }

        selector = new CssSelector(compounds);
        return true;
    }

    /// <summary>
    /// Splits a selector into compound texts, each paired with the combinator before it. The first
    /// gets None, whitespace gives Descendant, and '+', '&gt;' or '~' replace that with their
    /// explicit kind. Text inside parentheses or brackets is copied verbatim, including whitespace
    /// and combinator characters. 'ul &gt; li a' yields (None, ul), (Child, li) and (Descendant,
    /// a).
    /// </summary>
    private static bool TokenizeSelector(string text, out List<(CssCombinator Combinator, string Text)> tokens)
    {
        tokens = [];
        var current = new StringBuilder();
        var pendingCombinator = CssCombinator.None;
        var hasExplicitCombinator = false;
        var nesting = 0;

        for (var index = 0; index < text.Length; index++)
        {
            var ch = text[index];
            if (ch is '(' or '[')
            {
                nesting++;
                current.Append(ch);
                continue;
            }

            if (ch is ')' or ']')
            {
                // A closing parenthesis or bracket with nothing open makes the selector invalid.
                if (nesting == 0)
                {
                    return false;
                }

                nesting--;
                current.Append(ch);
                continue;
            }

            if (nesting > 0)
            {
                current.Append(ch);
                continue;
            }

            if (char.IsWhiteSpace(ch))
            {
                if (current.Length > 0)
                {
                    Flush();
                }

                continue;
            }

            if (ch is '+' or '>' or '~')
            {
                if (current.Length > 0)
                {
                    Flush();
                }
                else if (tokens.Count == 0 || hasExplicitCombinator)
                {
                    // A combinator with no compound before it, or directly after another explicit
                    // combinator as in 'a > > b', is rejected.
                    return false;
                }

                pendingCombinator = ch switch
                {
                    '+' => CssCombinator.AdjacentSibling,
                    '>' => CssCombinator.Child,
                    _ => CssCombinator.GeneralSibling
                };
                hasExplicitCombinator = true;
                continue;
            }

            current.Append(ch);
        }

        // Unclosed parentheses or brackets make the selector invalid.
        if (nesting != 0)
        {
            return false;
        }

        if (current.Length > 0)
        {
            Flush();
        }
        else if (hasExplicitCombinator)
        {
            // A trailing explicit combinator, as in 'a >', has no compound to link to.
            return false;
        }

        return tokens.Count > 0;

        // After each flush, the link to the next compound defaults to Descendant until an explicit
        // combinator overrides it.
        void Flush()
        {
            tokens.Add((pendingCombinator, current.ToString()));
            current.Clear();
            pendingCombinator = CssCombinator.Descendant;
            hasExplicitCombinator = false;
        }
    }

    /// <summary>
    /// Reads one compound, such as 'div#main.a.b[href]:first-child', from left to right. A type
    /// name or '*' must come first and only once, and at most one id is allowed. Classes, attribute
    /// tests and child-position tests may repeat. The only pseudo-classes taken are first-, last-
    /// and only-child, plus nth-child and nth-last-child with an argument. Any other character,
    /// such as a digit or hyphen starting a name, returns false.
    /// </summary>
    private static bool TryParseCompound(string text, CssCombinator combinator, out CssCompoundSelector? compound)
    {
        compound = null;
        string? typeName = null;
        string? id = null;
        List<string>? classes = null;
        List<CssAttributeSelector>? attributes = null;
        List<CssNthChild>? nthChildren = null;
        var pseudoElement = CssPseudoElement.None;
        var sawUniversal = false;
        var index = 0;
        while (index < text.Length)
        {
            var ch = text[index];
            if (ch == '*')
            {
                if (typeName is not null || sawUniversal)
                {
                    return false;
                }

                sawUniversal = true;
                index++;
                continue;
            }

            // At a namespace separator, whatever came before it is discarded, and the name or '*'
            // after it becomes the type test. So 'svg|rect' yields type 'rect', while '*|*' stays
            // universal. The separator must precede any id, class, attribute or position test.
            if (ch == '|')
            {
                if (id is not null || classes is not null || attributes is not null || nthChildren is not null)
                {
                    return false;
                }

                typeName = null;
                sawUniversal = false;
                index++;
                if (index < text.Length && text[index] == '*')
                {
                    sawUniversal = true;
                    index++;
                }
                else if (index < text.Length && IsNameStart(text[index]))
                {
                    var namespaceStart = index;
                    while (index < text.Length && IsNamePart(text[index]))
                    {
                        index++;
                    }

                    typeName = text[namespaceStart..index];
                }
                else
                {
                    return false;
                }

                continue;
            }

            if (ch is '#' or '.')
            {
                index++;
                var start = index;
                while (index < text.Length && IsNamePart(text[index]))
                {
                    index++;
                }

                if (index == start)
                {
                    return false;
                }

                var value = text[start..index];
                if (ch == '.')
                {
                    (classes ??= []).Add(value);
                }
                else
                {
                    if (id is not null)
                    {
                        return false;
                    }

                    id = value;
                }

                continue;
            }

            if (ch == '[')
            {
                // The attribute text is everything between '[' and the next ']'.
                var end = text.IndexOf(']', index);
                if (end < 0 || !TryParseAttribute(text[(index + 1)..end], out var attribute))
                {
                    return false;
                }

                (attributes ??= []).Add(attribute!);
                index = end + 1;
                continue;
            }

            if (ch == ':')
            {
                index++;
                // A second colon marks a pseudo-element.
                var isElement = index < text.Length && text[index] == ':';
                if (isElement)
                {
                    index++;
                }

                var start = index;
                while (index < text.Length && IsNamePart(text[index]))
                {
                    index++;
                }

                var name = text[start..index].ToLowerInvariant();
                // before and after are accepted after one or two colons, but only once and only as
                // the last thing in the compound. Since index then equals text.Length, the
                // continue ends the loop.
                if (name is "before" or "after")
                {
                    if (pseudoElement != CssPseudoElement.None || index != text.Length)
                    {
                        return false;
                    }

                    pseudoElement = name == "before" ? CssPseudoElement.Before : CssPseudoElement.After;
                    continue;
                }

                // Every other name written with '::' is rejected.
                if (isElement)
                {
                    return false;
                }

                // Position tests are stored as (coefficient of n, offset, from-end), matching the
                // order TryParseNthChild builds them. first-child is (0, 1) from the start,
                // last-child is (0, 1) from the end, and only-child adds both.
                if (name == "first-child")
                {
                    (nthChildren ??= []).Add(new CssNthChild(0, 1, false));
                }
                else if (name == "last-child")
                {
                    (nthChildren ??= []).Add(new CssNthChild(0, 1, true));
                }
                else if (name == "only-child")
                {
                    (nthChildren ??= []).Add(new CssNthChild(0, 1, false));
                    nthChildren.Add(new CssNthChild(0, 1, true));
                }
                else if (name is "nth-child" or "nth-last-child" &&
                         index < text.Length && text[index] == '(')
                {
                    // The '(' must follow the name directly, and the argument ends at the first
                    // ')' after it.
                    var close = text.IndexOf(')', index);
                    if (close < 0 || !TryParseNthChild(
                            text[(index + 1)..close], out var nth))
                    {
                        return false;
                    }

                    (nthChildren ??= []).Add(
                        name == "nth-child" ? nth : nth with { FromEnd = true });
                    index = close + 1;
                }
                else
                {
                    return false;
                }

                continue;
            }

            if (IsNameStart(ch))
            {
                // A bare name is accepted only as the first component, so '[a]div' and '*div' are
                // rejected.
                if (typeName is not null || sawUniversal || id is not null ||
                    classes is not null || attributes is not null || nthChildren is not null)
                {
                    return false;
                }

                var start = index;
                while (index < text.Length && IsNamePart(text[index]))
                {
                    index++;
                }

                typeName = text[start..index];
                continue;
            }

            return false;
        }

        // Absent parts become empty lists, never null.
        compound = new CssCompoundSelector
        {
            TypeName = typeName,
            Id = id,
            Classes = classes ?? [],
            Attributes = attributes ?? [],
            NthChild = nthChildren ?? [],
            Combinator = combinator,
            PseudoElement = pseudoElement
        };
        return true;
    }

    /// <summary>
    /// Parses an nth-child argument into a coefficient and an offset after lower-casing it and
    /// removing spaces. 'odd' is (2, 1), 'even' is (2, 0) and a plain integer such as '3' is (0,
    /// 3). Otherwise the text before 'n' gives the coefficient ('' or '+' is 1, '-' is -1) and the
    /// text after it the signed offset, defaulting to 0. So '-n+3' gives (-1, 3) and '2n+1' gives
    /// (2, 1). Non-numeric or out-of-range parts return false.
    /// </summary>
    private static bool TryParseNthChild(string text, out CssNthChild nth)
    {
        nth = default;
        var value = text.Trim().ToLowerInvariant().Replace(" ", string.Empty);
        if (value.Length == 0)
        {
            return false;
        }

        switch (value)
        {
            case "odd":
                nth = new CssNthChild(2, 1, false);
                return true;

            case "even":
                nth = new CssNthChild(2, 0, false);
                return true;
        }

        var n = value.IndexOf('n');
        if (n < 0)
        {
            if (!int.TryParse(value, NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture, out var onlyB))
            {
                return false;
            }

            nth = new CssNthChild(0, onlyB, false);
            return true;
        }

        var aText = value[..n];
        // int.MinValue marks text that is not one of the shorthand forms, sending it to
        // int.TryParse.
        var a = aText switch
        {
            "" or "+" => 1,
            "-" => -1,
            _ => int.MinValue
        };
        if (a == int.MinValue && !int.TryParse(aText, NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out a))
        {
            return false;
        }

        var bText = value[(n + 1)..];
        var b = 0;
        if (bText.Length > 0 && !int.TryParse(bText, NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out b))
        {
            return false;
        }

        nth = new CssNthChild(a, b, false);
        return true;
    }

    /// <summary>
    /// Splits the inside of '[...]' at the first '=' or two-character operator ('~=', '*=', '^=',
    /// '$=', '|=') into a lower-cased name, a match kind and a value. With no operator, the whole
    /// text must be a name and the test is Exists with an empty value. The value is trimmed and
    /// loses one pair of matching surrounding quotes but keeps its case, so "HREF^='Http'" gives
    /// (href, Prefix, Http).
    /// </summary>
    private static bool TryParseAttribute(string text, out CssAttributeSelector attribute)
    {
        attribute = default;
        text = text.Trim();
        if (text.Length == 0)
        {
            return false;
        }

        var operatorStart = -1;
        var operatorLength = 0;
        var match = CssAttributeMatch.Exists;
        for (var index = 0; index < text.Length; index++)
        {
            var ch = text[index];
            // A plain '=' is checked first at each position; a two-character operator is
            // recognised at its first character, before the loop reaches its '='.
            if (ch == '=')
            {
                match = CssAttributeMatch.Equals;
                operatorStart = index;
                operatorLength = 1;
                break;
            }

            if (index + 1 < text.Length && text[index + 1] == '=' &&
                ch is '~' or '*' or '^' or '$' or '|')
            {
                match = ch switch
                {
                    '~' => CssAttributeMatch.Includes,
                    '*' => CssAttributeMatch.Contains,
                    '^' => CssAttributeMatch.Prefix,
                    '$' => CssAttributeMatch.Suffix,
                    _ => CssAttributeMatch.DashMatch
                };
                operatorStart = index;
                operatorLength = 2;
                break;
            }
        }

        if (operatorStart < 0)
        {
            var name = text.ToLowerInvariant();
            if (!IsName(name))
            {
                return false;
            }

            attribute = new CssAttributeSelector(name, CssAttributeMatch.Exists, string.Empty);
            return true;
        }

        var nameText = text[..operatorStart].Trim().ToLowerInvariant();
        if (!IsName(nameText))
        {
            return false;
        }

        var value = text[(operatorStart + operatorLength)..].Trim();
        if (value.Length >= 2 &&
            ((value[0] == '"' && value[^1] == '"') || (value[0] == '\'' && value[^1] == '\'')))
        {
            value = value[1..^1];
        }

        attribute = new CssAttributeSelector(nameText, match, value);
        return true;
    }

    /// <summary>
    /// A name must start with a letter, underscore or non-ASCII character and continue with those,
    /// digits or hyphens; empty text fails.
    /// </summary>
    private static bool IsName(string value)
    {
        if (value.Length == 0 || !IsNameStart(value[0]))
        {
            return false;
        }

        foreach (var ch in value)
        {
            if (!IsNamePart(ch))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Any character above 127 counts as a name character, so non-ASCII identifiers are accepted.
    /// </summary>
    private static bool IsNameStart(char ch) => char.IsAsciiLetter(ch) || ch == '_' || ch > 127;

    private static bool IsNamePart(char ch) => IsNameStart(ch) || char.IsAsciiDigit(ch) || ch == '-';

    /// <summary>
    /// Splits on semicolons outside quotes and parentheses and keeps each 'name: value' pair in
    /// order, duplicates included. Names are lower-cased and values kept as written. Entries with
    /// no colon, a leading colon, or an empty name or value are skipped, and at most
    /// MaxDeclarationsPerRule are kept. 'Color: Red !IMPORTANT' gives (color, Red, important).
    /// </summary>
    private static IReadOnlyList<CssDeclaration> ParseDeclarations(string text, CssLimits limits)
    {
        var result = new List<CssDeclaration>();
        foreach (var declarationText in SplitTopLevel(text, ';'))
        {
            if (result.Count >= limits.MaxDeclarationsPerRule)
            {
                break;
            }

            var declaration = declarationText.Trim();
            if (declaration.Length == 0)
            {
                continue;
            }

            // The split happens at the first colon, so the value may contain further colons.
            var colon = declaration.IndexOf(':', StringComparison.Ordinal);
            if (colon <= 0)
            {
                continue;
            }

            var name = declaration[..colon].Trim();
            var value = declaration[(colon + 1)..].Trim();

            if (name.Length == 0 || value.Length == 0)
            {
                continue;
            }

            var important = false;
            // Only the last '!' is considered, and it counts only when nothing but 'important'
            // (any case, surrounding whitespace allowed) follows it. A value that is empty once
            // the marker is removed is dropped.
            var markerIndex = value.LastIndexOf('!');
            if (markerIndex >= 0 &&
                value[(markerIndex + 1)..].Trim().Equals("important", StringComparison.OrdinalIgnoreCase))
            {
                important = true;
                value = value[..markerIndex].TrimEnd();
                if (value.Length == 0)
                {
                    continue;
                }
            }

            result.Add(new CssDeclaration(name.ToLowerInvariant(), value, important));
        }

        return result;
    }

    private static string RemoveComments(string source)
    {
        if (source.IndexOf("/*", StringComparison.Ordinal) < 0)
        {
            return source;
        }

        var result = new StringBuilder(source.Length);
        var index = 0;
        var quote = '\0';
        while (index < source.Length)
        {
            var ch = source[index];
            if (quote != '\0')
            {
                result.Append(ch);
                // The escaped character is copied along with the backslash, so an escaped quote
                // does not end the string.
                if (ch == '\\' && index + 1 < source.Length)
                {
                    result.Append(source[index + 1]);
                    index += 2;
                    continue;
                }

                if (ch == quote)
                {
                    quote = '\0';
                }

                index++;
                continue;
            }

            if (ch is '"' or '\'')
            {
                quote = ch;
                result.Append(ch);
                index++;
                continue;
            }

            if (ch == '/' && index + 1 < source.Length && source[index + 1] == '*')
            {
                var end = source.IndexOf("*/", index + 2, StringComparison.Ordinal);
                if (end < 0)
                {
                    break;
                }

                result.Append(' ');
                index = end + 2;
                continue;
            }

            result.Append(ch);
            index++;
        }

        return result.ToString();
    }

    private static void SkipWhitespace(string source, ref int index)
    {
        while (index < source.Length && char.IsWhiteSpace(source[index]))
        {
            index++;
        }
    }

    private static void SkipAtRule(string source, ref int index)
    {
        var start = index;
        while (start < source.Length && source[start] != ';' && source[start] != '{')
        {
            start++;
        }

        if (start >= source.Length)
        {
            index = source.Length;
            return;
        }

        if (source[start] == ';')
        {
            index = start + 1;
            return;
        }

        var end = FindBlockEnd(source, start + 1);
        index = Math.Min(end + 1, source.Length);
    }

    /// <summary>
    /// Given the position just after an opening brace, returns the index of its matching '}',
    /// counting nested braces and ignoring braces inside quoted strings, including backslash
    /// escapes. Depth starts at 1 for the brace already consumed. For 'a{b}c}' starting at 0, the
    /// inner pair raises and lowers the depth and 5 is returned. If the block never closes,
    /// source.Length is returned.
    /// </summary>
    private static int FindBlockEnd(string source, int index)
    {
        var depth = 1;
        var quote = '\0';
        for (var cursor = index; cursor < source.Length; cursor++)
        {
            var ch = source[cursor];
            if (quote != 0)
            {
                if (ch == '\\')
                {
                    cursor++;
                }
                else if (ch == quote)
                {
                    quote = '\0';
                }

                continue;
            }

            switch (ch)
            {
                case '"' or '\'':
                    quote = ch;
                    break;
                case '{':
                    depth++;
                    break;
                case '}':
                    depth--;
                    if (depth == 0)
                    {
                        return cursor;
                    }

                    break;
            }
        }

        return source.Length;
    }

    /// <summary>
    /// Splits on separator only outside quotes and parentheses; square brackets are not tracked. An
    /// unmatched ')' is ignored rather than driving the count negative. Empty pieces are kept and
    /// at least one piece is always returned: 'a;;b' gives 'a', '' and 'b', and '' gives one empty
    /// string, which callers trim and skip.
    /// </summary>
    private static List<string> SplitTopLevel(string text, char separator)
    {
        var result = new List<string>();
        var start = 0;
        var quote = '\0';
        var function = 0;
        for (var index = 0; index < text.Length; index++)
        {
            var ch = text[index];
            if (quote != 0)
            {
                // A backslash inside quotes skips the next character, so an escaped quote does not
                // close the string.
                if (ch == '\\')
                {
                    index++;
                }
                else if (ch == quote)
                {
                    quote = '\0';
                }

                continue;
            }

            switch (ch)
            {
                case '"' or '\'':
                    quote = ch;
                    continue;
                case '(':
                    function++;
                    continue;
                case ')':
                    if (function > 0)
                    {
                        function--;
                    }

                    continue;
            }

            if (ch == separator && function == 0)
            {
                result.Add(text[start..index]);
                start = index + 1;
            }
        }

        result.Add(text[start..]);
        return result;
    }
}
