/*
 * Implements X25519 scalar multiplication with a Montgomery ladder over FieldElement, and builds
 * two operations on it: deriving a public key from base point 9, and computing a shared secret
 * that is refused when it comes out all zero. The ladder runs the same operations for every bit
 * and selects with conditional swaps instead of branches. Every buffer must be exactly 32 bytes,
 * and the scalar is clamped on a private copy, so the caller's key bytes stay unchanged.
 */
using System.Numerics;
using System.Security.Cryptography;
using Curve25519Field;

namespace AlnoTo.Krypto;

/// <summary>X25519-Diffie-Hellman nach RFC 7748 mit einer Montgomery-Leiter.</summary>
public static class X25519
{
    /// <summary>32 Bytes geheimer Schlüssel, öffentlicher Wert und gemeinsames Geheimnis.</summary>
    public const int Laenge = 32;

    /// <summary>Berechnet den Montgomery-U-Wert des Skalars auf einem beliebigen X25519-U-Wert.</summary>
    public static void Skalarmultiplikation(ReadOnlySpan<byte> skalar, ReadOnlySpan<byte> u, Span<byte> ergebnis)
    {
        // All three spans must be exactly 32 bytes; anything else throws ArgumentException.
        Laengenpruefung(skalar.Length, nameof(skalar));
        Laengenpruefung(u.Length, nameof(u));
        Laengenpruefung(ergebnis.Length, nameof(ergebnis));

        Span<byte> k = stackalloc byte[Laenge];
        skalar.CopyTo(k);
        // Clamping clears the three low bits and the top bit and sets bit 254. For example, a last
        // byte of 0x00 becomes 0x40, and 0xFF becomes 0x7F.
        k[0] &= 248;
        k[31] = (byte)((k[31] & 127) | 64);

        // In projective form, (x2:z2) starts as the neutral point and (x3:z3) as the input point.
        FieldElement x1 = FieldElement.FromBytes(u);
        FieldElement x2 = FieldElement.One();
        FieldElement z2 = FieldElement.Zero();
        FieldElement x3 = x1;
        FieldElement z3 = FieldElement.One();
        UInt64 swap = 0;

        // Walks bits 254 down to 0; bit 255 is always zero after clamping.
        for (int wech = 254; wech >= 0; wech--)
        {
            UInt64 rt = (UInt64)((k[wech >> 3] >> (wech & 7)) & 1);
            // swap becomes previous bit XOR current bit, so the pair is swapped only when the bit
            // changes. For example, two 1-bits in a row swap once, not twice.
            swap ^= rt;
            FieldElement.ConditionalSwap(ref x2, ref x3, swap);
            FieldElement.ConditionalSwap(ref z2, ref z3, swap);
            swap = rt;
            FieldElement a = FieldElement.Add(x2, z2);
            FieldElement aa = FieldElement.Square(a);
            FieldElement b = FieldElement.Subtract(x2, z2);
            FieldElement bb = FieldElement.Square(b);
            FieldElement e = FieldElement.Subtract(aa, bb);
            FieldElement c = FieldElement.Add(x3, z3);
            FieldElement d = FieldElement.Subtract(x3, z3);
            FieldElement da = FieldElement.Multiply(d, a);
            FieldElement cb = FieldElement.Multiply(c, b);
            FieldElement summe = FieldElement.Add(da, cb);
            x3 = FieldElement.Square(summe);
            FieldElement differenz = FieldElement.Subtract(da, cb);
            z3 = FieldElement.Multiply(x1, FieldElement.Square(differenz));
            x2 = FieldElement.Multiply(aa, bb);
            FieldElement rest = FieldElement.Multiply(KonstanteA24, e);
            FieldElement nenner = FieldElement.Add(aa, rest);
            z2 = FieldElement.Multiply(e, nenner);
        }
        // Applies the last pending swap so that x2:z2 holds the result.
        FieldElement.ConditionalSwap(ref x2, ref x3, swap);
        FieldElement.ConditionalSwap(ref z2, ref z3, swap);
        // Converts back from projective form: u = x2 / z2.
        FieldElement nenner2 = FieldElement.Invert(z2);
        FieldElement.Multiply(x2, nenner2).ToBytes(ergebnis);
        CryptographicOperations.ZeroMemory(k);
    }

    /// <summary>Leitet den öffentlichen Schlüssel über den Grundpunkt u = 9 aus dem privaten Schlüssel ab.</summary>
    public static void OeffentlicherSchluessel(ReadOnlySpan<byte> privat, Span<byte> oeffentlich)
    {
        Span<byte> grundpunkt = stackalloc byte[Laenge];
        grundpunkt.Clear();
        // The base point u = 9, little-endian.
        grundpunkt[0] = 9;
        Skalarmultiplikation(privat, grundpunkt, oeffentlich);
    }

    /// <summary>Berechnet den gemeinsamen X25519-Wert und lehnt den RFC-7748-Nullwert ab.</summary>
    public static bool TryGemeinsamesGeheimnis(ReadOnlySpan<byte> privat, ReadOnlySpan<byte> gegenueber, Span<byte> geheimnis)
    {
        // The value is written into geheimnis before the check, so on false the caller's buffer
        // holds the zero result.
        Skalarmultiplikation(privat, gegenueber, geheimnis);
        int akkumulator = 0;
        Span<byte> wert = geheimnis[..Laenge];
        // ORs every byte instead of stopping at the first nonzero one, so all 32 bytes are always
        // read.
        for (int rt = 0; rt < wert.Length; rt++)
        {
            akkumulator |= wert[rt];
        }
        return akkumulator != 0;
    }

    private static void Laengenpruefung(int tatsaechlich, string parametername)
    {
        if (tatsaechlich != Laenge)
        {
            throw new ArgumentException($"X25519 verarbeitet genau {Laenge} Bytes.", parametername);
        }
    }
    /// <summary>
    /// a24 = (486662 − 2) / 4 for Curve25519's A = 486662, used in the doubling step z2 = E·(AA +
    /// a24·E).
    /// </summary>
    private static readonly FieldElement KonstanteA24 = FieldElement.FromUInt64(121665);
}
