using System.Collections.Generic;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Content;

/// <summary>
/// Ein eingebettetes Raster-Bild: die Referenz, auf die sich die Inhaltsoperation bezieht
/// (<c>Image</c>), sowie die Objekte, aus denen es besteht (ggf. inklusive eines SMask-Streams).
/// </summary>
/// <param name="Objects">
/// Die zu schreibenden Objekte einschließlich des referenzierten Bildobjekts selbst.
/// </param>
public readonly record struct EmbeddedImage(
	PdfReference ImageReference,
	IReadOnlyList<(PdfObjectId Id, PdfObject Obj)> Objects,
	int NextObjectNumber);
