using System.Collections.Generic;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Content;

/// <summary>
/// What a supplier resolves a `/Form` XObject placement to for interpretation: the
/// Form's decoded + tokenized content operations, the glyph-width source for the
/// Form's `/Resources` (bound only while interpreting those operations), the Form's
/// `/Matrix` (identity when absent, already parsed as numbers — never rejected
/// before the walker's guards), and a stable identity path for provenance/dedup —
/// exactly the seam F2.3b's <c>ResolveTextResources(… formPath)</c> contract calls
/// for. <see cref="Widths"/> may be null (no `/Resources`, or only a
/// `/ColorSpace` — arrived, still pending its F3.2 consumer); the glyph walk treats
/// null as "all widths unknown".
/// </summary>
/// <param name="Operations">The Form's decoded content-stream operations.</param>
/// <param name="Widths">The Form `/Resources` glyph-width source, or null.</param>
/// <param name="Matrix">The Form `/Matrix`, identity when absent.</param>
/// <param name="Path">Stable provenance/dedup path for the Form.</param>
/// <param name="BBox">The Form `/BBox` as four finite numbers (x0,y0,x1,y1), or null
/// if absent/invalid. The glyph walk ignores it (glyph clipping is F3.3); paint-side
/// consumers use it to clip; null means "bound unknown → inherit the parent box".</param>
public sealed record FormXObjectContent(
    IReadOnlyList<ContentOperation> Operations,
    IGlyphWidthSource? Widths,
    TextMatrix Matrix,
    string Path,
    double[]? BBox = null);
