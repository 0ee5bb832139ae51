using System;

namespace AlnoTo.Rechnung.QrBill;

/// <summary>Provides the fixed Swiss-QR-bill label texts for every supported language.</summary>
public static class SwissQrBillLabels
{
    // Rows follow the SwissQrBillLabel order; columns are German, French, Italian and English.
    private static readonly string[][] Labels =
    [
        ["Zahlteil", "Section paiement", "Sezione pagamento", "Payment part"],
        ["Konto / Zahlbar an", "Compte / Payable à", "Conto / Pagabile a", "Account / Payable to"],
        ["Referenz", "Référence", "Riferimento", "Reference"],
        ["Zusätzliche Informationen", "Informations supplémentaires", "Informazioni supplementari", "Additional information"],
        ["Zahlbar durch", "Payable par", "Pagabile da", "Payment from"],
        ["Zahlbar an", "Payable à", "Pagabile a", "In favour of"],
        ["Referenz", "Référence", "Riferimento", "Reference"],
        ["Zusätzliche Informationen", "Informations supplémentaires", "Informazioni supplementari", "Additional information"],
        ["Weitere Informationen", "Autres informations", "Ulteriori informazioni", "Further information"],
        ["Zahlbar an", "Payable à", "Pagabile a", "Payable to"],
        ["Zahlbar durch", "Payable par", "Pagabile da", "Payable by"],
        ["Konto / Zahlbar an", "Compte / Payable à", "Conto / Pagabile a", "Account / Payable to"]
    ];

    /// <summary>Gets the fixed label text for the given label and language.</summary>
    public static string Get(SwissQrBillLabel label, SwissQrBillLanguage language)
    {
        // The row index is the label's numeric enum value, so the table rows must stay in enum
        // order. Reordering either one silently swaps captions.
        int labelIndex = (int)label;
        // This guards against values cast to the enum that lie outside the table.
        if (labelIndex < 0 || labelIndex >= Labels.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(label), label, "Unknown Swiss-QR label.");
        }

        // The column index is the language's numeric value. The columns are German, French,
        // Italian and English, and must match that enum's order.
        int languageIndex = (int)language;
        string[] labelsForLabel = Labels[labelIndex];
        if (languageIndex < 0 || languageIndex >= labelsForLabel.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(language), language, "Unsupported Swiss-QR language.");
        }

        return labelsForLabel[languageIndex];
    }
}
