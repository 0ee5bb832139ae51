using Wellavik.PDFTools.Ocr;

namespace Wellavik.PDFTools.MusicOcr;

/// <summary>
/// Sucht die fuenflinigen Notenzeilen eines Blattes: Zeilen mit einem langen waagrechten Tintenlauf bilden Linien; fuenf Linien in gleichem Abstand bilden eine Notenzeile.
/// </summary>
internal static class StaffDetector
{
    /// <summary>Die groesste Schraeglage in Grad, die beim Entzerren gesucht wird.</summary>
    private const double GroessterWinkel = 5.0;

    /// <summary>
    /// Richtet das Blatt (bei <see cref="MusicRecognitionOptions.Deskew"/>) gerade und sucht darauf die Notenzeilen.
    /// <paramref name="aufrecht"/> ist das gedrehte Blatt, <paramref name="grad"/> der Winkel, um den gedreht wurde.
    /// </summary>
    public static IReadOnlyList<DetectedStaff> Detect(OcrImage image, MusicRecognitionOptions options,
        out OcrImage aufrecht, out double grad)
    {
        grad = options.Deskew ? -Math.Round(Schraeglage(image, options.InkThreshold), 2) : 0;
        if (Math.Abs(grad) < 0.05)
        {
            grad = 0;
        }
        aufrecht = grad != 0 ? OcrImageRotation.Rotate(image, grad) : image;
        return Detect(aufrecht, options with { Deskew = false }, out _);
    }

    /// <summary>Sucht die Notenzeilen von oben nach unten; <paramref name="schraeglage"/> ist die gemessene
    /// Neigung der Linien in Grad (positiv: nach rechts abfallend), das Bild selbst wird nicht gedreht.</summary>
    public static IReadOnlyList<DetectedStaff> Detect(OcrImage image, MusicRecognitionOptions options,
        out double schraeglage)
    {
        int threshold = options.InkThreshold;
        schraeglage = options.Deskew ? Schraeglage(image, threshold) : 0;
        var staves = new List<DetectedStaff>();
        if (image.Width == 0 || image.Height == 0)
        {
            return staves;
        }

        // Je Zeile der laengste waagrechte Tintenlauf; Linienzeilen tragen einen Lauf von mindestens einem Zwoelftel
        // der Bildbreite (mindestens 16 Punkte), so dass auch eine kurze letzte Notenzeile zaehlt.
        var zeilen = new int[image.Height];
        for (int y = 0; y < image.Height; y++)
        {
            int lauf = 0, laengster = 0;
            for (int x = 0; x < image.Width; x++)
            {
                lauf = image.Ink[y * image.Width + x] >= threshold ? lauf + 1 : 0;
                laengster = Math.Max(laengster, lauf);
            }
            zeilen[y] = laengster;
        }
        int mindestens = Math.Max(16, image.Width / 12);

        // Linien: zusammenhaengende Linienzeilen, ihre Mitte nach der Lauflaenge gewichtet.
        var linien = new List<(double Mitte, int Dicke)>();
        for (int y = 0; y < image.Height;)
        {
            if (zeilen[y] < mindestens)
            {
                y++;
                continue;
            }
            int von = y;
            double summe = 0, gewicht = 0;
            for (; y < image.Height && zeilen[y] >= mindestens; y++)
            {
                summe += (double)y * zeilen[y];
                gewicht += zeilen[y];
            }
            linien.Add((summe / gewicht, y - von));
        }

        for (int i = 0; i + 4 < linien.Count;)
        {
            var fuenf = linien.GetRange(i, 5);
            double abstand = (fuenf[4].Mitte - fuenf[0].Mitte) / 4;
            double dicke = fuenf.Average(l => l.Dicke);
            bool gleich = abstand > dicke * 2 && abstand >= 3;
            for (int k = 1; k < 5 && gleich; k++)
            {
                gleich = Math.Abs(fuenf[k].Mitte - fuenf[k - 1].Mitte - abstand) <= abstand * 0.25;
            }
            if (!gleich)
            {
                i++;
                continue;
            }
            var lineY = fuenf.Select(l => l.Mitte).ToArray();
            int staerke = Math.Max(1, (int)Math.Round(dicke));
            if (Ausdehnung(image, lineY, staerke, threshold, out int links, out int rechts))
            {
                staves.Add(new DetectedStaff(lineY, links, rechts, staerke));
            }
            i += 5;
        }
        return staves;
    }

    /// <summary>Die Spalten, in denen mindestens vier der fuenf Linien Tinte tragen: die erste und die letzte.</summary>
    private static bool Ausdehnung(OcrImage image, double[] lineY, int dicke, int threshold, out int links, out int rechts)
    {
        links = -1;
        rechts = -1;
        int rand = dicke / 2 + 1;
        for (int x = 0; x < image.Width; x++)
        {
            int getroffen = 0;
            foreach (double ly in lineY)
            {
                int mitte = (int)Math.Round(ly);
                for (int y = mitte - rand; y <= mitte + rand; y++)
                {
                    if (image.At(x, y) >= threshold)
                    {
                        getroffen++;
                        break;
                    }
                }
            }
            if (getroffen >= 4)
            {
                if (links < 0)
                {
                    links = x;
                }
                rechts = x;
            }
        }
        return links >= 0 && rechts > links;
    }

    /// <summary>
    /// Die Neigung der Linien in Grad: der Winkel, unter dem die Tinte, schraeg auf die Zeilen projiziert, die
    /// schaerfsten Spitzen ergibt (Summe der Quadrate der Zeilensummen), in Schritten von 0,1 Grad.
    /// </summary>
    private static double Schraeglage(OcrImage image, int threshold)
    {
        var punkte = new List<(int X, int Y)>();
        for (int y = 0; y < image.Height; y++)
        {
            for (int x = 0; x < image.Width; x++)
            {
                if (image.Ink[y * image.Width + x] >= threshold)
                {
                    punkte.Add((x, y));
                }
            }
        }
        if (punkte.Count == 0)
        {
            return 0;
        }
        // Hoechstens 200000 Punkte, gleichmaessig ausgewaehlt.
        int schritt = Math.Max(1, punkte.Count / 200_000);
        int rand = (int)Math.Ceiling(image.Width * Math.Tan(GroessterWinkel * Math.PI / 180)) + 1;
        var summen = new long[image.Height + 2 * rand];
        double besterWinkel = 0;
        double besteSchaerfe = -1;
        for (int zehntel = (int)(-GroessterWinkel * 10); zehntel <= GroessterWinkel * 10; zehntel++)
        {
            double tan = Math.Tan(zehntel / 10.0 * Math.PI / 180);
            Array.Clear(summen);
            for (int i = 0; i < punkte.Count; i += schritt)
            {
                var (x, y) = punkte[i];
                summen[(int)Math.Round(y - x * tan) + rand]++;
            }
            double schaerfe = 0;
            foreach (long s in summen)
            {
                schaerfe += (double)s * s;
            }
            // Bei gleicher Schaerfe gilt der kleinere Winkel.
            if (schaerfe > besteSchaerfe * (1 + 1e-9) || (Math.Abs(schaerfe - besteSchaerfe) <= besteSchaerfe * 1e-9 && Math.Abs(zehntel) < Math.Abs(besterWinkel * 10)))
            {
                besteSchaerfe = schaerfe;
                besterWinkel = zehntel / 10.0;
            }
        }
        return besterWinkel;
    }
}
