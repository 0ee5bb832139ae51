namespace AlnoTo.Barcode;

/// <summary>
/// QR-Kodierungsmodus (vom kleinsten auf den größten).
/// </summary>
public enum QrEncodingMode
{
    /// <summary>Numerisch (nur Ziffern, ~3,3 Bit pro Ziffer).</summary>
    Numeric,
    /// <summary>Alphanumerisch (45 Zeichen, ~5,5 Bit pro Zeichen).</summary>
    Alphanumeric,
    /// <summary>Byte (8-Bit-Bytes).</summary>
    Byte,
}
