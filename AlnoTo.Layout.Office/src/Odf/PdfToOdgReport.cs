namespace AlnoTo.Layout.Office.Odf;

/// <summary>Diagnostics for the .odg exporter.</summary>
public sealed record PdfToOdgReport(int PageCount, IReadOnlyList<string> Skipped);
