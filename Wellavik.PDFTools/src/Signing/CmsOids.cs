/*
 * Collects the dotted object identifiers for CMS signed data, digests, signature and key
 * algorithms, timestamp info and signed attributes, as strings to compare with decoded OIDs.
 */
namespace Wellavik.PDFTools.Signing;

/// <summary>Objektkennungen fuer CMS-Signaturen.</summary>
internal static class CmsOids
{
    internal const string SignedData = "1.2.840.113549.1.7.2";
    internal const string Data = "1.2.840.113549.1.7.1";
    internal const string Sha256 = "2.16.840.1.101.3.4.2.1";
    internal const string Sha384 = "2.16.840.1.101.3.4.2.2";
    internal const string Sha512 = "2.16.840.1.101.3.4.2.3";
    internal const string TstInfo = "1.2.840.113549.1.9.16.1.4";
    internal const string Ed25519 = "1.3.101.112";
    internal const string RsaEncryption = "1.2.840.113549.1.1.1";
    /// <summary>
    /// RSASSA-PSS parameters name MGF1 as their mask generation function, hence the separate Mgf1
    /// identifier.
    /// </summary>
    internal const string RsaSsaPss = "1.2.840.113549.1.1.10";
    internal const string Mgf1 = "1.2.840.113549.1.1.8";
    internal const string EcdsaWithSha256 = "1.2.840.10045.4.3.2";
    internal const string EcPublicKey = "1.2.840.10045.2.1";
    /// <summary>
    /// ContentType, SigningTime and MessageDigest identify signed attributes of a SignerInfo.
    /// </summary>
    internal const string ContentType = "1.2.840.113549.1.9.3";
    internal const string SigningTime = "1.2.840.113549.1.9.5";
    internal const string MessageDigest = "1.2.840.113549.1.9.4";
}
