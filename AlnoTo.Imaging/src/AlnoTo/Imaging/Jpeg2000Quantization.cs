namespace AlnoTo.Imaging;

/// <summary>
/// Skalare Quantisierung der Wavelet-Teilbänder (ITU-T T.800, A.6.4) mit
/// Schrittweiten aus Exponent und Mantisse.
/// </summary>
public static class Jpeg2000Quantization
{
    /// <summary>
    /// Schrittweite Δ = 2^(R−ε) · (1 + μ/2048) (T.800, E, Formel
    /// E-3), ε der Exponent und μ die 11-Bit-Mantisse; R die Bereichsbits.
    /// </summary>
    public static double StepSize(int rangeBits, int exponent, int mantissa) =>
        Math.Pow(2, rangeBits - exponent) * (1.0 + mantissa / 2048.0);

    /// <summary>
    /// Gewinn eines Teilbands für die Bereichsberechnung R = B + Gain
    /// (T.800, A.6.4): LL 0, HL/LH 1, HH 2.
    /// </summary>
    public static int SubbandGain(Jpeg2000Subband band) => band switch
    {
        Jpeg2000Subband.LL => 0,
        Jpeg2000Subband.HL or Jpeg2000Subband.LH => 1,
        Jpeg2000Subband.HH => 2,
        _ => 0
    };

    /// <summary>
    /// Schrittweite eines Teilbands mit dem Bildbereich R = componentBitDepth + Gain.
    /// </summary>
    public static double SubbandStepSize(int componentBitDepth, Jpeg2000Subband band, int exponent, int mantissa) =>
        StepSize(componentBitDepth + SubbandGain(band), exponent, mantissa);

    /// <summary>Quantisiert einen Koeffizienten zum Vorzeichen-Größe-Index: q=sign(y)·⌊|y|/Δ⌋ (T.800, E.1.1.1).</summary>
    public static int Quantize(double coefficient, double step)
    {
        // A zero step would turn every nonzero magnitude into an infinite quotient before the
        // cast.
        if (step <= 0) throw new ArgumentOutOfRangeException(nameof(step), "Schrittweite muss positiv sein.");
        // The sign is applied after flooring the magnitude, so the index rounds toward zero.
        // Example: −2.7 with step 1 gives −2, not −3.
        return (coefficient < 0 ? -1 : 1) * (int)Math.Floor(Math.Abs(coefficient) / step);
    }

    /// <summary>
    /// Rekonstruiert aus einem Vorzeichen-Größe-Index einen Koeffizienten;
    /// reconstruction (Standardwert 0.5) legt den Rekonstruktionspunkt im Intervall fest.
    /// </summary>
    public static double Dequantize(int index, double step, double reconstruction = 0.5)
    {
        // A zero index stays zero, so the reconstruction offset can never produce a value inside
        // the dead zone.
        if (index == 0) return 0;
        // Example: index −3, step 2, reconstruction 0.5 gives −(3.5 · 2) = −7.
        return (index < 0 ? -1 : 1) * (Math.Abs(index) + reconstruction) * step;
    }
}
