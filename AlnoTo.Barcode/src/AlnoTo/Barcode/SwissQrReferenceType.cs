namespace AlnoTo.Barcode;

/// <summary>
/// SwissQR reference type discriminator (Swiss QR-bill).
/// </summary>
public enum SwissQrReferenceType
{
    /// <summary>No reference.</summary>
    NoReference,

    /// <summary>QRR reference (mod-10 check digit).</summary>
    Qrr,

    /// <summary>SCOR / ISO 11649 reference (RF-prefixed mod-97 check).</summary>
    Scor,
}
