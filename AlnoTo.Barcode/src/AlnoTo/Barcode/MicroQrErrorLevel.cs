namespace AlnoTo.Barcode;

/// <summary>
/// Fehlerkorrektur-Level für Micro-QR-Codes.
/// </summary>
public enum MicroQrErrorLevel
{
    /// <summary>Keine Fehlerkorrektur.</summary>
    None,
    /// <summary>Low (~7% Wiederherstellung).</summary>
    L,
    /// <summary>Medium (~15% Wiederherstellung).</summary>
    M,
}
