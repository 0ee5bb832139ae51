using System.Collections.Generic;
using System.Linq;
using AlnoTo.Layout;

namespace AlnoTo.Rechnung;

/// <summary>The computed totals of an invoice.</summary>
/// <param name="LinesTotal">Sum of all line amounts.</param>
/// <param name="DiscountAmount">Discount deducted from <paramref name="LinesTotal"/>.</param>
/// <param name="NetTotal"><paramref name="LinesTotal"/> − <paramref name="DiscountAmount"/>.</param>
/// <param name="Vat">VAT breakdown by code.</param>
/// <param name="VatTotal">Sum of all VAT amounts.</param>
/// <param name="GrossTotal"><paramref name="NetTotal"/> + <paramref name="VatTotal"/>.</param>
/// <param name="RoundingDifference">Rounding difference to the payment round factor.</param>
/// <param name="Total">Amount payable.</param>
public sealed record InvoiceTotals(
    decimal LinesTotal,
    decimal DiscountAmount,
    decimal NetTotal,
    IReadOnlyList<VatBreakdownEntry> Vat,
    decimal VatTotal,
    decimal GrossTotal,
    decimal RoundingDifference,
    decimal Total);
