/*
 * Converts an XFA date value from its binding form to its display form. Datum parses the display
 * clause with Klausel, reads the value either as ISO through Iso or with the binding pattern
 * through Lies, and renders it with Schreibe. Lies and Schreibe both split their pattern with
 * Teile, so reading and writing agree on symbols and literals. Any step that fails returns the
 * original value.
 */
using System.Globalization;
using System.Text;

namespace Wellavik.PDFTools.Xfa;

/// <summary>
/// Datums-Bildklauseln der XFA-Vorlage (<c>date{...}</c>): liest einen Wert nach der Bindungsklausel
/// (ohne sie als ISO-Datum <c>YYYY-MM-DD</c>) und gibt ihn nach der Anzeigeklausel aus. Zeichen:
/// D, DD, J, JJJ, M, MM, MMM, MMMM, E, EEE, EEEE, YY, YYYY; Text in einfachen Anfuehrungszeichen
/// gilt woertlich, ebenso alle anderen Zeichen. Eine Gebietsangabe <c>date(de_DE){...}</c> waehlt
/// die Monats- und Tagesnamen.
/// </summary>
internal static class XfaBild
{
    /// <summary>
    /// Formatiert <paramref name="wert"/> nach <paramref name="bild"/>; ist der Wert nicht lesbar
    /// oder fehlt die Klausel, kommt er unveraendert zurueck.
    /// </summary>
    internal static string Datum(string wert, string? bild, string? bindBild)
    {
        // The positional pattern does not match a null clause, so a missing or malformed display
        // clause returns the value untouched.
        if (string.IsNullOrWhiteSpace(bild) || Klausel(bild) is not var (muster, kultur))
        {
            return wert;
        }
        // Without a usable binding clause the trimmed value must be ISO; otherwise it is read with
        // the binding pattern and its culture.
        DateTime? datum = string.IsNullOrWhiteSpace(bindBild) || Klausel(bindBild) is not var (bindMuster, bindKultur)
            ? Iso(wert.Trim())
            : Lies(wert.Trim(), bindMuster, bindKultur);
        return datum is { } d ? Schreibe(d, muster, kultur) : wert;
    }

    /// <summary>Zerlegt <c>date(locale){muster}</c>; nur das erste von mehreren Mustern (<c>|</c>) gilt.</summary>
    private static (string Muster, CultureInfo Kultur)? Klausel(string bild)
    {
        string b = bild.Trim();
        CultureInfo kultur = CultureInfo.InvariantCulture;
        // The date prefix is optional: a bare pattern such as DD.MM.YYYY is used as it stands,
        // with the invariant culture.
        if (b.StartsWith("date", StringComparison.Ordinal))
        {
            b = b[4..];
            if (b.StartsWith('('))
            {
                int zu = b.IndexOf(')');
                if (zu < 0)
                {
                    return null;
                }
                try
                {
                    // Locale names use an underscore, so de_DE becomes de-DE; an unknown name
                    // keeps the invariant culture instead of failing.
                    kultur = CultureInfo.GetCultureInfo(b[1..zu].Replace('_', '-'));
                }
                catch (CultureNotFoundException)
                {
                }
                b = b[(zu + 1)..];
            }
            // Once the prefix is present, the braces are mandatory; a missing brace makes the
            // whole clause unusable.
            if (!b.StartsWith('{') || !b.EndsWith('}'))
            {
                return null;
            }
            b = b[1..^1];
        }
        int oder = b.IndexOf('|');
        // Only the text before the first bar counts, so A|B keeps A.
        return (oder >= 0 ? b[..oder] : b, kultur);
    }

    private static DateTime? Iso(string wert)
    {
        string[] formate = ["yyyy-MM-dd", "yyyyMMdd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ssK"];
        // AdjustToUniversal moves a time with an offset to UTC before the time part is dropped,
        // which can shift the day; a value in none of the four formats gives null.
        return DateTime.TryParseExact(wert, formate, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var d)
            ? d.Date : null;
    }

    /// <summary>Zerlegt das Muster in Zeichenlaeufe (Symbol, Laenge) und woertliche Texte.</summary>
    private static List<(char Symbol, int Laenge, string? Text)> Teile(string muster)
    {
        var teile = new List<(char, int, string?)>();
        // Each pass consumes one part: a quoted literal, a run of one pattern letter, or a single
        // other character. Inside quotes a doubled quote yields one quote, and an unclosed quote
        // runs to the end. For DD.MM the parts are (D,2), the literal dot and (M,2).
        for (int i = 0; i < muster.Length;)
        {
            char c = muster[i];
            if (c == '\'')
            {
                var text = new StringBuilder();
                i++;
                while (i < muster.Length)
                {
                    if (muster[i] == '\'')
                    {
                        if (i + 1 < muster.Length && muster[i + 1] == '\'')
                        {
                            text.Append('\'');
                            i += 2;
                            continue;
                        }
                        i++;
                        break;
                    }
                    text.Append(muster[i++]);
                }
                teile.Add(('\0', 0, text.ToString()));
                continue;
            }
            if (c is 'D' or 'J' or 'M' or 'E' or 'Y')
            {
                int n = 1;
                while (i + n < muster.Length && muster[i + n] == c)
                {
                    n++;
                }
                teile.Add((c, n, null));
                i += n;
                continue;
            }
            teile.Add(('\0', 0, c.ToString()));
            i++;
        }
        return teile;
    }

    private static string Schreibe(DateTime d, string muster, CultureInfo kultur)
    {
        DateTimeFormatInfo namen = kultur.DateTimeFormat;
        var aus = new StringBuilder();
        foreach (var (symbol, laenge, text) in Teile(muster))
        {
            // A single D or M letter is unpadded, and J pads to three digits. Three M or E letters
            // give the culture's abbreviated name, and more give the full name. A single E numbers
            // weekdays from 1 on Sunday, since DayOfWeek counts Sunday as 0. YY keeps the last two
            // digits, so 2031 gives 31; any other count of Y writes four digits.
            aus.Append((symbol, laenge) switch
            {
                ('\0', _) => text,
                ('D', 1) => d.Day.ToString(CultureInfo.InvariantCulture),
                ('D', _) => d.Day.ToString("00", CultureInfo.InvariantCulture),
                ('J', 1) => d.DayOfYear.ToString(CultureInfo.InvariantCulture),
                ('J', _) => d.DayOfYear.ToString("000", CultureInfo.InvariantCulture),
                ('M', 1) => d.Month.ToString(CultureInfo.InvariantCulture),
                ('M', 2) => d.Month.ToString("00", CultureInfo.InvariantCulture),
                ('M', 3) => namen.GetAbbreviatedMonthName(d.Month),
                ('M', _) => namen.GetMonthName(d.Month),
                ('E', 1) => (((int)d.DayOfWeek) + 1).ToString(CultureInfo.InvariantCulture),
                ('E', 3) => namen.GetAbbreviatedDayName(d.DayOfWeek),
                ('E', _) => namen.GetDayName(d.DayOfWeek),
                ('Y', 2) => (d.Year % 100).ToString("00", CultureInfo.InvariantCulture),
                ('Y', _) => d.Year.ToString("0000", CultureInfo.InvariantCulture),
            });
        }
        return aus.ToString();
    }

    private static DateTime? Lies(string wert, string muster, CultureInfo kultur)
    {
        DateTimeFormatInfo namen = kultur.DateTimeFormat;
        // Parts absent from the pattern keep these defaults: day 1, month 1, year 1900. p is the
        // read position in the value.
        int tag = 1, monat = 1, jahr = 1900, jahrestag = 0, p = 0;
        foreach (var (symbol, laenge, text) in Teile(muster))
        {
            if (symbol == '\0')
            {
                if (!wert.AsSpan(p).StartsWith(text, StringComparison.Ordinal))
                {
                    return null;
                }
                p += text!.Length;
                continue;
            }
            if ((symbol, laenge) is ('M', >= 3) or ('E', >= 3))
            {
                string[] liste = (symbol, laenge) switch
                {
                    ('M', 3) => namen.AbbreviatedMonthNames,
                    ('M', _) => namen.MonthNames,
                    ('E', 3) => namen.AbbreviatedDayNames,
                    _ => namen.DayNames,
                };
                // Names match case-insensitively as a prefix at p, taking the first hit in array
                // order; empty entries are skipped so they cannot match anywhere. A matched day
                // name is consumed but never checked against the date.
                int treffer = Array.FindIndex(liste, n => n.Length > 0 && wert.AsSpan(p).StartsWith(n, StringComparison.OrdinalIgnoreCase));
                if (treffer < 0)
                {
                    return null;
                }
                p += liste[treffer].Length;
                if (symbol == 'M')
                {
                    monat = treffer + 1;
                }
                continue;
            }
            // Einstellige Symbole lesen bis zu zwei (J bis drei, Y bis vier) Ziffern, mehrstellige genau so viele.
            int hoechstens = laenge > 1 ? laenge : symbol switch { 'J' => 3, 'Y' => 4, _ => 2 };
            int anfang = p;
            while (p < wert.Length && p - anfang < hoechstens && char.IsAsciiDigit(wert[p]))
            {
                p++;
            }
            // A multi-letter symbol needs exactly its count of digits: DD fails on 7. while D
            // reads 7. At most four digits are read, so the parse cannot overflow.
            if (p == anfang || (laenge > 1 && p - anfang != laenge))
            {
                return null;
            }
            int zahl = int.Parse(wert.AsSpan(anfang, p - anfang), CultureInfo.InvariantCulture);
            switch (symbol)
            {
                case 'D': tag = zahl; break;
                case 'M': monat = zahl; break;
                case 'J': jahrestag = zahl; break;
                // A two-letter year always lands in the 2000s, so 31 becomes 2031; other counts
                // are taken literally.
                case 'Y': jahr = laenge == 2 ? 2000 + zahl : zahl; break;
            }
        }
        // Leftover characters, or a year or month out of range, reject the value.
        if (p != wert.Length || jahr is < 1 or > 9999 || monat is < 1 or > 12)
        {
            return null;
        }
        if (jahrestag > 0)
        {
            // A day of year takes precedence over day and month: 60 yields the 60th day of the
            // year, and a number past the year's length gives null.
            return jahrestag <= (DateTime.IsLeapYear(jahr) ? 366 : 365) ? new DateTime(jahr, 1, 1).AddDays(jahrestag - 1) : null;
        }
        // The day is checked against the month length, so an impossible day gives null rather than
        // an exception.
        return tag >= 1 && tag <= DateTime.DaysInMonth(jahr, monat) ? new DateTime(jahr, monat, tag) : null;
    }
}
