namespace AlnoTo.Layout.Office.Odf;

/// <summary>Diagnostics for the ODF exporter.</summary>
public sealed record PdfToOdfReport(int PageCount, IReadOnlyList<string> Skipped);
