/*
 * Turns a line image into per-timestep class scores by chaining a convolution layer, a
 * bidirectional GRU and a linear head, and trains all three with plain SGD on a CTC loss.
 * NormalizeHeight resamples an OcrImage to the row count the conv layer was built for. Forward,
 * the Recognize methods and ComputeGradient then pass that grid through conv, GRU and head in that
 * order. Gradients run back through head, then GRU, then conv, and are packed into one flat vector
 * in the order conv, GRU, head. That order must stay the same in GetParameters, SetParameters and
 * TrainStep. Save and Load write and rebuild the constructor settings plus that flat vector as
 * JSON.
 */
using System.Text.Json;

namespace Wellavik.PDFTools.Ocr.Sequence;

/// <summary>
/// Vollständiges Conv+GRU+CTC-Zeilenmodell (CRNN) aus Pixeln. Die Faltung liegt
/// zwischen Rohpixeln und GRU und verdichtet rechteckige Bildausschnitte.
/// Forward: Conv → BiGRU → Head; TrainStep: analytische Gradienten für
/// alle Parameter.
/// </summary>
public sealed class CrnnConvLineModel
{
    private readonly ConvColumnLayer _conv;
    private readonly BiGruLayer _rnn;
    private readonly LinearHead _head;
    private readonly SequenceAlphabet _alphabet;
    /// <summary>
    /// These shape settings are not used for computation; they are kept only so Save can write them
    /// and Load can rebuild an identically shaped model before loading the weights.
    /// </summary>
    private readonly int _inputHeight;
    private readonly int _filters;
    private readonly int _kernelHeight;
    private readonly int _kernelWidth;
    private readonly int _strideHeight;
    private readonly int _strideWidth;
    private readonly int _hiddenDim;

    public CrnnConvLineModel(
        int[] alphabet,
        int inputHeight,
        int filters,
        int kernelHeight,
        int kernelWidth,
        int strideHeight,
        int strideWidth,
        int hiddenDim,
        int seed = 1)
    {
        // Layer sizes chain together: the GRU takes the conv layer's OutputDim per timestep, and
        // the head takes 2*hiddenDim inputs and emits ClassCount scores. The distinct seed offsets
        // (seed, seed+3, seed+7) keep the layers from starting with the same random stream.
        _alphabet = new SequenceAlphabet(alphabet);
        _conv = new ConvColumnLayer(inputHeight, filters, kernelHeight, kernelWidth, strideHeight, strideWidth, seed);
        _rnn = new BiGruLayer(_conv.OutputDim, hiddenDim, seed + 3);
        _head = new LinearHead(2 * hiddenDim, _alphabet.ClassCount, seed + 7);
        _inputHeight = inputHeight;
        _filters = filters;
        _kernelHeight = kernelHeight;
        _kernelWidth = kernelWidth;
        _strideHeight = strideHeight;
        _strideWidth = strideWidth;
        _hiddenDim = hiddenDim;
    }

    /// <summary>Anzahl der Ausgabeklassen (Blank plus Alphabet).</summary>
    public int ClassCount => _alphabet.ClassCount;

    /// <summary>Anzahl der flachen Parameter aus GetParameters().</summary>
    public int ParameterCount =>
        _conv.ParameterCount + _rnn.ParameterCount + _head.ParameterCount;

    /// <summary>Normiert ein Graustufenbild auf targetHeight Zeilen (Helligkeit je Zeile×Spalte, Breite proportional skaliert).</summary>
    public static double[][] NormalizeHeight(OcrImage image, int targetHeight)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentOutOfRangeException.ThrowIfLessThan(targetHeight, 1);

        int w = image.Width, h = image.Height;
        byte[] ink = image.Ink;
        // Width scales by the same factor as height so the aspect ratio is kept. Example: a 100×40
        // image at targetHeight 20 gives round(100*20/40) = 50 columns. A zero-height image keeps
        // its width; a zero-width image still yields one column.
        int targetWidth = h > 0 ? Math.Max(1, (int)Math.Round((double)w * targetHeight / h)) : w;

        // The result is indexed [row][column], targetHeight arrays each of targetWidth values.
        double[][] cols = new double[targetHeight][];
        for (int ty = 0; ty < targetHeight; ty++)
        {
            cols[ty] = new double[targetWidth];
            int y0 = (int)((long)ty * h / targetHeight);
            // The band is forced to at least one source row, so upscaling repeats rows. Example:
            // h=10, targetHeight=20 gives rows 0 and 1 both the band [0,1). For h=40, ty=3 the
            // band is [6,8).
            int y1 = Math.Max(y0 + 1, (int)((long)(ty + 1) * h / targetHeight));
            for (int tx = 0; tx < targetWidth; tx++)
            {
                int x0 = (int)((long)tx * w / targetWidth);
                int x1 = Math.Max(x0 + 1, (int)((long)(tx + 1) * w / targetWidth));
                double sum = 0;
                int n = 0;
                for (int y = y0; y < y1 && y < h; y++)
                {
                    for (int x = x0; x < x1 && x < w; x++)
                    {
                        sum += ink[(y * w) + x];
                        n++;
                    }
                }
                // Each cell is the mean ink of its source block divided by 255, so full ink gives
                // 1.0. An empty block (zero width or height) gives 0.
                cols[ty][tx] = n > 0 ? sum / (n * 255.0) : 0;
            }
        }
        return cols;
    }

    /// <summary>Zeichen → Labelfolge (Blank=0 eingeschlossen).</summary>
    public int[] ToLabels(string text) => _alphabet.ToLabels(text);

    /// <summary>Labelfolge → Zeichen (Blank übersprungen).</summary>
    public string FromLabels(int[] labels) => _alphabet.FromLabels(labels);

    /// <summary>Logit-Folge (ein Vektor je Zeitschritt).</summary>
    public double[][] Forward(double[][] image)
    {
        ArgumentNullException.ThrowIfNull(image);

        double[][] convOut = _conv.Forward(image);
        double[][] rnnOut = _rnn.Forward(convOut);
        return _head.Forward(rnnOut);
    }

    /// <summary>CTC-bester-Pfad-Zeichenfolge: Argmax je Zeitschritt ohne Sprachwissen.</summary>
    public string Recognize(double[][] image) => FromLabels(CtcLoss.GreedyDecode(Forward(image)));

    /// <summary>CTC-Beam-Search mit optionalem Sprachwissen.</summary>
    public string RecognizeBeam(
        double[][] image,
        int beamWidth = 8,
        Func<IReadOnlyList<int>, int, double>? languageModel = null)
        => FromLabels(CtcBeamSearch.Decode(Forward(image), beamWidth, languageModel));

    /// <summary>Beam-Search mit Wörterbuch-Scorer (Bevorzugung bekannter Wörter, kein harter Filter).</summary>
    public string RecognizeBeam(double[][] image, WordDictionary dictionary, int beamWidth = 8)
    {
        ArgumentNullException.ThrowIfNull(dictionary);
        // The scorer's value is exponentiated by CtcBeamSearch and multiplied into each new-label
        // extension. Known words are therefore favoured, but other strings stay possible.
        return RecognizeBeam(image, beamWidth, dictionary.CreateScorer(_alphabet, 3.0));
    }

    /// <summary>Ein SGD-Schritt; ein nicht endlicher Loss lässt die Parameter unangetastet.</summary>
    public double TrainStep(double[][] image, int[] labels, double learningRate)
    {
        (double loss, double[] gradient) = ComputeGradient(image, labels);
        // ComputeGradient returns an all-zero gradient for a non-finite loss, so skipping here
        // leaves the weights exactly as they were.
        if (double.IsInfinity(loss) || double.IsNaN(loss))
        {
            return loss;
        }

        // Plain SGD on the flat vector. Example: learningRate 0.01 and gradient 2 lower that
        // parameter by 0.02. The gradient layout must match GetParameters for this to update the
        // right weights.
        double[] p = GetParameters();
        for (int i = 0; i < p.Length; i++)
        {
            p[i] -= learningRate * gradient[i];
        }
        SetParameters(p);
        return loss;
    }

    /// <summary>Loss und flacher Gradient je Parameter (CTC inkl. Conv/GRU/Head-Rückwärtsweg).</summary>
    public (double Loss, double[] ParameterGradient) ComputeGradient(double[][] image, int[] labels)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(labels);

        // The forward pass is repeated here instead of reusing Forward so that the backward calls
        // below follow directly on the activations of this same input.
        double[][] convOut = _conv.Forward(image);
        double[][] rnnOut = _rnn.Forward(convOut);
        CtcLoss.CtcResult ctc = CtcLoss.Compute(_head.Forward(rnnOut), labels, ClassCount);
        var grad = new double[ParameterCount];
        // For a non-finite CTC loss, no backward pass is run. The gradient stays at full
        // ParameterCount length so that TrainStep can still index it.
        if (double.IsInfinity(ctc.Loss) || double.IsNaN(ctc.Loss))
        {
            return (ctc.Loss, grad);
        }

        (double[] headDw, double[][] headDx) = _head.Backward(ctc.LogitGradient);
        (double[] gruDw, double[][] gruDx) = _rnn.Backward(headDx);
        // The conv layer returns only weight gradients. The image itself is not learned, so no
        // input gradient is needed.
        double[] convDw = _conv.Backward(gruDx);

        // Slices are copied in conv, GRU, head order to line up with GetParameters and
        // SetParameters.
        int o = 0;
        Array.Copy(convDw, 0, grad, o, convDw.Length);
        o += convDw.Length;
        Array.Copy(gruDw, 0, grad, o, gruDw.Length);
        o += gruDw.Length;
        Array.Copy(headDw, 0, grad, o, headDw.Length);
        return (ctc.Loss, grad);
    }

    /// <summary>Flacher Parameterstand (Conv, dann BiGRU, dann Head).</summary>
    public double[] GetParameters()
    {
        double[] cv = _conv.GetParameters();
        double[] rp = _rnn.GetParameters();
        double[] hp = _head.GetParameters();
        var flat = new double[cv.Length + rp.Length + hp.Length];
        int o = 0;
        Array.Copy(cv, 0, flat, o, cv.Length);
        o += cv.Length;
        Array.Copy(rp, 0, flat, o, rp.Length);
        o += rp.Length;
        Array.Copy(hp, 0, flat, o, hp.Length);
        return flat;
    }

    /// <summary>Spielt einen flachen Parameterstand ein (auf dieselbe Form trainieren).</summary>
    public void SetParameters(double[] p)
    {
        ArgumentNullException.ThrowIfNull(p);

        int convCount = _conv.ParameterCount;
        int rnnCount = _rnn.ParameterCount;
        var cv = new double[convCount];
        var rp = new double[rnnCount];
        // The head receives everything after the conv and GRU slices. A vector shorter than those
        // two slices makes this length negative and the allocation throws.
        var hp = new double[p.Length - convCount - rnnCount];
        Array.Copy(p, 0, cv, 0, convCount);
        Array.Copy(p, convCount, rp, 0, rnnCount);
        Array.Copy(p, convCount + rnnCount, hp, 0, hp.Length);
        _conv.SetParameters(cv);
        _rnn.SetParameters(rp);
        _head.SetParameters(hp);
    }

    /// <summary>Schreibt ein trainiertes Conv-CRNN-Modell als JSON (Konfig+Gewichte).</summary>
    public void Save(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        // The writer emits the alphabet codes, the seven shape settings and the flat parameter
        // vector. Load reads those same property names.
        using var writer = new Utf8JsonWriter(stream);
        writer.WriteStartObject();

        writer.WriteStartArray("alphabet");
        foreach (int code in _alphabet.Codes)
        {
            writer.WriteNumberValue(code);
        }
        writer.WriteEndArray();

        writer.WriteNumber("inputHeight", _inputHeight);
        writer.WriteNumber("filters", _filters);
        writer.WriteNumber("kernelHeight", _kernelHeight);
        writer.WriteNumber("kernelWidth", _kernelWidth);
        writer.WriteNumber("strideHeight", _strideHeight);
        writer.WriteNumber("strideWidth", _strideWidth);
        writer.WriteNumber("hiddenDim", _hiddenDim);

        writer.WriteStartArray("parameters");
        foreach (double value in GetParameters())
        {
            writer.WriteNumberValue(value);
        }
        writer.WriteEndArray();

        writer.WriteEndObject();
        writer.Flush();
    }

    /// <summary>Lädt ein vorher mit Save() geschriebenes Conv-CRNN-Modell.</summary>
    public static CrnnConvLineModel Load(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        using JsonDocument doc = JsonDocument.Parse(stream);
        JsonElement root = doc.RootElement;

        int[] alphabet = root.GetProperty("alphabet").EnumerateArray()
            .Select(static e => e.GetInt32()).ToArray();

        int inputHeight = root.GetProperty("inputHeight").GetInt32();
        int filters = root.GetProperty("filters").GetInt32();
        int kernelHeight = root.GetProperty("kernelHeight").GetInt32();
        int kernelWidth = root.GetProperty("kernelWidth").GetInt32();
        int strideHeight = root.GetProperty("strideHeight").GetInt32();
        int strideWidth = root.GetProperty("strideWidth").GetInt32();
        int hiddenDim = root.GetProperty("hiddenDim").GetInt32();

        // The model is built with the default seed, and its random initial weights are replaced at
        // once by the saved vector. The vector must have been written for the same shape settings.
        var model = new CrnnConvLineModel(
            alphabet, inputHeight, filters, kernelHeight, kernelWidth, strideHeight, strideWidth, hiddenDim);
        double[] flat = root.GetProperty("parameters").EnumerateArray()
            .Select(static e => e.GetDouble()).ToArray();
        model.SetParameters(flat);
        return model;
    }
}
