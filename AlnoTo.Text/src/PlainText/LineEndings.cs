using System.Text;
using App.Strings;

namespace AlnoTo.Text.PlainText;

/// <summary>
///     Statistik der Zeilenendformen eines Textes.
/// </summary>
/// <param name="CrlfCount">Anzahl der Zeilenenden CR+LF.</param>
/// <param name="LfCount">Anzahl der Zeilenenden LF.</param>
/// <param name="CrCount">Anzahl der Zeilenenden CR.</param>
/// <param name="Dominant">Dominante Form (die Form mit der höchsten Anzahl); <see langword="null" /> ohne Zeilenenden.</param>
/// <param name="IsMixed">Ist der Text gemischt? – mehrere Formen zugleich vorhanden.</param>
public readonly record struct LineEndingReport(int CrlfCount, int LfCount, int CrCount, LineEndingStyle? Dominant, bool IsMixed)
{
    /// <summary>
    ///     Gibt es überhaupt Zeilenenden?
    /// </summary>
    public bool HasAny => CrlfCount + LfCount + CrCount > 0;

    /// <summary>
    ///     Gesamtanzahl der Zeilenenden.
    /// </summary>
    public int Total => CrlfCount + LfCount + CrCount;
}

/// <summary>
///     Hilfsfunktionen für Zeilenenden in reinem Text.
/// </summary>
public static class LineEndings
{
    /// <summary>
    ///     Zählt die Zeilenenden eines Textes nach Form und bestimmt dominante bzw. gemischte Form.
    /// </summary>
    public static LineEndingReport Detect(string? text)
    {
        int crlf = 0, lf = 0, cr = 0;

        if (!string.IsNullOrEmpty(text))
        {
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];

                if (c == '\r')
                {
                    if (i + 1 < text.Length && text[i + 1] == '\n')
                    {
                        crlf++;
                        i++;
                    }
                    else
                    {
                        cr++;
                    }
                }
                else if (c == '\n')
                {
                    lf++;
                }
            }
        }

        int distinct = (crlf > 0 ? 1 : 0) + (lf > 0 ? 1 : 0) + (cr > 0 ? 1 : 0);

        LineEndingStyle? dominant = null;

        if (distinct > 0)
        {
            dominant = (crlf >= lf && crlf >= cr) ? LineEndingStyle.Crlf : (lf >= cr) ? LineEndingStyle.Lf : LineEndingStyle.Cr;
        }

        return new LineEndingReport(crlf, lf, cr, dominant, (distinct > 1));
    }

    /// <summary>
    ///     Erzeugt aus einer Bezeichnung die Zeilenendform; unbekannte Bezeichnungen liefern <c>LF</c> und
    ///     <see langword="false" />.
    /// </summary>
    /// <param name="name">Bezeichnung (z.B. <c>crlf</c>).</param>
    /// <param name="style">Ergebnis.</param>
    public static bool TryParse(string? name, out LineEndingStyle style)
    {
        string n = name?.Trim().ToLowerInvariant() ?? string.Empty;

        if (n is "crlf" or "windows" or "win" or "dos")
        {
            style = LineEndingStyle.Crlf;
            return true;
        }

        if (n is "lf" or "unix" or "linux" || n == StringTable.CachedText047())
        {
            style = LineEndingStyle.Lf;
            return true;
        }

        if (n is "cr" or "mac" || n == StringTable.CachedText048())
        {
            style = LineEndingStyle.Cr;
            return true;
        }

        style = LineEndingStyle.Lf;
        return false;
    }

    /// <summary>
    ///     Normalisiert alle Zeilenenden eines Textes auf eine Form.
    /// </summary>
    /// <param name="text">Zu normalisierender Text.</param>
    /// <param name="style">Zielform.</param>
    public static string Normalize(string? text, LineEndingStyle style)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        string target = Sequence(style);
        var result = new StringBuilder(text.Length + 8);

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];

            if (c == '\r')
            {
                if (i + 1 < text.Length && text[i + 1] == '\n')
                {
                    i++;
                }

                result.Append(target);
            }
            else if (c == '\n')
            {
                result.Append(target);
            }
            else
            {
                result.Append(c);
            }
        }

        return result.ToString();
    }

    /// <summary>
    ///     Liefert die Zeichenfolge einer Zeilenendform.
    /// </summary>
    public static string Sequence(LineEndingStyle style) => style switch
    {
        LineEndingStyle.Crlf => "\r\n",
        LineEndingStyle.Cr => "\r",
        _ => "\n"
    };
}
