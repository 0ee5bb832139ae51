/*
 * Looks up the fixed Swiss-QR label texts in a table indexed by the integer values of the two
 * enums: the label selects the row and the language selects the column. Get checks both indices
 * before indexing. An out-of-range value raises ArgumentOutOfRangeException naming the offending
 * argument, instead of an index error from the array.
 */
using System;

namespace AlnoTo.Rechnung.QrBill;

/// <summary>Provides the fixed Swiss-QR-bill label texts for every supported language.</summary>
public static class SwissQrBillLabels
{
    // Rows follow the SwissQrBillLabel order; columns are German, French, Italian and English.
    private static readonly string[][] Labels =
    [
        ["Zahlteil", "Section paiement", "Sezione pagamento", "Payment part"],
        ["Empfangsschein", "Récépissé", "Ricevuta", "Receipt"],
        ["Konto / Zahlbar an", "Compte / Payable à", "Conto / Pagabile a", "Account / Payable to"],
        ["Referenz", "Référence", "Riferimento", "Reference"],
        ["Zusätzliche Informationen", "Informations supplémentaires", "Informazioni supplementari", "Additional information"],
        ["Zahlbar durch", "Payable par", "Pagabile da", "Payable by"],
        ["Zahlbar durch (Name/Adresse)", "Payable par (nom/adresse)", "Pagabile da (nome/indirizzo)", "Payable by (name/address)"],
        ["Währung", "Monnaie", "Valuta", "Currency"],
        ["Betrag", "Montant", "Importo", "Amount"],
        ["Annahmestelle", "Point de dépôt", "Punto di accettazione", "Acceptance point"],
        ["Vor der Einzahlung abzutrennen", "A détacher avant le versement", "Da staccare prima del versamento", "Separate before paying in"],
        ["Zugunsten", "En faveur de", "A favore di", "In favour of"]
    ];

    /// <summary>Gets the fixed label text for the given label and language.</summary>
    public static string Get(SwissQrBillLabel label, SwissQrBillLanguage language)
    {
        // This relies on SwissQrBillLabel values matching the row order of Labels, so valid values
        // are 0 to 11.
        int labelIndex = (int)label;
        if (labelIndex < 0 || labelIndex >= Labels.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(label), label, "Unknown Swiss-QR label.");
        }

        // The language is checked against the length of the selected row. Each row has four
        // columns, so only values 0 to 3 succeed.
        int languageIndex = (int)language;
        string[] labelsForLabel = Labels[labelIndex];
        if (languageIndex < 0 || languageIndex >= labelsForLabel.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(language), language, "Unsupported Swiss-QR language.");
        }

        return labelsForLabel[languageIndex];
    }
}
