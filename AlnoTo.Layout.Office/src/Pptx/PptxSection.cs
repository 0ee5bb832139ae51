using System.Collections.Generic;

namespace AlnoTo.Layout.Office.Pptx;

/// <summary>
/// Секция презентации: имя и индексы входящих в неё слайдов.
/// </summary>
public sealed record PptxSection(string Name, IReadOnlyList<int> SlideIndices);
