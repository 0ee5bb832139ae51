using AlnoTo.Layout;
using AlnoTo.Layout.Pdf;

namespace Wellavik.PDFTools.Idml;

/// <summary>
/// Rendert IDML-Dokumente nach PDF ueber den vorhandenen IDML-Leser, den
/// Kdoc-Zwischenschritt und den LayoutDocument-Renderer. Die Befunde der
/// Kdoc-Konvertierung werden in den zurueckgelieferten Lesebericht uebernommen.
/// </summary>
public static class IdmlToPdf
{
    /// <summary>Liest ein IDML-Paket und rendert es in eine PDF-Bytefolge.</summary>
    /// <param name="idml">Die IDML-Bytes.</param>
    public static IdmlToPdfResult Convert(ReadOnlyMemory<byte> idml)
    {
        var kdocResult = IdmlToKdoc.ConvertWithReport(idml);
        var readReport = new IdmlReadReport();
        foreach (var finding in kdocResult.Report.Findings)
        {
            // Only Warning keeps its severity; every other Kdoc severity is carried over as
            // Information.
            readReport.Add(
                finding.Severity == IdmlKdocFindingSeverity.Warning
                    ? IdmlFindingSeverity.Warning
                    : IdmlFindingSeverity.Info,
                finding.Code,
                finding.Message);
        }

        var layout = kdocResult.Kdoc.Layout;
        // A layout without pages still renders as a single blank A4 page instead of a PDF with no
        // pages.
        if (layout.Pages.Count == 0)
        {
            layout.AddPage(PageSize.A4);
        }

        var pdf = LayoutDocumentPdf.Render(layout);
        return new IdmlToPdfResult(pdf, readReport);
    }
}
