/*
 * Parses a Netpbm file from memory into an RgbaImage with four bytes per pixel and alpha always
 * 255. The header is read with ReadNumber, which skips whitespace and '#' comments. Plain formats
 * then keep reading ASCII numbers through the same cursor. Binary formats read bytes with
 * ReadBinary, except P4, whose bit offsets are computed from the start of the data. Sample values
 * are stretched to 0..255 by Scale, and gray formats copy one value into all three channels.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace AlnoTo.Imaging;

/// <summary>Liest alle sechs Netpbm-Formate: P1 bis P3 schreiben die Werte als Text, P4 bis P6 als Binaerwerte. Andere Typen werden abgewiesen.</summary>
public static class PnmDecoder
{
    public static RgbaImage Decode(ReadOnlyMemory<byte> data)
    {
        ReadOnlySpan<byte> span = data.Span;
        if (span.Length < 2 || span[0] != (byte)'P')
        {
            throw new InvalidDataException("Kein Netpbm-Bild: die Datei beginnt nicht mit 'P'.");
        }
        // The digit after 'P' selects the format; any other byte yields a value outside 1..6 and
        // is rejected.
        int art = span[1] - (byte)'0';
        if (art is < 1 or > 6)
        {
            throw new InvalidDataException($"Netpbm-Typ P{art} wird nicht unterstuetzt.");
        }
        int at = 2;
        int breite = ReadNumber(span, ref at);
        int hoehe = ReadNumber(span, ref at);
        // Einbit-Werte kennen nur Schwarz und Weiss und brauchen daher keinen Maximalwert.
        int maximum = art is 1 or 4 ? 1 : ReadNumber(span, ref at);
        if (breite <= 0 || hoehe <= 0 || maximum <= 0 || maximum > 65535)
        {
            throw new InvalidDataException($"Netpbm: unbrauchbare Kopfangaben {breite}x{hoehe}, max {maximum}.");
        }
        // Caps the pixel count at 64 million, so the buffer of four bytes per pixel (at most 256
        // million) still fits an int-sized array.
        if ((long)breite * hoehe > 64_000_000L)
        {
            throw new InvalidDataException($"Netpbm: {breite}x{hoehe} ueberschreitet den Pixel-Deckel.");
        }
        // Bei den Binaerformaten folgt genau ein Trennzeichen vor den Daten.
        if (art is >= 4 && at < span.Length && IsSpace(span[at]))
        {
            // Only one whitespace byte is consumed, because a binary sample may itself equal a
            // whitespace byte.
            at++;
        }

        var pixels = new byte[breite * hoehe * 4];
        bool farbig = art is 3 or 6;
        for (int zeile = 0; zeile < hoehe; zeile++)
        {
            for (int spalte = 0; spalte < breite; spalte++)
            {
                int ziel = ((zeile * breite) + spalte) * 4;
                byte rot, gruen, blau;
                switch (art)
                {
                    case 1:
                        byte punkt = ReadNumber(span, ref at) == 0 ? (byte)255 : (byte)0; // 1 ist Schwarz.
                        rot = gruen = blau = punkt;
                        break;
                    case 4:
                        // P4 rows are padded to whole bytes, and the cursor stays at the data
                        // start. Example: width 10 gives (10+7)/8 = 2 bytes per row, and column 9
                        // reads byte 1, bit 7-1 = 6.
                        int byteWo = at + (zeile * ((breite + 7) / 8)) + (spalte >> 3);
                        if (byteWo >= span.Length)
                        {
                            throw new InvalidDataException("Netpbm: die Bilddaten sind zu kurz.");
                        }
                        // Links steht der Pixel mit dem hoechsten Anteil, und 1 ist Schwarz.
                        byte bit = (span[byteWo] >> (7 - (spalte & 7)) & 1) == 1 ? (byte)0 : (byte)255;
                        rot = gruen = blau = bit;
                        break;
                    case 2:
                    case 3:
                        rot = Scale(ReadNumber(span, ref at), maximum);
                        gruen = farbig ? Scale(ReadNumber(span, ref at), maximum) : rot;
                        blau = farbig ? Scale(ReadNumber(span, ref at), maximum) : rot;
                        break;
                    default:
                        // Cases 5 and 6 read one byte per sample when maximum is at most 255,
                        // otherwise two bytes.
                        rot = Scale(ReadBinary(span, ref at, maximum), maximum);
                        gruen = farbig ? Scale(ReadBinary(span, ref at, maximum), maximum) : rot;
                        blau = farbig ? Scale(ReadBinary(span, ref at, maximum), maximum) : rot;
                        break;
                }
                pixels[ziel] = rot;
                pixels[ziel + 1] = gruen;
                pixels[ziel + 2] = blau;
                pixels[ziel + 3] = 255;
            }
        }
        return new RgbaImage(breite, hoehe, pixels);
    }

    /// <summary>
    /// Example: maximum 65535 and value 32768 give 32768*255/65535 = 127. Values above maximum are
    /// clamped to 255.
    /// </summary>
    private static byte Scale(int value, int maximum) =>
        (byte)(maximum == 255 ? Math.Clamp(value, 0, 255) : Math.Clamp(value * 255 / maximum, 0, 255));

    private static int ReadBinary(ReadOnlySpan<byte> span, ref int at, int maximum)
    {
        if (maximum <= 255)
        {
            if (at >= span.Length)
            {
                throw new InvalidDataException("Netpbm: die Bilddaten sind zu kurz.");
            }
            return span[at++];
        }
        if (at + 1 >= span.Length)
        {
            throw new InvalidDataException("Netpbm: die Bilddaten sind zu kurz.");
        }
        // 16-bit samples are big-endian, high byte first.
        int wert = (span[at] << 8) | span[at + 1];
        at += 2;
        return wert;
    }

    private static int ReadNumber(ReadOnlySpan<byte> span, ref int at)
    {
        while (at < span.Length)
        {
            if (span[at] == (byte)'#')
            {
                // A comment runs to the end of its line; the newline itself is then consumed as
                // whitespace on the next round of the loop.
                while (at < span.Length && span[at] != (byte)'\n')
                {
                    at++;
                }
            }
            else if (IsSpace(span[at]))
            {
                at++;
            }
            else
            {
                break;
            }
        }
        int start = at;
        while (at < span.Length && char.IsAsciiDigit((char)span[at]))
        {
            at++;
        }
        if (at == start)
        {
            throw new InvalidDataException("Netpbm: es wurde eine Zahl erwartet.");
        }
        // Only ASCII digits reach int.Parse, which throws an OverflowException when a digit run is
        // too long for int.
        return int.Parse(Encoding.ASCII.GetString(span.Slice(start, at - start)), CultureInfo.InvariantCulture);
    }

    private static bool IsSpace(byte value) => value is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n' or 11 or 12; // Vertikaltabulator, Seitenvorschub
}
