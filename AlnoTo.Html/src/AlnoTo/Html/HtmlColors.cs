using System.Drawing;
using System.Globalization;

namespace AlnoTo.Html;

/// <summary>
/// Reads a CSS colour given as a name, as "#rgb", "#rgba", "#rrggbb", "#rrggbbaa" or as an
/// rgb()/rgba() function (other colour functions go to <see cref="CssColorSpaces"/>). The result is
/// red, green and blue in 0..1; alpha is left to the caller. The names are the runtime's web
/// colours, with the "grey" spellings read as "gray".
/// </summary>
public static class HtmlColors
{
    public static bool TryParse(string value, out IReadOnlyList<double> rgb)
    {
        rgb = Array.Empty<double>();
        string text = value?.Trim() ?? string.Empty;
        if (text.Length == 0)
        {
            return false;
        }

        if (text[0] == '#')
        {
            return TryParseHex(text[1..], out rgb);
        }

        int open = text.IndexOf('(');
        if (open > 0)
        {
            string function = text[..open].Trim().ToLowerInvariant();
            if (function is "rgb" or "rgba")
            {
                return TryParseRgbFunction(text, open, out rgb);
            }

            if (!CssColorSpaces.TryParseFunction(text, out CssColor color))
            {
                return false;
            }

            rgb = new[] { color.R, color.G, color.B };
            return true;
        }

        if (text.Equals("transparent", StringComparison.OrdinalIgnoreCase) || !text.All(char.IsAsciiLetter))
        {
            return false;
        }

        Color named = Color.FromName(text.Replace("grey", "gray", StringComparison.OrdinalIgnoreCase));
        if (!named.IsKnownColor || named.IsSystemColor)
        {
            return false;
        }

        rgb = new[] { named.R / 255d, named.G / 255d, named.B / 255d };
        return true;
    }

    private static bool TryParseHex(string digits, out IReadOnlyList<double> rgb)
    {
        rgb = Array.Empty<double>();
        if (digits.Length is not (3 or 4 or 6 or 8) || !digits.All(char.IsAsciiHexDigit))
        {
            return false;
        }

        bool shortForm = digits.Length <= 4;
        var channels = new double[3];
        for (int i = 0; i < 3; i++)
        {
            string pair = shortForm ? new string(digits[i], 2) : digits.Substring(i * 2, 2);
            channels[i] = int.Parse(pair, NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255d;
        }

        rgb = channels;
        return true;
    }

    /// <summary>
    /// Channels are numbers 0..255 or percentages, separated by commas or spaces; a fourth value
    /// or one after '/' is the alpha and is not read here.
    /// </summary>
    private static bool TryParseRgbFunction(string text, int open, out IReadOnlyList<double> rgb)
    {
        rgb = Array.Empty<double>();
        if (!text.EndsWith(')'))
        {
            return false;
        }

        string[] parts = text[(open + 1)..^1].Replace('/', ' ').Replace(',', ' ')
            .Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length is not (3 or 4))
        {
            return false;
        }

        var channels = new double[3];
        for (int i = 0; i < 3; i++)
        {
            bool percent = parts[i].EndsWith('%');
            if (!double.TryParse(percent ? parts[i][..^1] : parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double number)
                || !double.IsFinite(number))
            {
                return false;
            }

            channels[i] = Math.Clamp(percent ? number / 100 : number / 255, 0, 1);
        }

        rgb = channels;
        return true;
    }
}
