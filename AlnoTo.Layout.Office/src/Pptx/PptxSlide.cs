using System;
using System.Collections.Generic;

namespace AlnoTo.Layout.Office.Pptx;

/// <summary>
/// Нативный слайд: фигуры, заметки, переход, timing, комментарии, скрытие,
/// фон (<see cref="BackgroundFillHex"/>) и индекс layout-а.
/// Отсутствующий список комментариев нормализуется в пустую последовательность.
/// </summary>
public sealed record PptxSlide(
    IReadOnlyList<PptxShape> Shapes,
    string? Notes = null,
    string? TransitionXml = null,
    string? TimingXml = null,
    IReadOnlyList<PptxComment>? Comments = null,
    bool Hidden = false,
    string? BackgroundFillHex = null,
    int LayoutIndex = 0)
{
    /// <summary>
    /// Redeclaring the property keeps Comments positional in the constructor and Deconstruct, while
    /// the initializer turns null into an empty list for readers.
    /// </summary>
    public IReadOnlyList<PptxComment> Comments { get; init; } = Comments ?? Array.Empty<PptxComment>();
}
