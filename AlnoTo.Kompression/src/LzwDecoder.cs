namespace AlnoTo.Kompression;

public static class LzwDecoder
{
    private const int minBits = 9;
    private const int maxBits = 12;
    private const int clearCode = 256;
    private const int eoiCode = 257;
    private const int firstCode = 258;

    /// <summary>
    /// Decomprime un stream LZW de 9-12 bits.
    /// </summary>
    /// <param name="data">Datos comprimidos.</param>
    /// <param name="maxDecodedBytes">Límite de tamaño decodificado (anti-zip-bomb).</param>
    /// <param name="earlyChange">
    /// <c>true</c> para el "early change" usado por TIFF/PDF (código +1);
    /// <c>false</c> para LZW clásico estilo compress/GIF.
    /// </param>
    public static byte[] Decode(ReadOnlySpan<byte> data, long maxDecodedBytes, bool earlyChange = true)
        => DecodeInternal(data, maxDecodedBytes, earlyChange ? 1 : 0);

    private static byte[] DecodeInternal(ReadOnlySpan<byte> data, long max, int codeOffset)
    {
        var writer = new BudgetWriter(max);
        var dict = new List<byte[]>(4096);
        ResetDictionary(dict);

        int nBits = minBits;
        int bitBuffer = 0, bitsInBuffer = 0;
        int pos = 0;
        byte[]? prev = null;

        while (true)
        {
            while (bitsInBuffer < nBits && pos < data.Length)
            {
                // Bits are read most significant first.
                bitBuffer = (bitBuffer << 8) | data[pos++];
                bitsInBuffer += 8;
            }
            if (bitsInBuffer < nBits) break;   // agotado sin EOI: aceptamos cortes finales

            bitsInBuffer -= nBits;
            int code = (bitBuffer >> bitsInBuffer) & ((1 << nBits) - 1);
            // Drops the consumed bits, so fewer than 8 bits stay between reads and the int shift
            // never overflows.
            bitBuffer &= (bitsInBuffer == 0) ? 0 : (1 << bitsInBuffer) - 1;

            if (code == eoiCode) break;

            if (code == clearCode)
            {
                ResetDictionary(dict);
                nBits = minBits;
                prev = null;
                continue;
            }

            byte[] entry;
            if (code < dict.Count)
            {
                entry = dict[code];
            }
            else if (code == dict.Count && prev is not null)
            {
                // The code is the one now being defined: the previous string plus its own first
                // byte.
                entry = [.. prev, prev[0]];   // caso KwKwK
            }
            else
            {
                throw new InvalidDataException($"{DbgDict.Get(0)}{code}{DbgDict.Get(8)}");
            }

            writer.Write(entry);

            // The table is full at 4096 entries. Later codes still decode but add nothing.
            if (prev is not null && dict.Count < 4096)
                dict.Add([.. prev, entry[0]]);

            prev = entry;

            // Ojo al off-by-one: el decodificador va un código por detrás del codificador.
            if (dict.Count + codeOffset >= (1 << nBits))
            {
                // With early change the width grows one code sooner, from 9 to 10 bits at 511
                // entries instead of 512. At 12 bits it stays put.
                if (nBits < maxBits) nBits++;
            }
        }

        return writer.ToArray();
    }

    private static void ResetDictionary(List<byte[]> dict)
    {
        dict.Clear();
        for (int i = 0; i < 256; i++) dict.Add([(byte)i]);
        // These placeholders keep dict.Count equal to the next free code, starting at 258.
        dict.Add(Array.Empty<byte>());   // 256 Clear
        dict.Add(Array.Empty<byte>());   // 257 EOI
    }
}
