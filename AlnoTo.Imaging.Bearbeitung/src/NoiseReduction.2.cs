/*
 * Reduces noise in RGBA images by splitting each pixel into a BT.601 luma Y plus the unscaled
 * differences Cb = B − Y and Cr = R − Y, all on a 0..1 scale. It then filters one or two of these
 * planes with Bilateral, blends filtered and original by amount/100, and rebuilds bytes with alpha
 * copied. Luminance filters Y, while Color and Moire filter Cb and Cr through SmoothChroma. The
 * detail value sets the range sigma via ColorSigma, and amount sets the spatial sigma.
 */
namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Rauschbearbeitung. Sie arbeitet auf einzelnen Ebenen in YCbCr: bilateral
/// geglaettet wird die Leuchtdichte, weichgezeichnet die Farbinformation
/// (Farbrauschen und Moiree). Der Detailregler stellt die Farbdistanz der
/// bilateralen Wichtung ein, die Staerke die raeumliche.
/// </summary>
public static class NoiseReduction
{
    /// <summary>
    /// Bilaterale Glaettung einer Ebene: der Flaechenmittelwert, gewichtet nach
    /// raeumlicher Naehe und Aehnlichkeit des Wertes. Randpunkte beziehen ihre
    /// Nachbarschaft spiegelnd ein.
    /// </summary>
    public static double[] Bilateral(
        double[] plane, int width, int height, double sigmaColor, double sigmaSpatial, int? radius = null)
    {
        ArgumentNullException.ThrowIfNull(plane);
        // The product is taken as long so that large sizes cannot overflow the check. A plane
        // longer than width × height is accepted, and its extra values are ignored.
        if (width <= 0 || height <= 0 || plane.Length < (long)width * height)
        {
            throw new ArgumentException("Die Masse passen nicht zur Ebene.", nameof(plane));
        }

        if (sigmaColor <= 0 || double.IsNaN(sigmaColor) || double.IsInfinity(sigmaColor))
        {
            throw new ArgumentOutOfRangeException(nameof(sigmaColor), sigmaColor, "Muss positiv und endlich sein.");
        }

        if (sigmaSpatial <= 0 || double.IsNaN(sigmaSpatial) || double.IsInfinity(sigmaSpatial))
        {
            throw new ArgumentOutOfRangeException(nameof(sigmaSpatial), sigmaSpatial, "Muss positiv und endlich sein.");
        }

        // A radius that is passed in is used as given. Otherwise the radius is ceil(3σ): for
        // example σ = 1.75 gives 6, a span of 13 and 169 kernel weights.
        var nachbarschaft = radius ?? (int)Math.Ceiling(3 * sigmaSpatial);
        var span = 2 * nachbarschaft + 1;
        var raeumlich = new double[span * span];
        for (var dy = -nachbarschaft; dy <= nachbarschaft; dy++)
        {
            for (var dx = -nachbarschaft; dx <= nachbarschaft; dx++)
            {
                // The spatial Gaussian depends only on the offset, so it is computed once per
                // call. The offset is shifted into 0..span−1 to index it.
                raeumlich[(dy + nachbarschaft) * span + dx + nachbarschaft] =
                    Math.Exp(-(1.0 * dx * dx + 1.0 * dy * dy) / (2 * sigmaSpatial * sigmaSpatial));
            }
        }

        var ausgabe = new double[width * height];
        var farbZaehler = 2 * sigmaColor * sigmaColor;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var referenz = plane[y * width + x];
                double summe = 0;
                double gewicht = 0;
                for (var dy = -nachbarschaft; dy <= nachbarschaft; dy++)
                {
                    for (var dx = -nachbarschaft; dx <= nachbarschaft; dx++)
                    {
                        // Coordinates outside the plane are mirrored by Reflect, so edge pixels
                        // are averaged with reflected neighbours instead of reading out of bounds.
                        var wert = plane[Reflect(y + dy, height) * width + Reflect(x + dx, width)];
                        var w = raeumlich[(dy + nachbarschaft) * span + dx + nachbarschaft]
                                * Math.Exp(-((wert - referenz) * (wert - referenz)) / farbZaehler);
                        summe += w * wert;
                        gewicht += w;
                    }
                }

                // The centre offset always adds weight exp(0)·exp(0) = 1. The result is therefore
                // a weighted mean that lies between the smallest and largest neighbourhood values.
                ausgabe[y * width + x] = gewicht > 0 ? summe / gewicht : referenz;
            }
        }

        return ausgabe;
    }

    /// <summary>
    /// Leuchtdichterauschen in YCbCr (BT.601): nur die Leuchtdichte wird
    /// bilateral geglaettet, die Farbinformation bleibt. Alphawerte bleiben
    /// unberuehrt.
    /// </summary>
    public static RgbaImage Luminance(RgbaImage image, double amount, double detail = 50)
    {
        ArgumentNullException.ThrowIfNull(image);
        Validate(amount, nameof(amount));
        Validate(detail, nameof(detail));
        // An amount of 0 returns the same instance, not a copy.
        if (amount == 0)
        {
            return image;
        }

        var count = image.Width * image.Height;
        var y = new double[count];
        var cb = new double[count];
        var cr = new double[count];
        for (var i = 0; i < count; i++)
        {
            var r = image.Pixels[i * 4] / 255.0;
            var g = image.Pixels[i * 4 + 1] / 255.0;
            var b = image.Pixels[i * 4 + 2] / 255.0;
            y[i] = 0.299 * r + 0.587 * g + 0.114 * b;
            // Cb and Cr stay unscaled. Cb spans about ±0.886 and Cr about ±0.701, which is the
            // scale ColorSigma is measured against.
            cb[i] = b - y[i];
            cr[i] = r - y[i];
        }

        var gefiltert = Bilateral(
            y, image.Width, image.Height, ColorSigma(detail), SpatialSigma(amount));
        // The filtered value is blended linearly with the original: amount 40 keeps 60 % original
        // and 40 % filtered.
        var faktor = amount / 100;
        var ausgabe = new byte[count * 4];
        for (var i = 0; i < count; i++)
        {
            var luminanz = y[i] * (1 - faktor) + gefiltert[i] * faktor;
            // G is recovered by solving Y = 0.299R + 0.587G + 0.114B with R = Y + Cr and B = Y +
            // Cb. For grey 0.5 with Cb = Cr = 0, this gives (0.5 − 0.1495 − 0.057)/0.587 = 0.5.
            double Ohne(double w, double cbValue, double crValue) =>
                (w - 0.299 * (w + crValue) - 0.114 * (w + cbValue)) / 0.587;

            ausgabe[i * 4] = Clamp(luminanz + cr[i]);
            ausgabe[i * 4 + 1] = Clamp(Ohne(luminanz, cb[i], cr[i]));
            ausgabe[i * 4 + 2] = Clamp(luminanz + cb[i]);
            ausgabe[i * 4 + 3] = image.Pixels[i * 4 + 3];
        }

        return new RgbaImage(image.Width, image.Height, ausgabe);
    }

    /// <summary>
    /// Farbrauschen: Cb und Cr werden bilateral weichgezeichnet, die
    /// Leuchtdichte bleibt unberuehrt. An Kanten greift das schwaecher durch
    /// als ungefiltertes Weichzeichnen.
    /// </summary>
    public static RgbaImage Color(RgbaImage image, double amount, double detail = 50)
    {
        ArgumentNullException.ThrowIfNull(image);
        Validate(amount, nameof(amount));
        Validate(detail, nameof(detail));
        // Chroma uses twice the spatial sigma. At amount 100 that is 3 → 6, so the radius is 18
        // and each pixel reads 37 × 37 neighbours per plane.
        return amount == 0 ? image : SmoothChroma(image, amount, ColorSigma(detail), SpatialSigma(amount) * 2);
    }

    /// <summary>
    /// Moiree in YCbCr: Cb und Cr werden mit sehr weiter Farbdistanz, also fast
    /// ungewichtet, weichgezeichnet. Die Leuchtdichte bleibt unberuehrt.
    /// </summary>
    public static RgbaImage Moire(RgbaImage image, double amount)
    {
        ArgumentNullException.ThrowIfNull(image);
        Validate(amount, nameof(amount));
        // A colour sigma of 10 against chroma differences of at most about 1.77 gives colour
        // weights of at least about 0.98. The filter is therefore almost a plain Gaussian with σ
        // from 1 to 4.
        return amount == 0 ? image : SmoothChroma(image, amount, 10, 1 + 3 * (amount / 100));
    }

    private static RgbaImage SmoothChroma(RgbaImage image, double amount, double colorSigma, double sigma)
    {
        var count = image.Width * image.Height;
        var y = new double[count];
        var cb = new double[count];
        var cr = new double[count];
        for (var i = 0; i < count; i++)
        {
            var r = image.Pixels[i * 4] / 255.0;
            var g = image.Pixels[i * 4 + 1] / 255.0;
            var b = image.Pixels[i * 4 + 2] / 255.0;
            y[i] = 0.299 * r + 0.587 * g + 0.114 * b;
            cb[i] = b - y[i];
            cr[i] = r - y[i];
        }

        // Cb and Cr are filtered independently with the same sigmas. The luma is taken back
        // unchanged from y.
        var gefilterteCb = Bilateral(cb, image.Width, image.Height, colorSigma, sigma);
        var gefilterteCr = Bilateral(cr, image.Width, image.Height, colorSigma, sigma);
        var faktor = amount / 100;
        var ausgabe = new byte[count * 4];
        for (var i = 0; i < count; i++)
        {
            var farbeCb = cb[i] * (1 - faktor) + gefilterteCb[i] * faktor;
            var farbeCr = cr[i] * (1 - faktor) + gefilterteCr[i] * faktor;
            var helligkeit = y[i];
            ausgabe[i * 4] = Clamp(helligkeit + farbeCr);
            ausgabe[i * 4 + 1] = Clamp(
                (helligkeit - 0.299 * (helligkeit + farbeCr) - 0.114 * (helligkeit + farbeCb)) / 0.587);
            ausgabe[i * 4 + 2] = Clamp(helligkeit + farbeCb);
            ausgabe[i * 4 + 3] = image.Pixels[i * 4 + 3];
        }

        return new RgbaImage(image.Width, image.Height, ausgabe);
    }

    /// <summary>
    /// Detail 0 gives 0.30, 50 gives 0.16 and 100 gives 0.02. Higher detail narrows the range
    /// weight, so neighbours with different values count less.
    /// </summary>
    private static double ColorSigma(double detail) => 0.02 + 0.28 * (1 - detail / 100);

    /// <summary>
    /// Sigma runs from 0.5 at amount 0 to 3 at amount 100. Amount 50 gives 1.75.
    /// </summary>
    private static double SpatialSigma(double amount) => 0.5 + 2.5 * (amount / 100);

    private static void Validate(double value, string name)
    {
        // NaN is tested explicitly because every comparison with NaN is false. Infinities fail the
        // range test.
        if (double.IsNaN(value) || value < 0 || value > 100)
        {
            throw new ArgumentOutOfRangeException(name, value, "Muss zwischen 0 und 100 liegen.");
        }
    }

    /// <summary>
    /// Scales 0..1 to 0..255 and rounds halves away from zero. It saturates values pushed out of
    /// range by the RGB reconstruction.
    /// </summary>
    private static byte Clamp(double value) =>
        (byte)Math.Clamp(Math.Round(value * 255, MidpointRounding.AwayFromZero), 0, 255);

    private static int Reflect(int index, int length)
    {
        if (length == 1)
        {
            return 0;
        }

        // The plane is mirrored with the edge pixel repeated, with a period of 2·length. For
        // length 5: −1 → 0, −2 → 1 and 5 → 4. The double modulo keeps negative and far-off indices
        // in range when the radius exceeds the plane.
        var perioden = 2 * length;
        var mod = ((index % perioden) + perioden) % perioden;
        return mod < length ? mod : perioden - mod - 1;
    }
}
