using System.Diagnostics.CodeAnalysis;

namespace AlnoTo.Rechnung.QrBill;

/// <summary>
/// Die Ueberschriften des Zahlteils und des Empfangsscheins in den vier
/// Korrespondenzsprachen, Anhang C Tabelle 23.
/// </summary>
public static class SwissQrBillLabels
{
    /// <summary>Anhang C Tabelle 23, eine Spalte je <see cref="SwissQrBillLanguage"/>.</summary>
    private static readonly string[][] Table =
    [
        /* Zahlteil           */ ["Zahlteil", "Section paiement", "Sezione pagamento", "Payment part"],
        /* Empfangsschein     */ ["Empfangsschein", "Récépissé", "Ricevuta", "Receipt"],
        /* Konto/Kreditor     */ ["Konto / Zahlbar an", "Compte / Payable à", "Conto / Pagabile a", "Account / Payable to"],
        /* Referenz           */ ["Referenz", "Référence", "Riferimento", "Reference"],
        /* Infos              */ ["Zusätzliche Informationen", "Informations supplémentaires", "Informazioni supplementari", "Additional information"],
        /* Zahlbar durch      */ ["Zahlbar durch", "Payable par", "Pagabile da", "Payable by"],
        /* Zahlbar durch N/A  */ ["Zahlbar durch (Name/Adresse)", "Payable par (nom/adresse)", "Pagabile da (nome/indirizzo)", "Payable by (name/address)"],
        /* Waehrung           */ ["Währung", "Monnaie", "Valuta", "Currency"],
        /* Betrag             */ ["Betrag", "Montant", "Importo", "Amount"],
        /* Annahmestelle      */ ["Annahmestelle", "Point de dépôt", "Punto di accettazione", "Acceptance point"],
        /* Abtrennen          */ ["Vor der Einzahlung abzutrennen", "A détacher avant le versement", "Da staccare prima del versamento", "Separate before paying in"],
        /* Zugunsten          */ ["Zugunsten", "En faveur de", "A favore di", "In favour of"],
    ];

    /// <summary>
    /// Ueberschrift <paramref name="label"/> in der Korrespondenzsprache
    /// <paramref name="language"/>. Keine Sprach-Erkennung.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="label"/> oder <paramref name="language"/> nicht belegt.
    /// </exception>
    public static string Get(SwissQrBillLabel label, SwissQrBillLanguage language)
    {
        // Rows are looked up by the numeric value of SwissQrBillLabel and columns by that of
        // SwissQrBillLanguage, so the table order must match both enums.
        var labelIndex = (int)label;
        // This also catches integers cast to the enum that lie outside its defined values.
        if (labelIndex < 0 || labelIndex >= Table.Length)
        {
            throw new ArgumentOutOfRangeException(
                nameof(label), label,
                "Unbekannte Ueberschrift. Die Tabelle stammt aus Anhang C der Implementation "
                + "Guidelines und laesst sich nicht erweitern, ohne die Spezifikation zu verlassen.");
        }

        var row = Table[labelIndex];
        var languageIndex = (int)language;
        // Every row has exactly four columns, so any language value above 3 fails here.
        if (languageIndex < 0 || languageIndex >= row.Length)
        {
            throw new ArgumentOutOfRangeException(
                nameof(language), language,
                "Unbekannte Korrespondenzsprache. Belegt sind nur Deutsch, Franzoesisch, "
                + "Italienisch und Englisch (Anhang C, Tabelle 23).");
        }

        return row[languageIndex];
    }
}
