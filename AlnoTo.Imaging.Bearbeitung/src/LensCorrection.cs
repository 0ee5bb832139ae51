using AlnoTo.Imaging;

namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Deterministische Objektiv-Korrekturverfahren auf RGBA-Bildern.
/// </summary>
public static class LensCorrection
{
    /// <summary>
    /// Korrigiert eine <b>radiale geometrische Verzeichnung</b> mit dem Polynommodell: für den normierten Radius
    /// <c>r</c> gilt <c>f = 1 + K1·r² + K2·r⁴ + K3·r⁶</c>; jedes Zielpixel wird an der mit <c>f</c> skalierten Position
    /// abgetastet. <c>K1 = K2 = K3 = 0</c> liefert die Eingabe unverändert zurück.
    /// </summary>
    public static RgbaImage Distortion(RgbaImage image, double k1, double k2 = 0, double k3 = 0)
    {
        ArgumentNullException.ThrowIfNull(image);
        RequireFinite(k1, nameof(k1));
        RequireFinite(k2, nameof(k2));
        RequireFinite(k3, nameof(k3));

        // Neutral: dasselbe Pixel.
        if(k1 == 0 && k2 == 0 && k3 == 0)
        {
            return image;
        }
        // Remap maps each output position to a source position, so a scale above 1 reads from
        // farther out. With k1 = 0.1 at a corner (r² = 1), scale is 1.1, and the source lies
        // outside the image, so the edge pixel is repeated.
        return Remap(image, (u, v) =>
        {
            var r2 = u * u + v * v;
            var scale = 1 + k1 * r2 + k2 * r2 * r2 + k3 * r2 * r2 * r2;
            return (u * scale, v * scale);
        });
    }

    /// <summary>
    /// Korrigiert eine <b>chromatische Aberration</b>: der Rot- bzw. Blaukanal wird um die Bildmitte mit
    /// <c>1 / </c><paramref name="redScale"/> bzw. <c>1 / </c><paramref name="blueScale"/> abgetastet.
    /// <paramref name="redScale"/> <c>=</c> <paramref name="blueScale"/> <c>= 1</c> liefert die Eingabe unverändert zurück.
    /// </summary>
    public static RgbaImage ChromaticAberration(RgbaImage image, double redScale, double blueScale)
    {
        ArgumentNullException.ThrowIfNull(image);
        RequirePositive(redScale, nameof(redScale));
        RequirePositive(blueScale, nameof(blueScale));

        // Neutral: dasselbe Pixel.
        if(redScale == 1 && blueScale == 1)
        {
            return image;
        }
        // Sampling at 1/scale enlarges the channel by scale. With redScale 2, red is read from
        // half the distance to the centre.
        var red = ScaleChannel(image, 0, 1 / redScale);       // Kanal 0 = R
        var blue = ScaleChannel(image, 2, 1 / blueScale);     // Kanal 2 = B

        // Both channels are sampled from the unmodified input before writing, so the result does
        // not depend on the order of red and blue. Writing goes to a copy of the pixels.
        var pixels = image.Pixels.ToArray();
        for(var i = 0; i < image.Width * image.Height; i++)
        {
            pixels[i * 4] = red[i];
            pixels[i * 4 + 2] = blue[i];
        }
        // Grün / Alpha bleiben.
        return new RgbaImage(image.Width, image.Height, pixels);
    }

    /// <summary>
    /// Neutralisiert farbige Säume (Lila um 300°, Grün um 120°) an kontrastreichen Kanten, indem die Farbe zur
    /// Luminanz hin entsättigt wird. <paramref name="amount"/> in Prozent; <c>0</c> lässt die Eingabe unverändert zurück.
    /// </summary>
    public static RgbaImage Defringe(RgbaImage image, double amount)
    {
        ArgumentNullException.ThrowIfNull(image);
        if(double.IsNaN(amount) || amount < 0 || amount > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(amount), amount, @"Erlaubt ist 0..100 (Prozent).");
        }

        // Neutral: dasselbe Pixel.
        if(amount == 0)
        {
            return image;
        }
        var w = image.Width;
        var h = image.Height;
        var src = image.Pixels;
        // Luminanz der Quelle in 0..1.
        var luma = new double[w * h];
        for(var i = 0; i < luma.Length; i++)
        {
            // Weights sum to 1, so luma stays in 0..1.
            luma[i] = (0.299 * src[i * 4] + 0.587 * src[i * 4 + 1] + 0.114 * src[i * 4 + 2]) / 255.0;
        }
        // The result goes to a separate buffer, and neighbours are read only from src and luma, so
        // already processed pixels never feed into later ones.
        var dst = new byte[src.Length];
        for(var y = 0; y < h; y++)
        {
            for(var x = 0; x < w; x++)
            {
                var i = y * w + x;
                var p = i * 4;
                // Luminanz-Spannweite der 3×3-Umgebung; ab 0,25 voller Kantenkontrast.
                var lo = double.PositiveInfinity;
                var hi = double.NegativeInfinity;
                // The window is clipped at the borders, so a corner pixel sees only 2×2 values.
                for(var ny = System.Math.Max(0, y - 1); ny <= System.Math.Min(h - 1, y + 1); ny++)
                {
                    for(var nx = System.Math.Max(0, x - 1); nx <= System.Math.Min(w - 1, x + 1); nx++)
                    {
                        lo = System.Math.Min(lo, luma[ny * w + nx]);
                        hi = System.Math.Max(hi, luma[ny * w + nx]);
                    }
                }
                // A luma span of 0.1 gives contrast 0.4. A span of 0.25 or more gives 1.
                var contrast = System.Math.Min(1.0, (hi - lo) / 0.25);
                // Gewicht nach Farbton (Lila / Grün), nur bei vorhandener Sättigung.
                var (hue, sat, _) = ColorMixer.RgbToHsl(src[p], src[p + 1], src[p + 2]);
                // A grey pixel has no meaningful hue, so it keeps weight 0 and is left unchanged.
                var strength = sat > 0 ? System.Math.Max(HueWeight(hue, 300), HueWeight(hue, 120)) : 0d;
                // With amount ≤ 100 and both factors ≤ 1, a stays in 0..1.
                var a = amount / 100.0 * strength * contrast;
                // Farbanteil um den Faktor a zur Luminanz hin zurücknehmen.
                for(var c = 0; c < 3; c++)
                {
                    // a = 0 keeps the channel, and a = 1 sets it to the pixel's luma. A channel at
                    // 0.8 with luma 0.5 and a = 0.5 becomes 0.65.
                    var neutral = luma[i] + (src[p + c] / 255.0 - luma[i]) * (1 - a);
                    dst[p + c] = (byte)System.Math.Clamp(System.Math.Round(neutral * 255.0, System.MidpointRounding.AwayFromZero), 0d, 255d);
                }
                dst[p + 3] = src[p + 3];
            }
        }
        return new RgbaImage(w, h, dst);
    }

    // Gewicht 1 bis 30° Farbtonabstand vom Zentrum, danach linear auf 0 bei 60°.
    private static double HueWeight(double hue, double center)
    {
        // C# % keeps the sign of the dividend, hence the extra +360. d is the wrapped distance in
        // 0..180. Hue 350 against centre 300 gives d = 50, hence weight 1/3.
        var d = System.Math.Abs(((hue - center + 180) % 360 + 360) % 360 - 180);
        return d <= 30 ? 1 : System.Math.Max(0, (60 - d) / 30);
    }

    /// <summary>
    /// Hellt den Bildrand auf bzw. dunkelt ihn ab: jeder Farbkanal wird mit <c>f = 1 + </c><paramref name="amount"/><c>/100·s²</c>
    /// multipliziert, wobei <c>s</c> innerhalb von <paramref name="midpoint"/> Prozent des Eckradius <c>0</c> ist und bis zur
    /// Bildecke linear auf <c>1</c> steigt. <paramref name="amount"/> <c>= 0</c> liefert die Eingabe unverändert, positiv hellt
    /// den Rand auf, negativ dunkelt ihn ab.
    /// </summary>
    public static RgbaImage Vignetting(RgbaImage image, double amount, double midpoint = 50)
    {
        ArgumentNullException.ThrowIfNull(image);
        if(double.IsNaN(amount) || amount < -100 || amount > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(amount), amount, @"Erlaubt ist -100..100.");
        }
        if(double.IsNaN(midpoint) || midpoint < 0 || midpoint > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(midpoint), midpoint, @"Erlaubt ist 0..100 (Prozent).");
        }

        // Neutral: dasselbe Pixel.
        if(amount == 0)
        {
            return image;
        }

        // Abstand von der Bildmitte zur Ecke.
        var cx = (image.Width - 1) / 2.0;
        var cy = (image.Height - 1) / 2.0;
        var corner = System.Math.Sqrt(cx * cx + cy * cy);
        if(corner == 0)
        {
            return image;
        }
        var mid = midpoint / 100.0;
        var gain = amount / 100.0;
        var dst = new byte[image.Width * image.Height * 4];
        for(var y = 0; y < image.Height; y++)
        {
            for(var x = 0; x < image.Width; x++)
            {
                var r = System.Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) / corner;
                // Innerhalb des Mittelpunktradius bleibt das Pixel unverändert.
                var s = r <= mid ? 0 : (r - mid) / System.Math.Max(1e-9, 1 - mid);
                // Amount −50 with midpoint 50 gives f = 0.5 at a corner and f = 0.875 at r = 0.75.
                var f = 1 + gain * s * s;
                var idx = (y * image.Width + x) * 4;
                for(var c = 0; c < 3; c++)
                {
                    // A positive gain can push values above 255, hence the clamp.
                    dst[idx + c] = (byte)System.Math.Clamp(System.Math.Round(image.Pixels[idx + c] * f, System.MidpointRounding.AwayFromZero), 0d, 255d);
                }
                dst[idx + 3] = image.Pixels[idx + 3]; // Alpha unverändert
            }
        }
        return new RgbaImage(image.Width, image.Height, dst);
    }

    /// <summary>
    /// Wendet ein <see cref="LensProfile"/> an: radiale Verzeichnung (<see cref="Distortion"/>), danach die Skalierung von
    /// Rot- und Blaukanal (<see cref="ChromaticAberration"/>) und zuletzt die Vignettierung (<see cref="Vignetting"/>).
    /// Ein neutrales Profil (<see cref="LensProfile.IsNeutral"/>) liefert die Eingabe unverändert zurück.
    /// </summary>
    public static RgbaImage Apply(RgbaImage image, LensProfile profile)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(profile);
        // A neutral profile returns before any step validates it, so an out-of-range
        // VignetteMidpoint passes unnoticed there. Otherwise each step checks its own values and
        // throws ArgumentOutOfRangeException.
        if(profile.IsNeutral)
        {
            return image;
        }
        // Each step resamples or rescales the previous step's output, so changing the order
        // changes the pixels. A step whose own values are neutral returns its input as is.
        return LensCorrection.Vignetting(LensCorrection.ChromaticAberration(LensCorrection.Distortion(image, profile.K1, profile.K2, profile.K3), profile.RedScale, profile.BlueScale), profile.VignetteAmount, profile.VignetteMidpoint);
    }

    /// <summary>
    /// Bildet jedes Zielpixel über <c>map</c> auf eine Quellposition ab: die Koordinaten werden um die Bildmitte auf den
    /// halben Diagonalabstand <c>R</c> normiert, abgebildet und bilinear in allen vier Kanälen abgetastet.
    /// </summary>
    private static RgbaImage Remap(RgbaImage image, Func<double, double, (double U, double V)> map)
    {
        var cx = (image.Width - 1) / 2.0;
        var cy = (image.Height - 1) / 2.0;
        var r = System.Math.Sqrt(cx * cx + cy * cy);
        // A 1×1 image has no radius to normalise by and is returned unchanged.
        if(r == 0)
        {
            return image;
        }
        var dst = new byte[image.Width * image.Height * 4];
        for(var y = 0; y < image.Height; y++)
        {
            for(var x = 0; x < image.Width; x++)
            {
                var ax = (x - cx) / r;
                var ay = (y - cy) / r;
                var (sx, sy) = map(ax, ay);
                var srcU = cx + sx * r;
                var srcV = cy + sy * r;
                var idx = (y * image.Width + x) * 4;
                // Unlike ChromaticAberration, this resamples alpha as well.
                for(var c = 0; c < 4; c++)
                {
                    dst[idx + c] = (byte)System.Math.Clamp(System.Math.Round(LensCorrection.Sample(image, c, srcU, srcV), System.MidpointRounding.AwayFromZero), 0d, 255d);
                }
            }
        }
        return new RgbaImage(image.Width, image.Height, dst);
    }

    // Tastet einen Kanal um die Bildmitte mit dem Faktor scale ab und liefert ihn als eigenes Raster.
    private static byte[] ScaleChannel(RgbaImage image, int channel, double scale)
    {
        var cx = (image.Width - 1) / 2.0;
        var cy = (image.Height - 1) / 2.0;
        var result = new byte[image.Width * image.Height];
        for(var y = 0; y < image.Height; y++)
        {
            for(var x = 0; x < image.Width; x++)
            {
                var sx = cx + (x - cx) * scale;
                var sy = cy + (y - cy) * scale;
                result[y * image.Width + x] = (byte)System.Math.Clamp(System.Math.Round(LensCorrection.Sample(image, channel, sx, sy), System.MidpointRounding.AwayFromZero), 0d, 255d);
            }
        }
        return result;
    }

    /// <summary>
    /// Tastet einen Kanal (<c>channel</c> 0..3) bilinear ab; außerhalb des Bildes wird das nächstgelegene Randpixel verwendet.
    /// </summary>
    public static double Sample(RgbaImage image, int channel, double x, double y)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Floor, not truncation, keeps negative positions correct. For x = −0.5, x0 is −1 and fx
        // is 0.5, and both neighbours clamp to column 0.
        var x0 = (int)System.Math.Floor(x);
        var y0 = (int)System.Math.Floor(y);
        var fx = x - x0;
        var fy = y - y0;
        var p00 = PixelAt(image, channel, x0, y0);
        var p10 = PixelAt(image, channel, x0 + 1, y0);
        var p01 = PixelAt(image, channel, x0, y0 + 1);
        var p11 = PixelAt(image, channel, x0 + 1, y0 + 1);
        return p00 * (1 - fx) * (1 - fy) + p10 * fx * (1 - fy) + p01 * (1 - fx) * fy + p11 * fx * fy;
    }

    private static double PixelAt(RgbaImage image, int channel, int x, int y)
    {
        // Clamping repeats the edge pixel for positions outside the image. With zero width or
        // height, Math.Clamp throws because max is below min.
        var cx = System.Math.Clamp(x, 0, image.Width - 1);
        var cy = System.Math.Clamp(y, 0, image.Height - 1);
        return image.Pixels[(cy * image.Width + cx) * 4 + channel];
    }

    // Zahl darf nicht NaN oder unendlich sein.
    private static void RequireFinite(double value, string name)
    {
        if(double.IsNaN(value) || double.IsInfinity(value))
        {
            throw new ArgumentOutOfRangeException(name, value, @"Darf nicht NaN oder unendlich sein.");
        }
    }

    // Endlich und strikt positiv.
    private static void RequirePositive(double value, string name)
    {
        if(double.IsNaN(value) || double.IsInfinity(value) || value <= 0)
        {
            throw new ArgumentOutOfRangeException(name, value, @"Erlaubt ist ein positiver, endlicher Wert.");
        }
    }
}
