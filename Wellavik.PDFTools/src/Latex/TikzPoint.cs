namespace Wellavik.PDFTools.Latex;

/// <summary>Ein Punkt einer TikZ-Zeichnung.</summary>
public readonly record struct TikzPoint(double X, double Y);
