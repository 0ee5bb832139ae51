#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace AlnoTo.Imaging;

/// <summary>
/// Resizer for <see cref="DecodedImage"/> buffers. Output dimensions must be
/// positive; aspect ratio is NOT preserved automatically — the caller picks
/// the exact width/height. The overload without an explicit filter performs
/// an area-average (box) resample; pass a specific <see cref="ResampleFilter"/>
/// to select a kernel-based method.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Resize(DecodedImage, int, int)"/> = area-average path;
/// <see cref="Resize(DecodedImage, int, int, ResampleFilter)"/> = the
/// filter-parameterised dispatcher; <see cref="ResizeWithAlpha"/> =
/// alpha-aware area-average path used when callers carry an alpha plane
/// alongside the source.
/// </para>
/// <para>
/// Kernels: nearest (support 0.5), bilinear/triangle (support 1),
/// Catmull-Rom bicubic (support 2) and Lanczos-3 windowed sinc (support 3).
/// When downscaling, the kernel is stretched by the scale factor to avoid
/// aliasing.
/// </para>
/// </remarks>
public static class ImageResampler
{
    /// <summary>
    /// Area-average resize that preserves the input's pixel-format and produces a
    /// fresh heap-allocated buffer. Each output pixel is the coverage-weighted
    /// average of the source pixels its footprint overlaps.
    /// </summary>
    public static DecodedImage Resize(
        DecodedImage source, int targetWidth, int targetHeight)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(targetWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(targetHeight);

        int components = source.ComponentCount;
        int srcW = source.Width;
        int srcH = source.Height;
        // Same size returns a copy of the pixels, so the caller can change the result without
        // touching the source.
        if (targetWidth == srcW && targetHeight == srcH)
        {
            return new DecodedImage(targetWidth, targetHeight,
                                     source.ColorSpace, source.Pixels.ToArray());
        }

        ReadOnlySpan<byte> src = source.Pixels;
        // The long product keeps width × height × components from overflowing int before the
        // allocation.
        byte[] dst = new byte[(long)targetWidth * targetHeight * components];

        // A scale above 1 means downscaling. For example, 4000 source pixels into 1000 target
        // gives scale 4, so each output cell spans four source cells.
        double scaleX = (double)srcW / targetWidth;
        double scaleY = (double)srcH / targetHeight;

        // Weights depend only on the axis, so they are built once per axis and reused for every
        // row and column.
        var xWeights = ComputeAreaWeights(srcW, targetWidth, scaleX);
        var yWeights = ComputeAreaWeights(srcH, targetHeight, scaleY);

        double[] accum = new double[components];

        for (int outY = 0; outY < targetHeight; outY++)
        {
            var yTaps = yWeights[outY];
            for (int outX = 0; outX < targetWidth; outX++)
            {
                var xTaps = xWeights[outX];
                Array.Clear(accum, 0, components);
                double weightSum = 0;
                foreach (var (srcY, vy) in yTaps)
                {
                    long rowBase = (long)srcY * srcW * components;
                    foreach (var (srcX, vx) in xTaps)
                    {
                        // The 2D weight is the product of the row and column overlaps, so a full
                        // 2.5 × 2.5 downscale cell has total weight 6.25.
                        double w = vy * vx;
                        weightSum += w;
                        int px = (int)(rowBase + (long)srcX * components);
                        for (int c = 0; c < components; c++)
                            accum[c] += src[px + c] * w;
                    }
                }
                long dstBase = ((long)outY * targetWidth + outX) * components;
                for (int c = 0; c < components; c++)
                {
                    // Every output cell overlaps its first source cell by a positive amount, so
                    // weightSum is positive. Dividing by it turns the overlap total (scaleX ×
                    // scaleY) back into an average.
                    double v = accum[c] / weightSum;
                    dst[dstBase + c] = ClampToByte(v);
                }
            }
        }

        return new DecodedImage(targetWidth, targetHeight, source.ColorSpace, dst);
    }

    /// <summary>
    /// Filter-parameterised resize: nearest, bicubic (Catmull-Rom) or
    /// Lanczos-3 (windowed sinc); <see cref="ResampleFilter.Bilinear"/> routes
    /// to <see cref="Resize(DecodedImage, int, int)"/>.
    /// Returns a fresh heap-allocated buffer that preserves the
    /// source's pixel-format. When
    /// <paramref name="targetWidth"/> equals source width AND
    /// <paramref name="targetHeight"/> equals source height, returns
    /// a byte-equal copy.
    /// </summary>
    public static DecodedImage Resize(
        DecodedImage source, int targetWidth, int targetHeight,
        ResampleFilter filter)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(targetWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(targetHeight);
        // Bilinear returns here before any kernel is built, so its output is identical to the
        // area-average overload.
        if (filter == ResampleFilter.Bilinear)
        {
            return Resize(source, targetWidth, targetHeight);
        }

        int components = source.ComponentCount;
        int srcW = source.Width;
        int srcH = source.Height;
        if (targetWidth == srcW && targetHeight == srcH)
        {
            return new DecodedImage(targetWidth, targetHeight,
                                     source.ColorSpace, source.Pixels.ToArray());
        }

        var (kernel, radius) = GetKernel(filter);
        double scaleX = (double)srcW / targetWidth;
        double scaleY = (double)srcH / targetHeight;

        var xWeight = PrecomputeWeights1D(srcW, targetWidth, scaleX, kernel, radius);
        var yWeight = PrecomputeWeights1D(srcH, targetHeight, scaleY, kernel, radius);

        ReadOnlySpan<byte> src = source.Pixels;
        byte[] dst = new byte[(long)targetWidth * targetHeight * components];
        double[] accum = new double[components];

        for (int outY = 0; outY < targetHeight; outY++)
        {
            var yTaps = yWeight[outY];
            for (int outX = 0; outX < targetWidth; outX++)
            {
                var xTaps = xWeight[outX];
                Array.Clear(accum, 0, components);
                double weightSum = 0;
                foreach (var (srcY, vy) in yTaps)
                {
                    long rowBase = (long)srcY * srcW * components;
                    foreach (var (srcX, vx) in xTaps)
                    {
                        double w = vy * vx;
                        weightSum += w;
                        int px = (int)(rowBase + (long)srcX * components);
                        for (int c = 0; c < components; c++)
                            accum[c] += src[px + c] * w;
                    }
                }
                long dstBase = ((long)outY * targetWidth + outX) * components;
                for (int c = 0; c < components; c++)
                {
                    // Catmull-Rom and Lanczos have negative lobes, so the weight sum can approach
                    // zero; below 1e-9 the raw sum is kept instead of dividing. Overshoot from
                    // those lobes is clipped by ClampToByte.
                    double normalised = Math.Abs(weightSum) > 1e-9
                        ? accum[c] / weightSum
                        : accum[c];
                    dst[dstBase + c] = ClampToByte(normalised);
                }
            }
        }

        return new DecodedImage(targetWidth, targetHeight, source.ColorSpace, dst);
    }

    private static (Func<double, double> Kernel, double Radius)
        GetKernel(ResampleFilter filter) => filter switch
    {
        ResampleFilter.Nearest => (Nearest, 0.5),
        ResampleFilter.Bilinear => (Bilinear, 1.0),
        ResampleFilter.Bicubic => (CatmullRom, 2.0),
        ResampleFilter.Lanczos3 => (Lanczos3, 3.0),
        _ => (Bilinear, 1.0),
    };

    /// <summary>
    /// Builds, for each output index, the source taps and kernel weights along one axis. Indices
    /// outside the source are clamped to the edge, so border pixels repeat and one index can appear
    /// more than once in a tap list.
    /// </summary>
    private static (int srcIndex, double weight)[][] PrecomputeWeights1D(
        int srcLength, int targetLength, double scale,
        Func<double, double> kernel, double radius)
    {
        var result = new (int srcIndex, double weight)[targetLength][];
        // Upscaling samples the kernel at its natural width, while downscaling stretches it by the
        // scale. Lanczos-3 at scale 4 has support 12, about 24 taps.
        double effectiveScale = Math.Max(1.0, scale);
        double support = radius * effectiveScale;
        for (int outIdx = 0; outIdx < targetLength; outIdx++)
        {
            // Maps the output pixel centre into source coordinates, with pixel centres at +0.5. At
            // scale 2, output 0 lands at 0.5, between source pixels 0 and 1.
            double center = (outIdx + 0.5) * scale - 0.5;
            int xMin = (int)Math.Ceiling(center - support);
            int xMax = (int)Math.Floor(center + support);
            var taps = new List<(int, double)>(Math.Max(1, xMax - xMin + 1));
            for (int xi = xMin; xi <= xMax; xi++)
            {
                // Dividing by the stretch widens the kernel's zero crossings along with its
                // support.
                double dist = (xi - center) / effectiveScale;
                double weight = kernel(dist);
                // Zero weights are dropped to keep the inner loops short; Nearest returns zero
                // from half a pixel out.
                if (weight == 0.0) continue;
                int clampedX = Math.Clamp(xi, 0, srcLength - 1);
                taps.Add((clampedX, weight));
            }
            // If every candidate weight was zero, the rounded centre gets full weight, so no
            // output pixel is built from an empty tap list.
            if (taps.Count == 0)
            {
                taps.Add((Math.Clamp((int)Math.Round(center), 0, srcLength - 1), 1.0));
            }
            result[outIdx] = taps.ToArray();
        }
        return result;
    }

    private static double Nearest(double x)
    {
        // The comparison is strict, so a point exactly half a pixel away gets weight 0.
        return Math.Abs(x) < 0.5 ? 1.0 : 0.0;
    }

    private static double Bilinear(double x)
    {
        x = Math.Abs(x);
        return x >= 1.0 ? 0.0 : 1.0 - x;
    }

    /// <summary>Catmull-Rom cubic (a = -0.5), support radius 2.</summary>
    private static double CatmullRom(double x)
    {
        x = Math.Abs(x);
        if (x < 1.0)
        {
            // Gives 1 at 0, 0.5625 at 0.5 and 0 at 1. The second branch is negative between 1 and
            // 2, for example −0.0625 at 1.5.
            return (1.5 * x * x * x) - (2.5 * x * x) + 1.0;
        }
        if (x < 2.0)
        {
            return (-0.5 * x * x * x) + (2.5 * x * x) - (4.0 * x) + 2.0;
        }
        return 0.0;
    }

    /// <summary>Windowed sinc with <c>a = 3</c>; uses 6 source pixels
    /// per dimension (vs bilinear 2, bicubic 4).</summary>
    private static double Lanczos3(double x)
    {
        // x = 0 is handled apart because the formula below would be 0/0 there.
        if (x == 0.0) return 1.0;
        if (Math.Abs(x) >= 3.0) return 0.0;
        double piX = Math.PI * x;
        // Equals sinc(x) × sinc(x/3), which is 0 at every nonzero integer, so whole-pixel offsets
        // get no weight.
        return (3 * Math.Sin(piX) * Math.Sin(piX / 3)) / (piX * piX);
    }

    /// <summary>
    /// Alpha-aware resize for images that carry an alpha plane alongside their
    /// pixels.
    /// <para>
    /// <b>Algorithm: alpha-weighted area-average.</b> For each output
    /// pixel, the source rectangle it covers (in fractional pixel coords) is
    /// walked cell by cell; each visited source cell contributes its colour
    /// weighted by the intersection area multiplied by the cell's alpha. The
    /// accumulated colour is then divided by the accumulated weighted-alpha
    /// sum to recover the straight (non-premultiplied) colour.
    /// </para>
    /// <para>
    /// Weighting by alpha keeps fully transparent cells from contributing
    /// colour: an output pixel overlapping one opaque red cell and one fully
    /// transparent cell keeps the full red colour, with a reduced alpha.
    /// </para>
    /// <para>
    /// Alpha plane shape: <paramref name="alpha"/> is a single-component
    /// (width × height) byte plane carrying the source's per-pixel alpha.
    /// Source pixels and source alpha get the identical area-overlap weights,
    /// so the resulting destination pixels and the destination alpha plane
    /// are aligned.
    /// </para>
    /// </summary>
    public static ResampledImageWithAlpha ResizeWithAlpha(
        DecodedImage source, byte[] alpha,
        int targetWidth, int targetHeight)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(alpha);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(targetWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(targetHeight);

        int components = source.ComponentCount;
        int srcW = source.Width;
        int srcH = source.Height;
        long pixelCount = (long)srcW * srcH;
        // The alpha plane is indexed per pixel, not per byte, so its length must equal width ×
        // height exactly.
        if (alpha.Length != pixelCount)
        {
            throw new ArgumentException(
                $"source pixel count {pixelCount} does not match alpha length {(long)alpha.Length}",
                nameof(alpha));
        }

        ReadOnlySpan<byte> src = source.Pixels;
        byte[] outPixels = new byte[(long)targetWidth * targetHeight * components];
        byte[] outAlpha = new byte[(long)targetWidth * targetHeight];

        // Per-output-column weight tables (along X) and per-output-row weight
        // tables (along Y). Each weight is the fractional overlap of the output
        // cell [scale*o, scale*(o+1)) with the source cell [s, s+1).
        var xWeights = ComputeAreaWeights(srcW, targetWidth, srcW / (double)targetWidth);
        var yWeights = ComputeAreaWeights(srcH, targetHeight, srcH / (double)targetHeight);

        // Per-output-pixel accumulators: weighted-alpha-sum in slot 0, then the
        // alpha-weighted colour sum per channel.
        int accumSize = components + 1;
        double[] accum = new double[accumSize];

        for (int outY = 0; outY < targetHeight; outY++)
        {
            var rowWeights = yWeights[outY];
            for (int outX = 0; outX < targetWidth; outX++)
            {
                var colWeights = xWeights[outX];
                Array.Clear(accum, 0, accumSize);
                double weightSum = 0;
                foreach (var (srcY, rowW) in rowWeights)
                {
                    // rowBase counts pixels here because it also indexes the single-component
                    // alpha plane; it is multiplied by components only for the colour index.
                    long rowBase = (long)srcY * srcW;
                    foreach (var (srcX, colW) in colWeights)
                    {
                        double w = rowW * colW;
                        weightSum += w;
                        long pixIndex = rowBase + srcX;
                        byte pixAlpha = alpha[pixIndex];
                        double alphaW = w * pixAlpha;
                        accum[0] += alphaW;
                        int pixBase = (int)(pixIndex * components);
                        for (int c = 0; c < components; c++)
                        {
                            accum[c + 1] += src[pixBase + c] * alphaW;
                        }
                    }
                }

                long outIndex = (long)outY * targetWidth + outX;
                long outPixelBase = outIndex * components;

                // Final alpha: area-weighted average of the source alphas; round
                // half away from zero.
                double totalAlphaW = accum[0];
                // One opaque cell (255) and one transparent cell (0) with equal overlap give
                // 127.5, rounded to 128. weightSum is positive for the same reason as in Resize.
                outAlpha[outIndex] = ClampToByte(totalAlphaW / weightSum);

                // Final pixel: if the combined alpha is zero, the straight
                // colour is undefined — emit zeros for every channel.
                if (totalAlphaW <= 0)
                {
                    for (int c = 0; c < components; c++)
                        outPixels[outPixelBase + c] = 0;
                    continue;
                }
                double invTotalAlphaW = 1.0 / totalAlphaW;
                for (int c = 0; c < components; c++)
                {
                    double v = accum[c + 1] * invTotalAlphaW;
                    outPixels[outPixelBase + c] = ClampToByte(v);
                }
            }
        }

        return new ResampledImageWithAlpha(
            new DecodedImage(targetWidth, targetHeight, source.ColorSpace, outPixels),
            outAlpha);
    }

    /// <summary>
    /// Computes per-output-position weight tables: for each destination
    /// index <c>o ∈ [0, newLength)</c>, the list of (srcIndex, overlap)
    /// pairs covering the source pixels that overlap the destination cell.
    /// The overlap is the length of the intersection of the destination
    /// cell (in source coordinates) with that source cell.
    /// </summary>
    private static (int index, double weight)[][] ComputeAreaWeights(
        int srcLength, int newLength, double scale)
    {
        var result = new (int, double)[newLength][];
        for (int outIdx = 0; outIdx < newLength; outIdx++)
        {
            // Continuous fractional source rectangle for this destination
            // index: [scale*outIdx, scale*(outIdx+1)).
            double start = outIdx * scale;
            double end = (outIdx + 1) * scale;
            // Worked example: at scale 2.5, output 1 spans [2.5, 5.0). Cells 2..4 get overlaps
            // 0.5, 1 and 1, which sum to the scale.
            int firstCell = (int)Math.Floor(start);
            int lastCell = (int)Math.Ceiling(end) - 1;
            // Keeps at least one cell in the list.
            if (lastCell < firstCell) lastCell = firstCell;
            // Clamp to source bounds.
            firstCell = Math.Clamp(firstCell, 0, srcLength - 1);
            lastCell = Math.Clamp(lastCell, 0, srcLength - 1);

            var cells = new (int, double)[lastCell - firstCell + 1];
            for (int srcIdx = firstCell; srcIdx <= lastCell; srcIdx++)
            {
                double cellStart = srcIdx;
                double cellEnd = srcIdx + 1;
                double overlap = Math.Min(end, cellEnd) - Math.Max(start, cellStart);
                // A negative overlap is stored as 0, so a cell never subtracts from the average.
                cells[srcIdx - firstCell] = (srcIdx, Math.Max(overlap, 0.0));
            }
            result[outIdx] = cells;
        }
        return result;
    }

    /// <summary>
    /// Rounds, then saturates to 0..255, so values below 0 or above 255 clip rather than wrap.
    /// </summary>
    private static byte ClampToByte(double value)
    {
        // Rounding away from zero sends 0.5 to 1 and 2.5 to 3, where the default rounding would
        // give 0 and 2.
        double rounded = Math.Round(value, MidpointRounding.AwayFromZero);
        if (rounded <= 0) return 0;
        if (rounded >= 255) return 255;
        return (byte)rounded;
    }
}
