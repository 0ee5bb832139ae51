namespace AlnoTo.Rechnung.QrBill;

/// <summary>
/// Siehe <see cref="SwissQrBillFrame"/> — die festen Masse der QR-Rechnung in Millimeter,
/// Schriftgroessen und Linienbreiten in Punkt.
/// </summary>
public static class SwissQrBillMetrics
{
    /// <summary>
    /// Masse des Zahlteils samt Empfangsschein: 210 mm Breite × 105 mm Hoehe.
    /// </summary>
    public const double TotalWidth = 210.0;

    /// <inheritdoc cref="TotalWidth"/>
    public const double TotalHeight = 105.0;

    /// <summary>Breite des Empfangsscheins links: 62 mm.</summary>
    public const double ReceiptWidth = 62.0;

    /// <summary>Breite des Zahlteils rechts: 148 mm.</summary>
    public const double PaymentPartWidth = TotalWidth - ReceiptWidth;

    /// <summary>Abstand vom Papierrand: 5 mm.</summary>
    public const double Margin = 5.0;

    /// <summary>Swiss QR Code: 46 × 46 mm.</summary>
    public const double QrCodeSize = 46.0;

    /// <summary>
    /// Ruhezone um den Swiss QR Code: 5 mm.
    /// </summary>
    public const double QrCodeQuietZone = 5.0;

    /// <summary>
    /// Schweizer Kreuz in der Mitte des Codes: 7 × 7 mm.
    /// </summary>
    public const double SwissCrossSize = 7.0;

    /// <summary>
    /// Titel "Zahlteil" und "Empfangsschein": 11 pt.
    /// </summary>
    public const double TitleFontSize = 11;

    /// <summary>
    /// Ueberschriften im Zahlteil: 8 pt.
    /// </summary>
    public const double PaymentPartHeadingFontSize = 8;

    /// <summary>Angaben im Zahlteil: 10 pt.</summary>
    public const double PaymentPartValueFontSize = 10;

    /// <summary>Ueberschriften im Empfangsschein: 6 pt.</summary>
    public const double ReceiptHeadingFontSize = 6;

    /// <summary>Angaben im Empfangsschein: 8 pt.</summary>
    public const double ReceiptValueFontSize = 8;

    /// <summary>
    /// Bereich "Weitere Informationen" im Zahlteil: 7 pt.
    /// </summary>
    public const double FurtherInformationFontSize = 7;

    /// <summary>
    /// Zeilenabstand im Zahlteil: 11 pt.
    /// </summary>
    public const double PaymentPartLineSpacing = 11;

    /// <summary>
    /// Zeilenabstand im Empfangsschein: 9 pt.
    /// </summary>
    public const double ReceiptLineSpacing = 9;

    /// <summary>Zwingendes Leerfeld "Zahlbar durch (Name/Adresse)" im Zahlteil: 65 × 25 mm.</summary>
    public const double PaymentPartDebtorFieldWidth = 65.0;

    /// <inheritdoc cref="PaymentPartDebtorFieldWidth"/>
    public const double PaymentPartDebtorFieldHeight = 25.0;

    /// <summary>Zwingendes Leerfeld fuer den Betrag im Zahlteil: 40 × 15 mm.</summary>
    public const double PaymentPartAmountFieldWidth = 40.0;

    /// <inheritdoc cref="PaymentPartAmountFieldWidth"/>
    public const double PaymentPartAmountFieldHeight = 15.0;

    /// <summary>
    /// Zwingendes Leerfeld "Zahlbar durch (Name/Adresse)" im Empfangsschein: 52 × 20 mm.
    /// </summary>
    public const double ReceiptDebtorFieldWidth = 52.0;

    /// <inheritdoc cref="ReceiptDebtorFieldWidth"/>
    public const double ReceiptDebtorFieldHeight = 20.0;

    /// <summary>Zwingendes Leerfeld fuer den Betrag im Empfangsschein: 30 × 10 mm.</summary>
    public const double ReceiptAmountFieldWidth = 30.0;

    /// <inheritdoc cref="ReceiptAmountFieldWidth"/>
    public const double ReceiptAmountFieldHeight = 10.0;

    /// <summary>
    /// Armlaenge der Eckmarken: 3 mm.
    /// </summary>
    public const double CornerMarkArmLength = 3.0;

    /// <summary>
    /// Linienbreite der Eckmarken: 0,75 pt.
    /// </summary>
    public const double CornerMarkLineWidthPoints = 0.75;

    /// <summary>
    /// Oberkante des Bereichs <c>Angaben</c>: 12 mm vom oberen Rand.
    /// </summary>
    public const double InformationSectionTop = 12.0;

    /// <summary>Oberkante des Bereichs "Betrag": 68 mm vom oberen Rand.</summary>
    public const double AmountSectionTop = 68.0;

    /// <summary>Hoehe des Bereichs "Betrag" im Empfangsschein: 14 mm.</summary>
    public const double ReceiptAmountSectionHeight = 14.0;

    /// <summary>Hoehe des Bereichs "Betrag" im Zahlteil: 22 mm.</summary>
    public const double PaymentPartAmountSectionHeight = 22.0;

    /// <summary>Oberkante des Bereichs "Annahmestelle" im Empfangsschein: 82 mm.</summary>
    public const double AcceptancePointSectionTop = 82.0;

    /// <summary>Oberkante des Bereichs "Weitere Informationen" im Zahlteil: 90 mm.</summary>
    public const double FurtherInformationSectionTop = 90.0;

    /// <summary>Unterkante der Bereiche: 100 mm.</summary>
    public const double SectionBottom = 100.0;

    /// <summary>Hoehe des Bereichs Swiss QR Code: 56 mm.</summary>
    public const double QrCodeSectionHeight = 56.0;

    /// <summary>
    /// Breite des Bereichs <c>Angaben</c> im Zahlteil: x 118 bis 205 mm.
    /// </summary>
    public const double PaymentPartInformationWidth = 205.0 - 118.0;

    /// <summary>Breite des Bereichs <c>Angaben</c> des Empfangsscheins.</summary>
    public const double ReceiptInformationWidth = 57.0 - 5.0;

    /// <summary>Punkte je Millimeter: ein Punkt = 1/72 Zoll = 1/72 × 25,4 mm.</summary>
    public const double PointsPerMillimetre = 72.0 / 25.4;

    /// <summary>Millimeter in PDF-Punkte.</summary>
    public static double ToPoints(double millimetres)
        => millimetres * PointsPerMillimetre;

    /// <summary>PDF-Punkte in Millimeter.</summary>
    public static double ToMillimetres(double points)
        => points / PointsPerMillimetre;
}
