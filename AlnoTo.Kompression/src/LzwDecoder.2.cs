/*
 * Decodes LZW data whose 9- to 12-bit codes are read most significant bit first. The dictionary
 * starts with 256 single-byte strings and two empty slots for the clear code 256 and the end code
 * 257. Each code after the first adds the previous string plus the first byte of the current one,
 * up to 4096 entries. Output goes through BudgetWriter, which throws InvalidDataException before
 * maxDecodedBytes would be exceeded.
 */
using System;
using System.Collections.Generic;

namespace AlnoTo.Kompression;

/// <summary>GIF- und TIFF-LZW-Dekodierung über dynamischem byte-Array mit Kompressionsbudget.</summary>
public static class LzwDecoder
{
    private const int ClearTable = 256;
    private const int EndOfData = 257;
    private const int FirstFreeCode = 258;
    private const int MaxCodeWidth = 12;

    /// <summary>Dekodiert LZW-Kompression in Bytes.</summary>
    /// <param name="data">LZW-komprimierte Daten.</param>
    /// <param name="maxDecodedBytes">Maximale Grösse in Bytes.</param>
    /// <param name="earlyChange">Ob die Codebreite einen Code früher wächst.</param>
    /// <returns>Dekodierter byte-Array.</returns>
    public static byte[] Decode(ReadOnlySpan<byte> data, long maxDecodedBytes, bool earlyChange = true)
        => Unpack(data, maxDecodedBytes, earlyChange ? 1 : 0);

    /// <summary>Dekodiert LZW-Kompression in Bytes.</summary>
    /// <param name="data">Komprimierte Daten.</param>
    /// <param name="maxDecodedBytes">Maximale Byte-Grenze.</param>
    /// <param name="earlyChange">1, wenn die Codebreite einen Code früher wächst, sonst 0.</param>
    /// <returns>Dekodierter byte-Array.</returns>
    private static byte[] Unpack(ReadOnlySpan<byte> data, long maxDecodedBytes, int earlyChange)
    {
        var output = new BudgetWriter(maxDecodedBytes);
        var table = new List<byte[]>(4096);
        void ResetTable()
        {
            table.Clear();
            for (int i = 0; i < ClearTable; i++) table.Add(new[] { (byte)i });
            // These slots keep the indexes aligned so that the first learned string gets code 258;
            // codes 256 and 257 are handled before the lookup, so these empty arrays are never
            // written out.
            table.Add(Array.Empty<byte>());
            table.Add(Array.Empty<byte>());
        }

        ResetTable();
        int codeWidth = 9;
        int bitBuffer = 0;
        int bitCount = 0;
        int pos = 0;
        byte[]? previous = null;

        while (true)
        {
            // Bytes are shifted in until a whole code is available; fewer than codeWidth bits
            // remain before each byte is added, so at most 19 bits are ever held.
            while (bitCount < codeWidth && pos < data.Length)
            {
                bitBuffer = (bitBuffer << 8) | data[pos++];
                bitCount += 8;
            }
            // Trailing bits too few for a full code are dropped, so input that has no end code
            // also finishes here.
            if (bitCount < codeWidth) break;
            bitCount -= codeWidth;
            int code = (bitBuffer >> bitCount) & ((1 << codeWidth) - 1);
            // Consumed bits are masked off so that only the bits still pending stay in the buffer.
            bitBuffer &= bitCount == 0 ? 0 : (1 << bitCount) - 1;
            if (code == EndOfData) break;
            if (code == ClearTable)
            {
                ResetTable(); // Löschsignal
                codeWidth = 9;
                previous = null;
                continue;
            }

            byte[] entry;
            // Only a code equal to the next free index may lack an entry, and only when there is a
            // previous string; the first code after a reset must therefore be below 256, or it
            // throws.
            if (code < table.Count)
                entry = table[code];
            else if (code == table.Count && previous != null)
            {
                // KwKwK-Fall: vorheriger Eintrag plus dessen erstes Byte
                entry = new byte[previous.Length + 1];
                previous.CopyTo(entry, 0);
                entry[^1] = previous[0];
            }
            else
                throw new InvalidDataException($"LZW-Code {code} liegt ausserhalb des Woerterbuchs.");

            output.Write(entry);
            // No string is learned from the first code after a reset; once 4096 entries exist, the
            // dictionary stops growing.
            if (previous != null && table.Count < 4096)
            {
                var newEntry = new byte[previous.Length + 1];
                previous.CopyTo(newEntry, 0);
                newEntry[^1] = entry[0];
                table.Add(newEntry);
            }
            previous = entry;

            // With earlyChange 1 the width grows to 10 once the table holds 511 entries; with 0 it
            // grows at 512. The width never goes past 12.
            if (table.Count + earlyChange >= (1 << codeWidth))
            {
                if (codeWidth < MaxCodeWidth)
                    codeWidth++;
            }
        }
        return output.ToArray();
    }
}
