/*
 * Answers two separate questions about CSS values: whether a property name is in a fixed set of
 * properties that inherit by default, and whether a value is the one keyword string that requests
 * inheritance. The set is built once from table strings and matched case-sensitively, while the
 * keyword test ignores case.
 */
using System;
using System.Collections.Generic;
using App.Strings;

namespace AlnoTo.Html.Css;

/// <summary>
/// Which properties inherit by default and whether a value explicitly requests
/// inheritance.
/// </summary>
public static class CssInheritance
{
    // The properties that inherit by default.
    private static readonly HashSet<string> S_InheritingProperties = new(StringComparer.Ordinal)
    {
        StringTable.GetString108(), StringTable.GetString124(), StringTable.GetString125(), StringTable.GetString126(), StringTable.GetString127(), StringTable.CachedString4509(),
        StringTable.GetString128(), StringTable.CachedString4510(), StringTable.CachedString4511(), StringTable.CachedString4512(), StringTable.CachedString4513(), StringTable.GetString137(),
        StringTable.GetString138(), StringTable.GetString174(), StringTable.CachedString4514(), StringTable.GetString177(), StringTable.CachedString4515(), StringTable.GetString179(),
        StringTable.GetString187(), StringTable.CachedString4516(), StringTable.GetString189(), StringTable.CachedString4517(), StringTable.CachedString4518(), StringTable.CachedString4519(),
        StringTable.CachedString4520(), StringTable.CachedString4521(), StringTable.CachedString4522(), StringTable.CachedString4523(), StringTable.CachedString4524(), StringTable.CachedString4525(),
        StringTable.CachedString4526(), StringTable.GetString139(), StringTable.CachedString4527(), StringTable.CachedString4528(), StringTable.GetString140(), StringTable.GetString82(),
        StringTable.GetString91(), StringTable.GetString105(), StringTable.CachedString4529(), StringTable.CachedString4530(), StringTable.GetString186(),
    };

    /// <summary>
    /// The lookup is ordinal and case-sensitive, so a property name in different casing from the
    /// set's entries returns false.
    /// </summary>
    public static bool Inherits(string property)
    {
        // A null name throws rather than quietly returning false, so a caller passing null hears
        // about it.
        ArgumentNullException.ThrowIfNull(property);
        return S_InheritingProperties.Contains(property);
    }

    /// <summary>
    /// A null value returns false. There is no trimming, so surrounding whitespace makes the
    /// keyword comparison fail.
    /// </summary>
    public static bool IsExplicitInherit(string? value)
        => value is not null && value.Equals(StringTable.CachedString4508(), StringComparison.OrdinalIgnoreCase);
}
