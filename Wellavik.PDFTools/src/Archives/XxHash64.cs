/*
 * Computes the 64-bit xxHash of a byte span with an optional seed. Inputs of 32 bytes or more feed
 * four lanes, one 8-byte little-endian word each per 32-byte stripe, through Runde; the rotated
 * sum of the lanes then absorbs each lane again through Vereinige. Shorter inputs start from seed
 * plus Zahl5. The remaining bytes are taken as 8-byte words, at most one 4-byte word and then
 * single bytes, before a final shift-and-multiply mix.
 */
namespace Wellavik.PDFTools.Archives;

/// <summary>
/// Die 64-bittige xxHash-Pruefsumme.
/// </summary>
public static class XxHash64
{
    /// <summary>Errechnet das Pruefwort zu <paramref name="daten"/> mit der Saat <paramref name="saat"/>.</summary>
    public static ulong Berechne(ReadOnlySpan<byte> daten, ulong saat = 0UL)
    {
        const ulong Zahl1 = 11400714785074694791UL;
        const ulong Zahl2 = 14029467366897019727UL;
        const ulong Zahl3 = 1609587929392839161UL;
        const ulong Zahl4 = 9650029242287828579UL;
        const ulong Zahl5 = 2870177450012600261UL;

        // Runde with a zero accumulator also scrambles a single word, both in Vereinige and in the
        // 8-byte tail.
        static ulong Runde(ulong wert, ulong eingabe)
        {
            unchecked
            {
                wert += eingabe * Zahl2;
                wert = Drehe(wert, 31);
                return wert * Zahl1;
            }
        }

        static ulong Vereinige(ulong wert, ulong streifen)
        {
            unchecked
            {
                ulong h = Runde(0UL, streifen);
                wert ^= h;
                return (wert * Zahl1) + Zahl4;
            }
        }

        int laenge = daten.Length;
        ulong wert;
        int pos = 0;
        if (laenge >= 32)
        {
            ulong v1 = unchecked(saat + Zahl1 + Zahl2);
            ulong v2 = unchecked(saat + Zahl2);
            ulong v3 = saat;
            ulong v4 = unchecked(saat - Zahl1);
            while (pos + 32 <= laenge)
            {
                v1 = Runde(v1, Lies64(daten, pos));
                v2 = Runde(v2, Lies64(daten, pos + 8));
                v3 = Runde(v3, Lies64(daten, pos + 16));
                v4 = Runde(v4, Lies64(daten, pos + 24));
                pos += 32;
            }

            unchecked
            {
                wert = Drehe(v1, 1) + Drehe(v2, 7) + Drehe(v3, 12) + Drehe(v4, 18);
                wert = Vereinige(wert, v1);
                wert = Vereinige(wert, v2);
                wert = Vereinige(wert, v3);
                wert = Vereinige(wert, v4);
            }
        }
        else
        {
            wert = unchecked(saat + Zahl5);
        }

        wert = unchecked(wert + (ulong)laenge);
        // For 45 bytes the tail works like this: one 32-byte stripe, one 8-byte word up to 40, one
        // 4-byte word up to 44, then one single byte.
        while (pos + 8 <= laenge)
        {
            unchecked
            {
                wert ^= Runde(0UL, Lies64(daten, pos));
                wert = (Drehe(wert, 27) * Zahl1) + Zahl4;
            }

            pos += 8;
        }

        // At most one 4-byte word fits, since fewer than 8 bytes remain here.
        if (pos + 4 <= laenge)
        {
            unchecked
            {
                wert ^= Lies32(daten, pos) * Zahl1;
                wert = (Drehe(wert, 23) * Zahl2) + Zahl3;
            }

            pos += 4;
        }

        while (pos < laenge)
        {
            unchecked
            {
                // The byte is widened to ulong before the multiply.
                wert ^= daten[pos] * Zahl5;
                wert = Drehe(wert, 11) * Zahl1;
            }

            pos++;
        }

        unchecked
        {
            wert ^= wert >> 33;
            wert *= Zahl2;
            wert ^= wert >> 29;
            wert *= Zahl3;
            wert ^= wert >> 32;
        }

        return wert;
    }

    private static ulong Drehe(ulong wert, int stellen) => unchecked((wert << stellen) | (wert >> (64 - stellen)));

    private static ulong Lies64(ReadOnlySpan<byte> daten, int at)
    {
        // The word is built from the highest byte down, which gives little-endian order on any
        // platform.
        ulong wert = 0UL;
        for (int i = 7; i >= 0; i--)
        {
            wert = (wert << 8) | daten[at + i];
        }

        return wert;
    }

    /// <summary>
    /// The 4-byte word is returned zero-extended to 64 bits for the multiply above.
    /// </summary>
    private static ulong Lies32(ReadOnlySpan<byte> daten, int at)
    {
        ulong wert = 0UL;
        for (int i = 3; i >= 0; i--)
        {
            wert = (wert << 8) | daten[at + i];
        }

        return wert;
    }
}
