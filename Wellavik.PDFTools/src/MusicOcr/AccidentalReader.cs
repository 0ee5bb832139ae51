using Wellavik.PDFTools.Music;
using Wellavik.PDFTools.Ocr;

namespace Wellavik.PDFTools.MusicOcr;

/// <summary>
/// Liest Kreuze, B und Aufloesungszeichen aus den senkrechten Strichen einer Notenzeile. Zwei Striche nebeneinander
/// mit zwei Querbalken dazwischen sind ein Kreuz (beide auf gleicher Hoehe) oder ein Aufloesungszeichen (der linke
/// hoeher als der rechte); ein einzelner Strich mit einem Bauch rechts unten ist ein B.
/// </summary>
internal static class AccidentalReader
{
    /// <summary>Die gelesenen Vorzeichen rechts von <paramref name="contentStartX"/>; Strichpaare von
    /// Vorzeichengroesse, die sich nicht lesen liessen, stehen in <paramref name="unklar"/>.</summary>
    public static IReadOnlyList<ReadAccidental> Find(OcrImage image, IReadOnlyList<VerticalStroke> strokes,
        DetectedStaff staff, int threshold, double contentStartX, out IReadOnlyList<ReadAccidental> unklar)
    {
        double space = staff.StaffSpace;
        var gelesen = new List<ReadAccidental>();
        var ungelesen = new List<ReadAccidental>();
        var frei = strokes
            .Where(s => s.Left > contentStartX && s.Width <= space * 0.35
                && s.Height >= space * 1.6 && s.Height <= space * 3.6)
            .OrderBy(s => s.Left)
            .ToList();
        var vergeben = new HashSet<VerticalStroke>();

        for (int i = 0; i < frei.Count; i++)
        {
            var a = frei[i];
            if (vergeben.Contains(a))
            {
                continue;
            }
            for (int j = i + 1; j < frei.Count; j++)
            {
                var b = frei[j];
                double luecke = (b.Left - a.Right - 1) / space;
                if (luecke > 1.0)
                {
                    break;
                }
                double verhaeltnis = (double)b.Height / a.Height;
                if (vergeben.Contains(b) || luecke < 0.15 || verhaeltnis < 0.7 || verhaeltnis > 1.4)
                {
                    continue;
                }
                int top = Math.Min(a.Top, b.Top), bottom = Math.Max(a.Bottom, b.Bottom);
                double versatzOben = (b.Top - a.Top) / space, versatzUnten = (b.Bottom - a.Bottom) / space;
                int balken = Balken(image, (a.Right + b.Left) / 2, top, bottom, threshold);
                var art = balken != 2 ? Accidental.None
                    : Math.Abs(versatzOben) <= 0.5 && Math.Abs(versatzUnten) <= 0.5 ? Accidental.Sharp
                    : versatzOben >= 0.6 && versatzUnten >= 0.6 ? Accidental.Natural
                    : Accidental.None;
                double mitte = (top + bottom) / 2.0;
                var zeichen = new ReadAccidental(art, staff.StepsAboveBottomLine(mitte), a.Left, b.Right, top, bottom,
                    b.Right, new[] { a, b });
                (art == Accidental.None ? ungelesen : gelesen).Add(zeichen);
                vergeben.Add(a);
                vergeben.Add(b);
                break;
            }
        }

        foreach (var s in frei)
        {
            if (vergeben.Contains(s) || s.Height > space * 2.9)
            {
                continue;
            }
            if (Bauch(image, s, space, threshold, out int rechts))
            {
                int bauchOben = s.Bottom - (int)Math.Round(space);
                gelesen.Add(new ReadAccidental(Accidental.Flat, staff.StepsAboveBottomLine((bauchOben + s.Bottom) / 2.0),
                    s.Left, rechts, s.Top, s.Bottom, rechts, new[] { s }));
                vergeben.Add(s);
            }
        }

        unklar = ungelesen;
        return gelesen;
    }

    /// <summary>Die Zahl der Tintenlaeufe in Spalte <paramref name="x"/> zwischen <paramref name="top"/> und
    /// <paramref name="bottom"/>.</summary>
    private static int Balken(OcrImage image, int x, int top, int bottom, int threshold)
    {
        int laeufe = 0;
        bool vorher = false;
        for (int y = top; y <= bottom; y++)
        {
            bool tinte = image.At(x, y) >= threshold;
            if (tinte && !vorher)
            {
                laeufe++;
            }
            vorher = tinte;
        }
        return laeufe;
    }

    /// <summary>
    /// Traegt der Strich rechts unten einen Bauch: im unteren Linienabstand rechts vom Strich Tinte, die sich bis
    /// mindestens 0,4 Linienabstaende nach rechts erstreckt, und im oberen Teil rechts vom Strich keine.
    /// </summary>
    private static bool Bauch(OcrImage image, VerticalStroke s, double space, int threshold, out int rechts)
    {
        rechts = s.Right;
        int unten = s.Bottom, oben = s.Bottom - (int)Math.Round(space);
        int weit = s.Right + (int)Math.Ceiling(space);
        for (int x = s.Right + 1; x <= weit; x++)
        {
            bool spalte = false;
            for (int y = oben; y <= unten && !spalte; y++)
            {
                spalte = image.At(x, y) >= threshold;
            }
            if (!spalte)
            {
                break;
            }
            rechts = x;
        }
        if (rechts - s.Right < space * 0.4)
        {
            return false;
        }
        int kopf = s.Top + (int)Math.Round(space * 0.8);
        for (int y = s.Top; y < Math.Min(kopf, oben); y++)
        {
            for (int x = s.Right + 2; x <= s.Right + (int)Math.Round(space * 0.5); x++)
            {
                if (image.At(x, y) >= threshold)
                {
                    return false;
                }
            }
        }
        return true;
    }
}
