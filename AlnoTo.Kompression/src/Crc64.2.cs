/*
 * Computes CRC-64/XZ with a 256-entry table over the reflected polynomial. Compute runs the whole
 * calculation in one call. For chunked input the caller seeds Update with 0xFFFFFFFFFFFFFFFF,
 * chains it over the chunks and applies Finalize, which gives the same value as Compute over the
 * joined data.
 */
namespace AlnoTo.Kompression;

/// <summary>CRC-64/XZ (Polynom 0x42F0E1EBA9EA3693 reflektiert als 0xC96C5795D7870F42, Vorbelastung 0xFFFFFFFFFFFFFFFF, End-XOR 0xFFFFFFFFFFFFFFFF).</summary>
public static class Crc64
{
    private const ulong PolynomReflektiert = 0xC96C5795D7870F42;
    private const ulong Startwert = 0xFFFF_FFFF_FFFF_FFFF;
    private const ulong EndXor = 0xFFFF_FFFF_FFFF_FFFF;

    private static readonly ulong[] Tabelle = ErzeugeTabelle();

    private static ulong[] ErzeugeTabelle()
    {
        var tabelle = new ulong[256];
        for (uint i = 0; i < 256; i++)
        {
            ulong crc = i;
            for (int bit = 0; bit < 8; bit++)
            {
                // Shifting right and XORing the reflected polynomial processes each byte least
                // significant bit first.
                crc = (crc & 1) != 0 ? (crc >> 1) ^ PolynomReflektiert : crc >> 1;
            }
            tabelle[i] = crc;
        }
        return tabelle;
    }

    /// <summary>Berechnet CRC-64/XZ für ganze Daten.</summary>
    public static ulong Compute(ReadOnlySpan<byte> daten)
    {
        var crc = Startwert;
        foreach (byte b in daten)
            crc = Tabelle[unchecked((byte)(crc ^ b))] ^ (crc >> 8);
        // For empty data the result is 0, because the start value and the final XOR cancel out.
        return crc ^ EndXor;
    }

    /// <summary>Aktualisiert laufenden CRC-64/XZ-Wert (für chunkweise Berechnung).</summary>
    public static ulong Update(ulong laufendeCrc, ReadOnlySpan<byte> daten)
    {
        // Update applies neither the start value nor the final XOR, so the seed must come from the
        // caller and the result is not final until Finalize is called.
        var crc = laufendeCrc;
        foreach (byte b in daten)
            crc = Tabelle[unchecked((byte)(crc ^ b))] ^ (crc >> 8);
        return crc;
    }

    /// <summary>Schließt laufenden CRC-64/XZ-Wert ab (XOR mit Zielwert).</summary>
    public static ulong Finalize(ulong laufendeCrc) => laufendeCrc ^ EndXor;
}
