/*
 * Computes X25519 scalar multiplication with a Montgomery ladder over Feld25519 field elements.
 * The public key is the scalar times base point u = 9. The shared secret call reports failure on
 * an all-zero result. Every buffer must be exactly 32 bytes.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace AlnoTo.Krypto;

public static class X25519
{
    public const int Laenge = 32;

    /// <summary>
    /// (A - 2) / 4 for the curve constant A = 486662, used in the ladder doubling.
    /// </summary>
    private static readonly Feld25519 A24 = Feld25519.Klein(121_665UL);

    public static void Skalarmultiplikation(
        ReadOnlySpan<byte> skalar,
        ReadOnlySpan<byte> u,
        Span<byte> ergebnis)
    {
        PruefeLaenge(skalar.Length, nameof(skalar));
        PruefeLaenge(u.Length, nameof(u));
        PruefeLaenge(ergebnis.Length, nameof(ergebnis));

        // Clamps a copy, leaving the caller's scalar intact: clears the low three bits and bit
        // 255, and sets bit 254.
        Span<byte> k = stackalloc byte[Laenge];
        skalar.CopyTo(k);
        k[0] &= 248;
        k[31] &= 127;
        k[31] |= 64;

        var x1 = Feld25519.AusBytes(u);
        Feld25519 x2 = Feld25519.Eins, z2 = Feld25519.Null;
        Feld25519 x3 = x1, z3 = Feld25519.Eins;
        ulong tauschBit = 0;

        // tauschBit holds the previous bit; XORing in the current bit swaps only when consecutive
        // bits differ, using masks rather than branches.
        for (int bit = 254; bit >= 0; bit--)
        {
            ulong kBit = (ulong)((k[bit >> 3] >> (bit & 7)) & 1);
            tauschBit ^= kBit;
            Feld25519.VertauscheWenn(ref x2, ref x3, tauschBit);
            Feld25519.VertauscheWenn(ref z2, ref z3, tauschBit);
            tauschBit = kBit;

            var a = Feld25519.Addiere(x2, z2);
            var aa = Feld25519.Quadriere(a);
            var b = Feld25519.Subtrahiere(in x2, in z2);
            var bb = Feld25519.Quadriere(b);
            var e = Feld25519.Subtrahiere(aa, bb);
            var cPunkt = Feld25519.Addiere(in x3, in z3);
            var d = Feld25519.Subtrahiere(in x3, in z3);
            var da = Feld25519.Multipliziere(d, a);
            var cb = Feld25519.Multipliziere(cPunkt, b);
            var diff = Feld25519.Addiere(da, in cb);
            x3 = Feld25519.Quadriere(diff);
            diff = Feld25519.Subtrahiere(da, cb);
            var diffQuadrat = Feld25519.Quadriere(diff);
            z3 = Feld25519.Multipliziere(in x1, in diffQuadrat);
            x2 = Feld25519.Multipliziere(aa, in bb);
            diff = Feld25519.Multipliziere(A24, e);
            var summe = Feld25519.Addiere(in aa, diff);
            z2 = Feld25519.Multipliziere(e, summe);
        }

        // Undoes the swap left pending after bit 0.
        Feld25519.VertauscheWenn(ref x2, ref x3, tauschBit);
        Feld25519.VertauscheWenn(ref z2, ref z3, tauschBit);
        // Converts projective (x2 : z2) to affine u = x2 / z2.
        var zInvers = Feld25519.Invertiere(z2);
        var ausgabe = Feld25519.Multipliziere(x2, zInvers);
        ausgabe.InBytes(ergebnis);
        CryptographicOperations.ZeroMemory(k);
    }

    public static void OeffentlicherSchluessel(ReadOnlySpan<byte> privat, Span<byte> oeffentlich)
    {
        Span<byte> basis = stackalloc byte[Laenge];
        basis.Clear();
        basis[0] = 9;
        Skalarmultiplikation(privat, basis, oeffentlich);
    }

    /// <summary>
    /// ORs every byte with no early exit, returning false for an all-zero secret.
    /// </summary>
    public static bool TryGemeinsamesGeheimnis(
        ReadOnlySpan<byte> privat,
        ReadOnlySpan<byte> gegenueber,
        Span<byte> geheimnis)
    {
        Skalarmultiplikation(privat, gegenueber, geheimnis);
        int differenz = 0;
        var uebergang = geheimnis[..Laenge];
        foreach (var wert in uebergang)
            differenz |= wert;
        return differenz != 0;
    }

    private static void PruefeLaenge(int laenge, string name)
    {
        if (laenge != Laenge)
            throw new ArgumentException($"X25519 erwartet genau {Laenge} Bytes.", name);
    }
}
