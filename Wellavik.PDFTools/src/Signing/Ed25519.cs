using System.Security.Cryptography;
using KryptoEd25519 = AlnoTo.Krypto.Ed25519;

namespace Wellavik.PDFTools.Signing;

/// <summary>
/// Ed25519 (PureEdDSA, RFC 8032) auf dem eigenen <c>AlnoTo.Krypto</c>-Motor.
/// Ein Ed25519-Schluesselpaar wird allein aus dem 32 Byte langen Seed abgeleitet.
/// </summary>
public static class Ed25519
{
    /// <summary>Erzeugt einen frischen 32 Byte langen Seed.</summary>
    public static byte[] GeneratePrivateKey() => RandomNumberGenerator.GetBytes(32);

    /// <param name="privateKey">genau 32 Byte Ed25519-Seed</param>
    public static byte[] GetPublicKey(ReadOnlySpan<byte> privateKey)
    {
        // Only a 32-byte seed reaches the engine, and its output buffer is 32 bytes.
        RequireLength(privateKey, nameof(privateKey));
        var buffer = new byte[32];
        KryptoEd25519.OeffentlicherSchluessel(privateKey, buffer);
        return buffer;
    }

    /// <param name="privateKey">genau 32 Byte Ed25519-Seed</param>
    public static byte[] Sign(ReadOnlySpan<byte> privateKey, ReadOnlySpan<byte> message)
    {
        RequireLength(privateKey, nameof(privateKey));
        // The signature is always 64 bytes.
        var buffer = new byte[64];
        KryptoEd25519.Signiere(privateKey, message, buffer);
        return buffer;
    }

    /// <param name="publicKey">genau 32 Byte oeffentlicher Schluessel</param>
    /// <param name="signature">genau 64 Byte Signatur</param>
    public static bool Verify(ReadOnlySpan<byte> publicKey, ReadOnlySpan<byte> message, ReadOnlySpan<byte> signature)
        => KryptoEd25519.Pruefe(publicKey, message, signature);

    private static void RequireLength(ReadOnlySpan<byte> value, string name)
    {
        // 32 is the seed length. The same check is used for Sign.
        if (value.Length != 32)
            throw new ArgumentException(
                $"Erwartet {32} Bytes, erhalten {value.Length}.", name);
    }
}
