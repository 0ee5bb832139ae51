namespace AlnoTo.Kompression;

/// <summary>Dekodierung von RunLengthDecode-Streamdaten (PDF-Referenz 7.4.5).</summary>
public static class RunLengthDecoder
{
    /// <summary>Dekodiert lauflängenkodierte Bytes.</summary>
    /// <param name="data">Kodierte Daten.</param>
    /// <param name="maxDecodedBytes">Maximale dekodierte Grösse in Bytes.</param>
    /// <returns>Dekodiertes Byte-Array.</returns>
    /// <exception cref="InvalidDataException">Bei abgeschnittenen Daten oder Budgetueberschreitung.</exception>
    public static byte[] Decode(ReadOnlySpan<byte> data, long maxDecodedBytes)
    {
        var output = new BudgetWriter(maxDecodedBytes);
        int i = 0;
        while (i < data.Length)
        {
            int length = data[i++];
            if (length == 128)
                break; // EOD
            if (length < 128)
            {
                // 0..127: die folgenden length + 1 Bytes werden unverändert übernommen.
                if (i + length + 1 > data.Length)
                    throw new InvalidDataException("RunLength-Daten sind abgeschnitten.");
                output.Write(data.Slice(i, length + 1));
                i += length + 1;
            }
            else
            {
                // 129..255: das folgende Byte wird 257 - length mal wiederholt.
                if (i >= data.Length)
                    throw new InvalidDataException("RunLength-Daten sind abgeschnitten.");
                byte value = data[i++];
                for (int n = 0; n < 257 - length; n++)
                    output.WriteByte(value);
            }
        }
        return output.ToArray();
    }
}
