/*
 * Protects a document toward one or more recipient certificates with AES-256. Create envelopes one
 * random seed plus the permission flags toward each certificate and derives the file key from the
 * seed and all envelopes. GetDictionary publishes those same envelopes in the same order, so each
 * recipient can rebuild the identical key. Encode and Decode then apply AES-CBC under that key.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AlnoTo.Pdf;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Security;

namespace Encryption;

// Encrypt-side protection handler for public-key security: AES-256 only; the shared seed is enveloped
// toward each recipient certificate and the file key is derived from the seed and all envelopes.
internal sealed class PublicKeyEncryptionHandler : IByteCipher
{
    private const string DefaultCryptFilter = "DefaultCryptFilter";

    private readonly byte[] _fileKey;
    private readonly byte[][] _cmsObjects;

    private PublicKeyEncryptionHandler(byte[] fileKey, byte[][] cmsObjects)
    {
        this._fileKey = fileKey;
        this._cmsObjects = cmsObjects;
    }

    internal static PublicKeyEncryptionHandler Create(PdfPublicKeyEncryption encryption)
    {
        ArgumentNullException.ThrowIfNull(encryption);
        // An empty recipient list leaves nobody able to unwrap the seed, and the decrypt side
        // refuses an empty Recipients array, so it is rejected here.
        if (encryption.Recipients is null || encryption.Recipients.Count == 0)
        {
            throw new ArgumentException("PDF Public-Key encryption requires at least one recipient certificate.", nameof(encryption));
        }

        int permissions = KeyDerivation.ToPermissionFlags(encryption.Permissions);
        byte[] seed = CmsEnvelope.GenerateSeed();
        byte[][] cmsObjects = new byte[encryption.Recipients.Count][];
        for (int i = 0; i < encryption.Recipients.Count; i++)
        {
            cmsObjects[i] = CmsEnvelope.BuildRecipientInfo(encryption.Recipients[i], seed, permissions);
        }

        // operative is true because GetDictionary writes EncryptMetadata true in both
        // dictionaries, so the decrypt side also hashes without the four 0xFF bytes and derives
        // the same key.
        byte[] fileKey = CmsEnvelope.DeriveFileKey(seed, cmsObjects, operative: true);
        return new PublicKeyEncryptionHandler(fileKey, cmsObjects);
    }

    public PdfDictionary GetDictionary()
    {
        PdfArray recipients = new();
        foreach (byte[] cms in this._cmsObjects)
        {
            recipients.Add(new PdfString(cms, isHexadecimal: false));
        }

        // Length here is 32 bytes, while the outer dictionary states 256 bits. Both describe the
        // same AES-256 key.
        PdfDictionary stdCf = new()
        {
            [PdfName.Type] = new PdfName(PdfNames.CryptFilter),
            [PdfName.CFM] = new PdfName(PdfNames.AESV3),
            [PdfName.Length] = new PdfInteger(32),
            [PdfName.Recipients] = recipients,
            [PdfName.EncryptMetadata] = PdfBoolean.True
        };

        // StmF and StrF both name the single crypt filter, so streams and strings are encrypted
        // under the same file key.
        return new PdfDictionary
        {
            [PdfName.Filter] = new PdfName(PdfNames.Standard),
            [PdfName.SubFilter] = new PdfName(Resources.StringTable.GO()),
            [PdfName.V] = new PdfInteger(5),
            [PdfName.R] = new PdfInteger(6),
            [PdfName.Length] = new PdfInteger(256),
            [PdfName.CF] = new PdfDictionary
            {
                [DefaultCryptFilter] = stdCf
            },
            [PdfName.StmF] = new PdfName(DefaultCryptFilter),
            [PdfName.StrF] = new PdfName(DefaultCryptFilter),
            [PdfName.EncryptMetadata] = PdfBoolean.True
        };
    }

    public byte[] Encode(ReadOnlySpan<byte> data, int objectNumber, int generationNumber) => this.Encrypt(data);

    public byte[] Decode(ReadOnlySpan<byte> data, int objectNumber, int generationNumber) => KeyDerivation.DecryptAesCbc(this._fileKey, data);

    // AES-256-CBC under the file key with a fresh random 16-byte IV.
    private byte[] Encrypt(ReadOnlySpan<byte> data)
    {
        // A new random IV for each call keeps equal plaintexts from giving equal ciphertexts under
        // the shared key.
        byte[] iv = RandomNumberGenerator.GetBytes(16);
        return KeyDerivation.EncryptAesCbcWithIv(this._fileKey, iv, data);
    }
}
