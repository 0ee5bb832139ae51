using System.Buffers.Binary;
using System.Runtime.Intrinsics.X86;
using ArmCrc32 = System.Runtime.Intrinsics.Arm.Crc32;

namespace AlnoTo.Kompression;

/// <summary>
/// Berechnet CRC-32C (Castagnoli, reflektiertes Polynom 0x82F63B78).
/// Byte-für-Byte aus einer erzeugten 256-Eintrag-Tabelle, mit
/// Hardware-Beschleunigung: X86 SSE4.2 CRC32 und ARM64 CRC32.
/// </summary>
public static class Crc32C
{
    /// <summary>
    /// Berechnet die CRC-32C-Prüfsumme über den gegebenen Datenstrom.
    /// </summary>
    /// <param name="daten">Die Eingabedaten.</param>
    /// <returns>Die CRC-32C-Prüfsumme.</returns>
    public static uint Compute(ReadOnlySpan<byte> daten) => ~Durchlauf(0xFFFFFFFF, daten);

    /// <summary>
    /// Berechnet die CRC-32C-Prüfsumme über mehrere Datenstrom-Segmente hinweg.
    /// </summary>
    /// <param name="erster">Das erste Datenstrom-Segment.</param>
    /// <param name="zweiter">Das zweite Datenstrom-Segment.</param>
    /// <returns>Die CRC-32C-Prüfsumme des kombinierten Datenstroms.</returns>
    public static uint Compute(ReadOnlySpan<byte> erster, ReadOnlySpan<byte> zweiter)
        => ~Durchlauf(Durchlauf(0xFFFFFFFF, erster), zweiter);

    private static uint Durchlauf(uint crc, ReadOnlySpan<byte> data)
    {
        // The CRC32 instruction uses the Castagnoli polynomial, so eight bytes per step give the
        // same value as the table.
        if (Sse42.X64.IsSupported)
        {
            var a = (ulong)crc;
            for (; data.Length >= sizeof(ulong); data = data[sizeof(ulong)..])
            {
                a = Sse42.X64.Crc32(a, BinaryPrimitives.ReadUInt64LittleEndian(data));
            }
            // The 64-bit form returns the CRC in the low 32 bits.
            crc = (uint)a;
        }
        else if (ArmCrc32.Arm64.IsSupported)
        {
            for (; data.Length >= sizeof(ulong); data = data[sizeof(ulong)..])
            {
                crc = ArmCrc32.Arm64.ComputeCrc32C(crc, BinaryPrimitives.ReadUInt64LittleEndian(data));
            }
        }

        // Takes the remaining 0 to 7 bytes, or all bytes without hardware support: 13 bytes run 8
        // in hardware and 5 here.
        foreach (byte b in data)
        {
            crc = Tabelle[unchecked((byte)(crc ^ b))] ^ (crc >> 8);
        }
        return crc;
    }

    private static readonly uint[] Tabelle = Aufbauen();

    private static uint[] Aufbauen()
    {
        var t = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++)
            {
                // Entry 0x80 ends as 0x82F63B78.
                c = (c & 1) != 0 ? 0x82F63B78 ^ (c >> 1) : c >> 1;
            }
            t[n] = c;
        }
        return t;
    }
}
