using Wellavik.PDFTools.Ocr;

namespace Wellavik.PDFTools.MusicOcr;

/// <summary>
/// Liest <b>Bindebögen</b> (binary tie) in einem Takt.
/// </summary>
/// <remarks>
/// <para>
/// Ein Bogen besteht aus dünnen Stücken: Drei Viertel der Tintenspalten sind
/// niedriger als 0,45 Zeilenabstände. Mehrere aneinander anschließende Stücke,
/// deren Höhen an der Nahtstelle zusammenpassen, bilden <b>einen</b> Bogen.
/// </para>
/// <para>
/// Ob ein Bogen vorliegt, entscheidet sein Höhenprofil: Die Mitte muss sich
/// deutlich nach oben <i>oder</i> nach unten von beiden Enden absetzen.
/// </para>
/// </remarks>
internal static class ArcReader
{
    /// <summary>Sucht im Takt die Bögen und liest sie.</summary>
    public static List<ReadArc> Finde(
        OcrImage bild,
        IReadOnlyList<MusicSymbolCandidate> kandidaten,
        DetectedStaff staff,
        int threshold)
    {
        var space = staff.StaffSpace;

        // Dünne Stücke: niedriger als der Notenkopf, nicht vollflächig von Tinte.
        var duenn = kandidaten
            .Where(c => c.HeightInSpaces <= 2.5
                        && c.WidthInSpaces >= 0.25
                        && c.InkRatio <= 0.6
                        && Duenn(bild, c.Box, space, threshold))
            .OrderBy(c => c.Box.X)
            .ToList();

        var bögen = new List<ReadArc>();
        // A piece is marked only when its group is accepted as an arc. Pieces of a rejected group
        // stay free for later groups.
        var belegt = new bool[duenn.Count];

        for (var start = 0; start < duenn.Count; start++)
        {
            if (belegt[start])
                continue;

            // Geschwisterstücke gehören zu einem Bogen, wenn die Lücke zwischen
            // ihnen klein ist und ihre Höhen an der Nahtstelle zusammenpassen.
            var gruppe = new List<int> { start };
            // Each seam is measured from the last piece added, not from the previous piece in x
            // order.
            var letz = start;
            for (var i = start + 1; i < duenn.Count; i++)
            {
                if (belegt[i])
                    continue;
                var a = duenn[letz];
                var b = duenn[i];
                // The pieces are sorted by left edge, so the gap to any later piece is never
                // smaller, and the break below can end the search.
                var luecke = b.Box.X - (a.Box.X + a.Box.Width);

                // Eine Lücke von mehr als 0,9 Zeilenabständen trennt die Bögen.
                if (luecke > space * 0.9)
                    break;

                // An overlap of more than one pixel skips the piece but keeps the group open. A
                // seam column without ink gives NaN, which fails the comparison, so that piece is
                // not joined. With space 10 the seam heights may differ by 4.5 px.
                if (luecke >= -1
                    && Math.Abs(Hoehe(bild, a.Box, a.Box.X + a.Box.Width - 1, threshold)
                                - Hoehe(bild, b.Box, b.Box.X, threshold)) <= space * 0.45)
                {
                    gruppe.Add(i);
                    letz = i;
                }
            }

            var teile = gruppe.Select(k => duenn[k]).ToList();
            var bogen = AlsBogen(bild, teile, space, threshold);
            if (bogen != null)
            {
                foreach (var k in gruppe)
                    belegt[k] = true;
                bögen.Add(bogen);
            }
        }
        return bögen;
    }

    /// <summary>
    /// Prüft, ob mindestens drei Viertel der Tintenspalten der Box nicht höher
    /// als 0,45 Zeilenabstände sind.
    /// </summary>
    private static bool Duenn(OcrImage bild, OcrBox box, double space, int threshold)
    {
        var inkCols = 0;
        var thinCols = 0;
        for (var x = box.X; x < box.X + box.Width; x++)
        {
            var top = -1;
            var bot = -1;
            for (var y = box.Y; y < box.Y + box.Height; y++)
                if (bild.At(x, y) >= threshold)
                {
                    if (top < 0) top = y;
                    bot = y;
                }
            if (top < 0) continue;
            inkCols++;
            if (bot - top + 1 <= space * 0.45) thinCols++;
        }
        // This is the integer form of "at least three quarters": 8 ink columns need 6 thin ones.
        // The span runs from the top ink pixel to the bottom one, gaps included.
        return inkCols > 0 && thinCols * 4 >= inkCols * 3;
    }

    /// <summary>Mittlere Höhe der Tinte in der Spalte; NaN, wenn die Spalte keine Tinte hat.</summary>
    private static double Hoehe(OcrImage bild, OcrBox box, int x, int threshold)
    {
        var sum = 0.0;
        var n = 0;
        for (var y = box.Y; y < box.Y + box.Height; y++)
            if (bild.At(x, y) >= threshold)
            {
                sum += y;
                n++;
            }
        // Image rows grow downward, so a larger value is lower on the page.
        return n == 0 ? double.NaN : sum / n;
    }

    /// <summary>
    /// Deutet die Stücke als Bogen oder lehnt sie ab.
    /// </summary>
    /// <remarks>
    /// Verglichen werden die mittleren Höhen der beiden Enden (je 12 % der Breite)
    /// mit dem Höhenprofil der Mitte (20 % bis 80 % der Breite).
    /// </remarks>
    private static ReadArc? AlsBogen(OcrImage bild, List<MusicSymbolCandidate> teile, double space, int threshold)
    {
        var links = teile.Min(t => t.Box.X);
        var rechts = teile.Max(t => t.Box.X + t.Box.Width - 1);
        if (rechts - links + 1 < space * 1.2) // eine Markierung, kein Bogen
            return null;

        // Tinte je Spalte der Teile, vertikaler Scheitel.
        var profil = new List<(int x, double hoehe)>();
        // Overlapping pieces can add two entries for the same column.
        foreach (var t in teile)
            for (var x = t.Box.X; x < t.Box.X + t.Box.Width; x++)
            {
                var h = Hoehe(bild, t.Box, x, threshold);
                if (!double.IsNaN(h))
                    profil.Add((x, h));
            }
        if (profil.Count < 4)
            return null;
        profil.Sort((a, b) => a.x.CompareTo(b.x));

        double breite = rechts - links + 1;

        double Mittel(double von, double bis)
        {
            var werte = profil
                .Where(p => p.x >= links + breite * von && p.x <= links + breite * bis)
                .Select(p => p.hoehe)
                .ToList();
            return werte.Count == 0 ? double.NaN : werte.Average();
        }

        // With a width of 50 px, each end takes the columns up to 6 px from its edge, and the
        // middle takes the columns from 10 to 40 px in.
        var anfang = Mittel(0, 0.12);
        var ende = Mittel(0.88, 1);
        if (double.IsNaN(anfang) || double.IsNaN(ende))
            return null;

        var mitte = profil
            .Where(p => p.x >= links + breite * 0.2 && p.x <= links + breite * 0.8)
            .ToList();
        if (mitte.Count == 0)
            return null;

        var tiefste = mitte.Max(p => p.hoehe);
        var hoechste = mitte.Min(p => p.hoehe);
        // Exactly one direction must hold. Either the lowest point of the middle is at least 0.1
        // spaces below the lower end, or its highest point is at least 0.1 spaces above the higher
        // end. With space 10 that is 1 px.
        var abwaerts = tiefste - Math.Max(anfang, ende) >= space * 0.1;
        var aufwaerts = Math.Min(anfang, ende) - hoechste >= space * 0.1;
        if (aufwaerts == abwaerts)
            return null; // keine klare Beule oder beide Seiten

        return new ReadArc(links, anfang, rechts, ende, teile);
    }
}
