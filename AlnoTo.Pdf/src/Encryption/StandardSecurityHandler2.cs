/*
 * Turns an encryption dictionary, the first file ID and a password into an object that decrypts
 * strings and stream data. TryCreate authenticates the password, for revisions 5 and 6 with salted
 * hashes and an AES-decrypted key entry, and for revisions 2 to 4 by deriving a key and checking
 * it against /U. It then maps the crypt filters to one CipherOperation for strings and one for
 * streams, and rejects methods that do not fit the revision. The file key and both methods are
 * fixed at construction and read by every Transform call.
 */
using System;
using System.Security.Cryptography;
using AlnoTo.Krypto.Alt;
using AlnoTo.Pdf.Objects;
using Resources;

namespace Encryption;

// Read side of the Standard security handler: parses the encryption dictionary, authenticates the user or owner password
// and derives the file key for RC4/AES decryption of strings and streams.
internal sealed class StandardSecurityHandler2 : IStreamCipher
{
    /// <summary>
    /// For revisions 5 and 6 this holds the 32 bytes AES-decrypted from /UE or /OE.
    /// </summary>
    private readonly byte[] _fileKey;
    private readonly CipherOperation _stringMethod, _streamMethod;

    /// <summary>
    /// Private: instances come only from TryCreate, after authentication and method checks have
    /// passed.
    /// </summary>
    private StandardSecurityHandler2(byte[] fileKey, CipherOperation stringMethod, CipherOperation streamMethod)
    {
        _fileKey = fileKey;
        _stringMethod = stringMethod;
        this._streamMethod = streamMethod;
    }

    /// <summary>
    /// Returns false, leaving handler null, for an unsupported dictionary, a wrong password or an
    /// unusable crypt filter.
    /// </summary>
    internal static bool TryCreate(PdfDictionary dictionary, ReadOnlySpan<byte> firstId, string password, out StandardSecurityHandler2? handler)
    {
        handler = null;
        if (dictionary[StringTable.n()] is not PdfName name || name.Value != StringTable.Ge()) return false;
        // A missing version counts as 0, which later makes TryParseDecryption skip the crypt
        // filters.
        var version = Integer(dictionary, StringTable.GF(), 0);
        var revision = Integer(dictionary, StringTable.aS(), 0);
        if (revision is < 2 or > 6) return false; // revisions outside 2..6 are not supported
        if (dictionary[StringTable.GG()] is not PdfString ownerString || dictionary[StringTable.Gg()] is not PdfString userString) return false;

        var fileKey = Array.Empty<byte>();
        if (revision >= 5)
        {
            // AES-256: first try the password as user password (/U, /UE), then as owner password (/O, /OE).
            var userAuthenticated = dictionary[StringTable.Gp()] is PdfString userEncryptionString
                && userString.Bytes.Length >= 48 && userEncryptionString.Bytes.Length >= 32
                && TryUserPassword(password, userString.Bytes.Span, userEncryptionString.Bytes.Span, revision, out fileKey);
            // The owner attempt runs only after the user attempt fails, so its fileKey output
            // replaces the empty one; /U must still hold 48 bytes because the owner hash includes
            // it.
            if (!userAuthenticated
                && (dictionary[StringTable.GP()] is not PdfString ownerEncryptionString
                    || ownerString.Bytes.Length < 48 || ownerEncryptionString.Bytes.Length < 32 || userString.Bytes.Length < 48
                    || !TryOwnerPassword(password, ownerString.Bytes.Span, ownerEncryptionString.Bytes.Span, userString.Bytes.Span, revision, out fileKey)))
                return false;
        }
        else
        {
            // Missing permissions count as 0.
            var permissions = Integer(dictionary, StringTable.Gf(), 0);
            // keyBits holds a byte count: a length of 128 gives 16, and the default 40 gives 5;
            // revision 2 always uses 5.
            var keyBits = revision != 2 ? Integer(dictionary, StringTable.N(), 40) / 8 : 5;
            // Metadata is treated as encrypted unless a boolean entry says otherwise.
            var encryptMetadata = dictionary[StringTable.GL()] is PdfBoolean metadata ? metadata.Value : true;
            // Accepts 5 to 16 key bytes, i.e. 40 to 128 bits; the /O and /U minimums protect the
            // slices in TryInspect and the key derivation.
            if (keyBits is < 5 or > 16 || ownerString.Bytes.Length < 32 || userString.Bytes.Length < 16) return false;
            fileKey = KeyDerivation.DeriveKeyFromPassword(password, ownerString.Bytes.Span, permissions, firstId, revision, keyBits, encryptMetadata);
            // Not the user password: treat it as owner password, recover the user password from /O and check again.
            if (!TryInspect(fileKey, userString.Bytes.Span, firstId, revision))
            {
                // Derived from the password alone, with no /O or file ID, so it works as the key
                // that unlocks /O.
                ReadOnlySpan<byte> ownerKey = KeyDerivation.ComputeHashedKey(password, revision, keyBits);
                ReadOnlySpan<byte> userPasswordBytes = KeyDerivation.DecryptRc4Chain(ownerKey, ownerString.Bytes.Span, revision);
                fileKey = KeyDerivation.ComputeFileKey(userPasswordBytes, ownerString.Bytes.Span, permissions, firstId, revision, keyBits, encryptMetadata);
                if (!TryInspect(fileKey, userString.Bytes.Span, firstId, revision)) return false;
            }
        }

        // Methods are checked only after a key has been found, so a wrong password fails before
        // any filter parsing.
        if (!TryParseDecryption(dictionary, version, out var stringMethod, out var streamMethod) || !Applicable(revision, stringMethod) || !Applicable(revision, streamMethod))
            return false;

        handler = new StandardSecurityHandler2(fileKey, stringMethod, streamMethod);
        return true;
    }

    /// <summary>Decrypts the encrypted section of an indirect object (strings and stream data) with its object key; <c>stream</c> distinguishes StmF from StrF.</summary>
    public byte[] Transform(ReadOnlySpan<byte> data, int objectNumber, int generation, bool stream)
    {
        // Encrypt passes data through as a copy; Verify decrypts with the file key itself; Sign
        // and Decrypt first derive a per-object key.
        var method = stream ? _streamMethod : _stringMethod;
        if (method == CipherOperation.Encrypt) return data.ToArray();
        if (method == CipherOperation.Verify) return KeyDerivation.DecryptAesCbc(_fileKey, data);
        // The final flag is true only for Sign, the AES per-object case; Decrypt uses the key with
        // Rc4.Wandle.
        var objectKey = KeyDerivation.ComputeObjectKey(_fileKey, objectNumber, generation, method == CipherOperation.Sign);
        return method == CipherOperation.Sign ? KeyDerivation.DecryptAesCbc(objectKey, data) : Rc4.Wandle(objectKey.AsSpan(), data);
    }

    /// <summary>
    /// Per-object key methods are allowed only up to revision 4, file-key AES only from revision 5,
    /// and pass-through with any revision.
    /// </summary>
    private static bool Applicable(int revision, CipherOperation method) => method switch
    {
        CipherOperation.Encrypt => true,
        CipherOperation.Verify => revision >= 5,
        CipherOperation.Decrypt or CipherOperation.Sign => revision <= 4,
        _ => false,
    };

    private static bool TryParseDecryption(PdfDictionary dictionary, int version, out CipherOperation stringMethod, out CipherOperation streamMethod)
    {
        stringMethod = CipherOperation.Decrypt;
        streamMethod = CipherOperation.Decrypt;
        // Below version 4 there are no crypt filters, so strings and streams both use the
        // per-object RC4 path.
        if (version < 4) return true;
        var filters = dictionary[StringTable.GJ()] as PdfDictionary;
        // A missing or non-name filter entry becomes the fallback name from MethodName, which
        // TryMethod accepts as pass-through.
        return TryMethod(filters, MethodName(dictionary[StringTable.GK()]), out stringMethod) && TryMethod(filters, MethodName(dictionary[StringTable.Gk()]), out streamMethod);
    }

    private static string MethodName(PdfObject? value) => value is PdfName name ? name.Value : StringTable.cj();

    private static bool TryMethod(PdfDictionary? filters, string name, out CipherOperation method)
    {
        method = CipherOperation.Encrypt;
        // The fallback name needs no filter definition and succeeds with method left at Encrypt.
        if (string.Equals(name, StringTable.cj(), StringComparison.Ordinal)) return true;
        // A name with no definition in the filters dictionary, or a definition without a
        // name-valued method entry, fails.
        if (filters?[name] is not PdfDictionary def || def[StringTable.GH()] is not PdfName cfm) return false;
        var cfmName = cfm.Value;
        method = cfmName == StringTable.Gq() ? CipherOperation.Decrypt
            : cfmName == StringTable.Gh() ? CipherOperation.Sign
            : cfmName == StringTable.Gm() ? CipherOperation.Verify
            : CipherOperation.Encrypt;
        // An unrecognized method name has already set Encrypt above, but returns false, so
        // TryCreate rejects it.
        return cfmName == StringTable.Gq() || cfmName == StringTable.Gh() || cfmName == StringTable.Gm() || cfmName == StringTable.cj();
    }

    private static bool TryInspect(byte[] fileKey, ReadOnlySpan<byte> userBytes, ReadOnlySpan<byte> firstId, int revision)
    {
        if (revision == 2) return Rc4.Wandle(fileKey, KeyDerivation.DefaultPadding()).AsSpan().SequenceEqual(userBytes);
        return KeyDerivation.ComputeRc4Key(fileKey, firstId).AsSpan(0, 16).SequenceEqual(userBytes.Slice(0, 16));
    }

    // Alg. 2.A: verification of the user password against /U and decryption of the file key from the user encryption entry (/UE).
    private static bool TryUserPassword(string password, ReadOnlySpan<byte> userBytes, ReadOnlySpan<byte> userEncryptionBytes, int revision, out byte[] fileKey)
    {
        // Thrown before any work; TryCreate does not catch it, so it escapes to the caller.
        if (System.OperatingSystem.IsBrowser())
            throw new System.PlatformNotSupportedException(StringTable.bE());
        fileKey = Array.Empty<byte>();
        var userPasswordBytes = KeyDerivation.EncodeUtf8(password);
        // /U layout used here: bytes 0 to 31 are the hash, 32 to 39 the validation salt and 40 to
        // 47 the key salt; callers guarantee 48 bytes.
        var validationSalt = userBytes.Slice(32, 8);
        var keySalt = userBytes.Slice(40, 8);
        // The user path passes no /U bytes into the hash, unlike the owner path.
        if (!KeyDerivation.ComputeSha256Hash(userPasswordBytes, validationSalt, revision, default).AsSpan().SequenceEqual(userBytes.Slice(0, 32))) return false;
        var intermediateKey = KeyDerivation.ComputeSha256Hash(userPasswordBytes, keySalt, revision, default);
        try
        {
            using var aes = Aes.Create();
            aes.Key = intermediateKey;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.None;
            // With a zero IV and no padding, the 32-byte /UE slice decrypts as two AES blocks into
            // a 32-byte file key.
            aes.IV = new byte[16];
            using var decryptor = aes.CreateDecryptor();
            fileKey = decryptor.TransformFinalBlock(userEncryptionBytes.Slice(0, 32).ToArray(), 0, 32);
            return true;
        }
        catch (CryptographicException) { return false; }
    }

    // Alg. 2.A owner path: validation/key salt at /O offset 32/40, hashed together with the first 48 bytes of /U; the file key is decrypted from /OE.
    private static bool TryOwnerPassword(string password, ReadOnlySpan<byte> ownerBytes, ReadOnlySpan<byte> ownerEncryptionBytes, ReadOnlySpan<byte> userBytes, int revision, out byte[] fileKey)
    {
        if (System.OperatingSystem.IsBrowser())
            throw new System.PlatformNotSupportedException(StringTable.bE());
        fileKey = Array.Empty<byte>();
        // The owner hash is bound to the first 48 bytes of /U, so a changed /U makes the owner
        // check fail.
        var userKey = userBytes.Slice(0, 48);
        var ownerPasswordBytes = KeyDerivation.EncodeUtf8(password);
        var validationSalt = ownerBytes.Slice(32, 8);
        var keySalt = ownerBytes.Slice(40, 8);
        if (!KeyDerivation.ComputeSha256Hash(ownerPasswordBytes, validationSalt, revision, userKey).AsSpan().SequenceEqual(ownerBytes.Slice(0, 32))) return false;
        var keyBytes = KeyDerivation.ComputeSha256Hash(ownerPasswordBytes, keySalt, revision, userKey);
        try
        {
            using var aes = Aes.Create();
            aes.Key = keyBytes;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.None;
            aes.IV = new byte[16];
            using var decryptor = aes.CreateDecryptor();
            // Decrypts the 32-byte /OE slice exactly as the user path decrypts /UE.
            fileKey = decryptor.TransformFinalBlock(ownerEncryptionBytes.Slice(0, 32).ToArray(), 0, 32);
            return true;
        }
        catch (CryptographicException) { return false; }
    }

    /// <summary>
    /// A missing or non-integer entry yields the fallback; the value is cast to int.
    /// </summary>
    private static int Integer(PdfDictionary dictionary, string key, int fallback) => dictionary[key] is PdfInteger value ? (int)value.Value : fallback;
}
