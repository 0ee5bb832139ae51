using System.Collections.Generic;

namespace AlnoTo.Pdf.Content;

/// <summary>
/// Ein elementarer PDF-Pfad als Liste von Subpaths in Geraete-Koordinaten.
/// </summary>
/// <param name="Subpaths">Subpaths in Reihenfolge, jeweils als Folge von Punkten.</param>
/// <param name="Paint">Paint-Zustand am Pfad.</param>
/// <param name="LineWidth">Stroke-Linienbreite in Geraete-Koordinaten.</param>
/// <param name="ZIndex">Zeichenreihenfolge des Pfads.</param>
/// <param name="OperationIndex">Operatorindex im Stream.</param>
/// <param name="XObjectPath">Pfad des XObjects, aus dem der Pfad stammt, oder <c>null</c>.</param>
/// <param name="FillGray">Grauwert der Fuellung.</param>
public sealed record VectorPath(
	IReadOnlyList<IReadOnlyList<(double X, double Y)>> Subpaths,
	PathPaint Paint,
	double LineWidth,
	int ZIndex,
	int OperationIndex,
	string XObjectPath = null,
	double? FillGray = 0d);
