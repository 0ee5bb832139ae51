namespace AlnoTo.Pdf.Security;

/// <summary>
/// Optionen fuer die Verschluesselung neu geschriebener PDF-Dateien.
/// </summary>
public sealed class PdfEncryption
{
	public PdfEncryptionAlgorithm Algorithm { get; set; }

	/// <summary>
	/// When null, the user password is used to build the owner entry.
	/// </summary>
	public string? OwnerPassword { get; set; }

	/// <summary>
	/// Defaults to the empty password.
	/// </summary>
	public string UserPassword { get; set; } = string.Empty;

	public PdfPermissions Permissions { get; set; } = PdfPermissions.All;
}
