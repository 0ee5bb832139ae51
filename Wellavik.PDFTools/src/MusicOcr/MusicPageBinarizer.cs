using Wellavik.PDFTools.Ocr;

namespace Wellavik.PDFTools.MusicOcr;

/// <summary>Macht aus dem Graubild ein Schwarzweissbild und nimmt einen ungleichmaessigen Hintergrund heraus.</summary>
internal static class MusicPageBinarizer
{
    /// <summary>Tinte ab <paramref name="threshold"/> wird 255, alles andere 0.</summary>
    public static OcrImage Binarize(OcrImage image, int threshold)
    {
        var ink = new byte[image.Ink.Length];
        for (int i = 0; i < ink.Length; i++)
        {
            ink[i] = image.Ink[i] >= threshold ? (byte)255 : (byte)0;
        }
        return new OcrImage(image.Width, image.Height, ink);
    }

    /// <summary>
    /// Schaetzt den Hintergrund in Feldern von vier Linienabstaenden (der hellste Zehntel der Tintendichte je Feld) und
    /// zieht ihn ab; was darueber liegt, wird auf den vollen Bereich gestreckt.
    /// </summary>
    public static OcrImage OhneHintergrund(OcrImage image, double staffSpace)
    {
        int feld = Math.Max(8, (int)Math.Ceiling(staffSpace * 4));
        int fx = (image.Width + feld - 1) / feld;
        int fy = (image.Height + feld - 1) / feld;
        var grund = new byte[fx * fy];
        var haeufigkeit = new int[256];
        for (int by = 0; by < fy; by++)
        {
            for (int bx = 0; bx < fx; bx++)
            {
                Array.Clear(haeufigkeit);
                int anzahl = 0;
                for (int y = by * feld; y < Math.Min(image.Height, (by + 1) * feld); y++)
                {
                    for (int x = bx * feld; x < Math.Min(image.Width, (bx + 1) * feld); x++)
                    {
                        haeufigkeit[image.Ink[y * image.Width + x]]++;
                        anzahl++;
                    }
                }
                int grenze = anzahl / 10, summe = 0, wert = 0;
                for (; wert < 255; wert++)
                {
                    summe += haeufigkeit[wert];
                    if (summe > grenze)
                    {
                        break;
                    }
                }
                grund[by * fx + bx] = (byte)wert;
            }
        }
        var ink = new byte[image.Ink.Length];
        for (int y = 0; y < image.Height; y++)
        {
            for (int x = 0; x < image.Width; x++)
            {
                int g = grund[(y / feld) * fx + x / feld];
                int v = image.Ink[y * image.Width + x] - g;
                ink[y * image.Width + x] = v <= 0 ? (byte)0 : (byte)Math.Min(255, v * 255 / Math.Max(1, 255 - g));
            }
        }
        return new OcrImage(image.Width, image.Height, ink);
    }
}
