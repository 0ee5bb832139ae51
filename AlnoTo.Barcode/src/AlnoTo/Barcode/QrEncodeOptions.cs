namespace AlnoTo.Barcode;

/// <summary>
/// Optionen für das Kodieren eines QR-Codes.
/// </summary>
public sealed class QrEncodeOptions
{
    /// <summary>Die Fehlerkorrekturstufe; Standard ist M.</summary>
    public QrErrorCorrectionLevel ErrorCorrectionLevel { get; set; } = QrErrorCorrectionLevel.M;

    /// <summary>Optional vorgegebener Kodierungsmodus.</summary>
    public QrEncodingMode? Mode { get; set; }

    /// <summary>
    /// Optional vorgegebene Maskennummer (<c>0</c> bis <c>7</c>).
    /// </summary>
    public int? Mask { get; set; }

    /// <summary>Optional vorgegebene Version.</summary>
    public int? Version { get; set; }
}
