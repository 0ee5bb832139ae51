/*
 * Describes a table cell's background as exactly one source: a solid color, a linear or radial
 * gradient, a raster image, an SVG or a conic gradient. Callers can only build it through the
 * static factories, and each one fills in a single source and leaves the others null. Only raster
 * images pass fit, anchor and repeat through, and SVG passes fit alone.
 */
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

/// <summary>Hintergrundfüllung einer Tabellenzelle, exklusiv als Farbe, Verlauf oder Bild (spec §5.4).</summary>
public sealed record TableAreaFill
{
    /// <summary>
    /// Being private, this constructor keeps the sources exclusive. The defaults Cover, Center and
    /// None let the color and gradient factories pass just three arguments.
    /// </summary>
    private TableAreaFill(
        IReadOnlyList<double>? color,
        FrameGradient? gradient,
        ReadOnlyMemory<byte>? image,
        ImageFit fit = ImageFit.Cover,
        ImageAnchor anchor = ImageAnchor.Center,
        BackgroundRepeat repeat = BackgroundRepeat.None,
        ReadOnlyMemory<byte>? svg = null,
        ConicGradient? conic = null)
    {
        Color = color;
        Gradient = gradient;
        Image = image;
        Fit = fit;
        Anchor = anchor;
        Repeat = repeat;
        Svg = svg;
        Conic = conic;
    }

    /// <summary>Farbe (RGB 0–1 oder CMYK 0–1).</summary>
    public IReadOnlyList<double>? Color { get; }

    /// <summary>Linear- oder Radialverlauf.</summary>
    public FrameGradient? Gradient { get; }

    /// <summary>Hintergrundbild (JPEG/PNG/GIF).</summary>
    public ReadOnlyMemory<byte>? Image { get; }

    /// <summary>Skalierung des Bildes.</summary>
    public ImageFit Fit { get; }

    /// <summary>Ankerpunkt des Bildes innerhalb des Feldes.</summary>
    public ImageAnchor Anchor { get; }

    /// <summary>Kachelung für einen Rasterbildhintergrund.</summary>
    public BackgroundRepeat Repeat { get; }

    /// <summary>SVG-Bildhintergrund (Roh-SVG).</summary>
    public ReadOnlyMemory<byte>? Svg { get; }

    /// <summary>Flächen-Kegelverlauf.</summary>
    public ConicGradient? Conic { get; }

    /// <summary>Erzeugt den Flächen-Kegelhintergrund.</summary>
    public static TableAreaFill Konisch(ConicGradient conic)
    {
        // Without this check a null conic would yield a fill with every source null.
        ArgumentNullException.ThrowIfNull(conic);
        return new TableAreaFill(null, null, null, conic: conic);
    }

    /// <summary>SVG-Bild als Hintergrund.</summary>
    public static TableAreaFill SvgBild(ReadOnlyMemory<byte> svgBytes, ImageFit fit = ImageFit.Cover)
    {
        // No null check is needed because ReadOnlyMemory is a value type, so even empty bytes give
        // Svg a value. Anchor stays Center and repeat stays None.
        return new TableAreaFill(null, null, null, fit, ImageAnchor.Center, BackgroundRepeat.None, svgBytes, null);
    }

    /// <summary>Einfarbige Füllung.</summary>
    public static TableAreaFill Solid(IReadOnlyList<double> color)
    {
        // This keeps Color non-null, so the fill really has a source.
        ArgumentNullException.ThrowIfNull(color);
        return new TableAreaFill(color, null, null);
    }

    /// <summary>Bildhintergrund (JPEG/PNG/GIF).</summary>
    public static TableAreaFill Bild(ReadOnlyMemory<byte> imageBytes, ImageFit fit = ImageFit.Cover, ImageAnchor anchor = ImageAnchor.Center, BackgroundRepeat repeat = BackgroundRepeat.None)
        => new(null, null, imageBytes, fit, anchor, repeat);

    /// <summary>Linear- oder Radialverlauf.</summary>
    public static TableAreaFill Verlauf(FrameGradient gradient)
    {
        // This stops a fill with all sources null, as in Konisch.
        ArgumentNullException.ThrowIfNull(gradient);
        return new TableAreaFill(null, gradient, null);
    }
}
