using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace AlnoTo.Layout;
/// <summary>
/// Abwicklung der Adobe-Notation fuer Masz-Angaben in Dialogfeldern: "48mm", "5.25i",
/// "36pt", "3p6". Die Bibliothek kennt nur PostScript-Point; Zeichenfolgen wie in der
/// Bedienoberflaeche rechnet <see cref="UnitConverter"/> nicht um. Internationale
/// Dezimalformate und Ziffergruppierungen werden in allen Methoden verboten.
/// <seealso cref="UnitConverter"/>
/// </summary>
public static class UnitNotation
{
    /// <summary>
    /// The first suffix the text ends with decides, with no fallback to later entries. A longer
    /// suffix must therefore come before a shorter one that matches its end: "inch" before "h", or
    /// "5inch" would fail as the number "5inc".
    /// </summary>
    private static readonly (string Suffix, LengthUnit Unit)[] Suffixes =
    [
        ("inch", LengthUnit.Inches),
        ("ap", LengthUnit.AmericanPoints),
        ("ag", LengthUnit.Agates),
        ("mm", LengthUnit.Millimeters),
        ("cm", LengthUnit.Centimeters),
        ("pt", LengthUnit.Points),
        ("px", LengthUnit.Pixels),
        ("in", LengthUnit.Inches),
        ("i", LengthUnit.Inches),
        ("\"", LengthUnit.Inches),
        ("c", LengthUnit.Ciceros),
        ("q", LengthUnit.Q),
        ("h", LengthUnit.Ha)
    ];

    /// <summary>
    /// Zeichenfolge der Adobe-Notation (siehe Dokumentation.txt, Abschnitt 13) in Maszeinheit
    /// und Betrag umwandeln; ein fuehrendes Minus wird uebernommen. Maszgebend ist der
    /// eine Punkt als Dezimaltrennzeichen.
    /// </summary>
    /// <exception cref="ArgumentNullException">fuer <paramref name="text"/> auf null.</exception>
    /// <exception cref="FormatException">falls die Zeichenfolge nicht in Adobe-Notation zerlegt werden kann.</exception>
    /// <exception cref="OverflowException">falls der Betrag nicht als endliche PostScript-Point-Zahl darstellbar ist.</exception>
    public static UnitNotationValue Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (!TryParse(text, out UnitNotationValue value))
        {
            throw new FormatException(
                $"'{text}' ist keine gueltige Masz-Angabe. Erwartet wird eine Zahl mit " +
                "Einheit, etwa \"48mm\", \"5.25i\", \"6pt\" oder \"3p6\" (3 Pica + 6 Punkt). " +
                "Als Dezimaltrennzeichen gilt ausschliesslich der Punkt.");
        }
        return value;
    }
    /// <summary>
    /// Zeichenfolge der Adobe-Notation (siehe Dokumentation.txt, Abschnitt 13) in Maszeinheit
    /// und Betrag umwandeln; ein fuehrendes Minus wird uebernommen. "mm" wird allein nicht
    /// als Pika gelesen. Maszgebend ist der eine Punkt als Dezimaltrennzeichen.
    /// </summary>
    /// <param name="text">zu zerlegende Zeichenfolge</param>
    /// <param name="value">der erzeugte <see cref="UnitNotationValue"/> oder der passende Default Wert falls TryParse false und keine Ausnahme gibt.</param>
    /// <exception cref="OverflowException">falls der Betrag nicht als endliche PostScript-Point-Zahl darstellbar ist.</exception>
    public static bool TryParse(string? text, out UnitNotationValue value)
    {
        value = default;
        if (text is null)
            return false;
        // Whitespace around the entry is ignored. Whitespace between sign, number and unit is not,
        // since the number check allows only digits and one dot.
        ReadOnlySpan<char> span = text.AsSpan().Trim();
        if (span.IsEmpty)
            return false;
        bool negative = false;
        // Only one sign is taken. A "+" is accepted and dropped, so "--5mm" fails.
        if (span[0] is '+' or '-')
        {
            negative = span[0] == '-';
            span = span[1..];
            if (span.IsEmpty)
                return false;
        }
        // The pica form is tried first. Where letters sit next to the "p", as in "3pt", "5px" or
        // "3ap", its number checks fail and the suffix table gets the text.
        return TryParsePicaForm(span, negative, out value) || TryParseSuffixForm(span, negative, out value);
    }
    /// <summary>
    /// Betrag und Einheit in Adobe-Notation (siehe Dokumentation.txt, Abschnitt 13) als
    /// Zeichenfolge mit dem einen Punkt als Dezimaltrennzeichen ausgeben. Einheiten ohne
    /// Adobe-Notation, wie das relative <see cref="LengthUnit.Rounded"/>, verweigern die
    /// Ausgabe. Die Gegenrichtung hilft nicht ueber eine Ausnahme hinweg, sondern erkennt
    /// die erzeugte Zeichenfolge in <see cref="UnitNotationValue"/> oder mit der <see cref="UnitNotation.TryParse(string?, out UnitNotationValue)"/>.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">falls <paramref name="unit"/> keine Adobe-Notation hat.</exception>
    /// <exception cref="ArgumentException">falls <paramref name="points"/> nicht endlich ist.</exception>
    public static string Format(double points, LengthUnit unit)
    {
        if (!TryFormat(points, unit, out string? text))
            throw NotFormattable(points, unit);
        return text;
    }
    /// <summary>
    /// Betrag und Einheit in Adobe-Notation (siehe Dokumentation.txt, Abschnitt 13) als
    /// Zeichenfolge mit dem einen Punkt als Dezimaltrennzeichen ausgeben. Einheiten ohne
    /// Adobe-Notation, wie das relative <see cref="LengthUnit.Rounded"/>, verweigern die
    /// Ausgabe. Die Gegenrichtung erkennt die erzeugte Zeichenfolge in <see cref="UnitNotationValue"/>
    /// oder <see cref="TryParse(string?, out UnitNotationValue)"/>.
    /// </summary>
    /// <param name="points">Masz des Wertes in PostScript-Point</param>
    /// <param name="unit">zur Adobe-Notation gehoerende Einheit</param>
    /// <param name="text">die erzeugte Zeichenfolge der Adobe-Notation bzw. der passende Default Wert falls TryFormat false und keine Ausnahme gibt</param>
    /// <returns>true falls der Wert der Adobe-Notation Einheit zuordenbar ist</returns>
    public static bool TryFormat(double points, LengthUnit unit,
        [NotNullWhen(true)] out string? text)
    {
        // Non-finite input throws even here instead of returning false. Only a unit without
        // notation gives false.
        if (!double.IsFinite(points))
            throw new ArgumentException("Der Wert muss endlich sein.", nameof(points));
        // Picas have no single suffix and are written in the combined form, e.g. "3p6".
        if (unit == LengthUnit.Picas)
        {
            text = FormatPicasAndPoints(points);
            return true;
        }
        string? suffix = OutputNotationFor(unit);
        if (suffix is null)
        {
            text = null;
            return false;
        }
        // DecimalInches also writes "i", so parsing its output yields LengthUnit.Inches.
        text = FormatNumber(UnitConverter.FromPoints(points, unit)) + suffix;
        return true;
    }

    // Fuehrender Abschnitt vor "P" lautet "<Pika>p<Punkt>", der hintere leere Abschnitt
    // je nach Schreibweise als 3p oder 3p0 geschrieben.
    private static bool TryParsePicaForm(ReadOnlySpan<char> span, bool negative,
        out UnitNotationValue value)
    {
        value = default;
        // Only the first "p" counts. In "3p6p" the right part "6p" fails the number check.
        int pica = -1;
        for (int i = 0; i < span.Length; i++)
        {
            if (span[i] is 'P' or 'p')
            {
                pica = i;
                break;
            }
        }
        if (pica < 0)
            return false;
        var left = span[..pica];
        var right = span[(pica + 1)..];
        if (!right.IsEmpty && !IsUnsignedNumber(right))
            return false;
        if (!left.IsEmpty && !IsUnsignedNumber(left))
            return false;
        // A lone "p" is rejected. "p6" is 6 points with unit Points, and "3p" is 3 picas with no
        // points.
        if (left.IsEmpty && right.IsEmpty)
            return false;
        if (left.IsEmpty)
        {
            if (!TryParseNumber(right, out double point))
                return false;
            return Finish(point, LengthUnit.Points, negative, out value);
        }
        if (!TryParseNumber(left, out double pica2))
            return false;
        double point2 = 0;
        if (!right.IsEmpty && !TryParseNumber(right, out point2))
            return false;
        // The sum is already in points, hence alreadyInPoints. "3p6" gives 3 picas' worth of
        // points plus 6, with unit Picas. The sign applies to the whole sum.
        return Finish(pica2 * UnitConverter.PointsPer(LengthUnit.Picas) + point2,
            LengthUnit.Picas, negative, alreadyInPoints: true, out value);
    }

    // Nachgestellte Masz-Angaben: laengste muster zuerst. Das erste Muster, mit dem die
    // Zeichenfolge endet, entscheidet; die Zeichen davor muessen eine Zahl sein.
    private static bool TryParseSuffixForm(ReadOnlySpan<char> span, bool negative,
        out UnitNotationValue value)
    {
        value = default;
        foreach ((string suffix, LengthUnit unit) in Suffixes)
        {
            // At least one character must precede the suffix, so "mm" alone is not read as a
            // number with a unit.
            if (span.Length <= suffix.Length)
                continue;
            if (!span[^suffix.Length..].Equals(suffix.AsSpan(), StringComparison.OrdinalIgnoreCase))
                continue;
            // Returns on the first matching suffix even when the number part before it fails.
            return TryParseNumber(span[..^suffix.Length], out double number)
                && Finish(number, unit, negative, out value);
        }
        return false;
    }

    private static bool Finish(double number, LengthUnit unit, bool negative, out UnitNotationValue value)
        => Finish(number, unit, negative, alreadyInPoints: false, out value);

    private static bool Finish(double number, LengthUnit unit, bool negative, bool alreadyInPoints,
        out UnitNotationValue value)
    {
        value = default;
        // A finite number can still overflow to infinity when scaled. That case returns false
        // instead of a value.
        double points = alreadyInPoints ? number : number * UnitConverter.PointsPer(unit);
        if (!double.IsFinite(points))
            return false;
        value = new UnitNotationValue(negative ? -points : points, unit);
        return true;
    }

    // Betrag des Wertes aus den Zeichen 0-9 und hoechstens einem Punkt (Regel dieses Teils).
    private static bool IsUnsignedNumber(ReadOnlySpan<char> span)
    {
        int digits = 0;
        int dots = 0;
        foreach (char c in span)
        {
            if (c is >= '0' and <= '9')
                digits++;
            else if (c == '.')
                dots++;
            else
                return false;
        }
        // A digit is required, so "." alone fails while ".5" and "5." pass. Signs, exponents and
        // group separators are not allowed.
        return digits > 0 && dots <= 1;
    }

    private static bool TryParseNumber(ReadOnlySpan<char> span, out double number)
    {
        number = 0;
        // Nur Ziffern 0-9 und hoechstens ein Punkt; der Punkt ist als einziges
        // Dezimalzeichen fest.
        if (!IsUnsignedNumber(span))
            return false;
        // Invariant culture with only AllowDecimalPoint keeps the dot as the sole separator. A
        // digit string too long for double parses as infinity and is rejected by the finiteness
        // check.
        return double.TryParse(span, NumberStyles.AllowDecimalPoint,
                               CultureInfo.InvariantCulture, out number)
               && double.IsFinite(number);
    }

    // Adobe-Notation beim Schreiben: "pi" und "in" kuerzt dieser Teil zu "p" und "i".
    private static string? OutputNotationFor(LengthUnit unit) => unit switch
    {
        LengthUnit.Points => "pt",
        LengthUnit.Millimeters => "mm",
        LengthUnit.Centimeters => "cm",
        LengthUnit.Inches or LengthUnit.DecimalInches => "i",
        LengthUnit.Pixels => "px",
        LengthUnit.Q => "q",
        LengthUnit.Ha => "h",
        LengthUnit.AmericanPoints => "ap",
        LengthUnit.Ciceros => "c",
        LengthUnit.Agates => "ag",
        _ => null
    };

    private static string FormatPicasAndPoints(double points)
    {
        double picaPoints = UnitConverter.PointsPer(LengthUnit.Picas);
        // Betrag in ganze Pica und restliche Punkte zerlegen; ohne Rest als "3p",
        // sonst "3p6".
        bool negative = points < 0;
        double absolutePoints = Math.Abs(points);
        // The magnitude is split and the sign added afterwards, so negative values round toward
        // zero: minus 3 picas 6 points gives "-3p6".
        double picas = Math.Floor(absolutePoints / picaPoints);
        double remaining = absolutePoints - picas * picaPoints;
        // Floating-point rounding can leave a remainder of a full pica, or one that formats as a
        // full pica. It is moved into the pica count so the points part never shows a whole pica.
        if (remaining >= picaPoints || FormatNumber(remaining) == FormatNumber(picaPoints))
        {
            picas++;
            remaining = Math.Max(0, remaining - picaPoints);
        }
        string sign = negative ? "-" : string.Empty;
        string picasText = FormatNumber(picas);
        string pointsText = FormatNumber(remaining);
        // The comparison uses the formatted text, so a remainder that rounds to "0" at twelve
        // decimals also drops the points part.
        return pointsText == "0"
            ? $"{sign}{picasText}p"
            : $"{sign}{picasText}p{pointsText}";
    }

    private static string FormatNumber(double value)
        => value.ToString("0.############", CultureInfo.InvariantCulture);

    private static ArgumentOutOfRangeException NotFormattable(double points, LengthUnit unit)
    {
        // Tells apart a unit that UnitConverter has a factor for from one it does not know. The
        // value is used in the message only.
        string reason = UnitConverter.TryGetPointsPer(unit, out _)
            ? $"Die Einheit {unit} hat keine Adobe-Notation."
            : "Unbekannte Einheit.";
        return new ArgumentOutOfRangeException(nameof(unit), unit,
            $"{reason} (Wert: {FormatNumber(points)} pt)");
    }
}
/// <summary>
/// Ein Wert aus Dialogfeldern in Adobe-Notation: der Betrag und die Maszeinheit.
/// <paramref name="Points"/> wird intern immer im Standard-Masz, 
/// dem Adobe Point, gespeichert.
/// </summary>
/// <param name="Points">PostScript-Point</param>
/// <param name="Unit">zum aktuellen Wert gehoerende Masz-Einheit.</param>
public readonly record struct UnitNotationValue(double Points, LengthUnit Unit);
