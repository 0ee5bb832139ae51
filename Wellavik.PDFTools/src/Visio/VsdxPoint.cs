namespace Wellavik.PDFTools.Visio;

/// <summary>Ein Punkt des Visio-Objektmodells.</summary>
public readonly record struct VsdxPoint(double X, double Y);

/// <summary>Ein Punkt des Zeichenmodells.</summary>
public readonly record struct VsdxDrawPoint(double X, double Y);
