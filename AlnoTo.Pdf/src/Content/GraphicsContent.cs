using System.Collections.Generic;

namespace AlnoTo.Pdf.Content;

/// <summary>
/// Grafischer Inhalt einer Komponente
/// (XObjects · InlineImages · Paths).
/// </summary>
public sealed record GraphicsContent(
	IReadOnlyList<XObjectPlacement> XObjects,
	IReadOnlyList<InlineImagePlacement> InlineImages,
	IReadOnlyList<VectorPath> Paths);
