namespace AlnoTo.Rechnung.QrBill;

using AlnoTo.Barcode;
using AlnoTo.Layout;
using AlnoTo.Fonts;

/// <summary>
/// Ein erzeugter Zahlschein der Swiss QR-bill. Er enthält alle Zeichenanweisungen in
/// absoluten Millimeterkoordinaten, bezogen auf den eigenen oberen linken Ursprung. 
/// </summary>
public sealed class SwissQrBillPaymentPart
{
    /// <summary>
    /// Private, so Compose is the only way to obtain an instance.
    /// </summary>
    private SwissQrBillPaymentPart(
        IReadOnlyList<SwissQrBillTextLine> textLines,
        IReadOnlyList<SwissQrBillBlankField> blankFields,
        QrModuleMatrix qrCode,
        string payload,
        SwissQrBillLayoutOptions options,
        SwissQrBillLayoutReport report)
    {
        TextLines = textLines;
        BlankFields = blankFields;
        QrCode = qrCode;
        Payload = payload;
        Options = options;
        Report = report;
    }

    public IReadOnlyList<SwissQrBillTextLine> TextLines { get; }

    public IReadOnlyList<SwissQrBillBlankField> BlankFields { get; }

    public QrModuleMatrix QrCode { get; }
    public string Payload { get; }

    public SwissQrBillLayoutOptions Options { get; }

    public SwissQrBillLayoutReport Report { get; }


    /// <summary>
    /// Linke Ecke des QR-Codes in Millimetern, bezogen auf den Zahlschein.
    /// </summary>
    public double QrCodeX => 67;

    /// <summary>
    /// Obere Ecke des QR-Codes in Millimetern.
    /// </summary>
    public double QrCodeY => 42;

    /// <summary>
    /// Erstellt aus den Rechnungsdaten die Textzeilen, Leerfelder und den QR-Code
    /// des Zahlscheins. Es wird weder gezeichnet noch ein Dokument angelegt.
    /// </summary>
    public static SwissQrBillPaymentPart Compose(
        SwissQrBill bill,
        SwissQrBillLayoutOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(bill);

        // Null options fall back to the defaults; the part stores the Clone result, never the
        // caller's object.
        SwissQrBillLayoutOptions layoutOptions = (options ?? new()).Clone();
        SwissQrBillLayoutReport report = new();
        // Encoding runs before composing, so if it throws, nothing is composed and no report is
        // returned.
        QrModuleMatrix qrCode = SwissQrCode.Encode(bill, out string payload);
        SwissQrBillComposer composer = new(bill, layoutOptions, report);
        composer.Compose();

        return new(
            composer.TextLines,
            composer.BlankFields,
            qrCode,
            payload,
            layoutOptions,
            report);
    }
}
