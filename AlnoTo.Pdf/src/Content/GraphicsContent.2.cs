namespace AlnoTo.Pdf.Content;

/// <summary>
/// All non-text visual content extracted from a PDF page by
/// <c>PdfDocument.GetGraphicsContent()</c>.
/// </summary>
/// <param name="XObjects">Image XObject placements (<c>Do</c> with Subtype <c>/Image</c>).</param>
/// <param name="InlineImages">Inline image placements (<c>BI … ID … EI</c>).</param>
/// <param name="Paths">Filled and stroked vector paths (rectangles, lines, curves).</param>
public sealed record GraphicsContent(
    IReadOnlyList<XObjectPlacement>   XObjects,
    IReadOnlyList<InlineImagePlacement> InlineImages,
    IReadOnlyList<VectorPath>           Paths);
