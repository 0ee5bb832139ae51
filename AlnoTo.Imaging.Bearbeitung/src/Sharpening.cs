/*
 * Sharpens an RGBA byte image by unsharp masking. Each colour channel is split into doubles and
 * blurred with a separable Gaussian, and the high-pass difference is added back, scaled by amount.
 * An optional second, finer blur adds detail, and an optional luma gradient map lowers the gain
 * away from edges. An optional halo limit bounds how far a channel may move from its input value.
 * Alpha is copied unchanged, and every output channel is rounded and clamped to 0..255 in a new
 * image.
 */
using System;
using System.Collections.Generic;

namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Schärfung eines Bildes per Unscharfmaskierung mit Detail, Maskierung und Halo-Begrenzung.
/// </summary>
public static class Sharpening
{
    /// <summary>Schärfen eines RGBA-Bildes.</summary>
    /// <param name="radiusPx">Die Standardabweichung des Weichzeichners in Bildpunkten.</param>
    /// <param name="amount">Der Anteil in Prozenten (je 100 eine vollständige Anhebung des Hochpasses).</param>
    /// <param name="detail">Die Schärfe des Hochpasses in Prozenten zwischen 0 und 100.</param>
    /// <param name="masking">Die Lage des Maskierungsschwellwertes in Prozenten zwischen 0 und 100.</param>
    /// <param name="haloLimit">Die Halo-Begrenzung in Kanalwerten (0 schaltet sie ab).</param>
    public static RgbaImage Apply(RgbaImage image, double amount, double radiusPx, double detail = 0, double masking = 0, double haloLimit = 0)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Amount zero is allowed and takes the copy path below; radiusPx must be positive because
        // it becomes the Gaussian sigma.
        ArgumentOutOfRangeException.ThrowIfNegative(amount);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(radiusPx);
        // Only negative or non-finite limits are rejected here; NaN fails the IsFinite test.
        if (haloLimit < 0 || double.IsFinite(haloLimit) is false)
        {
            throw new ArgumentOutOfRangeException(nameof(haloLimit), haloLimit, "Die Halo-Begrenzung liegt zwischen 0 und 255.");
        }
        if (detail < 0 || detail > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(detail), detail, "Die Schärfe des Hochpasses liegt zwischen 0 und 100.");
        }
        if (masking < 0 || masking > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(masking), masking, "Die Lage des Maskierungsschwellwertes liegt zwischen 0 und 100.");
        }
        int width = image.Width;
        int height = image.Height;
        int pixels = width * height;
        // The source is read as four bytes per pixel in R, G, B, A order, row after row.
        ReadOnlySpan<byte> source = image.Pixels;

        var red = new double[pixels];
        var green = new double[pixels];
        var blue = new double[pixels];
        var alpha = new byte[pixels];
        for (int i = 0; i < pixels; i++)
        {
            red[i] = source[i * 4];
            green[i] = source[i * 4 + 1];
            blue[i] = source[i * 4 + 2];
            alpha[i] = source[i * 4 + 3];
        }

        // Percent values become fractions: amount 150 gives strength 1.5, and detail 50 gives a
        // weight of 0.5.
        double strength = amount / 100;
        double detailWeight = detail / 100;
        double maskingWeight = masking / 100;
        var result = new byte[pixels * 4];
        // With zero strength the integer channel values are only re-rounded, so the bytes come
        // back unchanged and no blur is computed.
        if (strength <= 0)
        {
            for (int i = 0; i < pixels; i++)
            {
                result[i * 4] = Round(value: red[i]);
                result[i * 4 + 1] = Round(value: green[i]);
                result[i * 4 + 2] = Round(value: blue[i]);
                result[i * 4 + 3] = alpha[i];
            }
            return new RgbaImage(width: width, height: height, pixels: result);
        }

        // One kernel serves all three channels, and each channel is blurred on its own.
        IReadOnlyList<double> wide = GaussKernel(sigma: radiusPx);
        double[] blurRed = Blur(red, width, height, wide);
        double[] blurGreen = Blur(green, width, height, wide);
        double[] blurBlue = Blur(blue, width, height, wide);

        double[]? fineRed = null;
        double[]? fineGreen = null;
        double[]? fineBlue = null;
        if (detailWeight > 0)
        {
            /* Das Detail fügt einen zweiten, feineren Hochpass hinzu. */
            IReadOnlyList<double> fine = GaussKernel(sigma: Math.Max(val1: 0.5, val2: radiusPx / 3));
            fineRed = Blur(red, width, height, fine);
            fineGreen = Blur(green, width, height, fine);
            fineBlue = Blur(blue, width, height, fine);
        }

        // The edge map is built only when masking is on; a null map leaves the gain at 1 below.
        double[]? edge = maskingWeight > 0 ? EdgeMask(red, green, blue, width, height) : null;

        for (int i = 0; i < pixels; i++)
        {
            /* Die Maskierung dämpft die Schärfung abseits von Kanten. */
            double gain = 1.0;
            if (edge is not null)
            {
                // The gain blends from 1 - maskingWeight on flat areas up to 1 on full edges;
                // masking 80 and edge 0.25 give 0.2 + 0.2 = 0.4.
                gain = 1 - maskingWeight + (maskingWeight * edge[i]);
            }

            double difference = red[i] - blurRed[i];
            double deltaGreen = green[i] - blurGreen[i];
            double deltaBlue = blue[i] - blurBlue[i];
            if (fineRed is not null)
            {
                // The fine high-pass is added on top of the wide one, weighted by detail; green
                // and blue are filled together with red, so the red null check also covers them.
                difference += detailWeight * (red[i] - fineRed[i]);
                deltaGreen += detailWeight * (green[i] - fineGreen![i]);
                deltaBlue += detailWeight * (blue[i] - fineBlue![i]);
            }

            // Example: value 100, blur 90, strength 1.5 and gain 1 give 100 + 15 = 115.
            double valueRed = red[i] + (strength * difference * gain);
            double valueGreen = green[i] + (strength * deltaGreen * gain);
            double valueBlue = blue[i] + (strength * deltaBlue * gain);
            // The limit caps the change against the input value, not the blurred one: a limit of
            // 10 turns 115 into 110.
            if (haloLimit > 0)
            {
                valueRed = Math.Clamp(value: valueRed, min: red[i] - haloLimit, max: red[i] + haloLimit);
                valueGreen = Math.Clamp(value: valueGreen, min: green[i] - haloLimit, max: green[i] + haloLimit);
                valueBlue = Math.Clamp(value: valueBlue, min: blue[i] - haloLimit, max: blue[i] + haloLimit);
            }
            result[i * 4] = Round(value: valueRed);
            result[i * 4 + 1] = Round(value: valueGreen);
            result[i * 4 + 2] = Round(value: valueBlue);
            result[i * 4 + 3] = alpha[i];
        }
        return new RgbaImage(width: width, height: height, pixels: result);
    }

    private static byte Round(double value)
    {
        // Math.Round rounds midpoints to even by default, so 2.5 becomes 2 before clamping.
        return (byte)Math.Clamp(value: Math.Round(value), min: 0, max: 255);
    }

    /// <summary>
    /// Ein normierter Gauß-Kern der Standardabweichung <paramref name="sigma"/> in Bildpunkten, drei
    /// Standardabweichungen breit.
    /// </summary>
    public static IReadOnlyList<double> GaussKernel(double sigma)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sigma);
        // The radius is three sigma rounded to the nearest integer, but at least 1: sigma 1 gives
        // radius 3 and seven taps, and sigma 0.1 still gives three taps.
        int radius = Math.Max(val1: 1, val2: (int)((3 * sigma) + 0.5));
        var kernel = new double[(2 * radius) + 1];
        double sum = 0;
        for (int offset = -radius; offset <= radius; offset++)
        {
            // The Gaussian's constant factor is left out because dividing by the sum below makes
            // the weights add up to 1.
            double weight = Math.Exp(-(offset * offset) / (2 * sigma * sigma));
            kernel[offset + radius] = weight;
            sum += weight;
        }
        for (int i = 0; i < kernel.Length; i++)
        {
            kernel[i] /= sum;
        }
        return kernel;
    }

    /// <summary>Die Faltung mit einem eindimensionalen Kern in waagerechter und senkrechter Richtung.</summary>
    private static double[] Blur(double[] channel, int width, int height, IReadOnlyList<double> kernel)
    {
        // The kernel length is always odd, so integer halving gives the radius that centres it.
        int radius = kernel.Count / 2;
        var horizontal = new double[channel.Length];
        var result = new double[channel.Length];
        for (int row = 0; row < height; row++)
        {
            for (int x = 0; x < width; x++)
            {
                double weighted = 0;
                for (int offset = -radius; offset <= radius; offset++)
                {
                    // Out-of-range indices are clamped so that the border pixel repeats; no weight
                    // is lost near the border, and a flat image stays flat.
                    int column = Math.Clamp(value: x + offset, min: 0, max: width - 1);
                    weighted += channel[(row * width) + column] * kernel[offset + radius];
                }
                horizontal[(row * width) + x] = weighted;
            }
        }
        // This second pass reads the horizontal result, so the two one-dimensional passes together
        // give the two-dimensional Gaussian.
        for (int col = 0; col < width; col++)
        {
            for (int y = 0; y < height; y++)
            {
                double weighted = 0;
                for (int offset = -radius; offset <= radius; offset++)
                {
                    int row = Math.Clamp(value: y + offset, min: 0, max: height - 1);
                    weighted += horizontal[(row * width) + col] * kernel[offset + radius];
                }
                result[(y * width) + col] = weighted;
            }
        }
        return result;
    }

    /// <summary>
    /// Eine einfache Kantenkarte aus dem Gradientenbetrag der Helligkeit (Rec.-601-Gewichte), auf 0 bis 1 begrenzt.
    /// </summary>
    private static double[] EdgeMask(double[] red, double[] green, double[] blue, int width, int height)
    {
        var luma = new double[width * height];
        for (int i = 0; i < luma.Length; i++)
        {
            luma[i] = (0.299 * red[i]) + (0.587 * green[i]) + (0.114 * blue[i]);
        }
        var result = new double[width * height];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int left = Math.Max(val1: x - 1, val2: 0);
                int right = Math.Min(val1: x + 1, val2: width - 1);
                int top = Math.Max(val1: y - 1, val2: 0);
                int bottom = Math.Min(val1: y + 1, val2: height - 1);
                // These are central differences across two pixels; at a border, left, right, top
                // or bottom is the pixel itself, so the difference spans only one step.
                double horizontal = luma[(y * width) + right] - luma[(y * width) + left];
                double vertical = luma[(bottom * width) + x] - luma[(top * width) + x];
                double gradient = Math.Sqrt((horizontal * horizontal) + (vertical * vertical));
                // A gradient of 255 or more, such as black next to white, counts as a full edge of
                // 1.
                result[(y * width) + x] = Math.Clamp(value: gradient / 255, min: 0, max: 1);
            }
        }
        return result;
    }
}
