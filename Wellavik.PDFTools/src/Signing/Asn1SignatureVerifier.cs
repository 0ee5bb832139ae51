namespace Wellavik.PDFTools.Signing;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

/// <summary>
/// Prüft eine Signatur über den DER-Bytes der signierten Attribute. Eine Zertifikatspfadprüfung oder Sperrlistenprüfung
/// findet hier nicht statt; nur die Signatur über die CMS-Attributmenge wird geprüft.
/// </summary>
internal static class Asn1SignatureVerifier
{
    /// <summary>OID für sha256WithRSAEncryption (RFC 8017).</summary>
    private const string Sha256Rsa = "1.2.840.113549.1.1.11";

    /// <summary>OID für sha384WithRSAEncryption.</summary>
    private const string Sha384Rsa = "1.2.840.113549.1.1.12";

    /// <summary>OID für sha512WithRSAEncryption.</summary>
    private const string Sha512Rsa = "1.2.840.113549.1.1.13";

    /// <summary>OID für ecdsa-with-SHA256.</summary>
    private const string Sha256Ecdsa = "1.2.840.10045.4.3.2";

    /// <summary>OID für ecdsa-with-SHA384.</summary>
    private const string Sha384Ecdsa = "1.2.840.10045.4.3.3";

    /// <summary>OID für ecdsa-with-SHA512.</summary>
    private const string Sha512Ecdsa = "1.2.840.10045.4.3.4";

    /// <summary>Prüft eine Signatur über die gegebenen DER-Bytes.</summary>
    /// <param name="signer">Das Zertifikat mit dem öffentlichen Schlüssel.</param>
    /// <param name="algorithmOid">Der signatureAlgorithm der SignerInfo.</param>
    /// <param name="data">Die DER-Bytes der signedAttrs.</param>
    /// <param name="signature">Der Signaturwert.</param>
    /// <returns><see langword="true"/>, wenn die Signatur gültig ist.</returns>
    internal static bool Verify(X509Certificate2 signer, string algorithmOid, byte[] data, byte[] signature)
    {
        HashAlgorithmName hashName;
        bool isRsa;

        // Only the six OIDs below are accepted; any other algorithm OID yields false rather than
        // an exception.
        switch (algorithmOid)
        {
            case Sha256Rsa: hashName = HashAlgorithmName.SHA256; isRsa = true; break;
            case Sha384Rsa: hashName = HashAlgorithmName.SHA384; isRsa = true; break;
            case Sha512Rsa: hashName = HashAlgorithmName.SHA512; isRsa = true; break;
            case Sha256Ecdsa: hashName = HashAlgorithmName.SHA256; isRsa = false; break;
            case Sha384Ecdsa: hashName = HashAlgorithmName.SHA384; isRsa = false; break;
            case Sha512Ecdsa: hashName = HashAlgorithmName.SHA512; isRsa = false; break;
            default: return false;
        }

        try
        {
            if (isRsa)
            {
                using RSA? rsa = signer.GetRSAPublicKey();
                // A certificate without an RSA key yields false. These OIDs are always checked
                // with PKCS#1 v1.5 padding.
                return rsa is not null && rsa.VerifyData(data, signature, hashName, RSASignaturePadding.Pkcs1);
            }
            else
            {
                using ECDsa? ecdsa = signer.GetECDsaPublicKey();
                // The value must be the DER SEQUENCE of r and s, as CMS carries it, not the raw
                // concatenation.
                return ecdsa is not null && ecdsa.VerifyData(data, signature, hashName,
                                  DSASignatureFormat.Rfc3279DerSequence);
            }
        }
        catch (CryptographicException)
        {
            // A malformed key or signature value counts as invalid rather than throwing.
            return false;
        }
    }
}
