/*
 * Declares twelve QR-bill label keys and four languages as plain enums with default, zero-based
 * values.
 */
using AlnoTo.Layout;

namespace AlnoTo.Rechnung.QrBill;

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
    InFavourOf
}

public enum SwissQrBillLanguage
{
    German,
    French,
    Italian,
    English
}
