/*
 * Converts a CSS angle string to radians. It matches a unit suffix from a fixed table and scales
 * the number in front of it. A value with no unit is accepted only when CssLength.TryParseNumber
 * reads it as zero.
 */
using System.Globalization;

namespace AlnoTo.Html.Css;

public static class CssAngle
{
    /// <summary>
    /// Parses a CSS angle (deg, grad, turn, rad) into radians. A plain zero
    /// is accepted as an angle.
    /// </summary>
    public static bool TryParse(string s, out double radians)
    {
        radians = 0;
        string v = s.Trim().ToLowerInvariant();
        if (v.Length == 0)
        {
            return false;
        }

        (string Suffix, double Factor)[] units =
        [
            ("deg", Math.PI / 180d),
            ("grad", Math.PI / 200d),
            ("turn", 2d * Math.PI),
            ("rad", 1d)
        ];

        // "rad" must stay last because "grad" also ends in "rad". Checking "rad" first would leave
        // "200g" as the number and fail. Traced: "200grad" matches "grad" and gives 200 × π/200 =
        // π.
        foreach ((string suffix, double factor) in units)
        {
            if (v.EndsWith(suffix, StringComparison.Ordinal))
            {
                if (double.TryParse(v[..^suffix.Length], NumberStyles.Float, CultureInfo.InvariantCulture, out double n) &&
                    double.IsFinite(n))
                {
                    radians = n * factor;
                    return true;
                }

                // Once a suffix matches, a number that will not parse fails here, without falling
                // back to the unitless check.
                return false;
            }
        }

        return CssLength.TryParseNumber(v, out double plain) && plain == 0;
    }
}
