using System;

namespace Wellavik.PDFTools.Idml;

/// <summary>PDF → IDML — importiert ein PDF (Textflusslayout) zurück nach Adobe InDesign, als
/// <c>.idml</c>-Paket (ZIP mit Spread/Story/Designmap-XML; siehe <see cref="IdmlWriter"/>).
/// Das PDF wird dazu zuerst in ein Flussdokument überführt.</summary>
public static class PdfToIdml
{
    public static byte[] Convert(ReadOnlyMemory<byte> pdf)
    {
        // Both out results of the PDF import are discarded; only the flow document reaches the
        // writer.
        var flow = PdfImport.PdfToFlowDocument.Convert(pdf, out _, out _);
        return IdmlWriter.Write(flow);
    }
}
