/*
 * Opens public-key-encrypted PDFs for one certificate. TryCreate checks for the Adobe.PubSec
 * filter with an AESV3 stream crypt filter, collects the recipient envelopes, recovers the seed
 * with the certificate's private key and derives the file key. An unsupported setup or a missing
 * match yields false instead of an exception. Decrypt then AES-decrypts each string and stream
 * with that one key.
 */
using System.Security.Cryptography.X509Certificates;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Security;

internal sealed class PubSecSecurityHandler : ISecurityDecryptor
{
    private readonly byte[] _fileKey;

    private PubSecSecurityHandler(byte[] fileKey)
    {
        _fileKey = fileKey;
    }

    internal static bool TryCreate(PdfDictionary encrypt, X509Certificate2 recipient, out PubSecSecurityHandler? handler)
    {
        handler = null;
        if (encrypt["Filter"] is not PdfName { Value: "Adobe.PubSec" })
        {
            return false;
        }

        var cryptFilters = encrypt["CF"] as PdfDictionary;
        // Without StmF the name falls back to Identity, which is rejected unless CF has an entry
        // of that name with CFM AESV3.
        string stmFilterName = (encrypt["StmF"] as PdfName)?.Value ?? "Identity";
        if (cryptFilters?[stmFilterName] is not PdfDictionary { } cryptFilter
            || cryptFilter["CFM"] is not PdfName { Value: "AESV3" })
        {
            return false; // Nur AESV3 wird unterstuetzt
        }

        // Recipients are taken from the crypt filter first and from the top-level dictionary
        // otherwise; when both are missing, the empty array leads to false below.
        if (cryptFilter["Recipients"] is not PdfArray recipientsArray)
        {
            recipientsArray = encrypt["Recipients"] as PdfArray ?? new PdfArray();
        }

        var recipients = new List<byte[]>(recipientsArray.Count);
        foreach (PdfObject item in recipientsArray)
        {
            // Non-string entries are ignored, and the remaining order is the order hashed into the
            // file key.
            if (item is PdfString { } recipientString)
            {
                recipients.Add(recipientString.Bytes.ToArray());
            }
        }

        if (recipients.Count == 0)
        {
            return false;
        }

        byte[]? seed = PubSecCrypto.TryRecoverSeed(recipients, recipient);
        if (seed is null)
        {
            return false;
        }

        // Metadata counts as encrypted unless either dictionary explicitly says false, so a
        // missing entry means true, matching what PubSecEncryptor writes.
        bool encryptMetadata = !IsFalse(cryptFilter["EncryptMetadata"]) && !IsFalse(encrypt["EncryptMetadata"]);
        byte[] fileKey = PubSecCrypto.ComputeFileKey(seed, recipients, encryptMetadata);
        handler = new PubSecSecurityHandler(fileKey);
        return true;
    }

    /// <summary>
    /// Strings and streams use the same key, and object and generation numbers are ignored, as in
    /// PubSecEncryptor.Encrypt.
    /// </summary>
    public byte[] Decrypt(ReadOnlySpan<byte> data, int objectNumber, int generation, bool isString) =>
        StandardSecurityCrypto.DecryptAesCbc(_fileKey, data);

    private static bool IsFalse(PdfObject? value) => value is PdfBoolean { Value: false };
}
