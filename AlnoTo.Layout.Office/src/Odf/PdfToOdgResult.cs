namespace AlnoTo.Layout.Office.Odf;

/// <summary>A produced .odg drawing with its conversion report.</summary>
public sealed record PdfToOdgResult(byte[] Odg, PdfToOdgReport Report);
