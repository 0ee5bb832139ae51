namespace Wellavik.PDFTools.Archives.SevenZip;

/// <summary>
/// Der BCJ-Filter (x86) — wandelt die relativen Ziele naher Aufrufe und Sprünge (E8/E9) in ausführbarem
/// Code in absolute um und zurück, damit ein nachfolgender Verdichter sie besser erfasst.
/// </summary>
internal static class BcjX86Filter
{
    /// <summary>Wandelt <paramref name="daten"/> ab Stelle 0 (in Place) für das Verdichten um.</summary>
    public static void Kodiere(Span<byte> daten) => Wandle(daten, kodieren: true);

    /// <summary>Setzt umgewandelte Bytes zurück (Gegenstück zu <see cref="Kodiere"/>).</summary>
    public static void Dekodiere(Span<byte> daten) => Wandle(daten, kodieren: false);

    /// <summary>
    /// A high byte of 0x00 or 0xFF means a small forward or backward displacement. Only such
    /// operands are converted.
    /// </summary>
    private static bool HoechstesByteVerdaechtig(byte b) => b == 0x00 || b == 0xFF;

    /// <summary>Durchläuft die Bytes und biegt die 32-Bit-Ziele der E8/E9-Befehle um (beim Kodieren wird
    /// die Stelle addiert, beim Dekodieren abgezogen); die letzten 4 Bytes bleiben unberührt.</summary>
    private static void Wandle(Span<byte> daten, bool kodieren)
    {
        // An opcode plus its 4-byte operand needs 5 bytes, and a = Length - 4 stops the scan
        // before an incomplete operand.
        if (daten.Length < 5) return;
        int a = daten.Length - 4;
        // zebe tracks recent E8/E9 bytes that were not converted. It is shifted by the gap to the
        // next match and cleared after a gap above 2.
        uint zebe = 0u;
        int c = 0;
        while (true)
        {
            int d = c;
            // (b & 0xFE) == 0xE8 matches both E8 and E9.
            for (; d < a && (daten[d] & 0xFE) != 0xE8; d++) { }
            int abstand = d - c;
            c = d;
            if (d >= a) return;
            if (abstand > 2) zebe = 0u;
            else
            {
                zebe >>= abstand;
                if (zebe != 0 && (zebe > 4 || zebe == 3 || HoechstesByteVerdaechtig(daten[d + (int)(zebe >> 1) + 1])))
                { zebe = (zebe >> 1) | 4u; c++; continue; }
            }
            if (HoechstesByteVerdaechtig(daten[d + 4]))
            {
                uint ziel = (uint)daten[d + 4] << 24 | (uint)daten[d + 3] << 16 | (uint)daten[d + 2] << 8 | daten[d + 1];
                // The operand counts from the end of the 5-byte instruction, so the position c + 5
                // is added when encoding and subtracted when decoding. Example: E8 at 16 with
                // operand 0x00000010 becomes 0x00000025.
                uint gebogen = (uint)(5 + c);
                c += 5;
                ziel = kodieren ? ziel + gebogen : ziel - gebogen;
                if (zebe != 0)
                {
                    int s = ((int)zebe & 6) << 2;
                    if (HoechstesByteVerdaechtig((byte)(ziel >> s)))
                    { ziel ^= (256u << s) - 1u; ziel = kodieren ? ziel + gebogen : ziel - gebogen; }
                    zebe = 0u;
                }
                daten[d + 1] = (byte)ziel;
                daten[d + 2] = (byte)(ziel >> 8);
                daten[d + 3] = (byte)(ziel >> 16);
                // The top byte is rebuilt from bit 24 as 0x00 or 0xFF, so decoding meets the same
                // high-byte test as encoding.
                daten[d + 4] = (byte)(0 - (ziel >> 24 & 1));
            }
            else
            {
                // An operand that is not converted advances the scan by one byte and records the
                // opcode in zebe.
                zebe = (zebe >> 1) | 4u;
                c++;
            }
        }
    }
}
