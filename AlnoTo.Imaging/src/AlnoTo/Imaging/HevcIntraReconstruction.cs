namespace AlnoTo.Imaging;

/// <summary>
/// Verbindet die HEVC-Teilschritte eines Intra-Blocks zur Rekonstruktion:
/// Vorhersage (HevcIntraPrediction) plus Residuum aus Skalierung (HevcDequant)
/// und inverser Transformation (HevcTransform) ergibt den rekonstruierten Block.
///
/// Ablauf fuer einen Block:
///
/// 1. Referenz-Samples holen: die Leiste oben darueber, die Spalte links
///    daneben und die Ecke aus dem bereits rekonstruierten Bild.
/// 2. Vorhersage bilden (HevcIntraPrediction.Predict).
/// 3. Residuum aufbauen: Skalierung (HevcDequant.Dequantize), dann inverse
///    Transformation (HevcTransform.Inverse) oder bei transform_skip_flag
///    HevcTransform.InverseSkip.
/// 4. Vorhersage und Residuum addieren und auf den Wertebereich der Bittiefe
///    begrenzen (HevcReconstruction.AddResidual).
/// </summary>
public static class HevcIntraReconstruction
{
    /// <summary>
    /// Rekonstruiert einen Intra-Block aus Modus, Nachbar-Leisten und quantisierten
    /// Transformationskoeffizienten: Vorhersage, Skalierung, inverse Transformation
    /// (oder Transform-Skip) und Addition des Residuums zur Vorhersage.
    /// </summary>
    /// <param name="mode">Rekonstruierter Intra-Modus (0..34).</param>
    /// <param name="size">Kantenlaenge des Blocks (muss 2^L sein).</param>
    /// <param name="top">Die Nachbar-Leiste oberhalb des Blocks (mind. 2*size).</param>
    /// <param name="left">Die Nachbar-Säule links des Blocks (mind. 2*size).</param>
    /// <param name="corner">Der Eckpunkt des Blocks.</param>
    /// <param name="coeffs">Die quantisierten Transformationskoeffizienten (size*size).</param>
    /// <param name="qp">Der Quantisierungsparameter des Blocks.</param>
    /// <param name="useDst">true fuer DST-Transformation, false fuer DCT.</param>
    /// <param name="cIdx">Farbkomponenten-Schluessel an HevcIntraPrediction.Predict – 0 Luma, 1/2 Chroma; nur fuer Luma (0) greift die Kanten-Glaettung.</param>
    /// <param name="bitDepth">Die Bittiefe fuer Praediktion, Residuum und Rekonstruktion.</param>
    /// <param name="transformSkip">true = transform_skip_flag: keine Transformation, stattdessen die reine Skalierung (HevcTransform.InverseSkip).</param>
    public static int[] ReconstructIntraBlock(int mode, int size, int[] top, int[] left,
        int corner, int[] coeffs, int qp, bool useDst,
        int cIdx = 0, int bitDepth = 8, bool transformSkip = false)
    {
        ArgumentNullException.ThrowIfNull(coeffs);
        // The length is checked first. Predict then rejects a bad mode, size or neighbour length
        // before any residual work.
        if (coeffs.Length != size * size)
            throw new ArgumentException($"coeffs muss {size * size} Eintraege haben.",
                nameof(coeffs));

        // cIdx decides whether the luma edge smoothing runs. bitDepth bounds its clamp.
        var predSamples = HevcIntraPrediction.Predict(mode, size, top, left, corner, cIdx, bitDepth);
        var dequantized = HevcDequant.Dequantize(coeffs, size, qp, bitDepth);
        // With transform skip, useDst has no effect.
        var residual = transformSkip
            ? HevcTransform.InverseSkip(dequantized, size, bitDepth)
            : HevcTransform.Inverse(dequantized, size, useDst, bitDepth);
        // Prediction and residual must both be size*size in the same row order.
        return HevcReconstruction.AddResidual(predSamples, residual, bitDepth);
    }
}
