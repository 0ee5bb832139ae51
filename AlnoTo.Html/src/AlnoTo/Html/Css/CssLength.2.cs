using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace AlnoTo.Html.Css;

/// <summary>Contextual values used to resolve CSS units consistently with the rendering engine.</summary>
/// <param name="FontSize">The current element font size in points; governs <c>em</c>, <c>ex</c>, and <c>ch</c>.</param>
/// <param name="RootFontSize">The root document font size in points; governs <c>rem</c>.</param>
/// <param name="PercentageBase">The base used by <c>%</c>, in points (for example the relevant horizontal dimension).</param>
/// <param name="ViewportWidth">The available viewport width, in points; governs <c>vw</c>. Zero when not applicable.</param>
/// <param name="ViewportHeight">The available viewport height, in points; governs <c>vh</c>. Zero when not applicable.</param>
public readonly record struct CssLengthContext(
    double FontSize,
    double RootFontSize,
    double PercentageBase,
    double ViewportWidth = 0,
    double ViewportHeight = 0
);

/// <summary>
///     Resolves CSS lengths (absolute, relative to font size, and percentage) into points,
///     the internal unit of the visual model. It accepts common simple values without
///     reimplementing the full CSS values and units specification.
/// </summary>
public static class CssLength
{
    /// <summary>Conversion factor from CSS pixels (96 px per inch) to typographic points (72 per inch); 72/96.</summary>
    public const double PixelsToPoints = 0.75;

    /// <summary>Attempts to parse a CSS length into points, resolving relative and percentage units from the given context.</summary>
    /// <param name="value">
    ///     The raw CSS value to parse, such as <c>12pt</c>, <c>1.5em</c>, or <c>50%</c>.
    ///     Leading and trailing whitespace is ignored.
    /// </param>
    /// <param name="context">
    ///     The resolution context that supplies the font size, root font size, and percentage base
    ///     required to resolve <c>em</c>, <c>ex</c>, <c>ch</c>, <c>rem</c>, and <c>%</c> values.
    /// </param>
    /// <param name="points">
    ///     When this method returns <see langword="true"/>, contains the resolved value in points (1/72 inch).
    ///     When <see langword="false"/>, the value is <c>0.0</c> and should not be used.
    /// </param>
    /// <returns>
    ///     <see langword="true"/> if the value was successfully parsed and resolved into a finite points value, including <c>calc</c>, <c>min</c>, <c>max</c>, or <c>clamp</c> expressions; otherwise, <see langword="false"/>.
    /// </returns>
    public static bool TryParse(string? value, in CssLengthContext context, out double points)
    {
        points = 0;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var text = value.Trim();

        // Function forms are tried first. A text shaped like calc, min, max or clamp that fails to
        // evaluate is rejected below instead of reaching the plain number scan.
        if (TryParseFunction(text, in context, out points))
        {
            return true;
        }

        if (StartsWithFunction(text, "calc") || StartsWithFunction(text, "min") || StartsWithFunction(text, "max") || StartsWithFunction(text, "clamp"))
        {
            return false;
        }

        var index = 0;
        // Only one leading sign is taken; "+-5px" fails because no digit follows.
        if (index < text.Length && text[index] is '+' or '-')
        {
            index++;
        }

        var start = index;
        // Exponents are not scanned, so "1e3px" leaves the unit "e3px" and fails. A run such as
        // "1.2.3" is scanned whole and then rejected by double.TryParse.
        while (index < text.Length && (char.IsAsciiDigit(text[index]) || text[index] == '.'))
        {
            index++;
        }

        if (index == start || !double.TryParse(text[..index], NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || !double.IsFinite(number))
        {
            return false;
        }

        // Whitespace between number and unit is tolerated and units match case-insensitively, so
        // "12 PT" resolves to 12.
        var unit = text[index..].Trim().ToLowerInvariant();
        var factor = unit switch
        {
            "" => number == 0d ? 1d : double.NaN,
            "px" => PixelsToPoints,
            "pt" => 1d,
            "pc" => 12d,
            "in" => 72d,
            "cm" => 72d / 2.54d,
            "mm" => 72d / 25.4d,
            "q" => 72d / 101.6d,
            "em" => context.FontSize,
            "rem" => context.RootFontSize,
            "ex" or "ch" => context.FontSize * 0.5d,
            "%" => context.PercentageBase / 100d,
            "vw" => context.ViewportWidth > 0 ? context.ViewportWidth / 100d : double.NaN,
            "vh" => context.ViewportHeight > 0 ? context.ViewportHeight / 100d : double.NaN,
            "vmin" => context.ViewportWidth > 0 && context.ViewportHeight > 0 ? Math.Min(context.ViewportWidth, context.ViewportHeight) / 100d : double.NaN,
            "vmax" => context.ViewportWidth > 0 && context.ViewportHeight > 0 ? Math.Max(context.ViewportWidth, context.ViewportHeight) / 100d : double.NaN,
            _ => double.NaN,
        };

        if (double.IsNaN(factor))
        {
            return false;
        }

        points = number * factor;

        // A long digit string can overflow to infinity when scaled. That case returns false even
        // though points was assigned.
        return double.IsFinite(points);
    }

    /// <summary>
    ///     Determines whether the given text starts with a specific CSS function name followed by an opening parenthesis
    ///     and ends with a closing parenthesis.
    ///     The match is case-insensitive and requires the text to have enough space for the function name and parenthesis.
    /// </summary>
    /// <param name="text">The input string to check for the CSS function.</param>
    /// <param name="name">The name of the CSS function to look for (e.g., "calc", "rgb").</param>
    /// <returns>True if the text starts with the function name followed by "(" and ends with ")", otherwise false.</returns>
    private static bool StartsWithFunction(string text, string name)
    {
        // "calc()" passes this check with an empty inner expression, which then fails to parse.
        // Only the first and last characters are checked, so the final parenthesis need not pair
        // with the opening one.
        return text.Length > name.Length + 1 && text.AsSpan(0, name.Length).Equals(name.AsSpan(), StringComparison.OrdinalIgnoreCase) && text[name.Length] == '(' && text[^1] == ')';
    }

    /// <summary>
    ///     Tries to parse a CSS mathematical function value (calc, clamp, min, max) from a string, 
    ///     converting it into a double precision floating point value in points.
    /// </summary>
    /// <param name="text">The input CSS value string to parse. Must not be null.</param>
    /// <param name="context">The length context used to resolve relative dimension values (e.g. vw, em).</param>
    /// <param name="points">When the method returns, this contains the parsed and resolved value in points if successful; otherwise 0.</param>
    /// <returns>True if the CSS function was successfully parsed into a numerical value; otherwise false.</returns>
    private static bool TryParseFunction(string text, in CssLengthContext context, out double points)
    {
        points = 0;
        if (StartsWithFunction(text, "calc"))
        {
            // 5 is the length of "calc(", so the slice drops the name, its opening parenthesis and
            // the final closing one.
            var expression = text[5..^1];
            var position = 0;
            if (TryExpr(expression, ref position, in context, out var value) && SkipEnd(expression, position) && double.IsFinite(value))
            {
                points = value;
                return true;
            }

            return false;
        }

        if (StartsWithFunction(text, "clamp"))
        {
            // 6 is the length of "clamp(".
            var arguments = SplitArgs(text[6..^1]);
            if (arguments.Count is 3 && EvalArg(arguments[0], in context, out var minimum) && EvalArg(arguments[1], in context, out var preferred) && EvalArg(arguments[2], in context, out var maximum))
            {
                // Math.Clamp throws when its minimum exceeds its maximum, so the value is computed
                // as max(minimum, min(preferred, maximum)) and the minimum wins, as in CSS. With a
                // 40pt percentage base, clamp(10px, 50%, 30px) evaluates to 7.5, 20 and 22.5,
                // giving 20 points.
                points = Math.Max(minimum, Math.Min(preferred, maximum));

                return double.IsFinite(points);
            }

            return false;
        }

        var isMinimum = StartsWithFunction(text, "min");
        if (!isMinimum && !StartsWithFunction(text, "max"))
        {
            return false;
        }

        // 4 is the length of both "min(" and "max(".
        var candidates = SplitArgs(text[4..^1]);
        if (candidates.Count is 0)
        {
            return false;
        }

        // The seed is replaced by the first finite argument, so the result is always one of the
        // argument values.
        var result = isMinimum ? double.MaxValue : double.MinValue;
        foreach (var argument in candidates)
        {
            if (!EvalArg(argument, in context, out var value))
            {
                return false;
            }

            result = isMinimum ? Math.Min(result, value) : Math.Max(result, value);
        }

        points = result;

        return double.IsFinite(points);
    }

    /// <summary>
    ///     Evaluates a single CSS function argument in the given length context and
    ///     stores the resolved numeric value in the out parameter.
    ///     The argument is parsed from its beginning, and only considered
    ///     successful if the entire argument text was consumed and the resulting number is finite.
    /// </summary>
    /// <param name="arg">The CSS function argument text to parse and evaluate (e.g. "10px", "2em", "50%").</param>
    /// <param name="context">
    ///     The length resolution context used to convert units
    ///     such as em, rem, vw, vh, or percentages into a concrete number.
    /// </param>
    /// <param name="value">
    ///     When this method returns <see langword="true"/>, contains the resolved double value.
    /// </param>
    /// <returns>True if the argument was fully parsed into a finite number using the given context; false otherwise.</returns>
    private static bool EvalArg(string arg, in CssLengthContext context, out double value)
    {
        var position = 0;

        // The whole argument must be consumed; "10px 5px" fails because text remains after the
        // first expression.
        return TryExpr(arg, ref position, in context, out value) && SkipEnd(arg, position) && double.IsFinite(value);
    }

    /// <summary>
    ///     Splits a CSS function arguments string on commas that are at the top
    ///     level of the current bracket nesting, respecting nested parentheses.
    ///     Each returned segment is the text of one argument
    ///     from the split points.
    /// </summary>
    /// <param name="s">
    ///     The input string containing CSS function arguments, potentially including
    ///     nested function calls, parentheses, and comma-separated values. The first
    ///     element of the returned list always contains the leading portion of the
    ///     string before any top-level comma.
    /// </param>
    /// <returns>
    ///     A list of argument substrings split at top-level commas. If no commas
    ///     exist at the top level, the returned list contains a single element
    ///     with the entire input string.
    /// </returns>
    private static List<string> SplitArgs(string s)
    {
        var arguments = new List<string>();
        var nesting = 0;
        var start = 0;
        // Commas inside parentheses belong to a nested call and are not split, so "1px, min(2px,
        // 3px)" gives two arguments.
        for (var index = 0; index < s.Length; index++)
        {
            if (s[index] == '(')
            {
                nesting++;
            }
            else if (s[index] == ')')
            {
                nesting--;
            }
            else if (s[index] == ',' && nesting == 0)
            {
                arguments.Add(s[start..index]);
                start = index + 1;
            }
        }

        // The list is never empty. An empty input yields one empty argument, and a trailing comma
        // yields an empty last one; both fail in EvalArg.
        arguments.Add(s[start..]);

        return arguments;
    }

    /// <summary>
    ///     Determines whether the given string has reached the end after skipping
    ///     any leading whitespace characters, starting at the specified position.
    /// </summary>
    /// <param name="s">The input string to examine.</param>
    /// <param name="pos">The zero-based index to start skipping leading whitespace from.</param>
    /// <returns>
    ///     True if, after advancing past all leading whitespace, the end of the
    ///     string has been reached (i.e., the resulting position is at or beyond
    ///     s.Length); otherwise, false.
    /// </returns>
    private static bool SkipEnd(string s, int pos)
    {
        while (pos < s.Length && char.IsWhiteSpace(s[pos]))
        {
            pos++;
        }

        return pos >= s.Length;
    }

    /// <summary>
    ///     Parses an expression string as a sum/difference of terms and
    ///     resolves it into a length value using the given context to map
    ///     units (such as percentages, pixels, or rem) to points.
    /// </summary>
    /// <param name="s">
    ///     The input string containing one or more length terms separated by plus
    ///     or minus operators, optionally surrounded by whitespace.
    /// </param>
    /// <param name="pos">
    ///     A reference to the current index position in <paramref name="s" />.
    ///     The method advances this position as terms are successfully parsed.
    /// </param>
    /// <param name="context">
    ///     The resolution context that translates units into a consistent
    ///     point-based representation for the parsed value.
    /// </param>
    /// <param name="value">
    ///     When this method returns <see langword="true"/>, contains the summed and resolved
    ///     length value in points.
    /// </param>
    /// <returns>
    ///     true if a sum/difference of terms was parsed starting at <paramref name="pos" />; otherwise false.
    /// </returns>
    private static bool TryExpr(string s, ref int pos, in CssLengthContext context, out double value)
    {
        // Addition and subtraction are left-associative: calc(10px - 2px - 1px) is (7.5 - 1.5) -
        // 0.75 = 5.25 points.
        if (!TryTerm(s, ref pos, in context, out value))
        {
            return false;
        }

        while (true)
        {
            while (pos < s.Length && char.IsWhiteSpace(s[pos]))
            {
                pos++;
            }

            // A sign after a term is always read as an operator, so "1px -2px" and "1px-2px" both
            // subtract.
            if (pos >= s.Length || s[pos] is not ('+' or '-'))
            {
                break;
            }

            var op = s[pos];
            pos++;
            if (!TryTerm(s, ref pos, in context, out var right))
            {
                return false;
            }

            value = op == '+' ? value + right : value - right;
        }

        return true;
    }

    /// <summary>
    ///     Parses a CSS length term, handling multiplication and division operations on values.
    ///     Supports operations in the form of "factor * factor / factor" with whitespace trimming.
    ///     Checks for division by zero and treats invalid operations (like '/' with 0 denominator) as failures.
    /// </summary>
    /// <param name="s">The input CSS string containing the length term to be parsed.</param>
    /// <param name="pos">The current position index in the string; also updated to the position after successful parsing.</param>
    /// <param name="context">The CSS length context containing configuration parameters such as base font size and viewport dimensions used during evaluation.</param>
    /// <param name="value">The resulting computed length value in points when parsing succeeds.</param>
    /// <returns>True if the term was successfully parsed and evaluated into a numeric value; otherwise, false.</returns>
    private static bool TryTerm(string s, ref int pos, in CssLengthContext context, out double value)
    {
        // Units are not type-checked because each factor is already in points. Thus calc(2px * 3)
        // is 1.5 * 3 = 4.5 points, and calc(2px * 2px) multiplies two point values.
        if (!TryFactor(s, ref pos, in context, out value))
        {
            return false;
        }

        while (true)
        {
            while (pos < s.Length && char.IsWhiteSpace(s[pos]))
            {
                pos++;
            }

            if (pos >= s.Length || s[pos] is not ('*' or '/'))
            {
                break;
            }

            var op = s[pos];
            pos++;
            if (!TryFactor(s, ref pos, in context, out var right))
            {
                return false;
            }

            // An exact zero divisor fails the whole expression instead of yielding infinity.
            if (op == '/' && right == 0)
            {
                return false;
            }

            value = op == '*' ? value * right : value / right;
        }

        return true;
    }

    /// <summary>
    /// Attempts to parse and evaluate a CSS length factor from the specified string position,
    /// supporting both parenthesized sub-expressions and numeric values with optional alphabetic units (e.g., "1.5rem", "100px", "2em").
    /// </summary>
    /// <param name="s">The input string containing the CSS expression to parse.</param>
    /// <param name="pos">The current parse position; advanced to the character after the parsed factor on success.</param>
    /// <param name="context">The CSS length context used to evaluate relative or contextual lengths.</param>
    /// <param name="value">When successful, contains the evaluated double-precision floating-point value.</param>
    /// <returns><c>true</c> if a valid factor was parsed and evaluated; otherwise <c>false</c>.</returns>
    private static bool TryFactor(string s, ref int pos, in CssLengthContext context, out double value)
    {
        value = 0;
        while (pos < s.Length && char.IsWhiteSpace(s[pos]))
        {
            pos++;
        }

        if (pos >= s.Length)
        {
            return false;
        }

        if (s[pos] == '(')
        {
            // Each nested parenthesis recurses through TryExpr. Deep nesting returns false here
            // rather than overflowing the stack, which could not be caught.
            if (!RuntimeHelpers.TryEnsureSufficientExecutionStack())
            {
                return false;
            }

            pos++;
            if (!TryExpr(s, ref pos, in context, out value))
            {
                return false;
            }

            while (pos < s.Length && char.IsWhiteSpace(s[pos]))
            {
                pos++;
            }

            if (pos >= s.Length || s[pos] != ')')
            {
                return false;
            }

            pos++;

            return true;
        }

        var start = pos;
        // A sign is accepted only directly before digits, so "-(2px)" fails.
        if (s[pos] is '+' or '-')
        {
            pos++;
        }

        var digitsStart = pos;
        while (pos < s.Length && (char.IsAsciiDigit(s[pos]) || s[pos] == '.'))
        {
            pos++;
        }

        if (pos == digitsStart)
        {
            return false;
        }

        // Only ASCII letters and the percent sign form the unit. A name such as "min(" is never
        // consumed, so min, max or clamp nested inside calc fail.
        while (pos < s.Length && (char.IsAsciiLetter(s[pos]) || s[pos] == '%'))
        {
            pos++;
        }

        var text = s[start..pos];
        // The relative-unit resolver is reused for the numeric part; unitless numbers
        // fall back to a plain number.
        if (TryParse(text, in context, out var parsed))
        {
            value = parsed;

            return true;
        }

        // This is reached for non-zero unitless numbers, which TryParse rejects: "3" gives 3,
        // while "3px" took the branch above as 2.25. An unknown unit fails both.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);
    }

    /// <summary>Attempts to parse a CSS non-length numeric value such as <c>line-height: 1.4</c>.</summary>
    /// <param name="value">The raw CSS value to parse.</param>
    /// <param name="number">When this method returns <see langword="true"/>, contains the parsed unitless number. When <see langword="false"/>, the value should not be used.</param>
    /// <returns><see langword="true"/> if the value was parsed into a finite number; otherwise, <see langword="false"/> (for example when it was empty or had an invalid format).</returns>
    public static bool TryParseNumber(string? value, out double number)
    {
        number = 0;
        // Unlike lengths, exponents are accepted here: "1e1" gives 10. Any unit, such as "1.4em",
        // makes this fail.
        return !string.IsNullOrWhiteSpace(value) && double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out number) && double.IsFinite(number);
    }
}
