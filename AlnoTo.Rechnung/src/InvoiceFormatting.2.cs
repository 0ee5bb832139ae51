using System.Globalization;

namespace AlnoTo.Rechnung;

/// <summary>
/// Swiss-style number formatting: amounts with two decimals and a grouping apostrophe,
/// quantities and rates without trailing zeros, dates as <c>dd.MM.yyyy</c>.
/// </summary>
public static class InvoiceFormatting
{
    /// <summary>The grouping separator used in Swiss-style amounts (U+0027).</summary>
    public const string SwissGroupSeparator = "'";

    /// <summary>
    /// Two decimals with grouping, e.g. <c>1'234.50</c>; pass an empty
    /// <paramref name="groupSeparator"/> for ungrouped <c>1234.50</c>.
    /// </summary>
    public static string Amount(decimal value, string groupSeparator = SwissGroupSeparator)
    {
        // The sign is removed before grouping so that no separator lands next to the minus. For
        // example, -1234.5 becomes "-1'234.50".
        bool negative = value < 0m;
        string digits = Math.Abs(value).ToString("0.00", CultureInfo.InvariantCulture);
        if (!string.IsNullOrEmpty(groupSeparator))
        {
            int dot = digits.IndexOf('.', StringComparison.Ordinal);
            string integer = digits[..dot];
            // This inserts a separator every three digits from the right. Stopping at i > 0 keeps
            // a separator from leading, so "1234567" becomes "1'234'567" and "123" stays
            // unchanged.
            for (int i = integer.Length - 3; i > 0; i -= 3)
                integer = integer[..i] + groupSeparator + integer[i..];
            digits = integer + digits[dot..];
        }
        return negative ? "-" + digits : digits;
    }

    /// <summary>Up to twelve decimals, trailing zeros removed (<c>1.5</c>, <c>0.00025</c>).</summary>
    public static string Quantity(decimal value) =>
        value.ToString("0.############", CultureInfo.InvariantCulture);

    /// <summary>Percentage rate without grouping and without trailing zeros, e.g. <c>8.1 %</c>.</summary>
    public static string Percent(decimal percent) =>
        percent.ToString("0.############", CultureInfo.InvariantCulture) + " %";

    /// <summary>Swiss-style date <c>dd.MM.yyyy</c>.</summary>
    public static string Date(DateOnly date) =>
        date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
}
