using AlnoTo.Layout.Office.Pptx;
using System.Linq;

namespace AlnoTo.Layout.Office.Pptx;

/// <summary>
/// PPTX-Praesentation als reiner Datencontainer.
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
    /// <summary>
    /// Layouts des Pakets; ohne Layouts werden die gemeinsamen Platzhalter
    /// zu einem einzelnen Layout zusammengefasst.
    /// </summary>
    public IReadOnlyList<PptxLayout> Layouts { get; init; } =
        Layouts is { Count: > 0 } ? Layouts :
        (LayoutPlaceholders is { Count: > 0 }
            ? new[] { new PptxLayout(Name: "", Placeholders: LayoutPlaceholders) }
            : Array.Empty<PptxLayout>());

    /// <summary>
    /// Gemeinsame Layout-Platzhalter des Pakets; bei vorhandenen Layouts
    /// je Typ und Index der erste Platzhalter aus allen Layouts.
    /// </summary>
    public IReadOnlyList<PptxPlaceholder> LayoutPlaceholders { get; init; } =
        Layouts is { Count: > 0 }
            ? [.. Layouts.SelectMany(layout => layout.Placeholders)
                .GroupBy(placeholder => (placeholder.Type, placeholder.Idx))
                .Select(group => group.First())]
            : (LayoutPlaceholders ?? Array.Empty<PptxPlaceholder>());

    /// <summary>
    /// Like Layouts and LayoutPlaceholders, this initializer reads the constructor parameter, so a
    /// null from the constructor becomes an empty list. The values are set once at construction. A
    /// with-expression copies them and does not recompute the derived Layouts or LayoutPlaceholders
    /// from each other.
    /// </summary>
    public IReadOnlyList<PptxSection> Sections { get; init; } =
        Sections ?? Array.Empty<PptxSection>();

    /// <summary>Leere Default-Praesentation.</summary>
    public static PptxPresentation Empty { get; } = new(
        Array.Empty<PptxSlide>(), 960, 540, null, null, null, null);
}
