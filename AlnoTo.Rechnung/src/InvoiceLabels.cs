/*
 * Holds the fixed wording of an invoice as one immutable record with twenty required string
 * properties, so an object initializer that leaves any label unset does not compile. Four static
 * factories build complete sets in German, French, Italian and English. Each call returns a new
 * instance, so a caller can derive a variant with a with-expression without affecting the others.
 * The values are plain text only; no number, amount or date formatting happens here.
 */
namespace AlnoTo.Rechnung;

/// <summary>
/// The fixed wording of an invoice document — everything that is not invoice data. The same payload
/// can therefore be rendered in German, French, Italian or English by swapping this block only.
/// </summary>
public sealed record InvoiceLabels
{
 /// <summary>
 /// Because every property is required, adding a new label means setting it in all four factories
 /// below, or the build fails.
 /// </summary>
 public required string Invoice { get; init; }

 public required string InvoiceNumber { get; init; }

 public required string InvoiceDate { get; init; }

 public required string ServiceDate { get; init; }

 public required string CustomerReference { get; init; }

 public required string VatNumber { get; init; }

 public required string Quantity { get; init; }

 public required string Description { get; init; }

 public required string UnitPrice { get; init; }

 public required string VatRate { get; init; }

 public required string Amount { get; init; }

 public required string Subtotal { get; init; }

 public required string Discount { get; init; }

 public required string NetTotal { get; init; }

 /// <summary>
 /// In all four factories this holds the same word as VatRate, but it is set separately, so
 /// changing one label leaves the other as it was.
 /// </summary>
 public required string VatOnRate { get; init; }

 public required string RoundingDifference { get; init; }

 public required string Total { get; init; }

 public required string PaymentTerms { get; init; }

 /// <summary>
 /// Only the leading words of the phrase, such as "netto innert"; the value carries no day count.
 /// </summary>
 public required string NetWithinDays { get; init; }

 /// <summary>
 /// In Italian this is "Sconto", the same word as Discount, so the two labels read alike in that
 /// language.
 /// </summary>
 public required string DiscountWithinDays { get; init; }

 /// <summary>
 /// Uses Swiss German forms such as "MWST-Nr." and "innert".
 /// </summary>
 public static InvoiceLabels German() => new()
 {
  Invoice = "Rechnung",
  InvoiceNumber = "Rechnungsnummer",
  InvoiceDate = "Rechnungsdatum",
  ServiceDate = "Leistungsdatum",
  CustomerReference = "Ihre Referenz",
  VatNumber = "MWST-Nr.",
  Quantity = "Menge",
  Description = "Beschreibung",
  UnitPrice = "Einzelpreis",
  VatRate = "MWST",
  Amount = "Betrag",
  Subtotal = "Zwischensumme",
  Discount = "Rabatt",
  NetTotal = "Nettobetrag",
  VatOnRate = "MWST",
  RoundingDifference = "Rappendifferenz",
  Total = "Total",
  PaymentTerms = "Zahlungsbedingungen",
  NetWithinDays = "netto innert",
  DiscountWithinDays = "Skonto",
 };

 /// <summary>
 /// French wording; "N° TVA" and "Escompte" keep their accents and the numero sign.
 /// </summary>
 public static InvoiceLabels French() => new()
 {
  Invoice = "Facture",
  InvoiceNumber = "Numéro de facture",
  InvoiceDate = "Date de facture",
  ServiceDate = "Date de prestation",
  CustomerReference = "Votre référence",
  VatNumber = "N° TVA",
  Quantity = "Quantité",
  Description = "Description",
  UnitPrice = "Prix unitaire",
  VatRate = "TVA",
  Amount = "Montant",
  Subtotal = "Sous-total",
  Discount = "Rabais",
  NetTotal = "Montant net",
  VatOnRate = "TVA",
  RoundingDifference = "Différence d'arrondi",
  Total = "Total",
  PaymentTerms = "Conditions de paiement",
  NetWithinDays = "net sous",
  DiscountWithinDays = "Escompte",
 };

 /// <summary>
 /// Italian wording; here Total is "Totale", unlike the other three sets.
 /// </summary>
 public static InvoiceLabels Italian() => new()
 {
  Invoice = "Fattura",
  InvoiceNumber = "Numero fattura",
  InvoiceDate = "Data fattura",
  ServiceDate = "Data della prestazione",
  CustomerReference = "Vostro riferimento",
  VatNumber = "N° IVA",
  Quantity = "Quantità",
  Description = "Descrizione",
  UnitPrice = "Prezzo unitario",
  VatRate = "IVA",
  Amount = "Importo",
  Subtotal = "Totale parziale",
  Discount = "Sconto",
  NetTotal = "Importo netto",
  VatOnRate = "IVA",
  RoundingDifference = "Differenza di arrotondamento",
  Total = "Totale",
  PaymentTerms = "Condizioni di pagamento",
  NetWithinDays = "netto entro",
  DiscountWithinDays = "Sconto",
 };

 public static InvoiceLabels English() => new()
 {
  Invoice = "Invoice",
  InvoiceNumber = "Invoice number",
  InvoiceDate = "Invoice date",
  ServiceDate = "Service date",
  CustomerReference = "Your reference",
  VatNumber = "VAT no.",
  Quantity = "Quantity",
  Description = "Description",
  UnitPrice = "Unit price",
  VatRate = "VAT",
  Amount = "Amount",
  Subtotal = "Subtotal",
  Discount = "Discount",
  NetTotal = "Net amount",
  VatOnRate = "VAT",
  RoundingDifference = "Rounding difference",
  Total = "Total",
  PaymentTerms = "Payment terms",
  NetWithinDays = "net within",
  DiscountWithinDays = "discount",
 };
}
