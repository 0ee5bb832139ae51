/*
 * Finds the document timestamps in a PDF's form field tree and checks each one against the raw
 * file bytes. Verify wraps VerifyCore so that any parse failure yields an empty list. VerifyCore
 * walks the fields recursively, carrying the dotted field name and the inherited field type, and
 * passes each Sig field whose value has Type DocTimeStamp to BuildInfo. BuildInfo checks the
 * ByteRange layout, parses and verifies the CMS token in Contents, then hashes the covered bytes
 * and compares them with the token's message imprint. A timestamp is reported valid only when the
 * token signature, the imprint match and whole-file coverage all hold.
 */
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AlnoTo.Pdf;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;

namespace Wellavik.PDFTools.Signing;

public static class TimestampVerifier
{
    /// <summary>
    /// Field nodes nested deeper than this are ignored, which bounds the recursion in Collect.
    /// </summary>
    private const int MaxFieldDepth = 50;

    /// <summary>
    /// Never throws for bad input: every exception except out-of-memory and stack overflow becomes
    /// an empty list, so a malformed file looks the same as a file with no timestamps.
    /// </summary>
    public static IReadOnlyList<DocumentTimestampInfo> Verify(ReadOnlyMemory<byte> pdf)
    {
        try
        {
            return VerifyCore(pdf);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            return [];
        }
    }

    private static IReadOnlyList<DocumentTimestampInfo> VerifyCore(ReadOnlyMemory<byte> pdf)
    {
        PdfLoadResult loadResult = PdfDocument.Load(pdf);
        if (loadResult.Status != PdfLoadStatus.Success || loadResult.Document is not PdfDocument document)
        {
            return [];
        }

        ObjectResolver resolver = document.Resolver;
        // A missing AcroForm, or a Fields entry that is not an array, means there are no fields to
        // search.
        PdfDictionary? acroForm = resolver.Resolve<PdfDictionary>(document.Catalog["AcroForm"]);
        if (acroForm is null || resolver.Resolve(acroForm["Fields"]) is not PdfArray fields)
        {
            return [];
        }

        List<DocumentTimestampInfo> result = [];
        // Compares dictionaries by object identity, so a node reached a second time through Kids
        // is skipped rather than walked again.
        HashSet<PdfDictionary> visited = new(ReferenceEqualityComparer.Instance);
        foreach (PdfObject field in fields)
        {
            Collect(resolver.Resolve(field) as PdfDictionary, string.Empty, inheritedFt: null, depth: 0);
        }

        return result;

        void Collect(PdfDictionary? node, string parentName, string? inheritedFt, int depth)
        {
            if (node is null || depth > MaxFieldDepth || !visited.Add(node))
            {
                return;
            }

            string? shortName = resolver.Resolve(node["T"]) is PdfString t ? PdfText.DecodeString(t.Bytes) : null;
            // Builds the dotted name. Parent "form" with T "ts1" gives "form.ts1", and a top-level
            // node with T "ts1" gives "ts1". A node without T keeps its parent's name.
            string qualifiedName = shortName is null ? parentName : parentName.Length == 0 ? shortName : parentName + "." + shortName;
            // FT comes from the nearest node on the path that sets it, as the recursion passes ft
            // down as inheritedFt.
            string? ft = resolver.Resolve(node["FT"]) is PdfName ftName ? ftName.Value : inheritedFt;

            // Kids count as child fields only when at least one has a T entry. Otherwise this node
            // is treated as the terminal field and its own V is examined.
            if (resolver.Resolve(node["Kids"]) is PdfArray kids && HasChildFields(resolver, kids))
            {
                foreach (PdfObject kid in kids)
                {
                    Collect(resolver.Resolve(kid) as PdfDictionary, qualifiedName, ft, depth + 1);
                }

                return;
            }

            // Ordinary signature fields are skipped. Only a V dictionary with Type DocTimeStamp is
            // reported.
            if (ft == "Sig" && resolver.Resolve(node["V"]) is PdfDictionary value
                && resolver.Resolve(value["Type"]) is PdfName typeName
                && typeName.Value == "DocTimeStamp")
            {
                result.Add(BuildInfo(qualifiedName, value, pdf.Span));
            }
        }
    }

    /// <summary>
    /// Stops at the first kid that resolves to a dictionary with T. An empty Kids array returns
    /// false.
    /// </summary>
    private static bool HasChildFields(ObjectResolver resolver, PdfArray kids)
    {
        foreach (PdfObject kid in kids)
        {
            if (resolver.Resolve(kid) is PdfDictionary dictionary && dictionary.ContainsKey("T"))
            {
                return true;
            }
        }

        return false;
    }

    private static DocumentTimestampInfo BuildInfo(string fieldName, PdfDictionary sigDict, ReadOnlySpan<byte> file)
    {
        // Contents is read without the resolver, so it must be a direct string. Otherwise the
        // token is empty and VerifyToken returns Invalid.
        ReadOnlyMemory<byte> contents = sigDict["Contents"] is PdfString contentsString ? contentsString.Bytes : ReadOnlyMemory<byte>.Empty;
        long[]? byteRange = ReadByteRange(sigDict["ByteRange"]);
        bool rangeCoversWholeFile = byteRange is not null && CoversWholeDocument(byteRange, file);

        TokenResult token;
        // Token errors are caught here, so one malformed timestamp is reported invalid instead of
        // escaping to Verify and emptying the whole result.
        try
        {
            token = VerifyToken(contents.Span);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            token = TokenResult.Invalid;
        }

        // Needs an imprint algorithm that ParseTstInfo recognised (SHA-256, SHA-384 or SHA-512), a
        // well-formed ByteRange, and equal hashes.
        bool imprintMatches = byteRange is not null
            && token.ImprintHash is not null
            && token.ImprintAlgorithm is { } algorithm
            && TryHashByteRange(byteRange, file, algorithm, out byte[] covered)
            && covered.AsSpan().SequenceEqual(token.ImprintHash);

        bool validity = token.SignatureValid && imprintMatches && rangeCoversWholeFile;
        return new DocumentTimestampInfo(
            fieldName,
            token.TsaSubject,
            token.SignatureValid,
            imprintMatches,
            rangeCoversWholeFile,
            validity,
            token.GenTime,
            token.SerialNumber,
            token.PolicyOid);
    }

    /// <summary>
    /// Reads the CMS ContentInfo and SignedData structures (RFC 5652) positionally, then the RFC
    /// 3161 TSTInfo inside them.
    /// </summary>
    private static TokenResult VerifyToken(ReadOnlySpan<byte> tokenDer)
    {
        if (tokenDer.IsEmpty)
        {
            return TokenResult.Invalid;
        }

        Asn1Tag contextZero = new(TagClass.ContextSpecific, tagValue: 0, isConstructed: true);
        // The span is copied because AsnReader holds on to its input as memory.
        AsnReader contentInfo = new AsnReader(tokenDer.ToArray(), AsnEncodingRules.DER).ReadSequence();
        // The content type must be id-signedData.
        if (contentInfo.ReadObjectIdentifier() != "1.2.840.113549.1.7.2")
        {
            return TokenResult.Invalid;
        }

        // Unwraps the [0] EXPLICIT content. The SignedData version and the digestAlgorithms set
        // are read and discarded.
        AsnReader signedData = contentInfo.ReadSequence(contextZero).ReadSequence();
        signedData.ReadInteger();
        signedData.ReadSetOf();
        AsnReader encapContentInfo = signedData.ReadSequence();
        // The encapsulated content type must be id-ct-TSTInfo, and the content itself must be
        // present.
        if (encapContentInfo.ReadObjectIdentifier() != "1.2.840.113549.1.9.16.1.4" || !encapContentInfo.HasData)
        {
            return TokenResult.Invalid;
        }

        // The signed messageDigest attribute covers exactly these TSTInfo DER bytes.
        byte[] tstInfoBytes = encapContentInfo.ReadSequence(contextZero).ReadOctetString();
        // Certificates loaded from here on are disposed in the finally block, including on every
        // early return.
        List<X509Certificate2> certificates = [];
        try
        {
            // The embedded certificates are an optional [0] IMPLICIT set.
            if (signedData.HasData && signedData.PeekTag() == contextZero)
            {
                AsnReader certSet = signedData.ReadSetOf(contextZero);
                while (certSet.HasData)
                {
                    certificates.Add(X509CertificateLoader.LoadCertificate(certSet.ReadEncodedValue().Span));
                }
            }

            while (signedData.HasData && signedData.PeekTag().TagClass != TagClass.Universal)
            {
                // crls / an unexpected a0 set: consume and move on.
                signedData.ReadEncodedValue();
            }

            // Only the first SignerInfo is examined. The sid is read as IssuerAndSerialNumber, and
            // the issuer Name is kept as raw DER for a byte comparison.
            AsnReader signerInfos = signedData.ReadSetOf().ReadSequence();
            signerInfos.ReadInteger();
            AsnReader signerIdentifier = signerInfos.ReadSequence();
            byte[] issuerDer = signerIdentifier.ReadEncodedValue().ToArray();
            BigInteger serial = signerIdentifier.ReadInteger();
            string digestAlgorithmOid = signerInfos.ReadSequence().ReadObjectIdentifier();
            // Tokens without signed attributes are rejected. The signature is always checked over
            // the attribute set, never over the content directly.
            if (!signerInfos.HasData || signerInfos.PeekTag() != contextZero)
            {
                return TokenResult.Invalid;
            }

            byte[] signedAttrsSet = signerInfos.ReadEncodedValue().ToArray();
            signedAttrsSet[0] = 0x31; // [0] IMPLICIT SET re-tagged as the universal SET whose DER encoding is signed.
            string signatureAlgorithmOid = signerInfos.ReadSequence().ReadObjectIdentifier();
            byte[] signature = signerInfos.ReadOctetString();

            // Digest OIDs other than SHA-384 and SHA-512 are hashed as SHA-256. A SHA-1 OID
            // therefore yields a 32-byte hash that cannot equal a 20-byte signed digest.
            HashAlgorithmName digestAlgorithm = MapHash(digestAlgorithmOid);
            (byte[]? signedMessageDigest, string? contentType) = ReadSignedAttributes(signedAttrsSet);
            bool messageDigestMatches = contentType == "1.2.840.113549.1.9.16.1.4"
                && signedMessageDigest is not null
                && HashOf(digestAlgorithm, tstInfoBytes).AsSpan().SequenceEqual(signedMessageDigest);

            // The signer certificate must be embedded in the token. A token that carries no
            // matching certificate is Invalid.
            int signerIndex = FindSignerIndex(certificates, issuerDer, serial);
            if (signerIndex < 0)
            {
                return TokenResult.Invalid;
            }

            X509Certificate2 signer = certificates[signerIndex];
            TstInfoFields info = ParseTstInfo(tstInfoBytes);
            // Short-circuits, so the chain is built only after the digest and the signature both
            // pass.
            bool signatureValid = messageDigestMatches && VerifySignature(signer, signatureAlgorithmOid, digestAlgorithm, signedAttrsSet, signature)
                && ChainsToTrustedTsa(signer, certificates, info.GenTime);
            return new TokenResult(signatureValid, signer.Subject, info.ImprintHash, info.ImprintAlgorithm, info.GenTime, info.SerialNumber, info.PolicyOid);
        }
        finally
        {
            foreach (X509Certificate2 certificate in certificates)
            {
                certificate.Dispose();
            }
        }
    }

    /// <summary>
    /// Verification tries RSA first, using PSS padding only for the RSASSA-PSS OID and PKCS#1 v1.5
    /// otherwise. For ECDSA the signature must be a DER sequence. Any other key type returns false.
    /// </summary>
    private static bool VerifySignature(
        X509Certificate2 signer,
        string signatureAlgorithmOid,
        HashAlgorithmName hash,
        byte[] signedAttrsSet,
        byte[] signature)
    {
        using RSA? rsa = signer.GetRSAPublicKey();
        if (rsa is not null)
        {
            RSASignaturePadding padding = signatureAlgorithmOid == "1.2.840.113549.1.1.10"
                ? RSASignaturePadding.Pss
                : RSASignaturePadding.Pkcs1;
            return rsa.VerifyData(signedAttrsSet, signature, hash, padding);
        }

        using ECDsa? ecdsa = signer.GetECDsaPublicKey();
        return ecdsa is not null && ecdsa.VerifyData(signedAttrsSet, signature, hash, DSASignatureFormat.Rfc3279DerSequence);
    }

    /// <summary>
    /// Embedded certificates serve as intermediates, while trust roots come from the platform
    /// store. The chain must allow the time-stamping extended key usage, and revocation is not
    /// checked. Certificates are validated at the token's genTime, which ParseTstInfo always
    /// supplies.
    /// </summary>
    private static bool ChainsToTrustedTsa(X509Certificate2 signer, List<X509Certificate2> certificates, DateTimeOffset? genTime)
    {
        using X509Chain chain = new();
        chain.ChainPolicy.ExtraStore.AddRange(certificates.ToArray());
        chain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.8"));
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        if (genTime is { } time)
        {
            chain.ChainPolicy.VerificationTime = time.UtcDateTime;
        }

        return chain.Build(signer);
    }

    /// <summary>
    /// Reads the TSTInfo fields in order: version, policy, messageImprint, serialNumber and
    /// genTime. Optional trailing fields are never read. Hash OIDs other than the three SHA-2 ones
    /// leave ImprintAlgorithm null, which makes imprintMatches false.
    /// </summary>
    private static TstInfoFields ParseTstInfo(byte[] tstInfoBytes)
    {
        AsnReader tstInfo = new AsnReader(tstInfoBytes, AsnEncodingRules.DER).ReadSequence();
        tstInfo.ReadInteger();
        string policyOid = tstInfo.ReadObjectIdentifier();
        AsnReader messageImprint = tstInfo.ReadSequence();
        AsnReader algorithmIdentifier = messageImprint.ReadSequence();
        string hashOid = algorithmIdentifier.ReadObjectIdentifier();
        byte[] imprintHash = messageImprint.ReadOctetString();
        BigInteger serial = tstInfo.ReadInteger();
        DateTimeOffset genTime = tstInfo.ReadGeneralizedTime();
        HashAlgorithmName? imprintAlgorithm = hashOid switch
        {
            "2.16.840.1.101.3.4.2.1" => HashAlgorithmName.SHA256,
            "2.16.840.1.101.3.4.2.2" => HashAlgorithmName.SHA384,
            "2.16.840.1.101.3.4.2.3" => HashAlgorithmName.SHA512,
            _ => null,
        };
        return new TstInfoFields(imprintHash, imprintAlgorithm, genTime, serial.ToString(), policyOid);
    }

    /// <summary>
    /// Any unlisted OID falls back to SHA-256.
    /// </summary>
    private static HashAlgorithmName MapHash(string oid) => oid switch
    {
        "2.16.840.1.101.3.4.2.2" => HashAlgorithmName.SHA384,
        "2.16.840.1.101.3.4.2.3" => HashAlgorithmName.SHA512,
        _ => HashAlgorithmName.SHA256,
    };

    private static byte[] HashOf(HashAlgorithmName algorithm, byte[] data)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(algorithm);
        hash.AppendData(data);
        return hash.GetHashAndReset();
    }

    /// <summary>
    /// Requires the universal SET tag that VerifyToken writes over the [0] tag before calling this.
    /// Only the first value of each attribute is read. A repeated attribute keeps its last value,
    /// and unknown attributes are ignored.
    /// </summary>
    private static (byte[]? MessageDigest, string? ContentType) ReadSignedAttributes(byte[] signedAttrsSet)
    {
        byte[]? messageDigest = null;
        string? contentType = null;
        AsnReader attributes = new AsnReader(signedAttrsSet, AsnEncodingRules.DER).ReadSetOf();
        while (attributes.HasData)
        {
            AsnReader attribute = attributes.ReadSequence();
            string attributeOid = attribute.ReadObjectIdentifier();
            AsnReader values = attribute.ReadSetOf();
            if (attributeOid == "1.2.840.113549.1.9.4")
            {
                messageDigest = values.ReadOctetString();
            }
            else if (attributeOid == "1.2.840.113549.1.9.3")
            {
                contentType = values.ReadObjectIdentifier();
            }
        }

        return (messageDigest, contentType);
    }

    /// <summary>
    /// The certificate serial bytes are read as an unsigned big-endian number to match the sid
    /// INTEGER. Issuers must be byte-identical DER. Returns the first match, or -1.
    /// </summary>
    private static int FindSignerIndex(List<X509Certificate2> certificates, byte[] issuerDer, BigInteger serial)
    {
        for (int index = 0; index < certificates.Count; index++)
        {
            X509Certificate2 certificate = certificates[index];
            if (new BigInteger(certificate.SerialNumberBytes.Span, isUnsigned: true, isBigEndian: true) == serial
                && certificate.IssuerName.RawData.AsSpan().SequenceEqual(issuerDer))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Accepts exactly four direct integers. Indirect references or real numbers give null.
    /// </summary>
    private static long[]? ReadByteRange(PdfObject? value)
    {
        if (value is not PdfArray array || array.Count != 4)
        {
            return null;
        }

        long[] range = new long[4];
        for (int index = 0; index < 4; index++)
        {
            if (array[index] is not PdfInteger integer)
            {
                return null;
            }

            range[index] = integer.Value;
        }

        return range;
    }

    /// <summary>
    /// Example: a 1000-byte file with ByteRange [0 100 300 700] leaves a gap from byte 100 to 299.
    /// The check passes when 300 + 700 == 1000, byte 100 is '&lt;' and byte 299 is '&gt;'.
    /// </summary>
    private static bool CoversWholeDocument(long[] range, ReadOnlySpan<byte> file)
    {
        long start0 = range[0];
        long length1 = range[1];
        long start2 = range[2];
        long length3 = range[3];
        long total = file.Length;
        if (start0 != 0 || length1 < 0 || start2 < 0 || length3 < 0)
        {
            return false;
        }

        long gapStart = length1;
        long gapEnd = start2;
        // These checks keep both gap indexes inside the file, so the int casts and indexing below
        // cannot go out of range.
        if (gapStart >= gapEnd || gapEnd > total || start2 + length3 != total)
        {
            return false;
        }

        return file[(int)gapStart] == 0x3C && file[(int)(gapEnd - 1)] == 0x3E;
    }

    /// <summary>
    /// Hashes the two segments back to back, excluding the gap. Each segment is bounds-checked on
    /// its own, and whole-file coverage is judged separately by CoversWholeDocument.
    /// </summary>
    private static bool TryHashByteRange(long[] range, ReadOnlySpan<byte> file, HashAlgorithmName algorithm, out byte[] digest)
    {
        digest = [];
        long start0 = range[0];
        long length1 = range[1];
        long start2 = range[2];
        long length3 = range[3];
        long total = file.Length;
        if (start0 < 0 || length1 < 0 || start0 + length1 > total || start2 < 0 || length3 < 0 || start2 + length3 > total)
        {
            return false;
        }

        using IncrementalHash hash = IncrementalHash.CreateHash(algorithm);
        hash.AppendData(file.Slice((int)start0, (int)length1));
        hash.AppendData(file.Slice((int)start2, (int)length3));
        digest = hash.GetHashAndReset();
        return true;
    }

    private readonly record struct TokenResult(
        bool SignatureValid,
        string TsaSubject,
        byte[]? ImprintHash,
        HashAlgorithmName? ImprintAlgorithm,
        DateTimeOffset? GenTime,
        string? SerialNumber,
        string? PolicyOid)
    {
        /// <summary>
        /// Has an empty subject and null fields, so BuildInfo's imprint check fails as well.
        /// </summary>
        public static TokenResult Invalid => new(false, string.Empty, null, null, null, null, null);
    }

    private readonly record struct TstInfoFields(
        byte[]? ImprintHash,
        HashAlgorithmName? ImprintAlgorithm,
        DateTimeOffset? GenTime,
        string? SerialNumber,
        string? PolicyOid);
}
