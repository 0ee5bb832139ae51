using Wellavik.PDFTools.Ocr;

namespace Wellavik.PDFTools.MusicOcr;

/// <summary>
/// Farbklassen des farbigen Zugs: Tinte farblos, Rot, Blau oder anders (Akzente,
/// Rand einer teilweise gefärbten Form).
/// </summary>
internal static class Farbklassen
{
    /// <summary>Keine Farbe (farblose Tinte).</summary>
    public const byte Keine = 0;

    /// <summary>Rot: Farbton um 0 Grad.</summary>
    public const byte Rot = 1;

    /// <summary>Blau: Farbton um 225 Grad.</summary>
    public const byte Blau = 2;

    /// <summary>Anders gefärbt: Akzente, Rand einer teilweise gefärbten Form.</summary>
    public const byte Andere = 3;

    /// <summary>Anzahl der Klassen.</summary>
    public const int Anzahl = 4;

    /// <summary>
    /// Einordnung nach dem Farbton (HSV): Rot ab 335 / 25 Grad, Blau 200–265,
    /// anders 25–200 / 265–335.
    /// </summary>
    public static byte Von(int r, int g, int b, int schwelle)
    {
        var max = Math.Max(r, Math.Max(g, b));
        var min = Math.Min(r, Math.Min(g, b));
        // sat is the spread between the largest and smallest channel, in the same units as
        // schwelle.
        var sat = max - min;
        if (sat < schwelle)
            return Keine;

        double ton;
        // A tie for the maximum goes to red, then green. With schwelle at 0 or below, a grey pixel
        // arrives here with sat 0. The division then gives NaN and the pixel falls to Andere.
        if (max == r)
            ton = 60.0 * ((g - b) / (double)sat);
        else if (max == g)
            ton = 60.0 * ((b - r) / (double)sat + 2);
        else
            ton = 60.0 * ((r - g) / (double)sat + 4);
        if (ton < 0)
            ton += 360;

        // Example: 200, 50, 80 gives sat 150 and a hue of -12, wrapped to 348, so Rot. Exactly 25
        // and 335 degrees fall to Andere, while 200 and 265 count as Blau.
        if (ton < 25 || ton > 335)
            return Rot;
        return ton is >= 200 and <= 265 ? Blau : Andere;
    }

    /// <summary>Vorherrschende und, falls nennenswert vorhanden, zweite Farbe der Tintenpixel eines Kandidaten.</summary>
    /// <param name="tinte">Ebene der Tinte ohne Notenzeilen; sie stellt die Form, über die die Farbe bestimmt wird.</param>
    /// <param name="farbe">Farbflächen der Ebene, je Pixel eine Klasse.</param>
    /// <param name="box">Fläche des Kandidaten.</param>
    /// <param name="threshold">Ab diesem Grauwert zählt ein Pixel als Tinte.</param>
    /// <param name="zweite">Zweite Farbe, falls daneben nennenswert vorhanden, sonst 0.</param>
    public static byte Vorherrschend(OcrImage tinte, OcrImage farbe, OcrBox box, int threshold, out byte zweite)
    {
        Span<int> zaehl = stackalloc int[4];
        var tinten = 0;
        for (var y = box.Y; y < box.Y + box.Height; y++)
            for (var x = box.X; x < box.X + box.Width; x++)
                if (tinte.At(x, y) >= threshold)
                {
                    tinten++;
                    var k = farbe.At(x, y);
                    if (k is > 0 and < Anzahl) zaehl[k]++;
                }

        zweite = 0;
        var farbig = zaehl[Rot] + zaehl[Blau] + zaehl[Andere];
        // With less than 30 % coloured ink pixels the candidate counts as colourless, and zweite
        // stays 0.
        if (tinten == 0 || farbig < tinten * 0.3)
            return 0;

        // A tie goes to the lower class, because only a strictly larger count replaces erste.
        byte erste = Rot;
        for (byte k = Blau; k < Anzahl; k++)
            if (zaehl[k] > zaehl[erste]) erste = k;
        // Example: 100 ink pixels, 50 red and 20 blue. That is 70 coloured, so Rot comes first,
        // and 20 reaches 25 % of 70, so Blau is second.
        for (byte k = Rot; k < Anzahl; k++)
            if (k != erste && zaehl[k] >= farbig * 0.25 && (zweite == 0 || zaehl[k] > zaehl[zweite])) zweite = k;
        return erste;
    }
}
