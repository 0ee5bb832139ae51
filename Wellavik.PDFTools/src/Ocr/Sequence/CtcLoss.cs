/*
 * Computes the CTC loss and its gradient with respect to the raw logits for a single time series
 * of class scores, and turns scores back into a label sequence by best-path decoding. Compute and
 * ComputeLinear follow the same path: validate the input, normalise each frame with a softmax,
 * interleave the labels with blanks, run a forward (alpha) and a backward (beta) pass over that
 * extended sequence, and combine the two tables into per-frame class posteriors. Compute does all
 * of this in log space. ComputeLinear multiplies plain probabilities and can underflow to zero on
 * long series. GreedyDecode does not depend on the loss code.
 */
using System;
using System.Collections.Generic;

namespace Wellavik.PDFTools.Ocr.Sequence;

/// <summary>
/// Connectionist Temporal Classification (Graves et al. 2006).
///
/// <para>Loss + exakter Gradient durch Forward-Backward im Log-Raum. Die
/// zeitliche Ausrichtung (<i>welche Bildspalten gehören zu welchem Buchstaben?</i>)
/// wird <strong>nicht vorgegeben</strong>, sondern über das Blank-Symbol
/// implizit <em>gemittelt</em>, dadurch ist das Trainingssignal eindeutig, auch
/// wenn die Zeichen stark überlappen.</para>
///
/// <para>Konvention: Klasse 0 = Blank, 1..C-1 = echte Zeichen. labels enthalten
/// <b>1..C-1</b>, niemals 0.</para>
/// </summary>
internal static class CtcLoss
{
    /// <summary>Loss und Gradient in einem Durchgang, die Forward-Backward-Matrizen
    /// werden für beides gebraucht; zweimal zu rechnen wäre reine Verschwendung.</summary>
    public readonly record struct CtcResult(
        /// <summary>−log P(labels | Zeitreihe)</summary>
        double Loss,
        /// <summary>∂Loss/∂logit[t][c], für den Backward-Pass der Sequenz.</summary>
        double[][] LogitGradient);

    /// <summary>
    /// Log-Raum-Variante. Die Summen-Produkt-Form (ComputeLinear) funktioniert
    /// bis T·p(Zeichen)≲50 und läuft dann in die Subnormalen, an der Stelle, an der
    /// traininge Logits große Beträge annehmen.
    /// </summary>
    public static CtcResult Compute(double[][] logits, int[] labels, int classCount)
    {
        // Validate throws before any array is built, so the code below can assume at least one
        // frame, exactly classCount values per frame and labels in 1..classCount-1.
        Validate(logits, labels, classCount);
        int frames = logits.Length;
        // logY feeds the recursions and y supplies the first term of the gradient, so both are
        // kept for every frame.
        var logY = new double[frames][];
        var y = new double[frames][];
        for (int t = 0; t < frames; t++)
        {
            logY[t] = LogSoftmax(logits[t]);
            y[t] = new double[classCount];
            for (int c = 0; c < classCount; c++)
            {
                y[t][c] = Math.Exp(logY[t][c]);
            }
        }

        int labelCount = labels.Length;
        // Each label gets a blank before it and one blank at the end. For example labels [4,4]
        // give ext = [0,4,0,4,0].
        int extLength = 2 * labelCount + 1;
        var ext = new int[extLength];
        for (int k = 0; k < labelCount; k++)
        {
            // Only the odd slots are written; the even slots keep the array default 0, which is
            // the blank class.
            ext[2 * k + 1] = labels[k];
        }

        var alpha = LogForwardAlpha(logY, ext);
        var beta = LogBackwardBeta(logY, ext);
        // A valid path ends either on the trailing blank or on the last label. With no labels
        // extLength is 1, there is no second slot, and only the all-blank path counts.
        double logP = LogSumExp(alpha[frames - 1][extLength - 1], extLength - 2 >= 0 ? alpha[frames - 1][extLength - 2] : double.NegativeInfinity);

        var gradient = new double[frames][];
        for (int t = 0; t < frames; t++)
        {
            gradient[t] = new double[classCount];
        }

        // This happens when no path fits into the frames. For example [4,4] needs at least 3
        // frames because a blank has to separate the repeated label.
        if (double.IsNegativeInfinity(logP) || double.IsNaN(logP))
        {
            // Unerreichbares Labelset (sollte nicht vorkommen, wenn T ≥ len + Wiederholungen),
            // dann einen harmlosen Null-Gradienten liefern statt NaN.
            return new CtcResult(double.PositiveInfinity, gradient);
        }

        for (int t = 0; t < frames; t++)
        {
            // Negative infinity is log 0, the neutral start value for LogSumExp.
            var logNumerator = new double[classCount];
            for (int c = 0; c < classCount; c++)
            {
                logNumerator[c] = double.NegativeInfinity;
            }

            for (int s = 0; s < extLength; s++)
            {
                // Both alpha and beta include y[t][ext[s]], so this sum counts the frame's own
                // probability twice. The division by logY in the gamma step removes the extra
                // factor.
                double term = alpha[t][s] + beta[t][s];
                // One class can occupy several slots: the blank sits in every even slot, and a
                // repeated label has one slot per occurrence. All of them add into the same class
                // total.
                logNumerator[ext[s]] = LogSumExp(logNumerator[ext[s]], term);
            }

            for (int c = 0; c < classCount; c++)
            {
                // A class that no path uses at frame t gets gamma 0, so its gradient is just
                // y[t][c] and pushes that logit down.
                double logGamma = double.IsNegativeInfinity(logNumerator[c])
                    ? 0d
                    : Math.Exp(logNumerator[c] - logP - logY[t][c]);
                // Softmax-with-loss form: the predicted probability minus the share of all valid
                // paths that pass through class c at frame t.
                gradient[t][c] = y[t][c] - logGamma;
            }
        }

        return new CtcResult(-logP, gradient);
    }

    /// <summary>Summen-Produkt-Variante, numerisch knapp, aber nah an der Originalveröffentlichung.</summary>
    public static CtcResult ComputeLinear(double[][] logits, int[] labels, int classCount)
    {
        Validate(logits, labels, classCount);
        int frames = logits.Length;
        var y = new double[frames][];
        for (int t = 0; t < frames; t++)
        {
            y[t] = Softmax(logits[t]);
        }

        int labelCount = labels.Length;
        int extLength = 2 * labelCount + 1;
        var ext = new int[extLength];
        for (int k = 0; k < labelCount; k++)
        {
            ext[2 * k + 1] = labels[k];
        }

        var alpha = ForwardAlpha(y, ext);
        var beta = BackwardBeta(y, ext);
        // Same path endings as in Compute, with 0 used in place of a missing second slot.
        double prob = alpha[frames - 1][extLength - 1] + (extLength - 2 >= 0 ? alpha[frames - 1][extLength - 2] : 0d);

        var gradient = new double[frames][];
        for (int t = 0; t < frames; t++)
        {
            gradient[t] = new double[classCount];
        }

        // For long series or confident logits the products can underflow to exactly 0, and that
        // case takes the same +∞ / zero-gradient path.
        if (prob <= 0d || double.IsNaN(prob))
        {
            return new CtcResult(double.PositiveInfinity, gradient);
        }

        for (int t = 0; t < frames; t++)
        {
            var numerator = new double[classCount];
            for (int s = 0; s < extLength; s++)
            {
                numerator[ext[s]] += alpha[t][s] * beta[t][s];
            }

            for (int c = 0; c < classCount; c++)
            {
                double yTC = y[t][c];
                // The 1e-300 threshold keeps the division away from denormal or zero
                // probabilities. A class below it gets gamma 0.
                double gamma = yTC > 1e-300 ? numerator[c] / (prob * yTC) : 0d;
                gradient[t][c] = yTC - gamma;
            }
        }

        return new CtcResult(-Math.Log(prob), gradient);
    }

    /// <summary>Best-Path- (Argmax-) Dekodierung: aufeinanderfolgende Wiederholungen zusammenfalten.</summary>
    public static int[] GreedyDecode(double[][] logits)
    {
        ArgumentNullException.ThrowIfNull(logits);
        var result = new List<int>();
        int previous = -1;
        foreach (var frame in logits)
        {
            // Only a strictly greater value replaces best, so on a tie the lower index wins, and
            // with it the blank over any character.
            int best = 0;
            for (int c = 1; c < frame.Length; c++)
            {
                if (frame[c] > frame[best])
                {
                    best = c;
                }
            }
            // A frame is emitted only when it is not blank and differs from the frame before it.
            // For example argmax [0,3,3,0,3,5,5] decodes to [3,3,5].
            if (best != previous && best != 0)
            {
                result.Add(best);
            }
            // previous is updated on blank frames as well, which lets a blank split two runs of
            // the same character into two outputs.
            previous = best;
        }
        return result.ToArray();
    }

    /// <summary>
    /// An empty labels array passes. The frame count is not compared with the label count; an
    /// unreachable pairing shows up later as logP = −∞.
    /// </summary>
    private static void Validate(double[][] logits, int[] labels, int classCount)
    {
        ArgumentNullException.ThrowIfNull(logits);
        ArgumentNullException.ThrowIfNull(labels);
        if (classCount < 2)
        {
            throw new ArgumentException("classCount muss mindestens 2 sein (Blank + ≥1 Zeichen).", nameof(classCount));
        }
        if (logits.Length == 0)
        {
            throw new ArgumentException("Mindestens ein Zeitschritt nötig.", nameof(logits));
        }
        foreach (var frame in logits)
        {
            if (frame is null || frame.Length != classCount)
            {
                throw new ArgumentException("Jeder Zeitschritt braucht genau classCount Logits.", nameof(logits));
            }
        }
        foreach (int label in labels)
        {
            if (label < 1 || label >= classCount)
            {
                throw new ArgumentException("Labels müssen in 1..classCount-1 liegen (0 ist Blank).", nameof(labels));
            }
        }
    }

    /// <summary>
    /// alpha[t][s] is the log probability of every prefix path that is in slot s at frame t,
    /// including frame t's own probability. Negative infinity marks a state that cannot be reached.
    /// </summary>
    private static double[][] LogForwardAlpha(double[][] logY, int[] ext)
    {
        int frames = logY.Length;
        int extLength = ext.Length;
        var alpha = new double[frames][];
        for (int t = 0; t < frames; t++)
        {
            alpha[t] = new double[extLength];
            for (int s = 0; s < extLength; s++)
            {
                alpha[t][s] = double.NegativeInfinity;
            }
        }

        // A path may start either on the leading blank or on the first label. extLength is at
        // least 1, so slot 0 always exists.
        alpha[0][0] = logY[0][ext[0]];
        if (extLength > 1)
        {
            alpha[0][1] = logY[0][ext[1]];
        }

        for (int t = 1; t < frames; t++)
        {
            for (int s = 0; s < extLength; s++)
            {
                // A state can be reached from the same slot or from the slot just before it.
                double acc = alpha[t - 1][s];
                if (s - 1 >= 0)
                {
                    acc = LogSumExp(acc, alpha[t - 1][s - 1]);
                }
                // A jump over two slots is allowed only onto a label that differs from the label
                // two slots back. With ext [0,4,0,4,0], slot 3 cannot be reached from slot 1 in
                // one step.
                if (s - 2 >= 0 && ext[s] != 0 && ext[s] != ext[s - 2])
                {
                    acc = LogSumExp(acc, alpha[t - 1][s - 2]);
                }
                alpha[t][s] = acc + logY[t][ext[s]];
            }
        }
        return alpha;
    }

    /// <summary>
    /// Mirror image of the forward pass. beta[t][s] covers every suffix path that starts in slot s
    /// at frame t, including frame t itself.
    /// </summary>
    private static double[][] LogBackwardBeta(double[][] logY, int[] ext)
    {
        int frames = logY.Length;
        int extLength = ext.Length;
        var beta = new double[frames][];
        for (int t = 0; t < frames; t++)
        {
            beta[t] = new double[extLength];
            for (int s = 0; s < extLength; s++)
            {
                beta[t][s] = double.NegativeInfinity;
            }
        }

        // A path may end on the trailing blank or on the last label.
        beta[frames - 1][extLength - 1] = logY[frames - 1][ext[extLength - 1]];
        if (extLength - 2 >= 0)
        {
            beta[frames - 1][extLength - 2] = logY[frames - 1][ext[extLength - 2]];
        }

        for (int t = frames - 2; t >= 0; t--)
        {
            for (int s = 0; s < extLength; s++)
            {
                double acc = beta[t + 1][s];
                if (s + 1 < extLength)
                {
                    acc = LogSumExp(acc, beta[t + 1][s + 1]);
                }
                // Same skip rule as in the forward pass, seen from the earlier slot.
                if (s + 2 < extLength && ext[s] != 0 && ext[s] != ext[s + 2])
                {
                    acc = LogSumExp(acc, beta[t + 1][s + 2]);
                }
                beta[t][s] = acc + logY[t][ext[s]];
            }
        }
        return beta;
    }

    /// <summary>
    /// The early returns for −∞ avoid computing −∞ − (−∞) = NaN. Shifting by the maximum keeps Exp
    /// from overflowing.
    /// </summary>
    private static double LogSumExp(double a, double b)
    {
        if (double.IsNegativeInfinity(a))
        {
            return b;
        }
        if (double.IsNegativeInfinity(b))
        {
            return a;
        }
        double max = Math.Max(a, b);
        return max + Math.Log(Math.Exp(a - max) + Math.Exp(b - max));
    }

    /// <summary>
    /// After subtracting the maximum the largest term is exp(0) = 1, so sum is at least 1 and
    /// Log(sum) stays finite. For example [1000, 1000] gives [−ln 2, −ln 2].
    /// </summary>
    private static double[] LogSoftmax(double[] logits)
    {
        double max = double.NegativeInfinity;
        foreach (double v in logits)
        {
            if (v > max)
            {
                max = v;
            }
        }
        double sum = 0d;
        for (int i = 0; i < logits.Length; i++)
        {
            sum += Math.Exp(logits[i] - max);
        }
        double lse = max + Math.Log(sum);
        var result = new double[logits.Length];
        for (int i = 0; i < logits.Length; i++)
        {
            result[i] = logits[i] - lse;
        }
        return result;
    }

    /// <summary>
    /// Linear counterpart of LogForwardAlpha. The arrays start at 0 for unreachable states, and
    /// nothing is rescaled, so the products shrink with every frame.
    /// </summary>
    private static double[][] ForwardAlpha(double[][] y, int[] ext)
    {
        int frames = y.Length;
        int extLength = ext.Length;
        var alpha = new double[frames][];
        for (int t = 0; t < frames; t++)
        {
            alpha[t] = new double[extLength];
        }

        alpha[0][0] = y[0][ext[0]];
        if (extLength > 1)
        {
            alpha[0][1] = y[0][ext[1]];
        }

        for (int t = 1; t < frames; t++)
        {
            for (int s = 0; s < extLength; s++)
            {
                double acc = alpha[t - 1][s];
                if (s - 1 >= 0)
                {
                    acc += alpha[t - 1][s - 1];
                }
                // s-2 (eine Blank überspringen) ist nur direktes Label→Label ohne Blank
                // dazwischen erlaubt (Graves 2006, Transitionsregel zwei).
                if (s - 2 >= 0 && ext[s] != 0 && ext[s] != ext[s - 2])
                {
                    acc += alpha[t - 1][s - 2];
                }
                // Each step multiplies by a probability of at most 1, so alpha can only shrink
                // along a path and may underflow to 0.
                alpha[t][s] = acc * y[t][ext[s]];
            }
        }
        return alpha;
    }

    private static double[][] BackwardBeta(double[][] y, int[] ext)
    {
        int frames = y.Length;
        int extLength = ext.Length;
        var beta = new double[frames][];
        for (int t = 0; t < frames; t++)
        {
            beta[t] = new double[extLength];
        }

        // The end states mirror the start states of the forward pass.
        beta[frames - 1][extLength - 1] = y[frames - 1][ext[extLength - 1]];
        if (extLength - 2 >= 0)
        {
            beta[frames - 1][extLength - 2] = y[frames - 1][ext[extLength - 2]];
        }

        for (int t = frames - 2; t >= 0; t--)
        {
            for (int s = 0; s < extLength; s++)
            {
                double acc = beta[t + 1][s];
                if (s + 1 < extLength)
                {
                    acc += beta[t + 1][s + 1];
                }
                if (s + 2 < extLength && ext[s] != 0 && ext[s] != ext[s + 2])
                {
                    acc += beta[t + 1][s + 2];
                }
                beta[t][s] = acc * y[t][ext[s]];
            }
        }
        return beta;
    }

    /// <summary>
    /// The maximum is subtracted for the same overflow reason as in LogSoftmax.
    /// </summary>
    private static double[] Softmax(double[] logits)
    {
        double max = double.NegativeInfinity;
        foreach (double v in logits)
        {
            if (v > max)
            {
                max = v;
            }
        }
        double sum = 0d;
        var result = new double[logits.Length];
        for (int i = 0; i < logits.Length; i++)
        {
            double e = Math.Exp(logits[i] - max);
            result[i] = e;
            sum += e;
        }
        // One reciprocal followed by multiplications gives the same normalisation as dividing each
        // element.
        double inv = 1d / sum;
        for (int i = 0; i < result.Length; i++)
        {
            result[i] *= inv;
        }
        return result;
    }
}
