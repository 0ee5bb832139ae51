using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace AlnoTo.Rechnung;

/// <summary>
/// Builds the Swico billing information — the machine-readable data block
/// printed on a Swiss QR-bill.
/// <para>
/// Format: fields are <c>/tag/value</c> pairs, prefixed by the syntax identifier
/// <c>//S1</c>; in values the characters <c>/</c> and <c>\</c> are escaped by a
/// preceding backslash. The codeline as a whole must not exceed
/// <see cref="MaxLength"/> (140) characters.
/// </para>
/// <para>
/// Tags used:
/// 10 = invoice number, 11 = invoice date, 20 = customer reference
/// (<see cref="Invoice.CustomerReference"/>), 30 = Swiss UID without
/// "CHE" prefix and punctuation, 31 = service period, 32 = VAT details
/// ("rate" or "rate:gross" pairs), 40 = payment conditions ("discount:days" pairs).
/// </para>
/// <para>
/// <c>null</c> is returned if the invoice has no number
/// or the mandatory fields do not fit within <see cref="MaxLength"/>.
/// </para>
/// </summary>
public static class SwicoBillingInformation
{
    /// <summary>Maximum length of the codeline (Swico: max. 140 characters).</summary>
    public const int MaxLength = 140;

    /// <summary>Tag of the invoice number.</summary>
    public const string KeyNumber = "10";

    /// <summary>Tag of the invoice date.</summary>
    public const string KeyDate = "11";

    /// <summary>Tag of the customer reference.</summary>
    public const string KeyCust = "20";

    /// <summary>Tag of the biller's UID.</summary>
    public const string KeyUidb = "30";

    /// <summary>
    /// Builds the codeline from the invoice and its computed totals.
    /// </summary>
    /// <param name="invoice">The invoice.</param>
    /// <param name="totals">
    /// Totals as computed by <see cref="Invoice.Compute"/>; computed on demand
    /// when <c>null</c>.
    /// </param>
    /// <returns>
    /// The codeline, or <c>null</c> if the invoice has no number or the
    /// mandatory fields do not fit within <see cref="MaxLength"/>.
    /// </returns>
    public static string? Build(Invoice invoice, InvoiceTotals? totals = null)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        return Build(invoice, totals ?? invoice.Compute(), out _);
    }

    /// <summary>
    /// Builds the codeline, reporting the optional fields that had to be
    /// omitted because the result would otherwise exceed <see cref="MaxLength"/>.
    /// Optional fields are dropped in this order
    /// (customer reference, service period, payment conditions, invoice date,
    /// UID, VAT details) until the codeline fits.
    /// </summary>
    /// <param name="invoice">The invoice.</param>
    /// <param name="totals">Totals as computed by <see cref="Invoice.Compute"/>.</param>
    /// <param name="omittedTags">Tags of the optional fields that were dropped, if any.</param>
    /// <returns>
    /// The codeline, or <c>null</c> if the invoice has no number or the
    /// mandatory fields alone do not fit within <see cref="MaxLength"/>.
    /// </returns>
    public static string? Build(Invoice invoice, InvoiceTotals totals, out IReadOnlyList<string> omittedTags)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        ArgumentNullException.ThrowIfNull(totals);

        // The out parameter must be assigned before the early return for a missing number.
        omittedTags = Array.Empty<string>();

        // /10/ invoice number (mandatory).
        if (string.IsNullOrWhiteSpace(invoice.Number))
        {
            return null;
        }

        var fields = new List<(string Tag, string Value)>
        {
            ("10", invoice.Number.Trim())
        };

        if (invoice.Date is { } issued)
        {
            fields.Add(("11", ShortDate(issued)));
        }

        if (!string.IsNullOrWhiteSpace(invoice.CustomerReference))
        {
            fields.Add(("20", invoice.CustomerReference.Trim()));
        }

        if (SwissUid(invoice.Seller?.VatNumber) is { } uid)
        {
            fields.Add(("30", uid));
        }

        if (ServicePeriod(invoice) is { } servicePeriod)
        {
            fields.Add(("31", servicePeriod));
        }

        if (VatDetails(totals) is { } vatDetails)
        {
            fields.Add(("32", vatDetails));
        }

        if (Conditions(invoice) is { } conditions)
        {
            fields.Add(("40", conditions));
        }

        // Optional fields, least important first; the mandatory /10 is never removed.
        string[] optional = ["20", "31", "40", "11", "30", "32"];

        var omitted = new List<string>();
        var text = Render(fields);
        foreach (var tag in optional)
        {
            // This check runs before each removal, so a codeline that already fits loses nothing.
            if (text.Length <= MaxLength)
            {
                break;
            }

            // Only tags that were actually present are reported as omitted; absent ones are
            // skipped without re-rendering.
            if (fields.RemoveAll(f => f.Tag == tag) > 0)
            {
                omitted.Add(tag);
                text = Render(fields);
            }
        }

        omittedTags = omitted;
        // If the text is still too long after every optional tag has been removed, only /10 (plus
        // escaping) remains and null is returned.
        return text.Length <= MaxLength ? text : null;
    }

    // "//S1/10/7/11/250101/30/123456789" etc.
    private static string Render(IEnumerable<(string Tag, string Value)> fields)
    {
        var builder = new StringBuilder("//S1");
        foreach (var (tag, value) in fields)
        {
            // Tags are appended unescaped; only values go through Escape.
            builder.Append('/').Append(tag).Append('/').Append(Escape(value));
        }

        return builder.ToString();
    }

    // Special characters in the value are escaped with a backslash.
    private static string Escape(string value)
    {
        // Backslashes must be escaped before slashes, or the backslash added in front of each '/'
        // would be doubled again; for example, "a/b\c" becomes "a\/b\\c". Escaping adds
        // characters, so the length limit applies to the escaped text.
        return value
            .Replace(@"\", @"\\", StringComparison.Ordinal)
            .Replace("/", @"\/", StringComparison.Ordinal);
    }

    // Short date format: YYMMDD.
    private static string ShortDate(DateOnly date)
    {
        // The invariant culture keeps the Gregorian YYMMDD digits whatever the current culture is;
        // for example, 2025-01-01 becomes "250101".
        return date.ToString("yyMMdd", CultureInfo.InvariantCulture);
    }

    // Service period as start date followed by end date (YYMMDDYYMMDD); single date if no end date.
    private static string? ServicePeriod(Invoice invoice)
    {
        if (invoice.ServiceDate is not { } start)
        {
            return null;
        }

        if (invoice.ServiceDateEnd is not { } end)
        {
            return ShortDate(start);
        }

        // This yields 12 characters with no separator between start and end.
        return ShortDate(start) + ShortDate(end);
    }

    // Swiss UID digits without "CHE" prefix and punctuation (e.g. "CHE-123.456.789 MWST" → "123456789").
    private static string? SwissUid(string? vatNumber)
    {
        if (string.IsNullOrWhiteSpace(vatNumber))
        {
            return null;
        }

        var normalized = vatNumber.Trim();
        // VAT numbers that are not Swiss produce no /30/ field.
        if (!normalized.StartsWith("CHE", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // All ASCII digits anywhere in the string are collected, including any after the UID. Any
        // count other than 9 drops tag 30.
        var digits = new string(normalized.Where(char.IsAsciiDigit).ToArray());

        // Swiss UIDs consist of 9 digits.
        return digits.Length == 9 ? digits : null;
    }

    // Single rate (e.g. "8.1"), or with several rates "rate:gross" pairs separated by ';'.
    private static string? VatDetails(InvoiceTotals totals)
    {
        if (totals.Vat.Count == 0)
        {
            return null;
        }

        if (totals.Vat.Count == 1)
        {
            // With a single VAT code, only the rate is written, without an amount.
            return Number(totals.Vat[0].RatePercent);
        }

        // Gross amounts always have two decimals, e.g. "8.1:108.10;2.6:51.30".
        return string.Join(';', totals.Vat.Select(e => Number(e.RatePercent) + ":" +
            e.GrossAmount.ToString("0.00", CultureInfo.InvariantCulture)));
    }

    // Payment conditions: "discount:days" pairs separated by ';'.
    private static string? Conditions(Invoice invoice)
    {
        if (invoice.PaymentTerms.Count == 0)
        {
            return null;
        }

        return string.Join(';', invoice.PaymentTerms.Select(t =>
            Number(t.DiscountPercent) + ":" + t.Days.ToString(CultureInfo.InvariantCulture)));
    }

    // Compact invariant number without trailing zeros, '.' as decimal separator.
    private static string Number(decimal value)
    {
        // This rounds to at most 12 decimals: 8.10 becomes "8.1" and 0 becomes "0", so a term
        // without discount renders as "0:30".
        return value.ToString("0.############", CultureInfo.InvariantCulture);
    }
}
