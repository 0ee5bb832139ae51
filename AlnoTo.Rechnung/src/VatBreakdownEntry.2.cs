using AlnoTo.Layout;

namespace AlnoTo.Rechnung;

/// <summary>Aggregated totals for one VAT code.</summary>
/// <param name="RatePercent">VAT rate in percent.</param>
/// <param name="NetAmount">Net total of the lines with this VAT code.</param>
/// <param name="VatAmount">Total VAT amount for this code.</param>
/// <param name="GrossAmount">Gross total (<paramref name="NetAmount"/> + <paramref name="VatAmount"/>).</param>
public sealed record VatBreakdownEntry(
    decimal RatePercent,
    decimal NetAmount,
    decimal VatAmount,
    decimal GrossAmount);
