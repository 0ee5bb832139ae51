namespace AlnoTo.Kompression;

/// <summary>
/// Berechnet die CRC-16/ARC-Prüfsumme – reflektiertes Polynom
/// A001.
/// Byte für Byte aus einer 256-Eintrags-Vorberechnungstabelle;
/// die Prüfsumme arbeitet auf rohen Bytes.
/// </summary>
public static class Crc16Arc
{
    private static readonly ushort[] Tabelle = Aufbauen();

    /// <summary>
    /// Berechnet die CRC-16/ARC-Prüfsumme über den gegebenen
    /// Datenstrom.
    /// </summary>
    public static ushort Compute(ReadOnlySpan<byte> data) => Update(0, data);

    /// <summary>
    /// Fortsetzt eine laufende CRC-16/ARC-Prüfsumme über den
    /// gegebenen Datenstrom.
    /// </summary>
    public static ushort Update(ushort crc, ReadOnlySpan<byte> data)
    {
        ushort lfs = crc;
        foreach (byte b in data)
        {
            // Start 0 and no final XOR, so Update(Compute(a), b) equals Compute of a followed by
            // b; empty input gives 0.
            lfs = (ushort)(Tabelle[(lfs ^ b) & 0xFF] ^ (lfs >> 8));
        }
        return lfs;
    }

    /// <summary>
    /// Erzeugt die CRC-16/ARC-Tabelle aus dem reflektierten
    /// Polynom A001.
    /// </summary>
    private static ushort[] Aufbauen()
    {
        var tabelle = new ushort[256];
        for (int n = 0; n < 256; n++)
        {
            var lfs = (ushort)n;
            for (int i = 0; i < 8; i++)
            {
                // Reflected form shifts right, least significant bit first; entry 0x80 ends as
                // 0xA001.
                lfs = (lfs & 0x0001) != 0 ? (ushort)((lfs >> 1) ^ 0xA001) : (ushort)(lfs >> 1);
            }
            tabelle[n] = lfs;
        }
        return tabelle;
    }
}
