/*
 * Answers each glyph query from a learned model first and falls back to a network classifier when
 * the learned answer is missing or too far off. All three entry points wrap their learned call and
 * their network call as delegates and hand them to Choose, which decides which one runs; the
 * network delegate is invoked only when a network is present.
 */
namespace Wellavik.PDFTools.Ocr;

using AlnoTo.Fonts;

/// <summary>
/// Kombiniert das gelernte Modell mit einem Netz: nahe Treffer des gelernten
/// Modells (Distanz bis zur Schwelle) gewinnen, alles andere entscheidet das
/// Netz. Ist das gelernte Modell noch leer, geht die Anfrage direkt an das
/// Netz.
/// </summary>
public sealed class OcrCombinedClassifier : IOcrClassifier, ISizeAwareClassifier, IRestrictableClassifier
{
  private readonly OcrModel _learned;
  private readonly IOcrClassifier? _network;
  private readonly double _threshold;

  public const double NearThreshold = 2.0;

  public OcrCombinedClassifier(OcrModel learned, IOcrClassifier network, double threshold = NearThreshold)
  {
    _learned = learned;
    _network = network;
    _threshold = threshold;
  }

  /// <summary>
  /// The allowed set reaches the network only if it supports restriction; otherwise the call falls
  /// back to size-aware classification when a query metric exists, and to plain classification
  /// otherwise, and both drop the restriction.
  /// </summary>
  OcrMatch IRestrictableClassifier.ClassifyRestricted(GlyphBitmap bitmap, OcrVerticalMetric? query, double weight, IReadOnlySet<int>? allowed)
      => Choose(() => _learned.ClassifyWithSize(bitmap, query, weight, allowed),
              () => (_network is IRestrictableClassifier restrictable)
                  ? restrictable.ClassifyRestricted(bitmap, query, weight, allowed)
                  : (query is { } v2 && _network is ISizeAwareClassifier sized)
                      ? sized.ClassifyWithSize(bitmap, v2, weight)
                      : _network!.Classify(bitmap));

  public OcrMatch Classify(GlyphBitmap bitmap) => Choose(() => _learned.Classify(bitmap), () => _network!.Classify(bitmap));

  OcrMatch ISizeAwareClassifier.ClassifyWithSize(GlyphBitmap bitmap, OcrVerticalMetric query, double weight)
      => Choose(() => _learned.ClassifyWithSize(bitmap, query, weight, null),
              () => (_network is ISizeAwareClassifier sized) ? sized.ClassifyWithSize(bitmap, query, weight) : _network!.Classify(bitmap));

  private OcrMatch Choose(Func<OcrMatch> fromLearned, Func<OcrMatch> fromNetwork)
  {
    // An empty learned model is never queried. A learned match is kept when there is no network or
    // its distance is at most the threshold; with the default 2.0, a distance of 1.5 wins and 2.5
    // goes to the network.
    if (_learned.Count > 0)
    {
      OcrMatch learned = fromLearned();
      if (_network is null || (learned.HasMatch && learned.Distance <= _threshold))
      {
        return learned;
      }
    }
    // With no usable answer and no network, label -1 at infinite distance signals that there is no
    // match.
    return _network is not null ? fromNetwork() : new OcrMatch(-1, double.PositiveInfinity, 0);
  }
}
