/*
 * Decodes a sequence of logit vectors into the most likely label sequence with CTC prefix beam
 * search. Softmax turns each timestep into probabilities. Every kept prefix is then extended by a
 * blank, by a repeat of its last label or by a new label. Its probability is kept in two parts,
 * ending on a blank and ending on a label, so that two equal labels with a blank between them stay
 * distinct. An optional language model adds a log-score for each new label. After each step only
 * the beamWidth prefixes with the highest total survive, and the best of these is returned at the
 * end.
 */
namespace Wellavik.PDFTools.Ocr.Sequence;

/// <summary>
/// CTC-Präfix-Beam-Search über rohe Logits (Blank als Klasse 0) mit
/// getrennter Blank-/Nicht-Blank-Wahrscheinlichkeit je Präfix und Sprachmodell-Hook.
/// </summary>
internal static class CtcBeamSearch
{
    /// <summary>Klassen unterhalb dieser Wahrscheinlichkeit werden im Schritt übersprungen.</summary>
    internal const double MinProbability = 0.0001;

    /// <summary>Beam-Search dekodiert Logits (Blank = Klasse 0) mit Sprachmodell-Score je Erweiterung.</summary>
    public static int[] Decode(double[][] logits, int beamWidth, Func<IReadOnlyList<int>, int, double>? languageModel = null)
    {
        ArgumentNullException.ThrowIfNull(logits);
        if (beamWidth < 1)
        {
            throw new ArgumentException("beamWidth muss mindestens 1 sein.", nameof(beamWidth));
        }
        if (logits.Length == 0)
        {
            throw new ArgumentException("Mindestens ein Zeitschritt nötig.", nameof(logits));
        }
        // The first timestep fixes the class count, and the loop below rejects any null or
        // differently sized step.
        int classCount = logits[0].Length;
        if (classCount < 2)
        {
            throw new ArgumentException("Jeder Zeitschritt braucht mindestens 2 Klassen (Blank + Zeichen).", nameof(logits));
        }
        foreach (double[] ts in logits)
        {
            if (ts == null || ts.Length != classCount)
            {
                throw new ArgumentException("Alle Zeitschritte brauchen gleich viele Klassen.", nameof(logits));
            }
        }

        // Startzustand: leerer Pfad vollständig auf Blank.
        Dictionary<string, Prefix> beam = new()
        {
            [""] = new Prefix { Labels = Array.Empty<int>(), PBlank = 1.0, PNonBlank = 0.0 }
        };

        foreach (double[] timestep in logits)
        {
            double[] probs = Softmax(timestep);
            var next = new Dictionary<string, Prefix>();

            foreach (KeyValuePair<string, Prefix> kv in beam)
            {
                string key = kv.Key;
                Prefix prefix = kv.Value;
                // The unchanged prefix is carried into the next beam. It collects the blank
                // extension here and, further down, the collapsed repeat.
                Prefix outNode = GetOrAdd(next, key, prefix.Labels);

                // Blank-Verlängerung belässt denselben Präfix und sammelt PBlank.
                outNode.PBlank += prefix.Total * probs[0];

                // An empty prefix uses -1, which matches no class, so each of its extensions takes
                // the new-label branch.
                int lastChar = prefix.Labels.Length == 0 ? -1 : prefix.Labels[^1];
                for (int c = 1; c < classCount; c++)
                {
                    double pClass = probs[c];
                    // Classes below MinProbability are skipped, which limits how many prefixes one
                    // step can create.
                    if (pClass < MinProbability)
                    {
                        continue;
                    }
                    if (c == lastChar)
                    {
                        // Selber Buchstabe: ein neues Zeichen entsteht nur nach einem Blank,
                        // deshalb wird die Verlängerung nur aus PBlank weiterentwickelt.
                        double lm = languageModel is null ? 1.0 : Math.Exp(languageModel(prefix.Labels, c));
                        string extKey = Extend(key, c);
                        int[] extLabels = [.. prefix.Labels, c];
                        // Example: prefix "1" with PBlank 0.3 and PNonBlank 0.5, and class 1 at
                        // 0.4. Then "1,1" gains 0.3*0.4 = 0.12, while "1" itself gains 0.5*0.4 =
                        // 0.2 below.
                        GetOrAdd(next, extKey, extLabels).PNonBlank += prefix.PBlank * pClass * lm;
                        // Wiederholung ohne Blank fällt auf denselben Präfix zusammen.
                        outNode.PNonBlank += prefix.PNonBlank * pClass;
                    }
                    else
                    {
                        // The language model returns a log-score for appending c to the prefix;
                        // Exp turns it into a multiplier, and 1.0 leaves the probability
                        // unchanged.
                        double lm = languageModel is null ? 1.0 : Math.Exp(languageModel(prefix.Labels, c));
                        string extKey = Extend(key, c);
                        int[] extLabels = [.. prefix.Labels, c];
                        GetOrAdd(next, extKey, extLabels).PNonBlank += prefix.Total * pClass * lm;
                    }
                }
            }

            // Prefixes are not renormalised. After ranking by total, only the top beamWidth keys
            // are kept for the next timestep.
            beam = next
                .OrderByDescending(kv => kv.Value.Total)
                .Take(beamWidth)
                .ToDictionary(kv => kv.Key, kv => kv.Value);
        }

        KeyValuePair<string, Prefix> best = beam.OrderByDescending(kv => kv.Value.Total).First();
        return best.Value.Labels;
    }

    /// <summary>
    /// Two different parents can produce the same extended prefix, so their contributions are added
    /// into one shared node.
    /// </summary>
    private static Prefix GetOrAdd(Dictionary<string, Prefix> map, string key, int[] labels)
    {
        if (!map.TryGetValue(key, out Prefix? node))
        {
            node = new Prefix { Labels = labels };
            map[key] = node;
        }
        return node;
    }

    // Schlüssel des um c verlängerten Präfixes (kommagetrennte Labels).
    private static string Extend(string key, int c) => key.Length == 0 ? c.ToString() : key + "," + c;

    // Softmax in zwei Durchläufen – Maximum (gegen Überlauf), dann normierte Exponentiale.
    private static double[] Softmax(double[] logits)
    {
        // Example: logits [2,1,0] have max 2. The exponentials are 1, 0.368 and 0.135 with sum
        // 1.503, giving probabilities of about 0.665, 0.245 and 0.090.
        double max = double.NegativeInfinity;
        foreach (double v in logits)
        {
            if (v > max)
            {
                max = v;
            }
        }
        double sum = 0;
        var probs = new double[logits.Length];
        for (int i = 0; i < logits.Length; i++)
        {
            double e = Math.Exp(logits[i] - max);
            probs[i] = e;
            sum += e;
        }
        double inv = 1.0 / sum;
        for (int i = 0; i < probs.Length; i++)
        {
            probs[i] *= inv;
        }
        return probs;
    }

    // Ein Präfix trägt die seit Start aufgelaufene Blank- bzw. Nicht-Blank-Wahrscheinlichkeit.
    private sealed class Prefix
    {
        /// <summary>
        /// PBlank is the probability of paths for this prefix that end on a blank; PNonBlank is for
        /// those that end on its last label. The two are kept apart so repeats can be told apart.
        /// </summary>
        public double PBlank;
        public double PNonBlank;
        public double Total => PBlank + PNonBlank;
        public int[] Labels = Array.Empty<int>();
    }
}
