using System;
using System.Collections.Generic;

namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>
/// A DrawingML color scheme — the twelve named <c>srgbClr</c> slots a <c>a:theme</c>'s
/// <c>a:themeElements</c>/<c>a:clrScheme</c> declares, resolved by name.
/// </summary>
/// <remarks>
/// DrawingML resolves a <c>schemeClr</c> reference by name against this scheme. The scheme's slot
/// names are <c>dk1</c>/<c>lt1</c>/<c>dk2</c>/<c>lt2</c>, the <c>accentN</c> ring, <c>hlink</c>, and
/// <c>folHlink</c>. The role aliases mapped in <see cref="Resolve"/> are <c>bg1 → lt1</c>,
/// <c>tx1 → dk1</c>, <c>bg2 → lt2</c>, and <c>tx2 → dk2</c>.
/// </remarks>
/// <param name="Colors">
/// The scheme's slots, keyed by the <c>a:clrScheme</c> child name and storing the six-character
/// <c>RRGGBB</c> value the palette's <c>a:srgbClr</c> <c>val</c> attribute carries; lookups compare
/// names ordinal-case-insensitively.
/// </param>
public sealed record DrawingMlColorScheme(IReadOnlyDictionary<string, string> Colors)
{
    /// <summary>Gets the default Office color scheme.</summary>
    public static DrawingMlColorScheme Office { get; } = new(
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["dk1"] = "000000", ["lt1"] = "FFFFFF", ["dk2"] = "44546A", ["lt2"] = "E7E6E6",
            ["accent1"] = "4472C4", ["accent2"] = "ED7D31", ["accent3"] = "A5A5A5",
            ["accent4"] = "FFC000", ["accent5"] = "5B9BD5", ["accent6"] = "70AD47",
            ["hlink"] = "0563C1", ["folHlink"] = "954F72",
        });

    /// <summary>Resolves a <c>schemeClr</c> reference name — including the four role aliases — to a color.</summary>
    /// <param name="role">The <c>schemeClr</c> <c>val</c> to resolve.</param>
    /// <returns>The resolved color's <c>RRGGBB</c> hex, or <see langword="null"/> when the scheme has no corresponding slot.</returns>
    /// <example>
    /// <code>
    /// var scheme = DrawingMlColorScheme.Office;
    /// string? a = scheme.Resolve("tx1"); // a = "000000"
    /// string? b = scheme.Resolve("bg1"); // b = "FFFFFF"
    /// </code>
    /// </example>
    public string? Resolve(string role)
    {
        // The role aliases (tx1/bg1/tx2/bg2) are resolved to their slot name before the
        // ordinal-case-insensitive lookup.
        string name = role switch
        {
            "tx1" => "dk1",
            "bg1" => "lt1",
            "tx2" => "dk2",
            "bg2" => "lt2",
            _ => role,
        };
        // The scan compares case-insensitively whatever comparer the supplied dictionary uses, so
        // a case-sensitive dictionary still resolves "ACCENT1". The alias switch above is
        // case-sensitive, though: "TX1" is looked up as a slot named TX1, not dk1. When keys
        // differ only by case, the first in enumeration order wins.
        foreach (var (key, value) in Colors)
            if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase)) return value;
        // No slot gives null. For example, "accent7" returns null against the Office scheme.
        return null;
    }
}
