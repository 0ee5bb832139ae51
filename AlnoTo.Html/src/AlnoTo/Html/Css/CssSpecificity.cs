namespace AlnoTo.Html.Css;

/// <summary>
/// CSS Selectors level 3 specificity triple — used by the cascade to compare
/// two competing rules at the same declaration shape. Larger components
/// dominate; the comparison is lexicographic over (Id, Class, Type) in that
/// order so a single ID proves at least as strong as any number of classes
/// or elements.
/// </summary>
public readonly record struct CssSpecificity(int IdCount, int ClassCount, int TypeCount) : IComparable<CssSpecificity>
{
    /// <summary>
    /// Lexicographic compare over <see cref="IdCount"/>, then
    /// <see cref="ClassCount"/>, then <see cref="TypeCount"/>. Used by the
    /// cascade to break ties between rules that match the same element.
    /// </summary>
    /// <param name="other">Specificity to compare against.</param>
    /// <returns>
    /// Negative when this specificity loses, zero on exact tie, positive
    /// when this specificity wins.
    /// </returns>
    public int CompareTo(CssSpecificity other)
    {
        // IdCount is compared first and decides alone when it differs, so (1, 0, 0) beats (0, 12,
        // 3). ClassCount is consulted only on an id tie, and TypeCount only on a class tie.
        var ic = IdCount.CompareTo(other.IdCount);
        if (ic != 0) return ic;
        var cc = ClassCount.CompareTo(other.ClassCount);
        // Zero means all three counts are equal, which leaves the cascade to fall back to source
        // order.
        return cc != 0 ? cc : TypeCount.CompareTo(other.TypeCount);
    }

    /// <summary>Returns <see langword="true"/> when <paramref name="left"/> is weaker than <paramref name="right"/>.</summary>
    public static bool operator <(CssSpecificity left, CssSpecificity right) => left.CompareTo(right) < 0;

    /// <summary>Returns <see langword="true"/> when <paramref name="left"/> is stronger than <paramref name="right"/>.</summary>
    public static bool operator >(CssSpecificity left, CssSpecificity right) => left.CompareTo(right) > 0;

    /// <summary>Returns <see langword="true"/> when <paramref name="left"/> is weaker than or equal to <paramref name="right"/>.</summary>
    public static bool operator <=(CssSpecificity left, CssSpecificity right) => left.CompareTo(right) <= 0;

    /// <summary>Returns <see langword="true"/> when <paramref name="left"/> is stronger than or equal to <paramref name="right"/>.</summary>
    public static bool operator >=(CssSpecificity left, CssSpecificity right) => left.CompareTo(right) >= 0;
}
