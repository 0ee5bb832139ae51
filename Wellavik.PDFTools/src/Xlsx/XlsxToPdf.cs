using AlnoTo.Layout.Office.Xlsx;
using AlnoTo.Layout.Pdf;

namespace Wellavik.PDFTools.Xlsx;

/// <summary>XLSX → PDF: liest die Arbeitsmappe, legt ihre Blätter als Fließtext aus (<see cref="XlsxFlow"/>) und setzt diesen.</summary>
public static class XlsxToPdf
{
    public static byte[] Convert(byte[] xlsx)
    {
        ArgumentNullException.ThrowIfNull(xlsx);
        return FlowDocumentPdf.Build(XlsxFlow.BuildFlow(XlsxReader.Read(xlsx)));
    }
}
