namespace AlnoTo.Layout.Office.Odf;

/// <summary>A produced OpenDocument file with its conversion report.</summary>
public sealed record PdfToOdfResult(byte[] Odf, PdfToOdfReport Report);
