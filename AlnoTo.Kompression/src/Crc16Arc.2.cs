/*
 * Computes CRC-16/ARC from a 256-entry table that is built once. The register starts at zero,
 * takes bytes least significant bit first and gets no final XOR. Because Compute is just Update
 * from zero, Update(Update(0, a), b) equals Compute over a followed by b.
 */
namespace AlnoTo.Kompression;

/// <summary>Berechnung von CRC-16/ARC.</summary>
public static class Crc16Arc
{
    private static readonly ushort[] Table = BuildTable();

    /// <summary>Berechnet CRC-16/ARC für gesamte Daten.</summary>
    public static ushort Compute(ReadOnlySpan<byte> data) => Update(0, data);

    /// <summary>Aktualisiert CRC-16/ARC mit zusätzlichen Daten.</summary>
    public static ushort Update(ushort crc, ReadOnlySpan<byte> data)
    {
        var result = crc;
        foreach (byte value in data)
        {
            // The low byte of the register, XORed with the input byte, picks the table entry, and
            // the register then shifts right by eight.
            result = (ushort)(Table[(result ^ value) & 0xFF] ^ (result >> 8));
        }
        return result;
    }

    private static ushort[] BuildTable()
    {
        var table = new ushort[256];
        for (int i = 0; i < table.Length; i++)
        {
            var value = (ushort)i;
            for (int bit = 0; bit < 8; bit++)
            {
                // 0xA001 is the polynomial in bit-reversed form, which matches shifting to the
                // right.
                value = (value & 1) != 0
                    ? (ushort)((value >> 1) ^ 0xA001)
                    : (ushort)(value >> 1);
            }
            table[i] = value;
        }
        return table;
    }
}
