using Wellavik.PDFTools.Ocr;

namespace Wellavik.PDFTools.MusicOcr;

/// <summary>
/// Findet Mehrtaktpausen: einen dicken waagrechten Balken um die Mittellinie, mindestens zwei Linienabstaende breit,
/// mit senkrechten Serifen an beiden Enden; die Zahl darueber wird mit den Ziffernvorlagen der Taktangaben gelesen.
/// </summary>
internal static class MultiRestReader
{
    public static IReadOnlyList<ReadMultiRest> Finde(OcrImage image, IReadOnlyList<MusicSymbolCandidate> symbols,
        IReadOnlyList<VerticalStroke> strokes, DetectedStaff staff, int threshold)
    {
        double space = staff.StaffSpace;
        var pausen = new List<ReadMultiRest>();
        foreach (var c in symbols)
        {
            if (c.WidthInSpaces < 2.0 || c.HeightInSpaces < 0.3 || c.HeightInSpaces > 1.5 || c.InkRatio < 0.7
                || Math.Abs(staff.StepsAboveBottomLine(c.CentreY) - 4) > 1.0)
            {
                continue;
            }
            int links = c.Box.X, rechts = c.Box.Right - 1;
            // Die Serifen: je ein senkrechter Strich an jedem Ende des Balkens.
            bool Serife(double x) => strokes.Any(s => Math.Abs(s.CentreX - x) <= space * 0.5
                && s.Top <= c.Box.Y && s.Bottom >= c.Box.Bottom - 1 && s.Height <= space * 4.5);
            if (!Serife(links) || !Serife(rechts))
            {
                continue;
            }
            pausen.Add(new ReadMultiRest(links, rechts, (links + rechts) / 2.0, Zahl(image, symbols, staff, links, rechts, threshold)));
        }
        return pausen;
    }

    /// <summary>Die Zahl ueber der Notenzeile zwischen den Enden des Balkens, Ziffer fuer Ziffer von links; ist eine
    /// Ziffer nicht sicher lesbar, keine.</summary>
    private static int? Zahl(OcrImage image, IReadOnlyList<MusicSymbolCandidate> symbols, DetectedStaff staff,
        int links, int rechts, int threshold)
    {
        double space = staff.StaffSpace;
        var ziffern = symbols
            .Where(s => s.Box.Bottom - 1 < staff.TopLineY && s.Box.Bottom - 1 >= staff.TopLineY - space * 3
                && s.CentreX >= links && s.CentreX <= rechts && s.HeightInSpaces >= 0.8)
            .OrderBy(s => s.Box.X)
            .ToList();
        if (ziffern.Count == 0)
        {
            return null;
        }
        int zahl = 0;
        foreach (var z in ziffern)
        {
            var (ziffer, _) = TimeSignatureReader.ZifferAus(image, z.Box, threshold, TimeSignatureReader.TaktZiffern);
            if (ziffer is not int wert)
            {
                return null;
            }
            zahl = zahl * 10 + wert;
        }
        return zahl;
    }
}
