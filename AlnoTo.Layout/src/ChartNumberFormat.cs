/*
 * Turns a double and an Excel-style format code into display text. Format first checks with
 * IsSupported that every section parses, then splits the code with SplitSections and picks a
 * section by the sign of the value. TryParseSection breaks that section into literal and code
 * tokens and hands them to TryParseNumber or TryParseDate, which build a NumericFormat or
 * DateFormat whose Render produces the text. Codes that fail to parse fall back to General, and
 * non-finite values give an empty string. Nothing is cached, so every call parses the code again
 * and the class holds no shared state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace AlnoTo.Layout;

/// <summary>
/// Evaluates Excel-style <c>numFmt</c> codes for chart data labels, ticks, and cell values. Supports numeric
/// codes with thousands separators, decimals, percent and scientific notation, as well as day, month, year,
/// hour, minute and second codes. Currency symbols render literally and colour tags are skipped; locale,
/// currency and condition tags, fills and fractions fall back to <c>General</c>.
/// </summary>
public static class ChartNumberFormat {
    /// <summary>
    /// Whether <paramref name="code" /> can be rendered by <see cref="Format" /> without falling back to
    /// <c>General</c>.
    /// </summary>
    public static bool IsSupported(string? code) {
        // Blank, null and the recognised General spellings count as supported without parsing.
        if (IsGeneral(code)) {
            return true;
        }

        // A code is supported only if all of its first three sections parse, so one bad section,
        // such as a fill in the zero section, sends every value to General.
        return SplitSections(code).All(f => TryParseSection(f, out _));
    }
    /// <summary>Formats <paramref name="value" /> with <paramref name="code" />.</summary>
    public static string Format(double value, string? code) {
        // NaN and infinities produce empty text rather than General output.
        if (!double.IsFinite(value)) {
            return string.Empty;
        }
        if (IsGeneral(code) || !IsSupported(code)) {
            return General(value);
        }

        var sections = SplitSections(code);
        var sectionIndex = 0;
        var useAbs = false;
        // The negative section takes the absolute value, so its own text supplies any sign. With
        // two sections, zero uses the first section. With the code 0; a negative value selects an
        // empty section, which parses as text with no parts.
        if (value < 0 && sections.Count >= 2) {
            sectionIndex = 1;
            useAbs = true;
        } else if (value == 0 && sections.Count >= 3) {
            sectionIndex = 2;
        }

        // The parse result can be ignored because IsSupported above has already parsed every
        // section successfully.
        TryParseSection(sections[sectionIndex], out var format);
        var number = useAbs ? Math.Abs(value) : value;
        try {
            return format.Render(number);
        } catch (ArgumentException) {
            // The fallback formats the original signed value, not the absolute one.
            return General(value);
        }
    }
    /// <summary>
    /// The <c>General</c> format: rounded to 10 decimal places, with the scientific form for very large or very
    /// small magnitudes.
    /// </summary>
    public static string General(double value) {
        if (!double.IsFinite(value)) {
            return string.Empty;
        }
        var magnitude = Math.Abs(value);
        // Zero is excluded so that it reaches the plain path. Magnitudes of 1e11 or more, or below
        // 1e-9, use the scientific format ChartNumberFormatStrings.MB.
        if (magnitude != 0 && (magnitude >= 1e11 || magnitude < 1e-9)) {
            return value.ToString(ChartNumberFormatStrings.MB, CultureInfo.InvariantCulture);
        }

        // Rounding to 10 places before formatting trims binary noise. For example, 0.1 + 0.2 gives
        // 0.3 rather than 0.30000000000000004.
        var rounded = Math.Round(value, 10);
        var text = rounded.ToString("0.##########", CultureInfo.InvariantCulture);
        // One specific text result, ChartNumberFormatStrings.MN, is swapped for
        // ChartNumberFormatStrings.MS.
        return text == ChartNumberFormatStrings.MN ? ChartNumberFormatStrings.MS : text;
    }
    /// <summary>
    /// The first two names match case-insensitively, but ChartNumberFormatStrings.MW must match
    /// exactly.
    /// </summary>
    private static bool IsGeneral(string? code) => string.IsNullOrWhiteSpace(code)
        || code.Equals(ChartNumberFormatStrings.rj, StringComparison.OrdinalIgnoreCase)
        || code.Equals(ChartNumberFormatStrings.MH, StringComparison.OrdinalIgnoreCase)
        || code == ChartNumberFormatStrings.MW;
    /// <summary>
    /// Splits on semicolons outside double quotes and keeps quotes and backslash escapes in the
    /// section text for TryParseSection. For example, 0;"a;b" gives two sections, and 0\;0 stays
    /// one section.
    /// </summary>
    private static List<string> SplitSections(string code) {
        var list = new List<string>();
        var sb = new StringBuilder();
        var inQuote = false;
        for (var i = 0; i < code.Length; i++) {
            var c = code[i];
            if (c == '"') {
                inQuote = !inQuote;
            } else if (c == '\\' && !inQuote && i + 1 < code.Length) {
                sb.Append(c).Append(code[++i]);
                continue;
            } else if (c == ';' && !inQuote) {
                list.Add(sb.ToString());
                sb.Clear();
                continue;
            }

            sb.Append(c);
        }

        // The last section is added even when empty, so a code ending in a semicolon yields an
        // empty final section.
        list.Add(sb.ToString());
        // Keep at most the positive, negative and zero sections.
        return list.Take(3).ToList();
    }
    /// <summary>
    /// Produces (Literal, Value) tokens. Literal tokens are printed as they stand. Code tokens are
    /// single characters from the listed set, and their characters decide whether the section is
    /// numeric, a date or plain text.
    /// </summary>
    private static bool TryParseSection(string section, out SectionFormat parsed) {
        parsed = null;
        var tokens = new List<(bool Literal, string Value)>();
        for (var i = 0; i < section.Length; i++) {
            var c = section[i];
            // An unclosed quote makes the whole section unsupported.
            if (c == '"') {
                var end = section.IndexOf('"', i + 1);
                if (end < 0) {
                    return false;
                }

                tokens.Add((true, section[(i + 1)..end]));
                i = end;
            } else if (c == '\\' && i + 1 < section.Length) {
                tokens.Add((true, section[++i].ToString()));
            } else if (c == '_' && i + 1 < section.Length) {
                tokens.Add((true, ChartNumberFormatStrings.Oc));
                i++; // the next character only reserves width
            } else if (c == '[') {
                var end = section.IndexOf(']', i + 1);
                if (end < 0) {
                    return false;
                }

                var bracket = section[(i + 1)..end];
                // Locale, currency and condition tags are not supported; other tags such as colours are skipped.
                if (bracket.StartsWith('$') || bracket.StartsWith('<') || bracket.StartsWith('>')
                    || bracket.StartsWith('=')) {
                    return false;
                }

                // Other bracket tags add no token at all, so they leave no trace in the output.
                i = end;
            } else if (c is '*' or '/' or '?') {
                // Fill and fraction syntax is not supported.
                return false;
            } else if (c is ' ' or '$' or '%' or ')' or '(' or '+' or '-' or ':' or '.' or '0' or '#' or ','
                or 'D' or 'M' or 'Y' or 'd' or 'm' or 'y' or 'S' or 's' or 'H' or 'h' or 'E' or 'e' or '€') {
                // Unquoted letters from this set count as codes even inside words. For example, in
                // 0 units the s is a date code, so the section mixes numeric and date codes and is
                // rejected.
                tokens.Add((false, c.ToString()));
            } else {
                // Any other character, such as an unquoted letter outside the set, is kept as
                // literal text.
                tokens.Add((true, c.ToString()));
            }
        }

        // Decide numeric vs date from the non-literal tokens; a mix of both is not supported.
        var rest = string.Concat(tokens.Where(t => !t.Literal).Select(t => t.Value));
        // The numeric and date tests look only at code tokens, so quoted or escaped 0, # or date
        // letters never affect the choice.
        var numeric = rest.Contains('0') || rest.Contains('#');
        var date = rest.IndexOfAny(new[] { 'd', 'D', 'm', 'M', 'y', 'Y', 'h', 'H', 's', 'S' }) >= 0;
        if (numeric && !date) {
            return TryParseNumber(tokens, out parsed);
        }

        if (date && !numeric) {
            return TryParseDate(tokens, out parsed);
        }

        // Sections without digit or date placeholders render their text as it stands.
        if (!numeric && !date && rest.IndexOfAny(new[] { 'E', 'e' }) < 0) {
            // A text-only section is rendered by DateFormat because all of its parts are literal.
            parsed = new DateFormat(
                [.. tokens.Select(t => (Literal: true, t.Value))]);
            return true;
        }

        // Reached when digit and date codes are mixed, or when E or e appears without any
        // placeholder.
        return false;
    }
    /// <summary>
    /// Walks the tokens once, splitting them into prefix, number and suffix. It counts required
    /// integer digits (intMin) and required and optional decimals (minDecimals, maxDecimals), and
    /// records thousands grouping, percent count and an exponent pattern for NumericFormat.
    /// </summary>
    private static bool TryParseNumber(List<(bool Literal, string Value)> tokens, out SectionFormat parsed) {
        parsed = null;
        var prefix = new StringBuilder();
        var suffix = new StringBuilder();
        var intMin = 0;
        var minDecimals = 0;
        var maxDecimals = 0;
        var percentCount = 0;
        var thousands = false;
        var afterPoint = false;   // past the decimal point
        var inNumber = false;     // a digit placeholder has been seen
        var pastNumber = false;   // the number part has ended
        string exponent = null;

        for (var i = 0; i < tokens.Count; i++) {
            var (literal, value) = tokens[i];
            // A percent token is counted for scaling and also printed. It goes into the prefix
            // before any placeholder and into the suffix after one.
            if (!literal && value == ChartNumberFormatStrings.MX) {
                percentCount++;
                (inNumber ? suffix : prefix).Append('%');
                continue;
            }

            // MV and MY are digit placeholders. Oa and OA only act as placeholders once a digit
            // has started the number and before it has ended; elsewhere they become prefix or
            // suffix text.
            var isDigit = !literal && (value == ChartNumberFormatStrings.MV || value == ChartNumberFormatStrings.MY);
            var isPlaceholder = isDigit
                || (!literal && inNumber && !pastNumber
                    && (value == ChartNumberFormatStrings.Oa || value == ChartNumberFormatStrings.OA));
            // Ob or OB only starts an exponent inside the number and when the next token is a My
            // or MZ sign. Otherwise it falls to the text branch.
            var isExponent = !literal && (value == ChartNumberFormatStrings.Ob || value == ChartNumberFormatStrings.OB)
                && inNumber && !pastNumber && i + 1 < tokens.Count
                && (tokens[i + 1].Value == ChartNumberFormatStrings.My || tokens[i + 1].Value == ChartNumberFormatStrings.MZ);

            if (isExponent) {
                // E followed by a sign and one or more zeroes.
                var signToken = tokens[i + 1].Value;
                var exponentDigits = 0;
                var j = i + 2;
                // Counts consecutive MV code tokens after the sign. Any other token ends the
                // exponent digits.
                for (; j < tokens.Count && !tokens[j].Literal && tokens[j].Value == ChartNumberFormatStrings.MV;
                     j++) {
                    exponentDigits++;
                }

                if (exponentDigits == 0) {
                    return false;
                }

                exponent = ChartNumberFormatStrings.Ob + (signToken == ChartNumberFormatStrings.My
                                                         ? ChartNumberFormatStrings.My
                                                         : ChartNumberFormatStrings.MZ)
                    + new string('0', exponentDigits);
                pastNumber = true;
                // Setting i to j - 1 makes the loop increment land on the first token after the
                // exponent digits.
                i = j - 1;
            } else if (isPlaceholder && !pastNumber) {
                inNumber = true;
                if (value == ChartNumberFormatStrings.MV) {
                    // MV before the decimal point raises intMin, while MY before the point adds
                    // nothing. After the point, MV raises both decimal counts and MY raises only
                    // maxDecimals. For example, 0.0# gives intMin 1, minDecimals 1 and maxDecimals
                    // 2.
                    if (!afterPoint) {
                        intMin++;
                    } else {
                        // Required decimals cannot follow optional ones.
                        if (maxDecimals != minDecimals) {
                            return false;
                        }

                        minDecimals++;
                        maxDecimals++;
                    }
                } else if (value == ChartNumberFormatStrings.MY) {
                    if (afterPoint) {
                        maxDecimals++;
                    }
                } else if (value == ChartNumberFormatStrings.OA) {
                    if (afterPoint) {
                        return false;
                    }

                    afterPoint = true;
                } else if (value == ChartNumberFormatStrings.Oa) {
                    if (afterPoint) {
                        return false;
                    }

                    thousands = true;
                }
            } else {
                // Any other text is prefix before the number and suffix after it; digits after the suffix
                // started are not supported.
                if (isDigit) {
                    return false;
                }

                if (inNumber) {
                    pastNumber = true;
                    suffix.Append(value);
                } else {
                    prefix.Append(value);
                }
            }
        }

        // A section needs at least one placeholder, at most 15 decimals and at most two percent
        // tokens.
        if (!inNumber || maxDecimals > 15 || percentCount > 2) {
            return false;
        }

        parsed = new NumericFormat(prefix.ToString(), suffix.ToString(), intMin, minDecimals, maxDecimals,
                                   thousands, percentCount, exponent);
        return true;
    }
    /// <summary>
    /// Groups consecutive same-letter date codes, ignoring case, into runs and maps each run to a
    /// key for DateFormat.Render. Any run length without a mapping rejects the section. Literal
    /// tokens and code characters that are not date letters are copied as literal parts.
    /// </summary>
    private static bool TryParseDate(List<(bool Literal, string Value)> tokens, out SectionFormat parsed) {
        parsed = null;
        var date = new List<(bool Literal, string Value)>();
        // This flag is set by an hour run and cleared by a day or year run. While it is set, an m
        // run gets the ChartNumberFormatStrings.rw key instead of aV or OF.
        var twelveHour = false;
        for (var i = 0; i < tokens.Count; i++) {
            var (literal, value) = tokens[i];
            if (literal || !(char.ToLowerInvariant(value[0]) is 'd' or 'h' or 'm' or 's' or 'y')) {
                date.Add(new(true, value));
                continue;
            }

            var letter = char.ToLowerInvariant(value[0]);
            var run = 1;
            while (i + run < tokens.Count && !tokens[i + run].Literal
                   && char.ToLowerInvariant(tokens[i + run].Value[0]) == letter) {
                run++;
            }

            i += run - 1;
            // Finds the next date-letter code after this run, skipping separators. For example, in
            // mm:ss the m run sees s next, so it also takes the rw key.
            var beforeSeconds = tokens.Skip(i + 1)
                .FirstOrDefault(t => !t.Literal && "dhmsy".Contains(char.ToLowerInvariant(t.Value[0])))
                .Value is string next && char.ToLowerInvariant(next[0]) == 's';
            var direct = letter switch {
                'd' => run switch { 1 => ChartNumberFormatStrings.MQ, 2 => ChartNumberFormatStrings.OC, _ => null },
                'm' => run switch {
                    1 => twelveHour || beforeSeconds ? ChartNumberFormatStrings.rw : ChartNumberFormatStrings.aV,
                    2 => twelveHour || beforeSeconds ? ChartNumberFormatStrings.rw : ChartNumberFormatStrings.OF,
                    _ => null
                },
                'y' => run switch { 2 => ChartNumberFormatStrings.OG, 4 => ChartNumberFormatStrings.OY, _ => null },
                'h' => run switch { 1 => ChartNumberFormatStrings.aR, 2 => ChartNumberFormatStrings.OH, _ => null },
                's' => run switch { 1 => ChartNumberFormatStrings.OI, 2 => ChartNumberFormatStrings.OJ, _ => null },
                _ => null
            };
            // Run lengths with no mapping, such as three or more d letters or a single y, make the
            // section unsupported.
            if (direct == null) {
                return false;
            }

            if (letter == 'h') {
                twelveHour = true;
            } else if (letter is 'd' or 'y') {
                twelveHour = false;
            }

            // The stored key must equal one of the string cases in DateFormat.Render; any other
            // string renders as empty text.
            date.Add(new(false, direct));
        }

        parsed = new DateFormat(date);
        return true;
    }
    private abstract class SectionFormat {
        public abstract string Render(double value);
    }
    /// <summary>
    /// Builds a .NET custom numeric format string from the parsed counts and applies it with the
    /// invariant culture, then wraps the result in the prefix and suffix.
    /// </summary>
    private sealed class NumericFormat(string prefix, string suffix, int intMin, int minDecimals, int maxDecimals,
        bool thousands, int percent, string exponent) : SectionFormat {
        public override string Render(double value) {
            // Each percent token multiplies by 100. For example, 0.125 with one percent becomes
            // 12.5, and two percent tokens give 1250.
            var scaled = value * Math.Pow(100, percent);
            // At least one required integer digit is used. For example, intMin 1, minDecimals 1
            // and maxDecimals 2 give the body 0.0#, which renders 3.14159 as 3.14 and 2.5 as 2.5.
            var intPart = new string('0', Math.Max(1, intMin));
            var fracPart = new string('0', minDecimals) + new string('#', maxDecimals - minDecimals);
            string number;
            if (exponent != null) {
                // Thousands grouping is not applied in the scientific path.
                var scientific = intPart + (fracPart.Length > 0 ? "." + fracPart : string.Empty) + exponent;
                number = scaled.ToString(scientific, CultureInfo.InvariantCulture);
            } else {
                var body = (thousands ? ChartNumberFormatStrings.Oe : string.Empty) + intPart
                    + (fracPart.Length > 0 ? "." + fracPart : string.Empty);
                // With no required integer digit, the body uses ChartNumberFormatStrings.MY for
                // the integer part instead.
                if (intMin == 0) {
                    // '#' integer part: drop the leading zero entirely when the value is < 1.
                    body = (thousands ? ChartNumberFormatStrings.Oe : string.Empty) + ChartNumberFormatStrings.MY
                        + (fracPart.Length > 0 ? "." + fracPart : string.Empty);
                }

                number = scaled.ToString(body, CultureInfo.InvariantCulture);
                // Empty output, or output equal to ChartNumberFormatStrings.MZ, gets
                // ChartNumberFormatStrings.MV appended so a digit is always shown.
                if (number.Length == 0 || number == ChartNumberFormatStrings.MZ) {
                    number += ChartNumberFormatStrings.MV;
                }
            }

            return prefix + number + suffix;
        }
    }
    private sealed class DateFormat(List<(bool Literal, string Value)> parts) : SectionFormat {
        public override string Render(double value) {
            // Values outside this range are rendered with General instead of as a date.
            if (value is < -657435 or > 2958465) {
                return General(value);
            }

            // Serials below 60 are shifted by one day. For example, serial 1 becomes OLE date 2,
            // which is 1 January 1900, while serials from 60 up pass unchanged. The fractional
            // part supplies the time of day.
            var d = DateTime.FromOADate(value < 60 ? value + 1 : value);
            var sb = new StringBuilder();
            foreach (var (literal, s) in parts) {
                if (literal) {
                    sb.Append(s);
                    continue;
                }

                // yy keeps the last two digits of the year, for example 2024 gives 24. Keys
                // without a case here add nothing.
                sb.Append(s switch {
                    "d" => d.Day.ToString(CultureInfo.InvariantCulture),
                    "dd" => d.Day.ToString(ChartNumberFormatStrings.OD, CultureInfo.InvariantCulture),
                    "m" => d.Month.ToString(CultureInfo.InvariantCulture),
                    "mm" => d.Month.ToString(ChartNumberFormatStrings.OD, CultureInfo.InvariantCulture),
                    "yy" => (d.Year % 100).ToString(ChartNumberFormatStrings.OD, CultureInfo.InvariantCulture),
                    "yyyy" => d.Year.ToString(ChartNumberFormatStrings.Od, CultureInfo.InvariantCulture),
                    "h" => d.Hour.ToString(CultureInfo.InvariantCulture),
                    "hh" => d.Hour.ToString(ChartNumberFormatStrings.OD, CultureInfo.InvariantCulture),
                    "mmm" => d.Minute.ToString(ChartNumberFormatStrings.OD, CultureInfo.InvariantCulture),
                    "s" => d.Second.ToString(CultureInfo.InvariantCulture),
                    "ss" => d.Second.ToString(ChartNumberFormatStrings.OD, CultureInfo.InvariantCulture),
                    _ => string.Empty
                });
            }

            return sb.ToString();
        }
    }
}
