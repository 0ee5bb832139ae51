namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// CIELab (D65) gerechnet ueber die linearen Kanaele der bestehenden Farbraum-
/// Umwandlung. Das Farbartkriterium misst die Abweichung nach dieser Metrik,
/// damit zwei Farben so nah beieinander liegen, wie sie das Auge empfindet.
/// </summary>
internal static class PhotoColor
{
    /// <summary>
    /// These are the D65 white point X and Z relative to Y = 1, which is why y is not divided.
    /// </summary>
    private const double Xn = 0.95047;
    private const double Zn = 1.08883;

    internal static (double L, double A, double B) Lab(byte r, byte g, byte b)
    {
        var lr = BasicAdjustments.ByteToLinear(r);
        var lg = BasicAdjustments.ByteToLinear(g);
        var lb = BasicAdjustments.ByteToLinear(b);

        // XYZ, D65
        var x = 0.4124564 * lr + 0.3575761 * lg + 0.1804375 * lb;
        var y = 0.2126729 * lr + 0.7151522 * lg + 0.0721750 * lb;
        var z = 0.0193339 * lr + 0.1191920 * lg + 0.9503041 * lb;

        var fx = F(x / Xn);
        var fy = F(y);
        var fz = F(z / Zn);

        // Example: white (255, 255, 255) gives L close to 100 and a and b close to 0.
        return (116 * fy - 16, 500 * (fx - fy), 200 * (fy - fz));
    }

    /// <summary>Alle Bildpunkte als (L, a, b), flach je Punkt und Komponente.</summary>
    internal static double[] LabImage(RgbaImage image)
    {
        var pixels = image.Pixels;
        var result = new double[image.Width * image.Height * 3];
        for (var source = 0; source < pixels.Length; source += 4)
        {
            var (l, a, b) = Lab(pixels[source], pixels[source + 1], pixels[source + 2]);
            // The source has four bytes per pixel and the target three values, so alpha is
            // dropped; pixel 5 reads from byte 20 and writes at index 15.
            var target = source / 4 * 3;
            result[target] = l;
            result[target + 1] = a;
            result[target + 2] = b;
        }

        return result;
    }

    /// <summary>
    /// The linear segment meets the cube root at t = 216/24389 = (6/29)^3, where both give 6/29.
    /// </summary>
    private static double F(double t) =>
        t > 216.0 / 24389 ? Math.Cbrt(t) : t / (3 * 6.0 / 29 * 6.0 / 29) + 4.0 / 29;
}
