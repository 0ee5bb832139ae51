namespace Wellavik.PDFTools.TextExport;

/// <summary>
/// Ergebnis des Textexports.
/// </summary>
public sealed record PlainTextExportResult(byte[] Bytes, string Text, PlainTextExportReport Report);
