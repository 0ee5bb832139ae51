using AlnoTo.Layout.Pdf;

namespace Wellavik.PDFTools.Rtf;

/// <summary>Das Ergebnis von <see cref="RtfToPdf.Convert"/>: das PDF und der Lesebericht.</summary>
public sealed record RtfToPdfResult(byte[] Pdf, RtfReadReport Report);

/// <summary>RTF → PDF: liest das RTF als Fliessdokument (<see cref="RtfReader"/>) und setzt es.</summary>
public static class RtfToPdf
{
    public static RtfToPdfResult Convert(byte[] rtf)
    {
        RtfReadResult read = RtfReader.Read(rtf);
        return new RtfToPdfResult(FlowDocumentPdf.Build(read.Document), read.Report);
    }
}
