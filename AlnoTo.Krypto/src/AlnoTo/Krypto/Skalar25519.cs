/*
 * Performs arithmetic modulo the Ed25519 group order l on 256-bit little-endian numbers. Reduziere
 * packs up to 64 input bytes into eight 64-bit words. MultipliziereAddiere builds the 512-bit
 * value a * b + c in the same layout. Both hand their words to ReduziereWoerter, which reduces bit
 * by bit in a fixed number of steps and writes 32 bytes. IstKanonisch checks whether an encoding
 * is already below l.
 */
using System;
using System.Runtime.CompilerServices;

namespace AlnoTo.Krypto;

/// <summary>
/// Arithmetik modulo der Gruppenordnung l von Ed25519 (256-Bit-Zahlen in Little-Endian-Bytedarstellung).
/// </summary>
internal static class Skalar25519
{
    private const ulong L0 = 0x5812631A5CF5D3EDUL; // l in Little-Endian-Woertern.
    private const ulong L1 = 0x14DEF9DEA2F79CD6UL;
    private const ulong L2 = 0x0000000000000000UL;
    private const ulong L3 = 0x1000000000000000UL;

    /// <summary>Reduziert eine Zahl von hoechstens 64 Bytes (Little-Endian) modulo l.</summary>
    public static void Reduziere(ReadOnlySpan<byte> zahl, Span<byte> ziel)
    {
        // Hoechstens 512 Bits der Eingabe (64 Bytes).
        Span<ulong> woerter = stackalloc ulong[8];
        woerter.Clear();
        for (int i = 0; i < zahl.Length; i++)
        {
            // Byte i goes to word i / 8 at shift (i % 8) * 8; e.g. byte 9 fills bits 8 to 15 of
            // word 1. Inputs must be at most 64 bytes.
            woerter[i >> 3] |= (ulong)zahl[i] << ((i & 7) * 8);
        }

        ReduziereWoerter(woerter, ziel);
    }

    /// <summary>Berechnet (a * b + c) mod l als 256-Bit-Block Little-Endian-Bytes.</summary>
    public static void MultipliziereAddiere(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b, ReadOnlySpan<byte> c, Span<byte> ziel)
    {
        Span<ulong> aw = stackalloc ulong[4];
        Span<ulong> bw = stackalloc ulong[4];
        Span<ulong> total = stackalloc ulong[8];
        for (int i = 0; i < 4; i++)
        {
            aw[i] = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(a.Slice(i * 8));
            bw[i] = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(b.Slice(i * 8));
            // Loading c into the low half of total makes the later product accumulate directly
            // onto c.
            total[i] = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(c.Slice(i * 8));
        }

        total.Slice(4).Clear();

        for (int i = 0; i < 4; i++)
        {
            ulong carry = 0;
            for (int j = 0; j < 4; j++)
            {
                // BigMul returns the high 64 bits and puts the low 64 bits in product. The 128-bit
                // sum of the old word, product and carry cannot overflow.
                ulong hi = Math.BigMul(aw[i], bw[j], out ulong product);
                UInt128 summe = (UInt128)total[i + j] + product + carry;
                total[i + j] = (ulong)summe;
                carry = hi + (ulong)(summe >> 64);
            }
            // Passes the row's remaining carry into the upper words.
            for (int j = i + 4; j < 8; j++)
            {
                UInt128 summe = (UInt128)total[j] + carry;
                total[j] = (ulong)summe;
                carry = (ulong)(summe >> 64);
            }
        }

        ReduziereWoerter(total, ziel);
        // Clears the intermediate words from the stack after use.
        total.Clear();
        aw.Clear();
        bw.Clear();
    }

    /// <summary>
    /// Entscheidet, ob die Bytedarstellung kanonisch ist (Wert &lt; l).
    /// </summary>
    public static bool IstKanonisch(ReadOnlySpan<byte> zahl)
    {
        Span<ulong> l = stackalloc ulong[] { L0, L1, L2, L3 };

        // Compares from the most significant word; the first word that differs decides the result.
        for (int i = 3; i >= 0; i--)
        {
            ulong wert = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(zahl.Slice(i * 8));
            if (wert != l[i])
            {
                return wert < l[i];
            }
        }

        return false; // gleich l, also nicht kanonisch
    }

    /// <summary>Reduziert eine 512-Bit-Zahl (acht Woerter) bitweise modulo l.</summary>
    private static void ReduziereWoerter(ReadOnlySpan<ulong> woerter, Span<byte> ziel)
    {
        ulong r0 = 0, r1 = 0, r2 = 0, r3 = 0;
        // Shift-and-subtract over all 512 bits. Since r < l before each shift, 2r + 1 < 2l, so one
        // conditional subtraction of l is enough per bit.
        for (int i = 8 * 64 - 1; i >= 0; i--)
        {
            ulong bit = (woerter[i >> 6] >> (i & 63)) & 1;
            r3 = (r3 << 1) | (r2 >> 63);
            r2 = (r2 << 1) | (r1 >> 63);
            r1 = (r1 << 1) | (r0 >> 63);
            r0 = (r0 << 1) | bit;

            ulong a0 = Minus(r0, L0, 0, out ulong leiheEin);
            ulong a1 = Minus(r1, L1, leiheEin, out leiheEin);
            ulong a2 = Minus(r2, L2, leiheEin, out leiheEin);
            ulong a3 = Minus(r3, L3, leiheEin, out leiheEin);

            // Bei Borgen (r < l) bleibt r, sonst wird r - l uebernommen.
            ulong maske = (ulong)0 - leiheEin;
            // maske is all ones on a borrow, keeping r, and zero otherwise, taking r - l; this
            // needs no branch on the data.
            r0 = (r0 & maske) | (a0 & ~maske);
            r1 = (r1 & maske) | (a1 & ~maske);
            r2 = (r2 & maske) | (a2 & ~maske);
            r3 = (r3 & maske) | (a3 & ~maske);
        }

        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(ziel, r0);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(ziel.Slice(8), r1);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(ziel.Slice(16), r2);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(ziel.Slice(24), r3);
    }

    // Subtraktion mit Borgen.
    private static ulong Minus(ulong a, ulong b, ulong leiheEin, out ulong leiheAus)
    {
        ulong differenz = a - b - leiheEin;
        // The borrow is bit 63 of this expression; e.g. a = 0, b = 1, no borrow in, gives
        // differenz = all ones and leiheAus = 1.
        leiheAus = ((~a & b) | (~(a ^ b) & differenz)) >> 63;
        return differenz;
    }
}
