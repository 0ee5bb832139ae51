/*
 * Declares a two-level severity, Notice and Warning, for QR-bill findings.
 */
namespace AlnoTo.Rechnung.QrBill;

public enum SwissQrBillFindingSeverity
{
    Notice,
    Warning
}
