/*
 * Trains and runs a two-layer softmax classifier on flat input vectors, with weights kept in
 * row-major arrays: W1 has one row per hidden unit and W2 one row per class. Forward computes
 * pre-activations, ReLU outputs and probabilities, and Predict, Classify, Loss, TrainStep and
 * Backprop all build on it, while TrainBatch runs its own vectorised forward pass through Dot and
 * Axpy. TrainStep changes the weights in place by plain SGD, and TrainBatch by momentum with
 * velocity arrays that carry over between calls. Backprop only reads the weights and returns a
 * gradient laid out as W1, b1, W2, b2, the same order GetParameters and SetParameters use.
 */
namespace Wellavik.PDFTools.Ocr;

/// <summary>
/// Kleines vollverbundenes Netz (Grauwertbild flach rein, eine verdeckte
/// ReLU-Schicht, Softmax) ohne ML-Framework; die Gradienten liefert
/// klassischer Backprop.
/// </summary>
internal sealed class NeuralClassifier
{
  private readonly int _inputDim;
  private readonly int _hiddenDim;
  private readonly int _outputDim;
  /// <summary>
  /// The weight from input i to hidden unit j sits at j * _inputDim + i, so each hidden unit owns
  /// one contiguous band; _w2 likewise holds class c's band starting at c * _hiddenDim.
  /// </summary>
  private readonly double[] _w1;
  private readonly double[] _b1;
  private readonly double[] _w2;
  private readonly double[] _b2;
  /// <summary>
  /// Momentum velocities, created on the first non-empty TrainBatch call and kept for later calls;
  /// TrainStep and Backprop never read them.
  /// </summary>
  private double[]? _v1;
  private double[]? _vb1;
  private double[]? _v2;
  private double[]? _vb2;

  public NeuralClassifier(int inputDim, int hiddenDim, int outputDim, int seed = 1)
  {
    if (inputDim <= 0 || hiddenDim <= 0 || outputDim <= 0)
    {
      throw new ArgumentOutOfRangeException(nameof(inputDim), "Alle Dimensionen muessen positiv sein.");
    }
    _inputDim = inputDim;
    _hiddenDim = hiddenDim;
    _outputDim = outputDim;
    _w1 = new double[hiddenDim * inputDim];
    _b1 = new double[hiddenDim];
    _w2 = new double[outputDim * hiddenDim];
    _b2 = new double[outputDim];
    // The seed is shifted by a fixed constant before it reaches the generator, so equal seeds
    // always give identical initial weights.
    DeterministicRandom rng = new((ulong)seed + 0x9E3779B97F4A7C15UL);
    // Gaussian weights are scaled by sqrt(2 / fan-in); for inputDim 256 the W1 standard deviation
    // is sqrt(2/256), about 0.088.
    double s1 = Math.Sqrt(2.0 / inputDim);
    double s2 = Math.Sqrt(2.0 / hiddenDim);
    for (int i = 0; i < _w1.Length; i++)
    {
      _w1[i] = rng.NextGaussian() * s1;
    }
    for (int i = 0; i < _w2.Length; i++)
    {
      _w2[i] = rng.NextGaussian() * s2;
    }
    // Biases null.
  }

  public int OutputDim => _outputDim;

  /// <summary>Anzahl aller Parameter (W1, b1, W2, b2).</summary>
  public int ParameterCount => _w1.Length + _b1.Length + _w2.Length + _b2.Length;

  /// <summary>Klassenwahrscheinlichkeiten fuer einen Eingabevektor.</summary>
  public double[] Predict(double[] x) => Forward(x).Probabilities;

  /// <summary>Index der wahrscheinlichsten Klasse.</summary>
  public int Classify(double[] x)
  {
    double[] p = Predict(x);
    int best = 0;
    // Strict comparison keeps the lowest index when probabilities tie.
    for (int c = 1; c < p.Length; c++)
    {
      if (p[c] > p[best])
      {
        best = c;
      }
    }
    return best;
  }

  /// <summary>Kreuzentropie gegen das echte Label.</summary>
  public double Loss(double[] x, int label) => -Math.Log(Math.Max(Predict(x)[label], 1e-15));

  /// <summary>
  /// Ein SGD-Schritt mit klassischem Backprop (Softmax + Kreuzentropie),
  /// gibt die Kreuzentropie vor dem Schritt zurueck.
  /// </summary>
  public double TrainStep(double[] x, int label, double learningRate)
  {
    (double[] z1, double[] a1, double[] probs) = Forward(x);
    // The probability is clamped at 1e-15 so that a zero probability gives a finite loss of about
    // 34.5 instead of infinity.
    double loss = -Math.Log(Math.Max(probs[label], 1e-15));
    // Delta am Ausgang: p - onehot.
    double[] dHidden = new double[_hiddenDim];
    for (int c = 0; c < _outputDim; c++)
    {
      // Softmax with cross-entropy gives a logit gradient of p - onehot; probs [0.2, 0.7, 0.1]
      // with label 1 give [0.2, -0.3, 0.1].
      double dz2 = probs[c] - (c == label ? 1.0 : 0.0);
      int rowOff = c * _hiddenDim;
      for (int j = 0; j < _hiddenDim; j++)
      {
        // The hidden delta is accumulated from the W2 value before the next line changes it, so
        // backprop uses the weights that produced this forward pass; swapping the two lines would
        // mix in updated weights.
        dHidden[j] += dz2 * _w2[rowOff + j];
        _w2[rowOff + j] -= learningRate * (dz2 * a1[j]);
      }
      _b2[c] -= learningRate * dz2;
    }
    for (int j = 0; j < _hiddenDim; j++)
    {
      // A unit whose pre-activation was not positive passed no gradient, so its W1 row and its
      // bias stay unchanged.
      if (z1[j] <= 0.0)
      {
        continue; // ReLU-Ableitung 0
      }
      double dz1 = dHidden[j];
      _b1[j] -= learningRate * dz1;
      int rowOff = j * _inputDim;
      for (int i = 0; i < _inputDim; i++)
      {
        _w1[rowOff + i] -= learningRate * (dz1 * x[i]);
      }
    }
    return loss;
  }

  /// <summary>
  /// Mehrkern-Minibatch-Schritt mit Momentum: Vorwaertspass und Deltas je
  /// Lernbild parallel, danach je Gewichtsband in fester Lernbild-Reihenfolge
  /// aufsummiert, sodass das Ergebnis nicht von der Parallelitaet abhaengt.
  /// Gibt die summierte Kreuzentropie des Batches zurueck.
  /// </summary>
  public double TrainBatch(IReadOnlyList<double[]> xs, IReadOnlyList<int> labels, double learningRate, double momentum = 0.9)
  {
    ArgumentNullException.ThrowIfNull(xs);
    ArgumentNullException.ThrowIfNull(labels);
    int batch = xs.Count;
    if (batch == 0)
    {
      return 0.0;
    }
    // The velocities persist across calls and are allocated lazily, so a model trained only with
    // TrainStep never allocates them.
    _v1 ??= new double[_w1.Length];
    _vb1 ??= new double[_b1.Length];
    _v2 ??= new double[_w2.Length];
    _vb2 ??= new double[_b2.Length];
    // Forward + Deltas je Lernbild (Gewichte nur lesen, der Modellzustand
    // bleibt bis zur Aktualisierung unberuehrt).
    double[][] a1 = new double[batch][];
    double[][] dz1 = new double[batch][];
    double[][] dz2 = new double[batch][];
    double[] losses = new double[batch];
    // This phase only reads the weights and writes to the per-sample slots at index b, so the
    // samples can run in parallel without locks.
    Parallel.For(0, batch, b =>
    {
      double[] x = xs[b];
      double[] h = new double[_hiddenDim];
      for (int j = 0; j < _hiddenDim; j++)
      {
        // Dot adds in vector lanes, while Forward uses a scalar loop, so the two can round
        // differently and batch losses may differ from Loss in the last bits.
        double pre = _b1[j] + Dot(_w1.AsSpan(j * _inputDim, _inputDim), x);
        h[j] = pre > 0.0 ? pre : 0.0;
      }
      double[] logits = new double[_outputDim];
      for (int c = 0; c < _outputDim; c++)
      {
        logits[c] = _b2[c] + Dot(_w2.AsSpan(c * _hiddenDim, _hiddenDim), h);
      }
      double[] probs = Softmax(logits);
      losses[b] = -Math.Log(Math.Max(probs[labels[b]], 1e-15));
      // This turns probs into the output delta in place; the loss has to be taken on the line
      // before, while probs still holds the probability.
      probs[labels[b]] -= 1.0; // Ausgangs-Delta (p - onehot)
      double[] dHid = new double[_hiddenDim];
      for (int c = 0; c < _outputDim; c++)
      {
        double d = probs[c];
        // Deltas smaller than 1e-7 in magnitude are skipped as negligible, both here and again
        // when the W2 gradients are summed.
        if (d is > -1e-7 and < 1e-7)
        {
          continue; // vernachlaessigbares Delta
        }
        Axpy(probs[c], _w2.AsSpan(c * _hiddenDim, _hiddenDim), dHid);
      }
      for (int j = 0; j < _hiddenDim; j++)
      {
        if (h[j] <= 0.0)
        {
          // Zeroing here lets the W1 phase below skip the unit with an exact zero test.
          dHid[j] = 0.0; // ReLU-Ableitung 0
        }
      }
      a1[b] = h;
      dz1[b] = dHid;
      dz2[b] = probs;
    });
    // The gradients are summed, not averaged, so dividing the rate by the batch size turns the
    // step into an average; a rate of 0.1 over 32 samples gives 0.003125.
    double scale = learningRate / batch;
    // Ausgang: je Klasse ein Band, Deltasumme in Lernbild-Reihenfolge.
    Parallel.For(0, _outputDim, c =>
    {
      // Each class c owns W2 row c, its velocity row and b2[c], so the parallel bands write to
      // disjoint memory; summing over b in ascending order makes the result independent of thread
      // scheduling.
      double[] gw2 = new double[_hiddenDim];
      double gb2 = 0.0;
      for (int b = 0; b < batch; b++)
      {
        double d = dz2[b][c];
        if (d is > -1e-7 and < 1e-7)
        {
          continue;
        }
        gb2 += d;
        Axpy(d, a1[b], gw2);
      }
      Step(_w2.AsSpan(c * _hiddenDim, _hiddenDim), _v2.AsSpan(c * _hiddenDim, _hiddenDim), gw2, scale, momentum);
      _vb2[c] = momentum * _vb2[c] - scale * gb2;
      _b2[c] += _vb2[c];
    });
    // Eingang: je verborgener Einheit ein Band.
    Parallel.For(0, _hiddenDim, j =>
    {
      // This runs after W2 has been updated, which does no harm because dz1 was computed in the
      // first phase from the old W2.
      double[] gw1 = new double[_inputDim];
      double gb1 = 0.0;
      for (int b = 0; b < batch; b++)
      {
        double d = dz1[b][j];
        // The exact zero test matches the ReLU zeroing in the first phase.
        if (d == 0.0)
        {
          continue;
        }
        gb1 += d;
        Axpy(d, xs[b], gw1);
      }
      Step(_w1.AsSpan(j * _inputDim, _inputDim), _v1.AsSpan(j * _inputDim, _inputDim), gw1, scale, momentum);
      _vb1[j] = momentum * _vb1[j] - scale * gb1;
      _b1[j] += _vb1[j];
    });
    // The batch loss is the sum over samples, not their mean.
    return losses.Sum();
  }

  /// <summary>Momentum-Update (Heavy Ball) eines Gewichtsbandes.</summary>
  private static void Step(Span<double> w, Span<double> v, double[] g, double scale, double momentum)
  {
    for (int i = 0; i < w.Length; i++)
    {
      // Heavy-ball update: with momentum 0.9 and a constant gradient, the velocity tends to -scale
      // * g / (1 - 0.9), ten times a plain step.
      v[i] = momentum * v[i] - scale * g[i];
      w[i] += v[i];
    }
  }

  /// <summary>Skalarprodukt in fester Reihenfolge (Spannenlaengen gleich).</summary>
  private static double Dot(ReadOnlySpan<double> a, ReadOnlySpan<double> b)
  {
    System.Numerics.Vector<double> vec = System.Numerics.Vector<double>.Zero;
    int w = System.Numerics.Vector<double>.Count;
    int k = 0;
    // Whole vector-width chunks come first; the remaining tail, shorter than Vector<double>.Count,
    // goes through the scalar loop below, and b must be at least as long as a.
    for (; k <= a.Length - w; k += w)
    {
      vec += new System.Numerics.Vector<double>(a.Slice(k, w)) * new System.Numerics.Vector<double>(b.Slice(k, w));
    }
    double sum = System.Numerics.Vector.Sum(vec);
    for (; k < a.Length; k++)
    {
      sum += a[k] * b[k];
    }
    return sum;
  }

  /// <summary><c>y += alpha * x</c>, feste Reihenfolge, vektorisiert.</summary>
  private static void Axpy(double alpha, ReadOnlySpan<double> x, Span<double> y)
  {
    int w = System.Numerics.Vector<double>.Count;
    // Broadcasts alpha into every lane.
    System.Numerics.Vector<double> va = new(alpha);
    int k = 0;
    for (; k <= x.Length - w; k += w)
    {
      (new System.Numerics.Vector<double>(y.Slice(k, w)) + va * new System.Numerics.Vector<double>(x.Slice(k, w))).CopyTo(y.Slice(k, w));
    }
    for (; k < x.Length; k++)
    {
      y[k] += alpha * x[k];
    }
  }

  private (double[] Hidden, double[] HiddenActivated, double[] Probabilities) Forward(double[] x)
  {
    // Only the input length is checked here; a shorter x would index out of range, and a longer
    // one would have its tail ignored.
    if (x.Length != _inputDim)
    {
      throw new ArgumentException($"Eingabelaenge {x.Length} != {_inputDim}.", nameof(x));
    }
    double[] hidden = new double[_hiddenDim];
    double[] act = new double[_hiddenDim];
    for (int j = 0; j < _hiddenDim; j++)
    {
      double sum = _b1[j];
      int rowOff = j * _inputDim;
      for (int i = 0; i < _inputDim; i++)
      {
        sum += _w1[rowOff + i] * x[i];
      }
      hidden[j] = sum;
      // hidden keeps the pre-activation for the ReLU derivative test in TrainStep, and act holds
      // the ReLU output that feeds the logits and the W2 gradients.
      act[j] = sum > 0.0 ? sum : 0.0;
    }
    double[] logits = new double[_outputDim];
    for (int c = 0; c < _outputDim; c++)
    {
      double sum = _b2[c];
      int rowOff = c * _hiddenDim;
      for (int j = 0; j < _hiddenDim; j++)
      {
        sum += _w2[rowOff + j] * act[j];
      }
      logits[c] = sum;
    }
    return (hidden, act, Softmax(logits));
  }

  /// <summary>
  /// Verlust und analytischer Gradient fuer ein Beispiel, ohne die Gewichte
  /// zu veraendern. Die Parameterreihenfolge ist <c>W1, b1, W2, b2</c> —
  /// dieselbe wie bei <c>GetParameters()</c>/<c>SetParameters()</c>.
  /// </summary>
  public (double Loss, double[] Gradient) Backprop(double[] x, int label)
  {
    (double[] _, double[] hidden, double[] probs) = Forward(x);
    double loss = -Math.Log(Math.Max(probs[label], 1e-15));
    // Offsets into the flat gradient; for inputDim 4, hiddenDim 3 and outputDim 2 they are 0, 12,
    // 15 and 21, out of 23 entries.
    int gw1 = 0;
    int gb1Off = gw1 + _w1.Length;
    int gw2 = gb1Off + _b1.Length;
    int gradOff = gw2 + _w2.Length;
    double[] grad = new double[ParameterCount];

    double[] dLogits = new double[_outputDim];
    for (int c = 0; c < _outputDim; c++)
    {
      dLogits[c] = probs[c] - (c == label ? 1.0 : 0.0);
    }
    double[] dHidden = new double[_hiddenDim];
    for (int c = 0; c < _outputDim; c++)
    {
      int rowOff = c * _hiddenDim;
      grad[gradOff + c] = dLogits[c]; // d/db2[c]
      for (int j = 0; j < _hiddenDim; j++)
      {
        grad[gw2 + rowOff + j] = dLogits[c] * hidden[j];
        dHidden[j] += dLogits[c] * _w2[rowOff + j];
      }
    }
    for (int j = 0; j < _hiddenDim; j++)
    {
      // hidden here is the ReLU output from Forward, so the > 0 test matches the pre-activation
      // test in TrainStep.
      double d = hidden[j] > 0.0 ? dHidden[j] : 0.0;
      grad[gb1Off + j] = d;
      int rowOff = j * _inputDim;
      for (int i = 0; i < _inputDim; i++)
      {
        grad[gw1 + rowOff + i] = d * x[i];
      }
    }
    return (loss, grad);
  }

  public double[] GetParameters()
  {
    double[] p = new double[ParameterCount];
    _w1.CopyTo(p, 0);
    _b1.CopyTo(p, _w1.Length);
    _w2.CopyTo(p, _w1.Length + _b1.Length);
    _b2.CopyTo(p, _w1.Length + _b1.Length + _w2.Length);
    return p;
  }

  public void SetParameters(double[] p)
  {
    // p must hold at least ParameterCount values in GetParameters order; Array.Copy throws on a
    // shorter array, and extra entries are ignored.
    Array.Copy(p, 0, _w1, 0, _w1.Length);
    Array.Copy(p, _w1.Length, _b1, 0, _b1.Length);
    Array.Copy(p, _w1.Length + _b1.Length, _w2, 0, _w2.Length);
    Array.Copy(p, _w1.Length + _b1.Length + _w2.Length, _b2, 0, _b2.Length);
  }

  private static double[] Softmax(double[] z)
  {
    // Subtracting the maximum keeps Math.Exp from overflowing; logits [1000, 1001] become exp(-1)
    // and exp(0), giving about [0.269, 0.731].
    double max = z[0];
    for (int i = 1; i < z.Length; i++)
    {
      if (z[i] > max)
      {
        max = z[i];
      }
    }
    double sum = 0.0;
    double[] e = new double[z.Length];
    for (int i = 0; i < z.Length; i++)
    {
      e[i] = Math.Exp(z[i] - max);
      sum += e[i];
    }
    for (int i = 0; i < z.Length; i++)
    {
      e[i] /= sum;
    }
    return e;
  }
}
