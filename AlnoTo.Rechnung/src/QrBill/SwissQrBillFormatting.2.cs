using System.Globalization;
using System.Text;
using AlnoTo.Barcode;

namespace AlnoTo.Rechnung.QrBill;

/// <summary>
/// Fertige Anzeigeformen der in der QR-Rechnung vorkommenden Angaben.
///
/// IBAN und Creditor Reference werden in Vierergruppen gedruckt, die QR-Referenz
/// in Fuenfergruppen von rechts, der Betrag mit <see cref="FormatAmount"/> samt
/// Tausendertrennung.
/// </summary>
public static class SwissQrBillFormatting
{
    /// <summary>Eine Zifferngruppe belegt vier Schriftzeichen.</summary>
    private const int GroupCharacters = 4;

    /// <summary>
    /// Zeichen von links nach rechts in Vierergruppen, durch genau einen Leerschlag
    /// getrennt. Ein Rest am Ende wird nicht aufgefuellt.
    /// </summary>
    /// <example>"CH5800791123000889012" → "CH58 0079 1123 0008 8901 2".</example>
    public static string FormatIban(string iban)
    {
        ArgumentNullException.ThrowIfNull(iban);
        // Whitespace is removed first, so an IBAN that is already grouped formats to the same
        // result.
        return GroupFromLeft(Compact(iban), GroupCharacters);
    }

    /// <summary>
    /// Die Ziffern der QR-Referenz in Fuenfergruppen von rechts; ein kuerzerer Rest
    /// steht vorn. Die Gruppen bleiben durch einen einfachen Leerschlag getrennt.
    /// </summary>
    /// <example>"210000000003139471430009017" → "21 00000 00003 13947 14300 09017".</example>
    public static string FormatQrReference(string reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // Only whitespace is removed; any other characters are grouped as they stand.
        var digits = Compact(reference);
        if (digits.Length == 0)
        {
            return string.Empty;
        }

        // For example, 27 digits leave a rest of 2, printed as a leading "21" followed by five
        // groups of five.
        var rest = digits.Length % 5;
        var builder = new StringBuilder(digits.Length + digits.Length / 5);
        if (rest > 0)
        {
            builder.Append(digits, 0, rest);
        }

        for (var i = rest; i < digits.Length; i += 5)
        {
            // This prevents a leading space when the length is a multiple of five.
            if (builder.Length > 0)
            {
                builder.Append(' ');
            }
            builder.Append(digits, i, 5);
        }

        return builder.ToString();
    }

    public static string FormatCreditorReference(string reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // For example, "RF18539007547034" becomes "RF18 5390 0754 7034".
        return GroupFromLeft(Compact(reference), GroupCharacters);
    }

    /// <summary>
    /// Betrag mit zwei Nachkommastellen und Punkt als Dezimalzeichen; die Tausender
    /// werden durch einen Leerschlag getrennt.
    /// </summary>
    public static string FormatAmount(decimal amount)
    {
        // The invariant "0.00" format always contains a '.', so dot is never −1; the value is
        // rounded to two places.
        var invariant = amount.ToString("0.00", CultureInfo.InvariantCulture);
        var dot = invariant.IndexOf('.', StringComparison.Ordinal);
        var integer = invariant[..dot];
        var decimals = invariant[dot..];

        var grouped = new StringBuilder(integer.Length + integer.Length / 3);
        // The minus is removed before grouping; otherwise "-123" would count as four characters
        // and come out as "- 123".
        var negative = integer.StartsWith('-');
        if (negative)
        {
            integer = integer[1..];
        }

        for (var i = 0; i < integer.Length; i++)
        {
            // A space goes before every position whose remaining digit count is a multiple of
            // three: 1234567.5 becomes "1 234 567.50".
            if (i > 0 && (integer.Length - i) % 3 == 0)
            {
                grouped.Append(' ');
            }

            grouped.Append(integer[i]);
        }

        return (negative ? "-" : string.Empty) + grouped + decimals;
    }

    /// <summary>Referenz in der Anzeigeform ihres Referenztyps.</summary>
    public static string FormatReference(SwissQrReferenceType referenceType, string reference)
    {
        // Null or blank input returns an empty string rather than throwing as the format methods
        // do; the composer then leaves out the reference block.
        if (string.IsNullOrWhiteSpace(reference))
        {
            return string.Empty;
        }

        // Any other reference type is printed trimmed and without grouping.
        return referenceType switch
        {
            SwissQrReferenceType.Qrr => FormatQrReference(reference),
            SwissQrReferenceType.Scor => FormatCreditorReference(reference),
            _ => reference.Trim(),
        };
    }

    private static string Compact(string value)
    {
        var builder = new StringBuilder(value.Length);
        foreach (var character in value)
        {
            if (!char.IsWhiteSpace(character))
            {
                builder.Append(character);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// <paramref name="compact"/> wird von links nach rechts in Gruppen zu
    /// <paramref name="groupSize"/> Zeichen geschrieben, zwischen den Gruppen genau ein
    /// Leerschlag. Ein Rest bleibt als letzte, kuerzere Gruppe stehen.
    /// </summary>
    private static string GroupFromLeft(string compact, int groupSize)
    {
        if (compact.Length == 0)
        {
            return string.Empty;
        }

        var builder = new StringBuilder(compact.Length + compact.Length / groupSize + 1);
        for (var i = 0; i < compact.Length; i++)
        {
            if (i > 0 && i % groupSize == 0)
            {
                builder.Append(' ');
            }

            builder.Append(compact[i]);
        }

        return builder.ToString();
    }
}
