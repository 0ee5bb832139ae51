/*
 * Formats numbers, colours and text for the markup, escaping reserved characters and dropping
 * control characters.
 */
using System.Globalization;
using System.Text;
using AlnoTo.Layout;
using Strings;

namespace Export;

/// <summary>
/// Schreibt Zahlen, Farben und Texte in der Form, die das Markup verlangt.
/// </summary>
internal static class MarkupFormat
{
    internal static string FormatNumber(double wert)
    {
        if (!double.IsFinite(wert))
        {
            return StringTable.GetString201();
        }
        // Uses Math.Round with its default to-even rule, so 1.23456 becomes 1.235 before
        // formatting.
        return Math.Round(wert, 3).ToString(StringTable.GetString202(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Maskiert <c>&amp;</c>, <c>&lt;</c> und <c>&gt;</c> und lässt Steuerzeichen außer Tabulator und
    /// Zeilenwechsel weg.
    /// </summary>
    internal static string EscapeXml(string text)
    {
        // Sized only as a starting guess, because the entities make the output longer than the
        // input.
        StringBuilder ergebnis = new(text.Length);
        foreach (char zeichen in text)
        {
            switch (zeichen)
            {
                case '&':
                    ergebnis.Append(StringTable.GetString203());
                    break;
                case '<':
                    ergebnis.Append(StringTable.GetString204());
                    break;
                case '>':
                    ergebnis.Append(StringTable.GetString205());
                    break;
                default:
                    // Characters below space are dropped except tab, LF and CR. For example,
                    // U+0001 disappears, while DEL and all higher characters pass through.
                    if (zeichen >= ' ' || zeichen is '\t' or '\n' or '\r')
                    {
                        ergebnis.Append(zeichen);
                    }
                    break;
            }
        }
        return ergebnis.ToString();
    }

    internal static string EscapeAttribute(string text)
    {
        // The replacement runs on text that is already escaped, so its output is not escaped
        // again.
        return EscapeXml(text).Replace(StringTable.GetString206(), StringTable.GetString207(), StringComparison.Ordinal);
    }

    internal static string FormatColor(IReadOnlyList<double> farbe)
    {
        return FormatColor(AnzeigeFarbe.Aus(farbe));
    }

    internal static string FormatColor(AnzeigeFarbe farbe)
    {
        // All three channels use the same format string, appended after the prefix in R, G, B
        // order.
        return StringTable.GetString199() +
            farbe.R.ToString(StringTable.GetString208(), CultureInfo.InvariantCulture) +
            farbe.G.ToString(StringTable.GetString208(), CultureInfo.InvariantCulture) +
            farbe.B.ToString(StringTable.GetString208(), CultureInfo.InvariantCulture);
    }
}
