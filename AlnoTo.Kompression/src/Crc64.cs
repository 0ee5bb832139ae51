namespace AlnoTo.Kompression;

/// <summary>
/// Berechnet die CRC-64-Prüfsumme (reflektiertes Polynom 0xC96C5795D7870F42)
/// über Datenströme.
/// Byte für Byte aus einer 256-Eintrags-Vorberechnungstabelle.
/// </summary>
public static class Crc64
{
    private const ulong Polynom = 0xC96C5795D7870F42UL; // Reflektierte Polynomvariante.
    private const ulong Startwert = 0xFFFFFFFFFFFFFFFFUL; // Startwert der CRC-64-Berechnung.
    private const ulong Endwert = 0xFFFFFFFFFFFFFFFFUL;   // Abschluss-XOR der CRC-64-Berechnung.
    private static ulong[] Aufbauen()
    {
        var t = new ulong[256];
        for (ulong n = 0; n < 256; n++)
        {
            ulong c = n;
            for (int k = 0; k < 8; k++)
            {
                // Entry 0x80 ends as Polynom itself.
                c = (c & 1UL) != 0UL ? Polynom ^ (c >> 1) : c >> 1;
            }
            t[n] = c;
        }
        return t;
    }
    private static readonly ulong[] Tabelle = Aufbauen();

    /// <summary>
    /// Berechnet die CRC-64-Prüfsumme über den gegebenen Datenstrom.
    /// </summary>
    public static ulong Compute(ReadOnlySpan<byte> daten)
    {
        // Same as Finalize(Update(Startwert, daten)); empty input gives 0.
        ulong lfs = Startwert;
        foreach (byte b in daten)
        {
            lfs = Tabelle[(lfs ^ b) & 0xFF] ^ (lfs >> 8);
        }
        return lfs ^ Endwert;
    }

    /// <summary>
    /// Aktualisiert einen laufenden CRC-64 mit neuen Daten.
    /// </summary>
    /// <param name="laufendeCrc">
    /// Die bisherige CRC-64-Prüfsumme (der Startwert bei der ersten Teilaufnahme).
    /// </param>
    /// <param name="daten">Die neuen Daten.</param>
    public static ulong Update(ulong laufendeCrc, ReadOnlySpan<byte> daten)
    {
        // The first call must pass all ones; a result of Compute or Finalize cannot be continued
        // directly.
        ulong lfs = laufendeCrc;
        foreach (byte b in daten)
        {
            lfs = Tabelle[(lfs ^ b) & 0xFF] ^ (lfs >> 8);
        }
        return lfs;
    }

    /// <summary>
    /// Beendet eine laufende CRC-64-Prüfsumme durch Anwenden des Endwertes.
    /// </summary>
    /// <param name="laufendeCrc">
    /// Die laufende CRC-64-Prüfsumme nach dem letzten <see cref="Update(ulong, System.ReadOnlySpan{byte})"/>-Aufruf.
    /// </param>
    public static ulong Finalize(ulong laufendeCrc) => laufendeCrc ^ Endwert;
}
