namespace AlnoTo.Html.Css;

/// <summary>
/// One coefficient pair from a <c>:nth-child(an+b)</c> /
/// <c>:nth-last-child(an+b)</c> expression. Matches the family-position
/// pair <c>(Step, Offset)</c> where 1-based position <c>p</c> is in the family iff
/// there exists a non-negative integer <c>k</c> with
/// <c>Step × k + Offset == p</c>. The <see cref="FromEnd"/> flag selects
/// position-from-the-last-child semantics (<c>nth-last-child</c>).
/// </summary>
/// <param name="Step">Coefficient (<c>n</c> multiplier).</param>
/// <param name="Offset">Offset.</param>
/// <param name="FromEnd">Whether positions count from the last child rather than the first.</param>
public readonly record struct CssNthChild(int Step, int Offset, bool FromEnd = false)
{
    /// <summary>
    /// Returns <see langword="true"/> when the supplied 1-based position
    /// (either from-start or from-end depending on <see cref="FromEnd"/>)
    /// is in this filter's set.
    /// </summary>
    /// <param name="position">1-based position computed against the element's sibling group.</param>
    public bool Matches(int position)
    {
        // A step of zero means one fixed position. Handling it here also keeps the modulo and
        // division below from dividing by zero.
        if (Step == 0) return position == Offset;
        var diff = position - Offset;
        // k must be a non-negative integer, so the difference has to divide
        // evenly by the step and the quotient must not be negative.
        if (diff % Step != 0) return false;
        // Example: 2n+1 at position 5 gives diff 4 and k 2, so it matches. With -n+3, position 2
        // gives k 1 and matches, while position 4 gives k -1 and fails.
        var k = diff / Step;
        return k >= 0;
    }
}
