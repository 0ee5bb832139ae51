namespace AlnoTo.Pdf.Extraction;

/// <summary>Ein herausgeschriebenes Bild: Seite, Objektnummer, Dateiname, Format ("jpeg" oder "png"), Groesse und Bytes.</summary>
public sealed record ExportedImage(int PageIndex, int ObjectNumber, string FileName, string Format, int Width, int Height, byte[] Bytes);

/// <summary>Ein Bild, das nicht herauskam, mit Code und Meldung.</summary>
public sealed record ImageExportIssue(int PageIndex, int ObjectNumber, string Code, string Message);

/// <summary>Ergebnis von <see cref="ImageExporter.Export"/>.</summary>
public sealed record ImageExportResult(IReadOnlyList<ExportedImage> Images, IReadOnlyList<ImageExportIssue> Issues);
