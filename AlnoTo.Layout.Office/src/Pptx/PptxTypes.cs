using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout.Office.Pptx;

/// <summary>
/// Full object model for PPTX from KDoc (slides, layout placeholders).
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
    /// A null parameter becomes an empty list, so readers never need a null check.
    /// </summary>
    public IReadOnlyList<PptxComment> Comments { get; init; } = Comments ?? Array.Empty<PptxComment>();
}

/// <summary>
/// Named section in a presentation (groups slides by index).
/// </summary>
public sealed record PptxSection(
    string Name,
    IReadOnlyList<int> SlideIndices);

/// <summary>
/// The Layouts and LayoutPlaceholders initializers read the constructor parameters, not each other,
/// so their order does not matter. They run only at construction. A with-expression that replaces
/// one of them leaves the other as it was.
/// </summary>
public sealed record PptxPresentation(
    IReadOnlyList<PptxSlide> Slides,
    double SlideWidthPt,
    double SlideHeightPt,
    PptxTheme? Theme = null,
    IReadOnlyList<PptxPlaceholder>? LayoutPlaceholders = null,
    IReadOnlyList<PptxSection>? Sections = null,
    IReadOnlyList<PptxLayout>? Layouts = null)
{
    public PptxTheme? Theme { get; init; } = Theme;
    /// <summary>
    /// Layouts of the presentation. When no layouts are supplied but
    /// <see cref="LayoutPlaceholders"/> are, the placeholders are surfaced
    /// as a single layout under the name <c>Layout 1</c>.
    /// </summary>
    public IReadOnlyList<PptxLayout> Layouts { get; init; } = Layouts is { Count: > 0 }
        ? Layouts
        : (LayoutPlaceholders is { Count: > 0 }
            ? new[] { new PptxLayout("Layout 1", LayoutPlaceholders, "blank") }
            : Array.Empty<PptxLayout>());
    /// <summary>
    /// Union of placeholders across all supplied layouts, deduplicated by
    /// (type, idx) in input order; without layouts, the supplied placeholders.
    /// </summary>
    public IReadOnlyList<PptxPlaceholder> LayoutPlaceholders { get; init; } = Layouts is { Count: > 0 }
        ? Layouts.SelectMany(l => l.Placeholders)
                 .GroupBy(p => (p.Type, p.Idx))
                 .Select(g => g.First())
                 .ToList()
        : (LayoutPlaceholders ?? Array.Empty<PptxPlaceholder>());
    /// <summary>
    /// Null becomes empty, so a presentation without sections enumerates nothing.
    /// </summary>
    public IReadOnlyList<PptxSection> Sections { get; init; } = Sections ?? Array.Empty<PptxSection>();

    /// <summary>Shared empty presentation (960 x 540 pt).</summary>
    public static PptxPresentation Empty { get; } = new([], 960, 540);
}
