using AlnoTo.Fonts;

namespace AlnoTo.Layout;

/// <summary>
/// Eine Deckungsmaske ueber einer rechteckigen Huelle. Die Konturen werden mit
/// <see cref="Resolution"/> Pixeln je Seitenpunkt gerastert, nach Nullwindungs-
/// oder Gerade-Ungerade-Regel. Je Pixelzeile werden vier Abtastzeilen
/// geschnitten, und jede Spanne traegt ihre Teilflaeche an den Randpixeln bei.
/// So ergibt sich eine Deckung von 0 bis 1 mit weichem Rand.
/// </summary>
/// <remarks>
/// Pixelzeile 0 liegt beim groessten y-Wert der Leinwand.
/// </remarks>
public sealed class SilhouetteRaster
{
    /// <summary>Groesste Seitenlaenge der Leinwand in Pixeln.</summary>
    private const int MaxDimension = 1600;

    /// <summary>Abtastzeilen je Pixelzeile.</summary>
    private const int SubRows = 4;

    private SilhouetteRaster(double originX, double originY, double resolution,
        int width, int height, float[] coverage)
    {
        OriginX = originX;
        OriginY = originY;
        Resolution = resolution;
        Width = width;
        Height = height;
        Coverage = coverage;
    }

    /// <summary>Linker Rand der Leinwand in Seitenkoordinaten.</summary>
    public double OriginX { get; }

    /// <summary>Kleinster y-Wert der Leinwand in Seitenkoordinaten.</summary>
    public double OriginY { get; }

    /// <summary>Aufloesung in Pixeln je Seitenpunkt.</summary>
    public double Resolution { get; }

    /// <summary>Breite der Leinwand in Pixeln.</summary>
    public int Width { get; }

    /// <summary>Hoehe der Leinwand in Pixeln.</summary>
    public int Height { get; }

    /// <summary>
    /// Deckung je Pixel, zeilenweise, 0..1 mit weichem Rand.
    /// </summary>
    public float[] Coverage { get; }

    /// <summary>Breite der Leinwand in Seitenpunkten.</summary>
    public double WidthPoints => Width / Resolution;

    /// <summary>Hoehe der Leinwand in Seitenpunkten.</summary>
    public double HeightPoints => Height / Resolution;

    /// <summary>
    /// Rastert die Konturen auf einer Leinwand ueber der angegebenen Huelle. Bei
    /// <paramref name="evenOdd"/> gilt die Gerade-Ungerade-Regel, sonst die
    /// Nullwindungsregel. Gibt null zurueck, wenn die Huelle keine Leinwand ergibt.
    /// </summary>
    /// <param name="contours">
    /// Geschlossene Konturen als Punktfolgen in Seitenkoordinaten; Kurven sind
    /// vorher in Strecken aufzuloesen.
    /// </param>
    /// <param name="evenOdd">true fuer die Gerade-Ungerade-Regel.</param>
    /// <param name="left">Linker Rand der Huelle in Seitenkoordinaten.</param>
    /// <param name="bottom">Kleinster y-Wert der Huelle in Seitenkoordinaten.</param>
    /// <param name="width">Breite der Huelle in Seitenpunkten.</param>
    /// <param name="height">Hoehe der Huelle in Seitenpunkten.</param>
    /// <param name="resolution">
    /// Pixel je Seitenpunkt; sinkt bei grosser Huelle, damit die Leinwand
    /// <see cref="MaxDimension"/> nicht ueberschreitet.
    /// </param>
    /// <returns>Die Deckungsmaske oder null.</returns>
    public static SilhouetteRaster? Rasterize(
        IEnumerable<IReadOnlyList<(double X, double Y)>> contours, bool evenOdd,
        double left, double bottom, double width, double height, double resolution = 4)
    {
        // A hull that is non-finite, empty or negative in size gives no canvas, so null is
        // returned before any sizing.
        if (!double.IsFinite(left) || !double.IsFinite(bottom) ||
            width <= 0 || height <= 0 || !double.IsFinite(width) || !double.IsFinite(height))
            return null;

        // An unusable requested resolution falls back to 4 pixels per point.
        double resolution0 = double.IsFinite(resolution) && resolution > 0 ? resolution : 4;
        double scale = Math.Max(width, height) * resolution0;
        // Lowers the resolution so the longer side fits MaxDimension. For example, a 1000×300
        // point hull at 4 gives scale 4000, so the resolution becomes 1.6 and the canvas 1600×480.
        if (scale > MaxDimension)
            resolution0 *= MaxDimension / scale;
        // Rounding up, with a floor of one, keeps a very thin hull at least one pixel wide.
        int pixelWidth = Math.Max(1, (int)Math.Ceiling(width * resolution0));
        int pixelHeight = Math.Max(1, (int)Math.Ceiling(height * resolution0));
        // Top comes from the rounded-up pixel height, so the canvas can reach slightly above
        // bottom plus height. For example, height 10.1 at 4 gives 41 rows and top = bottom +
        // 10.25.
        double top = bottom + pixelHeight / resolution0;

        var segments = new List<(double X1, double Y1, double X2, double Y2, int Direction)>();
        foreach (var contour in contours)
        {
            for (int i = 0; i < contour.Count; i++)
            {
                var p0 = contour[i];
                // The modulo joins the last point back to the first, so a contour needs no
                // repeated end point.
                var p1 = contour[(i + 1) % contour.Count];
                double x1 = (p0.X - left) * resolution0;
                // Y is flipped so that pixel rows grow downward from top.
                double y1 = (top - p0.Y) * resolution0;
                double x2 = (p1.X - left) * resolution0;
                double y2 = (top - p1.Y) * resolution0;
                // Horizontal edges never cross a sampled scanline and would divide by zero in the
                // intersection, so they are dropped along with non-finite ones.
                if (!double.IsFinite(x1) || !double.IsFinite(y1) ||
                    !double.IsFinite(x2) || !double.IsFinite(y2) || y1 == y2)
                    continue;

                // Edges are stored with Y1 < Y2. Direction keeps the original orientation as the
                // winding sign: +1 for edges running down in pixel space, -1 for edges running up.
                segments.Add(y1 < y2
                    ? (x1, y1, x2, y2, 1)
                    : (x2, y2, x1, y1, -1));
            }
        }

        var coverage = new float[pixelWidth * pixelHeight];
        var crossings = new List<(double X, int Direction)>();
        for (int row = 0; row < pixelHeight; row++)
        {
            for (int sub = 0; sub < SubRows; sub++)
            {
                // Samples the middle of each subrow. For example, row 2 gives 2.125, 2.375, 2.625
                // and 2.875.
                double scanline = row + (sub + 0.5) / SubRows;
                crossings.Clear();
                foreach (var (wx1, wy1, wx2, wy2, direction) in segments)
                {
                    // The half-open test counts an edge at its upper end but not at its lower end,
                    // so a vertex shared by two edges is counted once.
                    if (scanline < wy1 || scanline >= wy2)
                        continue;
                    crossings.Add((wx1 + (scanline - wy1) / (wy2 - wy1) * (wx2 - wx1), direction));
                }
                // Fewer than two crossings cannot bound a span.
                if (crossings.Count < 2)
                    continue;
                crossings.Sort((a, b) => a.X.CompareTo(b.X));
                int windings = 0;
                // Each span lies between consecutive crossings, and the winding includes crossing
                // i before its span is judged. Under even-odd, spans 0, 2, 4 and so on are inside.
                for (int i = 0; i + 1 < crossings.Count; i++)
                {
                    windings += crossings[i].Direction;
                    bool inside = evenOdd ? i % 2 == 0 : windings != 0;
                    if (!inside)
                        continue;
                    // Each subrow adds a quarter, so a pixel fully covered on all four subrows
                    // reaches 1.
                    AddSpan(coverage, row * pixelWidth, pixelWidth,
                        crossings[i].X, crossings[i + 1].X, 1f / SubRows);
                }
            }
        }

        // This equals bottom, because top was built from the same pixel height.
        double originY = top - pixelHeight / resolution0;
        return new SilhouetteRaster(left, originY, resolution0, pixelWidth, pixelHeight, coverage);
    }

    /// <summary>Addiert eine Spanne einer Zeile, an den Randpixeln anteilig.</summary>
    private static void AddSpan(float[] coverage, int rowStart,
        int width, double x0, double x1, float weight)
    {
        // Clamping keeps span parts outside the canvas from spilling into neighbouring rows.
        x0 = Math.Clamp(x0, 0, width);
        x1 = Math.Clamp(x1, 0, width);
        if (x1 <= x0)
            return;
        int first = (int)Math.Floor(x0);
        // Capping at width - 1 covers x1 == width, where the floor would index one past the row.
        int last = Math.Min(width - 1, (int)Math.Floor(x1));
        // A span inside one pixel adds only its length. For example, 2.25..2.75 adds 0.5 × weight
        // to pixel 2.
        if (first == last)
        {
            coverage[rowStart + first] += (float)(x1 - x0) * weight;
            return;
        }
        // Edge pixels receive their covered fraction. For example, span 1.25..3.5 adds 0.75, 1 and
        // 0.5 times weight to pixels 1, 2 and 3.
        coverage[rowStart + first] += (float)(first + 1 - x0) * weight;
        for (int i = first + 1; i < last; i++)
            coverage[rowStart + i] += weight;
        if (last < width)
            coverage[rowStart + last] += (float)(x1 - last) * weight;
    }

    /// <summary>Mittelpunkt des Pixels <paramref name="px"/>/<paramref name="py"/> in Seitenkoordinaten.</summary>
    public (double X, double Y) PagePoint(int px, int py) =>
        (OriginX + (px + 0.5) / Resolution,
         OriginY + HeightPoints - (py + 0.5) / Resolution);

    /// <summary>
    /// Euklidischer Abstand in Seitenpunkten: fuer jedes Pixel der gewaehlten Seite
    /// (innen bei <paramref name="inside"/>, sonst aussen; innen heisst Deckung ab 0,5)
    /// der Abstand zum naechsten Pixel der anderen Seite, um einen halben Pixel
    /// gekuerzt. Berechnet nach Felzenszwalb mit zwei 1D-Durchlaeufen.
    /// </summary>
    public float[] Distance(bool inside)
    {
        var distance = new double[Width * Height];
        for (int i = 0; i < distance.Length; i++)
        {
            // Coverage of 0.5 or more counts as inside.
            bool on = Coverage[i] >= 0.5f;
            // Pixels of the chosen side start at a huge squared distance and the others at 0, so
            // the transform yields the squared distance to the nearest pixel of the other side.
            distance[i] = on == inside ? 1e20 : 0;
        }

        // The buffers are sized for the longer side so they serve both passes. Boundaries needs
        // one extra slot.
        var line = new double[Math.Max(Width, Height)];
        var transformed = new double[line.Length];
        var pivots = new int[line.Length];
        var boundaries = new double[line.Length + 1];
        // A column pass followed by a row pass gives exact squared Euclidean distances, because
        // the transform is separable.
        for (int x = 0; x < Width; x++)
        {
            for (int y = 0; y < Height; y++)
                line[y] = distance[y * Width + x];
            Transform1D(line, Height, transformed, pivots, boundaries);
            for (int y = 0; y < Height; y++)
                distance[y * Width + x] = transformed[y];
        }
        for (int y = 0; y < Height; y++)
        {
            for (int x = 0; x < Width; x++)
                line[x] = distance[y * Width + x];
            Transform1D(line, Width, transformed, pivots, boundaries);
            for (int x = 0; x < Width; x++)
                distance[y * Width + x] = transformed[x];
        }

        var result = new float[distance.Length];
        for (int i = 0; i < distance.Length; i++)
            result[i] = distance[i] <= 0 ? 0f
                : (float)Math.Max(0, (Math.Sqrt(distance[i]) - 0.5) / Resolution);
        return result;
    }

    /// <summary>
    /// Felzenszwalbs eindimensionale Distanztransformation (quadrierte Abstaende); die
    /// Arbeitsfelder werden von aussen gegeben, damit je Zeile nichts neu angelegt wird.
    /// </summary>
    private static void Transform1D(double[] values, int length,
        double[] transformed, int[] pivots, double[] boundaries)
    {
        // This builds the lower envelope of parabolas rooted at each sample. Pivots are their
        // roots, and boundaries mark where each one becomes lowest.
        int count = 0;
        pivots[0] = 0;
        boundaries[0] = double.NegativeInfinity;
        boundaries[1] = double.PositiveInfinity;
        for (int q = 1; q < length; q++)
        {
            // This is the x where the parabola at q meets the parabola of the current pivot.
            double cross = (values[q] + q * q - (values[pivots[count]] + pivots[count] * pivots[count]))
                / (2.0 * q - 2 * pivots[count]);
            // Parabolas fully hidden by the new one are popped. Boundaries[0] is negative
            // infinity, so popping stops at the first.
            while (cross <= boundaries[count])
            {
                count--;
                cross = (values[q] + q * q - (values[pivots[count]] + pivots[count] * pivots[count]))
                    / (2.0 * q - 2 * pivots[count]);
            }
            count++;
            pivots[count] = q;
            boundaries[count] = cross;
            boundaries[count + 1] = double.PositiveInfinity;
        }

        count = 0;
        // The second pass reads, for each q, the parabola that is lowest there.
        for (int q = 0; q < length; q++)
        {
            while (boundaries[count + 1] < q)
                count++;
            // The cast makes the square a double multiplication, so the int product is never
            // formed.
            transformed[q] = (q - pivots[count]) * (double)(q - pivots[count]) + values[pivots[count]];
        }
    }

    /// <summary>
    /// Naeherung eines Gaussschen Weichzeichners durch drei Paare aus horizontalem
    /// und vertikalem Boxdurchlauf; Werte ausserhalb der Leinwand zaehlen als 0.
    /// Bei einer Streuung unter einem halben Pixel bleibt alles unveraendert.
    /// </summary>
    public static void GaussBlur(float[] values, int width, int height,
        double sigmaPoints, double resolution)
    {
        double sigma = sigmaPoints * resolution;
        // Below half a pixel the box radius would fall under one, so the values stay unchanged.
        if (!double.IsFinite(sigma) || sigma < 0.5)
            return;
        // The radius matches the box variance to sigma. For example, sigma 3 pixels gives (√37 -
        // 1) / 2 ≈ 2.54, so radius 3 and window 7.
        int radius = Math.Max(1, (int)Math.Round(
            (Math.Sqrt(4 * sigma * sigma + 1) - 1) / 2));
        var scratch = new float[values.Length];
        // Each pair ends by writing back into values, so the blurred result is left in the
        // caller's array.
        for (int pass = 0; pass < 3; pass++)
        {
            BoxLine(values, scratch, width, height, radius, horizontal: true);
            BoxLine(scratch, values, width, height, radius, horizontal: false);
        }
    }

    /// <summary>Ein eindimensionaler Boxdurchlauf ueber alle Zeilen, Kanten nullwertig.</summary>
    private static void BoxLine(float[] source, float[] target,
        int width, int height, int radius, bool horizontal)
    {
        int lines = horizontal ? height : width;
        int length = horizontal ? width : height;
        int window = 2 * radius + 1;
        float Sample(int line, int position)
        {
            if (position < 0 || position >= length)
                return 0;
            return horizontal ? source[line * width + position]
                              : source[position * width + line];
        }
        for (int line = 0; line < lines; line++)
        {
            float sum = 0;
            // Primes the running sum with the window around position 0. Positions off the edge
            // contribute 0.
            for (int position = -radius; position <= radius; position++)
                sum += Sample(line, position);
            for (int position = 0; position < length; position++)
            {
                float value = sum / window;
                if (horizontal)
                    target[line * width + position] = value;
                else
                    target[position * width + line] = value;
                // Slides the window one step by adding the entering sample and removing the
                // leaving one.
                sum += Sample(line, position + radius + 1) - Sample(line, position - radius);
            }
        }
    }

    /// <summary>
    /// Zeichnet die Leinwand einfarbig mit <paramref name="alpha"/> als Deckung je
    /// Pixel; ist keine Deckung sichtbar, wird nichts gezeichnet.
    /// </summary>
    /// <param name="canvas">Zielflaeche in Seitenkoordinaten.</param>
    /// <param name="alpha">Deckung je Pixel 0..1, zeilenweise.</param>
    /// <param name="rgb">Farbe 0..1 als RGB; weniger als drei Werte ergeben Schwarz.</param>
    public void DrawColor(IZeichenflaeche canvas, float[] alpha, IReadOnlyList<double> rgb)
    {
        // Clamps, then scales to a byte. For example, 0.5 gives 127.5, which rounds to even 128.
        static byte B(double v) => (byte)Math.Clamp((int)Math.Round(Math.Clamp(v, 0, 1) * 255), 0, 255);
        var samples = new byte[Width * Height * 3];
        var alphaBytes = new byte[Width * Height];
        byte cr = rgb.Count >= 3 ? B(rgb[0]) : (byte)0;
        byte cg = rgb.Count >= 3 ? B(rgb[1]) : (byte)0;
        byte cb = rgb.Count >= 3 ? B(rgb[2]) : (byte)0;
        bool any = false;
        for (int i = 0; i < alphaBytes.Length; i++)
        {
            samples[i * 3] = cr;
            samples[i * 3 + 1] = cg;
            samples[i * 3 + 2] = cb;
            alphaBytes[i] = B(alpha[i]);
            // Any non-zero alpha byte counts as visible. A fully transparent image is never drawn.
            any |= alphaBytes[i] != 0;
        }
        if (any)
            DrawRgba(canvas, samples, alphaBytes);
    }

    /// <summary>Zeichnet <paramref name="samples"/> (RGB) mit <paramref name="alpha"/> als PNG-Bild ueber die Leinwand.</summary>
    public void DrawRgba(IZeichenflaeche canvas, byte[] samples, byte[] alpha)
    {
        // The image is stretched over the canvas rectangle given in page points.
        var png = Imaging.PngEncoder.WriteTrueColor(Width, Height, samples, 3, alpha);
        canvas.DrawImage(png, OriginX, OriginY, WidthPoints, HeightPoints);
    }
}
