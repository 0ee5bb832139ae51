namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>Ein Messpunkt der Farb-Bereichsmaske: die Stelle im Bild, deren Farbe maskiert wird.</summary>
public sealed record ColorRangeSample
{
    private readonly double _x;
    private readonly double _y;
    private readonly IReadOnlyList<(double X, double Y)>? _corners;
    private readonly string? _lightroomModel;

    /// <summary>Erstellt einen Messpunkt ohne Auswahlbereich; gemittelt wird ein kleines Quadrat um den Punkt.</summary>
    /// <param name="x">Horizontale Position, 0 (linker Rand) bis 1 (rechter Rand).</param>
    /// <param name="y">Vertikale Position, 0 (oben) bis 1 (unten).</param>
    public ColorRangeSample(double x, double y)
    {
        // Only finiteness is checked here. Pixel later clamps positions outside 0 to 1 onto the
        // edge pixels.
        _x = PhotoMask.Finite(x, nameof(x));
        _y = PhotoMask.Finite(y, nameof(y));
    }

    /// <summary>Erstellt einen Messpunkt mit einem rechteckigen Auswahlbereich, über den die Farbe gemittelt wird.</summary>
    /// <param name="x">Horizontale Position, 0 (linker Rand) bis 1 (rechter Rand).</param>
    /// <param name="y">Vertikale Position, 0 (oben) bis 1 (unten).</param>
    /// <param name="corners">Die vier Ecken des Auswahlbereichs.</param>
    public ColorRangeSample(double x, double y, IReadOnlyList<(double X, double Y)> corners)
        : this(x, y)
    {
        ArgumentNullException.ThrowIfNull(corners);

        // Exactly four corners are required. Their order does not matter, because only their
        // minimum and maximum are used.
        if (corners.Count != 4)
        {
            throw new ArgumentException("Ein Bereichs-Messpunkt hat genau vier Ecken.", nameof(corners));
        }

        foreach ((double cornerX, double cornerY) in corners)
        {
            PhotoMask.Finite(cornerX, nameof(corners));
            PhotoMask.Finite(cornerY, nameof(corners));
        }

        // Copying into a new array keeps later changes to the caller's list out of this record.
        _corners = Array.AsReadOnly(corners.ToArray());
    }

    /// <summary>Horizontale Position, 0 (linker Rand) bis 1 (rechter Rand).</summary>
    public double X => _x;

    /// <summary>Vertikale Position, 0 (oben) bis 1 (unten).</summary>
    public double Y => _y;

    /// <summary>
    /// Die vier Ecken des Auswahlbereichs; <c>null</c>, wenn der Messpunkt keine Ecken trägt.
    /// Gemittelt wird die Farbe im Bereich; ohne Ecken wird ein kleines Quadrat um den Mittelpunkt gemittelt.
    /// </summary>
    public IReadOnlyList<(double X, double Y)>? Corners => _corners;

    /// <summary>Lightrooms eigene Angabe zum Messpunkt, sonst <c>null</c>.</summary>
    public string? LightroomModel
    {
        get => _lightroomModel;
        init => _lightroomModel = value;
    }
}

/// <summary>
/// Eine Maske, die Bildstellen nach ihrer Farbe wählt: nach der Ähnlichkeit zu den Farben an
/// ihren Messpunkten.
/// </summary>
public sealed record ColorRangeMask : PhotoMask
{
    private readonly IReadOnlyList<ColorRangeSample> _samples;
    private readonly IReadOnlyDictionary<string, string>? _lightroomFields;

    /// <summary>Erstellt die Maske aus ihren Messpunkten.</summary>
    /// <param name="samples">Mindestens ein Messpunkt, keiner davon <c>null</c>.</param>
    public ColorRangeMask(IReadOnlyList<ColorRangeSample> samples)
    {
        ArgumentNullException.ThrowIfNull(samples);

        if (samples.Count == 0)
        {
            throw new ArgumentException(
                "Eine Farb-Bereichsmaske braucht mindestens einen Messpunkt.", nameof(samples));
        }

        foreach (ColorRangeSample sample in samples)
        {
            ArgumentNullException.ThrowIfNull(sample, nameof(samples));
        }

        // This is a copy, so the caller can change its list afterwards. Because the list is
        // non-empty, every pixel is compared against at least one reference.
        _samples = Array.AsReadOnly(samples.ToArray());
    }

    /// <summary>Die Messpunkte der Maske.</summary>
    public IReadOnlyList<ColorRangeSample> Samples => _samples;

    private readonly double _amount = 0.5;

    /// <summary>Verfeinern (0 bis 1), Standard 0,5.</summary>
    public double Amount
    {
        get => _amount;
        init
        {
            if (!double.IsFinite(value) || value < 0.0 || value > 1.0)
            {
                throw new ArgumentOutOfRangeException(nameof(Amount), value, "Verfeinern muss zwischen 0 und 1 liegen.");
            }

            _amount = value;
        }
    }

    /// <summary>Die aus Lightroom übernommenen Felder der Maske, sonst <c>null</c>.</summary>
    public IReadOnlyDictionary<string, string>? LightroomFields
    {
        get => _lightroomFields;
        init => _lightroomFields = value;
    }

    /// <summary>
    /// Eine Farb-Bereichsmaske hängt vom Bildinhalt ab und lässt sich ohne Bild nicht rechnen.
    /// </summary>
    private protected override double ShapeCoverage(double u, double v, double aspectRatio) =>
        throw new InvalidOperationException(
            "Eine Farb-Bereichsmaske haengt vom Bildinhalt ab und laesst sich nur mit dem Bild rechnen " +
            $"({nameof(PhotoMasks)}.{nameof(PhotoMasks.Render)}(masks, image)).");

    /// <summary>
    /// Die benachbarten Farben werden glatt übergeblendet, damit die Maske an einer Farbgrenze nicht
    /// binär kippt.
    /// </summary>
    /// <remarks>
    /// Jedes Pixel wird über die CIE76-Abweichung ∆E*ab mit den Referenzfarben der Messpunkte
    /// verglichen: bis zur halben Toleranz voll, danach glatt abfallend bis zur ganzen Toleranz.
    /// Es zählt der am besten passende Messpunkt.
    /// </remarks>
    private protected override double ShapeCoverageIn(MaskRenderContext context, int x, int y)
    {
        // Die CIE76-Abweichung ist der euklidische Abstand in CIE-L*a*b*.
        double[] lab = context.Lab("Eine Farb-Bereichsmaske");
        // References averages over whole sample areas. It is fetched through Cached, keyed on this
        // mask, rather than being computed inline for every pixel.
        var references = context.Cached(this, () => References(context, lab));
        // Lab holds three values per pixel, row by row. With width 100, pixel (2, 1) starts at (1
        // * 100 + 2) * 3 = 306.
        int sample = (y * context.Width + x) * 3;

        // Der Schieber 0..1 wird affin auf die Toleranz 5 bis 50 ∆E*ab abgebildet.
        double outer = 5.0 + (45.0 * Amount);
        // Match starts at 0 and keeps the best coverage over all references. A pixel fully inside
        // any one tolerance therefore gets 1. With Amount 0.5, outer is 27.5 and full coverage
        // reaches up to 13.75.
        double match = 0.0;
        foreach (var (l, a, b) in references)
        {
            double dl = lab[sample] - l;
            double da = lab[sample + 1] - a;
            double db = lab[sample + 2] - b;
            double deltaE = Math.Sqrt((dl * dl) + (da * da) + (db * db));

            // At deltaE = outer / 2 the argument is 1, and at deltaE = outer it is 0. Example:
            // outer 27.5 and deltaE 20.625 give (27.5 - 20.625) / 13.75 = 0.5, so Smooth(0.5).
            double reference = deltaE <= outer / 2.0 ? 1.0 : Smooth((outer - deltaE) / (outer / 2.0));
            match = Math.Max(match, reference);
        }

        return match;
    }

    /// <summary>
    /// Die Referenzfarben der Messpunkte: der Mittelwert der CIE-L*a*b*-Werte im Auswahlbereich
    /// jedes Messpunktes.
    /// </summary>
    /// <param name="context">Liefert Breite und Höhe des Bildes.</param>
    /// <param name="lab">Die CIE-L*a*b*-Ebene des Bildes, drei Werte je Pixel.</param>
    private (double L, double A, double B)[] References(MaskRenderContext context, double[] lab)
    {
        // Entry i is the reference colour of Samples[i].
        var result = new (double L, double A, double B)[Samples.Count];
        for (int i = 0; i < Samples.Count; i++)
        {
            var sample = Samples[i];

            // Mit Ecken wird über das umschließende Rechteck gemittelt, ohne Ecken über die
            // 3x3 Pixel um den Messpunkt, am Bildrand beschnitten.
            int left;
            int right;
            int top;
            int bottom;
            if (sample.Corners is not { } corners)
            {
                int centerX = Pixel(sample.X, context.Width);
                int centerY = Pixel(sample.Y, context.Height);
                // At a corner pixel the clipped square is only 2x2, so it averages 4 values
                // instead of 9.
                left = Math.Max(centerX - 1, 0);
                right = Math.Min(centerX + 1, context.Width - 1);
                top = Math.Max(centerY - 1, 0);
                bottom = Math.Min(centerY + 1, context.Height - 1);
            }
            else
            {
                // Using Min and Max makes the rectangle independent of corner order. Pixel clamps
                // corners outside the image onto its edge pixels.
                left = Pixel(corners.Min(c => c.X), context.Width);
                right = Pixel(corners.Max(c => c.X), context.Width);
                top = Pixel(corners.Min(c => c.Y), context.Height);
                bottom = Pixel(corners.Max(c => c.Y), context.Height);
            }

            double l = 0.0;
            double a = 0.0;
            double b = 0.0;
            // n is at least 1, so the division below never divides by zero. Both branches keep
            // left <= right and top <= bottom, because Floor and Clamp preserve order.
            int n = 0;
            for (int py = top; py <= bottom; py++)
            {
                for (int px = left; px <= right; px++)
                {
                    int i2 = (py * context.Width + px) * 3;
                    l += lab[i2];
                    a += lab[i2 + 1];
                    b += lab[i2 + 2];
                    n++;
                }
            }

            result[i] = (l / n, a / n, b / n);
        }

        return result;
    }

    // Dezimalanteil mal Breite, abgerundet und auf die Bildgrenzen begrenzt.
    private static int Pixel(double relative, int size) => (int)Math.Clamp(Math.Floor(relative * size), 0, size - 1);
}
