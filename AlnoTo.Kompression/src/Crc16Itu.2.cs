/*
 * Computes CRC-16/XMODEM most significant bit first. The register starts at zero and is returned
 * without a final XOR, and only whole buffers can be processed.
 */
namespace AlnoTo.Kompression;

/// <summary>CRC-16/XMODEM (ITU-T, poly 0x1021).</summary>
public static class Crc16Itu
{
    private static readonly ushort[] Tabelle = Baue();

    private static ushort[] Baue()
    {
        var tabelle = new ushort[256];
        for (int i = 0; i < 256; i++)
        {
            // The index goes into the high byte because this variant shifts left; each step XORs
            // the polynomial when bit 15 falls out.
            var r = (ushort)(i << 8);
            for (int bit = 0; bit < 8; bit++)
                r = (r & 0x8000) != 0 ? (ushort)((r << 1) ^ 0x1021) : (ushort)(r << 1);
            tabelle[i] = r;
        }
        return tabelle;
    }

    /// <summary>Berechnet CRC-16/ITU für Daten.</summary>
    public static ushort Compute(ReadOnlySpan<byte> daten)
    {
        ushort crc = 0;
        foreach (byte b in daten)
            crc = (ushort)((crc << 8) ^ Tabelle[((crc >> 8) ^ b) & 0xFF]);
        return crc;
    }
}
