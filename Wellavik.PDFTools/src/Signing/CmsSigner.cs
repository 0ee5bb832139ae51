using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Wellavik.PDFTools.Signing;

/// <summary>
/// Erzeugt CMS-SignedData (RFC 5652) für die getrennte (detached) Signatur
/// nach PDF-PAdES (ETSI EN 319 142).
/// </summary>
internal static class CmsSigner
{
    /// <summary>
    /// Baut einen PKCS#7-Blob: getrennte CMS-SignedData über den gegebenen Inhaltsdigest. Mit <paramref name="ed25519Seed"/>
    /// wird die Signatur mit Ed25519 nach RFC 8419 erzeugt, sonst mit RSA oder ECDSA.
    /// </summary>
    /// <param name="contentDigest">Der Digest des Inhalts.</param>
    /// <param name="signerWithPrivateKey">Das Signaturzertifikat mit privatem Schlüssel.</param>
    /// <param name="chain">Weitere Zertifikate der Kette (ohne das Signer-Zertifikat selbst).</param>
    /// <param name="signingTime">Der Signierzeitpunkt.</param>
    /// <param name="timestamp">Die Optionen des Zeitstempeldienstes; <see langword="null"/> ohne Zeitstempel.</param>
    /// <param name="ed25519Seed">Die 32 Bytes des privaten Ed25519-Schlüssels; leer bei RSA- oder ECDSA-Signaturen.</param>
    /// <param name="useRsaPss">Bei einem RSA-Schlüssel mit RSASSA-PSS statt mit PKCS#1 v1.5 signieren.</param>
    /// <returns>Die DER-Bytes der CMS-ContentInfo für den Eintrag <c>Contents</c>.</returns>
    /// <exception cref="CryptographicException">Wenn das Signieren fehlschlägt.</exception>
    /// <exception cref="NotSupportedException">Wenn das Zertifikat weder einen RSA- noch einen ECDSA-Schlüssel hat.</exception>
    /// <exception cref="ArgumentNullException">Wenn <paramref name="signerWithPrivateKey"/> null ist.</exception>
    internal static byte[] BuildDetachedSignature(ReadOnlySpan<byte> contentDigest,
        X509Certificate2 signerWithPrivateKey, IReadOnlyList<X509Certificate2>? chain,
        DateTimeOffset signingTime, TimestampOptions? timestamp = null,
        ReadOnlySpan<byte> ed25519Seed = default, bool useRsaPss = false)
    {
        ArgumentNullException.ThrowIfNull(signerWithPrivateKey);

        // Copied once so the same digest goes into both attribute blocks below.
        byte[] digest = contentDigest.ToArray();

        // Any non-empty seed selects Ed25519, and the certificate's own private key is then not
        // used for signing.
        bool useEd25519 = !ed25519Seed.IsEmpty;

        /* Digestverfahren: SHA-512 bei Ed25519 (RFC 8419), sonst SHA-256. */
        string digestAlgorithmOid = useEd25519 ? "2.16.840.1.101.3.4.2.3" : "2.16.840.1.101.3.4.2.1";

        /* Signiert wird die Attributmenge mit dem Etikett SET OF (RFC 5652 § 5.4). */
        byte[] signedAttrsForSigning = EncodeSignedAttributes(digest, signingTime, new Asn1Tag(UniversalTagNumber.Set));

        // The signature covers the SET OF encoding, while the SignerInfo carries the same content
        // under [0]. Both blocks must come from the same digest and time, or the signature will
        // not match.
        byte[] signature;
        string signatureAlgorithmOid;
        if (!useEd25519)
        {
            (byte[] sig, string oid) = SignByKeyType(signerWithPrivateKey, signedAttrsForSigning, useRsaPss);
            signature = sig;
            signatureAlgorithmOid = oid;
        }
        else
        {
            /* Ed25519 signiert die Nachricht selbst, ohne Vorab-Digest (RFC 8419). */
            signatureAlgorithmOid = "1.3.101.112";
            signature = Ed25519.Sign(ed25519Seed, signedAttrsForSigning);
        }

        /* In der SignerInfo stehen die Attribute mit dem Etikett [0] IMPLICIT. */
        byte[] signedAttrsImplicit = EncodeSignedAttributes(digest, signingTime,
            new Asn1Tag(TagClass.ContextSpecific, 0));

        AsnWriter writer = new(AsnEncodingRules.DER);
        // The timestamp is requested over the finished signature value, so it can only be fetched
        // after signing.
        byte[]? unsignedAttrs = timestamp is null ? null
            : Timestamping.EncodeUnsignedAttributes(
                Timestamping.RequestToken(signature, timestamp));
        WriteContentInfo(writer, signerWithPrivateKey, chain, signedAttrsImplicit, signature, signatureAlgorithmOid, digestAlgorithmOid, unsignedAttrs);
        return writer.Encode();
    }

    /// <summary>Signiert den DER-kodierten Attributblock mit dem passenden Schlüsselverfahren; RSA-PSS nur mit RSA-Schlüsseln.</summary>
    private static (byte[] Signature, string AlgorithmOid) SignByKeyType(X509Certificate2 signer, byte[] signedAttrsForSigning, bool useRsaPss)
    {
        // An RSA key takes precedence; useRsaPss has no effect on an ECDSA key.
        using (RSA? rsa = signer.GetRSAPrivateKey())
        {
            if (rsa is not null)
            {
                // PSS uses SHA-256 with a salt as long as the hash, 32 bytes, which is what
                // WriteRsaPssParameters declares. The PKCS#1 v1.5 signature is labelled with
                // rsaEncryption, which gets NULL parameters.
                return useRsaPss
                    ? (rsa.SignData(signedAttrsForSigning, HashAlgorithmName.SHA256,
                        RSASignaturePadding.Pss),
                       "1.2.840.113549.1.1.10")
                    : (rsa.SignData(signedAttrsForSigning, HashAlgorithmName.SHA256,
                        RSASignaturePadding.Pkcs1),
                       "1.2.840.113549.1.1.1");
            }
        }

        // A certificate with neither an RSA nor an ECDSA private key cannot sign here.
        ECDsa ecdsa = signer.GetECDsaPrivateKey()
            ?? throw new NotSupportedException(
                "Nur RSA- und ECDSA-Signaturen werden unterstuetzt; das Zertifikat hat weder "
                + "einen privaten RSA- noch einen privaten ECDSA-Schluessel.");
        try
        {
            // ECDSA always uses SHA-256 here, whatever the curve, and emits the DER SEQUENCE form
            // of r and s.
            return (ecdsa.SignData(signedAttrsForSigning, HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence), "1.2.840.10045.4.3.2");
        }
        finally
        {
            ecdsa?.Dispose();
        }
    }

    /// <summary>Kodiert die signierten Attribute contentType, signingTime und messageDigest unter dem Etikett <paramref name="outerTag"/>.</summary>
    /// <param name="digest">Der Inhaltsdigest für das Attribut messageDigest.</param>
    /// <param name="signingTime">Der Signierzeitpunkt für das Attribut signingTime.</param>
    /// <param name="outerTag">Das äußere Etikett: <c>UniversalTagNumber.Set</c> zum Signieren oder
    /// das kontextspezifische <c>[0]</c> für die SignerInfo.</param>
    /// <returns>Die DER-Bytes des Attributblocks.</returns>
    private static byte[] EncodeSignedAttributes(byte[] digest, DateTimeOffset signingTime, Asn1Tag outerTag)
    {
        AsnWriter writer = new(AsnEncodingRules.DER);
        // Under DER the writer sorts the elements of a SET OF by their encoding, so the output
        // order need not follow the order written below. Both blocks sort the same way.
        writer.PushSetOf(outerTag);

        writer.PushSequence();
        writer.WriteObjectIdentifier("1.2.840.113549.1.9.3");
        writer.PushSetOf();
        writer.WriteObjectIdentifier("1.2.840.113549.1.7.1");
        writer.PopSetOf();
        writer.PopSequence();

        writer.PushSequence();
        writer.WriteObjectIdentifier("1.2.840.113549.1.9.5");
        writer.PushSetOf();
        // UTCTime holds a two-digit year. With the default range of 1950 to 2049, a time outside
        // that range throws.
        writer.WriteUtcTime(signingTime);
        writer.PopSetOf();
        writer.PopSequence();

        writer.PushSequence();
        writer.WriteObjectIdentifier("1.2.840.113549.1.9.4");
        writer.PushSetOf();
        // The digest must come from the algorithm named in digestAlgorithms: 64 bytes of SHA-512
        // for Ed25519, 32 bytes of SHA-256 otherwise. Its length is not checked here.
        writer.WriteOctetString(digest);
        writer.PopSetOf();
        writer.PopSequence();

        writer.PopSetOf(outerTag);
        return writer.Encode();
    }
    /// <summary>Schreibt das CMS-ContentInfo (ASN.1) für eine getrennte SignedData-Struktur.</summary>
    /// <param name="writer">Der DER-Schreiber am Ziel der ContentInfo.</param>
    /// <param name="signer">Das Signer-Zertifikat (selbst auch in certificates eingebunden).</param>
    /// <param name="chain">Weitere Zertifikate der Kette.</param>
    /// <param name="signedAttrsImplicit">Die DER-Bytes der signedAttrs mit dem Etikett [0] IMPLICIT.</param>
    /// <param name="signature">Der Signaturwert.</param>
    /// <param name="signatureAlgorithmOid">Der OID für signatureAlgorithm.</param>
    /// <param name="digestAlgorithmOid">Der OID des Digestverfahrens.</param>
    /// <param name="unsignedAttrs">Die optionalen DER-Bytes der unsignedAttrs.</param>
    private static void WriteContentInfo(AsnWriter writer, X509Certificate2 signer,
        IReadOnlyList<X509Certificate2>? chain, byte[] signedAttrsImplicit, byte[] signature,
        string signatureAlgorithmOid, string digestAlgorithmOid, byte[]? unsignedAttrs)
    {
        writer.PushSequence();
        writer.WriteObjectIdentifier("1.2.840.113549.1.7.2");
        // The content field is [0] EXPLICIT and wraps the whole SignedData.
        writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0));
        WriteSignedData(writer, signer, chain, signedAttrsImplicit, signature,
            signatureAlgorithmOid, digestAlgorithmOid, unsignedAttrs);

        writer.PopSequence(new Asn1Tag(TagClass.ContextSpecific, 0));
        writer.PopSequence();
    }

    private static void WriteSignedData(AsnWriter writer, X509Certificate2 signer,
        IReadOnlyList<X509Certificate2>? chain, byte[] signedAttrsImplicit, byte[] signature,
        string signatureAlgorithmOid, string digestAlgorithmOid, byte[]? unsignedAttrs)
    {
        writer.PushSequence();
        // Version 1 fits id-data content and a signer identified by issuer and serial number.
        writer.WriteInteger(1);
        writer.PushSetOf();
        WriteDigestAlgorithmIdentifier(writer, digestAlgorithmOid);
        writer.PopSetOf();

        /* encapContentInfo ohne eContent (getrennte Signatur). */
        writer.PushSequence();
        // The eContentType is id-data with no eContent, because the signed bytes are hashed
        // outside this structure.
        writer.WriteObjectIdentifier("1.2.840.113549.1.7.1");
        writer.PopSequence();

        /* certificates [0] IMPLICIT: das Signer-Zertifikat und die weiteren Zertifikate der Kette. */
        Asn1Tag tag = new(TagClass.ContextSpecific, 0);
        writer.PushSetOf(tag);
        // The signer certificate is always included, so a chain that also contains it would add a
        // duplicate. DER sorting does not keep this order.
        writer.WriteEncodedValue(signer.RawData);
        if (chain is not null)
        {
            foreach (X509Certificate2 certificate in chain)
            {
                writer.WriteEncodedValue(certificate.RawData);
            }
        }

        writer.PopSetOf(tag);

        writer.PushSetOf();
        WriteSignerInfo(writer, signer, signedAttrsImplicit, signature,
            signatureAlgorithmOid, digestAlgorithmOid, unsignedAttrs);

        writer.PopSetOf();
        writer.PopSequence();
    }

    private static void WriteSignerInfo(AsnWriter writer, X509Certificate2 signer,
        byte[] signedAttrsImplicit, byte[] signature, string signatureAlgorithmOid,
        string digestAlgorithmOid, byte[]? unsignedAttrs)
    {
        writer.PushSequence();
        // SignerInfo version 1 goes with the issuerAndSerialNumber identifier written next.
        writer.WriteInteger(1);
        writer.PushSequence();
        writer.WriteEncodedValue(signer.IssuerName.RawData);
        // The serial is read as unsigned big-endian, so a set top bit stays positive. For example,
        // serial byte 0x80 becomes 128 and is encoded as 02 02 00 80.
        writer.WriteInteger(new System.Numerics.BigInteger(signer.SerialNumberBytes.Span, isUnsigned: true, isBigEndian: true));
        writer.PopSequence();

        WriteDigestAlgorithmIdentifier(writer, digestAlgorithmOid);
        // This block already carries the [0] tag and is written as is.
        writer.WriteEncodedValue(signedAttrsImplicit);
        WriteSignatureAlgorithm(writer, signatureAlgorithmOid);
        writer.WriteOctetString(signature);

        if (unsignedAttrs is not null)
        {
            // Written verbatim after the signature, so these bytes must already carry the [1] tag
            // that SignerInfo expects in this place.
            writer.WriteEncodedValue(unsignedAttrs);
        }

        writer.PopSequence();
    }

    private static void WriteDigestAlgorithmIdentifier(AsnWriter writer, string digestAlgorithmOid)
    {
        writer.PushSequence();
        writer.WriteObjectIdentifier(digestAlgorithmOid);
        writer.PopSequence();
    }

    private static void WriteSignatureAlgorithm(AsnWriter writer, string signatureAlgorithmOid)
    {
        writer.PushSequence();
        writer.WriteObjectIdentifier(signatureAlgorithmOid);
        // Only rsaEncryption gets NULL parameters. ECDSA and Ed25519 OIDs get no parameters field.
        if (signatureAlgorithmOid == "1.2.840.113549.1.1.1")
        {
            writer.WriteNull();
        }
        else if (signatureAlgorithmOid == "1.2.840.113549.1.1.10")
        {
            WriteRsaPssParameters(writer);
        }

        writer.PopSequence();
    }

    /// <summary>RSASSA-PSS-params (RFC 8017 § A.2.3): SHA-256, MGF1 mit SHA-256 und 32 Bytes Salzlänge.</summary>
    private static void WriteRsaPssParameters(AsnWriter writer)
    {
        writer.PushSequence();

        // All three fields are written with explicit tags because SHA-256 differs from the SHA-1
        // defaults of RSASSA-PSS-params.
        Asn1Tag context0 = new(TagClass.ContextSpecific, 0, isConstructed: true);
        writer.PushSequence(context0);
        WriteSha256WithNull(writer);
        writer.PopSequence(context0);

        Asn1Tag context1 = new(TagClass.ContextSpecific, 1, isConstructed: true);
        writer.PushSequence(context1);
        writer.PushSequence();
        writer.WriteObjectIdentifier("1.2.840.113549.1.1.8");
        WriteSha256WithNull(writer);

        writer.PopSequence();

        writer.PopSequence(context1);

        Asn1Tag context2 = new(TagClass.ContextSpecific, 2, isConstructed: true);
        writer.PushSequence(context2);
        // 32 equals the SHA-256 output length, matching the salt length that
        // RSASignaturePadding.Pss uses when signing.
        writer.WriteInteger(32);
        writer.PopSequence(context2);

        /* trailerField entfällt: der DEFAULT-Wert trailerFieldBC wird nach DER nicht geschrieben. */
        writer.PopSequence();
    }

    private static void WriteSha256WithNull(AsnWriter writer)
    {
        writer.PushSequence();
        writer.WriteObjectIdentifier("2.16.840.1.101.3.4.2.1");
        writer.WriteNull();
        writer.PopSequence();
    }
}
