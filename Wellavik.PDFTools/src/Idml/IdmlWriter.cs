using AlnoTo.Layout;
using AlnoTo.Layout.Pdf;
using Wellavik.PDFTools.PdfImport;

namespace Wellavik.PDFTools.Idml;

/// <summary>
/// Schreibt ein <see cref="FlowDocument"/> nach IDML: Das Dokument wird ueber den PDF-Leser
/// zu einem <see cref="LayoutDocument"/> gelesen, dessen Ueberschriftsmarkierungen werden
/// an die Textrahmen gebunden und der Kdoc-Schreiber erzeugt daraus das IDML-Paket.
/// </summary>
public static class IdmlWriter
{
    /// <summary>Schreibt das Dokument in IDML-Bytes.</summary>
    public static byte[] Write(FlowDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        var pdf = FlowDocumentPdf.Build(document, out _);
        var layout = PdfToLayoutDocument.Convert(pdf);
        // Outline title and level must be on the frames before KdocToIdml.Write reads the layout.
        TrageUeberschriftenNach(document, layout);
        return KdocToIdml.Write(layout).Idml;
    }

    /// <summary>
    /// Bindet die Ueberschriften des Flusses an die Textrahmen der Seiten. Trifft
    /// eine Ueberschrift genau auf einen Rahmen, bekommt der Rahmen Gliederung
    /// und Stufe. Mehrdeutige Texte werden nicht uebertragen, damit keine falsche
    /// Seitenzuordnung entsteht.
    /// </summary>
    private static void TrageUeberschriftenNach(FlowDocument document, LayoutDocument layout)
    {
        var ueberschriften = new Dictionary<string, int>(StringComparer.Ordinal);
        var mehrdeutig = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in document.ExportContent().OfType<FlowHeadingItem>())
        {
            var text = item.Text.Trim();
            if (text.Length == 0)
            {
                continue;
            }
            // A repeated heading text keeps its first level here but is marked ambiguous, so it is
            // never applied.
            if (!ueberschriften.TryAdd(text, item.Level))
            {
                mehrdeutig.Add(text);
            }
        }

        if (ueberschriften.Count == 0)
        {
            return;
        }

        // Frames are keyed by trimmed text with ordinal comparison, so matching is case-sensitive
        // and ignores only surrounding whitespace.
        var rahmenInhalte = layout.Pages
            .SelectMany(static p => p.Objects)
            .OfType<TextFrame>()
            .GroupBy(static t => t.Text.Trim(), StringComparer.Ordinal)
            .ToDictionary(static g => g.Key, static g => g.ToList(), StringComparer.Ordinal);

        foreach (var (text, stufe) in ueberschriften)
        {
            // Skip texts that occur twice as headings, or that match no frame or several frames.
            if (mehrdeutig.Contains(text)
                || !rahmenInhalte.TryGetValue(text, out var rahmen)
                || rahmen.Count != 1)
            {
                continue;
            }
            rahmen[0].OutlineTitle = text;
            rahmen[0].OutlineLevel = stufe;
        }
    }
}
