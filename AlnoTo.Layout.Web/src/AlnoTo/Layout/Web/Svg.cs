using System.Globalization;
using System.Text;

namespace AlnoTo.Layout.Web;

/// <summary>
/// XHTML-Text und Zahlen der Seitenbilder.
/// </summary>
internal static class Svg
{
    /// <summary>Zahl mit höchstens drei Nachkommastellen; nicht endlich: 0.</summary>
    internal static string Zahl(double wert) =>
        double.IsFinite(wert) ? Math.Round(wert, 3).ToString("0.###", CultureInfo.InvariantCulture) : "0";

    /// <summary>Text als XHTML-Inhalt.</summary>
    internal static string Text(string text)
    {
        var t = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            switch (c)
            {
                // Double quotes are left here. Attr replaces them afterwards, so the ampersand of
                // &quot; is not escaped twice.
                case '&': t.Append("&amp;"); break;
                case '<': t.Append("&lt;"); break;
                case '>': t.Append("&gt;"); break;
                default:
                    // Other control characters below U+0020 are dropped, because XML 1.0 does not
                    // allow them in content.
                    if (c >= 0x20 || c is '\t' or '\n' or '\r') t.Append(c);
                    break;
            }
        }

        return t.ToString();
    }

    /// <summary>Text als Attributwert.</summary>
    internal static string Attr(string text) => Text(text).Replace("\"", "&quot;", StringComparison.Ordinal);

    /// <summary>Farbe als Hex, ohne eigenen Farbort.</summary>
    internal static string Farbe(IReadOnlyList<double> farbe) => Farbe(AnzeigeFarbe.Aus(farbe));

    /// <summary>Eine Anzeigefarbe als Hex.</summary>
    internal static string Farbe(AnzeigeFarbe farbe) =>
        "#" + farbe.R.ToString("x2", CultureInfo.InvariantCulture) +
        farbe.G.ToString("x2", CultureInfo.InvariantCulture) +
        farbe.B.ToString("x2", CultureInfo.InvariantCulture);
}
