/*
 * Prepares public-key encryption for writing a PDF. Create draws one seed, builds one envelope per
 * recipient certificate carrying that seed and the permission value, and derives the document key
 * from the seed and the envelopes. BuildEncryptDictionary then writes the envelopes as the crypt
 * filter's Recipients in the same order, which a reader must hash in that order to get the same
 * key. All strings and streams are encrypted under that one key with AES-CBC.
 */
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Security;

internal sealed class PubSecEncryptor : ISecurityEncryptor
{
    private const string CryptFilterName = "DefaultCryptFilter";

    private readonly byte[] _fileKey;
    /// <summary>
    /// Kept in the order they were hashed into the file key; BuildEncryptDictionary writes them out
    /// in that order.
    /// </summary>
    private readonly byte[][] _recipientBlobs;

    private PubSecEncryptor(byte[] fileKey, byte[][] recipientBlobs)
    {
        _fileKey = fileKey;
        _recipientBlobs = recipientBlobs;
    }

    internal static PubSecEncryptor Create(PdfPublicKeyEncryption options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (options.Recipients is null || options.Recipients.Count == 0)
        {
            throw new ArgumentException("Es muss mindestens ein Empfaenger-Zertifikat gesetzt sein.", nameof(options));
        }

        // The permissions are packed into the same integer form the standard handler uses and are
        // then placed inside each envelope.
        int permission = StandardSecurityCrypto.ComputePermissionValue(options.Permissions);
        byte[] seed = PubSecCrypto.CreateSeed();
        // All recipients share one seed, but each envelope has its own random AES key and IV. Any
        // single certificate therefore recovers the same seed and thus the same file key.
        var blobs = new byte[options.Recipients.Count][];
        for (int i = 0; i < options.Recipients.Count; i++)
        {
            blobs[i] = PubSecCrypto.BuildRecipientBlob(options.Recipients[i], seed, permission);
        }

        // Metadata is always encrypted here, and the dictionary's EncryptMetadata entries must
        // stay true. Otherwise readers would append the four 0xFF bytes and derive a different
        // key.
        byte[] fileKey = PubSecCrypto.ComputeFileKey(seed, blobs, encryptMetadata: true);
        return new PubSecEncryptor(fileKey, blobs);
    }

    public PdfDictionary BuildEncryptDictionary()
    {
        var recipients = new PdfArray();
        foreach (byte[] blob in _recipientBlobs)
        {
            recipients.Add(new PdfString(blob, false));
        }

        // Recipients is placed in the crypt filter, which is where PubSecSecurityHandler looks
        // first.
        var cryptFilter = new PdfDictionary
        {
            ["Type"] = new PdfName("CryptFilter"),
            ["CFM"] = new PdfName("AESV3"),
            ["Length"] = new PdfInteger(32),
            ["Recipients"] = recipients,
            ["EncryptMetadata"] = PdfBoolean.True,
        };

        // StmF and StrF both name the single crypt filter, so streams and strings use the same
        // key.
        return new PdfDictionary
        {
            ["Filter"] = new PdfName("Adobe.PubSec"),
            ["SubFilter"] = new PdfName("adbe.pkcs7.s5"),
            ["V"] = new PdfInteger(5),
            ["R"] = new PdfInteger(6),
            ["Length"] = new PdfInteger(256),
            ["CF"] = new PdfDictionary { [CryptFilterName] = cryptFilter },
            ["StmF"] = new PdfName(CryptFilterName),
            ["StrF"] = new PdfName(CryptFilterName),
            ["EncryptMetadata"] = PdfBoolean.True,
        };
    }

    public byte[] EncryptString(ReadOnlySpan<byte> data, int objectNumber, int generation) => Encrypt(data);

    public byte[] EncryptStream(ReadOnlySpan<byte> data, int objectNumber, int generation) => Encrypt(data);

    /// <summary>
    /// Object and generation numbers play no part: every string and stream uses the same file key
    /// with a fresh random 16-byte IV, so equal plaintexts encrypt to different bytes.
    /// </summary>
    private byte[] Encrypt(ReadOnlySpan<byte> data)
    {
        byte[] iv = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
        return StandardSecurityCrypto.EncryptAesCbcWithPrependedIv(_fileKey, iv, data);
    }
}
