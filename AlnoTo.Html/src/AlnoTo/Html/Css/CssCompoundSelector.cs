using System.Collections.Generic;

namespace AlnoTo.Html.Css;

/// <summary>
/// One step in a combinator chain — for example the <c>p.x:first-child</c>
/// in <c>body &gt; p.x:first-child::first-line</c>. All filters within the
/// step are AND-combined: every one must hold. The combinator carried by
/// the step describes how this step relates to the PREVIOUS one in the
/// chain.
/// </summary>
public sealed class CssCompoundSelector
{
    /// <summary>
    /// Optional element type filter (<c>p</c>, <c>div</c>, …). Matched
    /// case-sensitively against <see cref="ICssElement.LocalName"/> —
    /// XHTML mandates lower-case element names so authored selectors
    /// that match the document's authoring tradition are also case-exact.
    /// </summary>
    public string? TypeName { get; init; }

    /// <summary>Optional id filter, compared case-sensitively against <see cref="ICssElement.Id"/>.</summary>
    public string? Id { get; init; }

    /// <summary>
    /// Class filters. Every entry must appear in the element's
    /// <see cref="ICssElement.Classes"/> list. Empty when no class filter
    /// applies.
    /// </summary>
    public IReadOnlyList<string> Classes { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Attribute comparators. Every entry must hold against the element.
    /// </summary>
    public IReadOnlyList<CssAttributeSelector> Attributes { get; init; } = Array.Empty<CssAttributeSelector>();

    /// <summary>
    /// <c>:nth-child</c> / <c>:nth-last-child</c> coefficient pairs.
    /// Every entry must match the element's 1-based sibling position.
    /// </summary>
    public IReadOnlyList<CssNthChild> NthChild { get; init; } = Array.Empty<CssNthChild>();

    /// <summary>
    /// Pseudo-element attached to THIS compound step. The selector reports
    /// the pseudo-element of its rightmost step.
    /// </summary>
    public CssPseudoElement PseudoElement { get; init; } = CssPseudoElement.None;

    /// <summary>
    /// Combinator that ties THIS step to the step on its LEFT. The
    /// leftmost step's combinator is meaningless (by construction
    /// descendant default) and ignored during matching.
    /// </summary>
    public CssCombinator Combinator { get; init; } = CssCombinator.Descendant;

    /// <summary>Returns <see langword="true"/> when every filter on this step holds against <paramref name="element"/>.</summary>
    /// <param name="element">Element to test.</param>
    public bool Matches(ICssElement element)
    {
        ArgumentNullException.ThrowIfNull(element);

        // Filters run cheapest first, so the string compares and list scans can reject an element
        // before any sibling walk happens.
        if (TypeName is not null && !string.Equals(TypeName, element.LocalName, StringComparison.Ordinal))
        {
            return false;
        }

        if (Id is not null && !string.Equals(Id, element.Id, StringComparison.Ordinal))
        {
            return false;
        }

        foreach (var required in Classes)
        {
            if (!ContainsClass(element.Classes, required)) return false;
        }

        foreach (var attribute in Attributes)
        {
            if (!attribute.Matches(element)) return false;
        }

        // Sibling positions are only computed when an nth filter exists, since each walk costs the
        // length of the sibling list.
        if (NthChild.Count > 0)
        {
            // Compute 1-based position from start (cheap: walk to start of family).
            var startPos = 1;
            // Each preceding sibling adds one, so an element with two earlier siblings is at
            // position 3.
            for (var prev = element.CssPreviousSibling; prev is not null; prev = prev.CssPreviousSibling)
            {
                startPos++;
            }

            // Compute 1-based position from end only when a nth-last filter is present
            // (otherwise the walk would be wasted work on every match attempt).
            var endPos = 0;
            // endPos stays 0 when no FromEnd filter exists. It is only read for FromEnd filters,
            // so that zero is never tested.
            if (NthChild.Any(static n => n.FromEnd))
            {
                endPos = 1;
                // This counts the element itself plus every following sibling, so the last child
                // is at position 1.
                for (var next = element.CssNextSibling; next is not null; next = next.CssNextSibling)
                {
                    endPos++;
                }
            }

            // Every filter must hold, so :nth-child(2n):nth-child(3n) needs a position divisible
            // by both, such as 6.
            foreach (var filter in NthChild)
            {
                var pos = filter.FromEnd ? endPos : startPos;
                if (!filter.Matches(pos)) return false;
            }
        }

        return true;
    }

    /// <summary>Case-sensitive straight containment over the element's classes list.</summary>
    private static bool ContainsClass(IReadOnlyList<string> classes, string required)
    {
        // An empty classes list fails any required class. An empty Classes filter never reaches
        // this loop.
        for (var i = 0; i < classes.Count; i++)
        {
            if (string.Equals(classes[i], required, StringComparison.Ordinal)) return true;
        }
        return false;
    }
}
