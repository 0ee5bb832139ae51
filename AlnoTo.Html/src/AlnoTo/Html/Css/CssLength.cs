/*
 * Converts CSS length text into points. TryParse trims the input and first tries the calc, min,
 * max and clamp forms through TryParseFunction; otherwise it reads a signed number followed by one
 * unit, whose factor comes from a fixed table or from CssLengthContext. Function bodies go through
 * a small recursive-descent parser. TryParseCalc handles + and -, TryParseProduct handles * and /,
 * and TryParseValue reads one operand, handing it back to TryParse for unit conversion. A true
 * return always carries a finite value.
 */
using System.Globalization;

namespace AlnoTo.Html.Css;

/// <summary>Parses bounded CSS length values to CSS points.</summary>
public static class CssLength
{
    /// <summary>Points in one CSS pixel.</summary>
    public const double PixelsToPoints = 3.0 / 4.0;

    /// <summary>Resolves CSS length syntax, including calc, min, max and clamp.</summary>
    public static bool TryParse(string? value, in CssLengthContext context, out double points)
    {
        // Zeroing first means the early false returns leave points at 0.
        points = 0;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var normalized = value.Trim();
        if (TryParseFunction(normalized, in context, out points))
            return true;
        // Once the text has a function shape, a failed evaluation is final, and the number scanner
        // below only sees text outside these four forms.
        if (NameWithOpenParen(normalized, "calc")
            || NameWithOpenParen(normalized, "min")
            || NameWithOpenParen(normalized, "max")
            || NameWithOpenParen(normalized, "clamp"))
            return false;

        // The scan accepts one optional sign, then any run of ASCII digits and dots.
        // double.TryParse then rejects malformed runs such as 1.2.3. Exponents are not scanned, so
        // 1e2px leaves e2px as the unit and fails.
        var index = 0;
        if (index < normalized.Length && normalized[index] is '+' or '-')
            index++;
        var digits = index;
        while (index < normalized.Length && (char.IsAsciiDigit(normalized[index]) || normalized[index] == '.'))
            index++;
        // index == digits means nothing numeric followed the sign, as in px or -px.
        if (index == digits
            || !double.TryParse(
                normalized[..index],
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var number)
            || !double.IsFinite(number))
            return false;
        // The trimmed remainder is the unit and is matched ignoring case, so 12 PX and 12px both
        // resolve.
        var unit = normalized[index..].Trim().ToLowerInvariant();
        // Each factor converts one unit to points: 12px gives 12 × 0.75 = 9, and 1cm gives 72 /
        // 2.54 ≈ 28.35. Font-relative units scale the context font sizes by PixelsToPoints, with
        // ex and ch both taking half of that, and % takes PercentageBase / 100. Viewport units
        // yield NaN when the needed dimension is not positive, and a bare number is allowed only
        // when it is zero.
        var unitFactor = unit switch
        {
            "px" => PixelsToPoints,
            "pt" => 1.0,
            "pc" => 12.0,
            "in" => 72.0,
            "mm" => 72.0 / 25.4,
            "cm" => 72.0 / 2.54,
            "q" => 72.0 / (25.4 * 4.0),
            "em" => context.FontSize * PixelsToPoints,
            "rem" => context.RootFontSize * PixelsToPoints,
            "ex" => context.FontSize * PixelsToPoints / 2.0,
            "ch" => context.FontSize * PixelsToPoints / 2.0,
            "%" => context.PercentageBase / 100.0,
            "vw" => context.ViewportWidth > 0 ? context.ViewportWidth / 100.0 : double.NaN,
            "vh" => context.ViewportHeight > 0 ? context.ViewportHeight / 100.0 : double.NaN,
            "vmin" => context.ViewportWidth > 0 && context.ViewportHeight > 0 ? Math.Min(context.ViewportWidth, context.ViewportHeight) / 100.0 : double.NaN,
            "vmax" => context.ViewportWidth > 0 && context.ViewportHeight > 0 ? Math.Max(context.ViewportWidth, context.ViewportHeight) / 100.0 : double.NaN,
            "" => number == 0 ? 1.0 : double.NaN,
            _ => double.NaN
        };
        // NaN marks an unknown unit, an unset viewport, or a nonzero unitless number.
        if (double.IsNaN(unitFactor))
            return false;
        points = number * unitFactor;
        // A finite number times a large factor can still overflow to infinity, so the product is
        // checked again.
        return double.IsFinite(points);
    }

    /// <summary>
    /// True only when value starts with name (ignoring case), has '(' right after it and ends with
    /// ')'. The length test rules out text too short to hold both, though name() with an empty body
    /// still passes.
    /// </summary>
    static bool NameWithOpenParen(string value, string name)
    {
        return value.Length > name.Length + 1 && value.AsSpan(0, name.Length).Equals(name, StringComparison.OrdinalIgnoreCase)
            && value[name.Length] == '(' && value[^1] == ')';
    }

    static bool TryParseFunction(string value, in CssLengthContext context, out double points)
    {
        points = 0;
        string argument;
        if (NameWithOpenParen(value, "calc"))
        {
            // Index 5 skips 'calc(' and ^1 drops the closing parenthesis. The whole body must be
            // consumed, so trailing text such as calc(1px 2px) fails.
            argument = value[5..^1];
            var calcIndex = 0;
            if (TryParseCalc(argument, ref calcIndex, in context, out var calc) && AtEnd(argument, calcIndex)
                && double.IsFinite(calc))
            {
                points = calc;
                return true;
            }
            return false;
        }
        if (NameWithOpenParen(value, "clamp"))
        {
            // Index 6 skips 'clamp('. SplitArguments splits only at commas outside nested
            // parentheses, and exactly three arguments are required.
            var arguments = SplitArguments(value[6..^1]);
            if (arguments.Count == 3
                && TryParseFunctionArgument(arguments[0], in context, out var lower)
                && TryParseFunctionArgument(arguments[1], in context, out var preferred)
                && TryParseFunctionArgument(arguments[2], in context, out var upper))
            {
                // The minimum is applied last so that it wins when it exceeds the maximum.
                // For example, clamp(20pt, 5pt, 10pt) gives 20pt.
                points = Math.Max(lower, Math.Min(preferred, upper));
                return double.IsFinite(points);
            }
            return false;
        }
        var minimum = NameWithOpenParen(value, "min");
        if (!minimum && !NameWithOpenParen(value, "max"))
            return false;
        // min and max both have three-letter names, so value[4..^1] strips either prefix.
        var parts = SplitArguments(value[4..^1]);
        if (parts.Count == 0)
            return false;
        // The fold starts from the opposite extreme, so the first argument always replaces it;
        // min(10px, 6pt) compares 7.5 with 6 and gives 6.
        var comparison = minimum ? double.MaxValue : double.MinValue;
        foreach (var part in parts)
        {
            if (!TryParseFunctionArgument(part, in context, out var number))
                return false;
            comparison = minimum ? Math.Min(comparison, number) : Math.Max(comparison, number);
        }
        points = comparison;
        return double.IsFinite(points);
    }

    /// <summary>
    /// Each function argument is a full calc expression that must use up its whole text, so clamp,
    /// min and max arguments may contain arithmetic such as 10px + 2pt.
    /// </summary>
    static bool TryParseFunctionArgument(string value, in CssLengthContext context, out double points)
    {
        var index = 0;
        return TryParseCalc(value, ref index, in context, out points) && AtEnd(value, index) && double.IsFinite(points);
    }

    /// <summary>
    /// Depth rises at '(' and falls at ')', so a comma inside a parenthesised group stays in its
    /// argument. The trailing piece is always added, so an empty body yields one empty string,
    /// which TryParseValue then rejects.
    /// </summary>
    static List<string> SplitArguments(string value)
    {
        var result = new List<string>();
        var depth = 0;
        var start = 0;
        for (var index = 0; index < value.Length; index++)
        {
            if (value[index] == '(')
                depth++;
            else if (value[index] == ')')
                depth--;
            else if (value[index] == ',' && depth == 0)
            {
                result.Add(value[start..index]);
                start = index + 1;
            }
        }
        result.Add(value[start..]);
        return result;
    }

    static bool AtEnd(string value, int index)
    {
        while (index < value.Length && char.IsWhiteSpace(value[index]))
            index++;
        return index >= value.Length;
    }

    /// <summary>
    /// Parses terms joined by + or -, left to right: 10px - 2pt + 1pt gives 7.5 - 2 + 1 = 6.5.
    /// Because each term is a product, * and / bind tighter than + and -.
    /// </summary>
    static bool TryParseCalc(string value, ref int index, in CssLengthContext context, out double result)
    {
        if (!TryParseProduct(value, ref index, in context, out result))
            return false;
        while (true)
        {
            while (index < value.Length && char.IsWhiteSpace(value[index]))
                index++;
            if (index >= value.Length || value[index] is not '+' and not '-')
                break;
            var add = value[index] == '+';
            index++;
            if (!TryParseProduct(value, ref index, in context, out var right))
                return false;
            result = add ? result + right : result - right;
        }
        return true;
    }

    /// <summary>
    /// Parses operands joined by * or /, left to right. Lengths and plain numbers are not told
    /// apart here, so calc(2 * 10px) gives 2 × 7.5 = 15.
    /// </summary>
    static bool TryParseProduct(string value, ref int index, in CssLengthContext context, out double result)
    {
        if (!TryParseValue(value, ref index, in context, out result))
            return false;
        while (true)
        {
            while (index < value.Length && char.IsWhiteSpace(value[index]))
                index++;
            if (index >= value.Length || value[index] is not '*' and not '/')
                break;
            var multiply = value[index] == '*';
            index++;
            if (!TryParseValue(value, ref index, in context, out var right))
                return false;
            // Division by exactly zero fails the parse instead of producing an infinity.
            if (!multiply && right == 0)
                return false;
            result = multiply ? result * right : result / right;
        }
        return true;
    }

    /// <summary>
    /// Reads one operand after skipping whitespace: either a parenthesised sub-expression, parsed
    /// recursively through TryParseCalc, or a signed number with an optional letter or % unit. Text
    /// starting with a letter, including a nested min( or calc(, fails the digit check and is
    /// rejected.
    /// </summary>
    static bool TryParseValue(string value, ref int index, in CssLengthContext context, out double result)
    {
        result = 0;
        while (index < value.Length && char.IsWhiteSpace(value[index])) index++;
        if (index >= value.Length) return false;
        if (value[index] == '(')
        {
            index++;
            if (!TryParseCalc(value, ref index, in context, out result)) return false;
            while (index < value.Length && char.IsWhiteSpace(value[index])) index++;
            if (index >= value.Length || value[index] != ')') return false;
            index++;
            return true;
        }
        var valueStart = index;
        // A sign is read here only where an operand is expected, as in 2 * -1px; a sign between
        // terms is consumed as an operator by TryParseCalc first.
        if (value[index] is '+' or '-') index++;
        var digits = index;
        while (index < value.Length && (char.IsAsciiDigit(value[index]) || value[index] == '.')) index++;
        if (index == digits) return false;
        while (index < value.Length && (char.IsAsciiLetter(value[index]) || value[index] == '%')) index++;
        var length = value[valueStart..index];
        // The slice goes back through TryParse for unit conversion. If that fails because the
        // number is unitless and nonzero, it is read as a plain number, so 2 stays 2.
        if (TryParse(length, in context, out var parsedLength))
        {
            result = parsedLength;
            return true;
        }
        return double.TryParse(length, NumberStyles.Float, CultureInfo.InvariantCulture, out result) && double.IsFinite(result);
    }

    /// <summary>Parses a unitless number such as line-height multipliers.</summary>
    public static bool TryParseNumber(string? value, out double number)
    {
        number = 0;
        // Unlike TryParse, this accepts any finite number and no unit, read with the invariant
        // culture so the decimal separator is always '.'.
        return !string.IsNullOrWhiteSpace(value)
            && double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out number)
            && double.IsFinite(number);
    }
}
