namespace AlnoTo.Pdf.Security;

/// <summary>
/// Festlegung der Kennwort-Verschluesselung einer Ausgabedatei.
/// </summary>
public sealed class PdfEncryption
{
    /// <summary>
    /// Gewaehltes Kennwort-Verschluesselungsverfahren.
    /// </summary>
    public PdfEncryptionAlgorithm Algorithm { get; set; }

    /// <summary>
    /// Empfaenger-Kennwort; leer = Datei ohne Öffnenbarriere.
    /// </summary>
    public string UserPassword { get; set; } = string.Empty;

    /// <summary>
    /// Rechte-Kennwort; <c>null</c> = <see cref="UserPassword"/>.
    /// </summary>
    public string? OwnerPassword { get; set; }

    /// <summary>
    /// Zugriffsrechte unter dem gewaehlten Kennwortverfahren; Vorgabe
    /// <see cref="PdfPermissions.All"/>.
    /// </summary>
    public PdfPermissions Permissions { get; set; } = PdfPermissions.All;
}
