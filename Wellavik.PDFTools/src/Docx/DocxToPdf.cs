namespace Wellavik.PDFTools.Docx;

using AlnoTo.Fonts;
using AlnoTo.Layout;
using AlnoTo.Layout.Office.Docx;
using AlnoTo.Layout.Pdf;
using Wellavik.PDFTools.Editing;

/// <summary>
/// DOCX → PDF: liest das DOCX als Fliessdokument, rendert es (mit Fussnoten, falls vorhanden) und stempelt Kopf-/Fusszeilen.
/// </summary>
public static class DocxToPdf
{
    /// <summary>Wandelt DOCX in PDF. Ein Renderfehler landet als Befund im Bericht; das Ergebnis ist dann ein leeres A4-Dokument.</summary>
    public static DocxConvertResult Convert(
        ReadOnlyMemory<byte> docx,
        IFontProvider? fontProvider = null,
        ReadOnlyMemory<byte>? mathFont = null,
        DocxTrackChangesMode trackChangesMode = default)
    {
        var read = DocxReader.Read(docx, fontProvider, mathFont, trackChangesMode);
        byte[] pdf;
        try
        {
            // The footnote layout is used only when the reader found footnotes. Its extra output
            // is discarded.
            pdf = read.HasFootnotes
                ? FlowDocumentPdf.BuildWithFootnotes(read.Document, out _)
                : FlowDocumentPdf.Build(read.Document);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or ArgumentException or InvalidOperationException)
        {
            // Only these four exception types are caught here; any other exception propagates. The
            // finding goes into the reader's report, and an empty A4 document replaces the output.
            read.Report.Add(DocxFindingSeverity.Warning, "DOCX_RENDER_FAILED",
                "Das Fliessdokument konnte nicht vollstaendig gerendert werden: " + ex.Message);
            pdf = FlowDocumentPdf.Build(new FlowDocument(PageSize.A4, null));
        }

        // Stamping runs only when a header or footer text exists. It runs on the fallback PDF as
        // well.
        if (read.HeaderText is not null || read.FooterText is not null)
        {
            // Only the header and footer texts vary; all other arguments are fixed values.
            var options = new HeaderFooterOptions(
                null, read.HeaderText, null,
                null, read.FooterText, null,
                9, 28, default(StandardFont), null, 1, 0, null, null, null, null, null);
            pdf = HeaderFooterStamper.Stamp(pdf, options);
        }

        return new DocxConvertResult(pdf, read.Report);
    }
}
