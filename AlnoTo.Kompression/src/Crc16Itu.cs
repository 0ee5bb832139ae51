namespace AlnoTo.Kompression;

/// <summary>
/// Berechnet die CRC-16/XMODEM-Prüfsumme (ITU-T-Polynom 0x1021,
/// Vorbelegung 0).
/// Byte für Byte aus einer 256-Eintrags-Vorberechnungstabelle;
/// die Prüfsumme arbeitet auf rohen Bytes.
/// </summary>
public static class Crc16Itu
{
    private static readonly ushort[] Tabelle = Aufbauen();

    private static ushort[] Aufbauen()
    {
        var tabelle = new ushort[256];
        for (int n = 0; n < 256; n++)
        {
            // Non-reflected form: the byte sits in the high half and bits shift left; entry 1 ends
            // as 0x1021.
            var lfs = (ushort)(n << 8);
            for (int i = 0; i < 8; i++)
            {
                lfs = (lfs & 0x8000) != 0
                    ? (ushort)((lfs << 1) ^ 0x1021)
                    : (ushort)(lfs << 1);
            }
            tabelle[n] = lfs;
        }
        return tabelle;
    }

    /// <summary>
    /// Berechnet die CRC-16/XMODEM-Prüfsumme über den gegebenen
    /// Datenstrom.
    /// </summary>
    public static ushort Compute(ReadOnlySpan<byte> daten)
    {
        ushort lfs = 0x0000;
        foreach (byte b in daten)
        {
            // Start 0 and no final XOR, so empty input gives 0.
            lfs = (ushort)((lfs << 8) ^ Tabelle[((lfs >> 8) ^ b) & 0xFF]);
        }
        return lfs;
    }
}
