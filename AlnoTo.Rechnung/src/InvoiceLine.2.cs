namespace AlnoTo.Rechnung;


/// <summary>
/// Eine Rechnungszeile. Menge und Preise werden als Dezimalzahlen gefuehrt
/// und nicht als bereits formatierte Texte.
/// </summary>
/// <param name="Description">
/// Beschrieb.
/// </param>
/// <param name="Quantity">
/// Liefermenge.
/// </param>
/// <param name="UnitPrice">
/// Einzelpreis.
/// </param>
/// <param name="VatRatePercent">
/// MWST-Satz in Prozent.
/// </param>
/// <param name="Unit">
/// Mengeneinheit, zum Beispiel «Std.» oder «ST»; kann <c>null</c> sein.
/// </param>
/// <param name="DiscountPercent">
/// Zeilenrabatt in Prozent.
/// </param>
public sealed record InvoiceLine(string Description,
    decimal Quantity,
    decimal UnitPrice,
    decimal VatRatePercent,
    string? Unit = null,
    decimal DiscountPercent = 0m);
