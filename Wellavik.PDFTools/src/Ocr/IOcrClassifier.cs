using System.Collections.Generic;
using AlnoTo.Fonts;

namespace Wellavik.PDFTools.Ocr;

/// <summary>Klassifiziert ein Glyphenraster zu einem Zeichen.</summary>
public interface IOcrClassifier
{
    /// <summary>Das naechstgelegene Zeichen samt Abstand.</summary>
    OcrMatch Classify(GlyphBitmap bitmap);
}

/// <summary>Klassifikation, eingeschraenkt auf eine erlaubte Teilmenge von Klassen.</summary>
internal interface IRestrictableClassifier
{
    /// <summary>
    /// Used when only some classes may match. The query metric is optional here, and the weight
    /// presumably scales how much it counts.
    /// </summary>
    OcrMatch ClassifyRestricted(GlyphBitmap bitmap, OcrVerticalMetric? query, double weight, IReadOnlySet<int> allowed);
}

/// <summary>Klassifikation unter Einbezug des vertikalen Masses des Glyphen.</summary>
internal interface ISizeAwareClassifier
{
    /// <summary>
    /// Unlike the restricted variant, this one requires a vertical metric and does not limit the
    /// candidates.
    /// </summary>
    OcrMatch ClassifyWithSize(GlyphBitmap bitmap, OcrVerticalMetric query, double weight);
}
