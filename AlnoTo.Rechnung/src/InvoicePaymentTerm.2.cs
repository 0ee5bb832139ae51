using AlnoTo.Layout;

namespace AlnoTo.Rechnung;

/// <summary>A payment term combining a discount and a number of days.</summary>
/// <param name="DiscountPercent">Discount in percent when paid within the given days (0 = no discount).</param>
/// <param name="Days">Days after the invoice date.</param>
public readonly record struct InvoicePaymentTerm(decimal DiscountPercent, int Days);
