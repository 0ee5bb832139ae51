/*
 * Derives the keys of the standard password handler for RC4-128 or AES-128 and applies them per
 * object. StandardEncryptor.Create computes the owner entry first, then the file key from the user
 * password and that entry, then the user entry from the file key. The instance keeps these with
 * permissions, version and revision. GetDictionary turns those values into the encryption
 * dictionary, and Encode and Decode transform each string or stream with a key built from the file
 * key, object number and generation. EncryptorAdapter hands any IByteCipher to the writer as an
 * IPdfEncryptor.
 */
using System.Security.Cryptography;
using AlnoTo.Krypto.Alt;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Security;
using AlnoTo.Pdf.Writer;

namespace Encryption
{
    // ======================================================================
    // Verbindet eine Verschluesselung mit dem Schreiber
    // ======================================================================
    internal sealed class EncryptorAdapter : IPdfEncryptor
    {
        private IByteCipher _cipher;

        public EncryptorAdapter(IByteCipher cipher)
        {
            this._cipher = cipher;
        }

        /// <summary>
        /// Strings and streams are treated the same way: both methods forward to Encode of the
        /// wrapped cipher with the object's number and generation.
        /// </summary>
        public byte[] EncryptString(ReadOnlySpan<byte> data, int objectNumber, int generation)
        {
            return this._cipher.Encode(data, objectNumber, generation);
        }

        public byte[] EncryptStream(ReadOnlySpan<byte> data, int objectNumber, int generation)
        {
            return this._cipher.Encode(data, objectNumber, generation);
        }
    }

    // ======================================================================
    // Standard-Sicherheitshandler mit RC4-128 (V=2/R=3) oder AES-128-CBC (V=4/R=4)
    // ======================================================================
    internal sealed class StandardEncryptor : IByteCipher
    {
        /// <summary>
        /// Key size in bytes, so 16 bytes give the 128 bits written as /Length. The same value sets
        /// the AES IV size and the length of the XORed RC4 keys in ComputeOwnerKey.
        /// </summary>
        private const int KeyLength = 16;
        private readonly PdfEncryptionAlgorithm _algorithm;
        private readonly bool _aes;
        private readonly int _revision;
        private readonly int _version;
        private readonly int _permissions;
        private readonly byte[] _fileKey;
        private readonly byte[] _ownerKey;
        private readonly byte[] _userKey;

        private StandardEncryptor(
            PdfEncryptionAlgorithm algorithm,
            int revision,
            int version,
            int permissions,
            byte[] fileKey,
            byte[] ownerKey,
            byte[] userKey)
        {
            this._algorithm = algorithm;
            this._aes = algorithm == PdfEncryptionAlgorithm.Aes128;
            this._revision = revision;
            this._version = version;
            this._permissions = permissions;
            this._fileKey = fileKey;
            this._ownerKey = ownerKey;
            this._userKey = userKey;
        }

        /// <summary>
        /// Maps Aes128 to revision 4 and version 4, and Rc4_128 to revision 3 and version 2. Any
        /// other algorithm, Aes256 included, throws ArgumentException, so PdfEncryptedWriter sends
        /// Aes256 to another handler before reaching this method.
        /// </summary>
        internal static StandardEncryptor Create(PdfEncryption encryption, ReadOnlySpan<byte> documentId, PdfEncryptionAlgorithm algorithm)
        {
            ArgumentNullException.ThrowIfNull(encryption);

            (int revision, int version) = algorithm switch
            {
                PdfEncryptionAlgorithm.Aes128 => (4, 4),
                PdfEncryptionAlgorithm.Rc4_128 => (3, 2),
                _ => throw new ArgumentException($"Der Algorithmus {algorithm} ist für eine kennwortlose Datei-Verschlüsselung unzulässig.", nameof(algorithm)),
            };

            int permissions = KeyDerivation.ToPermissionFlags(encryption.Permissions);
            string user = encryption.UserPassword;
            // A null owner password falls back to the user password, so both entries then derive
            // from the same string.
            string owner = encryption.OwnerPassword ?? encryption.UserPassword;

            // The order of these three steps is fixed: the file key derivation consumes the owner
            // entry, and the user entry is computed from the file key.
            byte[] ownerKey = ComputeOwnerKey(owner, user, revision);
            byte[] fileKey = KeyDerivation.DeriveKeyFromPassword(user, ownerKey, permissions, documentId, revision, KeyLength, true);
            byte[] userKey = ComputeUserKey(fileKey, documentId);

            return new StandardEncryptor(algorithm, revision, version, permissions, fileKey, ownerKey, userKey);
        }

        public PdfDictionary GetDictionary()
        {
            PdfDictionary dictionary = new()
            {
                [PdfNames.Slash] = new PdfName(PdfNames.RealmsSlash),
                [PdfNames.V] = new PdfInteger(this._version),
                [PdfNames.R] = new PdfInteger(this._revision),
                [PdfNames.Length] = new PdfInteger(128),
                [PdfNames.P] = new PdfInteger(this._permissions),
                [PdfNames.O] = new PdfString(this._ownerKey, encrypted: false),
                [PdfNames.U] = new PdfString(this._userKey, encrypted: false),
            };
            // Only the AES variant gets a crypt filter. StdCF is declared with AESV2 and a 16-byte
            // length, and it is named as the filter for both streams and strings. The RC4
            // dictionary has no /CF, /StmF or /StrF.
            if (this._aes)
            {
                PdfDictionary cryptFilter = new()
                {
                    [PdfNames.CFM] = new PdfName(PdfNames.AESV2),
                    [PdfNames.AuthEvent] = new PdfName(PdfNames.DocumentSlash),
                    [PdfNames.Length] = new PdfInteger(KeyLength),
                };
                dictionary[PdfNames.CF] = new PdfDictionary
                {
                    [PdfNames.StdCF] = cryptFilter,
                };
                dictionary[PdfNames.StmF] = new PdfName(PdfNames.StdCF);
                dictionary[PdfNames.StrF] = new PdfName(PdfNames.StdCF);
                dictionary[PdfNames.EncryptMetadata] = PdfBoolean.True;
            }
            return dictionary;
        }

        public byte[] Encode(ReadOnlySpan<byte> data, int objectNumber, int generation)
        {
            return this.EncryptInternal(data, objectNumber, generation);
        }

        public byte[] Decode(ReadOnlySpan<byte> data, int objectNumber, int generation)
        {
            // RC4 is its own inverse, so decoding reruns the same keystream operation used for
            // encoding.
            if (!this._aes)
            {
                return this.EncryptInternal(data, objectNumber, generation);
            }

            byte[] key = KeyDerivation.ComputeObjectKey(this._fileKey, objectNumber, generation, this._aes);
            using Aes aes = Aes.Create();
            aes.Key = key;
            // AES input is a 16-byte IV followed by the ciphertext, so a 40-byte input gives IV
            // bytes 0 to 15 and 24 ciphertext bytes. Input shorter than 16 bytes makes Slice throw
            // ArgumentOutOfRangeException.
            return aes.DecryptCbc(data.Slice(KeyLength), data.Slice(0, KeyLength), PaddingMode.PKCS7);
        }

        private byte[] EncryptInternal(ReadOnlySpan<byte> data, int objectNumber, int generation)
        {
            // Each object is encrypted under its own key, derived from the file key plus the
            // object number and generation.
            byte[] key = KeyDerivation.ComputeObjectKey(this._fileKey, objectNumber, generation, this._aes);
            if (!this._aes)
            {
                return Rc4.Wandle(key, data);
            }

            // A fresh random IV on every call means the same data encrypted twice gives different
            // output. Decode reads that IV from the first 16 bytes.
            byte[] iv = RandomNumberGenerator.GetBytes(KeyLength);
            return KeyDerivation.EncryptAesCbcWithIv(key, iv, data);
        }

        private static byte[] ComputeOwnerKey(
            string owner,
            string user,
            int revision)
        {
            // The owner password is hashed into a 16-byte RC4 key, which then encrypts the 32-byte
            // padded user password.
            byte[] key = KeyDerivation.ComputeHashedKey(owner, revision, KeyLength);
            Span<byte> user48 = stackalloc byte[32];
            KeyDerivation.PadPassword(user, user48);
            byte[] owner48 = Rc4.Wandle(key, user48);
            if (revision >= 3)
            {
                Span<byte> xored = stackalloc byte[KeyLength];
                // From revision 3 on, 19 more RC4 passes follow, each with every key byte XORed
                // with the pass number. In pass 5 a key byte 0x10 becomes 0x15. A revision below 3
                // keeps the single pass.
                for (int i = 1; i <= 19; i++)
                {
                    for (int j = 0; j < KeyLength; j++)
                    {
                        xored[j] = (byte)(key[j] ^ i);
                    }
                    owner48 = Rc4.Wandle(xored, owner48);
                }
            }
            return owner48;
        }

        private static byte[] ComputeUserKey(byte[] fileKey, ReadOnlySpan<byte> documentId)
        {
            // The returned entry is always 32 bytes long, and any bytes past the copied RC4 result
            // stay zero.
            byte[] entry = KeyDerivation.ComputeRc4Key(fileKey, documentId);
            byte[] result = new byte[32];
            entry.CopyTo(result, 0);
            return result;
        }
    }
}
