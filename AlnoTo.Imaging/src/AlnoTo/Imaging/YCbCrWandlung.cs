/*
 * Converts RGB pixels to full-range BT.601 YCbCr and shrinks a colour plane by averaging blocks of
 * samples. Bt601Voll8 handles 8-bit input with integer arithmetic, and Bt601Voll takes 16-bit
 * input and scales it to any output depth. Unterabtasten then reduces a plane of those results by
 * shifting each axis by subX or subY.
 */
namespace AlnoTo.Imaging;

/// <summary>RGB-nach-YCbCr-Wandlung (BT.601, volle Aussteuerung) und Unterabtastung der Farbebenen.</summary>
internal static class YCbCrWandlung
{
    /// <summary>Wandelt ein 8-Bit-RGB-Tripel mit 16-Bit-Festkommakoeffizienten.</summary>
    internal static (int Y, int Cb, int Cr) Bt601Voll8(int r, int g, int b)
    {
        // The coefficients are the BT.601 weights times 65536, and adding 32768 before the shift
        // rounds to nearest. For example, white gives (65536*255+32768)>>16 = 255. The Cb and Cr
        // coefficients each sum to zero, so grey input gives 128.
        int y = (19595 * r + 38470 * g + 7471 * b + 32768) >> 16;
        int cb = 128 + ((-11056 * r - 21712 * g + 32768 * b + 32768) >> 16);
        int cr = 128 + ((32768 * r - 27440 * g - 5328 * b + 32768) >> 16);

        return (Math.Clamp(y, 0, 255), Math.Clamp(cb, 0, 255), Math.Clamp(cr, 0, 255));
    }

    /// <summary>Wandelt ein 16-Bit-RGB-Tripel in YCbCr mit der angegebenen Bittiefe.</summary>
    internal static (int Y, int Cb, int Cr) Bt601Voll(int r, int g, int b, int bitDepth)
    {
        int maximum = (1 << bitDepth) - 1;
        double skalierung = maximum / 65535d;
        int mitte = 1 << (bitDepth - 1);

        // Graustufen ohne Rundungsfehler in den Farbebenen.
        if (r == g && g == b)
        {
            // Grey input skips the floating-point path, so both chroma values come out exactly at
            // the midpoint, for example 512 at depth 10.
            return (Rgba64Image.ToDepth(r, bitDepth), mitte, mitte);
        }

        double luma = 0.299 * r + 0.587 * g + 0.114 * b;
        double cb = (b - luma) / 1.772;
        double cr = (r - luma) / 1.402;

        return (
            Math.Clamp((int)Math.Round(luma * skalierung, MidpointRounding.AwayFromZero), 0, maximum),
            Math.Clamp(mitte + (int)Math.Round(cb * skalierung, MidpointRounding.AwayFromZero), 0, maximum),
            Math.Clamp(mitte + (int)Math.Round(cr * skalierung, MidpointRounding.AwayFromZero), 0, maximum)
        );
    }

    /// <summary>Mittelt je Zielpunkt einen (1 + subX) x (1 + subY) grossen Block; Randpunkte werden wiederholt.</summary>
    internal static int[] Unterabtasten(int[] voll, int breite, int hoehe, int subX, int subY)
    {
        // Adding the shift amount before shifting keeps a trailing odd column: width 5 with subX 1
        // gives 3 output columns.
        int zielBreite = (breite + subX) >> subX;
        int zielHoehe = (hoehe + subY) >> subY;
        int anzahl = (1 + subX) * (1 + subY);
        int[] ziel = new int[zielBreite * zielHoehe];

        for (int zeile = 0; zeile < zielHoehe; zeile++)
        {
            for (int spalte = 0; spalte < zielBreite; spalte++)
            {
                int summe = 0;

                for (int dy = 0; dy <= subY; dy++)
                {
                    // Clamping to the last row and column repeats edge samples, so every block
                    // still adds up anzahl values.
                    int quellZeile = Math.Min((zeile << subY) + dy, hoehe - 1);

                    for (int dx = 0; dx <= subX; dx++)
                    {
                        int quellSpalte = Math.Min((spalte << subX) + dx, breite - 1);
                        summe += voll[quellZeile * breite + quellSpalte];
                    }
                }

                // Adding half the count rounds to nearest: a 2x2 sum of 10 gives (10+2)/4 = 3.
                ziel[zeile * zielBreite + spalte] = (summe + anzahl / 2) / anzahl;
            }
        }

        return ziel;
    }
}
