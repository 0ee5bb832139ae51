/*
 * Declares the choices the QR-bill layout uses: four label languages, the label keys that can
 * appear on the bill, and two severities for layout findings.
 */
using AlnoTo.Barcode;
using AlnoTo.Fonts;
using AlnoTo.Layout;

namespace AlnoTo.Rechnung.QrBill;

public enum SwissQrBillLanguage
{
    German,
    French,
    Italian,
    English,
}

public enum SwissQrBillLabel
{
    PaymentPart,
    Receipt,
    AccountPayableTo,
    Reference,
    AdditionalInformation,
    PayableBy,
    PayableByNameAddress,
    Currency,
    Amount,
    AcceptancePoint,
    SeparateBeforePayingIn,
    InFavourOf,
}

public enum SwissQrBillFindingSeverity
{
    Notice,
    Warning,
}
