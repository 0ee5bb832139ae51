namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Eine Maske auf dem Bild, die bestimmt, wo und wie stark eine Korrektur wirkt. Die Masken sind
/// nicht auf das Bildrechteck beschränkt.
/// </summary>
public abstract record PhotoMask
{
    /// <summary>Verknüpfung mit den Masken darunter.</summary>
    public MaskMode Mode
    {
        get;
        init;
    }

    /// <summary>Kehrt die Wirkung der Form um.</summary>
    public bool Inverted
    {
        get;
        init;
    }

    /// <summary>Bezeichnung für die Liste der Masken.</summary>
    public string Name
    {
        get;
        init;
    }

    /// <summary>Ob die Maske mitwirkt; abgeschaltete Masken tragen nicht zur Gesamtmaske bei.</summary>
    public bool Active
    {
        get;
        init;
    } = true;

    /// <summary>
    /// Defaults to full opacity.
    /// </summary>
    private readonly double _opacity = 1;

    /// <summary>Deckkraft der Maske zwischen 0 und 1.</summary>
    public double Opacity
    {
        get => _opacity;
        init
        {
            if (!double.IsFinite(value) || value < 0 || value > 1)
            {
                throw new ArgumentOutOfRangeException(nameof(Opacity), value, "Die Deckkraft muss zwischen 0 und 1 liegen.");
            }

            _opacity = value;
        }
    }

    private protected PhotoMask()
    {
    }

    /// <summary>
    /// Wirkung der Form allein, ohne Deckkraft und Umkehrung, an einem normierten Bildpunkt.
    /// </summary>
    private protected abstract double ShapeCoverage(double u, double v, double aspectRatio);

    /// <summary>Wirkung dieser einzelnen Maske an einem normierten Bildpunkt, mit Umkehrung und Deckkraft.</summary>
    public double CoverageAt(double u, double v, double aspectRatio)
    {
        PhotoMasks.ValidateAspect(aspectRatio);
        var shape = ShapeCoverage(u, v, aspectRatio);
        // Opacity is applied after inversion, so an inverted mask at 0.5 never exceeds 0.5.
        return (Inverted ? 1 - shape : shape) * Opacity;
    }

    /// <summary>
    /// Wirkung der Form am Pixel (<paramref name="x"/>, <paramref name="y"/>) des Kontexts; der
    /// Vorgabewert rechnet die Pixelmitte in normierte Koordinaten um.
    /// </summary>
    private protected virtual double ShapeCoverageIn(MaskRenderContext context, int x, int y) =>
        ShapeCoverage((x + 0.5) / context.Width, (y + 0.5) / context.Height, context.Aspect);

    internal double InvertedShapeIn(MaskRenderContext context, int x, int y)
    {
        var shape = ShapeCoverageIn(context, x, y);
        return Inverted ? 1 - shape : shape;
    }

    internal double InvertedShapeAt(double u, double v, double aspectRatio)
    {
        var shape = ShapeCoverage(u, v, aspectRatio);
        return Inverted ? 1 - shape : shape;
    }

    /// <summary>Kubischer Übergang von 0 bei t = 0 zu 1 bei t = 1.</summary>
    internal static double Smooth(double t)
    {
        // The clamp accepts projections beyond either end, because masks extend past the image.
        t = t < 0 ? 0 : t > 1 ? 1 : t;
        return t * t * (3 - (2 * t));
    }

    internal static double Finite(double value, string paramName)
    {
        if (!double.IsFinite(value))
        {
            throw new ArgumentOutOfRangeException(paramName, value, "Die Koordinate muss eine endliche Zahl sein.");
        }

        return value;
    }
}

/// <summary>
/// Verknüpft eine Folge von Masken zu ihrer Gesamtwirkung im Bereich 0 bis 1.
/// </summary>
public static class PhotoMasks
{
    /// <summary>
    /// Wirkung der Maskengruppe an einem normierten Bildpunkt zwischen 0 und 1.
    /// <paramref name="u"/> und <paramref name="v"/> liegen normiert vor; das Seitenverhältnis wird
    /// für die Umrechnung gebraucht — eine Kreismaske bleibt auch auf einem hohen Bild rund, weil sie
    /// die Entfernung zum Mittelpunkt in Pixelmassen rechnet.
    /// </summary>
    public static double CoverageAt(IReadOnlyList<PhotoMask> masks, double u, double v, double aspectRatio)
    {
        ArgumentNullException.ThrowIfNull(masks);
        ValidateAspect(aspectRatio);

        // Starting at 0 means a Subtract or Intersect mask that comes first leaves 0.
        var amount = 0.0;
        foreach (var mask in masks)
        {
            ArgumentNullException.ThrowIfNull(mask, nameof(masks));
            if (mask.Active)
            {
                // Order matters because each mask combines with the running result. Opacity is
                // applied only in Combine, not twice.
                amount = Combine(amount, mask, mask.InvertedShapeAt(u, v, aspectRatio));
            }
        }

        return amount;
    }

    /// <summary>
    /// Wirkung an einem Bildpunkt über den aufgelösten Kontext; das Seitenverhältnis kommt aus dem Kontext
    /// statt eines je Aufruf neu berechneten Maßes.
    /// </summary>
    internal static double CoverageIn(IReadOnlyList<PhotoMask> masks, MaskRenderContext context, int x, int y)
    {
        var amount = 0.0;
        foreach (var mask in masks)
        {
            ArgumentNullException.ThrowIfNull(mask, nameof(masks));
            if (mask.Active)
            {
                amount = Combine(amount, mask, mask.InvertedShapeIn(context, x, y));
            }
        }

        return amount;
    }

    private static double Combine(double coverage, PhotoMask mask, double shape)
    {
        var opacity = mask.Opacity;
        return mask.Mode switch
        {
            MaskMode.Subtract => coverage * (1 - (shape * opacity)),
            MaskMode.Intersect => coverage * (1 - (opacity * (1 - shape))),
            _ => Math.Max(coverage, shape * opacity),
        };
    }

    /// <summary>
    /// Die Wirkung für jedes Pixel eines Bildes der angegebenen Grösse, zeilenweise gespeichert. Die
    /// Reihenfolge der Masken bestimmt die Verknüpfung; ausgewertet wird jeweils die Mitte der Pixelfläche.
    /// </summary>
    public static double[] Render(IReadOnlyList<PhotoMask> masks, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(masks);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);

        // The size-only overload passes no image in the context.
        return RenderIn(masks, new MaskRenderContext(width, height, null));
    }

    /// <summary>
    /// Die Wirkung für jedes Pixel des Bildes; das Bild wird den Masken über den Kontext mitgegeben.
    /// </summary>
    public static double[] Render(IReadOnlyList<PhotoMask> masks, RgbaImage image)
    {
        ArgumentNullException.ThrowIfNull(masks);
        ArgumentNullException.ThrowIfNull(image);

        return RenderIn(masks, new MaskRenderContext(image.Width, image.Height, image));
    }

    private static double[] RenderIn(IReadOnlyList<PhotoMask> masks, MaskRenderContext context)
    {
        var width = context.Width;
        // The checked product makes an oversized image throw instead of allocating a wrapped,
        // too-small array.
        var amounts = new double[checked(width * context.Height)];
        for (var y = 0; y < context.Height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                amounts[(y * width) + x] = CoverageIn(masks, context, x, y);
            }
        }

        return amounts;
    }

    internal static void ValidateAspect(double aspectRatio)
    {
        if (!double.IsFinite(aspectRatio) || aspectRatio <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(aspectRatio), aspectRatio,
                "Das Seitenverhaeltnis muss endlich und groesser als 0 sein.");
        }
    }
}
