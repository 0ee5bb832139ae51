namespace AlnoTo.Layout;

/// <summary>
/// Abschnitt einer Präsentation — Gruppierung von Folien nach p:sectionLst (PowerPoint-Abschnittsleiste).
/// Die Folien liegen weiterhin flach in ihrer Reihenfolge — die Abschnitte gruppieren nur.
/// </summary>
public sealed record PptxSectionInfo(string Name, IReadOnlyList<int> SlideIndices);
