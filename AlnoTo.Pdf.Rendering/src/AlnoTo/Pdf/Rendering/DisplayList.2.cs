/*
 * Pairs a page index with its display operations and four media-box coordinates.
 */
namespace AlnoTo.Pdf.Rendering;

public sealed record DisplayList(int PageIndex, IReadOnlyList<DisplayOp> Operations, double MediaX0, double MediaY0, double MediaX1, double MediaY1);
