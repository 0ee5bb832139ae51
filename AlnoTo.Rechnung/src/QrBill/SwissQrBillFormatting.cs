/*
 * Turns IBANs, Swiss-QR references and amounts into space-grouped strings for printing. Each
 * string formatter first strips every whitespace character with RemoveWhitespace and then inserts
 * single spaces. IBANs and creditor references go through InsertGroupsFromRight, and QR-references
 * through their own five-character grouping. FormatReference picks the formatter from the
 * reference type. FormatAmount works on a decimal, not a string.
 */
using System;
using System.Globalization;
using System.Text;
using AlnoTo.Barcode;

namespace AlnoTo.Rechnung.QrBill;

/// <summary>Formats Swiss-QR identifiers and amounts for printing.</summary>
public static class SwissQrBillFormatting
{
    /// <summary>Formats an IBAN as four-character groups while retaining its full length.</summary>
    public static string FormatIban(string iban)
    {
        ArgumentNullException.ThrowIfNull(iban);
        return InsertGroupsFromRight(RemoveWhitespace(iban), 4);
    }

    /// <summary>Formats a QR-reference in five-character groups counted from the end, without truncating it.</summary>
    public static string FormatQrReference(string reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        string value = RemoveWhitespace(reference);
        if (value.Length == 0)
        {
            return string.Empty;
        }

        // The remainder becomes a short first group, so every later group has exactly five
        // characters. For example, 27 characters give 27 % 5 = 2, printed as "12 34567 …".
        int leading = value.Length % 5;
        StringBuilder builder = new(value.Length + 6);
        if (leading > 0)
        {
            _ = builder.Append(value, 0, leading);
        }

        for (int index = leading; index < value.Length; index += 5)
        {
            // When the remainder is zero, the builder is still empty on the first pass, so no
            // leading space is written.
            if (builder.Length > 0)
            {
                _ = builder.Append(' ');
            }

            _ = builder.Append(value, index, 5);
        }

        return builder.ToString();
    }

    /// <summary>Formats an "RFxx..." creditor reference in fixed four-character groups.</summary>
    public static string FormatCreditorReference(string reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        return InsertGroupsFromRight(RemoveWhitespace(reference), 4);
    }

    /// <summary>Formats an amount using space-separated thousands groups and two decimals.</summary>
    public static string FormatAmount(decimal amount)
    {
        // The invariant culture guarantees '.' as the separator that IndexOf looks for. The "0.00"
        // format rounds to exactly two decimals.
        string raw = amount.ToString("0.00", CultureInfo.InvariantCulture);
        int decimalPoint = raw.IndexOf('.', StringComparison.Ordinal);
        string integer = raw[..decimalPoint];
        string fraction = raw[decimalPoint..];
        // The minus sign is split off so it is not counted as a digit when spacing every third
        // position from the right.
        bool negative = integer.StartsWith('-');
        if (negative)
        {
            integer = integer[1..];
        }

        StringBuilder builder = new(raw.Length + 4);
        for (int index = 0; index < integer.Length; index++)
        {
            // A space goes before each index whose distance to the end is a multiple of three. For
            // example, "1234567" has length 7, so spaces come before indexes 1 and 4, giving "1
            // 234 567.50".
            if (index > 0 && (integer.Length - index) % 3 == 0)
            {
                _ = builder.Append(' ');
            }

            _ = builder.Append(integer[index]);
        }

        string sign = negative ? "-" : string.Empty;
        return sign + builder + fraction;
    }

    /// <summary>Formats the appropriate reference for its Swiss-QR reference type.</summary>
    public static string FormatReference(SwissQrReferenceType referenceType, string reference)
    {
        // Null or blank input returns an empty string before dispatch, so this method does not
        // throw on null.
        if (string.IsNullOrWhiteSpace(reference))
        {
            return string.Empty;
        }

        // Any other reference type is only trimmed; inner whitespace stays as given.
        return referenceType switch
        {
            SwissQrReferenceType.QrReference => FormatQrReference(reference),
            SwissQrReferenceType.CreditorReference => FormatCreditorReference(reference),
            _ => reference.Trim()
        };
    }

    private static string RemoveWhitespace(string value)
    {
        StringBuilder builder = new(value.Length);
        foreach (char character in value)
        {
            if (!char.IsWhiteSpace(character))
            {
                _ = builder.Append(character);
            }
        }

        return builder.ToString();
    }

    private static string InsertGroupsFromRight(string value, int groupSize)
    {
        if (value.Length == 0)
        {
            return string.Empty;
        }

        StringBuilder builder = new(value.Length + (value.Length / groupSize) + 1);
        for (int index = 0; index < value.Length; index++)
        {
            // Groups are counted from the first character, so a short group can only be the last
            // one. For example, 21 characters give five groups of four followed by one single
            // character.
            if (index > 0 && index % groupSize == 0)
            {
                _ = builder.Append(' ');
            }

            _ = builder.Append(value[index]);
        }

        return builder.ToString();
    }
}
