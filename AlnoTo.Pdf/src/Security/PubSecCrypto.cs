/*
 * Builds and reads the per-recipient CMS envelopes used by PDF public-key encryption, and derives
 * the document key from them. On writing, a random 20-byte seed plus four permission bytes is
 * AES-CBC encrypted under a fresh key. That key is RSA-wrapped for the certificate, and the result
 * is DER-encoded as an enveloped-data ContentInfo. On reading, each envelope is parsed and the
 * recipient entry whose issuer and serial match the certificate is unwrapped with its private key.
 * The seed is then taken from the decrypted content. Writer and reader both pass the seed and the
 * same blob list to ComputeFileKey, so blob bytes and order must match on both sides.
 */
using System.Formats.Asn1;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Security;

internal static class PubSecCrypto
{
    /// <summary>
    /// Seed length in bytes: BuildRecipientBlob requires exactly this length, and TryRecoverSeed
    /// and ComputeFileKey slice to it.
    /// </summary>
    internal const int SeedLength = 20;

    private const string EnvelopedDataOid = "1.2.840.113549.1.7.3";
    private const string DataOid = "1.2.840.113549.1.7.1";
    private const string RsaEncryptionOid = "1.2.840.113549.1.1.1";
    private const string Aes256CbcOid = "2.16.840.1.101.3.4.1.42";

    /// <summary>
    /// Used both when writing and when reading the [0] wrapper around EnvelopedData, so the reader
    /// accepts exactly what the writer produces.
    /// </summary>
    private static readonly Asn1Tag Explicit0 = new(TagClass.ContextSpecific, 0, true);
    private static readonly Asn1Tag Implicit0Constructed = new(TagClass.ContextSpecific, 0, true);
    /// <summary>
    /// Tag of the encrypted content: a primitive [0] octet string, written and read with this same
    /// tag.
    /// </summary>
    private static readonly Asn1Tag Implicit0Primitive = new(TagClass.ContextSpecific, 0, false);

    internal static byte[] CreateSeed() => RandomNumberGenerator.GetBytes(SeedLength);

    internal static byte[] BuildRecipientBlob(X509Certificate2 recipient, ReadOnlySpan<byte> seed, int permission)
    {
        ArgumentNullException.ThrowIfNull(recipient);
        if (seed.Length != SeedLength)
            throw new ArgumentException($"Der Saatwert muss {SeedLength} Byte lang sein.", nameof(seed));

        // The envelope content is the seed followed by the permission value in big-endian order;
        // permission -4 (0xFFFFFFFC), for example, gives bytes FF FF FF FC at offsets 20 to 23.
        byte[] extended = new byte[SeedLength + 4];
        seed.CopyTo(extended);
        extended[SeedLength] = (byte)(permission >> 24);
        extended[21] = (byte)(permission >> 16);
        extended[22] = (byte)(permission >> 8);
        extended[23] = (byte)permission;

        // This 32-byte key encrypts only this one envelope's content; it is not the document key,
        // which ComputeFileKey derives later.
        byte[] fileKey = RandomNumberGenerator.GetBytes(32);
        byte[] aesIv = RandomNumberGenerator.GetBytes(16);
        // With PKCS7 padding the 24 input bytes become 32 bytes of ciphertext.
        byte[] encryptedSeed = AesCbc(fileKey, aesIv, extended, encrypt: true);

        using RSA rsa = recipient.GetRSAPublicKey()
            ?? throw new NotSupportedException("Nur RSA-Empfaenger-Zertifikate werden unterstuetzt.");
        // FindContentEncryptionKey reverses this with the private key and the same PKCS#1 v1.5
        // padding.
        byte[] wrappedKey = rsa.Encrypt(fileKey, RSAEncryptionPadding.Pkcs1);
        // Read as unsigned big-endian, so a serial whose first byte has the top bit set, such as
        // 0x80, becomes 128 rather than -128; TryRecoverSeed builds its comparison value the same
        // way.
        var serial = new BigInteger(recipient.SerialNumberBytes.Span, isUnsigned: true, isBigEndian: true);

        // The structure is ContentInfo { type, [0] { version 0, one KeyTransRecipientInfo named by
        // issuer and serial, encryptedContentInfo with the IV as algorithm parameter and the
        // ciphertext as [0] } }. Every Push needs a matching Pop in reverse order, or Encode
        // throws.
        var inner = new AsnWriter(AsnEncodingRules.DER);
        inner.PushSequence();
        inner.WriteObjectIdentifier(EnvelopedDataOid);
        inner.PushSequence(Explicit0); // EnvelopedData
        inner.PushSequence(); // EnvelopedData-Sequenz
        inner.WriteInteger(0);
        inner.PushSetOf(); // RecipientInfos
        inner.PushSequence(); // KeyTransRecipientInfo
        inner.WriteInteger(0);
        inner.PushSequence(); // rid = IssuerAndSerialNumber
        // The issuer Name goes in as its raw DER bytes, which the reader compares byte for byte
        // with the certificate's own.
        inner.WriteEncodedValue(recipient.IssuerName.RawData);
        inner.WriteInteger(serial);
        inner.PopSequence();
        inner.PushSequence(); // keyEncryptionAlgorithm = rsaEncryption
        inner.WriteObjectIdentifier(RsaEncryptionOid);
        inner.WriteNull();
        inner.PopSequence();
        inner.WriteOctetString(wrappedKey);
        inner.PopSequence(); // KeyTransRecipientInfo
        inner.PopSetOf(); // RecipientInfos
        inner.PushSequence(); // encryptedContentInfo
        inner.WriteObjectIdentifier(DataOid);
        inner.PushSequence(); // contentEncryptionAlgorithm = aes256-CBC
        inner.WriteObjectIdentifier(Aes256CbcOid);
        inner.WriteOctetString(aesIv);
        inner.PopSequence();
        inner.WriteOctetString(encryptedSeed, Implicit0Primitive); // [0] verschluesselter Saatwert
        inner.PopSequence(); // encryptedContentInfo
        inner.PopSequence(); // EnvelopedData-Sequenz
        inner.PopSequence(Explicit0); // [0] EnvelopedData
        inner.PopSequence();
        return inner.Encode();
    }

    /// <summary>
    /// Returns the seed from the first blob that has an entry for this certificate and decrypts to
    /// at least 20 bytes, dropping the permission bytes after it. Returns null when the certificate
    /// has no RSA private key or no blob qualifies.
    /// </summary>
    internal static byte[]? TryRecoverSeed(IReadOnlyList<byte[]> recipientBlobs, X509Certificate2 recipient)
    {
        ArgumentNullException.ThrowIfNull(recipientBlobs);
        ArgumentNullException.ThrowIfNull(recipient);

        using RSA? rsa = recipient.GetRSAPrivateKey();
        if (rsa is null)
        {
            return null;
        }

        byte[] myIssuer = recipient.IssuerName.RawData;
        var mySerial = new BigInteger(recipient.SerialNumberBytes.Span, isUnsigned: true, isBigEndian: true);

        // A blob that fails to parse or decrypt with the listed exception types is skipped,
        // because the list can hold entries for other recipients; exceptions of any other type
        // still propagate.
        foreach (byte[] blob in recipientBlobs)
        {
            try
            {
                if (!TryDecryptEnvelope(blob, rsa, myIssuer, mySerial, out byte[] content))
                {
                    continue;
                }

                // Content shorter than a seed is ignored and the next blob is tried.
                if (content.Length >= SeedLength)
                {
                    return content[..SeedLength];
                }
            }
            catch (Exception ex) when (ex is AsnContentException or CryptographicException or ArgumentException
                or InvalidOperationException or OverflowException)
            {
                // Dieser Empfaengereintrag ist fuer dieses Zertifikat oder diesen Schluessel nicht verwertbar
                // (Header-Verschluesselungen koennen Unbekanntes enthalten); den naechsten versuchen.
            }
        }

        return null;
    }

    /// <summary>
    /// Hashes with SHA-256 the first 20 seed bytes, then every blob in list order, then four 0xFF
    /// bytes if metadata stays unencrypted; the digest is the 32-byte document key. A seed shorter
    /// than 20 bytes makes the slice throw. Changing any blob, the blob order or the metadata flag
    /// gives a different key.
    /// </summary>
    internal static byte[] ComputeFileKey(ReadOnlySpan<byte> seed, IReadOnlyList<byte[]> recipientBlobs, bool encryptMetadata)
    {
        ArgumentNullException.ThrowIfNull(recipientBlobs);
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(seed[..SeedLength]);
        foreach (byte[] blob in recipientBlobs)
        {
            hash.AppendData(blob);
        }

        if (!encryptMetadata)
        {
            hash.AppendData(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
        }

        return hash.GetHashAndReset()[..32];
    }

    /// <summary>
    /// Returns false when the blob is not enveloped data or names no matching recipient; malformed
    /// input throws instead, and TryRecoverSeed catches it.
    /// </summary>
    private static bool TryDecryptEnvelope(
        byte[] blob, RSA rsaPrivate, byte[] myIssuer, BigInteger mySerial, out byte[] content)
    {
        content = Array.Empty<byte>();

        // BER is accepted on reading, so DER output from BuildRecipientBlob parses as well as
        // looser encodings.
        var outer = new AsnReader(blob, AsnEncodingRules.BER);
        AsnReader cms = outer.ReadSequence();
        if (cms.ReadObjectIdentifier() != EnvelopedDataOid)
        {
            return false;
        }

        AsnReader envelopedData = cms.ReadSequence(Explicit0).ReadSequence();
        envelopedData.ReadInteger(); // version
        // The optional originatorInfo comes before recipientInfos and must be consumed before the
        // set can be read.
        if (envelopedData.HasData && envelopedData.PeekTag() == Implicit0Constructed)
        {
            envelopedData.ReadEncodedValue(); // [0] originatorInfo, nicht benoetigt
        }

        byte[]? contentKey = FindContentEncryptionKey(envelopedData.ReadSetOf(), rsaPrivate, myIssuer, mySerial);
        if (contentKey is null)
        {
            return false;
        }

        AsnReader encryptedContentInfo = envelopedData.ReadSequence();
        // The content type and algorithm identifier are not checked. The IV is read as the
        // algorithm's octet-string parameter, as BuildRecipientBlob writes it, and the AES key
        // size follows from the unwrapped key's length.
        encryptedContentInfo.ReadObjectIdentifier(); // contentType
        AsnReader algorithm = encryptedContentInfo.ReadSequence();
        algorithm.ReadObjectIdentifier(); // contentEncryptionAlgorithm
        byte[] iv = algorithm.ReadOctetString();
        byte[] encryptedContent = encryptedContentInfo.ReadOctetString(Implicit0Primitive);

        content = AesCbc(contentKey, iv, encryptedContent, encrypt: false);
        return true;
    }

    /// <summary>
    /// Walks the RecipientInfos set and unwraps the key of the first key-transport entry whose
    /// issuer bytes and serial both match; returns null when none match. A failing RSA decrypt
    /// throws, which ends the search in this blob.
    /// </summary>
    private static byte[]? FindContentEncryptionKey(AsnReader recipientInfos, RSA rsaPrivate, byte[] myIssuer, BigInteger mySerial)
    {
        while (recipientInfos.HasData)
        {
            // Entries that are not a SEQUENCE are other recipient kinds with context tags, which
            // cannot be unwrapped with an RSA private key here.
            if (recipientInfos.PeekTag() != Asn1Tag.Sequence)
            {
                recipientInfos.ReadEncodedValue(); // [1]/[2] anderer Empfaengertyp, uebergehen
                continue;
            }

            AsnReader info = recipientInfos.ReadSequence();
            info.ReadInteger(); // version
            // Only IssuerAndSerialNumber can be compared; skipping the rest of the entry is safe
            // because info is a separate reader.
            if (info.PeekTag() != Asn1Tag.Sequence)
            {
                continue; // Empfaenger anhand des Schluesselkennbezeichners
            }

            AsnReader rid = info.ReadSequence();
            ReadOnlyMemory<byte> issuer = rid.ReadEncodedValue();
            BigInteger serial = rid.ReadInteger();
            // The algorithm parameters are optional, so they are skipped only when present; the
            // wrapped key comes next.
            AsnReader algorithm = info.ReadSequence();
            algorithm.ReadObjectIdentifier();
            if (algorithm.HasData)
            {
                algorithm.ReadEncodedValue();
            }

            byte[] wrapped = info.ReadOctetString();
            if (serial != mySerial || !issuer.Span.SequenceEqual(myIssuer))
            {
                continue;
            }

            return rsaPrivate.Decrypt(wrapped, RSAEncryptionPadding.Pkcs1);
        }

        return null;
    }

    private static byte[] AesCbc(byte[] key, ReadOnlySpan<byte> iv, ReadOnlySpan<byte> data, bool encrypt)
    {
        if (OperatingSystem.IsBrowser())
        {
            throw new PlatformNotSupportedException(
                "AES ist im Browser nicht verfuegbar (die BCL hat es dort nicht); AES-verschluesselte PDFs lassen sich dort nicht oeffnen oder schreiben.");
        }

        using Aes aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv.ToArray();
        aes.Mode = CipherMode.CBC;
        // PKCS7 adds 1 to 16 bytes up to the next 16-byte block on encryption and strips them on
        // decryption; the IV must be 16 bytes.
        aes.Padding = PaddingMode.PKCS7;
        using ICryptoTransform transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor();
        byte[] buffer = data.ToArray();
        return transform.TransformFinalBlock(buffer, 0, buffer.Length);
    }
}
