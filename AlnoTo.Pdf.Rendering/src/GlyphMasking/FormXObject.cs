/*
 * Groups a form's content operations, optional width source, text matrix, optional name and
 * bounding box.
 */
using System.Collections.Generic;
using AlnoTo.Pdf.Content;

namespace GlyphMasking;

readonly record struct FormXObject
(
    IReadOnlyList<ContentOperation> Operations,
    IGlyphWidthSource? WidthSource,
    TextMatrix TextMatrix,
    string? Name,
    double[] BoundingBox
);
