namespace AlnoTo.Imaging;

/// <summary>
/// Decoding side of a DHT table: the canonical codes of ITU-T T.81 Annex C, read bit by bit as in
/// the DECODE procedure of F.2.2.3 (MAXCODE, VALPTR, MINCODE per code length).
/// </summary>
internal sealed class JpegHuffmanTable
{
    private readonly byte[] _values;
    private readonly int[] _minCode = new int[17];
    private readonly int[] _maxCode = new int[17];
    private readonly int[] _valuePointer = new int[17];

    public JpegHuffmanTable(ReadOnlySpan<byte> counts, byte[] values)
    {
        _values = values;
        int code = 0;
        int k = 0;
        for (int length = 1; length <= 16; length++)
        {
            int count = counts[length - 1];
            if (count == 0)
            {
                // No code of this length: MAXCODE -1 lets the search go on to the next length.
                _maxCode[length] = -1;
            }
            else
            {
                _valuePointer[length] = k;
                _minCode[length] = code;
                code += count;
                k += count;
                _maxCode[length] = code - 1;
            }

            // More codes than the length can hold make the table invalid.
            if (code > 1 << length)
                throw new InvalidDataException("DHT-Tabelle hat mehr Codes, als die Codelaengen fassen.");
            code <<= 1;
        }
    }

    /// <summary>Reads one code and returns its symbol.</summary>
    public byte Decode(JpegBitReader reader)
    {
        int code = 0;
        for (int length = 1; length <= 16; length++)
        {
            code = (code << 1) | reader.ReadBit();
            if (code <= _maxCode[length])
                return _values[_valuePointer[length] + code - _minCode[length]];
        }

        throw new InvalidDataException("Ungueltiger Huffman-Code in den JPEG-Entropiedaten.");
    }
}
