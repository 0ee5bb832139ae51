/*
 * Converts lengths between a fixed set of units by routing every value through points, and reads
 * and writes short unit notations such as "2.5mm" or "1p6". UnitConverter holds the factor from
 * each unit to points. CustomUnit carries its own factor for units outside that set. UnitNotation
 * parses text into a points value tagged with its unit, and formats such a value back using the
 * same factors. GrepStyle and NestedStyle are small immutable descriptions that tie a character
 * style to a regex pattern, or to a count or a delimiter.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace AlnoTo.Layout;

public static class UnitConverter
{
    private const double PointsPerInch = 72d;

    /// <summary>
    /// 72 / 25.4 is about 2.8346 points per millimetre; several other factors are built from it.
    /// </summary>
    private const double PointsPerMillimeter = 72d / 25.4d;

    private const double MillimetersPerDidotPoint = 0.376065d;

    /// <summary>
    /// Turns the false result of TryGetPointsPer into an exception, so any unit outside the switch
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    public static double PointsPer(LengthUnit unit) =>
        TryGetPointsPer(unit, out var pointsPerUnit)
            ? pointsPerUnit
            : throw new ArgumentOutOfRangeException(nameof(unit), unit, "Unsupported length unit.");

    /// <summary>
    /// Gives the number of points in one unit. Units whose factors are equal stay interchangeable
    /// in Convert: Q and Ha both give 72/25.4/4, about 0.7087, and Inches and DecimalInches both
    /// give 72.
    /// </summary>
    public static bool TryGetPointsPer(LengthUnit unit, out double pointsPerUnit)
    {
        switch (unit)
        {
            case LengthUnit.Points:
                pointsPerUnit = 1d;
                return true;
            case LengthUnit.Millimeters:
                pointsPerUnit = 72d / 25.4d;
                return true;
            case LengthUnit.Centimeters:
                pointsPerUnit = PointsPerMillimeter * 10d;
                return true;
            case LengthUnit.Inches:
                pointsPerUnit = 72d;
                return true;
            case LengthUnit.Picas:
                pointsPerUnit = 12d;
                return true;
            case LengthUnit.Ciceros:
                // Example: 12 × 0.376065 mm × 2.8346 pt/mm is about 12.792 points per cicero.
                pointsPerUnit = 12d * MillimetersPerDidotPoint * PointsPerMillimeter;
                return true;
            case LengthUnit.Agates:
                pointsPerUnit = 72d / 14d;
                return true;
            case LengthUnit.Mils:
                pointsPerUnit = PointsPerInch / 1000d;
                return true;
            case LengthUnit.Pixels:
                pointsPerUnit = 72d / 96d;
                return true;
            case LengthUnit.Q:
                pointsPerUnit = PointsPerMillimeter / 4d;
                return true;
            case LengthUnit.AmericanPoints:
                // 72 / 72.27 is about 0.99626, so an AmericanPoints value is slightly shorter than
                // one point here.
                pointsPerUnit = PointsPerInch / 72.27d;
                return true;
            case LengthUnit.DecimalInches:
                pointsPerUnit = PointsPerInch;
                return true;
            case LengthUnit.Ha:
                pointsPerUnit = PointsPerMillimeter / 4d;
                return true;
            default:
                pointsPerUnit = 0d;
                return false;
        }
    }

    public static double ToPoints(double value, LengthUnit unit)
    {
        // The unit is resolved before the value is checked. An unknown unit therefore throws
        // ArgumentOutOfRangeException even when the value is NaN or infinite.
        var pointsPer = PointsPer(unit);

        ValidateFiniteValue(value, nameof(value));

        return value * pointsPer;
    }

    public static double FromPoints(double points, LengthUnit unit)
    {
        var pointsPer = PointsPer(unit);

        ValidateFiniteValue(points, nameof(points));

        // The factor from PointsPer is always positive, so this division never divides by zero.
        return points / pointsPer;
    }

    /// <summary>
    /// Converts in one step through points without rounding. Example: 1 inch to millimetres is 1 ×
    /// 72 / 2.8346, which is 25.4.
    /// </summary>
    public static double Convert(double value, LengthUnit from, LengthUnit to)
    {
        var sourcePoints = PointsPer(from);
        var targetPoints = PointsPer(to);

        ValidateFiniteValue(value, nameof(value));

        // When both units have the same factor, the value is returned untouched, which avoids a
        // multiply and divide that could change its last bits.
        return sourcePoints == targetPoints
            ? value
            : value * sourcePoints / targetPoints;
    }

    private static void ValidateFiniteValue(double value, string paramName)
    {
        if (!double.IsFinite(value))
        {
            throw new ArgumentException("Value must be a finite number.", paramName);
        }
    }
}

/// <summary>
/// A length unit defined only by its factor to points, with equality based on that factor alone.
/// The factories reject zero, negative and non-finite factors, so values built through them can
/// always be divided by.
/// </summary>
public readonly struct CustomUnit : IEquatable<CustomUnit>
{
    private readonly double _pointsPerUnit;

    private CustomUnit(double pointsPerUnit)
    {
        _pointsPerUnit = pointsPerUnit;
    }

    public double PointsPerUnit
    {
        get
        {
            return _pointsPerUnit;
        }
    }

    /// <summary>
    /// Stores 72 divided by the argument as the factor. For example, an argument of 36 gives 2
    /// points per unit.
    /// </summary>
    public static CustomUnit FromPointsPerInch(double pointsPerInch)
    {
        ValidatePositiveFiniteValue(pointsPerInch, nameof(pointsPerInch));

        return new CustomUnit(UnitConverter.PointsPer(LengthUnit.Inches) / pointsPerInch);
    }

    /// <summary>
    /// The factor is stored as given after the positive-finite check. For example, 2.5 makes
    /// ToPoints(4) return 10.
    /// </summary>
    public static CustomUnit FromPointsPerUnit(double pointsPerUnit)
    {
        ValidatePositiveFiniteValue(pointsPerUnit, nameof(pointsPerUnit));

        return new CustomUnit(pointsPerUnit);
    }

    public double ToPoints(double value)
    {
        ValidateFiniteValue(value, nameof(value));

        return value * PointsPerUnit;
    }

    public double FromPoints(double points)
    {
        ValidateFiniteValue(points, nameof(points));

        return points / PointsPerUnit;
    }

    private static void ValidatePositiveFiniteValue(double value, string paramName)
    {
        if (!double.IsFinite(value) || value <= 0d)
        {
            throw new ArgumentException("Value must be a positive finite number.", paramName);
        }
    }

    private static void ValidateFiniteValue(double value, string paramName)
    {
        if (!double.IsFinite(value))
        {
            throw new ArgumentException("Value must be a finite number.", paramName);
        }
    }

    /// <summary>
    /// Produces text shaped like a record's output, for example "CustomUnit { PointsPerUnit = 2.5
    /// }". The number comes from StringBuilder.Append(double), which uses the current culture.
    /// </summary>
    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();

        builder.Append(nameof(CustomUnit));
        builder.Append(" { ");

        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');

        return builder.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("PointsPerUnit = ");
        builder.Append(PointsPerUnit);

        return true;
    }

    public static bool operator !=(CustomUnit left, CustomUnit right)
    {
        return !(left == right);
    }

    public static bool operator ==(CustomUnit left, CustomUnit right)
    {
        return left.Equals(right);
    }

    /// <summary>
    /// Uses the same default double comparer as Equals, so equal units always hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        return EqualityComparer<double>.Default.GetHashCode(_pointsPerUnit);
    }

    public override bool Equals(object? obj)
    {
        return obj is CustomUnit other && Equals(other);
    }

    public bool Equals(CustomUnit other)
    {
        return EqualityComparer<double>.Default.Equals(_pointsPerUnit, other._pointsPerUnit);
    }
}

/// <summary>
/// Points is always the length in points, with the sign already applied. Unit records the unit the
/// text was written in.
/// </summary>
public readonly record struct UnitNotationValue(double Points, LengthUnit Unit);

public static class UnitNotation
{
    /// <summary>
    /// Entries are tried in this order and matched case-insensitively, so the first suffix that
    /// ends the text wins. "Inch" is listed before "in" and "c", so "3inch" is read as inches and
    /// not as a cicero value.
    /// </summary>
    private static readonly (string Suffix, LengthUnit Unit)[] UnitSuffixes =
    [
        ("Inch", LengthUnit.Inches),
        ("Pt", LengthUnit.AmericanPoints),
        ("Ag", LengthUnit.Agates),
        ("mm", LengthUnit.Millimeters),
        ("cm", LengthUnit.Centimeters),
        ("Pts", LengthUnit.Points),
        ("px", LengthUnit.Pixels),
        ("''", LengthUnit.Inches),
        ("in", LengthUnit.Inches),
        ("\u2033", LengthUnit.Inches),
        ("c", LengthUnit.Ciceros),
        ("Q", LengthUnit.Q),
        ("ha", LengthUnit.Ha)
    ];

    /// <summary>
    /// Unlike TryParse, rejects null with ArgumentNullException and any other unreadable text with
    /// a FormatException that quotes the input.
    /// </summary>
    public static UnitNotationValue Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        if (!TryParse(text, out var value))
        {
            throw new FormatException("Text '" + text + "' is not a valid unit notation.");
        }

        return value;
    }

    /// <summary>
    /// Trims outer whitespace and takes at most one leading sign, then tries pica notation before
    /// suffix notation. Text with a 'p' such as "12px" first fails the pica check and then matches
    /// its suffix.
    /// </summary>
    public static bool TryParse(string? text, out UnitNotationValue value)
    {
        value = default;

        if (text is null)
        {
            return false;
        }

        var remaining = text.AsSpan().Trim();

        if (remaining.IsEmpty)
        {
            return false;
        }

        var negative = false;

        // The sign is removed here and applied again in TryCreate. This keeps both parsers
        // unsigned, so "+-5" fails because '-' is not a digit.
        if (remaining[0] == '+' || remaining[0] == '-')
        {
            negative = remaining[0] == '-';
            remaining = remaining[1..];

            if (remaining.IsEmpty)
            {
                return false;
            }
        }

        return TryParsePica(remaining, negative, out value) ||
               TryParseWithUnitSuffix(remaining, negative, out value);
    }

    public static string Format(double points, LengthUnit unit)
    {
        return TryFormat(points, unit, out var text)
            ? text
            : throw CreateInvalidPointsException(points, unit);
    }

    /// <summary>
    /// A non-finite points value throws instead of returning false. False is returned only for a
    /// unit with no suffix.
    /// </summary>
    public static bool TryFormat(
        double points,
        LengthUnit unit,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? text)
    {
        if (!double.IsFinite(points))
        {
            throw new ArgumentException("Value must be a finite number.", nameof(points));
        }

        // Picas have no suffix in GetUnitSuffix and are always written in whole-picas-and-points
        // form.
        if (unit == LengthUnit.Picas)
        {
            text = FormatPica(points);
            return true;
        }

        var suffix = GetUnitSuffix(unit);

        if (suffix is null)
        {
            text = null;
            return false;
        }

        // Example: 7.0866 points in Millimeters becomes 2.5 and is written as "2.5mm".
        text = FormatDecimal(UnitConverter.FromPoints(points, unit)) + suffix;
        return true;
    }

    /// <summary>
    /// Reads the forms "wholePpoints", "wholeP" and "Ppoints", using the first 'P' or 'p' in the
    /// text. Example: "-1p6" gives a whole part of 1 and a points part of 6, which makes 12 + 6 =
    /// 18 and a result of -18 points tagged Picas.
    /// </summary>
    private static bool TryParsePica(
        ReadOnlySpan<char> remaining,
        bool negative,
        out UnitNotationValue value)
    {
        value = default;

        var pIndex = -1;

        for (var i = 0; i < remaining.Length; i++)
        {
            if (remaining[i] == 'P' || remaining[i] == 'p')
            {
                pIndex = i;
                break;
            }
        }

        if (pIndex < 0)
        {
            return false;
        }

        var whole = remaining[..pIndex];
        var pointsPart = remaining[(pIndex + 1)..];

        if (!pointsPart.IsEmpty && !IsDecimalDigits(pointsPart))
        {
            return false;
        }

        if (!whole.IsEmpty && !IsDecimalDigits(whole))
        {
            return false;
        }

        if (whole.IsEmpty && pointsPart.IsEmpty)
        {
            return false;
        }

        // With no whole part, as in "p6", the value is plain points and is tagged Points, not
        // Picas.
        if (whole.IsEmpty)
        {
            if (!TryParseDouble(pointsPart, out var pointsValue))
            {
                return false;
            }

            return TryCreate(pointsValue, LengthUnit.Points, negative, out value);
        }

        if (!TryParseDouble(whole, out var picaValue))
        {
            return false;
        }

        var points = 0d;

        if (!pointsPart.IsEmpty && !TryParseDouble(pointsPart, out points))
        {
            return false;
        }

        // The total is already in points, so isPoints stops TryCreate from multiplying it by the
        // pica factor a second time.
        return TryCreate(
            (picaValue * UnitConverter.PointsPer(LengthUnit.Picas)) + points,
            LengthUnit.Picas,
            negative,
            isPoints: true,
            out value);
    }

    /// <summary>
    /// Splits a known suffix off the end of the text and reads the rest as a number. Example:
    /// "2.5mm" gives 2.5 × 2.8346, about 7.087 points.
    /// </summary>
    private static bool TryParseWithUnitSuffix(
        ReadOnlySpan<char> remaining,
        bool negative,
        out UnitNotationValue value)
    {
        value = default;

        foreach (var (suffix, unit) in UnitSuffixes)
        {
            // The text must be longer than the suffix, so a suffix on its own, such as "mm", is
            // never read as a value.
            if (remaining.Length > suffix.Length)
            {
                var start = remaining.Length - suffix.Length;

                if (remaining[start..].Equals(suffix.AsSpan(), StringComparison.OrdinalIgnoreCase))
                {
                    // Whitespace between the number and the suffix stays in valueText and makes it
                    // fail the digit check, so "12 mm" is rejected.
                    var valueText = remaining[..start];

                    // Returns on the first matching suffix even if its number is bad, so a later
                    // entry in the list is never tried for the same text.
                    return TryParseDouble(valueText, out var parsedValue) &&
                        TryCreate(parsedValue, unit, negative, out value);
                }
            }
        }

        return false;
    }

    private static bool TryCreate(
        double value,
        LengthUnit unit,
        bool negative,
        out UnitNotationValue notation)
    {
        return TryCreate(value, unit, negative, isPoints: false, out notation);
    }

    private static bool TryCreate(
        double value,
        LengthUnit unit,
        bool negative,
        bool isPoints,
        out UnitNotationValue notation)
    {
        notation = default;

        // Results that overflow to infinity, such as a huge number of inches, are rejected here
        // rather than stored.
        var points = isPoints ? value : value * UnitConverter.PointsPer(unit);

        if (!double.IsFinite(points))
        {
            return false;
        }

        notation = new UnitNotationValue(negative ? -points : points, unit);
        return true;
    }

    /// <summary>
    /// Accepts only ASCII digits and at most one dot, with at least one digit. ".5" and "5." pass,
    /// while "." and "1.2.3" fail.
    /// </summary>
    private static bool IsDecimalDigits(ReadOnlySpan<char> value)
    {
        var digits = 0;
        var dots = 0;

        foreach (var c in value)
        {
            if (c is >= '0' and <= '9')
            {
                digits++;
                continue;
            }

            if (c == '.')
            {
                dots++;
                continue;
            }

            return false;
        }

        return digits > 0 && dots <= 1;
    }

    private static bool TryParseDouble(ReadOnlySpan<char> value, out double result)
    {
        result = 0d;

        if (!IsDecimalDigits(value))
        {
            return false;
        }

        // AllowDecimalPoint with the invariant culture means only '.' is a decimal separator.
        // Signs, exponents and thousands separators are not accepted.
        return double.TryParse(
            value,
            System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.InvariantCulture,
            out result) && double.IsFinite(result);
    }

    /// <summary>
    /// Inches and DecimalInches both format as "in", so DecimalInches text parses back as Inches.
    /// </summary>
    private static string? GetUnitSuffix(LengthUnit unit)
    {
        return unit switch
        {
            LengthUnit.Points => "Pts",
            LengthUnit.Millimeters => "mm",
            LengthUnit.Centimeters => "cm",
            LengthUnit.Inches or LengthUnit.DecimalInches => "in",
            LengthUnit.Pixels => "px",
            LengthUnit.Q => "Q",
            LengthUnit.Ha => "ha",
            LengthUnit.AmericanPoints => "Pt",
            LengthUnit.Ciceros => "c",
            LengthUnit.Agates => "Ag",
            _ => null
        };
    }

    /// <summary>
    /// Splits an absolute points value into whole picas and leftover points, then puts the sign
    /// back on the front. Example: 18 gives "1P6", 24 gives "2P", and -18 gives "-1P6".
    /// </summary>
    private static string FormatPica(double points)
    {
        var pointsPerPica = UnitConverter.PointsPer(LengthUnit.Picas);
        var isNegative = points < 0d;
        var absolutePoints = Math.Abs(points);
        var whole = Math.Floor(absolutePoints / pointsPerPica);
        var pointsValue = absolutePoints - (whole * pointsPerPica);

        // Brings the leftover back below one pica when floating-point division leaves it at or
        // just above 12.
        if (pointsValue >= pointsPerPica)
        {
            whole++;
            pointsValue -= pointsPerPica;
        }

        var sign = isNegative ? "-" : string.Empty;
        var pointsText = FormatDecimal(pointsValue);

        // Leftovers that round to "0" at three decimals are dropped. For example, 12.0001 formats
        // as "1P".
        return pointsText == "0"
            ? sign + FormatDecimal(whole) + "P"
            : sign + FormatDecimal(whole) + "P" + pointsText;
    }

    /// <summary>
    /// Writes up to three decimals with no trailing zeros, using the invariant culture. For
    /// example, 2.83465 becomes "2.835" and 2.5 becomes "2.5".
    /// </summary>
    private static string FormatDecimal(double value)
    {
        return value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Tells apart a unit the converter knows but cannot format, such as Mils, from a unit the
    /// converter does not know at all.
    /// </summary>
    private static ArgumentOutOfRangeException CreateInvalidPointsException(double points, LengthUnit unit)
    {
        var unitMessage = UnitConverter.TryGetPointsPer(unit, out _)
            ? $"Unit {unit} is not supported for formatting."
            : "Unsupported length unit.";

        return new ArgumentOutOfRangeException(
            nameof(unit),
            unit,
            unitMessage + " Points value " + FormatDecimal(points) + " cannot be formatted.");
    }
}

/// <summary>
/// Pairs a character style with a compiled regex. Instances are created only through For, so every
/// Regex has been built from its Pattern.
/// </summary>
public sealed record GrepStyle
{
    private GrepStyle(Regex regex, string pattern, string characterStyle)
    {
        Regex = regex;
        Pattern = pattern;
        CharacterStyle = characterStyle;
    }

    public string Pattern { get; }

    public string CharacterStyle { get; }

    public Regex Regex { get; }

    public static GrepStyle For(string pattern, string characterStyle)
    {
        ArgumentNullException.ThrowIfNull(pattern);

        Regex regex;

        try
        {
            // With a one-second match timeout, a match that runs longer throws
            // RegexMatchTimeoutException instead of blocking.
            regex = new Regex(pattern, RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        }
        catch (ArgumentException ex)
        {
            // Invalid pattern syntax is rethrown as an ArgumentException named for pattern, with
            // the original exception kept as the inner exception.
            throw new ArgumentException("Invalid grep pattern: " + ex.Message, nameof(pattern), ex);
        }

        return new GrepStyle(regex, pattern, characterStyle);
    }
}

/// <summary>
/// Describes how far a character style reaches: a number of characters, words or sentences, or text
/// up to or through a delimiter.
/// </summary>
public sealed record NestedStyle
{
    private NestedStyle(string characterStyle, NestedStyleUnit unit, int count, char delimiter)
    {
        CharacterStyle = characterStyle;
        Unit = unit;
        Count = count;
        Delimiter = delimiter;
    }

    public string CharacterStyle { get; }

    public NestedStyleUnit Unit { get; }

    public int Count { get; }

    public char Delimiter { get; }

    public static NestedStyle Characters(string characterStyle, int count)
    {
        return Create(characterStyle, NestedStyleUnit.Characters, count);
    }

    public static NestedStyle Words(string characterStyle, int count)
    {
        return Create(characterStyle, NestedStyleUnit.Words, count);
    }

    public static NestedStyle Sentences(string characterStyle, int count)
    {
        return Create(characterStyle, NestedStyleUnit.Sentences, count);
    }

    /// <summary>
    /// Delimiter-based styles store a Count of 0. Counted styles store '\0' as their Delimiter.
    /// </summary>
    public static NestedStyle UpTo(string characterStyle, char delimiter)
    {
        return new NestedStyle(characterStyle, NestedStyleUnit.UpToCharacter, 0, delimiter);
    }

    public static NestedStyle Through(string characterStyle, char delimiter)
    {
        return new NestedStyle(characterStyle, NestedStyleUnit.ThroughCharacter, 0, delimiter);
    }

    /// <summary>
    /// Counted styles need a Count of at least 1, so a count of 0 or below throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static NestedStyle Create(string characterStyle, NestedStyleUnit unit, int count)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 1);
        return new NestedStyle(characterStyle, unit, count, '\0');
    }
}
