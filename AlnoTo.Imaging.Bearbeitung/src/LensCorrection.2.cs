/*
 * Applies lens corrections to RGBA images: radial distortion, scaling of the red and blue channels
 * about the centre, defringing and vignetting. Distortion and chroma work backwards: for each
 * output pixel they compute a source position relative to the centre ((W-1)/2, (H-1)/2), read it
 * with the bilinear Sample, which clamps to edge pixels, then round and clamp to a byte. Apply
 * chains distortion, chroma and vignetting in that order. Each step returns its input instance
 * unchanged when its parameters are neutral. Defringe is separate and is not called by Apply.
 */
using System;

namespace AlnoTo.Imaging.Bearbeitung;

// Lens-Korrekturen: Geometrie, Chromatische Aberration, Vignettierung.
// Verzerrung und Chroma tasten bilinear ab.

/// <summary>Optionales Lens-Profil (Capture-One-Stil). „Keines" = jeden Wert 0/1 lassen.</summary>
public sealed record LensProfile(
    double K1 = 0.0, double K2 = 0.0, double K3 = 0.0,   // radiale Verzerrung
    double RedScale = 1.0, double BlueScale = 1.0,        // Chroma: Rand-Rot/-Blau
    double VignetteAmount = 0.0,                          // -100..100
    double VignetteMidpoint = 50.0)                       // Radius 0..100
{
    /// <summary>Kein Profil: das Bild bleibt unverändert.</summary>
    public bool IsNeutral =>
        K1 == 0.0 && K2 == 0.0 && K3 == 0.0
        && RedScale == 1.0 && BlueScale == 1.0
        && VignetteAmount == 0.0;
}

/// <summary>Objektiv-Korrekturen über <see cref="RgbaImage"/>.</summary>
public static class LensCorrection
{
    /// <summary>
    /// Radiale Verzerrung: r' = r·(1 + k1·r² + k2·r⁴ + k3·r⁶) um den
    /// Bildmittelpunkt (r normiert auf den Halbdiagonale-Radius). k1 &gt; 0
    /// tonnenförmig, k1 &lt; 0 kissenförmig, k2/k3 höhere Ordnung.
    /// Quellabtastung mit bilinearer Abtastung.
    /// </summary>
    public static RgbaImage Distortion(RgbaImage image, double k1, double k2 = 0.0, double k3 = 0.0)
    {
        ArgumentNullException.ThrowIfNull(image);
        Finite(k1, nameof(k1));
        Finite(k2, nameof(k2));
        Finite(k3, nameof(k3));
        // Returning the same instance means callers cannot rely on getting a fresh image.
        if (k1 == 0.0 && k2 == 0.0 && k3 == 0.0) return image;
        return Remap(image, (dx, dy) =>
        {
            // dx and dy arrive normalised by the half-diagonal, so r2 is 1 at a corner. With k1 =
            // 0.1 a corner pixel reads from radius 1.1, which lies outside the image, and Sample
            // clamps that read to the edge pixels.
            double r2 = dx * dx + dy * dy;
            double factor = 1.0 + k1 * r2 + k2 * r2 * r2 + k3 * r2 * r2 * r2;
            return (dx * factor, dy * factor);
        });
    }

    /// <summary>
    /// Chromatische Aberration (Transversal/Lateral): Rot und/oder Blau werden
    /// um den Bildmittelpunkt mit ihrem eigenen Faktor skaliert, der Versatz
    /// wächst daher zum Rand hin. 1.0 = kein Shift.
    /// </summary>
    public static RgbaImage ChromaticAberration(RgbaImage image, double redScale, double blueScale)
    {
        ArgumentNullException.ThrowIfNull(image);
        Positive(redScale, nameof(redScale));
        Positive(blueScale, nameof(blueScale));
        if (redScale == 1.0 && blueScale == 1.0) return image;
        // Output at distance d reads the source at d / scale. With redScale 1.01, a pixel 100 px
        // from the centre takes red from about 99.01 px, so the red plane is enlarged.
        byte[] red = RemapChannel(image, channel: 0, 1.0 / redScale);
        byte[] blue = RemapChannel(image, channel: 2, 1.0 / blueScale);
        // Only the red and blue bytes are overwritten below, so green and alpha keep their source
        // values.
        byte[] pixels = image.Pixels.ToArray();
        // red and blue are one byte per pixel, while pixels holds four bytes per pixel in R, G, B,
        // A order. That is why the same p indexes both, scaled by 4 for pixels.
        for (int p = 0; p < image.Width * image.Height; p++)
        {
            pixels[p * 4] = red[p];
            pixels[p * 4 + 2] = blue[p];
        }
        return new RgbaImage(image.Width, image.Height, pixels);
    }

    /// <summary>
    /// Defringing gegen magenta/grüne Farbsäume: gewichtet nach dem
    /// Luminanz-Übergang im 3x3-Fenster (volle Wirkung ab einer lokalen
    /// Kontrast-Spanne von 25%) und nach der Nähe des Tons zu magenta (~300°)
    /// oder grün (~120°) wird zur eigenen Luminanz (Luma) gemischt.
    /// <paramref name="amount"/> 0-100.
    /// </summary>
    public static RgbaImage Defringe(RgbaImage image, double amount)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Comparisons with NaN are false, so NaN must be rejected explicitly or it would pass the
        // range check.
        if (double.IsNaN(amount) || amount < 0 || amount > 100)
            throw new ArgumentOutOfRangeException(nameof(amount), amount, "Muss zwischen 0 und 100 liegen.");
        if (amount == 0.0) return image;
        int width = image.Width;
        int height = image.Height;
        ReadOnlySpan<byte> src = image.Pixels;
        // Luma uses the 0.299/0.587/0.114 weights, scaled to 0..1. It is precomputed once so each
        // 3x3 window reads doubles instead of recomputing them per neighbour.
        double[] luma = new double[width * height];
        for (int i = 0; i < luma.Length; i++)
            luma[i] = (0.299 * src[i * 4] + 0.587 * src[i * 4 + 1] + 0.114 * src[i * 4 + 2]) / 255.0;
        byte[] pixels = new byte[src.Length];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int index = y * width + x;
                int p = index * 4;
                double min = double.PositiveInfinity;
                double max = double.NegativeInfinity;
                // The window is clipped at the borders, so edge pixels compare against a 2x2 or
                // 2x3 neighbourhood.
                for (int ny = Math.Max(0, y - 1); ny <= Math.Min(height - 1, y + 1); ny++)
                    for (int nx = Math.Max(0, x - 1); nx <= Math.Min(width - 1, x + 1); nx++)
                    {
                        min = Math.Min(min, luma[ny * width + nx]);
                        max = Math.Max(max, luma[ny * width + nx]);
                    }
                // Example: a luma spread of 0.1 gives 0.4. A spread of 0.25 or more gives full
                // weight 1.
                double localContrast = Math.Min(1.0, (max - min) / 0.25);
                (double hue, double saturation, _) = ColorMixer.RgbToHsl(src[p], src[p + 1], src[p + 2]);
                // Pixels with zero saturation get no weight, whatever hue RgbToHsl reports for
                // them.
                double hueWeight = saturation > 0
                    ? Math.Max(FringeWeight(hue, 300.0), FringeWeight(hue, 120.0))
                    : 0.0;
                // Example: amount 50, hueWeight 1 and contrast 0.4 give mix 0.2, so each channel
                // keeps 80% of its distance from luma.
                double mix = (amount / 100.0) * hueWeight * localContrast;
                for (int channel = 0; channel < 3; channel++)
                {
                    // mix 0 keeps the channel unchanged, and mix 1 sets every channel to luma,
                    // which makes the pixel grey.
                    double value = luma[index] + (src[p + channel] / 255.0 - luma[index]) * (1.0 - mix);
                    pixels[p + channel] = (byte)Math.Clamp(Math.Round(value * 255.0, MidpointRounding.AwayFromZero), 0, 255);
                }
                pixels[p + 3] = src[p + 3];
            }
        }
        return new RgbaImage(width, height, pixels);
    }

    /// <summary>
    /// Gewichtung gegen den Nachbarhues für den Farbfransen-Ton <paramref name="centre"/>:
    /// 1 im Halbbreiten-Fenster (30°), danach linear bis 0 bei 60° Abstand.
    /// </summary>
    private static double FringeWeight(double hue, double centre)
    {
        // The difference is wrapped into -180..180 before taking the absolute value. The +360 is
        // needed because C# % keeps the dividend's sign. Example: hue 10, centre 300: -110 % 360 =
        // -110, +360 = 250, -180 = 70, so the weight is 0. For hue 350 the distance is 50, giving
        // a weight of about 0.33.
        double distance = Math.Abs(((hue - centre + 180.0) % 360.0 + 360.0) % 360.0 - 180.0);
        return distance <= 30.0 ? 1.0 : Math.Max(0.0, (60.0 - distance) / 30.0);
    }

    /// <summary>
    /// Vignettierung: radiale Aufhellung/Abdunkelung relativ zu Position/
    /// Radiushalbwert. amount 0 = neutral, -100..100 (negativ = abdunkeln,
    /// positiv = aufhellen); Multiplikation mit (1 + amount/100 * t^2) auf
    /// RGB, t = 0 im neutralen Zentrum, t = 1 am Rand.
    /// </summary>
    public static RgbaImage Vignetting(RgbaImage image, double amount, double midpoint = 50.0)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (double.IsNaN(amount) || amount < -100 || amount > 100)
            throw new ArgumentOutOfRangeException(nameof(amount), amount, "Muss zwischen -100 und 100 liegen.");
        if (double.IsNaN(midpoint) || midpoint < 0 || midpoint > 100)
            throw new ArgumentOutOfRangeException(nameof(midpoint), midpoint, "Muss zwischen 0 und 100 liegen.");
        // Both arguments are validated before this early return, so an out-of-range midpoint still
        // throws when amount is 0.
        if (amount == 0.0) return image;
        double cx = (image.Width - 1) / 2.0;
        double cy = (image.Height - 1) / 2.0;
        double maxRadius = Math.Sqrt(cx * cx + cy * cy);
        // A 1x1 image has maxRadius 0. Returning early avoids dividing by zero in the radius.
        if (maxRadius == 0.0) return image;
        double mid = midpoint / 100.0;
        double strength = amount / 100.0;
        byte[] pixels = new byte[image.Width * image.Height * 4];
        for (int y = 0; y < image.Height; y++)
        {
            for (int x = 0; x < image.Width; x++)
            {
                double radius = Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) / maxRadius;
                // t stays 0 inside the midpoint circle and rises to 1 at the corners. The 1e-9
                // floor keeps the denominator non-zero at midpoint 100. Example: midpoint 50 and
                // radius 0.75 give t = 0.5.
                double t = radius <= mid ? 0.0 : (radius - mid) / Math.Max(1e-9, 1.0 - mid);
                // With amount -50 and t = 0.5 the factor is 0.875, so 200 becomes 175. At t = 1,
                // amount -100 gives black and amount 100 doubles the value before clamping to 255.
                double factor = 1.0 + strength * t * t;
                int p = (y * image.Width + x) * 4;
                for (int c = 0; c < 3; c++)
                    pixels[p + c] = (byte)Math.Clamp(
                        Math.Round(image.Pixels[p + c] * factor, MidpointRounding.AwayFromZero), 0, 255);
                // Alpha is copied unchanged, and only RGB is scaled.
                pixels[p + 3] = image.Pixels[p + 3];
            }
        }
        return new RgbaImage(image.Width, image.Height, pixels);
    }

    /// <summary>
    /// Wendet ein <see cref="LensProfile"/> an (neutral = unveränderter
    /// Identical-Input); Verzerrung, dann Chroma, dann Vignette.
    /// </summary>
    public static RgbaImage Apply(RgbaImage image, LensProfile profile)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(profile);
        // A neutral profile returns the input instance. Otherwise each step still validates its
        // own arguments, so, for example, a RedScale of 0 throws from ChromaticAberration.
        if (profile.IsNeutral) return image;
        return Vignetting(
            ChromaticAberration(Distortion(image, profile.K1, profile.K2, profile.K3),
                                profile.RedScale, profile.BlueScale),
            profile.VignetteAmount, profile.VignetteMidpoint);
    }

    // <summary>remap(dx,dy) -&gt; (dx,dy): Quelldistanz relativ zum Zentrum</summary>
    private static RgbaImage Remap(RgbaImage image, System.Func<double, double, (double dx, double dy)> map)
    {
        // Same centre and half-diagonal as Vignetting. The map works in normalised offsets, and
        // the result is scaled back to pixels.
        double cx = (image.Width - 1) / 2.0;
        double cy = (image.Height - 1) / 2.0;
        double maxRadius = System.Math.Sqrt(cx * cx + cy * cy);
        if (maxRadius == 0.0) return image;
        byte[] pixels = new byte[image.Width * image.Height * 4];
        for (int y = 0; y < image.Height; y++)
        {
            for (int x = 0; x < image.Width; x++)
            {
                (double ndx, double ndy) = map((x - cx) / maxRadius, (y - cy) / maxRadius);
                double sx = cx + ndx * maxRadius;
                double sy = cy + ndy * maxRadius;
                int p = (y * image.Width + x) * 4;
                // All four channels, alpha included, are resampled at the same source position.
                for (int c = 0; c < 4; c++)
                    pixels[p + c] = (byte)System.Math.Clamp(
                        System.Math.Round(Sample(image, c, sx, sy), System.MidpointRounding.AwayFromZero),
                        0, 255);
            }
        }
        return new RgbaImage(image.Width, image.Height, pixels);
    }

    /// <summary>
    /// A pure scale about the centre needs no normalisation, so positions are computed directly in
    /// pixel units. The result holds one byte per pixel for the single channel.
    /// </summary>
    private static byte[] RemapChannel(RgbaImage image, int channel, double inverseScale)
    {
        double cx = (image.Width - 1) / 2.0;
        double cy = (image.Height - 1) / 2.0;
        byte[] result = new byte[image.Width * image.Height];
        for (int y = 0; y < image.Height; y++)
        {
            for (int x = 0; x < image.Width; x++)
            {
                double sx = cx + (x - cx) * inverseScale;
                double sy = cy + (y - cy) * inverseScale;
                result[y * image.Width + x] = (byte)System.Math.Clamp(
                    System.Math.Round(Sample(image, channel, sx, sy), System.MidpointRounding.AwayFromZero),
                    0, 255);
            }
        }
        return result;
    }

    /// <summary>Bilineare Abtastung eines Kanals (0..3 R,G,B,A) mit Klammerung.</summary>
    public static double Sample(RgbaImage image, int channel, double x, double y)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Floor, unlike a cast, rounds negative coordinates down. So x = -0.5 gives x0 = -1 and fx
        // = 0.5, and both taps clamp to column 0. Example: x = 2.25 blends 0.75 of column 2 with
        // 0.25 of column 3.
        int x0 = (int)System.Math.Floor(x);
        int y0 = (int)System.Math.Floor(y);
        double fx = x - x0;
        double fy = y - y0;
        double c00 = At(image, channel, x0, y0);
        double c10 = At(image, channel, x0 + 1, y0);
        double c01 = At(image, channel, x0, y0 + 1);
        double c11 = At(image, channel, x0 + 1, y0 + 1);
        return c00 * (1 - fx) * (1 - fy) + c10 * fx * (1 - fy)
            + c01 * (1 - fx) * fy + c11 * fx * fy;
    }

    /// <summary>
    /// Clamping repeats the border pixels for any coordinate outside the image. channel is the byte
    /// offset within the 4-byte pixel.
    /// </summary>
    private static double At(RgbaImage image, int channel, int x, int y)
    {
        int cx = System.Math.Clamp(x, 0, image.Width - 1);
        int cy = System.Math.Clamp(y, 0, image.Height - 1);
        return image.Pixels[(cy * image.Width + cx) * 4 + channel];
    }

    /// <summary>
    /// Rejects NaN and both infinities for the distortion coefficients. Zero and negative values
    /// are allowed.
    /// </summary>
    private static void Finite(double value, string name)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            throw new ArgumentOutOfRangeException(name, value, "Muss endlich sein.");
    }

    /// <summary>
    /// Zero is rejected as well, because ChromaticAberration divides by the scale.
    /// </summary>
    private static void Positive(double value, string name)
    {
        if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0)
            throw new ArgumentOutOfRangeException(name, value, "Muss endlich und positiv sein.");
    }
}
