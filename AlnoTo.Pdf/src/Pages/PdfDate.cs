/*
 * Converts between DateTimeOffset values and PDF date strings. Format fills a composite format
 * string from the string table with the date fields, an offset sign and the absolute offset hours
 * and minutes, using the invariant culture. TryParse strips an optional two-character prefix and
 * reads fixed-width digit groups through ReadDigits, which shares its cursor by ref so each group
 * starts where the previous one ended. Only the year is required; later groups fall back to
 * defaults, then an optional Z or signed offset is read. Bad input yields null rather than an
 * exception.
 */
namespace AlnoTo.Pdf.Pages
{
    using System;
    using global::Resources;

    /// <summary>Formats and parses PDF date strings (D: syntax).</summary>
    public static class PdfDate
    {
        /// <summary>Formats a DateTimeOffset as a PDF date string.</summary>
        /// <param name="value">The date.</param>
        /// <returns>The formatted date string.</returns>
        public static string Format(DateTimeOffset value)
        {
            TimeSpan offset = value.Offset;
            // The sign comes from the whole offset because Hours and Minutes are both negative for
            // negative offsets; for -05:30 this gives '-' with 5 and 30.
            char ch = ((offset < TimeSpan.Zero) ? '-' : '+');
            int num = Math.Abs(offset.Hours);
            int num2 = Math.Abs(offset.Minutes);
            return System.FormattableString.Invariant(System.Runtime.CompilerServices.FormattableStringFactory.Create(StringTable.bl(), 
                new object[9] { value.Year, value.Month, value.Day, value.Hour, value.Minute, value.Second, ch, num, num2 }
                )
            );
        }

        /// <summary>Parses a PDF date string; missing or invalid input returns null.</summary>
        /// <param name="value">The raw date string.</param>
        /// <returns>The date or null.</returns>
        public static DateTimeOffset? TryParse(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            try
            {
                ReadOnlySpan<char> readOnlySpan = value.AsSpan();
                if (readOnlySpan.StartsWith(StringTable.bM().AsSpan()))
                {
                    readOnlySpan = readOnlySpan.Slice(2);
                }

                int index = 0;
                // Fewer than four leading digits fails the whole parse, so a bare prefix returns
                // null.
                if (!ReadDigits(readOnlySpan, ref index, 4, out var year))
                {
                    return default(DateTimeOffset?);
                }

                // A failed group leaves the cursor in place, so "D:202305" yields 1 May 2023 at
                // midnight with a zero offset.
                int month = (ReadDigits(readOnlySpan, ref index, 2, out var parsedMonth) ? parsedMonth : 1);
                int day = (ReadDigits(readOnlySpan, ref index, 2, out var parsedDay) ? parsedDay : 1);
                int hour = (ReadDigits(readOnlySpan, ref index, 2, out var parsedHour) ? parsedHour : 0);
                int minute = (ReadDigits(readOnlySpan, ref index, 2, out var parsedMinute) ? parsedMinute : 0);
                int second = (ReadDigits(readOnlySpan, ref index, 2, out var parsedSecond) ? parsedSecond : 0);
                TimeSpan offset = TimeSpan.Zero;
                // Trailing characters other than Z, z, + or - are ignored and leave the offset at
                // zero.
                if (index < readOnlySpan.Length)
                {
                    char c = readOnlySpan[index];
                    char c2;
                    bool flag = ((c2 = c) == 'Z' || c2 == 'z');
                    if (flag)
                    {
                        offset = TimeSpan.Zero;
                        index++;
                    }
                    else
                    {
                        flag = ((c2 == '+' || c2 == '-'));
                        if (flag)
                        {
                            bool flag2 = c == '-';
                            index++;
                            int offsetHours = (ReadDigits(readOnlySpan, ref index, 2, out var parsedOffsetHours) ? parsedOffsetHours : 0);
                            // The apostrophe between offset hours and minutes is optional, so
                            // "+05'30" and "+0530" both give five and a half hours.
                            if (index < readOnlySpan.Length && readOnlySpan[index] == '\'')
                            {
                                index++;
                            }

                            int offsetMinutes = (ReadDigits(readOnlySpan, ref index, 2, out var parsedOffsetMinutes) ? parsedOffsetMinutes : 0);
                            TimeSpan timeSpan = new TimeSpan(offsetHours, offsetMinutes, 0);
                            offset = (flag2 ? (-timeSpan) : timeSpan);
                        }
                    }
                }

                // Day is only checked against 1 here; its upper bound depends on year and month
                // and is checked next.
                if (month < 1 || month > 12 || day < 1 || hour < 0 || hour > 23 || minute < 0 || minute > 59 || second < 0 || second > 59)
                {
                    return default(DateTimeOffset?);
                }

                // DaysInMonth accounts for leap years: February 2024 gives 29 and February 2023
                // gives 28.
                var num = DateTime.DaysInMonth(year, month);
                if (day > num)
                {
                    return default(DateTimeOffset?);
                }

                // Year 0000 or an offset beyond fourteen hours makes the framework throw
                // ArgumentOutOfRangeException, which the handler below turns into null.
                return new DateTimeOffset(year, month, day, hour, minute, second, offset);
            }
            catch (ArgumentOutOfRangeException)
            {
                return default(DateTimeOffset?);
            }
            catch (FormatException)
            {
                return default(DateTimeOffset?);
            }
        }

        /// <summary>Reads a fixed-width unsigned integer from a span.</summary>
        /// <param name="span">The span.</param>
        /// <param name="index">The read index, advanced on success.</param>
        /// <param name="count">The number of digits.</param>
        /// <param name="value">The parsed value.</param>
        /// <returns>True on success.</returns>
        private static bool ReadDigits(ReadOnlySpan<char> span, ref int index, int count, out int value)
        {
            value = 0;
            // Running past the end fails without moving the cursor.
            if (index + count > span.Length)
            {
                return false;
            }

            for (int i = 0; i < count; i++)
            {
                var c2 = span[index + i];
                if (c2 < '0' || c2 > '9')
                {
                    return false;
                }

                // Subtracting 48, the code of '0', gives the digit value, so '7' adds 7.
                value = value * 10 + (c2 - 48);
            }

            // The cursor moves only after every digit is checked, so a partial match consumes
            // nothing.
            index += count;
            return true;
        }
    }
}
