namespace AlnoTo.Rechnung.QrBill;

/// <summary>
/// Eine Zeichenanweisung im scroll-orientierten Raum mit absoluter Y-Position.
/// </summary>
public readonly record struct SwissQrBillTextLine(
    string Text,
    double X,
    double Y,
    double FontSize,
    bool IsBold,
    bool IsRightAligned);
