/*
 * Turns a line image, indexed as image[row][column], into a sequence of feature vectors, one per
 * horizontal window position. Forward keeps a reference to its input and its output, and Backward
 * reads both to mask the ReLU and rebuild the weight gradient. Backward is therefore only valid
 * after a Forward, and the image must not change in between. GetParameters and SetParameters share
 * one flat order: all weights, then all biases.
 */
using System;

namespace Wellavik.PDFTools.Ocr.Sequence;

/// <summary>
/// Eine Faltungsschicht über dem Zeilenbild (Zeilen, dann Spalten) mit ReLU. Jeder Filter gleitet mit seinem Schritt
/// über Höhe und Breite; alle Filterantworten einer Ausgabespalte bilden den Merkmalsvektor eines Zeitschritts
/// (filters × Ausgabezeilen Werte). Ausserhalb des Bildes gilt 0.
/// </summary>
internal sealed class ConvColumnLayer
{
    private readonly int _inputHeight, _filters, _kh, _kw, _sh, _sw, _outRows;
    private readonly double[] _w; // filter, kernelzeile, kernelspalte
    private readonly double[] _b;
    private double[][]? _x;
    private double[][]? _y;

    public ConvColumnLayer(int inputHeight, int filters, int kernelHeight, int kernelWidth, int strideHeight, int strideWidth, int seed = 1)
    {
        if (inputHeight <= 0 || filters <= 0 || kernelHeight <= 0 || kernelWidth <= 0 || strideHeight <= 0 || strideWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(inputHeight), "Alle Masse muessen positiv sein.");
        }
        _inputHeight = inputHeight;
        _filters = filters;
        _kh = kernelHeight;
        _kw = kernelWidth;
        _sh = strideHeight;
        _sw = strideWidth;
        // Number of vertical kernel positions. With height 32, kernel 3 and stride 2 this is 29 /
        // 2 + 1 = 15. A kernel taller than the image still gives one row, whose pixels outside the
        // image read as 0.
        _outRows = Math.Max(1, (inputHeight - kernelHeight) / strideHeight + 1);
        _w = new double[filters * kernelHeight * kernelWidth];
        _b = new double[filters];
        var rng = new DeterministicRandom(unchecked((ulong)seed) + 0x9E3779B97F4A7C15UL);
        // He-Initialisierung über die Kernelfläche.
        double s = Math.Sqrt(2.0 / (kernelHeight * kernelWidth));
        // Only the weights are drawn; biases stay at zero. A 3 × 3 kernel gives a standard
        // deviation of √(2/9) ≈ 0.47.
        for (int i = 0; i < _w.Length; i++)
        {
            _w[i] = rng.NextGaussian() * s;
        }
    }

    /// <summary>Werte je Zeitschritt.</summary>
    public int OutputDim => _filters * _outRows;

    public int ParameterCount => _w.Length + _b.Length;

    /// <summary>
    /// Number of time steps. A width of 100 with kernel width 3 and stride 1 gives 98. A width
    /// smaller than the kernel, or an empty image, still yields one step.
    /// </summary>
    private int Spalten(int breite) => Math.Max(1, (breite - _kw) / _sw + 1);

    /// <summary>
    /// Only upper bounds are checked, because the indices built in Forward and Backward are never
    /// negative. Rows past the input height or past the image, and columns past a row's end, count
    /// as 0, so rows may differ in length.
    /// </summary>
    private double Pixel(double[][] x, int zeile, int spalte)
        => zeile < _inputHeight && zeile < x.Length && spalte < x[zeile].Length ? x[zeile][spalte] : 0;

    /// <summary>Vorwärts: je Ausgabespalte ein Merkmalsvektor; merkt sich Eingabe und Ausgabe für <see cref="Backward"/>.</summary>
    public double[][] Forward(double[][] image)
    {
        ArgumentNullException.ThrowIfNull(image);
        int breite = image.Length == 0 ? 0 : image[0].Length;
        int T = Spalten(breite);
        var y = new double[T][];
        for (int t = 0; t < T; t++)
        {
            y[t] = new double[OutputDim];
            for (int f = 0; f < _filters; f++)
            {
                for (int r = 0; r < _outRows; r++)
                {
                    double summe = _b[f];
                    for (int i = 0; i < _kh; i++)
                    {
                        for (int j = 0; j < _kw; j++)
                        {
                            summe += _w[(f * _kh + i) * _kw + j] * Pixel(image, r * _sh + i, t * _sw + j);
                        }
                    }
                    // Output layout is filter-major: all rows of filter 0, then all rows of filter
                    // 1, matching OutputDim = filters × outRows.
                    y[t][f * _outRows + r] = Math.Max(0, summe);
                }
            }
        }
        _x = image;
        _y = y;
        return y;
    }

    /// <summary>Rückwärts gegen den letzten <see cref="Forward"/>: der Parametergradient (Gewichte, dann Bias).</summary>
    public double[] Backward(double[][] dOut)
    {
        ArgumentNullException.ThrowIfNull(dOut);
        if (_x is null || _y is null)
        {
            throw new InvalidOperationException("Backward ohne vorheriges Forward.");
        }
        var grad = new double[ParameterCount];
        // Only a parameter gradient is produced, with no input gradient. Time steps beyond either
        // dOut or the stored output are ignored.
        for (int t = 0; t < dOut.Length && t < _y.Length; t++)
        {
            for (int f = 0; f < _filters; f++)
            {
                for (int r = 0; r < _outRows; r++)
                {
                    int k = f * _outRows + r;
                    // ReLU: nur wo die Ausgabe positiv war, fliesst der Gradient.
                    if (_y[t][k] <= 0)
                    {
                        continue;
                    }
                    double d = dOut[t][k];
                    // The bias gradient sits after all weights, in the same order GetParameters
                    // uses.
                    grad[_w.Length + f] += d;
                    for (int i = 0; i < _kh; i++)
                    {
                        for (int j = 0; j < _kw; j++)
                        {
                            grad[(f * _kh + i) * _kw + j] += d * Pixel(_x, r * _sh + i, t * _sw + j);
                        }
                    }
                }
            }
        }
        return grad;
    }

    public double[] GetParameters()
    {
        var p = new double[ParameterCount];
        Array.Copy(_w, p, _w.Length);
        Array.Copy(_b, 0, p, _w.Length, _b.Length);
        return p;
    }

    public void SetParameters(double[] p)
    {
        ArgumentNullException.ThrowIfNull(p);
        // p must hold at least ParameterCount values. Weights come from its start and biases from
        // offset _w.Length.
        Array.Copy(p, _w, _w.Length);
        Array.Copy(p, _w.Length, _b, 0, _b.Length);
    }
}
