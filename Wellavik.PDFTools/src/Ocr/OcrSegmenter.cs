namespace Wellavik.PDFTools.Ocr;

/// <summary>
/// Zerlegt ein Seitenbild in Zeilen, Woerter und Glyphen: ein kleiner Teil dicht ueber oder unter einer
/// Zusammenhangskomponente (i-Punkt und Stamm) bildet mit ihr eine Glyphe; Glyphen, die sich senkrecht ueberdecken, eine Zeile; eine Luecke ab der
/// Wortluecke trennt Woerter.
/// </summary>
internal static class OcrSegmenter
{
    public static OcrSegmentedPage Segment(OcrImage image, OcrSegmentationOptions? options)
    {
        ArgumentNullException.ThrowIfNull(image);
        var o = options ?? new OcrSegmentationOptions();
        var glyphen = Glyphen(OcrConnectedComponents.Find(image, o.InkThreshold));

        // Zeilen: von oben nach unten; eine Glyphe gehoert zur Zeile, deren Hoehenbereich ihre Mitte trifft.
        var zeilen = new List<List<OcrBox>>();
        var bereiche = new List<(int Top, int Bottom)>();
        foreach (var g in glyphen.OrderBy(b => b.Y))
        {
            int mitte = g.Y + g.Height / 2;
            int k = bereiche.FindIndex(z => mitte >= z.Top && mitte < z.Bottom);
            if (k < 0)
            {
                zeilen.Add(new List<OcrBox> { g });
                bereiche.Add((g.Y, g.Bottom));
            }
            else
            {
                zeilen[k].Add(g);
                bereiche[k] = (Math.Min(bereiche[k].Top, g.Y), Math.Max(bereiche[k].Bottom, g.Bottom));
            }
        }

        var lines = new List<OcrSegmentedLine>();
        foreach (var zeile in zeilen.OrderBy(z => z.Min(b => b.Y)))
        {
            zeile.Sort((a, b) => a.X.CompareTo(b.X));
            int luecke = WordGap(zeile, o.WordGapFactor);
            var words = new List<OcrSegmentedWord>();
            var wort = new List<OcrBox> { zeile[0] };
            for (int i = 1; i < zeile.Count; i++)
            {
                if (zeile[i].X - wort.Max(b => b.Right) > luecke)
                {
                    words.Add(new OcrSegmentedWord(Vereint(wort), wort.Select(b => new OcrGlyphBox(b)).ToList()));
                    wort = new List<OcrBox>();
                }
                wort.Add(zeile[i]);
            }
            words.Add(new OcrSegmentedWord(Vereint(wort), wort.Select(b => new OcrGlyphBox(b)).ToList()));
            lines.Add(new OcrSegmentedLine(Vereint(zeile), words));
        }
        return new OcrSegmentedPage(lines);
    }

    /// <summary>Die Wortluecke in Pixeln: das Vielfache <paramref name="factor"/> der mittleren (Median-)Hoehe der
    /// Glyphen.</summary>
    public static int WordGap(IReadOnlyList<OcrBox> boxes, double factor)
    {
        if (boxes.Count == 0)
        {
            return 0;
        }
        var hoehen = boxes.Select(b => b.Height).Order().ToArray();
        return (int)Math.Round(factor * hoehen[hoehen.Length / 2]);
    }

    /// <summary>Das Geviert einer CJK-Zeile: die groesste Hoehe ihrer Teile.</summary>
    public static double CjkEm(IReadOnlyList<OcrBox> parts) => parts.Count == 0 ? 0 : parts.Max(p => p.Height);

    /// <summary>
    /// Gruppiert die Teile einer CJK-Zeile von links zu Zeichenzellen: benachbarte Teile, deren gemeinsamer Rahmen
    /// hoechstens 1,2 Geviert breit ist, duerfen eine Zelle bilden; gewaehlt wird die Gruppierung mit der hoechsten
    /// Summe der Bewertungen.
    /// </summary>
    public static IReadOnlyList<OcrBox> GroupCjkCells(IReadOnlyList<OcrBox> parts, Func<OcrBox, double> score, double em)
    {
        var teile = parts.OrderBy(p => p.X).ToList();
        int n = teile.Count;
        var best = new double[n + 1];
        var von = new int[n + 1];
        for (int j = 1; j <= n; j++)
        {
            best[j] = double.NegativeInfinity;
            for (int i = j - 1; i >= 0; i--)
            {
                var zelle = Vereint(teile.GetRange(i, j - i));
                // Ein einzelnes Teil ist immer eine Zelle; mehrere nur bis 1,2 Geviert Breite.
                if (j - i > 1 && zelle.Width > 1.2 * em)
                {
                    break;
                }
                double wert = best[i] + score(zelle);
                if (wert > best[j])
                {
                    best[j] = wert;
                    von[j] = i;
                }
            }
        }
        var zellen = new List<OcrBox>();
        for (int j = n; j > 0; j = von[j])
        {
            zellen.Add(Vereint(teile.GetRange(von[j], j - von[j])));
        }
        zellen.Reverse();
        return zellen;
    }

    /// <summary>Komponenten, die sich waagrecht zu mehr als der Haelfte der schmaleren ueberdecken, werden eine
    /// Glyphe, wenn die kleinere hoechstens halb so hoch ist und hoechstens die halbe Hoehe der groesseren entfernt
    /// liegt.</summary>
    private static List<OcrBox> Glyphen(IReadOnlyList<OcrBox> komponenten)
    {
        var glyphen = new List<OcrBox>();
        foreach (var k in komponenten.OrderBy(b => b.X))
        {
            // Nur ein kleiner Teil (Punkt, Akzent: hoechstens halb so hoch) dicht ueber oder unter einem grossen; zwei
            // Buchstaben uebereinander in benachbarten Zeilen bleiben getrennt.
            int treffer = glyphen.FindLastIndex(g =>
                Math.Min(g.Right, k.Right) - Math.Max(g.X, k.X) > Math.Min(g.Width, k.Width) / 2.0
                && 2 * Math.Min(g.Height, k.Height) <= Math.Max(g.Height, k.Height)
                && Math.Max(g.Y, k.Y) - Math.Min(g.Bottom, k.Bottom) <= Math.Max(g.Height, k.Height) / 2.0);
            if (treffer >= 0)
            {
                glyphen[treffer] = Vereint(new[] { glyphen[treffer], k });
            }
            else
            {
                glyphen.Add(k);
            }
        }
        return glyphen;
    }

    private static OcrBox Vereint(IReadOnlyList<OcrBox> boxen)
    {
        int x0 = boxen.Min(b => b.X), y0 = boxen.Min(b => b.Y);
        return new OcrBox(x0, y0, boxen.Max(b => b.Right) - x0, boxen.Max(b => b.Bottom) - y0);
    }
}
