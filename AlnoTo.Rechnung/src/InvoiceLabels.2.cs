/*
 * Holds the caption texts an invoice is printed with, as one immutable record of twenty required
 * strings, and builds four ready tables in German, French, Italian and English. Each factory
 * creates a fresh instance. A caller can derive a variant with a with-expression, such as German()
 * with { Total = "Gesamt" }, or supply a complete table of its own. The required modifier makes
 * the compiler reject any initializer that leaves a caption out. Three captions carry
 * composite-format slots, and every built-in table keeps them in the same places.
 */
namespace AlnoTo.Rechnung;

using System.Diagnostics.CodeAnalysis;

/// <summary>
/// UEbersetzte Zeilenbeschriftungen einer Rechnung. Fertige Tabellen gibt es
/// fuer Deutsch, Franzoesisch, Italienisch und Englisch; der Aufrufer kann
/// auch eigene liefern.
/// </summary>
/// <remarks>
/// Alle Beschriftungen werden benoetigt.
/// </remarks>
public sealed record InvoiceLabels
{
    /// <summary>
    /// Like every property here, this is required and init-only: it is set once in an object
    /// initializer, after which the record stays fixed and compares by value with other tables.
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

    /// <summary>
    /// This is the plain column header with no format slot, unlike VatOnRate, which names one
    /// particular rate.
    /// </summary>
    public required string VatRate { get; init; }

    public required string Amount { get; init; }

    public required string Subtotal { get; init; }

    public required string Discount { get; init; }

    public required string NetTotal { get; init; }

    /// <summary>
    /// In all four built-in tables this holds a single slot {0} after the tax abbreviation, for
    /// example "MWST {0}". A replacement text should keep that slot.
    /// </summary>
    public required string VatOnRate { get; init; }

    /// <summary>
    /// This is a caption only. The text carries no format slot, so any value shown next to it is
    /// placed outside this string.
    /// </summary>
    public required string RoundingDifference { get; init; }

    public required string Total { get; init; }

    public required string PaymentTerms { get; init; }

    /// <summary>
    /// In every built-in table this holds exactly one slot {0}, which sits where the number of days
    /// goes in each sentence.
    /// </summary>
    public required string NetWithinDays { get; init; }

    /// <summary>
    /// In every built-in table this holds two slots: {0} comes before the word for discount and {1}
    /// before the word for days. The order stays the same across the four languages, so both values
    /// can be passed in one fixed order.
    /// </summary>
    public required string DiscountWithinDays { get; init; }

    /// <summary>
    /// Deutsche Beschriftungen, Fassung Schweiz.
    /// </summary>
    /// <returns>
    /// Die fertige Beschriftungstabelle.
    /// </returns>
    public static InvoiceLabels German()
    {
        // Each call builds a new record, so changing a copy through with never touches another
        // caller's table. Leaving out any of the twenty captions here would not compile.
        return new InvoiceLabels
        {
            Invoice = "Rechnung",
            InvoiceNumber = "Rechnungsnummer",
            InvoiceDate = "Rechnungsdatum",
            ServiceDate = "Leistungsdatum",
            CustomerReference = "Ihre Referenz",
            VatNumber = "MWST-Nummer",
            Quantity = "Menge",
            Description = "Bezeichnung",
            UnitPrice = "Einzelpreis",
            VatRate = "MWST",
            Amount = "Betrag",
            Subtotal = "Zwischensumme",
            Discount = "Rabatt",
            NetTotal = "Netto",
            VatOnRate = "MWST {0}",
            RoundingDifference = "Rundung",
            Total = "Total",
            PaymentTerms = "Zahlungskonditionen",
            NetWithinDays = "Zahlbar innert {0} Tagen",
            DiscountWithinDays = "{0} Skonto innert {1} Tagen",
        };
    }

    /// <summary>
    /// Franzoesische Beschriftungen, Fassung Schweiz.
    /// </summary>
    /// <returns>
    /// Die fertige Beschriftungstabelle.
    /// </returns>
    public static InvoiceLabels French()
    {
        // This table has the same twenty captions as the German one, and its format slots sit at
        // the same indices.
        return new InvoiceLabels
        {
            Invoice = "Facture",
            InvoiceNumber = "Numero de facture",
            InvoiceDate = "Date de facture",
            ServiceDate = "Date de prestation",
            CustomerReference = "Votre reference",
            VatNumber = "Numero TVA",
            Quantity = "Quantite",
            Description = "Designation",
            UnitPrice = "Prix unitaire",
            VatRate = "TVA",
            Amount = "Montant",
            Subtotal = "Sous-total",
            Discount = "Rabais",
            NetTotal = "Net",
            VatOnRate = "TVA {0}",
            RoundingDifference = "Arrondi",
            Total = "Total",
            PaymentTerms = "Conditions de paiement",
            NetWithinDays = "Payable sous {0} jours",
            DiscountWithinDays = "{0} d'escompte sous {1} jours",
        };
    }

    /// <summary>
    /// Italienische Beschriftungen, Fassung Schweiz.
    /// </summary>
    /// <returns>
    /// Die fertige Beschriftungstabelle.
    /// </returns>
    public static InvoiceLabels Italian()
    {
        // Here the slot positions also match German: VatOnRate and NetWithinDays use {0}, and
        // DiscountWithinDays uses {0} and {1}.
        return new InvoiceLabels
        {
            Invoice = "Fattura",
            InvoiceNumber = "Numero fattura",
            InvoiceDate = "Data fattura",
            ServiceDate = "Data della prestazione",
            CustomerReference = "Vostro riferimento",
            VatNumber = "Numero IVA",
            Quantity = "Quantita",
            Description = "Descrizione",
            UnitPrice = "Prezzo unitario",
            VatRate = "IVA",
            Amount = "Importo",
            Subtotal = "Totale parziale",
            Discount = "Sconto",
            NetTotal = "Netto",
            VatOnRate = "IVA {0}",
            RoundingDifference = "Arrotondamento",
            Total = "Totale",
            PaymentTerms = "Condizioni di pagamento",
            NetWithinDays = "Pagabile entro {0} giorni",
            DiscountWithinDays = "{0} di sconto entro {1} giorni",
        };
    }

    /// <summary>
    /// Englische Beschriftungen, Fassung Schweiz.
    /// </summary>
    /// <returns>
    /// Die fertige Beschriftungstabelle.
    /// </returns>
    public static InvoiceLabels English()
    {
        // This table keeps the same three slot-bearing captions as the others, so any of the four
        // tables can replace another without changing the format arguments.
        return new InvoiceLabels
        {
            Invoice = "Invoice",
            InvoiceNumber = "Invoice number",
            InvoiceDate = "Invoice date",
            ServiceDate = "Service date",
            CustomerReference = "Your reference",
            VatNumber = "VAT number",
            Quantity = "Quantity",
            Description = "Description",
            UnitPrice = "Unit price",
            VatRate = "VAT",
            Amount = "Amount",
            Subtotal = "Subtotal",
            Discount = "Discount",
            NetTotal = "Net",
            VatOnRate = "VAT {0}",
            RoundingDifference = "Rounding",
            Total = "Total",
            PaymentTerms = "Payment terms",
            NetWithinDays = "Payable within {0} days",
            DiscountWithinDays = "{0} discount within {1} days",
        };
    }
}
