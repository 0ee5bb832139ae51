using System;
using System.Collections.Generic;

namespace AlnoTo.Imaging;

/// <summary>
/// Skaliert Rasterbilder: je Zielpixel ein gewichtetes Mittel ueber die zugehoerige Region im Quellbild.
/// </summary>
/// <remarks>
/// <para>
/// Die Samples jeder Komponente sind 8 Bit breit.
/// </para>
/// <para>
/// Im Grundmodus umfasst die Region eines Zielpixels den Bereich <c>[x_target * Skala, (x_target + 1) * Skala]</c>,
/// Skala gleich <c>quellbreite / zielbreite</c>, begrenzt auf die Quellabmessung.
/// </para>
/// <para>
/// Jeder Quellpixel tritt mit dem Anteil ein, mit dem er diesen Bereich ueberdeckt. Bei Aufskalierung faellt ein einzelner
/// Quellpixel so auf mehrere Zielpixel, jeder Zielpixel beruecksichtigt nur seinen eigenen deckenden Abschnitt.
/// </para>
/// </remarks>
public static class ImageResampler
{
    /// <summary>
    /// Skaliert ein Bild ueber die flaechengewichtete Mittelung der ueberdeckten Quellpixel.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">Eine Zielabmessung ist nicht positiv.</exception>
    public static DecodedImage Resize(DecodedImage source, int targetWidth, int targetHeight)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(targetWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(targetHeight);

        int components = source.ComponentCount;
        int sourceWidth = source.Width;
        int sourceHeight = source.Height;

        // Identische Ausgabe kopieren, um interne Interpolation einzusparen.
        if (targetWidth == sourceWidth && targetHeight == sourceHeight)
        {
            return new DecodedImage(targetWidth, targetHeight, source.ColorSpace,
                source.Pixels.ToArray());
        }

        ReadOnlySpan<byte> sourcePixels = source.Pixels;
        // Sized in long so the width * height * components product cannot wrap in int arithmetic
        // before the allocation.
        var pixels = new byte[(long)targetWidth * targetHeight * components];
        double scaleX = (double)sourceWidth / targetWidth;
        double scaleY = (double)sourceHeight / targetHeight;

        // Tabellen horizontale und vertikale Gewichte vorberechnen statt pro Pixel und Komponente die
        // Intervallanteile erneut auszurechnen.
        (int SourceIndex, double Weight)[][] horizontal = BuildWeights(sourceWidth, targetWidth, scaleX);
        (int SourceIndex, double Weight)[][] vertical = BuildWeights(sourceHeight, targetHeight, scaleY);
        // Reused for every target pixel and cleared at its start, so the loops allocate nothing.
        var sums = new double[components];

        for (int ty = 0; ty < targetHeight; ty++)
        {
            (int SourceIndex, double Weight)[] verticalWeights = vertical[ty];
            for (int tx = 0; tx < targetWidth; tx++)
            {
                (int SourceIndex, double Weight)[] horizontalWeights = horizontal[tx];
                Array.Clear(sums);
                double totalWeight = 0d;
                foreach (var (sy, wy) in verticalWeights)
                {
                    long rowBase = (long)sy * sourceWidth * components;
                    foreach (var (sx, wx) in horizontalWeights)
                    {
                        // A source pixel's weight is its horizontal overlap times its vertical
                        // overlap, i.e. the area it shares with the target region.
                        double weight = wy * wx;
                        totalWeight += weight;
                        // Span indexing needs int; the offset is built in long first.
                        int pixelIndex = (int)(rowBase + (long)sx * components);
                        for (int c = 0; c < components; c++)
                        {
                            sums[c] += sourcePixels[pixelIndex + c] * weight;
                        }
                    }
                }

                long pixelOut = ((long)ty * targetWidth + tx) * components;
                for (int c = 0; c < components; c++)
                {
                    // Dividing by the summed area normalises the weights. Inside the image this
                    // sum equals scaleX * scaleY, e.g. 6.25 for a 2.5x reduction on both axes.
                    double value = sums[c] / totalWeight;
                    pixels[pixelOut + c] = ClampToByte(value);
                }
            }
        }

        return new DecodedImage(targetWidth, targetHeight, source.ColorSpace, pixels);
    }

    /// <summary>
    /// Skaliert ein Bild ueber einen <see cref="ResampleFilter"/>: je Zielkoordinate ein gewichtetes Mittel ueber die vom
    /// Filter gestuetzte Quellregion, mit filtertreuem Aufskaliergrenzfall. <see cref="ResampleFilter.Bilinear"/> entspricht
    /// dem Grundmodus von <see cref="Resize(DecodedImage, int, int)"/>.
    /// </summary>
    public static DecodedImage Resize(DecodedImage source, int targetWidth, int targetHeight, ResampleFilter filter)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(targetWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(targetHeight);
        // Bilinear never reaches the kernel tables because it is served by the area-weighted
        // overload. The triangle kernel therefore only applies to unknown filter values, through
        // the default arm of FilterKernel.
        if (filter == ResampleFilter.Bilinear)
        {
            return Resize(source, targetWidth, targetHeight);
        }

        int components = source.ComponentCount;
        int sourceWidth = source.Width;
        int sourceHeight = source.Height;
        if (targetWidth == sourceWidth && targetHeight == sourceHeight)
        {
            return new DecodedImage(targetWidth, targetHeight, source.ColorSpace, source.Pixels.ToArray());
        }

        (Func<double, double> kernel, double support) = FilterKernel(filter);
        double scaleX = (double)sourceWidth / targetWidth;
        double scaleY = (double)sourceHeight / targetHeight;
        (int SourceIndex, double Weight)[][] horizontal = BuildKernelWeights(sourceWidth, targetWidth, scaleX, kernel, support);
        (int SourceIndex, double Weight)[][] vertical = BuildKernelWeights(sourceHeight, targetHeight, scaleY, kernel, support);

        ReadOnlySpan<byte> sourcePixels = source.Pixels;
        var pixels = new byte[(long)targetWidth * targetHeight * components];
        var sums = new double[components];
        for (int ty = 0; ty < targetHeight; ty++)
        {
            (int SourceIndex, double Weight)[] verticalWeights = vertical[ty];
            for (int tx = 0; tx < targetWidth; tx++)
            {
                (int SourceIndex, double Weight)[] horizontalWeights = horizontal[tx];
                Array.Clear(sums);
                double totalWeight = 0d;
                foreach ((int sy, double wy) in verticalWeights)
                {
                    long rowBase = (long)sy * sourceWidth * components;
                    foreach ((int sx, double wx) in horizontalWeights)
                    {
                        double weight = wy * wx;
                        totalWeight += weight;
                        int pixelIndex = (int)(rowBase + (long)sx * components);
                        for (int c = 0; c < components; c++)
                        {
                            sums[c] += sourcePixels[pixelIndex + c] * weight;
                        }
                    }
                }

                long pixelOut = ((long)ty * targetWidth + tx) * components;
                for (int c = 0; c < components; c++)
                {
                    // Kernels with negative lobes (Bicubic, Lanczos3) can make the weights nearly
                    // cancel. Below 1e-9 the raw sum is used instead of dividing by almost zero.
                    double value = Math.Abs(totalWeight) > 1e-9 ? sums[c] / totalWeight : sums[c];
                    // Negative lobes can also overshoot, so values below 0 or above 255 can reach
                    // this point; they are clamped here.
                    pixels[pixelOut + c] = ClampToByte(value);
                }
            }
        }

        return new DecodedImage(targetWidth, targetHeight, source.ColorSpace, pixels);
    }

    /// <summary>
    /// Filterkern: Gewichtungsfunktion und Stuetzbreite. Der Kern ist ueber <c>t * (Verkleinerung)</c> auszuwerten,
    /// sodass bei Abwaertsskalierung der Filter ueber die verkleinerte Quellregion breiter stuetzt; der Tiefpass gegen
    /// Aliasing entsteht daraus selbsttaetig.
    /// </summary>
    private static (Func<double, double> Kernel, double Support) FilterKernel(ResampleFilter filter) => filter switch
    {
        ResampleFilter.Nearest => (NearestKernel, 0.5d),
        ResampleFilter.Bilinear => (TriangleKernel, 1d),
        ResampleFilter.Bicubic => (CatmullRomKernel, 2d), // Catmull-Rom: C1-stetige kubische Faltung
        ResampleFilter.Lanczos3 => (Lanczos3Kernel, 3d),
        _ => (TriangleKernel, 1d),
    };

    /// <summary>
    /// Gewichtstabellen je Zielkoordinate: die vom Filter-Kern gestuetzten Quellindizes mit ihren Gewichten.
    /// </summary>
    private static (int SourceIndex, double Weight)[][] BuildKernelWeights(
        int sourceLength, int targetLength, double scale, Func<double, double> kernel, double support)
    {
        var weights = new (int, double)[targetLength][];
        double kernelScale = Math.Max(1d, scale); // bei Vergroesserung kein Filter-Tiefpass in Zielrichtung
        // The window grows with the reduction so that it spans every source sample the stretched
        // kernel reaches. Example: Lanczos3 at scale 2 gives kernelScale 2 and window 6.
        double window = support * kernelScale;
        for (int t = 0; t < targetLength; t++)
        {
            // Maps the centre of target sample t to source coordinates, both measured at pixel
            // centres. Example: scale 2 and t = 0 give center 0.5, halfway between source samples
            // 0 and 1.
            double center = (t + 0.5) * scale - 0.5;
            int first = (int)Math.Ceiling(center - window);
            int last = (int)Math.Floor(center + window);
            var list = new List<(int, double)>(Math.Max(1, last - first + 1));
            for (int s = first; s <= last; s++)
            {
                // Dividing the distance by kernelScale stretches the kernel on reduction, so no
                // source samples are skipped.
                double weight = kernel((s - center) / kernelScale);
                if (weight != 0d)
                {
                    int clamped = Math.Clamp(s, 0, sourceLength - 1); // Randreplikation
                    // Indices outside the image fold onto the edge sample, so one edge sample can
                    // appear several times in a list and carry the summed weight.
                    list.Add((clamped, weight));
                }
            }

            // Nearest can leave the list empty when the center falls exactly between two samples,
            // since its kernel needs |x| < 0.5. Example: 4 source to 5 target samples gives scale
            // 0.8; t = 2 gives center 1.5, and samples 1 and 2 both sit at distance 0.5. The
            // fallback then takes Math.Round(1.5) = 2 with weight 1.
            if (list.Count == 0)
            {
                list.Add((Math.Clamp((int)Math.Round(center), 0, sourceLength - 1), 1d));
            }

            weights[t] = list.ToArray();
        }

        return weights;
    }

    /// <summary>Rechteckfilter: Gewicht Eins fuer <c>|x| &lt; 0.5</c>, sonst Null.</summary>
    private static double NearestKernel(double x)
    {
        // The strict comparison gives a distance of exactly 0.5 weight zero, which is why
        // BuildKernelWeights needs a fallback.
        return Math.Abs(x) < 0.5 ? 1d : 0d;
    }

    /// <summary>Dreiecksfilter: linear abfallend bis <c>|x| = 1</c>.</summary>
    private static double TriangleKernel(double x)
    {
        x = Math.Abs(x);
        return x < 1d ? 1d - x : 0d;
    }

    /// <summary>
    /// Catmull-Rom-Kern (B=0, C=0.5): kubische Faltung mit C1-Stetigkeit; ausserhalb <c>|x| &lt; 2</c> ist der Beitrag Null.
    /// </summary>
    private static double CatmullRomKernel(double x)
    {
        x = Math.Abs(x);
        if (x < 1d)
        {
            // Both pieces are 0 at |x| = 1 and |x| = 2, and the first is 1 at 0. The kernel is
            // therefore continuous and passes through the source samples.
            return 1.5 * x * x * x - 2.5 * x * x + 1d;
        }
        if (x < 2d)
        {
            return -0.5 * x * x * x + 2.5 * x * x - 4d * x + 2d;
        }
        return 0d;
    }

    /// <summary>Lanczos-3-Kern: <c>sinc(x) * sinc(x / 3)</c>, Beitrag Null ausserhalb von <c>|x| &lt; 3</c>.</summary>
    private static double Lanczos3Kernel(double x)
    {
        // Handled apart because the formula would divide 0 by 0 here.
        if (x == 0d)
        {
            return 1d;
        }
        if (Math.Abs(x) >= 3d)
        {
            return 0d;
        }
        double pix = Math.PI * x;
        return 3d * Math.Sin(pix) * Math.Sin(pix / 3d) / (pix * pix);
    }

    /// <summary>
    /// Skaliert zugleich Bild und einkanaligen Alpha-Puffer ueber eine alpha-gewichtete Flaechenmittelung der
    /// Quellpixel je Zielpixel: Farbsummen <c>Summe(FlaecheAnteil * AlphaByte * Farbe)</c>, Alphasumme
    /// <c>Summe(FlaecheAnteil * AlphaByte)</c> getrennt akkumuliert. Liegt keinerlei Alpha unter einem Zielpixel
    /// (gewichtete Summe Null), sind Alpha und Farbe Null.
    /// </summary>
    public static ResampledImageWithAlpha ResizeWithAlpha(DecodedImage source, byte[] alpha, int targetWidth, int targetHeight)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(alpha);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(targetWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(targetHeight);

        int sourceWidth = source.Width;
        int sourceHeight = source.Height;
        long sourcePixelCount = (long)sourceWidth * sourceHeight;
        // The alpha buffer must hold exactly one byte per source pixel, in the same row order as
        // the pixels.
        if (alpha.Length != sourcePixelCount)
        {
            throw new ArgumentException($"Erwartet {sourcePixelCount} Alpha-Bytes, erhalten {alpha.Length}.", nameof(alpha));
        }

        int components = source.ComponentCount;
        ReadOnlySpan<byte> pixels = source.Pixels;
        var outputPixels = new byte[(long)targetWidth * targetHeight * components];
        var outputAlpha = new byte[(long)targetWidth * targetHeight];
        double scaleX = (double)sourceWidth / targetWidth;
        double scaleY = (double)sourceHeight / targetHeight;

        // Die horizontalen und vertikalen Gewichte je Zielkoordinate sind nur von der Quellabmessung
        // und der Zielabmessung abhaengig, nicht vom Pixelinhalt: sie lassen sich je Koordinate
        // einmalig vorberechnen, statt zu jedem Zielpixel neu ausgerechnet zu werden.
        (int SourceIndex, double Weight)[][] horizontal = BuildWeights(sourceWidth, targetWidth, scaleX);
        (int SourceIndex, double Weight)[][] vertical = BuildWeights(sourceHeight, targetHeight, scaleY);

        var sums = new double[components];
        for (int ty = 0; ty < targetHeight; ty++)
        {
            (int SourceIndex, double Weight)[] verticalWeights = vertical[ty];
            for (int tx = 0; tx < targetWidth; tx++)
            {
                (int SourceIndex, double Weight)[] horizontalWeights = horizontal[tx];
                Array.Clear(sums);
                double totalWeight = 0d;
                double totalAlphaWeight = 0d;
                foreach (var (sy, wy) in verticalWeights)
                {
                    // The row base counts pixels, not bytes. It indexes the alpha buffer directly
                    // and is scaled by components only for the colour data.
                    long rowBase = (long)sy * sourceWidth;
                    foreach (var (sx, wx) in horizontalWeights)
                    {
                        double weight = wy * wx;
                        totalWeight += weight;

                        long alphaIndex = rowBase + sx;
                        byte alphaByte = alpha[alphaIndex];
                        // Colour is weighted by alpha so that fully transparent source pixels add
                        // no colour. Example: two halves of equal area, one red 200 with alpha 255
                        // and one red 0 with alpha 0. Alpha becomes 127.5, rounded to 128, and red
                        // stays 200 instead of 100.
                        double alphaWeight = weight * alphaByte;
                        totalAlphaWeight += alphaWeight;

                        int pixelIndex = (int)(alphaIndex * components);
                        for (int c = 0; c < components; c++)
                        {
                            sums[c] += pixels[pixelIndex + c] * alphaWeight;
                        }
                    }
                }

                long pixel = (long)ty * targetWidth + tx;
                // Alpha als flaechengewichtetes Mittel, die Farbe als alpha-gewichtetes Mittel.
                outputAlpha[pixel] = ClampToByte(totalAlphaWeight / totalWeight);
                long pixelOut = pixel * components;
                for (int c = 0; c < components; c++)
                {
                    // With no alpha under the pixel, the colour has no defined mean and is written
                    // as 0.
                    outputPixels[pixelOut + c] = totalAlphaWeight > 0d ? ClampToByte(sums[c] / totalAlphaWeight) : (byte)0;
                }
            }
        }

        var resampled = new DecodedImage(targetWidth, targetHeight, source.ColorSpace, outputPixels);
        return new ResampledImageWithAlpha(resampled, outputAlpha);
    }

    /// <summary>
    /// Erzeugt je Zielkoordinate die ueberlappenden Quellabschnitte mit ihren Ueberdeckungsanteilen als Gewichte.
    /// </summary>
    private static (int SourceIndex, double Weight)[][] BuildWeights(int sourceLength, int targetLength, double scale)
    {
        var weights = new (int, double)[targetLength][];
        for (int t = 0; t < targetLength; t++)
        {
            // Target index t covers [t * scale, (t + 1) * scale) in source coordinates. Example:
            // scale 2.5 and t = 1 cover 2.5 to 5.0, giving samples 2, 3 and 4 with weights 0.5, 1
            // and 1, which sum to the scale.
            double srcStart = t * scale;
            double srcEnd = (t + 1) * scale;
            int firstIndex = (int)Math.Floor(srcStart);
            int lastIndex = (int)Math.Ceiling(srcEnd) - 1;
            // Guarantees at least one entry per target coordinate.
            if (lastIndex < firstIndex)
            {
                lastIndex = firstIndex;
            }

            // Clamping keeps rounding at the far edge from indexing past the source. The overlap
            // is then computed for the clamped index and never goes negative.
            firstIndex = Math.Clamp(firstIndex, 0, sourceLength - 1);
            lastIndex = Math.Clamp(lastIndex, 0, sourceLength - 1);
            var takes = new (int, double)[lastIndex - firstIndex + 1];
            for (int s = firstIndex; s <= lastIndex; s++)
            {
                // On enlargement, one source sample is shared between target samples. Example: 2
                // source to 5 target samples give scale 0.4; t = 2 covers 0.8 to 1.2 and takes 0.2
                // from sample 0 and 0.2 from sample 1.
                double take = Math.Min(srcEnd, s + 1) - Math.Max(srcStart, s);
                takes[s - firstIndex] = (s, Math.Max(take, 0d));
            }

            weights[t] = takes;
        }

        return weights;
    }

    /// <summary>
    /// Rundet einen Tonwert und schiebt ihn in <c>[0, 255]</c>: die Komponenten-Samples sind hier stets 8 Bit.
    /// </summary>
    private static byte ClampToByte(double value)
    {
        // Midpoints round away from zero, so 126.5 becomes 127, where the default to-even rounding
        // would give 126.
        double rounded = Math.Round(value, MidpointRounding.AwayFromZero);
        if (rounded <= 0d)
        {
            return 0;
        }
        if (rounded >= 255d)
        {
            return 255;
        }
        return (byte)rounded;
    }
}
