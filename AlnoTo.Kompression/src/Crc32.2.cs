/*
 * Computes the ZIP CRC-32 with a reflected lookup table. Start, Update and Finish split the work
 * so that data can be fed in pieces: begin at 0xFFFFFFFF, pass the running value through Update
 * for each chunk, then invert it with Finish. Compute does all three steps at once, so for empty
 * input it returns 0, because the start value is inverted straight back.
 */
namespace AlnoTo.Kompression;

/// <summary>CRC-32/ZIP (Polynom reflektiert).</summary>
public static class Crc32
{
    private const uint Polynomial = 0xEDB88320;
    private static readonly uint[] Table = BuildTable();

    /// <summary>Berechnet CRC-32/ZIP für ganze Daten.</summary>
    public static uint Compute(ReadOnlySpan<byte> data) => Finish(Update(Start(), data));

    /// <summary>Startet eine neue CRC-32-Berechnung.</summary>
    public static uint Start() => 0xFFFFFFFF;

    /// <summary>Aktualisiert die CRC-32-Berechnung mit zusätzlichen Daten.</summary>
    public static uint Update(uint crc, ReadOnlySpan<byte> data)
    {
        var result = crc;
        foreach (byte value in data)
        {
            // The low register byte XORed with the input byte selects the entry, and the register
            // shifts right by eight, which keeps the LSB-first order.
            result = Table[(result ^ value) & 0xFF] ^ (result >> 8);
        }
        return result;
    }

    /// <summary>Schließt die CRC-32-Berechnung ab.</summary>
    public static uint Finish(uint crc) => crc ^ 0xFFFFFFFF;

    private static uint[] BuildTable()
    {
        var table = new uint[256];
        for (int i = 0; i < table.Length; i++)
        {
            var value = (uint)i;
            for (int bit = 0; bit < 8; bit++)
            {
                value = (value & 1) != 0
                    ? Polynomial ^ (value >> 1)
                    : value >> 1;
            }
            table[i] = value;
        }
        return table;
    }
}
