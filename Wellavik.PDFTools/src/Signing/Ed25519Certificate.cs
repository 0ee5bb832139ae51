using System.Formats.Asn1;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Wellavik.PDFTools.Signing;

/// <summary>
/// Bastelt ein minimales, selbstsigniertes X.509-v3-Zertifikat fuer den Ed25519-Schluessel.
/// <para/>
/// Der Zertifikat-Rumpf wird von Hand via <see cref="AsnWriter"/> geschrieben
/// und die Signatur laeuft ueber <see cref="Ed25519.Sign(ReadOnlySpan{byte}, ReadOnlySpan{byte})"/>. Das so entstandene
/// DER-Zertifikat nimmt <c>X509CertificateLoader.LoadCertificate</c> wie ein volles Zertifikat entgegen.
/// </summary>
/// <remarks>
/// RFC 8410 (Algorithmus-Kennung id-Ed25519), RFC 5280 (Certificate, Name, Validity, SubjectPublicKeyInfo).
/// Geschrieben wird nur das Minimum: Versionsfeld v3, Serialnummer (16 Zufallsbytes oder explizit uebergeben),
/// Signaturalgorithmus-Kennung, Public Key als Bit-String. Subjekt- und Ausstellerfeld sind identisch (CN=commonName).
/// </remarks>
public static class Ed25519Certificate
{
    private const string CommonNameOid = "2.5.4.3";

    /// <summary>
    /// Baut aus einem Ed25519-Seed (32 Byte) ein DER-kodiertes X.509-v3-Zertifikat (als <c>byte[]</c>).
    /// </summary>
    /// <param name="privateKey">genau 32 Byte Ed25519-Seed</param>
    /// <param name="commonName">CN des Zertifikat-Subjekts (darf nicht leer sein)</param>
    /// <param name="notBefore">Beginn des Gueltigkeitszeitraums</param>
    /// <param name="notAfter">Ende des Gueltigkeitszeitraums</param>
    /// <param name="serialNumber">Optionale Serialnummer; leer erzeugt 16 Zufallsbytes via <see cref="RandomNumberGenerator.GetBytes(int)"/>.</param>
    public static byte[] CreateSelfSigned(ReadOnlySpan<byte> privateKey, string commonName, DateTimeOffset notBefore,
        DateTimeOffset notAfter, ReadOnlySpan<byte> serialNumber = default)
    {
        // Checked here so the seed length is reported before any key work starts.
        if (privateKey.Length != 32)
        {
            throw new ArgumentException($"Der Ed25519-Seed muss 32 Bytes lang sein.", nameof(privateKey));
        }
        if (string.IsNullOrWhiteSpace(commonName))
        {
            throw new ArgumentException("Der Common Name darf nicht leer sein.", nameof(commonName));
        }

        var publicKey = Ed25519.GetPublicKey(privateKey);
        // The serial is read as unsigned big-endian, so a leading 0x80 byte does not turn it
        // negative. For example, 16 such bytes are written as a 17-byte INTEGER.
        var serialBytes = serialNumber.IsEmpty ? RandomNumberGenerator.GetBytes(16) : serialNumber.ToArray();
        var serial = new BigInteger(serialBytes, isUnsigned: true, isBigEndian: true);
        // A zero serial is replaced by 1 so the serial stays positive.
        if (serial.IsZero)
        {
            serial = BigInteger.One;
        }

        // The signature covers exactly these TBS bytes, and WriteEncodedValue embeds them
        // unchanged.
        var tbs = BuildTbsCertificate(publicKey, commonName, notBefore, notAfter, serial);
        var signature = Ed25519.Sign(privateKey, tbs);

        var encodedWriter = new AsnWriter(AsnEncodingRules.DER);
        encodedWriter.PushSequence();
        encodedWriter.WriteEncodedValue(tbs);
        // This must match the identifier inside the TBS, which is why both use the same helper.
        WriteEd25519AlgorithmIdentifier(encodedWriter);
        // Written with zero unused bits, as 64 bytes.
        encodedWriter.WriteBitString(signature);
        encodedWriter.PopSequence();
        return encodedWriter.Encode();
    }

    /// <summary>
    /// Convenienz: Baut das Zertifikat und laedt es mit <see cref="X509CertificateLoader.LoadCertificate(ReadOnlySpan{byte})"/>
    /// (kein Cert-Store noetig).
    /// </summary>
    public static X509Certificate2 CreateSelfSignedCertificate(ReadOnlySpan<byte> privateKey, string commonName,
        DateTimeOffset notBefore, DateTimeOffset notAfter)
        => X509CertificateLoader.LoadCertificate(CreateSelfSigned(privateKey, commonName, notBefore, notAfter));

    /// <summary>
    /// Extrahiert den in einem DER-Zertifikat eingebetteten 32 Byte langen Ed25519-Public-Key.
    /// </summary>
    public static bool TryGetPublicKey(X509Certificate2 certificate, out byte[] publicKey)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        return TryGetPublicKey(certificate.RawData, out publicKey);
    }

    internal static bool TryGetPublicKey(ReadOnlySpan<byte> certificateDer, out byte[] publicKey)
    {
        publicKey = Array.Empty<byte>();
        try
        {
            // Copied because AsnReader keeps a ReadOnlyMemory, and a span cannot be stored.
            var certificate = new AsnReader(certificateDer.ToArray(), AsnEncodingRules.DER).ReadSequence();
            var tbsCertificate = certificate.ReadSequence();
            // The [0] version field is optional and is skipped only when it is present.
            if (tbsCertificate.HasData && tbsCertificate.PeekTag() == ExplicitContext0)
            {
                tbsCertificate.ReadEncodedValue();
            }
            tbsCertificate.ReadInteger();                  // serialNumber
            tbsCertificate.ReadSequence();                 // signature algorithm
            // Issuer and subject are skipped as raw values without being parsed.
            tbsCertificate.ReadEncodedValue();             // issuer
            tbsCertificate.ReadSequence();                 // validity
            tbsCertificate.ReadEncodedValue();             // subject
            var subjectPublicKeyInfo = tbsCertificate.ReadSequence();
            // Only the algorithm OID is compared. Any other key type returns false, even when it
            // parses.
            if (subjectPublicKeyInfo.ReadSequence().ReadObjectIdentifier() != "1.3.101.112")
            {
                return false;
            }
            var key = subjectPublicKeyInfo.ReadBitString(out var unusedBits);
            // Accepts only a whole-byte key of exactly 32 bytes.
            if (unusedBits != 0 || key.Length != 32)
            {
                return false;
            }
            publicKey = key;
            return true;
        }
        catch (Exception ex) when (ex is not (OutOfMemoryException or StackOverflowException))
        {
            return false;
        }
    }

    private static byte[] BuildTbsCertificate(byte[] publicKey, string commonName, DateTimeOffset notBefore,
        DateTimeOffset notAfter, BigInteger serial)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        writer.PushSequence();                                  // TBSCertificate

        // version v3, [0] EXPLICIT INTEGER 2
        writer.PushSequence(ExplicitContext0);
        writer.WriteInteger(2);
        writer.PopSequence(ExplicitContext0);

        writer.WriteInteger(serial);
        // The same identifier is written again in the outer certificate and in the key info.
        WriteEd25519AlgorithmIdentifier(writer);                // signature

        WriteName(writer, commonName);                          // issuer

        writer.PushSequence();                                  // validity
        WriteTime(writer, notBefore);
        WriteTime(writer, notAfter);
        writer.PopSequence();

        WriteName(writer, commonName);                          // subject

        writer.PushSequence();                                  // subjectPublicKeyInfo
        WriteEd25519AlgorithmIdentifier(writer);
        writer.WriteBitString(publicKey);
        writer.PopSequence();

        writer.PopSequence();                                   // /TBSCertificate
        return writer.Encode();
    }

    private static void WriteEd25519AlgorithmIdentifier(AsnWriter writer) // einordnung (algorithmus id)
    {
        // The sequence holds the OID only, with no parameters.
        writer.PushSequence();
        writer.WriteObjectIdentifier("1.3.101.112");
        writer.PopSequence();
        // parameter fehlt absichtlich (EdDSA)
    }

    // rdn: ein einziges cn-element
    private static void WriteName(AsnWriter writer, string commonName)
    {
        writer.PushSequence();                    // RDNSequence
        writer.PushSetOf();                       // RelativeDistinguishedName (SET OF)
        writer.PushSequence();                    // AttributeTypeAndValue
        writer.WriteObjectIdentifier(CommonNameOid);
        // The name is written as UTF8String. Any string that is not empty or whitespace is
        // accepted.
        writer.WriteCharacterString(UniversalTagNumber.UTF8String, commonName);
        writer.PopSequence();
        writer.PopSetOf();
        writer.PopSequence();
    }

    // validity: 1950-2049 utctime, sonst generalizedtime (per rfc 5280)
    private static void WriteTime(AsnWriter writer, DateTimeOffset time)
    {
        var utc = time.ToUniversalTime();
        // The year is checked after conversion to UTC. For example, 2049-12-31T23:30-01:00 falls
        // in 2050 and so becomes GeneralizedTime.
        if (utc.Year is >= 1950 and <= 2049)
        {
            writer.WriteUtcTime(utc);
        }
        else
        {
            writer.WriteGeneralizedTime(utc, omitFractionalSeconds: true);
        }
    }

    // [0] EXPLICIT FÜR DAS VERSION-FELD.
    private static readonly Asn1Tag ExplicitContext0 = new(TagClass.ContextSpecific, 0, isConstructed: true);
}
