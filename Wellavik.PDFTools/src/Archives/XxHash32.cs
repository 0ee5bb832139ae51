/*
 * Computes the 32-bit xxHash of a byte span with an optional seed. Inputs of 16 bytes or more go
 * through four lanes, each fed one little-endian word per 16-byte stripe by Runde; the lanes are
 * then rotated and summed. Shorter inputs start from seed plus Zahl5.
 */
using System.Buffers.Binary;

namespace Wellavik.PDFTools.Archives;

/// <summary>
/// Die 32-bittige xxHash-Pruefsumme.
/// </summary>
public static class XxHash32
{
    private const uint Zahl1 = 2654435761u;
    private const uint Zahl2 = 2246822519u;
    private const uint Zahl3 = 3266489917u;
    private const uint Zahl4 = 668265263u;
    private const uint Zahl5 = 374761393u;

    /// <summary>Errechnet das Pruefwort zu <paramref name="daten"/>.</summary>
    public static uint Compute(ReadOnlySpan<byte> daten, uint saat = 0)
    {
        uint eingang;
        int pos = 0;
        if (daten.Length >= 16)
        {
            uint v1 = unchecked(saat + Zahl1 + Zahl2);
            uint v2 = unchecked(saat + Zahl2);
            uint v3 = saat;
            uint v4 = unchecked(saat - Zahl1);
            while (pos <= daten.Length - 16)
            {
                v1 = Runde(v1, Lies32(daten, pos));
                v2 = Runde(v2, Lies32(daten, pos + 4));
                v3 = Runde(v3, Lies32(daten, pos + 8));
                v4 = Runde(v4, Lies32(daten, pos + 12));
                pos += 16;
            }

            eingang = unchecked(Links(v1, 1) + Links(v2, 7) + Links(v3, 12) + Links(v4, 18));
        }
        else
        {
            eingang = unchecked(saat + Zahl5);
        }

        // The total input length is mixed in here, not just the length of the tail.
        eingang = unchecked(eingang + (uint)daten.Length);
        // Whole words are taken first, then single bytes: a 20-byte input uses one stripe, one
        // word and no bytes, while a 7-byte input uses one word and three bytes.
        while (pos <= daten.Length - 4)
        {
            eingang = unchecked(Links(unchecked(eingang + Lies32(daten, pos) * Zahl3), 17) * Zahl4);
            pos += 4;
        }

        while (pos < daten.Length)
        {
            eingang = unchecked(Links(unchecked(eingang + daten[pos] * Zahl5), 11) * Zahl1);
            pos++;
        }

        // The final shifts and multiplies spread each input bit across the whole result.
        eingang ^= eingang >> 15;
        eingang = unchecked(eingang * Zahl2);
        eingang ^= eingang >> 13;
        eingang = unchecked(eingang * Zahl3);
        eingang ^= eingang >> 16;
        return eingang;
    }

    private static uint Runde(uint spur, uint wert) =>
        unchecked(Links(unchecked(spur + wert * Zahl2), 13) * Zahl1);

    /// <summary>
    /// Every rotation count used here lies between 1 and 31, so both shifts stay within the word.
    /// </summary>
    private static uint Links(uint wert, int stellen) => unchecked((wert << stellen) | (wert >> (32 - stellen)));

    private static uint Lies32(ReadOnlySpan<byte> daten, int versatz) =>
        BinaryPrimitives.ReadUInt32LittleEndian(daten[versatz..]);
}
