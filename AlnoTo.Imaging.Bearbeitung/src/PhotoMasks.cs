using System;
using System.Collections.Generic;
using ColorSpace;

namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Rendering over a set of <see cref="PhotoMask"/>s — a coverage map for a whole
/// image at once.
/// 
/// <para>Masks compose: several may be applied together, each combined with those
/// before it according to its <see cref="PhotoMask.Mode"/>.</para>
/// 
/// <para>The result is a [0, 1] coverage value per pixel rather than a draw onto a
/// <see cref="RgbaImage"/> directly, so that it can be inspected or combined before
/// any pixels are touched.</para>
/// </summary>
public static class PhotoMasks
{
    /// <summary>
    /// The combined coverage of <paramref name="masks"/> at one point of the unit
    /// square, in [0, 1]. See <see cref="Render(IReadOnlyList{PhotoMask}, int, int)"/>
    /// for how the point maps onto pixel indices.
    /// </summary>
    public static double CoverageAt(
        IReadOnlyList<PhotoMask> masks, double u, double v, double aspectRatio)
    {
        ArgumentNullException.ThrowIfNull(masks);
        RequirePositiveValue(aspectRatio);

        // Coverage starts empty. A leading Subtract or Intersect mask has nothing to act on and
        // leaves 0, so the order of masks matters.
        double coverage = 0;
        foreach (PhotoMask mask in masks)
        {
            ArgumentNullException.ThrowIfNull(mask, nameof(masks));
            // Inactive masks are skipped as if they were absent.
            if (mask.Active)
                coverage = Combine(coverage, mask, mask.GetCoverage(u, v, aspectRatio));
        }

        return coverage;
    }

    /// <summary>
    /// Callers check masks itself for null; only the elements are checked here.
    /// </summary>
    internal static double ComputeGridCoverage(IReadOnlyList<PhotoMask> masks, LabImage image, int x, int y)
    {
        double coverage = 0;
        foreach (PhotoMask mask in masks)
        {
            ArgumentNullException.ThrowIfNull(mask, nameof(masks));
            if (mask.Active)
                coverage = Combine(coverage, mask, mask.GetCoverageOnGrid(image, x, y));
        }

        return coverage;
    }

    private static double Combine(double coverage, PhotoMask mask, double contribution)
    {
        // The default mode is a union by maximum. With coverage 0.8, contribution 0.5 and opacity
        // 1: Subtract gives 0.4, Intersect 0.4, and the default 0.8. At opacity 0.5, Intersect
        // gives 0.8 × 0.75 = 0.6. At opacity 0, coverage is unchanged.
        double weighted = contribution * mask.Opacity;
        return mask.Mode switch
        {
            MaskMode.Subtract => coverage * (1 - weighted),
            MaskMode.Intersect => coverage * (1 - mask.Opacity * (1 - contribution)),
            _ => Math.Max(coverage, weighted),
        };
    }

    /// <summary>
    /// Renders <paramref name="masks"/> into a row-major coverage array of
    /// <paramref name="width"/> × <paramref name="height"/>.
    /// 
    /// <para>Each pixel is sampled at its centre: pixel (x, y) maps onto the unit
    /// square at ((x + 0.5) / width, (y + 0.5) / height).</para>
    /// </summary>
    public static double[] Render(IReadOnlyList<PhotoMask> masks, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(masks);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);

        return Render(masks, new LabImage(width, height, null));
    }

    /// <inheritdoc cref="Render(IReadOnlyList{PhotoMask}, int, int)"/>
    public static double[] Render(IReadOnlyList<PhotoMask> masks, RgbaImage image)
    {
        ArgumentNullException.ThrowIfNull(masks);
        ArgumentNullException.ThrowIfNull(image);

        return Render(masks, new LabImage(image.Width, image.Height, image));
    }

    private static double[] Render(IReadOnlyList<PhotoMask> masks, LabImage image)
    {
        int width = image.Width();
        // Checked arithmetic turns an overflowing pixel count into an OverflowException instead of
        // a wrapped array length.
        double[] coverage = new double[checked(width * image.Height())];
        for (int y = 0; y < image.Height(); y++)
        {
            for (int x = 0; x < width; x++)
                coverage[y * width + x] = ComputeGridCoverage(masks, image, x, y);
        }

        return coverage;
    }

    internal static void RequirePositiveValue(double aspectRatio)
    {
        if (!double.IsFinite(aspectRatio) || aspectRatio <= 0)
            throw new ArgumentOutOfRangeException(nameof(aspectRatio), aspectRatio, "Das Seitenverhältnis muss endlich und positiv sein.");
    }
}
