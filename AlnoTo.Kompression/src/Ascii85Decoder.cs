/*
 * Decodes Ascii85 text into bytes. The optional <~ prefix is skipped, input stops at the first ~,
 * whitespace is ignored, z expands to four zero bytes, and every other character from ! to u is
 * collected as a base-85 digit. Full groups of five digits go to Dekodiere as they fill; a
 * trailing partial group is padded and truncated there. The maxDecodedBytes limit is tested once,
 * on the finished output.
 */
namespace AlnoTo.Kompression;

/// <summary>
/// Dekodiert Ascii85 (&lt;~ ~&gt;) – einen expliziten Grenzgänger
/// zwischen Text- und Binärdaten.
/// </summary>
public static class Ascii85Decoder
{
    /// <summary>
    /// Dekodiert Ascii85-kodierte Daten innerhalb der
    /// &lt;~-Begrenzungszeichen.
    /// </summary>
    /// <param name="data">Ascii85-kodierte Daten.</param>
    /// <param name="maxDecodedBytes">Maximale Ausgabegröße.</param>
    public static byte[] Decode(ReadOnlySpan<byte> data, long maxDecodedBytes)
    {
        // The capacity guess allows four output bytes per five input bytes, plus room for one
        // partial group.
        var output = new List<byte>(data.Length / 5 * 4 + 4);
        Span<byte> gruppe = stackalloc byte[5];
        int count = 0;

        int pos = 0;
        if (data.Length >= 2 && data[0] == 0x3C && data[1] == 0x7E)
        {
            pos = 2;
        }

        while (pos < data.Length)
        {
            byte b = data[pos];
            if (b == 0x7E)
            {
                break; // ~>
            }
            if (IstWhitespace(b))
            {
                pos++;
                continue;
            }

            if (b == 0x7A) // z – vier Null-Bytes
            {
                // z is only valid between groups; inside a group that has already started it is
                // rejected.
                if (count != 0)
                {
                    throw new System.IO.InvalidDataException(Schluessel.bcbx);
                }
                output.Add(0);
                output.Add(0);
                output.Add(0);
                output.Add(0);
            }
            else if (b is < 0x21 or > 0x75)
            {
                throw new System.IO.InvalidDataException(
                    Schluessel.bban + b.ToString(Schluessel.bbam) + Schluessel.bcco);
            }
            else
            {
                gruppe[count++] = (byte)(b - 0x21);
                if (count == 5)
                {
                    Dekodiere(gruppe, 5, output);
                    count = 0;
                }
            }
            pos++;
        }

        // A single leftover digit cannot encode a byte, so it is an error. Two to four digits
        // yield one to three bytes.
        if (count == 1)
        {
            throw new System.IO.InvalidDataException(Schluessel.bccx);
        }

        if (count > 0)
        {
            for (int i = count; i < 5; i++)
            {
                // Padding uses digit 84, the value of u, and Dekodiere then emits count minus one
                // bytes.
                gruppe[i] = 0x54;
            }
            Dekodiere(gruppe, count, output);
        }

        if (output.Count > maxDecodedBytes)
        {
            throw new System.IO.InvalidDataException(
                Schluessel.bccz + maxDecodedBytes + Schluessel.bcaz);
        }

        return output.ToArray();
    }

    private static void Dekodiere(
        ReadOnlySpan<byte> gruppe, int anzahl,
        System.Collections.Generic.List<byte> ausgabe)
    {
        uint v = 0;
        for (int i = 0; i < 5; i++)
        {
            byte d = gruppe[i];
            // The check runs before multiplying, so 32-bit overflow is caught. Five u digits would
            // be 85^5-1, above uint.MaxValue: after four of them v is 52200624, which exceeds
            // (uint.MaxValue-84)/85 = 50529025, so the fifth digit throws.
            if (v > (uint.MaxValue - d) / 85)
            {
                throw new System.IO.InvalidDataException(Schluessel.bcda);
            }
            v = (v * 85) + d;
        }

        Span<byte> puffer = [
            (byte)(v >> 24), (byte)(v >> 16),
            (byte)(v >> 8), (byte)v,
        ];

        // A full group gives 4 bytes; a partial group of n digits gives the top n-1 big-endian
        // bytes.
        for (int i = 0; i < anzahl - 1; i++)
        {
            ausgabe.Add(puffer[i]);
        }
    }

    private static bool IstWhitespace(byte b) => b is 0x00 or 0x09 or 0x0A or 0x0C or 0x0D or 0x20;
}
