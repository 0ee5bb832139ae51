/*
 * Derives Ed25519 public keys and signatures from 32-byte private seeds. A seed is expanded with
 * SHA-512 into 64 bytes. The first half is clamped into the secret scalar, and the second half is
 * a prefix that feeds the deterministic per-message nonce. The AusHash and MitHash variants take
 * that 64-byte expansion directly, and the seed-based methods hash and delegate to them. The seed
 * hash, the secret scalar and the nonce are wiped after use.
 */
using System;
using System.Security.Cryptography;
using Curve25519Field;

namespace AlnoTo.Krypto;

public static class Ed25519
{
    public const int SchluesselLaenge = 32;
    public const int SignaturLaenge = 64;
    public const int HashLaenge = 64;

    public static void OeffentlicherSchluessel(ReadOnlySpan<byte> privat, Span<byte> oeffentlich)
    {
        PruefeLaenge(privat.Length, SchluesselLaenge, "Privater Schlüssel muss 32 Bytes lang sein.");
        PruefeLaenge(oeffentlich.Length, SchluesselLaenge, "ziel");

        Span<byte> hash = stackalloc byte[HashLaenge];
        // The public key depends only on the clamped first half of this hash.
        SHA512.HashData(privat, hash);
        OeffentlicherSchluesselAusHash(hash, oeffentlich);
        CryptographicOperations.ZeroMemory(hash);
    }

    public static void OeffentlicherSchluesselAusHash(ReadOnlySpan<byte> hash, Span<byte> oeffentlich)
    {
        PruefeLaenge(hash.Length, HashLaenge, "hash");
        PruefeLaenge(oeffentlich.Length, SchluesselLaenge, "ziel");

        Span<byte> privatSkalar = stackalloc byte[SchluesselLaenge];
        Klemme(hash, privatSkalar);

        var punkt = EdwardsPoint.Generator();
        // The public key is the base point times the clamped scalar, written in its 32-byte
        // encoding.
        EdwardsPoint.Multiply(in punkt, privatSkalar).Encode(oeffentlich);
        CryptographicOperations.ZeroMemory(privatSkalar);
    }

    public static void Signiere(
        ReadOnlySpan<byte> privat,
        ReadOnlySpan<byte> nachricht,
        Span<byte> signatur)
    {
        PruefeLaenge(privat.Length, SchluesselLaenge, "Privater Schlüssel muss 32 Bytes lang sein.");
        PruefeLaenge(signatur.Length, SignaturLaenge, "Ziel muss 64 Bytes lang sein.");

        Span<byte> hash = stackalloc byte[HashLaenge];
        SHA512.HashData(privat, hash);
        SigniereMitHash(hash, nachricht, signatur);
        CryptographicOperations.ZeroMemory(hash);
    }

    public static void SigniereMitHash(
        ReadOnlySpan<byte> hash,
        ReadOnlySpan<byte> nachricht,
        Span<byte> signatur)
    {
        PruefeLaenge(hash.Length, HashLaenge, "hash");
        PruefeLaenge(signatur.Length, SignaturLaenge, "Ziel muss 64 Bytes lang sein.");

        Span<byte> privatSkalar = stackalloc byte[SchluesselLaenge];
        Span<byte> oeffentlich = stackalloc byte[SchluesselLaenge];
        Span<byte> r = stackalloc byte[HashLaenge];
        Span<byte> rSkalar = stackalloc byte[SchluesselLaenge];
        Span<byte> s = stackalloc byte[SchluesselLaenge];

        Klemme(hash, privatSkalar);
        // praefix is the second half of the expanded key and never enters the scalar.
        var praefix = hash[SchluesselLaenge..];
        var punkt = EdwardsPoint.Generator();
        EdwardsPoint.Multiply(in punkt, privatSkalar).Encode(oeffentlich);

        // One IncrementalHash serves both hashes; GetHashAndReset empties it, so the second hash
        // starts clean.
        using var inkrementell = IncrementalHash.CreateHash(HashAlgorithmName.SHA512);
        inkrementell.AppendData(praefix);
        inkrementell.AppendData(nachricht);
        inkrementell.GetHashAndReset(r);
        // r = SHA-512(prefix || message) reduced to a scalar, so the same key and message always
        // give the same nonce and therefore the same signature.
        Scalar.Reduce(r, rSkalar);

        punkt = EdwardsPoint.Generator();
        // R = r·B fills the first 32 signature bytes; it must be written here because the next
        // hash reads it back from signatur.
        EdwardsPoint.Multiply(in punkt, rSkalar).Encode(signatur[..SchluesselLaenge]);

        inkrementell.AppendData(signatur[..SchluesselLaenge]);
        inkrementell.AppendData(oeffentlich);
        inkrementell.AppendData(nachricht);
        inkrementell.GetHashAndReset(r);
        // k = SHA-512(R || A || M) reduced to a scalar; the 64-byte buffer r is reused to receive
        // the hash.
        Scalar.Reduce(r, s);

        // Following Ed25519, S = r + k·a fills the last 32 signature bytes.
        Scalar.MultiplyAdd(s, privatSkalar, rSkalar, signatur[SchluesselLaenge..]);
        CryptographicOperations.ZeroMemory(privatSkalar);
        CryptographicOperations.ZeroMemory(rSkalar);
        CryptographicOperations.ZeroMemory(r);
    }

    static void Klemme(ReadOnlySpan<byte> hash, Span<byte> skalar)
    {
        // Clamps the first 32 hash bytes. It clears the three low bits of byte 0 (0xFF becomes
        // 0xF8), then clears bit 7 of byte 31 and sets bit 6 (0x00 becomes 0x40, 0xFF becomes
        // 0x7F). The scalar is thus a multiple of 8 whose highest set bit is bit 254.
        hash[..SchluesselLaenge].CopyTo(skalar);
        ref var erstes = ref skalar[0];
        erstes = (byte)(erstes & 0xF8);
        ref var letztesMaskiert = ref skalar[31];
        letztesMaskiert = (byte)(letztesMaskiert & 0x7F);
        ref var letztesGesetzt = ref skalar[31];
        letztesGesetzt = (byte)(letztesGesetzt | 0x40);
    }

    static void PruefeLaenge(int laenge, int erwartet, string parameter)
    {
        // The third argument is passed on as the exception's parameter name.
        if (laenge != erwartet)
            throw new ArgumentException($"Länge muss {erwartet} Bytes sein.", parameter);
    }
}
