using Wellavik.PDFTools.Ocr;

namespace Wellavik.PDFTools.MusicOcr;

/// <summary>Findet die zusammenhaengenden Gebilde um eine Notenzeile und misst sie in Linienabstaenden.</summary>
internal static class MusicSymbolFinder
{
    /// <summary>Wie weit ueber und unter der Zeile gesucht wird, in Linienabstaenden.</summary>
    private const double Reichweite = 4.0;

    public static IReadOnlyList<MusicSymbolCandidate> Find(OcrImage image, DetectedStaff staff, MusicRecognitionOptions options)
        => Find(image, staff, options, out _);

    /// <summary>
    /// Die Gebilde der Zeile von links nach rechts. Mit <see cref="MusicRecognitionOptions.IgnoreTextBands"/> fallen
    /// Gebilde in Textbaendern ausserhalb der Zeile weg (mindestens vier Gebilde bis zwei Linienabstaende hoch, ganz
    /// ueber oder unter der Zeile, deren Unterkanten auf einer Hoehe liegen); sie stehen in <paramref name="imTextband"/>.
    /// </summary>
    public static IReadOnlyList<MusicSymbolCandidate> Find(OcrImage image, DetectedStaff staff, MusicRecognitionOptions options,
        out IReadOnlyList<MusicSymbolCandidate> imTextband)
    {
        double space = staff.StaffSpace;
        int threshold = options.InkThreshold;
        int x0 = Math.Max(0, (int)Math.Floor(staff.Left - space * 2));
        int x1 = Math.Min(image.Width, (int)Math.Ceiling(staff.Right + space * 2) + 1);
        int y0 = Math.Max(0, (int)Math.Floor(staff.TopLineY - space * Reichweite));
        int y1 = Math.Min(image.Height, (int)Math.Ceiling(staff.BottomLineY + space * Reichweite) + 1);
        var kandidaten = new List<MusicSymbolCandidate>();
        if (x1 <= x0 || y1 <= y0 || space <= 0)
        {
            imTextband = Array.Empty<MusicSymbolCandidate>();
            return kandidaten;
        }
        var ausschnitt = image.Crop(new OcrBox(x0, y0, x1 - x0, y1 - y0));
        double klein = space * 0.2;
        foreach (var teil in OcrConnectedComponents.Find(ausschnitt, threshold))
        {
            if (teil.Width < klein && teil.Height < klein)
            {
                continue;
            }
            var box = new OcrBox(teil.X + x0, teil.Y + y0, teil.Width, teil.Height);
            kandidaten.Add(new MusicSymbolCandidate(box, box.Width / space, box.Height / space, InkRatio(image, box, threshold)));
        }
        kandidaten.Sort((a, b) => a.Box.X.CompareTo(b.Box.X));

        var textband = new List<MusicSymbolCandidate>();
        if (options.IgnoreTextBands)
        {
            var draussen = kandidaten.Where(c => c.HeightInSpaces <= 2.0
                && (c.Box.Bottom - 1 < staff.TopLineY - space * 1.5 || c.Box.Y > staff.BottomLineY + space * 1.5)).ToList();
            foreach (var c in draussen)
            {
                int gleicheZeile = draussen.Count(d => Math.Abs(d.Box.Bottom - c.Box.Bottom) <= space * 0.35);
                if (gleicheZeile >= 4)
                {
                    textband.Add(c);
                }
            }
            kandidaten.RemoveAll(textband.Contains);
        }
        imTextband = textband;
        return kandidaten;
    }

    /// <summary>Der Anteil der Tintenpunkte an der Flaeche von <paramref name="box"/>.</summary>
    public static double InkRatio(OcrImage image, OcrBox box, int threshold)
    {
        if (box.Width <= 0 || box.Height <= 0)
        {
            return 0;
        }
        int tinte = 0;
        for (int y = box.Y; y < box.Bottom; y++)
        {
            for (int x = box.X; x < box.Right; x++)
            {
                if (image.At(x, y) >= threshold)
                {
                    tinte++;
                }
            }
        }
        return (double)tinte / ((long)box.Width * box.Height);
    }

    /// <summary>
    /// Sieht das Gebilde wie ein Notenkopf aus: ein liegendes Oval, hoechstens gut doppelt so breit wie hoch, mit
    /// genug Tinte, deren groesster Teil in der eingeschriebenen Ellipse liegt.
    /// </summary>
    public static bool LooksLikeNotehead(OcrImage image, OcrBox box, int threshold)
    {
        if (box.Width <= 1 || box.Height <= 1)
        {
            return false;
        }
        double seiten = (double)box.Width / box.Height;
        if (seiten < 0.8 || seiten > 2.2 || InkRatio(image, box, threshold) < 0.3)
        {
            return false;
        }
        double rx = box.Width / 2.0, ry = box.Height / 2.0;
        int innen = 0, aussen = 0, aussenFlaeche = 0;
        for (int y = box.Y; y < box.Bottom; y++)
        {
            for (int x = box.X; x < box.Right; x++)
            {
                double dx = (x + 0.5 - box.X - rx) / rx, dy = (y + 0.5 - box.Y - ry) / ry;
                bool inEllipse = dx * dx + dy * dy <= 1;
                bool tinte = image.At(x, y) >= threshold;
                if (inEllipse)
                {
                    innen += tinte ? 1 : 0;
                }
                else
                {
                    aussenFlaeche++;
                    aussen += tinte ? 1 : 0;
                }
            }
        }
        // Die Ecken ausserhalb der Ellipse tragen bei einem Kopf weniger Tinte als das Innere.
        return innen > 0 && (aussenFlaeche == 0 || (double)aussen / aussenFlaeche <= 0.5);
    }
}
