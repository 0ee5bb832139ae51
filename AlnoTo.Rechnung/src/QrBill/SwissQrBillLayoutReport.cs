using System;
using System.Collections.Generic;
using Helpers;

namespace AlnoTo.Rechnung.QrBill;

/// <summary>An immutable message produced while composing a Swiss-QR bill.</summary>
public readonly record struct SwissQrBillFinding(
    string Code,
    SwissQrBillFindingSeverity Severity,
    string Message,
    string Location);

/// <summary>Collects non-throwing findings produced while composing a Swiss-QR bill.</summary>
public sealed class SwissQrBillLayoutReport
{
    /// <summary>
    /// Only AddFinding adds to this list, and Findings exposes it read-only, so findings accumulate
    /// and are never removed.
    /// </summary>
    private readonly List<SwissQrBillFinding> findings = [];

    /// <summary>Gets every message produced while composing the bill.</summary>
    public IReadOnlyList<SwissQrBillFinding> Findings => findings;

    /// <summary>Gets whether no findings were produced.</summary>
    public bool IsClean => findings.Count == 0;

    /// <summary>Gets whether at least one warning was produced while composing the bill.</summary>
    public bool HasWarnings => findings.Exists(static finding => finding.Severity == SwissQrBillFindingSeverity.Warning);

    /// <summary>
    /// Being internal, this lets only code in this assembly record findings. The strings are stored
    /// as passed, without validation.
    /// </summary>
    internal void AddFinding(string code, SwissQrBillFindingSeverity severity, string message, string location) =>
        findings.Add(new SwissQrBillFinding(code, severity, message, location));
}

/// <summary>Exposes the exact Swiss-QR-bill page geometry and font sizes, in A4 millimetres and points.</summary>
public static class SwissQrBillMetrics
{
    /// <summary>Gets the total frame width in A4 millimetres.</summary>
    public const double TotalWidth = 210.0;

    /// <summary>Gets the total frame height in A4 millimetres.</summary>
    public const double TotalHeight = 105.0;

    /// <summary>Gets the Receipt's width in A4 millimetres.</summary>
    public const double ReceiptWidth = 62.0;

    /// <summary>Gets the Payment Part's width in A4 millimetres.</summary>
    public const double PaymentPartWidth = 148.0;

    /// <summary>Gets the uniform outer margin in A4 millimetres.</summary>
    public const double Margin = 5.0;

    /// <summary>Gets the QR-code's exact square size in A4 millimetres.</summary>
    public const double QrCodeSize = 46.0;

    /// <summary>Gets the QR-code's required quiet zone in A4 millimetres.</summary>
    public const double QrCodeQuietZone = 5.0;

    /// <summary>Gets the swiss cross's exact square size in A4 millimetres.</summary>
    public const double SwissCrossSize = 7.0;

    /// <summary>Gets the title's font size in points.</summary>
    public const double TitleFontSize = 11.0;

    /// <summary>Gets the Payment Part's headings' font size in points.</summary>
    public const double PaymentPartHeadingFontSize = 8.0;

    /// <summary>Gets the Payment Part's values' font size in points.</summary>
    public const double PaymentPartValueFontSize = 10.0;

    /// <summary>Gets the Receipt's headings' font size in points.</summary>
    public const double ReceiptHeadingFontSize = 6.0;

    /// <summary>Gets the Receipt's values' font size in points.</summary>
    public const double ReceiptValueFontSize = 8.0;

    /// <summary>Gets the "Further information" value's font size in points.</summary>
    public const double FurtherInformationFontSize = 7.0;

    /// <summary>Gets the Payment Part's vertical line spacing in points.</summary>
    public const double PaymentPartLineSpacing = 11.0;

    /// <summary>Gets the Receipt's vertical line spacing in points.</summary>
    public const double ReceiptLineSpacing = 9.0;

    /// <summary>Gets the Payment Part's optional debtor write-in field width in A4 millimetres.</summary>
    public const double PaymentPartDebtorFieldWidth = 65.0;

    /// <summary>Gets the Payment Part's optional debtor write-in field height in A4 millimetres.</summary>
    public const double PaymentPartDebtorFieldHeight = 25.0;

    /// <summary>Gets the Payment Part's optional amount write-in field width in A4 millimetres.</summary>
    public const double PaymentPartAmountFieldWidth = 40.0;

    /// <summary>Gets the Payment Part's optional amount write-in field height in A4 millimetres.</summary>
    public const double PaymentPartAmountFieldHeight = 15.0;

    /// <summary>Gets the Receipt's optional debtor write-in field width in A4 millimetres.</summary>
    public const double ReceiptDebtorFieldWidth = 52.0;

    /// <summary>Gets the Receipt's optional debtor write-in field height in A4 millimetres.</summary>
    public const double ReceiptDebtorFieldHeight = 20.0;

    /// <summary>Gets the Receipt's optional amount write-in field width in A4 millimetres.</summary>
    public const double ReceiptAmountFieldWidth = 30.0;

    /// <summary>Gets the Receipt's optional amount write-in field height in A4 millimetres.</summary>
    public const double ReceiptAmountFieldHeight = 10.0;

    /// <summary>Gets the length, in A4 millimetres, of each arm of the two Payment-Part corner marks.</summary>
    public const double CornerMarkArmLength = 3.0;

    /// <summary>Gets the Payment-Part corner-mark stroke width in points.</summary>
    public const double CornerMarkLineWidthPoints = 0.75;

    /// <summary>Gets the top of the information section in A4 millimetres.</summary>
    public const double InformationSectionTop = 12.0;

    /// <summary>Gets the top of the amount section in A4 millimetres.</summary>
    public const double AmountSectionTop = 68.0;

    /// <summary>Gets the height of the Receipt's amount section.</summary>
    public const double ReceiptAmountSectionHeight = 14.0;

    /// <summary>Gets the height of the Payment Part's larger amount section.</summary>
    public const double PaymentPartAmountSectionHeight = 22.0;

    /// <summary>Gets the top of the acceptance-point section in A4 millimetres.</summary>
    public const double AcceptancePointSectionTop = 82.0;

    /// <summary>Gets the top of the "Further information" section in the Payment Part, in A4 millimetres.</summary>
    public const double FurtherInformationSectionTop = 90.0;

    /// <summary>Gets the bottom limit of the section content in A4 millimetres.</summary>
    public const double SectionBottom = 100.0;

    /// <summary>Gets the square QR-code's size, including its quiet zone.</summary>
    public const double QrCodeSectionHeight = 56.0;

    /// <summary>Gets the Payment Part's "Account / Payable to" and "Payment from"/"Payable by" values' width.</summary>
    public const double PaymentPartInformationWidth = 87.0;

    /// <summary>Gets the Receipt's "Account / Payable to" and "Payment from"/"Payable by" values' width.</summary>
    public const double ReceiptInformationWidth = 52.0;

    /// <summary>Gets the points-per-millimetre conversion factor (72 points per inch ÷ 25.4mm).</summary>
    public const double PointsPerMillimetre = 2.834645669291339;

    /// <summary>Converts a length in A4 millimetres to layout points.</summary>
    public static double ToPoints(double millimetres) => millimetres * PointsPerMillimetre;

    /// <summary>Converts a length in layout points to A4 millimetres.</summary>
    public static double ToMillimetres(double points) => points / PointsPerMillimetre;
}

/// <summary>The composed content of a Swiss-QR bill: text lines, blank fields and the QR-code matrix.</summary>
public sealed class SwissQrBillPaymentPart
{
    /// <summary>
    /// All fields are read-only and set once by the private constructor, which only Compose calls.
    /// </summary>
    private readonly IReadOnlyList<SwissQrBillTextLine> textLines;
    private readonly IReadOnlyList<SwissQrBillBlankField> blankFields;
    private readonly AlnoTo.Barcode.QrModuleMatrix qrCode;
    private readonly string payload;
    private readonly SwissQrBillLayoutOptions? options;
    private readonly SwissQrBillLayoutReport report;

    private SwissQrBillPaymentPart(
        IReadOnlyList<SwissQrBillTextLine> textLines,
        IReadOnlyList<SwissQrBillBlankField> blankFields,
        AlnoTo.Barcode.QrModuleMatrix qrCode,
        string payload,
        SwissQrBillLayoutOptions? options,
        SwissQrBillLayoutReport report)
    {
        this.textLines = textLines;
        this.blankFields = blankFields;
        this.qrCode = qrCode;
        this.payload = payload;
        this.options = options;
        this.report = report;
    }

    /// <summary>Gets every fixed label and appended bill value to print, in reading order.</summary>
    public IReadOnlyList<SwissQrBillTextLine> TextLines => textLines;

    /// <summary>Gets every optional write-in frame to print, in reading order.</summary>
    public IReadOnlyList<SwissQrBillBlankField> BlankFields => blankFields;

    /// <summary>Gets the QR-code matrix, ready to be drawn as filled cells.</summary>
    public AlnoTo.Barcode.QrModuleMatrix QrCode => qrCode;

    /// <summary>Gets the exact Swiss-QR payload that produced <see cref="QrCode"/>.</summary>
    public string Payload => payload;

    /// <summary>Gets the composition options used to create this part.</summary>
    public SwissQrBillLayoutOptions? Options => options;

    /// <summary>Gets non-throwing warnings and errors discovered while composing this part.</summary>
    public SwissQrBillLayoutReport Report => report;

    /// <summary>Gets the QR-code's bottom-left x coordinate, in millimetres.</summary>
    public double QrCodeX => 67d;

    /// <summary>Gets the QR-code's bottom-left y coordinate, in millimetres.</summary>
    public double QrCodeY => 42d;

    /// <summary>Composes the Swiss-QR bill's Payment Part and Receipt.</summary>
    /// <param name="bill">The bill to compose the Payment Part and Receipt from.</param>
    /// <param name="options">Optional language and separator options. A copy is kept, so later changes cannot alter this part.</param>
    /// <returns>The composed payment part.</returns>
    public static SwissQrBillPaymentPart Compose(
        AlnoTo.Barcode.SwissQrBill bill,
        SwissQrBillLayoutOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(bill);
        // A null options argument means default options: German, with lines and scissors drawn.
        // The stored copy is never null, even though Options is declared nullable.
        SwissQrBillLayoutOptions layoutOptions = (options ?? new SwissQrBillLayoutOptions()).Clone();
        // A fresh report for each composition keeps the findings of separate bills apart.
        SwissQrBillLayoutReport composeReport = new();
        // Encoding runs before layout, so if it throws, nothing is composed. The returned payload
        // is the exact string behind the matrix.
        AlnoTo.Barcode.QrModuleMatrix matrix = AlnoTo.Barcode.SwissQrCode.Encode(bill, out string payload);
        // The composer writes into composeReport, so findings from Build appear in the returned
        // Report.
        LayoutBuilder composer = new(bill, layoutOptions, composeReport);
        // Build runs before the text lines and blank fields are read from the composer.
        composer.Build();
        return new SwissQrBillPaymentPart(
            composer.GetTextLines(),
            composer.GetBlankFields(),
            matrix,
            payload,
            layoutOptions,
            composeReport);
    }
}

/// <summary>A single printed line of text, already measured and positioned.</summary>
public readonly record struct SwissQrBillTextLine(
    string Text,
    double X,
    double Y,
    double FontSize,
    bool IsBold,
    bool IsRightAligned);
