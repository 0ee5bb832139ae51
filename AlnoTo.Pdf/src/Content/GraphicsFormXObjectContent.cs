using System.Collections.Generic;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Content;

/// <summary>
/// What a graphics-side supplier resolves a `/Form` placement to: decoded+tokenized
/// content operations, its <c>/Matrix</c>, a stable provenance/dedup path, and the
/// Form <c>/BBox</c>. And NO <see cref="IGlyphWidthSource"/> — only
/// <see cref="FormXObjectContent"/> carries that. This provenance seam lets paint
/// consumers clip a descended Form's content to its box rather than inherit it.
/// </summary>
public sealed record GraphicsFormXObjectContent(
    IReadOnlyList<ContentOperation> Operations,
    TextMatrix Matrix,
    string Path,
    double[]? BBox = null);
