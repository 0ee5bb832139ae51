using System;
using System.Globalization;
using App.Strings;

namespace AlnoTo.Html.Css;

/// <summary>
/// Parses CSS angle units into radians. Fallible by the TryParse convention —
/// the factory can fail on unrecognised units.
/// </summary>
public static class CssAngle
{
    /// <summary>Parses CSS angle notation and converts it to radians.</summary>
    public static bool TryParse(string s, out double radians)
    {
        radians = 0;
        // Lowercasing makes unit suffixes case-insensitive. A null input throws here.
        var t = s.Trim().ToLowerInvariant();
        if (t.Length == 0) return false;

        (string Suffix, double Factor)[] units =
        [
            (StringTable.LazyString2267(), Math.PI / 180.0),
            (StringTable.CachedString4500(), Math.PI / 200.0),
            (StringTable.CachedString4501(), 2.0 * Math.PI),
            (StringTable.CachedString4502(), 1.0),
        ];

        // Suffixes are tried in list order and the first match wins, so order matters if one
        // suffix ends another.
        foreach (var (suffix, factor) in units)
        {
            if (!t.EndsWith(suffix, StringComparison.Ordinal)) continue;
            // Radians is assigned only after a finite parse; otherwise it stays 0. For example, 90
            // with the π/180 factor gives about 1.5708.
            return double.TryParse(t[..^suffix.Length], NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                && double.IsFinite(value)
                && (radians = value * factor) == radians;
        }
        // A number without a unit is accepted only when it is zero.
        return CssLength.TryParseNumber(t, out double bare) && bare == 0;
    }
}
