namespace Wellavik.PDFTools.Ocr;

using System.Text;

/// <summary>
/// Zeichen-ngramm-Sprachmodell: lernt aus Texten die Wahrscheinlichkeit jedes
/// Zeichens gegeben seinen (bis zu n-1) Vorgaengern und bewertet damit, wie
/// gelaeufig eine Zeichenfolge ist.
/// </summary>
public sealed class CharNgramModel
{
  /// <summary>
  /// Outer key is the context string, inner key the next character; _contextTotals[ctx] always
  /// equals the sum of the inner counts for ctx.
  /// </summary>
  private readonly int _order;
  private readonly Dictionary<string, Dictionary<char, int>> _counts = new(StringComparer.Ordinal);
  private readonly Dictionary<string, int> _contextTotals = new(StringComparer.Ordinal);

  private CharNgramModel(int order) => _order = order;

  public int Order => _order;

  /// <param name="corpus">Trainingstexte; leere Eintraege werden uebersprungen.</param>
  /// <param name="order">Kontextlaenge plus 1 (3 = zwei Zeichen Vorgaenger).</param>
  public static CharNgramModel Train(IEnumerable<string> corpus, int order = 3)
  {
    ArgumentNullException.ThrowIfNull(corpus);
    ArgumentOutOfRangeException.ThrowIfLessThan(order, 1);
    CharNgramModel model = new(order);
    foreach (string text in corpus)
    {
      if (string.IsNullOrEmpty(text))
      {
        continue;
      }
      for (int i = 0; i < text.Length; i++)
      {
        char next = text[i];
        // Each character is counted under every context length from 0 to order-1, so the empty
        // context "" collects unigram counts for all characters. Near the start of a text, only
        // the contexts that fit are counted.
        for (int back = 0; back < order; back++)
        {
          int start = i - back;
          if (start < 0)
          {
            break;
          }
          // These are the back characters ending just before i; for "abc" at i=2 with order 3 the
          // contexts are "", "b" and "ab".
          string context = text.Substring(start, back); // Kontext direkt vor dem Zeichen
          model.Increment(context, next);
        }
      }
    }
    return model;
  }

  private void Increment(string ctx, char next)
  {
    if (!_counts.TryGetValue(ctx, out Dictionary<char, int>? byNext))
    {
      byNext = new Dictionary<char, int>();
      _counts[ctx] = byNext;
    }
    byNext[next] = byNext.TryGetValue(next, out int c) ? c + 1 : 1;
    _contextTotals[ctx] = _contextTotals.TryGetValue(ctx, out int t) ? t + 1 : 1;
  }

  /// <summary>
  /// Log-Wahrscheinlichkeit des Zeichens <paramref name="next"/> gegeben den
  /// (gekuerzten) Kontext, Laplace-geglaettet, mit Kontext-Backoff bei
  /// unbekannten laengeren Kontexten.
  /// </summary>
  public double LogProbability(string context, char next, int vocabularySize)
  {
    ArgumentNullException.ThrowIfNull(context);
    int maxCtx = Order - 1;
    // Only the last Order-1 characters count; with order 1 this is always the empty context.
    string ctx = context.Length <= maxCtx ? context : context.Substring(context.Length - maxCtx);
    while (true)
    {
      // Laplace smoothing, for example count 2, total 10, vocabularySize 30 gives log(3/40). If
      // the context is unseen, its leading character is dropped and the shorter context is tried.
      if (_contextTotals.TryGetValue(ctx, out int total) && total > 0)
      {
        int count = _counts[ctx].TryGetValue(next, out int c) ? c : 0;
        return Math.Log((count + 1.0) / (total + vocabularySize));
      }
      if (ctx.Length == 0)
      {
        // Reached only if "" was never trained, because every trained character is also counted
        // under "".
        return Math.Log(1.0 / vocabularySize);
      }
      ctx = ctx.Substring(1);
    }
  }

  /// <summary>
  /// Scorer ueber dem Ziel-Alphabet: bewertet das naechste Label anhand der
  /// zuvor ausgegebenen Labels. Labels, die nicht genau ein Zeichen ergeben,
  /// werden im Kontext uebergangen und selbst neutral bewertet.
  /// </summary>
  public Func<IReadOnlyList<int>, int, double> CreateScorer(int[] alphabet, double weight = 1.0)
  {
    ArgumentNullException.ThrowIfNull(alphabet);
    Sequence.SequenceAlphabet alpha = new(alphabet);
    int vocab = alphabet.Length + 1; // +1 fuer unbekannte/Trenn-Zeichen
    int maxCtx = Order - 1;
    return (prefix, next) =>
    {
      char? ch = CharOf(next, alpha);
      if (ch is null)
      {
        return 0.0; // Trenner: neutral
      }
      StringBuilder ctx = new();
      // At most the last maxCtx labels are looked at, and separators among them are dropped, so
      // the context can end up shorter instead of reaching further back.
      int from = Math.Min(maxCtx, prefix.Count);
      for (int i = prefix.Count - from; i < prefix.Count; i++)
      {
        char? c = CharOf(prefix[i], alpha);
        if (c is not null)
        {
          ctx.Append(c.Value);
        }
      }
      return LogProbability(ctx.ToString(), ch.Value, vocab) * weight;
    };
  }

  private static char? CharOf(int label, Sequence.SequenceAlphabet alpha)
  {
    string s = alpha.FromLabels([label]);
    // A label that decodes to no characters or to several characters gives null.
    return s.Length == 1 ? s[0] : null;
  }
}
