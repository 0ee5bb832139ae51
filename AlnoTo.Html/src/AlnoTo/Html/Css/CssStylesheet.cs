using System.Runtime.CompilerServices;
using System.Text;

namespace AlnoTo.Html.Css;

/// <summary>
/// A single <c>[name op value]</c> attribute selector.
/// </summary>
public readonly record struct CssAttributeSelector(string Name, CssAttributeMatch Operator, string Value)
{
    /// <summary>
    /// Determines the current match value for the source object.
    /// </summary>
    public bool Matches(ICssElement element)
    {
        string? value = element.GetAttribute(Name);

        // A missing attribute fails every operator, Exists included.
        if (value is null)
            return false;

        // All comparisons are ordinal and case-sensitive. Prefix, suffix and contains never match
        // an empty selector value. DashMatch accepts the exact value or the value followed by a
        // hyphen, so en matches en and en-US but not english.
        return Operator switch
        {
            CssAttributeMatch.Exists => true,
            CssAttributeMatch.Equals => string.Equals(value, Value,
                StringComparison.Ordinal),
            CssAttributeMatch.Prefix => Value.Length > 0
                && value.StartsWith(Value, StringComparison.Ordinal),
            CssAttributeMatch.Suffix => Value.Length > 0
                && value.EndsWith(Value, StringComparison.Ordinal),
            CssAttributeMatch.Contains => Value.Length > 0
                && value.Contains(Value, StringComparison.Ordinal),
            CssAttributeMatch.Includes => Includes(value, Value),
            CssAttributeMatch.DashMatch => string.Equals(value, Value,
                StringComparison.Ordinal)
                || value.StartsWith(Value + "-",
                    StringComparison.Ordinal),
            _ => false
        };
    }

    /// <summary>
    /// Executes the includes operation on the source object.
    /// </summary>
    private static bool Includes(string value, string word)
    {
        // An empty word never matches, even against a blank attribute.
        if (word.Length == 0)
            return false;

        // A null separator array splits on whitespace. Dropping empty entries keeps runs of spaces
        // from producing blank tokens.
        foreach (string token in value.Split
            ((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            if (string.Equals(token, word, StringComparison.Ordinal))
                return true;
        }

        return false;
    }
    /// <summary>
    /// Returns a string representing the source object.
    /// </summary>
    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append(nameof(CssAttributeSelector)); builder.Append(" { ");
        // Produces text such as CssAttributeSelector { Name = x, Operator = Equals, Value = y }.
        // PrintMembers always returns true, so a space always precedes the closing brace.
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }
    /// <summary>
    /// Executes the print-members operation on the source object.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Name = "); builder.Append((object?)(Name));
        builder.Append(", Operator = "); builder.Append(Operator.ToString());
        builder.Append(", Value = "); builder.Append((object?)(Value));
        return true;
    }
}

/// <summary>
/// An <c>:nth-child(An + B)</c> constraint (<c>FromEnd</c> counts from the end,
/// i.e. <c>:nth-last-child</c>, with 1-based positions).
/// </summary>
public readonly record struct CssNthChild
{
    /// <summary>
    /// Creates a new constraint from its step, offset and direction.
    /// </summary>
    public CssNthChild(int A, int B, bool FromEnd = false)
    {
        Step = A;
        Offset = B;
        this.FromEnd = FromEnd;
    }

    /// <summary>
    /// Gets the step (the <c>A</c> in <c>An + B</c>).
    /// </summary>
    public int Step { get; init; }
    /// <summary>
    /// Gets the offset (the <c>B</c> in <c>An + B</c>).
    /// </summary>
    public int Offset { get; init; }
    /// <summary>
    /// Gets a value indicating whether positions count from the end.
    /// </summary>
    public bool FromEnd { get; init; }

    /// <summary>
    /// Determines the current matches value for the source object.
    /// </summary>
    public bool Matches(int position)
    {
        // With no step only the exact offset matches, and the modulo below would divide by zero.
        if (Step == 0)
            return position == Offset;

        int diff = position - Offset;
        // Requires An + B = position for some non-negative integer n. The remainder check makes
        // the division exact, so the quotient is n. For 2n+1 at position 5, diff is 4 and n is 2,
        // so it matches. For -n+3 at position 4, diff is 1 and n is -1, so it fails.
        return diff % Step == 0 && diff / Step >= 0;
    }

    /// <summary>
    /// Deconstructs the constraint into its step, offset and direction.
    /// </summary>
    public void Deconstruct(out int A, out int B, out bool FromEnd)
    {
        A = Step;
        B = Offset;
        FromEnd = this.FromEnd;
    }
}

/// <summary>
/// One compound selector with its combinator to the next one. The first
/// compound of an entry carries no relation (its combinator is descendant).
/// </summary>
public sealed class CssCompoundSelector
{
    /// <summary>
    /// Gets the optional tag/type name.
    /// </summary>
    public string? TypeName { get; init; }
    /// <summary>
    /// Gets the optional id.
    /// </summary>
    public string? Id { get; init; }
    /// <summary>
    /// Gets the Class value.
    /// </summary>
    public IReadOnlyList<string> Classes { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Gets the Attributes value.
    /// </summary>
    public IReadOnlyList<CssAttributeSelector> Attributes { get; init; } = Array.Empty<CssAttributeSelector>();
    /// <summary>
    /// Gets the NthChild value.
    /// </summary>
    public IReadOnlyList<CssNthChild> NthChild { get; init; } = Array.Empty<CssNthChild>();
    /// <summary>
    /// Gets the Combinator value.
    /// </summary>
    public CssCombinator Combinator { get; init; } = CssCombinator.Descendant;
    /// <summary>
    /// Gets the PseudoElement value.
    /// </summary>
    public CssPseudoElement PseudoElement { get; init; } = CssPseudoElement.None;

    /// <summary>
    /// Determines the current matches value for the source object.
    /// </summary>
    public bool Matches(ICssElement element)
    {
        ArgumentNullException.ThrowIfNull(element);

        // A null type name or id means no constraint. Otherwise the comparison is ordinal, so case
        // must agree exactly.
        if (TypeName is not null
            && !string.Equals(TypeName, element.LocalName,
                StringComparison.Ordinal))
            return false;

        if (Id is not null
            && !string.Equals(Id, element.Id,
                StringComparison.Ordinal))
            return false;

        // Every listed class must be present on the element.
        foreach (string className in Classes)
        {
            if (!HasClass(element.Classes, className))
                return false;
        }

        foreach (CssAttributeSelector attribute in Attributes)
        {
            if (!attribute.Matches(element))
                return false;
        }

        if (NthChild.Count > 0)
        {
            // Positions are 1-based: one plus the number of preceding siblings.
            int position = 1;
            for (ICssElement? sibling = element.CssPreviousSibling;
                sibling is not null; sibling = sibling.CssPreviousSibling)
                position++;

            // Following siblings are counted only when some constraint counts from the end. The
            // count is then 1 plus the following siblings. With two preceding and one following
            // sibling, the element is position 3 from the start and 2 from the end.
            int last = 0;
            if (NthChild.Any(n => n.FromEnd))
            {
                last = 1;
                for (ICssElement? sibling = element.CssNextSibling;
                    sibling is not null; sibling = sibling.CssNextSibling)
                    last++;
            }

            foreach (CssNthChild nth in NthChild)
            {
                // Every constraint must hold, each using the count for its own direction.
                if (!nth.Matches(nth.FromEnd ? last : position))
                    return false;
            }
        }

        return true;
    }


#pragma warning disable CA1859
    /// <summary>
    /// Executes the has-class operation on the source object.
    /// </summary>
    private static bool HasClass(IReadOnlyList<string> classes, string value)
    {
        for (int i = 0; i < classes.Count; i++)
        {
            if (string.Equals(classes[i], value,
                StringComparison.Ordinal))
                return true;
        }

        return false;
    }
#pragma warning restore CA1859
}

/// <summary>
/// A selector entry: compound sequence joined by combinators left to right.
/// </summary>
public sealed class CssSelector
{
    /// <summary>
    /// Creates a new source instance.
    /// </summary>
    public CssSelector(IReadOnlyList<CssCompoundSelector> sequence)
    {
        ArgumentNullException.ThrowIfNull(sequence);

        Sequence = sequence;

        // Each compound adds at most one id and one type, however many other conditions it has.
        // Pseudo-elements add nothing. For div.a#x > p[href] the result is (1, 2, 2).
        int ids = 0, others = 0, types = 0;
        foreach (CssCompoundSelector compound in sequence)
        {
            if (compound.Id is not null)
                ids++;
            others += compound.Classes.Count
                + compound.Attributes.Count
                + compound.NthChild.Count;
            if (compound.TypeName is not null)
                types++;
        }

        // Computed once here from the sequence as given.
        Specificity = new CssSpecificity(ids, others, types);
    }

    /// <summary>
    /// Gets the current sequence for the source object.
    /// </summary>
    public IReadOnlyList<CssCompoundSelector> Sequence { get; }
    /// <summary>
    /// Gets the computed specificity value.
    /// </summary>
    public CssSpecificity Specificity { get; }

    /// <summary>
    /// Gets the PseudoElement value.
    /// </summary>
    public CssPseudoElement PseudoElement =>
        Sequence.Count > 0 ? Sequence[^1].PseudoElement
            : CssPseudoElement.None;

    /// <summary>
    /// Determines the current matches value for the source object.
    /// </summary>
    public bool Matches(ICssElement element)
    {
        ArgumentNullException.ThrowIfNull(element);

        // An empty selector matches nothing.
        if (Sequence.Count == 0)
            return false;

        // Matching runs right to left: the element itself must match the last compound before
        // parents or siblings are examined.
        if (!Sequence[^1].Matches(element))
            return false;

        return MatchesUpward(element, Sequence.Count - 1);
    }

    /// <summary>
    /// Executes the MatchesUpward operation on the source object.
    /// </summary>
    private bool MatchesUpward(ICssElement element, int index)
    {
        // Reaching the first compound means every relation to its left holds. The first compound's
        // own combinator is never read.
        if (index == 0)
            return true;

        CssCompoundSelector previous = Sequence[index - 1];

        // The combinator stored on the compound at index relates it to the compound at index - 1.
        // The element passed in has already matched Sequence[index].
        switch (Sequence[index].Combinator)
        {
            // Child and adjacent each have a single candidate, so no search is needed.
            case CssCombinator.Child:
                ICssElement? parent = element.CssParent;
                return parent is not null && previous.Matches(parent)
                    && MatchesUpward(parent, index - 1);

            case CssCombinator.AdjacentSibling:
                ICssElement? adjacent = element.CssPreviousSibling;
                return adjacent is not null && previous.Matches(adjacent)
                    && MatchesUpward(adjacent, index - 1);

            // Every preceding sibling is tried, not just the nearest match, because a nearer one
            // may fail further left while a farther one succeeds.
            case CssCombinator.GeneralSibling:
                for (ICssElement? sibling = element.CssPreviousSibling;
                    sibling is not null; sibling = sibling.CssPreviousSibling)
                {
                    if (previous.Matches(sibling)
                        && MatchesUpward(sibling, index - 1))
                        return true;
                }

                return false;

            // Descendant and any unrecognised combinator walk every ancestor with the same
            // backtracking.
            default:
                for (ICssElement? ancestor = element.CssParent;
                    ancestor is not null; ancestor = ancestor.CssParent)
                {
                    if (previous.Matches(ancestor)
                        && MatchesUpward(ancestor, index - 1))
                        return true;
                }

                return false;
        }
    }
}

/// <summary>
/// CSS specificity, lexicographic by (id, class, type).
/// </summary>
public readonly record struct CssSpecificity(int IdCount, int ClassCount,
    int TypeCount) : IComparable<CssSpecificity>
{
    /// <summary>
    /// Executes the compare-to operation on the source object.
    /// </summary>
    public int CompareTo(CssSpecificity other)
    {
        // One id outranks any number of classes, so (1, 0, 0) beats (0, 10, 0).
        int id = IdCount.CompareTo(other.IdCount);
        if (id != 0)
            return id;

        int cls = ClassCount.CompareTo(other.ClassCount);
        return cls != 0 ? cls : TypeCount.CompareTo(other.TypeCount);
    }

    /// <summary>
    /// Determines the current compare-to value for the source object.
    /// </summary>
    public static bool operator <(CssSpecificity left,
        CssSpecificity right) => left.CompareTo(right) < 0;
    /// <summary>
    /// Determines the current compare-to value for the source object.
    /// </summary>
    public static bool operator >(CssSpecificity left,
        CssSpecificity right) => left.CompareTo(right) > 0;
    /// <summary>
    /// Determines the current compare-to value for the source object.
    /// </summary>
    public static bool operator <=(CssSpecificity left,
        CssSpecificity right) => left.CompareTo(right) <= 0;
    /// <summary>
    /// Determines the current compare-to value for the source object.
    /// </summary>
    public static bool operator >=(CssSpecificity left,
        CssSpecificity right) => left.CompareTo(right) >= 0;
}

/// <summary>
/// One rule: a selector with its declaration block. <see cref="Order"/>
/// is the document order position.
/// </summary>
public sealed record CssRule(CssSelector Selector,
    IReadOnlyList<CssDeclaration> Declarations, int Order);

/// <summary>
/// The winning declarations for one element, split by normal/important.
/// </summary>
public readonly record struct CssCascade(IReadOnlyList<CssDeclaration> Normal,
    IReadOnlyList<CssDeclaration> Important)
{
    /// <summary>
    /// Gets a value indicating whether empty is true.
    /// </summary>
    public bool IsEmpty => Normal.Count == 0 && Important.Count == 0;
}
