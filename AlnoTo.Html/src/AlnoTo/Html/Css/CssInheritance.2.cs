using System;
using System.Collections.Generic;

namespace AlnoTo.Html.Css;

/// <summary>
///     Centralized inheritance policy listing the CSS properties that inherit from the parent node
///     by default during document rendering and style evaluation.
/// </summary>
public static class CssInheritance
{
    /// <summary>
    /// Ordinal comparison makes lookups case-sensitive, so "Color" is not found and callers must
    /// lowercase first. Custom properties such as --theme-color are not listed, so they report
    /// false.
    /// </summary>
    private static readonly HashSet<string> Inherited = new(StringComparer.Ordinal)
    {
        "color", "font", "font-family", "font-size", "font-style", "font-variant",
        "font-weight", "font-stretch", "font-size-adjust", "font-feature-settings",
        "font-kerning", "letter-spacing", "line-height", "text-align", "text-align-last",
        "text-indent", "text-justify", "text-transform", "white-space", "word-break",
        "word-spacing", "word-wrap", "overflow-wrap", "hyphens", "tab-size", "direction",
        "unicode-bidi", "quotes", "orphans", "widows", "text-rendering", "list-style",
        "list-style-image", "list-style-position", "list-style-type", "border-collapse",
        "border-spacing", "caption-side", "empty-cells", "cursor", "visibility",
    };

    /// <summary>Determines whether the given CSS property is inherited by default.</summary>
    /// <param name="property">The CSS property name, expected in lowercase.</param>
    /// <returns><see langword="true" /> if the property is inherited; otherwise, <see langword="false" />.</returns>
    public static bool Inherits(string property)
    {
        // A null name throws here, whereas IsExplicitInherit returns false for null.
        ArgumentNullException.ThrowIfNull(property);
        return Inherited.Contains(property);
    }

    /// <summary>Determines whether the given value explicitly requests inheritance (<c>inherit</c>).</summary>
    /// <param name="value">The raw CSS value to inspect.</param>
    /// <returns><see langword="true" /> if the value is <c>inherit</c> (ignoring case); otherwise, <see langword="false" />.</returns>
    public static bool IsExplicitInherit(string value)
    {
        // Only the bare keyword matches, so surrounding whitespace or a trailing "!important"
        // makes this false and the value must already be trimmed.
        return value is not null && value.Equals("inherit", StringComparison.OrdinalIgnoreCase);
    }
}
