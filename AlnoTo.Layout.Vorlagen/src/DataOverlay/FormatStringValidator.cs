/*
 * Decides whether a format string can be used for numbers or for dates, in two stages. First a
 * shape check runs on the characters that BarePlatzhalter leaves after dropping quoted runs and
 * escaped characters. Then a fixed sample value is formatted under the invariant culture, and a
 * FormatException from that trial, caught in ZifferformatPassiert, rejects the format. The shape
 * check runs first, so the trial is only attempted for formats that pass it.
 */
namespace DataOverlay;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

internal static class FormatStringValidator
{
    const string DatumsKennzeichen = "dMyHhmsfFtzK";

    // Prüft, ob `format` ein anwendbares Zahlenformat ist.
    public static bool IsValidNumberFormat(string format)
    {
        // Kurzformat: ein bekanntes Zeichen plus ausschließlich Ziffern.
        var kurzformat = format.Length is > 0 and <= 3
            && Resources.StringTable.GetString14().Contains(format[0])
            && format.AsSpan(1).IndexOfAnyExceptInRange('0', '9') < 0;

        // Ausdrucksformat: mindestens ein Platzhalter (`#` oder `0`) außerhalb
        // von Anführungszeichen und kein Buchstabe außer dem Exponenten `E`/`e`.
        var ausdrucksformat = BarePlatzhalter(format).Any(static zeichen => zeichen == '#' || zeichen == '0') &&
                !BarePlatzhalter(format).Any(static zeichen =>
                    char.IsLetter(zeichen) && zeichen is not ('E' or 'e'));

        // The `&&` short-circuits, so the trial formatting runs only after a shape check has
        // passed; the sample decimal is 12345 with scale 1, that is 1234.5.
        return (kurzformat || ausdrucksformat) && ZifferformatPassiert(() =>
        {
            return new decimal(12345, 0, 0, false, 1).ToString(format, CultureInfo.InvariantCulture);
        });
    }

    // Prüft, ob `format` ein anwendbares Datumsformat ist.
    public static bool IsValidDateFormat(string format)
    {
        var kurzformat = format.Length == 1 && Resources.StringTable.GetString15().Contains(format[0]);
        // Excluding `#` and `0` outside quotes keeps a number-style expression from also passing
        // as a date format.
        var ausdrucksformat = format.Length > 1
            && BarePlatzhalter(format).Any(static zeichen => Resources.StringTable.GetString408().Contains(zeichen))
            && !BarePlatzhalter(format).Any(static zeichen => zeichen is '#' or '0');

        return (kurzformat || ausdrucksformat) && ZifferformatPassiert(() =>
        {
            return new DateTimeOffset(2026, 10, 28, 14, 30, 0, TimeSpan.Zero).ToString(format, CultureInfo.InvariantCulture);
        });
    }

    // Die Zeichen des Formats außerhalb von Anführungszeichen; ein mit `\`
    // maskiertes Zeichen wird übersprungen.
    static IEnumerable<char> BarePlatzhalter(string picture)
    {
        // Holds the quote character that opened the current literal run. Only that same character
        // closes it, and a run that is never closed hides the rest of the string.
        char? offenerStich = null;
        for (var i = 0; i < picture.Length; i++)
        {
            var zeichen = picture[i];
            if (offenerStich is { } stich)
            {
                if (zeichen == stich)
                {
                    offenerStich = null;
                }
                continue;
            }

            if (zeichen == '"' || zeichen == '\'')
            {
                offenerStich = zeichen;
                continue;
            }

            if (zeichen == '\\')
            {
                // Skips the escaped character; a trailing backslash simply ends the loop.
                i++;
                continue;
            }

            yield return zeichen;
        }
    }

    static bool ZifferformatPassiert(Func<string> formatiere)
    {
        try
        {
            formatiere();
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
