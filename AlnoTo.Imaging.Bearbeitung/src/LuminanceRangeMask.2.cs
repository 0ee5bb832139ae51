/*
 * Computes a per-pixel mask weight from image content. The shape-only coverage path always throws,
 * so the mask can only be rendered with an image. The context path reads each pixel's lightness
 * from the render context's Lab buffer and maps it through a trapezoid of the four stored bounds.
 */
using System.Text.Json;

namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Wählt Bildpunkte nach gemessener Luminanz: vollständig zwischen
/// <see cref="LowerFull"/> und <see cref="UpperFull"/>, weich bis
/// <see cref="LowerEdge"/> sowie <see cref="UpperEdge"/>.
/// </summary>
public sealed record LuminanceRangeMask : PhotoMask
{
    readonly double lowerEdge;
    readonly double lowerFull;
    readonly double upperFull;
    readonly double upperEdge;
    readonly IReadOnlyDictionary<string, string> lightroomFields;

    public LuminanceRangeMask(double lowerEdge, double lowerFull, double upperFull, double upperEdge)
    {
        RangeMath.Validate(lowerEdge, lowerFull, upperFull, upperEdge);
        this.lowerEdge = lowerEdge;
        this.lowerFull = lowerFull;
        this.upperFull = upperFull;
        this.upperEdge = upperEdge;
    }

    public double LowerEdge => lowerEdge;
    public double LowerFull => lowerFull;
    public double UpperFull => upperFull;
    public double UpperEdge => upperEdge;
    public IReadOnlyDictionary<string, string> LightroomFields
    {
        get => lightroomFields;
        init => lightroomFields = value;
    }

    private protected override double ShapeCoverage(double u, double v, double aspectRatio) =>
        throw new InvalidOperationException(
            "Eine Luminanz-Bereichsmaske haengt vom Bildinhalt ab und laesst sich nur mit dem Bild rechnen (PhotoMasks.Render(masks, image)).");

    private protected override double ShapeCoverageIn(MaskRenderContext context, int x, int y)
    {
        var lab = context.Lab("Eine Luminanz-Bereichsmaske");
        // The Lab buffer holds three values per pixel in row order, with lightness first, and
        // lightness is divided by 100 before it is compared with the bounds. For example, pixel
        // (2, 1) in a 4-wide image reads index 18.
        var lightness = lab[(y * context.Width + x) * 3] / 100d;
        return RangeMath.Trapezoid(lightness, LowerEdge, LowerFull, UpperFull, UpperEdge);
    }
}
