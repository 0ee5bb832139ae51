/*
 * Computes CRC-32C, using the CPU's CRC32 instruction on x64 with SSE4.2 or on Arm64 for whole
 * 8-byte words, and the lookup table for the remaining bytes. Weiter carries the register without
 * any inversion. Both Compute overloads start at 0xFFFFFFFF and invert once at the end, so
 * Compute(a, b) equals Compute over a followed by b without copying the two spans together.
 */
using System.Buffers.Binary;
using System.Runtime.Intrinsics.X86;

namespace AlnoTo.Kompression;

/// <summary>CRC-32C (Castagnoli, reflektiert); SSE4.2/ARM-Crc32 wo verfügbar.</summary>
public static class Crc32C
{
    private static readonly uint[] Tabelle = ErzeugeTabelle();

    private static uint[] ErzeugeTabelle()
    {
        var tabelle = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint crc = i;
            for (int bit = 0; bit < 8; bit++)
            {
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0x82F63B78 : crc >> 1;
            }
            tabelle[i] = crc;
        }
        return tabelle;
    }

    /// <summary>Berechnet CRC-32C über Hardwarebeschleunigung wo verfügbar, sonst Software-Tabelle.</summary>
    public static uint Compute(ReadOnlySpan<byte> daten) => ~Weiter(0xFFFFFFFF, daten);

    /// <summary>Berechnet CRC-32C über zwei Spans ohne Zusammenlegung.</summary>
    public static uint Compute(ReadOnlySpan<byte> erster, ReadOnlySpan<byte> zweiter)
        => ~Weiter(Weiter(0xFFFFFFFF, erster), zweiter);

    private static uint Weiter(uint crc, ReadOnlySpan<byte> daten)
    {
        // The x64 intrinsic works on a 64-bit register whose result fits in 32 bits, so narrowing
        // it back to uint keeps the full CRC.
        if (Sse42.X64.IsSupported)
        {
            ulong laufend = crc;
            // Words are read little-endian so that the hardware takes the bytes in the same order
            // as the table loop; for example, 13 bytes take one 8-byte step and then five table
            // steps.
            while (daten.Length >= sizeof(ulong))
            {
                laufend = Sse42.X64.Crc32(laufend, BinaryPrimitives.ReadUInt64LittleEndian(daten));
                daten = daten[sizeof(ulong)..];
            }
            crc = (uint)laufend;
        }
        else if (System.Runtime.Intrinsics.Arm.Crc32.Arm64.IsSupported)
        {
            while (daten.Length >= sizeof(ulong))
            {
                crc = System.Runtime.Intrinsics.Arm.Crc32.Arm64.ComputeCrc32C(crc, BinaryPrimitives.ReadUInt64LittleEndian(daten));
                daten = daten[sizeof(ulong)..];
            }
        }

        // This loop handles the tail, or every byte when neither instruction set is available.
        foreach (byte b in daten)
            crc = Tabelle[unchecked((byte)(crc ^ b))] ^ (crc >> 8);
        return crc;
    }
}
