namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Farbgrading nach dem neueren Muster der Rohentwicklung: drei Tonwert-Gruppen
/// (Tiefen, Mitteltoene, Spitzlichter) und eine Gesamtlage, jede mit Farbton,
/// Saettigung und Luminanz. Die Farbe einer Gruppe bestimmt die Zielfarbe — also
/// Farbton UND Saettigung zusammen.
/// </summary>
/// <remarks>
/// <para>
/// <b>Gewichte nach der Helligkeit der Pixel.</b> Aus der Helligkeit t eines Pixels
/// ergeben sich die Anteile (1-t)², 2t(1-t) und t² fuer Tiefen, Mitteltoene und
/// Spitzlichter; sie werden mit der aus <see cref="Blending"/> abgeleiteten Schaerfe
/// potenziert und dann so geteilt, dass sie zusammen 1 ergeben. Die Gesamtlage wirkt
/// auf jeden Pixel voll.
/// </para>
/// <para>
/// <b>Abgleich und Zielfarbe.</b> Die Helligkeit t wird vorher mit
/// <c>2^(-Balance/100)</c> potenziert und verschiebt so den Uebergang zwischen Tiefen
/// und Spitzlichtern. Die Farbverschiebung selbst laeuft in linearem Licht: jede Gruppe
/// zieht den Pixel anteilig auf ihre Zielfarbe, die auf die Luminanz des Pixels
/// gebracht ist.
/// </para>
/// <para>
/// <b>Luminanz.</b> Die Luminanzwerte der Gruppen und der Gesamtlage ergeben, nach
/// den Anteilen gewichtet, einen gemeinsamen Verstaerkungsfaktor
/// <c>2^(0,5 · Summe)</c> auf die bearbeitete Farbe.
/// </para>
/// </remarks>
public sealed record ColorGrade
{
    /// <summary>Farbton der Tiefen in Grad [0..360].</summary>
    public double ShadowHue { get; init; }

    /// <summary>Saettigung der Tiefen [0..100].</summary>
    public double ShadowSaturation { get; init; }

    /// <summary>Luminanz der Tiefen [-100..100].</summary>
    public double ShadowLuminance { get; init; }

    /// <summary>Farbton der Mitteltoene in Grad [0..360].</summary>
    public double MidtoneHue { get; init; }

    /// <summary>Saettigung der Mitteltoene [0..100].</summary>
    public double MidtoneSaturation { get; init; }

    /// <summary>Luminanz der Mitteltoene [-100..100].</summary>
    public double MidtoneLuminance { get; init; }

    /// <summary>Farbton der Spitzlichter in Grad [0..360].</summary>
    public double HighlightHue { get; init; }

    /// <summary>Saettigung der Spitzlichter [0..100].</summary>
    public double HighlightSaturation { get; init; }

    /// <summary>Luminanz der Spitzlichter [-100..100].</summary>
    public double HighlightLuminance { get; init; }

    /// <summary>Farbton der Gesamtlage in Grad [0..360].</summary>
    public double GlobalHue { get; init; }

    /// <summary>Saettigung der Gesamtlage [0..100].</summary>
    public double GlobalSaturation { get; init; }

    /// <summary>Luminanz der Gesamtlage [-100..100].</summary>
    public double GlobalLuminance { get; init; }

    /// <summary>
    /// Weichheit der Uebergaenge zwischen den Gruppen [0..100]: hoehere Werte lassen
    /// Tiefen, Mitteltoene und Spitzlichter staerker ineinander uebergehen.
    /// </summary>
    public double Blending { get; init; } = 50;

    /// <summary>
    /// Gewichtung zwischen Tiefen und Spitzlichtern [-100..100]: negative Werte
    /// legen den Gruppenwechsel in Richtung Spitzlichter, positive in Richtung Tiefen
    /// (Lightroom: "Abgleich").
    /// </summary>
    public double Balance { get; init; }

    /// <summary>Ob jegliche Angabe fehlt und das Rechenwerk daher das Bild lassen kann.</summary>
    public bool IsNeutral => ShadowSaturation == 0 && MidtoneSaturation == 0 &&
        HighlightSaturation == 0 && GlobalSaturation == 0 && ShadowLuminance == 0 &&
        MidtoneLuminance == 0 && HighlightLuminance == 0 && GlobalLuminance == 0;

    /// <summary>Fuehrt das Farbgrading ueber ein Bild aus.</summary>
    public RgbaImage Apply(RgbaImage image)
    {
        // All fields are checked before the neutral test, so out-of-range or non-finite values
        // throw even when the grade would change nothing.
        ArgumentNullException.ThrowIfNull(image);
        Check(ShadowHue, 0, 360, nameof(ShadowHue));
        Check(MidtoneHue, 0, 360, nameof(MidtoneHue));
        Check(HighlightHue, 0, 360, nameof(HighlightHue));
        Check(GlobalHue, 0, 360, nameof(GlobalHue));
        Check(ShadowSaturation, 0, 100, nameof(ShadowSaturation));
        Check(MidtoneSaturation, 0, 100, nameof(MidtoneSaturation));
        Check(HighlightSaturation, 0, 100, nameof(HighlightSaturation));
        Check(GlobalSaturation, 0, 100, nameof(GlobalSaturation));
        Check(ShadowLuminance, -100, 100, nameof(ShadowLuminance));
        Check(MidtoneLuminance, -100, 100, nameof(MidtoneLuminance));
        Check(HighlightLuminance, -100, 100, nameof(HighlightLuminance));
        Check(GlobalLuminance, -100, 100, nameof(GlobalLuminance));
        Check(Blending, 0, 100, nameof(Blending));
        Check(Balance, -100, 100, nameof(Balance));

        // Hues, Blending and Balance play no part in the neutral test. When it holds, the same
        // image instance is returned, not a copy.
        if (IsNeutral)
            return image;

        (double r, double g, double b)[] targets =
        [
            Target(ShadowHue),
            Target(MidtoneHue),
            Target(HighlightHue),
            Target(GlobalHue),
        ];
        double[] saturations = [ShadowSaturation, MidtoneSaturation, HighlightSaturation, GlobalSaturation];
        double[] luminances = [ShadowLuminance, MidtoneLuminance, HighlightLuminance, GlobalLuminance];
        // This is the exponent for the pixel brightness: Balance -100 gives 2, 0 gives 1 and 100
        // gives 0.5. With Balance -100, a brightness of 0.5 becomes 0.25 and counts as deeper
        // shadow.
        double shadowShare = Math.Pow(2, -Balance / 100);
        // Blending 0 gives 4, 50 gives 1 and 100 gives 0.25. A larger exponent narrows each
        // group's share and sharpens the transitions.
        double sharpness = Math.Pow(2, (50 - Blending) / 25);

        ReadOnlySpan<byte> source = image.Pixels;
        // Output goes to a new buffer, and the input image is left unchanged.
        byte[] pixels = new byte[source.Length];
        Span<double> share = stackalloc double[4];
        Span<double> pixel = stackalloc double[3];
        Span<double> result = stackalloc double[3];

        // Pixels are four bytes in the order R, G, B, A. The brightness below weighs the encoded
        // bytes, not linear values, and lies in [0, 1].
        for (int i = 0; i < source.Length; i += 4)
        {
            // Helligkeit des Pixels, um den Abgleich verschoben.
            double shadowness = Math.Pow((0.2126 * source[i] + 0.7152 * source[i + 1] + 0.0722 * source[i + 2]) / 255, shadowShare);

            // Anteile der Tiefen, Mitteltoene und Spitzlichter; geteilt durch ihre Summe
            // ergeben sie zusammen 1, die Gesamtlage wirkt immer voll.
            share[0] = Math.Pow((1 - shadowness) * (1 - shadowness), sharpness);
            share[1] = Math.Pow(2 * shadowness * (1 - shadowness), sharpness);
            share[2] = Math.Pow(shadowness * shadowness, sharpness);
            // The sum is never zero, because (1-t)² and t² cannot both vanish. Example with
            // sharpness 1 and t = 0.5: 0.25, 0.5 and 0.25, which already sum to 1.
            double weightSum = share[0] + share[1] + share[2];
            share[0] /= weightSum;
            share[1] /= weightSum;
            share[2] /= weightSum;
            // The global group is not part of the split and always weighs 1.
            share[3] = 1;

            for (int channel = 0; channel < 3; channel++)
            {
                // The colour shift runs on linear values. Result starts as the unchanged pixel and
                // collects the pulls of all groups.
                pixel[channel] = BasicAdjustments.ByteToLinear(source[i + channel]);
                result[channel] = pixel[channel];
            }
            // This is the linear luminance of the pixel. Each target is scaled to it, so a pull
            // changes hue and saturation rather than brightness.
            double luminance = 0.2126 * pixel[0] + 0.7152 * pixel[1] + 0.0722 * pixel[2];

            // Jede Gruppe zieht auf ihre Zielfarbe (Farbton UND Saettigung).
            double luminanceShift = 0;
            for (int group = 0; group < 4; group++)
            {
                // Each group gives at most 0.5. The three tonal amounts together stay at or below
                // 0.5, plus up to 0.5 from the global group.
                double amount = share[group] * saturations[group] / 100 * 0.5;
                (double targetR, double targetG, double targetB) = targets[group];
                // Each pull is measured from the original pixel, not from result, so the groups
                // add independently and their order does not matter.
                result[0] += amount * (targetR * luminance - pixel[0]);
                result[1] += amount * (targetG * luminance - pixel[1]);
                result[2] += amount * (targetB * luminance - pixel[2]);
                // The tonal shares sum to 1 and the global share is 1, so luminanceShift lies in
                // [-2, 2] and the gain in [0.5, 2]. GlobalLuminance 100 alone gives 2^0.5, about
                // 1.41.
                luminanceShift += share[group] * luminances[group] / 100;
            }

            // Luminanzkorrektur der bearbeiteten Farbe (siehe Typkommentar).
            double gain = Math.Pow(2, 0.5 * luminanceShift);
            for (int channel = 0; channel < 3; channel++)
                pixels[i + channel] = BasicAdjustments.LinearToByte(result[channel] * gain);
            // Alpha is copied unchanged.
            pixels[i + 3] = source[i + 3];
        }

        return new RgbaImage(image.Width, image.Height, pixels);
    }

    /// <summary>Linearer Farbton der Zielfarbe, auf Luminanz 1 gebracht, damit er mit der Luminanz des Pixels skaliert werden kann.</summary>
    private static (double r, double g, double b) Target(double hue)
    {
        (double r, double g, double b) = BasicAdjustments.HueToRgb(hue);
        // Dividing by this luminance gives the target a luminance of exactly 1, so scaling it by
        // the pixel luminance reproduces that luminance.
        double luminance = 0.2126 * r + 0.7152 * g + 0.0722 * b;
        return (r / luminance, g / luminance, b / luminance);
    }

    private static void Check(double value, double min, double max, string name)
    {
        // NaN and infinities are rejected, and both bounds are inclusive.
        if (!double.IsFinite(value) || value < min || value > max)
            throw new ArgumentOutOfRangeException(name, value, $"{name} muss zwischen {min} und {max} liegen.");
    }
}
