using System.Formats.Asn1;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Encryption;

// Minimal CMS EnvelopedData authoring and reading for public-key PDF security. A 20-byte seed followed by
// the permissions word is enveloped toward each recipient certificate: the content is AES-256-CBC encrypted
// under a random key, and that key is wrapped with RSA (PKCS#1 v1.5) in a KeyTransRecipientInfo addressed
// by issuer and serial. The document file key is a SHA-256 hash over the seed and all envelopes.
// Recipient resolution is by matching an available decrypt certificate's issuer and serial,
// never by positional index.
static class CmsEnvelope
{
    private const string OidEnvelopedData = "1.2.840.113549.1.7.3";
    private const string OidData = "1.2.840.113549.1.7.1";
    private const string OidRsaEncryption = "1.2.840.113549.1.1.1";
    private const string OidAes256Cbc = "2.16.840.1.101.3.4.1.42";

    internal const int SeedLength = 20;

    /// <summary>
    /// The same context-specific [0] constructed tag is used for three fields; which one is meant
    /// depends only on where in the structure it is read.
    /// </summary>
    private static readonly Asn1Tag EncapContentTag = new(TagClass.ContextSpecific, 0, isConstructed: true);
    private static readonly Asn1Tag OriginatorInfoTag = new(TagClass.ContextSpecific, 0, isConstructed: true);
    private static readonly Asn1Tag EncryptedContentTag = new(TagClass.ContextSpecific, 0, isConstructed: false);

    internal static byte[] GenerateSeed() => RandomNumberGenerator.GetBytes(SeedLength);

    // The 20-byte seed followed by the 4-byte big-endian permissions word is enveloped toward one recipient.
    internal static byte[] BuildRecipientInfo(X509Certificate2 cert, ReadOnlySpan<byte> seed, int permissions)
    {
        ArgumentNullException.ThrowIfNull(cert);
        if (seed.Length != SeedLength)
        {
            throw new ArgumentException($"The seed must be {SeedLength} bytes.", nameof(seed));
        }

        // 24 bytes: the 20-byte seed, then the permissions word big-endian. For example, -4
        // becomes FF FF FF FC. The uint cast makes each shift logical, so a negative value keeps
        // all of its bits.
        byte[] p = new byte[SeedLength + 4];
        seed.CopyTo(p);
        p[SeedLength + 0] = (byte)((uint)permissions >> 24);
        p[SeedLength + 1] = (byte)((uint)permissions >> 16);
        p[SeedLength + 2] = (byte)((uint)permissions >> 8);
        p[SeedLength + 3] = (byte)permissions;

        // A fresh content key and IV are drawn per envelope, so two runs with the same seed still
        // produce different envelopes and therefore a different file key.
        byte[] tempKey = RandomNumberGenerator.GetBytes(32);
        byte[] iv = RandomNumberGenerator.GetBytes(16);
        byte[] encrypted = AesCbcCrypt(tempKey, iv, p, true);

        using RSA rsa = cert.GetRSAPublicKey() ?? throw new NotSupportedException("The recipient certificate has no RSA public key.");
        byte[] wrapped = rsa.Encrypt(tempKey, RSAEncryptionPadding.Pkcs1);

        // Read as unsigned so a serial with its top bit set is not written as a negative INTEGER.
        // The reading side compares against the same unsigned conversion.
        BigInteger serialInteger = new(cert.SerialNumberBytes.Span, isUnsigned: true, isBigEndian: true);
        AsnWriter writer = new(AsnEncodingRules.DER);
        writer.PushSequence();
        writer.WriteObjectIdentifier(OidEnvelopedData);
        writer.PushSequence(EncapContentTag);
        writer.PushSequence();
        writer.WriteInteger(0); // CMSVersion for IssuerAndSerialNumber RecipientInfo
        writer.PushSetOf();
        writer.PushSequence();  // KeyTransRecipientInfo
        writer.WriteInteger(0); // version
        writer.PushSequence();  // rid = IssuerAndSerialNumber
        // Copied raw rather than re-encoded, because DecryptTemp matches the issuer byte-for-byte.
        writer.WriteEncodedValue(cert.IssuerName.RawData); // byte-identical issuer name
        writer.WriteInteger(serialInteger);
        writer.PopSequence();
        writer.PushSequence();
        writer.WriteObjectIdentifier(OidRsaEncryption);
        writer.WriteNull();
        writer.PopSequence();
        writer.WriteOctetString(wrapped);
        writer.PopSequence();
        writer.PopSetOf();
        writer.PushSequence(); // EncryptedContentInfo
        writer.WriteObjectIdentifier(OidData);
        writer.PushSequence();
        writer.WriteObjectIdentifier(OidAes256Cbc);
        writer.WriteOctetString(iv);
        writer.PopSequence();
        writer.WriteOctetString(encrypted, EncryptedContentTag); // [0] IMPLICIT
        writer.PopSequence();
        writer.PopSequence();
        writer.PopSequence(EncapContentTag);
        writer.PopSequence();
        return writer.Encode();
    }

    // Returns the 20-byte seed from the first envelope addressed to the certificate, or null.
    internal static byte[]? UnwrapSeed(IReadOnlyList<byte[]> cmsObjects, X509Certificate2 cert)
    {
        ArgumentNullException.ThrowIfNull(cmsObjects);
        ArgumentNullException.ThrowIfNull(cert);

        using RSA? rsa = cert.GetRSAPrivateKey();
        if (rsa is null)
        {
            return null;
        }

        byte[] expectedIssuer = cert.IssuerName.RawData;
        BigInteger expectedSerial = new(cert.SerialNumberBytes.Span, isUnsigned: true, isBigEndian: true);
        // Envelopes are tried in list order, and the first one that opens wins.
        foreach (byte[] cms in cmsObjects)
        {
            try
            {
                // Content shorter than the seed is passed over rather than returned.
                if (TryOpenEnvelope(cms, rsa, expectedIssuer, expectedSerial, out byte[] content) && content.Length >= SeedLength)
                {
                    // The permissions word that follows the seed is dropped here.
                    return content[..SeedLength];
                }
            }
            catch (Exception ex) when (ex is AsnContentException or CryptographicException or ArgumentException or InvalidOperationException or OverflowException)
            {
                // Malformed CMS never yields a key and must not stop another object from being tried.
            }
        }

        return null;
    }

    /// <summary>
    /// Hashes the seed, then every envelope in list order, then the marker when metadata is not
    /// encrypted. Reordering, adding or re-encoding any envelope changes the key. A seed shorter
    /// than 20 bytes throws on the slice, and any bytes past 20 are ignored.
    /// </summary>
    internal static byte[] DeriveFileKey(ReadOnlySpan<byte> seed, IReadOnlyList<byte[]> cmsObjects, bool operative)
    {
        ArgumentNullException.ThrowIfNull(cmsObjects);
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(seed[..SeedLength]);
        foreach (byte[] cms in cmsObjects)
        {
            hash.AppendData(cms);
        }
        if (!operative)
        {
            // Appending four 0xFF bytes makes the same seed and envelopes give a different key
            // when metadata is left unencrypted.
            hash.AppendData([0xFF, 0xFF, 0xFF, 0xFF]);
        }
        return hash.GetHashAndReset()[..32];
    }

    // Decrypts one EnvelopedData addressed to the given issuer and serial, returning its content.
    private static bool TryOpenEnvelope(byte[] cms, RSA rsa, byte[] expectedIssuer, BigInteger expectedSerial, out byte[] content)
    {
        content = Array.Empty<byte>();

        // BER is read so that DER from BuildRecipientInfo and other valid encodings both parse.
        // Bytes after the outer SEQUENCE are not checked.
        AsnReader contentInfo = new AsnReader(cms, AsnEncodingRules.BER).ReadSequence();
        if (contentInfo.ReadObjectIdentifier() != OidEnvelopedData)
        {
            return false;
        }

        AsnReader env = contentInfo.ReadSequence(EncapContentTag).ReadSequence();
        env.ReadInteger(); // version
        if (env.HasData && env.PeekTag() == OriginatorInfoTag)
        {
            env.ReadEncodedValue(); // originatorInfo
        }

        byte[]? tempKey = DecryptTemp(env.ReadSetOf(), rsa, expectedIssuer, expectedSerial);
        if (tempKey is null)
        {
            return false;
        }

        AsnReader enc = env.ReadSequence();
        enc.ReadObjectIdentifier();
        AsnReader alg = enc.ReadSequence();
        alg.ReadObjectIdentifier();
        byte[] iv = alg.ReadOctetString();
        byte[] encrypted = enc.ReadOctetString(EncryptedContentTag);

        // If padding fails under the wrong key, a CryptographicException is thrown, which
        // UnwrapSeed catches before moving on to the next envelope.
        content = AesCbcCrypt(tempKey, iv, encrypted, encrypt: false);
        return true;
    }

    // Find the recipient addressing the given leaf certificate (issuer + serial) and unwrap the temp key.
    private static byte[]? DecryptTemp(AsnReader recipients, RSA rsa, byte[] expectedIssuer, BigInteger expectedSerial)
    {
        while (recipients.HasData)
        {
            // RecipientInfo choices that are not a plain SEQUENCE are skipped whole.
            if (recipients.PeekTag() != Asn1Tag.Sequence)
            {
                recipients.ReadEncodedValue();
                continue;
            }

            AsnReader recipient = recipients.ReadSequence();
            recipient.ReadInteger(); // version
            if (recipient.PeekTag() != Asn1Tag.Sequence)
            {
                // ReadSequence has already consumed this whole recipient from the set, so
                // continuing leaves nothing half-read.
                continue; // subjectKeyIdentifier form is not addressable here
            }

            AsnReader issuerSerial = recipient.ReadSequence();
            ReadOnlyMemory<byte> issuer = issuerSerial.ReadEncodedValue();
            BigInteger serial = issuerSerial.ReadInteger();

            // Every recipient is fully parsed before the address check. A malformed recipient that
            // is not addressed to us still throws and abandons this envelope.
            AsnReader keyEncAlg = recipient.ReadSequence();
            keyEncAlg.ReadObjectIdentifier();
            if (keyEncAlg.HasData)
            {
                keyEncAlg.ReadEncodedValue(); // RSA AlgorithmIdentifier parameters should be NULL or absent.
            }
            byte[] wrapped = recipient.ReadOctetString();

            // The serial is compared as an integer, but the issuer is compared as raw bytes, so an
            // equal name encoded differently does not match.
            if (serial != expectedSerial || !issuer.Span.SequenceEqual(expectedIssuer))
            {
                continue;
            }

            // A decryption failure throws here, so later recipients in the same envelope are not
            // tried.
            return rsa.Decrypt(wrapped, RSAEncryptionPadding.Pkcs1);
        }

        return null;
    }

    private static byte[] AesCbcCrypt(byte[] key, ReadOnlySpan<byte> iv, ReadOnlySpan<byte> data, bool encrypt)
    {
        if (OperatingSystem.IsBrowser())
        {
            throw new PlatformNotSupportedException("AES-CBC is unavailable on the browser target of this profile.");
        }

        using Aes aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv.ToArray();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        using ICryptoTransform transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor();
        byte[] input = data.ToArray();
        return transform.TransformFinalBlock(input, 0, input.Length);
    }
}
