namespace AlnoTo.Barcode;

/// <summary>
/// MSI Plessey Check-Digit-Algorithmen.
/// </summary>
public enum MsiCheckDigit
{
    /// <summary>Kein Check-Digit.</summary>
    None,
    /// <summary>Ein Modulo-10-Check-Digit.</summary>
    Mod10,
    /// <summary>Ein Modulo-11-Check-Digit.</summary>
    Mod11,
    /// <summary>Zwei Modulo-10-Check-Digits.</summary>
    Mod1010,
    /// <summary>Ein Modulo-11- und ein Modulo-10-Check-Digit.</summary>
    Mod1110,
}
