namespace AlnoTo.Html.Css;

/// <summary>
/// A single parsed CSS selector — an ordered chain of
/// <see cref="CssCompoundSelector"/> steps plus the derived specificity the
/// cascade uses to break ties.
/// </summary>
public sealed class CssSelector
{
    /// <summary>
    /// Initializes a new selector from the supplied sequence of compound
    /// steps, computing specificity at construction time so repeated
    /// cascade queries don't recompute it on every match attempt.
    /// </summary>
    /// <param name="sequence">Compound steps from leftmost (topmost ancestor) to rightmost (the element being matched).</param>
    public CssSelector(IReadOnlyList<CssCompoundSelector> sequence)
    {
        ArgumentNullException.ThrowIfNull(sequence);
        Sequence = sequence;

        // Compute specificity over the FULL selector so a chain like
        // <c>body &gt; p.x#hero:first-child</c> accumulates the
        // right counters. <c>#hero</c> is one <c>ID</c>, <c>.x</c> +
        // <c>:first-child</c> are two <c>class</c> (the class count folds
        // class + attribute + nth-child filters), and
        // <c>body</c> + <c>p</c> are two <c>type</c>.
        int id = 0, classCount = 0, type = 0;
        // Id is a single property, so each step adds at most one to the id count. Example:
        // div.a[x]:nth-child(2) contributes (0, 3, 1).
        foreach (var step in sequence)
        {
            if (step.Id is not null) id++;
            classCount += step.Classes.Count + step.Attributes.Count + step.NthChild.Count;
            if (step.TypeName is not null) type++;
        }
        Specificity = new CssSpecificity(id, classCount, type);
    }

    /// <summary>Compound steps from leftmost to rightmost.</summary>
    public IReadOnlyList<CssCompoundSelector> Sequence { get; }

    /// <summary>Cascade-ordering specificity, computed once at construction.</summary>
    public CssSpecificity Specificity { get; }

    /// <summary>
    /// Pseudo-element the rightmost (matched) step asserts, or
    /// <see cref="CssPseudoElement.None"/> when the selector has no steps.
    /// </summary>
    public CssPseudoElement PseudoElement => Sequence.Count > 0
        ? Sequence[^1].PseudoElement
        : CssPseudoElement.None;

    /// <summary>
    /// Returns <see langword="true"/> when <paramref name="element"/> is a
    /// match for this selector. Walks the chain right-to-left starting
    /// from the matched step; backtracks combinators with descendant
    /// alternatives (every ancestor up to the root for descendant
    /// combinators, the single parent for child, etc.).
    /// </summary>
    /// <param name="element">The element to test the rightmost step against.</param>
    public bool Matches(ICssElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // A selector with no steps matches nothing rather than everything.
        if (Sequence.Count == 0) return false;

        // Index Count - 1 is the rightmost step. Match it first, then
        // walk the rest.
        var lastIndex = Sequence.Count - 1;
        // The rightmost step must hold at the element itself before any ancestor or sibling is
        // visited.
        if (!Sequence[lastIndex].Matches(element)) return false;

        return MatchAncestors(element, lastIndex);
    }

    /// <summary>
    /// Recursive helper that, with the step at <paramref name="index"/>
    /// already holding at <paramref name="element"/>, attempts to find a
    /// match for step <paramref name="index"/>-1 at the element the
    /// combinator on step <paramref name="index"/> leads to.
    /// </summary>
    private bool MatchAncestors(ICssElement element, int index)
    {
        // Index 0 means every step to the left has been satisfied. Recursion depth never exceeds
        // the number of steps.
        if (index == 0) return true;

        var leftStep = Sequence[index - 1];
        // The combinator is stored on the right-hand step of each pair, so step index decides how
        // to reach candidates for step index - 1.
        var combinator = Sequence[index].Combinator;

        switch (combinator)
        {
            case CssCombinator.Child:
            {
                var parent = element.CssParent;
                return parent is not null
                    && leftStep.Matches(parent)
                    && MatchAncestors(parent, index - 1);
            }
            case CssCombinator.AdjacentSibling:
            {
                var prev = element.CssPreviousSibling;
                return prev is not null
                    && leftStep.Matches(prev)
                    && MatchAncestors(prev, index - 1);
            }
            case CssCombinator.GeneralSibling:
            {
                // Every earlier sibling is tried, not only the nearest match, since a nearer match
                // can still fail the steps further left.
                for (var prev = element.CssPreviousSibling; prev is not null; prev = prev.CssPreviousSibling)
                {
                    if (leftStep.Matches(prev) && MatchAncestors(prev, index - 1)) return true;
                }
                return false;
            }
            case CssCombinator.Descendant:
            // Unknown combinator values fall back to descendant matching.
            default:
            {
                // Every ancestor up to the root is tried in the same way. In "div > span p", the
                // closest span may sit under a section while a higher span sits under a div; only
                // the higher span satisfies the chain.
                for (var anc = element.CssParent; anc is not null; anc = anc.CssParent)
                {
                    if (leftStep.Matches(anc) && MatchAncestors(anc, index - 1)) return true;
                }
                return false;
            }
        }
    }
}
