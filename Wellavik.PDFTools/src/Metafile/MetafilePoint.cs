namespace Wellavik.PDFTools.Metafile;

/// <summary>Ein Punkt einer Metadatei in ihren logischen Einheiten.</summary>
public readonly record struct MetafilePoint(double X, double Y);
