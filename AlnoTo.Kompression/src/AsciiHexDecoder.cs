/*
 * Decodes ASCII hex digits into bytes, pairing digits high nibble first, skipping whitespace and
 * stopping at the first >. An odd final digit becomes a byte with a zero low nibble, and the size
 * limit is tested once on the finished output.
 */
namespace AlnoTo.Kompression;

/// <summary>
/// Dekodiert ASCII-Hex (Hex-Paare, beendet mit &gt;) – einen
/// expliziten Grenzgänger zwischen Text- und Binärdaten.
/// </summary>
public static class AsciiHexDecoder
{
    /// <summary>
    /// Dekodiert ASCII-Hex-kodierte Daten (Hex-Paare beendet mit &gt;).
    /// </summary>
    /// <param name="data">ASCII-Hex-kodierte Daten.</param>
    /// <param name="maxDecodedBytes">Maximale Ausgabegröße.</param>
    public static byte[] Decode(ReadOnlySpan<byte> data, long maxDecodedBytes)
    {
        var ausgabe = new List<byte>(data.Length / 2);
        // Holds the high nibble while the second digit of a pair is awaited; it is null between
        // pairs.
        int? erstesHex = null;

        foreach (byte b in data)
        {
            if (b == 0x3E) // >
            {
                break;
            }
            if (IstWhitespace(b))
            {
                continue;
            }

            // Whitespace may appear inside a pair, so 4 1 decodes to 0x41. Any other non-hex byte
            // throws.
            int hex = HexDigit(b);
            if (hex < 0)
            {
                throw new System.IO.InvalidDataException(
                    Schluessel.bban + b.ToString(Schluessel.bbam) + Schluessel.bcbe);
            }

            if (erstesHex is null)
            {
                erstesHex = hex;
            }
            else
            {
                ausgabe.Add((byte)(erstesHex.Value << 4 | hex));
                erstesHex = null;
            }
        }

        // Example: input A> leaves A pending and yields 0xA0.
        if (erstesHex is not null)
        {
            ausgabe.Add((byte)(erstesHex.Value << 4));
        }

        if (ausgabe.Count > maxDecodedBytes)
        {
            throw new System.IO.InvalidDataException(
                Schluessel.bccz + maxDecodedBytes + Schluessel.bcaz);
        }

        return ausgabe.ToArray();
    }

    private static bool IstWhitespace(byte b) => b is 0x00 or 0x09 or 0x0A or 0x0C or 0x0D or 0x20;

    /// <summary>
    /// Accepts 0-9, A-F and a-f, and returns -1 for any other byte.
    /// </summary>
    private static int HexDigit(byte b) => b is >= 0x30 and <= 0x39 ? b - 0x30
            : b is >= 0x41 and <= 0x46 ? b - 0x41 + 10
            : b is >= 0x61 and <= 0x66 ? b - 0x61 + 10
            : -1;
}
