using AlnoTo.Barcode;
using AlnoTo.Fonts;
using AlnoTo.Layout;

namespace AlnoTo.Rechnung;

/// <summary>Art der Positionsbeträge.</summary>
public enum VatMode
{
    /// <summary>Positionsbeträge sind Nettobeträge, die MwSt. ist aufgeschlagen.</summary>
    Exclusive,

    /// <summary>Positionsbeträge enthalten bereits MwSt.; es wird herausgerechnet.</summary>
    Inclusive
}

/// <summary>Rundungsverfahren für den Zahlbetrag.</summary>
public enum InvoiceRounding
{
    /// <summary>Keine Rundung.</summary>
    None,

    /// <summary>Zahlbetrag auf 0,05 runden.</summary>
    FiveCentimes
}

/// <summary>Schweregrad eines Rechnungsproblems.</summary>
public enum InvoiceIssueSeverity
{
    /// <summary>
    /// Severity rises in declaration order. Info is 0, so an unset severity reads as Info.
    /// </summary>
    Info,
    Warning,
    Error
}
