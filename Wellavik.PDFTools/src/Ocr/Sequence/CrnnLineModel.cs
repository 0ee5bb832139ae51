namespace Wellavik.PDFTools.Ocr.Sequence;

/// <summary>
/// Zeilenmodell aus Spaltenfeatures (Helligkeit je Zeilenraster einer Pixelspalte)
/// → BiGRU → Linear → CTC. Forward liefert Logits; TrainStep lernt Gewichte aus
/// (Features, Labels)-Paaren mit analytischen Gradienten (Head, BiGRU).
/// Greedy-Dekodierung (ein Argmax-Pfad).
/// </summary>
internal sealed class CrnnLineModel
{
    private readonly BiGruLayer _rnn;
    private readonly LinearHead _head;
    private readonly SequenceAlphabet _alphabet;

    /// <summary>Legt Alphabet, Featureraster und GRU-Größe fest; initialisiert die Gewichte aus seed.</summary>
    public CrnnLineModel(int[] alphabet, int featureDim, int hiddenDim, int seed = 1)
    {
        _alphabet = new SequenceAlphabet(alphabet);
        // featureDim must equal the featureHeight used with FeatureColumns, or the GRU input width
        // will not match.
        _rnn = new BiGruLayer(featureDim, hiddenDim, seed);
        // The head gets seed + 7 so its start weights differ from the GRU's.
        _head = new LinearHead(2 * hiddenDim, _alphabet.ClassCount, seed + 7);
    }

    /// <summary>Anzahl der Ausgabeklassen (Blank plus Alphabet).</summary>
    public int ClassCount => _alphabet.ClassCount;

    /// <summary>Anzahl der flachen Parameter aus GetParameters().</summary>
    public int ParameterCount => _rnn.ParameterCount + _head.ParameterCount;

    /// <summary>Normiert ein Graustufenbild auf Spaltenfeatures (featureHeight Zeilenraster, columnStride Pixelspalten je Merkmal).</summary>
    public static double[][] FeatureColumns(OcrImage image, int featureHeight, int columnStride = 1)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentOutOfRangeException.ThrowIfLessThan(featureHeight, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(columnStride, 1);

        int w = image.Width, h = image.Height;
        byte[] ink = image.Ink;
        var cols = new List<double[]>();
        // There is one feature vector per columnStride pixels, and the last one may be partial.
        // For w=10 and stride 4, x runs 0, 4, 8, giving 3 vectors, and the last averages 2
        // columns. A width of 0 yields an empty sequence.
        for (int x = 0; x < w; x += columnStride)
        {
            var col = new double[featureHeight];
            for (int ty = 0; ty < featureHeight; ty++)
            {
                // The long cast keeps ty*h from overflowing int.
                int sy0 = (int)((long)ty * h / featureHeight);
                int sy1 = (int)((long)(ty + 1) * h / featureHeight);
                // This guarantees one source row when featureHeight exceeds h: h=8,
                // featureHeight=16 gives ty=1 the band [0,1).
                if (sy1 <= sy0)
                {
                    sy1 = sy0 + 1;
                }
                double sum = 0;
                int n = 0;
                // The h and w bounds leave n at 0 for an empty image, which maps to 0.
                for (int sy = sy0; sy < sy1 && sy < h; sy++)
                {
                    for (int sx = x; sx < x + columnStride && sx < w; sx++)
                    {
                        sum += ink[(sy * w) + sx];
                        n++;
                    }
                }
                // This is the mean ink scaled to 0..1, where 255 maps to 1.
                col[ty] = n > 0 ? sum / (n * 255.0) : 0;
            }
            cols.Add(col);
        }
        return cols.ToArray();
    }

    /// <summary>Zeichen → Labelfolge (Blank=0 eingeschlossen).</summary>
    public int[] ToLabels(string text) => _alphabet.ToLabels(text);

    /// <summary>Labelfolge → Zeichen (Blank übersprungen).</summary>
    public string FromLabels(int[] labels) => _alphabet.FromLabels(labels);

    /// <summary>Logit-Folge (ein Vektor je Zeitschritt): BiGRU, linearer Read-out.</summary>
    public double[][] Forward(double[][] features)
    {
        ArgumentNullException.ThrowIfNull(features);

        return _head.Forward(_rnn.Forward(features));
    }

    /// <summary>CTC-bester-Pfad-Zeichenfolge: Argmax je Zeitschritt ohne Sprachmodell.</summary>
    public string Recognize(double[][] features) => FromLabels(CtcLoss.GreedyDecode(Forward(features)));

    /// <summary>Ein SGD-Schritt über analytischen Gradienten; ein nicht endlicher Loss lässt die Parameter unangetastet. Gibt den Schritt-Loss zurück.</summary>
    public double TrainStep(double[][] features, int[] labels, double learningRate)
    {
        (double loss, double[] grad) = ComputeGradient(features, labels);
        if (double.IsInfinity(loss) || double.IsNaN(loss))
        {
            return loss;
        }
        double[] p = GetParameters();
        for (int i = 0; i < p.Length; i++)
        {
            p[i] -= learningRate * grad[i];
        }
        SetParameters(p);
        return loss;
    }

    /// <summary>Loss und flacher Gradient je Parameter (CTC-Gradient über Head und BiGRU).</summary>
    public (double Loss, double[] ParameterGradient) ComputeGradient(double[][] features, int[] labels)
    {
        ArgumentNullException.ThrowIfNull(features);
        ArgumentNullException.ThrowIfNull(labels);

        // Each feature vector is one time step, so the label count has to fit the column count for
        // CTC.
        double[][] hStates = _rnn.Forward(features);
        double[][] logits = _head.Forward(hStates);
        CtcLoss.CtcResult ctc = CtcLoss.Compute(logits, labels, ClassCount);
        var grad = new double[ParameterCount];
        if (double.IsInfinity(ctc.Loss) || double.IsNaN(ctc.Loss))
        {
            return (ctc.Loss, grad);
        }
        (double[] headDw, double[][] dh) = _head.Backward(ctc.LogitGradient);
        // The input gradient is dropped because the features are fixed input, not parameters.
        double[] gruDw = _rnn.Backward(dh).Item1;
        // This layout (GRU, then head) must match GetParameters and SetParameters.
        Array.Copy(gruDw, 0, grad, 0, gruDw.Length);
        Array.Copy(headDw, 0, grad, gruDw.Length, headDw.Length);
        return (ctc.Loss, grad);
    }

    /// <summary>Flacher Parameterstand (BiGRU, dann Head).</summary>
    public double[] GetParameters()
    {
        double[] rp = _rnn.GetParameters();
        double[] hp = _head.GetParameters();
        var flat = new double[rp.Length + hp.Length];
        Array.Copy(rp, 0, flat, 0, rp.Length);
        Array.Copy(hp, 0, flat, rp.Length, hp.Length);
        return flat;
    }

    /// <summary>Spielt einen flachen Parameterstand ein (auf dieselbe Form trainieren).</summary>
    public void SetParameters(double[] p)
    {
        ArgumentNullException.ThrowIfNull(p);

        int rnnCount = _rnn.ParameterCount;
        var rp = new double[rnnCount];
        // p must hold at least rnnCount values. The head receives the rest.
        var hp = new double[p.Length - rnnCount];
        Array.Copy(p, 0, rp, 0, rnnCount);
        Array.Copy(p, rnnCount, hp, 0, hp.Length);
        _rnn.SetParameters(rp);
        _head.SetParameters(hp);
    }
}
