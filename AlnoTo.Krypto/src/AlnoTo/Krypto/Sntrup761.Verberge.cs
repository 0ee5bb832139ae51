using System.Security.Cryptography;

namespace AlnoTo.Krypto;

public static partial class Sntrup761
{
    /// <summary>
    /// Hash with prefix byte b: the first 32 bytes of SHA-512(b ∥ a ∥ c). c may be empty.
    /// </summary>
    private static void Hash(byte b, ReadOnlySpan<byte> a, ReadOnlySpan<byte> c, Span<byte> ziel)
    {
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA512);
        h.AppendData(new ReadOnlySpan<byte>(in b));
        h.AppendData(a);
        h.AppendData(c);
        Span<byte> voll = stackalloc byte[64];
        h.GetHashAndReset(voll);
        voll[..HashBytes].CopyTo(ziel);
        CryptographicOperations.ZeroMemory(voll);
    }

    /// <summary>
    /// Encapsulation core: the rounded product h·r (1007 bytes) followed by the confirmation
    /// Hash(2, Hash(3, r) ∥ Hash(4, pk)) (32 bytes).
    /// </summary>
    private static void Verberge(ReadOnlySpan<int> r, ReadOnlySpan<byte> rKlein, ReadOnlySpan<byte> pk, ReadOnlySpan<byte> pkHash, Span<byte> chiffrat)
    {
        int[] h = new int[P];
        DekodiereRq(pk, h);
        // r is lifted to 0..Q-1 so that the product sums stay nonnegative.
        int[] rQ = Modulo(r, Q);
        int[] c = Multipliziere(h, rQ, Q);
        for (int i = 0; i < P; i++)
        {
            // Round: the centred coefficient minus its centred residue mod 3 is the nearest
            // multiple of 3.
            int zentriert = Hebe(c[i]);
            c[i] = zentriert - Modulo3(zentriert);
        }
        KodiereGerundet(c, chiffrat[..RoundedBytes]);

        Span<byte> bestaetigung = stackalloc byte[2 * HashBytes];
        Hash(3, rKlein, default, bestaetigung[..HashBytes]);
        pkHash.CopyTo(bestaetigung[HashBytes..]);
        Hash(2, bestaetigung, default, chiffrat[RoundedBytes..]);
        CryptographicOperations.ZeroMemory(bestaetigung);
        Leere(h, rQ, c);
    }
}
