/*
 * Maps each frame's hidden vector to one score per class with a single weight matrix and bias, in
 * the role of the output layer ahead of the CTC loss. Forward keeps a reference to its input, and
 * Backward uses it, so each Backward call belongs to the most recent Forward. The flat vectors
 * from Backward, GetParameters and SetParameters all share one layout: the weight rows in class
 * order, followed by the biases.
 */
using System;

namespace Wellavik.PDFTools.Ocr.Sequence;

/// <summary>
/// Linear Projektion aus einem verdeckten Zustandsvektor auf <c>classes</c>
/// Logits (Klasse 0 = Blank).
/// </summary>
internal sealed class LinearHead
{
    /// <summary>
    /// Each row holds the weights for one class, so a logit is a dot product of that row with the
    /// frame's hidden vector.
    /// </summary>
    private readonly double[][] _w; // classes x hiddenIn
    private readonly double[] _b;
    private readonly int _classes;
    private readonly int _hidden;
    /// <summary>
    /// This stores the caller's array itself. If the caller changes it between Forward and
    /// Backward, the weight gradient changes with it.
    /// </summary>
    private double[][]? _lastH;

    public LinearHead(int hiddenIn, int classes, int seed = 1)
    {
        _hidden = hiddenIn;
        _classes = classes;
        var rng = new DeterministicRandom(unchecked((ulong)seed) + 0x9E3779B97F4A7C15UL);
        // Variance is 1/hiddenIn. For example hiddenIn = 64 gives a scale of 0.125. Max(1, …)
        // prevents a division by zero when hiddenIn is 0.
        double scale = Math.Sqrt(1d / Math.Max(1, hiddenIn));
        _w = new double[classes][];
        for (int c = 0; c < classes; c++)
        {
            _w[c] = new double[hiddenIn];
            for (int j = 0; j < hiddenIn; j++)
            {
                _w[c][j] = rng.NextGaussian() * scale;
            }
        }
        _b = new double[classes];
    }

    /// <summary>
    /// For example 64 hidden values and 80 classes give 64·80 + 80 = 5200 values.
    /// </summary>
    public int ParameterCount => (_classes * _hidden) + _classes;

    public double[][] Forward(double[][] h)
    {
        ArgumentNullException.ThrowIfNull(h);
        _lastH = h;
        int T = h.Length;
        var logits = new double[T][];
        for (int t = 0; t < T; t++)
        {
            var probs = new double[_classes];
            var ht = h[t];
            for (int c = 0; c < _classes; c++)
            {
                probs[c] = _b[c] + VecMath.Dot(_w[c], ht);
            }
            logits[t] = probs;
        }
        return logits;
    }

    public (double[] ParameterGradient, double[][] InputGradient) Backward(double[][] dLogits)
    {
        ArgumentNullException.ThrowIfNull(dLogits);
        if (_lastH is null)
        {
            throw new InvalidOperationException("Forward muss vor Backward laufen.");
        }

        // The frame count comes from dLogits, and each frame indexes the cached _lastH[t].
        int T = dLogits.Length;
        var dW = new double[_classes][];
        for (int c = 0; c < _classes; c++)
        {
            dW[c] = new double[_hidden];
        }

        var dB = new double[_classes];
        var dHidden = new double[T][];
        for (int t = 0; t < T; t++)
        {
            dHidden[t] = new double[_hidden];
        }

        for (int t = 0; t < T; t++)
        {
            var h = _lastH[t];
            var dl = dLogits[t];
            var dh = dHidden[t];
            for (int c = 0; c < _classes; c++)
            {
                double g = dl[c];
                // Summing over all frames gives the gradient of a loss taken over the whole
                // sequence. dh receives g times row c of W, summed over every class, which is
                // Wᵀ·dLogits[t].
                dB[c] += g;
                VecMath.AddScaled(g, h, dW[c]);
                VecMath.AddScaled(g, _w[c], dh);
            }
        }

        // Packed in the same order as GetParameters, so an optimizer can match gradients and
        // weights index by index.
        var grad = new double[ParameterCount];
        int o = 0;
        for (int c = 0; c < _classes; c++)
        {
            Array.Copy(dW[c], 0, grad, o, _hidden);
            o += _hidden;
        }
        Array.Copy(dB, 0, grad, o, _classes);

        return (grad, dHidden);
    }

    public double[] GetParameters()
    {
        var p = new double[ParameterCount];
        int o = 0;
        for (int c = 0; c < _classes; c++)
        {
            Array.Copy(_w[c], 0, p, o, _hidden);
            o += _hidden;
        }
        Array.Copy(_b, 0, p, o, _classes);
        return p;
    }

    public void SetParameters(double[] p)
    {
        ArgumentNullException.ThrowIfNull(p);
        int o = 0;
        for (int c = 0; c < _classes; c++)
        {
            Array.Copy(p, o, _w[c], 0, _hidden);
            o += _hidden;
        }
        Array.Copy(p, o, _b, 0, _classes);
    }
}
