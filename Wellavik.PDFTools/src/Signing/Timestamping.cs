using System;
using System.Formats.Asn1;
using System.Numerics;
using System.Security.Cryptography;

namespace Wellavik.PDFTools.Signing;

/// <summary>
/// Holt einen Signatur-Zeitstempel nach RFC 3161 ueber den Signaturwert und verpackt ihn als
/// unsignierte Attribute der SignerInfo (id-aa-signatureTimeStampToken, RFC 3161 Anhang A).
/// </summary>
internal static class Timestamping
{
    private const string Sha256Oid = "2.16.840.1.101.3.4.2.1";
    private const string SignatureTimeStampTokenOid = "1.2.840.113549.1.9.16.2.14";

    /// <summary>Fragt beim Dienst einen Zeitstempel ueber <paramref name="signature"/> an; liefert das TimeStampToken (DER).</summary>
    internal static byte[] RequestToken(byte[] signature, TimestampOptions options)
    {
        ArgumentNullException.ThrowIfNull(signature);
        ArgumentNullException.ThrowIfNull(options);
        byte[] nonce = RandomNumberGenerator.GetBytes(8);
        nonce[0] &= 0x7F; // positive INTEGER

        // TimeStampReq ::= SEQUENCE { version 1, messageImprint, nonce, certReq TRUE }
        AsnWriter request = new(AsnEncodingRules.DER);
        request.PushSequence();
        request.WriteInteger(1);
        request.PushSequence();
        request.PushSequence();
        request.WriteObjectIdentifier(Sha256Oid);
        request.WriteNull();
        request.PopSequence();
        request.WriteOctetString(SHA256.HashData(signature));
        request.PopSequence();
        request.WriteInteger(new BigInteger(nonce, isUnsigned: true, isBigEndian: true));
        request.WriteBoolean(true);
        request.PopSequence();

        byte[] response = options.Requester(request.Encode())
            ?? throw new CryptographicException("Der Zeitstempeldienst hat keine Antwort geliefert.");

        // TimeStampResp ::= SEQUENCE { status PKIStatusInfo, timeStampToken ContentInfo OPTIONAL }
        AsnReader reader = new(response, AsnEncodingRules.BER);
        AsnReader resp = reader.ReadSequence();
        AsnReader status = resp.ReadSequence();
        int granted = (int)status.ReadInteger();
        // 0 = granted, 1 = grantedWithMods; alles andere ist eine Ablehnung.
        if (granted is not (0 or 1))
        {
            throw new CryptographicException($"Der Zeitstempeldienst hat die Anfrage abgelehnt (Status {granted}).");
        }
        if (!resp.HasData)
        {
            throw new CryptographicException("Die Antwort des Zeitstempeldienstes enthaelt kein Zeitstempel-Token.");
        }
        return resp.ReadEncodedValue().ToArray();
    }

    /// <summary>Die unsignierten Attribute <c>[1] IMPLICIT SET OF Attribute</c> mit dem Token.</summary>
    internal static byte[] EncodeUnsignedAttributes(byte[] token)
    {
        ArgumentNullException.ThrowIfNull(token);
        AsnWriter writer = new(AsnEncodingRules.DER);
        writer.PushSetOf(new Asn1Tag(TagClass.ContextSpecific, 1));
        writer.PushSequence();
        writer.WriteObjectIdentifier(SignatureTimeStampTokenOid);
        writer.PushSetOf();
        writer.WriteEncodedValue(token);
        writer.PopSetOf();
        writer.PopSequence();
        writer.PopSetOf(new Asn1Tag(TagClass.ContextSpecific, 1));
        return writer.Encode();
    }
}
