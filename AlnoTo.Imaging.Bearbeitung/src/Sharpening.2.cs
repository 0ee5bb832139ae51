/*
 * Splits the interleaved RGBA pixels into double planes for red, green and blue plus a byte plane
 * for alpha, blurs each colour plane with a normalised Gaussian kernel from GaussKernel via Blur,
 * and adds the scaled difference between original and blur back per pixel. A positive detail adds
 * a second, finer high-pass term from a smaller blur. A positive masking weights each pixel by
 * ComputeEdgeStrength so that flat areas get less sharpening. Each result is optionally held
 * within haloLimit of its original channel, rounded into a byte and written to a new image with
 * alpha copied unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Schärfung durch Unschärfemaskierung (Unsharp Mask): zum Bild wird die Hochpassdifferenz zu
/// seiner weichgezeichneten Ebene addiert. Details mischt eine feinere Hochpassebene hinzu,
/// Maskieren dämpft die Schärfung in Flächen ohne Kanten, und die Halo-Begrenzung ist eine
/// harte Klammer um den Original-Kanal.
/// </summary>
public static class Sharpening
{
    /// <summary>
    /// Schärft ein RGBA-Bild; der Alpha-Kanal bleibt unverändert.
    /// </summary>
    public static RgbaImage Apply(
        RgbaImage image,
        double amount,
        double radiusPx,
        double detail = 0.0,
        double masking = 0.0,
        double haloLimit = 0.0)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentOutOfRangeException.ThrowIfNegative(amount);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(radiusPx);

        // A haloLimit of 0 is allowed and means no clamping, since the loop below applies the
        // clamp only when it is above 0.
        if (haloLimit < 0.0 || !double.IsFinite(haloLimit))
        {
            throw new ArgumentOutOfRangeException(
                nameof(haloLimit), haloLimit, "Die Halo-Begrenzung muss endlich und >= 0 sein.");
        }

        if (detail < 0.0 || detail > 100.0)
        {
            throw new ArgumentOutOfRangeException(nameof(detail), detail, "Details muss zwischen 0 und 100 liegen.");
        }

        if (masking < 0.0 || masking > 100.0)
        {
            throw new ArgumentOutOfRangeException(nameof(masking), masking, "Maskieren muss zwischen 0 und 100 liegen.");
        }

        int width = image.Width;
        int height = image.Height;
        // plane is the pixel count; Pixels holds four bytes per pixel in R, G, B, A order, read at
        // offsets i*4 to i*4+3.
        int plane = width * height;
        ReadOnlySpan<byte> px = image.Pixels;
        double[] r = new double[plane];
        double[] g = new double[plane];
        double[] b = new double[plane];
        byte[] a = new byte[plane];
        for (int i = 0; i < plane; i++)
        {
            r[i] = px[i * 4];
            g[i] = px[i * 4 + 1];
            b[i] = px[i * 4 + 2];
            a[i] = px[i * 4 + 3];
        }

        // amount is a percentage, so 100 adds the high-pass difference once and 150 adds it 1.5
        // times.
        double strength = amount / 100.0;
        double f = detail / 100.0;
        double m = masking / 100.0;
        byte[] output = new byte[plane * 4];
        // With amount 0 no blur is computed and the image is copied; ClampByte changes nothing
        // here because the values came from bytes.
        if (strength <= 0.0)
        {
            for (int i = 0; i < plane; i++)
            {
                output[i * 4]     = ClampByte(r[i]);
                output[i * 4 + 1] = ClampByte(g[i]);
                output[i * 4 + 2] = ClampByte(b[i]);
                output[i * 4 + 3] = a[i];
            }
            return new RgbaImage(width, height, output);
        }

        // radiusPx acts as the Gaussian sigma, and the same kernel serves all three channels;
        // radiusPx 1 gives a kernel radius of 3 and seven weights.
        IReadOnlyList<double> kernel = GaussKernel(radiusPx);
        double[] blurR = Blur(r, width, height, kernel);
        double[] blurG = Blur(g, width, height, kernel);
        double[] blurB = Blur(b, width, height, kernel);

        // Details: ein kleinerer Weichzeichner (ein Drittel des Radius, mindestens 0,5) liefert
        // eine feinere Hochpassebene, die mit Details gewichtet hinzukommt.
        double[]? softR = null;
        double[]? softG = null;
        double[]? softB = null;
        if (f > 0.0)
        {
            // Example: radiusPx 0.9 gives 0.3, which is raised to 0.5; its kernel radius is
            // (int)(1.5 + 0.5) = 2, so five weights.
            IReadOnlyList<double> softKernel = GaussKernel(Math.Max(0.5, radiusPx / 3.0));
            softR = Blur(r, width, height, softKernel);
            softG = Blur(g, width, height, softKernel);
            softB = Blur(b, width, height, softKernel);
        }

        // Maskieren: an Kanten bleibt die volle Schärfung, in Flächen wird sie um den
        // Maskierungsanteil gedämpft.
        double[]? edge = m > 0.0 ? ComputeEdgeStrength(r, g, b, width, height) : null;

        for (int i = 0; i < plane; i++)
        {
            double gate = 1.0;
            if (edge is not null)
            {
                // Example: masking 50 and edge strength 0.2 give 1 - 0.5 * 0.8 = 0.6; masking 100
                // on a pixel with edge strength 0 gives 0 and leaves it unsharpened.
                gate = 1.0 - (m * (1.0 - edge[i]));
            }

            // The difference is positive on the bright side of an edge and negative on the dark
            // side, so adding it raises local contrast; in a flat area it is 0.
            double dr = r[i] - blurR[i];
            double dg = g[i] - blurG[i];
            double db = b[i] - blurB[i];
            if (softR is not null)
            {
                dr += f * (r[i] - softR[i]);
                // softG and softB are assigned together with softR in the branch above, so they
                // are not null whenever softR is not.
                dg += f * (g[i] - softG![i]);
                db += f * (b[i] - softB![i]);
            }

            // Example: r 100, blurred 80, strength 0.5 and gate 1 give 100 + 0.5 * 20 = 110.
            double accR = r[i] + (strength * dr * gate);
            double accG = g[i] + (strength * dg * gate);
            double accB = b[i] + (strength * db * gate);

            // Example: haloLimit 5 holds the 110 from above at 105, limiting overshoot around the
            // original value.
            if (haloLimit > 0.0)
            {
                accR = Math.Clamp(accR, r[i] - haloLimit, r[i] + haloLimit);
                accG = Math.Clamp(accG, g[i] - haloLimit, g[i] + haloLimit);
                accB = Math.Clamp(accB, b[i] - haloLimit, b[i] + haloLimit);
            }

            // ClampByte clips the remaining overshoot and undershoot to 0..255.
            output[i * 4]     = ClampByte(accR);
            output[i * 4 + 1] = ClampByte(accG);
            output[i * 4 + 2] = ClampByte(accB);
            output[i * 4 + 3] = a[i];
        }

        return new RgbaImage(width, height, output);
    }

    /// <summary>Klemmt einen Gleitkommawert gerundet (bei ,5 auf die gerade Zahl) auf den Byte-Bereich.</summary>
    private static byte ClampByte(double v) => (byte)Math.Clamp(Math.Round(v), 0.0, 255.0);

    /// <summary>
    /// Normierter diskreter Gauß-Faltungskern; sein Radius ist 3·<paramref name="sigma"/>,
    /// gerundet und mindestens 1.
    /// </summary>
    public static IReadOnlyList<double> GaussKernel(double sigma)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sigma);

        // The radius is 3·sigma rounded half up: sigma 1.2 gives (int)4.1 = 4, nine weights; sigma
        // 0.1 gives 0, raised to 1.
        int radius = Math.Max(1, (int)((3.0 * sigma) + 0.5));
        double[] kernel = new double[(2 * radius) + 1];
        double sum = 0.0;
        for (int d = -radius; d <= radius; d++)
        {
            double weight = Math.Exp(-(d * d) / (2.0 * sigma * sigma));
            kernel[d + radius] = weight;
            sum += weight;
        }

        for (int i = 0; i < kernel.Length; i++)
        {
            // Dividing by the sum makes the weights add up to 1, so blurring a flat area leaves
            // its value unchanged and the high-pass there is 0.
            kernel[i] /= sum;
        }

        return kernel;
    }

    /// <summary>Faltet eine Flächenebene mit dem Gauß-Kernel, am Rand mit wiederholten Randpixeln: zuerst horizontal, dann vertikal.</summary>
    private static double[] Blur(double[] plane, int width, int height, IReadOnlyList<double> kern)
    {
        // The kernel length is 2·radius + 1 and therefore odd, so integer division by 2 recovers
        // the radius.
        int radius = kern.Count / 2;
        double[] temp = new double[plane.Length];
        double[] output = new double[plane.Length];

        // horizontal
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                double sum = 0.0;
                for (int k = -radius; k <= radius; k++)
                {
                    // Offsets past the border are clamped to the border pixel, which repeats it
                    // instead of reading outside the row.
                    int sx = Math.Clamp(x + k, 0, width - 1);
                    sum += plane[(y * width) + sx] * kern[k + radius];
                }

                temp[(y * width) + x] = sum;
            }
        }

        // vertikal
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                double sum = 0.0;
                for (int k = -radius; k <= radius; k++)
                {
                    int sy = Math.Clamp(y + k, 0, height - 1);
                    // This pass reads the horizontally blurred temp, so the two one-dimensional
                    // passes together make the two-dimensional Gaussian blur.
                    sum += temp[(sy * width) + x] * kern[k + radius];
                }

                output[(y * width) + x] = sum;
            }
        }

        return output;
    }

    /// <summary>Kastenförmige Flächenmittelung mit dem gegebenen Radius, zuerst horizontal, dann vertikal;
    /// am Rand werden die Randpixel wiederholt.</summary>
    private static double[] BoxBlur(double[] plane, int width, int height, int radius)
    {
        double[] temp = new double[width * height];
        for (int y = 0; y < height; y++)
        {
            int rowBase = y * width;
            for (int x = 0; x < width; x++)
            {
                double sum = 0.0;
                int count = 0;
                for (int d = -radius; d <= radius; d++)
                {
                    int sx = Math.Clamp(x + d, 0, width - 1);
                    sum += plane[rowBase + sx];
                    count++;
                }

                // count is always 2·radius + 1 because clamped offsets still count, so a border
                // pixel enters the mean several times.
                temp[rowBase + x] = sum / count;
            }
        }

        double[] output = new double[width * height];
        // This pass runs column by column, but each output depends only on temp, so the order does
        // not change the result.
        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++)
            {
                double sum = 0.0;
                int count = 0;
                for (int d = -radius; d <= radius; d++)
                {
                    int sy = Math.Clamp(y + d, 0, height - 1);
                    sum += temp[(sy * width) + x];
                    count++;
                }

                output[(y * width) + x] = sum / count;
            }
        }

        return output;
    }

    /// <summary>
    /// Kantenstärke in 0..1 je Pixel: Betrag des zentralen Gradienten der Luminanz
    /// (0,299·R + 0,587·G + 0,114·B), geteilt durch 255 und auf 0..1 begrenzt.
    /// </summary>
    private static double[] ComputeEdgeStrength(double[] r, double[] g, double[] b, int width, int height)
    {
        double[] lum = new double[width * height];
        for (int i = 0; i < r.Length; i++)
        {
            // These are the luma weights of ITU-R BT.601; they add up to 1, so a grey pixel keeps
            // its channel value.
            lum[i] = (0.299 * r[i]) + (0.587 * g[i]) + (0.114 * b[i]);
        }

        double[] raw = new double[width * height];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int xm = Math.Max(x - 1, 0);
                int xp = Math.Min(x + 1, width - 1);
                int yu = Math.Max(y - 1, 0);
                int yd = Math.Min(y + 1, height - 1);
                // The central difference spans two pixels; at the border the clamped neighbour is
                // the pixel itself, so it becomes a one-sided difference.
                double gx = lum[(y * width) + xp] - lum[(y * width) + xm];
                double gy = lum[(yd * width) + x] - lum[(yu * width) + x];
                double mag = Math.Sqrt((gx * gx) + (gy * gy));

                // Example: a horizontal luminance step of 51 gives 0.2 and one of 255 gives 1; the
                // magnitude can reach 255·√2 on a diagonal, which the clamp caps at 1.
                raw[(y * width) + x] = Math.Clamp(mag / 255.0, 0.0, 1.0);
            }
        }

        return raw;
    }
}
