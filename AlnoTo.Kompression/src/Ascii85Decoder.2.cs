/*
 * Decodes ASCII85 text into bytes. An optional "<~" prefix is skipped and whitespace is ignored. A
 * 'z' between groups yields four zero bytes, and every five characters from '!' to 'u' become four
 * bytes through DecodeGroup. Reading stops at the first '~' or at the end of the input, and a last
 * group of two to four characters is padded and yields one byte fewer than its character count.
 * The decoded length is compared with maxDecodedBytes only after all input has been decoded.
 */
namespace AlnoTo.Kompression;

/// <summary>Dekodierung von ASCII85-kodierten Streamdaten.</summary>
public static class Ascii85Decoder
{
    /// <summary>Dekodiert ASCII85 in Bytes.</summary>
    /// <param name="data">Kodiert in ASCII85.</param>
    /// <param name="maxDecodedBytes">Maximale dekodierte Grösse in Bytes; 0 ist zulässig.</param>
    /// <returns>Dekodiertes Byte-Array.</returns>
    /// <exception cref="InvalidDataException">Bei ungültigen Zeichen, unvollständigem letztem Block oder Budgetueberschreitung.</exception>
    public static byte[] Decode(ReadOnlySpan<byte> data, long maxDecodedBytes)
    {
        var output = new List<byte>(data.Length / 5 * 4 + 4);
        Span<byte> group = stackalloc byte[5];
        int count = 0;
        int i = 0;
        if (data.Length >= 2 && data[0] == (byte)'<' && data[1] == (byte)'~')
            i = 2; // Anfangsmarke

        for (; i < data.Length; i++)
        {
            byte c = data[i];
            if (c == (byte)'~')
                break; // EOD-Marker
            if (IsWhitespace(c)) continue;

            if (c == (byte)'z')
            {
                if (count != 0)
                    throw new InvalidDataException("'z' ist innerhalb einer ASCII85-Gruppe unzulaessig.");
                output.Add(0);
                output.Add(0);
                output.Add(0);
                output.Add(0);
                continue;
            }

            if (c < 33 || c > 117)
                throw new InvalidDataException($"Ungueltiges Zeichen 0x{c:X2} in ASCII85-Daten.");
            group[count++] = (byte)(c - 33);
            if (count == 5)
            {
                DecodeGroup(group, 5, output);
                count = 0;
            }
        }

        // A single leftover character cannot carry a whole byte, so it is rejected rather than
        // yielding nothing.
        if (count == 1)
            throw new InvalidDataException("Unvollstaendige ASCII85-Gruppe von nur einem Zeichen.");
        if (count > 0)
        {
            // The short group is filled with the highest digit, 84, and the surplus bytes are then
            // dropped; three characters give count 3 and so two output bytes.
            for (int padding = count; padding < 5; padding++)
                group[padding] = 84; // 'u' - 33
            DecodeGroup(group, count, output);
        }

        if (output.Count > maxDecodedBytes)
            throw new InvalidDataException(
                $"Dekodierter Stream ueberschreitet das Budget von {maxDecodedBytes} Bytes.");
        return output.ToArray();
    }

    /// <summary>Decodes a full 5-symbol group and appends the first <paramref name="count"/> - 1 bytes.</summary>
    private static void DecodeGroup(ReadOnlySpan<byte> group, int count, List<byte> output)
    {
        uint value = 0;
        for (int i = 0; i < 5; i++)
        {
            // The limit is tested before multiplying, so value * 85 + digit can never pass 2^32 −
            // 1; a group above that, such as five 'u' characters, is rejected instead of wrapping
            // around.
            if (value > (uint.MaxValue - group[i]) / 85u)
                throw new InvalidDataException("ASCII85-Gruppe ueberschreitet den 32-Bit-Bereich.");
            value = value * 85u + group[i];
        }

        var buf = new System.Runtime.CompilerServices.InlineArray4<byte>();
        // The 32-bit value is emitted big-endian, most significant byte first.
        buf[0] = (byte)(value >> 24);
        buf[1] = (byte)(value >> 16);
        buf[2] = (byte)(value >> 8);
        buf[3] = (byte)value;
        Span<byte> span = buf;
        // count − 1 bytes are kept: a full group of 5 gives 4 bytes, and a padded group of n
        // characters gives n − 1.
        for (int i = 0; i < count - 1; i++)
            output.Add(span[i]);
    }

    /// <summary>Liefert <c>true</c> bei ASCII85-Leerraum (PDF-Referenz: NUL, HT, LF, FF, CR, SP).</summary>
    private static bool IsWhitespace(byte value) => value is 0 or 9 or 10 or 12 or 13 or 32;
}
