/*
 * Builds a tagged billing-information string from an invoice and its totals, or returns null when
 * no invoice number is set. Fields are gathered in a fixed order, each written as slash, tag,
 * slash and escaped value after a leading style prefix. Past 140 characters, optional tags are
 * removed one by one in a fixed priority and the string is rebuilt, and the dropped tags are
 * reported. If the string is still too long, null is returned.
 */
using System.Globalization;
using System.Text;

namespace AlnoTo.Rechnung;

public static class SwicoBillingInformation
{
    /// <summary>
    /// The bound covers the whole serialized string, prefix included.
    /// </summary>
    public const int MaxLength = 140;

    public static string? Build(Invoice invoice, InvoiceTotals? totals = null)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        // Totals are computed from the invoice when none are passed, and the omitted-tag list is
        // discarded.
        return Build(invoice, totals ?? invoice.Compute(), out var ignored);
    }

    public static string? Build(Invoice invoice, InvoiceTotals totals, out IReadOnlyList<string> omittedTags)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        ArgumentNullException.ThrowIfNull(totals);
        // Assigned before the early return, so callers get an empty list when nothing was dropped.
        omittedTags = Array.Empty<string>();

        if (string.IsNullOrWhiteSpace(invoice.Number))
        {
            return null;
        }

        // The invoice number is first and never dropped; the VAT rates field is not in the removal
        // list either.
        var fields = new List<(string Tag, string Value)> { (SwicoBillingTags.InvoiceNumber, invoice.Number.Trim()) };
        if (invoice.Date is { } date)
        {
            fields.Add((SwicoBillingTags.InvoiceDate, Format(date)));
        }
        if (!string.IsNullOrWhiteSpace(invoice.CustomerReference))
        {
            fields.Add((SwicoBillingTags.CustomerReference, invoice.CustomerReference.Trim()));
        }
        var vat = Vat(invoice.Seller?.VatNumber);
        if (vat is not null)
        {
            fields.Add((SwicoBillingTags.CompanyVatNumber, vat));
        }
        var service = Service(invoice);
        if (service is not null)
        {
            fields.Add((SwicoBillingTags.ServiceDates, service));
        }
        var rates = Rates(totals);
        if (rates is not null)
        {
            fields.Add((SwicoBillingTags.VatRates, rates));
        }
        var payment = Payment(invoice);
        if (payment is not null)
        {
            fields.Add((SwicoBillingTags.PaymentConditions, payment));
        }

        // Tags listed first are given up first when the string is too long.
        string[] optional =
        [
            SwicoBillingTags.ImportTaxRates,
            SwicoBillingTags.CustomerReference,
            SwicoBillingTags.ServiceDates,
            SwicoBillingTags.PaymentConditions,
            SwicoBillingTags.InvoiceDate,
            SwicoBillingTags.CompanyVatNumber
        ];
        var omitted = new List<string>();
        var result = Serialize(fields);
        // Length is checked before each removal, so trimming stops as soon as the string fits. A
        // tag without a field is passed over and not reported. If dropping the customer reference
        // alone reaches 140 characters or fewer, all other tags stay.
        foreach (var tag in optional)
        {
            if (result.Length <= MaxLength)
            {
                break;
            }
            if (fields.RemoveAll(field => field.Tag == tag) > 0)
            {
                omitted.Add(tag);
                result = Serialize(fields);
            }
        }
        omittedTags = omitted;
        // When even the trimmed string is too long, null is returned while omittedTags still lists
        // what was removed.
        return result.Length > MaxLength ? null : result;
    }

    private static string Serialize(IEnumerable<(string Tag, string Value)> fields)
    {
        var result = new StringBuilder(SwicoBillingTags.Style);
        foreach (var (tag, value) in fields)
        {
            result.Append('/').Append(tag).Append('/').Append(Encode(value));
        }
        return result.ToString();
    }

    /// <summary>
    /// Replaces separator occurrences first and escape occurrences second, both compared ordinally.
    /// </summary>
    private static string Encode(string value) =>
        value.Replace(SwicoBillingTags.Separator, SwicoBillingTags.EscapedSeparator, StringComparison.Ordinal)
             .Replace(SwicoBillingTags.Escape, SwicoBillingTags.EscapedEscape, StringComparison.Ordinal);

    /// <summary>
    /// Invariant culture keeps the date text independent of the machine's locale.
    /// </summary>
    private static string Format(DateOnly value) => value.ToString(SwicoBillingTags.DateFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// The start date alone, or start and end written back to back with nothing between them.
    /// </summary>
    private static string? Service(Invoice invoice)
    {
        if (invoice.ServiceDate is not { } start)
        {
            return null;
        }
        return invoice.ServiceDateEnd is { } end ? Format(start) + Format(end) : Format(start);
    }

    /// <summary>
    /// Accepts only values starting with the UID prefix (case-insensitive) and keeps their ASCII
    /// digits, which must number exactly nine. Dots and dashes are dropped on the way, so
    /// 123.456.789 after the prefix gives 123456789. Anything else gives null and the tag is left
    /// out.
    /// </summary>
    private static string? Vat(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        var trimmed = value.Trim();
        if (!trimmed.StartsWith(SwicoBillingTags.UidPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var digits = new string(trimmed.Where(char.IsAsciiDigit).ToArray());
        return digits.Length == 9 ? digits : null;
    }

    /// <summary>
    /// A single rate is written alone; several become rate, basis separator and gross amount,
    /// joined by semicolons.
    /// </summary>
    private static string? Rates(InvoiceTotals totals) => totals.Vat.Count == 0 ? null : totals.Vat.Count == 1 ? Rate(totals.Vat[0].RatePercent) : string.Join(';', totals.Vat.Select(item => Rate(item.RatePercent) + SwicoBillingTags.BasisSeparator + item.GrossAmount.ToString(SwicoBillingTags.AmountFormat, CultureInfo.InvariantCulture)));

    /// <summary>
    /// Each term becomes discount rate, basis separator and days, joined by semicolons; no terms
    /// gives null.
    /// </summary>
    private static string? Payment(Invoice invoice) => invoice.PaymentTerms.Count == 0 ? null : string.Join(';', invoice.PaymentTerms.Select(term => Rate(term.DiscountPercent) + SwicoBillingTags.BasisSeparator + term.Days.ToString(CultureInfo.InvariantCulture)));

    private static string Rate(decimal value) => value.ToString(SwicoBillingTags.RateFormat, CultureInfo.InvariantCulture);
}
