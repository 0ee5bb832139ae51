namespace Wellavik.PDFTools.Html;

/// <summary>Das Ergebnis von <see cref="HtmlWriter"/>: das HTML als UTF-8 (ohne BOM) und der Bericht.</summary>
public sealed record HtmlWriteResult(byte[] Bytes, HtmlWriteReport Report);

/// <summary>Was beim Schreiben nicht nach HTML ging, eine Meldung je Verlust.</summary>
public sealed record HtmlWriteReport(IReadOnlyList<string> Warnings);

/// <summary>Einstellungen von <see cref="HtmlWriter"/>: die Sprache fuer das lang-Attribut des html-Elements (null = keins).</summary>
public sealed record HtmlWriteOptions(string? Language);
