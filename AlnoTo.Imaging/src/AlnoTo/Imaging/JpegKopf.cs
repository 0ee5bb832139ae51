namespace AlnoTo.Imaging;

/// <summary>
/// Die Kopfdaten eines JPEG aus seinem Rahmenkopf (SOF0 bis SOF15 ohne DHT, JPG und DAC):
/// Breite, Hoehe, Bits je Abtastwert und Zahl der Komponenten, ohne die Bilddaten zu lesen.
/// </summary>
public sealed record JpegKopf(int Breite, int Hoehe, int Bits, int Komponenten)
{
    /// <summary>Sucht die Segmente ab SOI bis zum ersten Rahmenkopf ab.</summary>
    public static JpegKopf Lies(ReadOnlySpan<byte> daten)
    {
        if (daten.Length < 4 || daten[0] != 0xFF || daten[1] != 0xD8)
            throw new InvalidDataException("Kein JPEG (SOI-Marker fehlt).");
        int pos = 2;
        while (pos + 3 < daten.Length)
        {
            if (daten[pos] != 0xFF)
                throw new InvalidDataException($"Erwartet wurde ein Markerbyte 0xFF, gefunden 0x{daten[pos]:X2}.");
            byte marker = daten[pos + 1];
            if (marker == 0xFF)
            {
                // Fuellbyte.
                pos++;
                continue;
            }

            if (marker == 0x01 || marker is >= 0xD0 and <= 0xD7)
            {
                pos += 2;
                continue;
            }

            if (marker is 0xD9 or 0xDA)
                break;
            int laenge = (daten[pos + 2] << 8) | daten[pos + 3];
            if (laenge < 2 || pos + 2 + laenge > daten.Length)
                break;
            if (marker is >= 0xC0 and <= 0xCF && marker is not (0xC4 or 0xC8 or 0xCC))
            {
                if (laenge < 8)
                    break;
                int bits = daten[pos + 4];
                int hoehe = (daten[pos + 5] << 8) | daten[pos + 6];
                int breite = (daten[pos + 7] << 8) | daten[pos + 8];
                return new JpegKopf(breite, hoehe, bits, daten[pos + 9]);
            }

            pos += 2 + laenge;
        }

        throw new InvalidDataException("JPEG ohne Rahmenkopf (SOF fehlt oder ist abgeschnitten).");
    }
}
