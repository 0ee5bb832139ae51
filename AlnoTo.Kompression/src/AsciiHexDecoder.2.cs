namespace AlnoTo.Kompression;

/// <summary>Dekodierung von PDF-<c>ASCIIHexDecode</c>-Streamdaten.</summary>
public static class AsciiHexDecoder
{
    /// <summary>Dekodiert ASCIIHex in Bytes.</summary>
    /// <param name="data">Kodiert in PDF-ASCIIHex.</param>
    /// <param name="maxDecodedBytes">Maximale dekodierte Grösse in Bytes; 0 ist zulässig.</param>
    /// <returns>Dekodiertes Byte-Array.</returns>
    /// <exception cref="InvalidDataException">Bei ungültigen Zeichen oder Budgetueberschreitung.</exception>
    public static byte[] Decode(ReadOnlySpan<byte> data, long maxDecodedBytes)
    {
        // The budget is checked only at the end, so the whole output is built first.
        var output = new List<byte>(data.Length / 2);
        int high = -1;
        foreach (byte c in data)
        {
            // Bytes after the first ">" are ignored, and a missing marker is accepted.
            if (c == (byte)'>')
                break; // EOD-Marker
            if (IsWhitespace(c))
                continue;
            int value = HexValue(c);
            if (value < 0)
                throw new InvalidDataException($"Ungueltiges Zeichen 0x{c:X2} in ASCIIHex-Daten.");
            if (high < 0)
                high = value;
            else
            {
                output.Add((byte)((high << 4) | value));
                high = -1;
            }
        }
        // Example: an odd "A" at the end becomes 0xA0.
        if (high >= 0)
            output.Add((byte)(high << 4)); // letzte Ziffer wird von 0 gefolgt
        // A budget of 0 rejects any non-empty output, but empty input still succeeds.
        if (output.Count > maxDecodedBytes)
            throw new InvalidDataException(
                $"Dekodierter Stream ueberschreitet das Budget von {maxDecodedBytes} Bytes.");
        return output.ToArray();
    }

    /// <summary>Liefert <c>true</c> bei PDF-Leerraum (NUL, HT, LF, FF, CR, SP).</summary>
    private static bool IsWhitespace(byte value) => value is 0 or 9 or 10 or 12 or 13 or 32;

    /// <summary>Liefert den hexadezimalen Wert eines Bytes oder <c>-1</c> bei ungültigen Zeichen.</summary>
    private static int HexValue(byte value) => value switch
    {
        >= (byte)'0' and <= (byte)'9' => value - '0',
        >= (byte)'A' and <= (byte)'F' => value - 'A' + 10,
        >= (byte)'a' and <= (byte)'f' => value - 'a' + 10,
        _ => -1,
    };
}
