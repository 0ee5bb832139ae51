namespace AlnoTo.Html.Css;

/// <summary>
/// One attribute comparator from a selector bracket block — for example
/// <c>[href^="https:"]</c> becomes a value type that carries the attribute
/// name, the operator, and the comparison RHS (which MAY be null when the
/// operator is <see cref="CssAttributeMatch.Exists"/>). Compared
/// case-sensitively because the library targets well-formed XHTML where
/// lower-case attribute names are mandatory and where authored stylesheets
/// commonly assume case-sensitive matching anyway.
/// </summary>
/// <param name="Name">Attribute name as written in the source after lower-casing by the parser.</param>
/// <param name="Operator">Comparator from the parsed selector.</param>
/// <param name="Value">Comparison right-hand side; <see langword="null"/> for <c>[name]</c> presence-only.</param>
public readonly record struct CssAttributeSelector(string Name, CssAttributeMatch Operator, string Value)
{
    /// <summary>Returns <see langword="true"/> when <paramref name="element"/> satisfies this attribute filter.</summary>
    /// <param name="element">Element to test.</param>
    public bool Matches(ICssElement element)
    {
        // A missing attribute fails every operator, Exists included. An attribute that is present
        // with an empty value still passes Exists.
        var actual = element.GetAttribute(Name);
        if (actual is null) return false;

        // Prefix, Suffix and Contains reject an empty Value outright. DashMatch accepts the exact
        // value or the value followed by a hyphen: with Value "en", both "en" and "en-US" match
        // but "english" does not.
        return Operator switch
        {
            CssAttributeMatch.Exists     => true,
            CssAttributeMatch.Equals     => string.Equals(actual, Value, StringComparison.Ordinal),
            CssAttributeMatch.Prefix     => Value.Length > 0 && actual.StartsWith(Value, StringComparison.Ordinal),
            CssAttributeMatch.Suffix     => Value.Length > 0 && actual.EndsWith(Value, StringComparison.Ordinal),
            CssAttributeMatch.Contains   => Value.Length > 0 && actual.Contains(Value, StringComparison.Ordinal),
            CssAttributeMatch.Includes   => IncludesWord(actual, Value),
            CssAttributeMatch.DashMatch  => string.Equals(actual, Value, StringComparison.Ordinal)
                                         || actual.StartsWith(Value + "-", StringComparison.Ordinal),
            _ => false,
        };
    }

    /// <summary>
    /// Case-sensitive whitespace-separated token match — used for
    /// <see cref="CssAttributeMatch.Includes"/> (<c>~=</c>). Empty value
    /// never matches (per the spec, <c>[name~=""]</c> is invalid and we
    /// fail closed).
    /// </summary>
    private static bool IncludesWord(string actual, string value)
    {
        if (value.Length == 0) return false;
        // A null separator array splits on any whitespace character, and RemoveEmptyEntries drops
        // the empty pieces left by runs of spaces.
        foreach (var token in actual.Split(default(char[])!, StringSplitOptions.RemoveEmptyEntries))
        {
            if (string.Equals(token, value, StringComparison.Ordinal)) return true;
        }
        return false;
    }
}
