namespace Wellavik.PDFTools.Markdown;

/// <summary>Das Ergebnis von <see cref="MarkdownWriter.Write(AlnoTo.Layout.FlowDocument, MarkdownWriteOptions?)"/>: der Markdown-Text als UTF-8 und der Bericht.</summary>
public sealed record MarkdownWriteResult(byte[] Bytes, MarkdownWriteReport Report);

/// <summary>Was beim Schreiben nicht nach Markdown ging, eine Meldung je Verlust.</summary>
public sealed record MarkdownWriteReport(IReadOnlyList<string> Notes);
