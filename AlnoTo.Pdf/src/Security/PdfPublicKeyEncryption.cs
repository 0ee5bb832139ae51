using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace AlnoTo.Pdf.Security;

/// <summary>
/// Festlegung einer Public-Key-Verschlüsselung.
/// </summary>
public sealed class PdfPublicKeyEncryption
{
    /// <summary>
    /// Empfänger-Zertifikate.
    /// </summary>
    public IReadOnlyList<X509Certificate2> Recipients { get; set; } = [];

    /// <summary>
    /// Zugriffsrechte; Vorgabe <see cref="PdfPermissions.All"/>.
    /// </summary>
    public PdfPermissions Permissions { get; set; } = PdfPermissions.All;
}
