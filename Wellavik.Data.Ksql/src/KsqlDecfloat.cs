using System.Globalization;

namespace Wellavik.Data.Ksql;

/// <summary>
/// Eine DECFLOAT-Zahl aus KSQL.
/// </summary>
/// <remarks>
/// Die Zahl behält die Schreibweise des Servers unverändert, auch für
/// <c>Inf</c> und <c>NaN</c>.
/// </remarks>
public readonly struct KsqlDecfloat : IEquatable<KsqlDecfloat>, IFormattable
{
    /// <summary>
    /// Null only in default(KsqlDecfloat). Text reads that as "0", so default equals Parse("0").
    /// </summary>
    private readonly string? _text;

    private KsqlDecfloat(string text) => _text = text;

    /// <summary>Der Zahlentext, so wie KSQL ihn geschickt hat.</summary>
    public string Text => _text ?? "0";

    /// <summary>
    /// Liest eine DECFLOAT-Zahl; ein Text ohne deren Form wird mit
    /// <see cref="FormatException"/> abgelehnt.
    /// </summary>
    public static KsqlDecfloat Parse(string text)
        => TryParse(text, out var wert)
            ? wert
            : throw new FormatException($"„{text}“ ist keine DECFLOAT-Zahl.");

    /// <summary>
    /// Wie <see cref="Parse"/>, ohne beim Fehlschlag zu werfen.
    /// </summary>
    public static bool TryParse(string? text, out KsqlDecfloat wert)
    {
        wert = default;
        // The 64-character cap counts surrounding whitespace, which is trimmed only afterwards.
        if (text == null || text.Length is > 64 or 0)
        {
            return false;
        }
        var zahl = text.AsSpan().Trim();
        // At most one sign is stripped, so "+-5" fails.
        if (zahl.Length > 0 && zahl[0] is '+' or '-')
        {
            zahl = zahl[1..];
        }
        // Unendlich und keine Zahl werden an ihrer Schreibweise erkannt.
        if (zahl.Equals("Infinity".AsSpan(), StringComparison.OrdinalIgnoreCase)
            || zahl.Equals("Inf".AsSpan(), StringComparison.OrdinalIgnoreCase)
            || zahl.Equals("NaN".AsSpan(), StringComparison.OrdinalIgnoreCase)
            || zahl.Equals("sNaN".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            // Stores the trimmed input with its sign and casing, so "-nan" stays "-nan".
            wert = new KsqlDecfloat(text.Trim());
            return true;
        }
        // Ziffern mit höchstens einem Punkt, danach wahlweise ein Exponent;
        // ohne jede Ziffer ist der Text keine DECFLOAT-Zahl.
        var stelle = 0;
        var bedeutend = 0;
        var ganz = false;
        // ganz turns true at the first point and stops the loop at a second one, so "1.2.3" fails
        // below. ".5" and "5." pass; "." has no digit and fails.
        while (stelle < zahl.Length && (char.IsAsciiDigit(zahl[stelle]) || (zahl[stelle] == '.' && !ganz)))
        {
            ganz |= zahl[stelle] == '.';
            bedeutend += zahl[stelle] != '.' ? 1 : 0;
            stelle++;
        }
        // After the digits only an exponent may follow: E or e, then an int with an optional sign
        // within ±100000. "1e", "1e 5" and "1E100001" fail; " -1.5E+3 " is kept as "-1.5E+3".
        if (bedeutend == 0 || (stelle < zahl.Length
            && (zahl[stelle] is not ('E' or 'e')
                || !int.TryParse(zahl[(stelle + 1)..], NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture, out var exponent)
                || exponent is > 100000 or < -100000)))
        {
            return false;
        }
        wert = new KsqlDecfloat(text.Trim());
        return true;
    }

    /// <summary>
    /// Die Zahl als <see cref="decimal"/>.
    /// </summary>
    /// <exception cref="OverflowException">
    /// Wenn der Wert nicht in einen <see cref="decimal"/> passt.
    /// </exception>
    public decimal ToDecimal()
        => decimal.Parse(Text, NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>Die Zahl als <see cref="double"/>, auch für Unendlich und keine Zahl.</summary>
    public double ToDouble()
    {
        // The sign is taken from Text[0], and EndsWith also maps "sNaN" to NaN. Beyond that
        // double.Parse decides; since .NET Core 3.0, "1E+400" gives PositiveInfinity.
        var zahl = Text.TrimStart('+', '-');
        return zahl.StartsWith("Inf", StringComparison.OrdinalIgnoreCase)
            ? Text[0] == '-' ? double.NegativeInfinity : double.PositiveInfinity
            : zahl.EndsWith("NaN", StringComparison.OrdinalIgnoreCase)
            ? double.NaN
            : double.Parse(Text, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    /// <summary>Eine Dezimalzahl in die KSQL-Schreibweise überführen.</summary>
    public static implicit operator KsqlDecfloat(decimal wert)
        => new(wert.ToString(CultureInfo.InvariantCulture));

    /// <summary>Eine ganze Zahl in die KSQL-Schreibweise überführen.</summary>
    public static implicit operator KsqlDecfloat(long wert)
        => new(wert.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Die Zahl als <see cref="decimal"/>. Siehe <see cref="ToDecimal"/>.
    /// </summary>
    public static explicit operator decimal(KsqlDecfloat wert) => wert.ToDecimal();

    /// <summary>Wie <see cref="ToDouble"/>.</summary>
    public static explicit operator double(KsqlDecfloat wert) => wert.ToDouble();

    /// <inheritdoc />
    public bool Equals(KsqlDecfloat other)
        => string.Equals(Text, other.Text, StringComparison.OrdinalIgnoreCase);

    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is KsqlDecfloat other && Equals(other);

    /// <inheritdoc />
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Text);

    /// <inheritdoc />
    public static bool operator ==(KsqlDecfloat a, KsqlDecfloat b) => a.Equals(b);

    /// <inheritdoc />
    public static bool operator !=(KsqlDecfloat a, KsqlDecfloat b) => !a.Equals(b);

    /// <inheritdoc />
    public override string ToString() => Text;

    /// <inheritdoc />
    public string ToString(string? format, IFormatProvider? formatProvider) => Text;
}
