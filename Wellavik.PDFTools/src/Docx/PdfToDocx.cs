namespace Wellavik.PDFTools.Docx;

using AlnoTo.Layout;
using AlnoTo.Layout.Office.Docx;
using AlnoTo.Layout.Pdf;
using AlnoTo.Fonts;
using Wellavik.PDFTools.Editing;
using Wellavik.PDFTools.PdfImport;

/// <summary>
/// PDF → DOCX. Der Import (TaggedPdfImport/PdfToFlowDocument) liefert ein reines <see cref="FlowDocument"/>, das der DOCX-Writer schreibt.
/// </summary>
public static class PdfToDocx
{
    /// <summary>PDF → DOCX (mit Hinweisen). Getaggt zuerst (hohe Treue), sonst heuristisch.</summary>
    public static PdfToDocxResult Convert(ReadOnlyMemory<byte> pdf)
    {
        var notes = new List<string>();
        int pages;
        FlowDocument flow;
        // The tagged structure tree is tried first. The heuristic import runs only when that
        // fails, and its findings become the notes. The page count comes from whichever path
        // produced the document.
        if (TaggedPdfImport.TryBuildFlowDocument(pdf, out var tagged, out pages))
        {
            flow = tagged;
            notes.Add("TAGGED_MODE: getaggter Struktur-Baum genutzt (hohe Treue).");
        }
        else
        {
            flow = PdfToFlowDocument.Convert(pdf, out var findings, out pages);
            notes.AddRange(findings);
        }

        // Writer notes are appended after the import notes, so the report follows pipeline order.
        var docx = DocxWriter.Write(flow, out var docxNotes);
        notes.AddRange(docxNotes);
        return new PdfToDocxResult(docx, pages, notes);
    }
}
