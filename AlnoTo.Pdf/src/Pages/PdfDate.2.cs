/*
 * Converts between DateTimeOffset values and PDF date strings. Format always writes every
 * component plus an apostrophe-delimited offset. TryParse walks the text with one cursor that only
 * TryTakeDigits advances, reading fixed-width digit groups in order and defaulting any group it
 * cannot read. Range checks run only after the whole string is consumed, and out-of-range values
 * yield null rather than an exception.
 */
using System;

namespace AlnoTo.Pdf.Pages;

/// <summary>
/// Parses and formats PDF date strings ("D:YYYYMMDDHHmmSSOHH'mm'") — including
/// the ubiquitous apostrophe-less timezone variants (<c>+0530</c>, <c>+05'30</c>)
/// produced by real-world Producers.
/// </summary>
public static class PdfDate
{
    /// <summary>Formats a date as "D:YYYYMMDDHHmmSSOHH'mm'".</summary>
    public static string Format(DateTimeOffset value)
    {
        TimeSpan offset = value.Offset;
        char sign = offset < TimeSpan.Zero ? '-' : '+';
        // The sign is written separately, so the components are made positive; an offset of -05:30
        // becomes sign '-', hours 5, minutes 30, giving "-05'30'".
        int hours = Math.Abs(offset.Hours);
        int minutes = Math.Abs(offset.Minutes);
        return FormattableString.Invariant($"D:{value.Year:D4}{value.Month:D2}{value.Day:D2}{value.Hour:D2}{value.Minute:D2}{value.Second:D2}{sign}{hours:D2}'{minutes:D2}'");
    }

    /// <summary>Parses "D:YYYYMMDDHHmmSS[OHH['mm[']]]"; missing components default to their minimum / UTC. Null on malformed input.</summary>
    public static DateTimeOffset? TryParse(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        try
        {
            ReadOnlySpan<char> span = value.AsSpan();
            if (span.StartsWith("D:".AsSpan()))
            {
                span = span[2..];
            }

            int position = 0;
            // The year is the only required component; without four leading digits there is no
            // date.
            if (!TryTakeDigits(span, ref position, 4, out int year))
            {
                return null;
            }

            // A failed group leaves the cursor where it was, so every later group fails on the
            // same characters too; "D:2023" parses as 1 January 2023, 00:00:00 UTC.
            int month = TryTakeDigits(span, ref position, 2, out int m) ? m : 1;
            int day = TryTakeDigits(span, ref position, 2, out int d) ? d : 1;
            int hour = TryTakeDigits(span, ref position, 2, out int h) ? h : 0;
            int minute = TryTakeDigits(span, ref position, 2, out int mi) ? mi : 0;
            int second = TryTakeDigits(span, ref position, 2, out int se) ? se : 0;
            TimeSpan offset = TimeSpan.Zero;
            // Anything after the seconds other than Z, + or - leaves the offset at UTC, and
            // characters after the offset are ignored.
            if (position < span.Length)
            {
                char sign = span[position];
                if (sign is 'Z' or 'z')
                {
                    offset = TimeSpan.Zero;
                    position++;
                }
                else if (sign is '+' or '-')
                {
                    bool negative = sign == '-';
                    position++;
                    int offsetHours = TryTakeDigits(span, ref position, 2, out int oh) ? oh : 0;
                    // The apostrophe after the hours is optional, so "+0530" and "+05'30" both
                    // give 05:30, and the closing apostrophe is never read.
                    if (position < span.Length && span[position] == '\'')
                    {
                        position++;
                    }

                    int offsetMinutes = TryTakeDigits(span, ref position, 2, out int om) ? om : 0;
                    var magnitude = new TimeSpan(offsetHours, offsetMinutes, 0);
                    offset = negative ? -magnitude : magnitude;
                }
            }

            // Years below 1 or offsets beyond ±14 hours pass this check, but DaysInMonth or the
            // DateTimeOffset constructor then throws ArgumentOutOfRangeException, which the catch
            // turns into null.
            if (month is < 1 or > 12 || day < 1 || hour is < 0 or > 23 || minute is < 0 or > 59 || second is < 0 or > 59)
            {
                return null;
            }

            int daysInMonth = DateTime.DaysInMonth(year, month);
            if (day > daysInMonth)
            {
                return null;
            }

            return new DateTimeOffset(year, month, day, hour, minute, second, offset);
        }
        catch (Exception exception) when (exception is ArgumentOutOfRangeException or FormatException)
        {
            return null;
        }
    }

    private static bool TryTakeDigits(ReadOnlySpan<char> span, ref int pos, int count, out int value)
    {
        value = 0;
        // Reading past the end would throw, so a short tail counts as a missing group.
        if (pos + count > span.Length)
        {
            return false;
        }

        for (int i = 0; i < count; i++)
        {
            char c = span[pos + i];
            if (c is < '0' or > '9')
            {
                return false;
            }

            value = (value * 10) + (c - '0');
        }

        // The cursor moves only after all digits are read, so a partial group such as "1x"
        // consumes nothing.
        pos += count;
        return true;
    }
}
