using System.Security.Cryptography.X509Certificates;

namespace Wellavik.PDFTools.Signing;

/// <summary>Das Ergebnis der Prüfung einer getrennten CMS-Signatur.</summary>
/// <param name="SignatureValid">Ob die signierten Attribute zur Signatur passen.</param>
/// <param name="DigestMatches">Ob der signierte SHA-256-Digest dem Inhaltsdigest entspricht.</param>
/// <param name="Signer">Das Signer-Zertifikat.</param>
/// <param name="SubjectName">Der Subject-Name des Signers (für die Vertrauensprüfung).</param>
internal readonly record struct CmsVerificationResult(bool SignatureValid, bool DigestMatches,
    X509Certificate2 Signer, string SubjectName)
{
    /// <summary>Das ungültige Ergebnis.</summary>
    internal static CmsVerificationResult Invalid { get; } = new(false, false, null!, string.Empty);
}
