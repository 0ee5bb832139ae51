namespace AlnoTo.Barcode;

/// <summary>
/// QR-Fehlerkorrektur-Level.
/// </summary>
public enum QrErrorCorrectionLevel
{
    /// <summary>Low (~7%).</summary>
    L,
    /// <summary>Medium (~15%).</summary>
    M,
    /// <summary>Quartile (~25%).</summary>
    Q,
    /// <summary>High (~30%).</summary>
    H,
}
