/*
 * Computes and checks Poly1305 tags. Berechne checks the lengths and builds a Zustand from the
 * key. It feeds all whole 16-byte blocks through Bloecke and any 1 to 15 byte tail through
 * Letzter, then Beende reduces the accumulator and adds s into the tag. Zerlege splits each block
 * into five 26-bit limbs, which Schritt adds into the accumulator h and multiplies by the clamped
 * r modulo 2^130 - 5. Zustand is a mutable struct whose h is carried across these calls, so they
 * must run on the same variable in that order. Pruefe recomputes the tag and compares it.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace AlnoTo.Krypto;

/// <summary>
/// Poly1305-Message-Authentication-Code (RFC 8439 §2.5).
/// </summary>
/// <remarks>
/// Die Arithmetik modulo p = 2^130 - 5 laeuft im 26-Bit-Radix: Produkte bleiben im 64-Bit-Raum, die
/// Reduktion nutzt 2^130 mod p = 5.
/// </remarks>
public static class Poly1305
{
    /// <summary>Schluessel: erste 16 Bytes = r (geclampt), zweite 16 Bytes = s.</summary>
    public const int SchluesselLaenge = 32;

    /// <summary>Tag.</summary>
    public const int TagLaenge = 16;

    /// <summary>
    /// Keeps the low 26 bits; it is used to cut words into limbs and to strip carries off limbs.
    /// </summary>
    private const uint Maske26 = (1u << 26) - 1;

    /// <summary>Berechnet das Tag einer Nachricht.</summary>
    /// <param name="schluessel">Schluessel (32 Bytes).</param>
    /// <param name="nachricht">Nachricht beliebiger Laenge.</param>
    /// <param name="tag">Ziel (16 Bytes).</param>
    public static void Berechne(ReadOnlySpan<byte> schluessel, ReadOnlySpan<byte> nachricht, Span<byte> tag)
    {
        // A wrong key or tag length throws here, including when called from Pruefe with a bad key.
        if (schluessel.Length != SchluesselLaenge || tag.Length != TagLaenge)
        {
            throw new ArgumentException("Poly1305 erwartet 32 Bytes Schlüssel und 16 Bytes Tag.");
        }

        Zustand zustand = new(schluessel);
        // Rounds the length down to a multiple of 16, e.g. 37 bytes gives 32 whole-block bytes and
        // a 5-byte tail.
        int vollerLaenge = nachricht.Length & ~(TagLaenge - 1);
        zustand.Bloecke(nachricht[..vollerLaenge]);
        if (vollerLaenge < nachricht.Length)
        {
            // Only a non-empty tail reaches Letzter, which writes at index daten.Length and so
            // needs at most 15 bytes.
            zustand.Letzter(nachricht[vollerLaenge..]);
        }

        zustand.Beende(schluessel, tag);
    }

    /// <summary>Prueft ein Tag in konstanter Zeit.</summary>
    public static bool Pruefe(ReadOnlySpan<byte> schluessel, ReadOnlySpan<byte> nachricht, ReadOnlySpan<byte> tag)
    {
        // A wrong tag length is answered with false rather than an exception.
        if (tag.Length != TagLaenge)
        {
            return false;
        }

        Span<byte> aktuell = stackalloc byte[TagLaenge];
        Berechne(schluessel, nachricht, aktuell);
        // FixedTimeEquals takes the same time wherever the first differing byte lies.
        return CryptographicOperations.FixedTimeEquals(aktuell, tag);
    }

    /// <summary>Zerlegt einen 16-Byte-Block in fuenf 26-Bit-Limbs.</summary>
    private static void Zerlege(ReadOnlySpan<byte> block, uint hochBit, out uint g0, out uint g1, out uint g2, out uint g3, out uint g4)
    {
        uint t0 = BinaryPrimitives.ReadUInt32LittleEndian(block);
        uint t1 = BinaryPrimitives.ReadUInt32LittleEndian(block[4..]);
        uint t2 = BinaryPrimitives.ReadUInt32LittleEndian(block[8..]);
        uint t3 = BinaryPrimitives.ReadUInt32LittleEndian(block[12..]);
        g0 = t0 & Maske26;
        g1 = ((t0 >> 26) | (t1 << 6)) & Maske26;
        g2 = ((t1 >> 20) | (t2 << 12)) & Maske26;
        g3 = ((t2 >> 14) | (t3 << 18)) & Maske26;
        // t3 >> 8 leaves the top 24 bits of the block; hochBit = 1 << 24 then lands at overall bit
        // 128 (4 * 26 + 24).
        g4 = (t3 >> 8) | hochBit;
    }

    /// <summary>Laufende Poly1305-Berechnung.</summary>
    internal struct Zustand
    {
        /// <summary>
        /// r as five 26-bit limbs; s1 to s4 hold 5 * r1 to 5 * r4.
        /// </summary>
        private readonly ulong r0, r1, r2, r3, r4;
        private readonly ulong s1, s2, s3, s4;
        /// <summary>
        /// Accumulator limbs; between steps they can exceed 26 bits slightly, which Beende
        /// corrects.
        /// </summary>
        private ulong h0, h1, h2, h3, h4;

        public Zustand(ReadOnlySpan<byte> schluessel)
        {
            // A struct constructor must assign every field before the stackalloc code below runs.
            h0 = h1 = h2 = h3 = h4 = 0;

            Span<byte> rBytes = stackalloc byte[TagLaenge];
            schluessel[..TagLaenge].CopyTo(rBytes);
            // Clamping clears the top four bits of bytes 3, 7, 11, 15 and the low two bits of
            // bytes 4, 8, 12, keeping r's limbs small so the product sums in Schritt stay within
            // 64 bits.
            rBytes[3] &= 0x0F;
            rBytes[7] &= 0x0F;
            rBytes[11] &= 0x0F;
            rBytes[15] &= 0x0F;
            rBytes[4] &= 0xFC;
            rBytes[8] &= 0xFC;
            rBytes[12] &= 0xFC;

            Zerlege(rBytes, 0, out uint a0, out uint a1, out uint a2, out uint a3, out uint a4);
            // Wipes the stack copy of the clamped r.
            rBytes.Clear();
            r0 = a0;
            r1 = a1;
            r2 = a2;
            r3 = a3;
            r4 = a4;
            // A product of limbs i and j with i + j >= 5 carries weight 2^130 or more, and 2^130
            // is congruent to 5 mod p, so these pre-scaled values fold such terms back into the
            // low limbs.
            s1 = r1 * 5;
            s2 = r2 * 5;
            s3 = r3 * 5;
            s4 = r4 * 5;
        }

        public void Bloecke(ReadOnlySpan<byte> daten)
        {
            while (daten.Length >= TagLaenge)
            {
                // Full blocks get 2^128 added as the high bit.
                Zerlege(daten, 1u << 24, out uint m0, out uint m1, out uint m2, out uint m3, out uint m4);
                Schritt(m0, m1, m2, m3, m4);
                daten = daten[TagLaenge..];
            }

            if (!daten.IsEmpty)
            {
                Span<byte> block = stackalloc byte[TagLaenge];
                block.Clear();
                daten.CopyTo(block);
                Zerlege(block, 1u << 24, out uint m0, out uint m1, out uint m2, out uint m3, out uint m4);
                block.Clear();
                Schritt(m0, m1, m2, m3, m4);
            }
        }

        /// <summary>Angebrochener letzter Block (1 bis 15 Bytes) mit 0x01-Terminator.</summary>
        public void Letzter(ReadOnlySpan<byte> daten)
        {
            Span<byte> block = stackalloc byte[TagLaenge];
            block.Clear();
            daten.CopyTo(block);
            // A partial block marks its end with a 0x01 byte at the first unused position, so
            // hochBit is 0.
            block[daten.Length] = 1;
            Zerlege(block, 0, out uint m0, out uint m1, out uint m2, out uint m3, out uint m4);
            block.Clear();
            Schritt(m0, m1, m2, m3, m4);
        }

        /// <summary>Normiert h modulo 2^130 - 5 und addiert s zum Tag.</summary>
        public void Beende(ReadOnlySpan<byte> schluessel, Span<byte> tag)
        {
            const uint maske = Maske26;

            // Carries run from h1 upward because Schritt's last step can leave h1 just above 26
            // bits.
            h2 += h1 >> 26; h1 &= maske;
            h3 += h2 >> 26; h2 &= maske;
            h4 += h3 >> 26; h3 &= maske;
            // The carry out of h4 has weight 2^130, so it re-enters h0 multiplied by 5.
            h0 += (h4 >> 26) * 5; h4 &= maske;
            h1 += h0 >> 26; h0 &= maske;

            // h + -(2^130 - 5) wird geprueft: Ist das Uebertragsbit der Summe h + 5 gesetzt, ist h >= p.
            ulong g0 = h0 + 5;
            ulong g1 = h1 + (g0 >> 26); g0 &= maske;
            ulong g2 = h2 + (g1 >> 26); g1 &= maske;
            ulong g3 = h3 + (g2 >> 26); g2 &= maske;
            // Subtracting 2^130 from the top limb completes g = h + 5 - 2^130 = h - p; if h < p
            // the ulong wraps and bit 63 is set.
            ulong g4 = h4 + (g3 >> 26) - (1ul << 26); g3 &= maske;

            // Bit 63 set gives 1 - 1 = 0, so h is kept; bit 63 clear gives 0 - 1 = all ones, so g
            // = h - p is taken.
            ulong maskeUeberschuss = (g4 >> 63) - 1; // alle 64 Bits: h >= p
            // The selection uses masks, with no branch that depends on the value of h.
            ulong ergebnis0 = (h0 & ~maskeUeberschuss) | (g0 & maskeUeberschuss);
            ulong ergebnis1 = (h1 & ~maskeUeberschuss) | (g1 & maskeUeberschuss);
            ulong ergebnis2 = (h2 & ~maskeUeberschuss) | (g2 & maskeUeberschuss);
            ulong ergebnis3 = (h3 & ~maskeUeberschuss) | (g3 & maskeUeberschuss);
            ulong ergebnis4 = (h4 & ~maskeUeberschuss) | (g4 & maskeUeberschuss);
            // The accumulator is wiped, so the state cannot produce a second tag.
            h0 = h1 = h2 = h3 = h4 = 0;

            // h wird in vier 32-Bit-Worte serialisiert, der Schluesselteil s wird zu jedem addiert.
            uint w0 = (uint)(ergebnis0 | (ergebnis1 << 26));
            // Each word takes the rest of one limb and the start of the next. The uint casts drop
            // everything above bit 127, so the result is reduced mod 2^128.
            uint w1 = (uint)((ergebnis1 >> 6) | (ergebnis2 << 20));
            uint w2 = (uint)((ergebnis2 >> 12) | (ergebnis3 << 14));
            uint w3 = (uint)((ergebnis3 >> 18) | (ergebnis4 << 8));
            // s is added word by word with carry. The carry out of the last word is dropped,
            // giving (h + s) mod 2^128.
            ulong summe = (ulong)w0 + BinaryPrimitives.ReadUInt32LittleEndian(schluessel[TagLaenge..]);
            BinaryPrimitives.WriteUInt32LittleEndian(tag, (uint)summe);
            summe = (summe >> 32) + w1 + BinaryPrimitives.ReadUInt32LittleEndian(schluessel[20..]);
            BinaryPrimitives.WriteUInt32LittleEndian(tag[4..], (uint)summe);
            summe = (summe >> 32) + w2 + BinaryPrimitives.ReadUInt32LittleEndian(schluessel[24..]);
            BinaryPrimitives.WriteUInt32LittleEndian(tag[8..], (uint)summe);
            summe = (summe >> 32) + w3 + BinaryPrimitives.ReadUInt32LittleEndian(schluessel[28..]);
            BinaryPrimitives.WriteUInt32LittleEndian(tag[12..], (uint)summe);
        }

        private void Schritt(uint m0, uint m1, uint m2, uint m3, uint m4)
        {
            const ulong maske = (1ul << 26) - 1;

            h0 += m0;
            h1 += m1;
            h2 += m2;
            h3 += m3;
            h4 += m4;

            // h * r mod p im 26-Bit-Radix, Terme uebergelaufener Limbs mit 5 vorab reduziert.
            ulong d0 = h0 * r0 + h1 * s4 + h2 * s3 + h3 * s2 + h4 * s1;
            // Each d_k collects all products whose limb indices sum to k or k + 5.
            ulong d1 = h0 * r1 + h1 * r0 + h2 * s4 + h3 * s3 + h4 * s2;
            ulong d2 = h0 * r2 + h1 * r1 + h2 * r0 + h3 * s4 + h4 * s3;
            ulong d3 = h0 * r3 + h1 * r2 + h2 * r1 + h3 * r0 + h4 * s4;
            ulong d4 = h0 * r4 + h1 * r3 + h2 * r2 + h3 * r1 + h4 * r0;

            // Carry chain that brings each d back to 26 bits, passing the excess to the next limb.
            d1 += d0 >> 26;
            h0 = d0 & maske;
            d2 += d1 >> 26;
            h1 = d1 & maske;
            d3 += d2 >> 26;
            h2 = d2 & maske;
            d4 += d3 >> 26;
            h3 = d3 & maske;
            // The overflow of d4 has weight 2^130 and comes back into h0 multiplied by 5.
            h0 += (d4 >> 26) * 5;
            h4 = d4 & maske;
            // A single extra carry from h0 to h1, which can leave h1 slightly above 26 bits.
            h1 += h0 >> 26;
            h0 &= maske;
        }
    }
}
