using System;

namespace Wellavik.PDFTools.Ocr.Sequence;

/// <summary>
/// Eine rekurrente GRU-Schicht. Die Shorthand-Notation:
///
/// z_t = sigmoid(Wz·x_t + Uz·h_(t-1) + bz)   <i>Update-Gate</i>
/// r_t = sigmoid(Wr·x_t + Ur·h_(t-1) + br)   <i>Reset-Gate</i>
/// h~_t = tanh(Wh·x_t + Uh·(r_t * h_(t-1)) + bh)
/// h_t = (1-z_t) * h_(t-1) + z_t * h~_t
///
/// <para><b>Warum GRU statt vanilla RNN:</b> die Gatter geben dem Netz die
/// Möglichkeit, die Information in h über eine Bildspalte hinaus stabil
/// weiterzutragen oder sie gezielt zu überschreiben. Der Zeittreuegradient wäre im
/// vanilla-Fall gleich W^T multipliziert mal der Ableitung der Aktivierung und
/// verschwindet aufgrund des Exponenten bei den Zeitschritten pro Zeile
/// ohnedies.</para>
/// </summary>
internal sealed class GruCell
{
    private readonly int _in, _hidden;
    private readonly double[][] _wz, _wr, _wh;   // hidden × in
    private readonly double[][] _uz, _ur, _uh;   // hidden × hidden
    private readonly double[] _bz, _br, _bh;

    // Forward im Cache, Backward spult rückwärts gegen die Cachewerte ab.
    private double[][]? _x;
    private double[][]? _h;   // [t+1] × hidden (h[0] = 0-Vektor)
    private double[][]? _z, _r, _hh;

    public GruCell(int inputDim, int hiddenDim, int seed = 1)
    {
        _in = inputDim;
        _hidden = hiddenDim;
        // All matrices are drawn from one generator in the order Wz, Wr, Wh, Uz, Ur, Uh.
        // Reordering these calls changes every initial weight for a given seed.
        var rng = new DeterministicRandom(unchecked((ulong)seed) + 2685821657736338717UL);
        // He-Initialisierung: gleiche Varianz für Wz/Wr/Wh, sonst sättigen die
        // Gatter.
        _wz = Init(hiddenDim, inputDim, rng);
        _wr = Init(hiddenDim, inputDim, rng);
        _wh = Init(hiddenDim, inputDim, rng);
        _uz = Init(hiddenDim, hiddenDim, rng);
        _ur = Init(hiddenDim, hiddenDim, rng);
        _uh = Init(hiddenDim, hiddenDim, rng);
        _bz = new double[hiddenDim];
        _br = new double[hiddenDim];
        _bh = new double[hiddenDim];
    }

    /// <summary>Anzahl der Werte im flachen Parametervektor (für den Optimierer).</summary>
    public int ParameterCount => (3 * _hidden * _in) + (3 * _hidden * _hidden) + (3 * _hidden);

    /// <summary>
    /// Vorwärts durch die Zeitreihe. Gibt die verdeckte Zeitreihe zurück und cacht die
    /// Zwischenwerte für das <see cref="Backward"/>.
    /// </summary>
    public double[][] Forward(double[][] x)
    {
        ArgumentNullException.ThrowIfNull(x);
        int T = x.Length;
        // x and the produced h rows are kept by reference, not copied. Neither may be changed
        // before Backward reads them. Each call replaces the previous cache.
        _x = x;
        _h = new double[T + 1][];
        _z = new double[T][];
        _r = new double[T][];
        _hh = new double[T][];
        // The initial state is zero on every call, so no state carries over between sequences.
        _h[0] = new double[_hidden];

        var output = new double[T][];
        for (int t = 0; t < T; t++)
        {
            var hPrev = _h[t];
            double[] xt = x[t];
            var z = new double[_hidden];
            var r = new double[_hidden];
            var candidate = new double[_hidden];
            var h = new double[_hidden];

            for (int k = 0; k < _hidden; k++)
            {
                // z and r both read hPrev before the candidate is computed, because the candidate
                // needs r.
                z[k] = Sigmoid(Dot(_wz[k], xt) + Dot(_uz[k], hPrev) + _bz[k]);
                r[k] = Sigmoid(Dot(_wr[k], xt) + Dot(_ur[k], hPrev) + _br[k]);
            }

            var rh = new double[_hidden];
            for (int k = 0; k < _hidden; k++)
            {
                rh[k] = r[k] * hPrev[k];
            }

            for (int k = 0; k < _hidden; k++)
            {
                candidate[k] = Math.Tanh(Dot(_wh[k], xt) + Dot(_uh[k], rh) + _bh[k]);
                // This equals hPrev + z·(candidate − hPrev): z = 0 keeps the old state and z = 1
                // replaces it.
                h[k] = ((1d - z[k]) * hPrev[k]) + (z[k] * candidate[k]);
            }

            _z[t] = z;
            _r[t] = r;
            _hh[t] = candidate;
            _h[t + 1] = h;
            // output[t] is the same array as the cached _h[t+1].
            output[t] = h;
        }
        return output;
    }

    /// <summary>
    /// Rückwärtsdurchlauf: nimmt die Ableitungen bezüglich verdecktem Zustand h_t
    /// (<paramref name="dOut"/>), liefert die Ableitungen bezüglich der Eingaben x und
    /// den flachen Parametergradienten.
    /// </summary>
    public (double[] ParameterGradient, double[][] InputGradient) Backward(double[][] dOut)
    {
        ArgumentNullException.ThrowIfNull(dOut);
        if (_x is null || _h is null || _z is null || _r is null || _hh is null)
        {
            throw new InvalidOperationException("Forward muss vor Backward laufen.");
        }

        // dOut needs at least T frames of hidden values, matching the last Forward input.
        int T = _x.Length;
        var grads = new Grads(_hidden, _in);
        var dInput = new double[T][];
        // Starts at zero because no gradient flows in from after the last frame.
        var dHNext = new double[_hidden]; // kumulativer Gradient, der von t+1 hierher fließt

        for (int t = T - 1; t >= 0; t--)
        {
            var hPrev = _h[t];
            double[] xt = _x[t];
            double[] z = _z[t], r = _r[t], candidate = _hh[t];

            var dh = new double[_hidden];
            for (int k = 0; k < _hidden; k++)
            {
                // The total gradient on h_t is the output gradient at t plus what step t+1 sends
                // back through its use of h_t as hPrev.
                dh[k] = dOut[t][k] + dHNext[k];
            }

            var dCandidate = new double[_hidden];
            var dZ = new double[_hidden];
            var dR = new double[_hidden];
            var dHPrev = new double[_hidden];
            var dRH = new double[_hidden];

            for (int k = 0; k < _hidden; k++)
            {
                double derivCandidate = dh[k] * z[k];
                // From h = hPrev + z·(candidate − hPrev), dh/dz = candidate − hPrev.
                double derivZ = dh[k] * (candidate[k] - hPrev[k]);

                dHPrev[k] += dh[k] * (1d - z[k]); // (h_prev-Anteil)*(1-z)

                // Uses tanh' = 1 − tanh² and sigmoid' = z(1 − z), computed from the cached
                // activations.
                dCandidate[k] = derivCandidate * (1d - (candidate[k] * candidate[k]));
                dZ[k] = derivZ * z[k] * (1d - z[k]);

                grads.Bh[k] += dCandidate[k];
                grads.Bz[k] += dZ[k];
            }

            // rh_k = r_k * h_prev_k
            var rh = new double[_hidden];
            for (int k = 0; k < _hidden; k++)
            {
                rh[k] = r[k] * hPrev[k];
            }

            // dRH must be fully summed over all k before the next loop reads it.
            for (int k = 0; k < _hidden; k++)
            {
                VecMath.AddScaled(dCandidate[k], rh, grads.Uh[k]);
                VecMath.AddScaled(dCandidate[k], _uh[k], dRH);
            }

            // dRH = Uh^T·dCandidate, weitergereicht an r und h_prev
            for (int k = 0; k < _hidden; k++)
            {
                // rh = r·hPrev feeds both sides: r receives dRH·hPrev and hPrev receives dRH·r.
                double dRk = dRH[k] * hPrev[k];
                dHPrev[k] += dRH[k] * r[k];
                dR[k] = dRk * r[k] * (1d - r[k]);
                grads.Br[k] += dR[k];
            }

            // Wz, Wr, Wh, Uz, Ur – jeder Summand nur einmal hinzugefügt.
            var dxt = new double[_in];
            // The same weights act at every step, so their gradients add up over all frames, and
            // the biases do likewise.
            for (int k = 0; k < _hidden; k++)
            {
                VecMath.AddScaled(dZ[k], xt, grads.Wz[k]);
                VecMath.AddScaled(dR[k], xt, grads.Wr[k]);
                VecMath.AddScaled(dCandidate[k], xt, grads.Wh[k]);

                VecMath.AddScaled(dZ[k], _wz[k], dxt);
                VecMath.AddScaled(dR[k], _wr[k], dxt);
                VecMath.AddScaled(dCandidate[k], _wh[k], dxt);

                VecMath.AddScaled(dZ[k], hPrev, grads.Uz[k]);
                VecMath.AddScaled(dR[k], hPrev, grads.Ur[k]);

                // This is the third path into hPrev, through the gate pre-activations; the path
                // through Uh runs via rh above.
                VecMath.AddScaled(dZ[k], _uz[k], dHPrev);
                VecMath.AddScaled(dR[k], _ur[k], dHPrev);
            }

            dInput[t] = dxt;
            // Becomes dHNext for step t−1. After t = 0 the gradient on the zero initial state is
            // dropped.
            dHNext = dHPrev;
        }

        // Flatten uses the same order as GetParameters, so the gradient lines up index by index
        // with the parameter vector.
        return (grads.Flatten(), dInput);
    }

    /// <summary>Flache Ansicht aller Parameter (Reihenfolge: Wz, Wr, Wh, Uz, Ur, Uh, Bz, Br, Bh).</summary>
    public double[] GetParameters()
    {
        var p = new double[ParameterCount];
        int o = 0;
        o = Pack(_wz, p, o);
        o = Pack(_wr, p, o);
        o = Pack(_wh, p, o);
        o = Pack(_uz, p, o);
        o = Pack(_ur, p, o);
        o = Pack(_uh, p, o);
        o = Pack(_bz, p, o);
        o = Pack(_br, p, o);
        Pack(_bh, p, o);
        return p;
    }

    /// <summary>
    /// p must hold at least ParameterCount values in GetParameters order. Extra trailing values are
    /// ignored.
    /// </summary>
    public void SetParameters(double[] p)
    {
        ArgumentNullException.ThrowIfNull(p);
        int o = 0;
        o = Unpack(p, _wz, o);
        o = Unpack(p, _wr, o);
        o = Unpack(p, _wh, o);
        o = Unpack(p, _uz, o);
        o = Unpack(p, _ur, o);
        o = Unpack(p, _uh, o);
        o = Unpack(p, _bz, o);
        o = Unpack(p, _br, o);
        Unpack(p, _bh, o);
    }

    private static double[][] Init(int rows, int cols, DeterministicRandom rng)
    {
        // Variance is 2/cols. Max avoids dividing by zero for an empty input dimension.
        double scale = Math.Sqrt(2d / Math.Max(1, cols));
        var m = new double[rows][];
        for (int i = 0; i < rows; i++)
        {
            m[i] = new double[cols];
            for (int j = 0; j < cols; j++)
            {
                m[i][j] = rng.NextGaussian() * scale;
            }
        }
        return m;
    }

    private static double Dot(double[] a, double[] b) => VecMath.Dot(a, b);
    private static double Sigmoid(double x) => 1d / (1d + Math.Exp(-x));

    private static int Pack(double[][] m, double[] p, int o)
    {
        foreach (var row in m)
        {
            Array.Copy(row, 0, p, o, row.Length);
            o += row.Length;
        }
        return o;
    }

    private static int Pack(double[] v, double[] p, int o)
    {
        Array.Copy(v, 0, p, o, v.Length);
        return o + v.Length;
    }

    private static int Unpack(double[] p, double[][] m, int o)
    {
        foreach (var row in m)
        {
            Array.Copy(p, o, row, 0, row.Length);
            o += row.Length;
        }
        return o;
    }

    private static int Unpack(double[] p, double[] v, int o)
    {
        Array.Copy(p, o, v, 0, v.Length);
        return o + v.Length;
    }

    private sealed class Grads
    {
        public readonly double[][] Wz, Wr, Wh, Uz, Ur, Uh;
        public readonly double[] Bz, Br, Bh;
        private readonly int _hidden, _in;

        public Grads(int hidden, int inp)
        {
            _hidden = hidden;
            _in = inp;
            Wz = Zero(hidden, inp);
            Wr = Zero(hidden, inp);
            Wh = Zero(hidden, inp);
            Uz = Zero(hidden, hidden);
            Ur = Zero(hidden, hidden);
            Uh = Zero(hidden, hidden);
            Bz = new double[hidden];
            Br = new double[hidden];
            Bh = new double[hidden];
        }

        public double[] Flatten()
        {
            var p = new double[(3 * _hidden * _in) + (3 * _hidden * _hidden) + (3 * _hidden)];
            int o = 0;
            o = Pack(Wz, p, o);
            o = Pack(Wr, p, o);
            o = Pack(Wh, p, o);
            o = Pack(Uz, p, o);
            o = Pack(Ur, p, o);
            o = Pack(Uh, p, o);
            o = Pack(Bz, p, o);
            o = Pack(Br, p, o);
            Pack(Bh, p, o);
            return p;
        }

        private static double[][] Zero(int rows, int cols)
        {
            var m = new double[rows][];
            for (int i = 0; i < rows; i++)
            {
                m[i] = new double[cols];
            }
            return m;
        }
    }
}
