/*
 * Recovers the AES-256 file key for a document protected toward recipient certificates. TryOpen
 * accepts only an AESV3 stream crypt filter, gathers the recipient envelopes, unwraps the seed
 * with the certificate's private key through CmsEnvelope.UnwrapSeed, and hashes the seed and
 * envelopes into the key. The handler it returns then decrypts every string and stream with that
 * one key.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AlnoTo.Pdf;
using AlnoTo.Pdf.Objects;

namespace Encryption;

// Decrypt-side key recovery for public-key security. Only the AESV3 crypt filter is accepted;
// any other encrypt dictionary fails to open.
internal sealed class PublicKeyDecryptionHandler : IStreamCipher
{
    private readonly byte[] _key;

    private PublicKeyDecryptionHandler(byte[] key)
    {
        this._key = key;
    }

    internal static bool TryOpen(PdfDictionary encryptDictionary, X509Certificate2 certificate, out PublicKeyDecryptionHandler? handler)
    {
        handler = null;
        if (encryptDictionary[PdfName.Filter] is not PdfName filter || filter.Value != PdfNames.Standard)
        {
            return false;
        }

        PdfDictionary? cryptFilters = encryptDictionary[PdfName.CF] as PdfDictionary;
        string streamFilterName = encryptDictionary[PdfName.StmF] is PdfName streamFilter ? streamFilter.Value : Resources.StringTable.cj();
        if (cryptFilters?[streamFilterName] is not PdfDictionary streamCryptFilter
            || streamCryptFilter[PdfName.CFM] is not PdfName cfm
            || cfm.Value != PdfNames.AESV3)
        {
            return false;
        }

        // Recipients in the crypt filter take precedence over the array in the encrypt dictionary.
        // Entries that are not strings are skipped, and if none remain the document cannot be
        // opened.
        PdfArray? recipients = streamCryptFilter[PdfName.Recipients] as PdfArray ?? encryptDictionary[PdfName.Recipients] as PdfArray;
        if (recipients is null || recipients.Count == 0)
        {
            return false;
        }

        List<byte[]> cmsObjects = new(recipients.Count);
        foreach (PdfObject item in recipients)
        {
            if (item is PdfString recipient)
            {
                cmsObjects.Add(recipient.Bytes.ToArray());
            }
        }

        if (cmsObjects.Count == 0)
        {
            return false;
        }

        byte[]? seed = CmsEnvelope.UnwrapSeed(cmsObjects, certificate);
        if (seed is null)
        {
            return false;
        }

        // Metadata counts as encrypted unless either dictionary holds an explicit false. For
        // example, EncryptMetadata false in the crypt filter makes operative false, so four 0xFF
        // bytes enter the key hash.
        bool operative = !IsExplicitFalse(streamCryptFilter[PdfName.EncryptMetadata]) && !IsExplicitFalse(encryptDictionary[PdfName.EncryptMetadata]);
        byte[] key = CmsEnvelope.DeriveFileKey(seed, cmsObjects, operative);
        handler = new PublicKeyDecryptionHandler(key);
        return true;
    }

    /// <summary>
    /// Object and generation numbers are ignored because the single file key serves every object.
    /// </summary>
    public byte[] Transform(ReadOnlySpan<byte> data, int objectNumber, int generationNumber, bool isString)
    {
        return KeyDerivation.DecryptAesCbc(this._key, data);
    }

    private static bool IsExplicitFalse(PdfObject? value) => value is PdfBoolean b && !b.Value;
}
