namespace AlnoTo.Layout;

/// <summary>Zeichnet den Schatten einer Kontur, hart oder weichgezeichnet.</summary>
public static class SilhouetteShadow
{
    /// <summary>
    /// Zeichnet die um <paramref name="dx"/>/<paramref name="dy"/> verschobenen
    /// Konturen auf <paramref name="canvas"/>. Bei positivem <paramref name="blur"/>
    /// werden sie gerastert, mit der Streuung <paramref name="blur"/>/2
    /// weichgezeichnet und mit der Deckkraft als RGBA-Bild gezeichnet. Sonst
    /// werden sie mit der Deckkraft als Flaeche gefuellt.
    /// </summary>
    /// <param name="canvas">Zeichenflaeche in Seitenkoordinaten.</param>
    /// <param name="contours">Geschlossene Konturen; solche mit weniger als drei Punkten entfallen.</param>
    /// <param name="evenOdd">true fuer die Gerade-Ungerade-Regel.</param>
    /// <param name="dx">Horizontaler Versatz in Seitenpunkten.</param>
    /// <param name="dy">Vertikaler Versatz in Seitenpunkten.</param>
    /// <param name="color">Schattenfarbe 0..1: Grauwert, RGB oder CMYK.</param>
    /// <param name="opacity">Deckkraft des Schattens 0..1.</param>
    /// <param name="blur">
    /// Weichzeichnungsweite in Seitenpunkten; kleiner oder gleich 0 zeichnet die
    /// harte Kontur.
    /// </param>
    public static void Draw(IZeichenflaeche canvas,
        IReadOnlyList<IReadOnlyList<(double X, double Y)>> contours, bool evenOdd,
        double dx, double dy, IReadOnlyList<double> color, double opacity, double blur)
    {
        // A NaN opacity counts as 0, so nothing is drawn.
        double opacity0 = double.IsFinite(opacity) ? Math.Clamp(opacity, 0, 1) : 0;
        if (opacity0 <= 0 || !double.IsFinite(dx) || !double.IsFinite(dy))
            return;
        // Contours with fewer than three points or any non-finite point are dropped. The rest are
        // copied with the offset, leaving the caller's lists untouched.
        var contours0 = contours
            .Where(k => k.Count >= 3 && k.All(p => double.IsFinite(p.X) && double.IsFinite(p.Y)))
            .Select(k =>
            {
                var moved = new List<(double X, double Y)>();
                moved.AddRange(k.Select(p => (p.X + dx, p.Y + dy)));
                return (IReadOnlyList<(double X, double Y)>)moved;
            })
            .ToList();
        if (contours0.Count == 0)
            return;

        // The negated test also routes a NaN blur to the hard shape, and the finiteness check does
        // the same for an infinite blur.
        if (!(blur > 0) || !double.IsFinite(blur))
        {
            // Save and Restore keep the opacity and fill colour from carrying over to later
            // drawing.
            canvas.Save();
            if (opacity0 < 1)
                canvas.SetOpacity(opacity0);
            canvas.SetFillColor(color);
            foreach (var contour in contours0)
            {
                canvas.MoveTo(contour[0].X, contour[0].Y);
                for (int i = 1; i < contour.Count; i++)
                    canvas.LineTo(contour[i].X, contour[i].Y);
                canvas.ClosePath();
            }
            // All contours form one path, so the fill rule sees holes made by separate contours.
            if (evenOdd)
                canvas.FillPathEvenOdd();
            else
                canvas.FillPath();
            canvas.Restore();
            return;
        }

        double left = contours0.Min(k => k.Min(p => p.X));
        double right = contours0.Max(k => k.Max(p => p.X));
        double bottom = contours0.Min(k => k.Min(p => p.Y));
        double top = contours0.Max(k => k.Max(p => p.Y));
        // The margin leaves room for the spread. Sigma is blur / 2, so 1.5 × blur is three sigma,
        // plus one point; for example, blur 4 gives 7 points on each side.
        double guard = blur * 1.5 + 1;
        var raster = SilhouetteRaster.Rasterize(
            contours0, evenOdd,
            left - guard, bottom - guard, right - left + 2 * guard, top - bottom + 2 * guard, 3);
        if (raster is null)
            return;
        // The copy leaves the raster's own coverage as rasterized.
        var alpha = (float[])raster.Coverage.Clone();
        SilhouetteRaster.GaussBlur(alpha, raster.Width, raster.Height, blur / 2, raster.Resolution);
        for (int i = 0; i < alpha.Length; i++)
            alpha[i] = (float)(Math.Clamp(alpha[i], 0f, 1f) * opacity0);
        raster.DrawColor(canvas, alpha, AlsRgb(color));
    }

    /// <summary>Grauwert, RGB oder CMYK nach RGB 0..1; andere Laengen ergeben Schwarz.</summary>
    public static IReadOnlyList<double> AlsRgb(IReadOnlyList<double> farbe) =>
        farbe.Count switch
        {
            >= 3 when farbe.Count is 4 =>
                [(1 - farbe[0]) * (1 - farbe[3]), (1 - farbe[1]) * (1 - farbe[3]),
                    (1 - farbe[2]) * (1 - farbe[3])],
            >= 3 => [farbe[0], farbe[1], farbe[2]],
            1 => [farbe[0], farbe[0], farbe[0]],
            _ => new double[3],
        };
}
