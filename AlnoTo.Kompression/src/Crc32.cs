namespace AlnoTo.Kompression;

/// <summary>
/// Berechnet die CRC-32-Prüfsumme (IEEE 802.3-Polynom 0xEDB88320)
/// über Datenströme.
/// Byte für Byte aus einer 256-Eintrags-Vorberechnungstabelle.
/// </summary>
public static class Crc32
{
    private const uint Polynom = 0xEDB88320u; // Reflektierte CRC-32-Polynomvariante.
    private static readonly uint[] Tabelle = Aufbauen();

    /// <summary>
    /// Berechnet die CRC-32-Prüfsumme über den gegebenen
    /// Datenstrom.
    /// </summary>
    public static uint Compute(ReadOnlySpan<byte> data)
        => Finish(Update(Start(), data));

    /// <summary>
    /// Beginnt eine schrittweise CRC-32-Berechnung (Start-Wert).
    /// </summary>
    public static uint Start() => 0xFFFFFFFFu;

    /// <summary>
    /// Aktualisiert einen laufenden CRC-32 mit neuen Daten.
    /// </summary>
    public static uint Update(uint crc, ReadOnlySpan<byte> data)
    {
        // Expects a value from Start or an earlier Update; a result of Finish must not be passed
        // back in.
        foreach (byte b in data)
        {
            // Only the low byte of the running value indexes the table.
            crc = Tabelle[unchecked((byte)crc ^ b)] ^ (crc >> 8);
        }
        return crc;
    }

    /// <summary>
    /// Beendet die CRC-32-Berechnung und liefert das Ergebnis.
    /// </summary>
    public static uint Finish(uint crc) => crc ^ 0xFFFFFFFFu;

    private static uint[] Aufbauen()
    {
        var t = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++)
            {
                // Entry 0x80 ends as Polynom itself.
                c = (c & 1u) != 0u ? Polynom ^ (c >> 1) : c >> 1;
            }
            t[n] = c;
        }
        return t;
    }
}
