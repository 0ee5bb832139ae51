namespace Wellavik.PDFTools.Archives.Apple;

/// <summary>
/// Entpackt Apple Data Compression (ADC): ein Steuerbyte leitet jeweils ein Literalstueck oder
/// einen Bezug auf bereits geschriebene Bytes ein.
/// </summary>
internal static class AdcDecoder
{
    /// <summary>
    /// Entpackt das Bild eines Stuecks. Das Ergebnis muss <paramref name="erwartet"/> Bytes
    /// fuellen, sonst weicht der Block von dem ab, was der Koerper versprochen hat.
    /// </summary>
    public static byte[] Decode(ReadOnlySpan<byte> daten, int erwartet)
    {
        if (erwartet < 0)
            throw new InvalidDataException("Die erwartete Groesse eines ADC-Stuecks ist negativ.");

        var aus = new byte[erwartet];
        int ziel = 0, quelle = 0;

        // Input left over once the output is full is ignored. Output left short is caught after
        // the loop.
        while (quelle < daten.Length && ziel < erwartet)
        {
            byte steuerung = daten[quelle++];

            if ((steuerung & 0x80) != 0)
            {
                // Literalstueck: die letzten sieben Bits zaehlen, um wie viele Bytes es geht.
                int laenge = (steuerung & 0x7F) + 1;
                // Literal runs are 1 to 128 bytes long.
                if (quelle + laenge > daten.Length)
                    throw new InvalidDataException("Ein ADC-Literalstueck reicht ueber das Ende hinaus.");
                if (ziel + laenge > erwartet)
                    throw new InvalidDataException("Ein ADC-Literalstueck ist laenger als der Block.");
                daten.Slice(quelle, laenge).CopyTo(aus.AsSpan(ziel));
                quelle += laenge;
                ziel += laenge;
                continue;
            }

            // Bezug auf bereits geschriebene Bytes – kurz oder lang.
            int anzahl, abstand;
            if ((steuerung & 0x40) != 0)
            {
                // A long reference copies 4 to 67 bytes. Its distance is the next two bytes,
                // big-endian, plus 1, so 1 to 65536.
                anzahl = (steuerung & 0x3F) + 4;
                if (quelle + 2 > daten.Length)
                    throw new InvalidDataException("Ein langer ADC-Bezug ist abgeschnitten.");
                abstand = ((daten[quelle] << 8) | daten[quelle + 1]) + 1;
                quelle += 2;
            }
            else
            {
                // In a short reference, bits 2 to 5 give 3 to 18 bytes, and the low two bits with
                // the next byte give a distance of 1 to 1024. Control 0x0D with next byte 0x10
                // copies 6 bytes from 273 back.
                anzahl = ((steuerung & 0x3F) >> 2) + 3;
                if (quelle >= daten.Length)
                    throw new InvalidDataException("Ein kurzer ADC-Bezug ist abgeschnitten.");
                abstand = ((steuerung & 0x03) << 8) + daten[quelle] + 1;
                quelle++;
            }

            // This keeps the copy index ziel - abstand from going below zero.
            if (abstand > ziel)
                throw new InvalidDataException("Ein ADC-Bezug zeigt vor den Anfang des Blocks.");
            if (ziel + anzahl > erwartet)
                throw new InvalidDataException("Ein ADC-Bezug ist laenger als der Block.");

            // Von vorn, Byte fuer Byte: ueberlappende Bezuege wirken bewusst als Wiederholung.
            for (int i = 0; i < anzahl; i++)
            {
                // Distance 1 with count 5 repeats the last byte five times.
                aus[ziel] = aus[ziel - abstand];
                ziel++;
            }
        }

        if (ziel != erwartet)
            throw new InvalidDataException(
                $"Ein ADC-Stueck liefert {ziel} statt der erwarteten {erwartet} Bytes.");
        return aus;
    }
}
