using System.Security.Cryptography.X509Certificates;

namespace AlnoTo.Pdf.Security;

/// <summary>
/// Optionen fuer CMS/PKCS#7 public-key-verschluesselte neu geschriebene PDF-Dateien.
/// </summary>
public sealed class PdfPublicKeyEncryption
{
	/// <summary>Die Empfaenger-Zertifikate.</summary>
	public IReadOnlyList<X509Certificate2> Recipients { get; set; } = Array.Empty<X509Certificate2>();

	/// <summary>
	/// Defaults to all permissions. Recipients starts out as an empty list.
	/// </summary>
	public PdfPermissions Permissions { get; set; } = PdfPermissions.All;
}
