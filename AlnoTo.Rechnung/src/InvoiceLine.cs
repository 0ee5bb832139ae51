namespace AlnoTo.Rechnung;

/// <summary>
/// A billing row. The VAT rate is carried per line rather than invoice-wide.
/// </summary>
public sealed record InvoiceLine(
  string Description,
  decimal Quantity,
  decimal UnitPrice,
  decimal VatRatePercent,
  string? Unit = null,
  decimal DiscountPercent = 0m);
