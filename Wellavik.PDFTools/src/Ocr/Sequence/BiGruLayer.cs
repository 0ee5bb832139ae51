using System;

namespace Wellavik.PDFTools.Ocr.Sequence;

/// <summary>
/// Eine bidirektionale GRU-Schicht: eine <see cref="GruCell"/> liest die Zeitreihe vorwärts, eine zweite rückwärts;
/// je Zeitschritt stehen beide verdeckten Zustände hintereinander (2 × hidden Werte).
/// </summary>
internal sealed class BiGruLayer
{
    private readonly GruCell _vor;
    private readonly GruCell _rueck;
    private readonly int _hidden;

    public BiGruLayer(int inputDim, int hiddenDim, int seed = 1)
    {
        _hidden = hiddenDim;
        _vor = new GruCell(inputDim, hiddenDim, seed);
        // Die Rückwärtszelle bekommt seed + 1, damit beide Richtungen verschieden beginnen.
        _rueck = new GruCell(inputDim, hiddenDim, seed + 1);
    }

    /// <summary>Anzahl der flachen Parameter (vorwärts, dann rückwärts).</summary>
    public int ParameterCount => _vor.ParameterCount + _rueck.ParameterCount;

    /// <summary>Vorwärts: je Zeitschritt [h_vor(t), h_rueck(t)].</summary>
    public double[][] Forward(double[][] x)
    {
        ArgumentNullException.ThrowIfNull(x);
        int T = x.Length;
        double[][] hv = _vor.Forward(x);
        double[][] hr = _rueck.Forward(Umgedreht(x));
        var aus = new double[T][];
        for (int t = 0; t < T; t++)
        {
            aus[t] = new double[2 * _hidden];
            Array.Copy(hv[t], 0, aus[t], 0, _hidden);
            Array.Copy(hr[T - 1 - t], 0, aus[t], _hidden, _hidden);
        }
        return aus;
    }

    /// <summary>Rückwärts gegen den letzten <see cref="Forward"/>: Parametergradient und Eingabegradient.</summary>
    public (double[] ParameterGradient, double[][] InputGradient) Backward(double[][] dOut)
    {
        ArgumentNullException.ThrowIfNull(dOut);
        int T = dOut.Length;
        var dv = new double[T][];
        var dr = new double[T][];
        for (int t = 0; t < T; t++)
        {
            dv[t] = new double[_hidden];
            dr[T - 1 - t] = new double[_hidden];
            Array.Copy(dOut[t], 0, dv[t], 0, _hidden);
            Array.Copy(dOut[t], _hidden, dr[T - 1 - t], 0, _hidden);
        }
        (double[] pv, double[][] xv) = _vor.Backward(dv);
        (double[] pr, double[][] xr) = _rueck.Backward(dr);
        var dx = new double[T][];
        for (int t = 0; t < T; t++)
        {
            dx[t] = (double[])xv[t].Clone();
            double[] gegen = xr[T - 1 - t];
            for (int i = 0; i < dx[t].Length; i++)
            {
                dx[t][i] += gegen[i];
            }
        }
        return (Zusammen(pv, pr), dx);
    }

    /// <summary>Flacher Parameterstand (vorwärts, dann rückwärts).</summary>
    public double[] GetParameters() => Zusammen(_vor.GetParameters(), _rueck.GetParameters());

    /// <summary>Spielt einen flachen Parameterstand ein.</summary>
    public void SetParameters(double[] p)
    {
        ArgumentNullException.ThrowIfNull(p);
        int n = _vor.ParameterCount;
        _vor.SetParameters(p[..n]);
        _rueck.SetParameters(p[n..]);
    }

    private static double[][] Umgedreht(double[][] x)
    {
        var r = (double[][])x.Clone();
        Array.Reverse(r);
        return r;
    }

    private static double[] Zusammen(double[] a, double[] b)
    {
        var p = new double[a.Length + b.Length];
        Array.Copy(a, p, a.Length);
        Array.Copy(b, 0, p, a.Length, b.Length);
        return p;
    }
}
