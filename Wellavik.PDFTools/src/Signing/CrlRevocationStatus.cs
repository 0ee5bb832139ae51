/*
 * Lists outcomes of checking a certificate against a revocation list.
 */
namespace Wellavik.PDFTools.Signing;

/// <summary>Ergebnis einer CRL-Pruefung.</summary>
public enum CrlRevocationStatus
{
    NotRevoked,
    Revoked,
    SignatureInvalid,
    NotFromIssuer,
    Unreadable,
}
