using AlnoTo.Pdf.Pages;
using Wellavik.PDFTools.Editing;

namespace Wellavik.PDFTools.Extraction;

/// <summary>
/// Eine Link-Annotation einer Seite: Seite (0-basiert), Rechteck in PDF-Punkten und entweder eine
/// URL oder eine Zielseite (0-basiert).
/// </summary>
public sealed record ExtractedLink(int PageIndex, PdfRectangle Rect, string? Url, int? DestinationPageIndex);

/// <summary>Liest die Link-Annotationen eines PDF ueber die Link-Sicht der Bearbeitung.</summary>
public static class LinkExtractor
{
    /// <summary>Alle Links in Seitenreihenfolge; ein unlesbares PDF gibt keine.</summary>
    public static IReadOnlyList<ExtractedLink> Extract(ReadOnlyMemory<byte> pdf)
    {
        var session = new OutlineLinkEditSession(pdf, PdfEditor.TryOpen(pdf), []);
        return session.Links
            .Select(link => new ExtractedLink(link.PageIndex, link.Rect, link.Uri, link.TargetPageIndex))
            .ToList();
    }
}
