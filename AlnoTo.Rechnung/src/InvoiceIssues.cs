/*
 * Declares three enums: VAT mode, three-level issue severity and rounding mode.
 */
namespace AlnoTo.Rechnung;

public enum VatMode
{
    Exclusive,
    Inclusive
}

public enum InvoiceIssueSeverity
{
    Info,
    Warning,
    Error
}

public enum InvoiceRounding
{
    None,
    FiveCentimes
}
