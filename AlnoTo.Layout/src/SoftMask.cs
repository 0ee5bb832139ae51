namespace AlnoTo.Layout;

/// <summary>Inhalt und Art einer PDF-Soft-Mask.</summary>
public sealed class SoftMask
{
    private SoftMask(
        SoftMaskType type,
        double width,
        double height,
        PatternCell cell)
    {
        Type   = type;
        Width  = width;
        Height = height;
        Cell   = cell;
    }

    /// <summary>Kanalverwendung der Maske.</summary>
    public SoftMaskType Type { get; }

    /// <summary>Breite des Maskenformulars in PDF-Punkten.</summary>
    public double Width { get; }

    /// <summary>Höhe des Maskenformulars in PDF-Punkten.</summary>
    public double Height { get; }

    /// <summary>Zeichenoperationen der Maske.</summary>
    public PatternCell Cell { get; }

    /// <summary>
    /// Erstellt eine Helligkeitsmaske, deren Inhalt mit <paramref name="draw"/> gezeichnet wird.
    /// </summary>
    /// <returns>Ein Wert vom Typ <see cref="SoftMask"/>.</returns>
    public static SoftMask Luminosity(
        double width,
        double height,
        Action<PatternCell> draw)
        => Create(SoftMaskType.Luminosity, width, height, draw);

    /// <summary>
    /// Erstellt eine Alpha-Maske, deren Inhalt mit <paramref name="draw"/> gezeichnet wird.
    /// </summary>
    /// <returns>Ein Wert vom Typ <see cref="SoftMask"/>.</returns>
    public static SoftMask Alpha(
        double width,
        double height,
        Action<PatternCell> draw)
        => Create(SoftMaskType.Alpha, width, height, draw);

    /// <summary>
    /// Erstellt einen Wert vom Typ <see cref="SoftMask"/>.
    /// </summary>
    /// <returns>
    /// Die neue Maske.
    /// </returns>
    private static SoftMask Create(
        SoftMaskType type,
        double width,
        double height,
        Action<PatternCell> draw)
    {
        // This check runs before the size checks, so a null callback is reported as
        // ArgumentNullException even when width or height is also invalid.
        ArgumentNullException.ThrowIfNull(draw);

        // Zero, negative values, NaN and infinities are all rejected, so the mask form always has
        // a finite, non-empty area.
        RequirePositive(width, nameof(width));
        RequirePositive(height, nameof(height));

        var cell = new PatternCell();
        // draw runs on a fresh cell before any mask exists, so if it throws, no mask is created.
        // The mask keeps this same cell, so later calls on it still change the mask.
        draw(cell);
        return new SoftMask(type, width, height, cell);
    }

    /// <summary>
    /// Prüft eine Räumliche Eigenschaft.
    /// </summary>
    private static void RequirePositive(double value, string parameterName)
    {
        // The IsFinite test also catches NaN, which would pass "value <= 0" on its own because
        // every comparison with NaN is false.
        if (!double.IsFinite(value) || value <= 0)
            throw new ArgumentException("Ein Masken-Mass muss endlich und positiv sein.", parameterName);
    }
}
