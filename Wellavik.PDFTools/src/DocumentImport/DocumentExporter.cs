/*
 * Turns a layout document into the bytes of the format named by a file extension, choosing a
 * writer by the lowercased extension. Writers that report what they dropped hand back a list of
 * messages; PDF, VSDX and KDOC leave that list empty. After writing, the list goes to
 * FundgrubeExportAndockung.Melde unless the options turn reporting off.
 */
using AlnoTo.Layout;
using AlnoTo.Layout.Office.Xlsx;
using AlnoTo.Layout.Pdf;
using Wellavik.PDFTools.Epub;
using Wellavik.PDFTools.Fb2;
using Wellavik.PDFTools.Html;
using Wellavik.PDFTools.Idml;
using Wellavik.PDFTools.Markdown;
using Wellavik.PDFTools.MusicXml;
using Wellavik.PDFTools.Rtf;
using Wellavik.PDFTools.Visio;

namespace Wellavik.PDFTools.DocumentImport;

/// <summary>Einstellungen des Exports.</summary>
public sealed class DocumentExportOptions
{
    /// <summary>Was ein Schreiber weglässt, geht samt dem Modell an die Fundgrube (Voreinstellung).</summary>
    public bool MeldeWeggelassenes { get; init; } = true;
}

/// <summary>
/// Der Export-Knoten: ein Layout-Dokument in das Format, das Endung oder Dateiname nennen. Was ein Schreiber
/// dabei weglässt, meldet er an die Fundgrube (<see cref="FundgrubeExportAndockung"/>).
/// </summary>
public static class DocumentExporter
{
    /// <summary>
    /// Throws NotSupportedException for an unknown extension and for MusicXML without a score, in
    /// both cases before anything is reported.
    /// </summary>
    public static byte[] Export(LayoutDocument document, string extensionOrFileName, DocumentExportOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentException.ThrowIfNullOrEmpty(extensionOrFileName);
        options ??= new DocumentExportOptions();
        // Takes everything from the last dot on, or the whole argument with a dot prefixed:
        // "Bericht.PDF" gives ".pdf", "pdf" gives ".pdf", and "a.tar.gz" gives ".gz".
        int punkt = extensionOrFileName.LastIndexOf('.');
        string endung = (punkt >= 0 ? extensionOrFileName[punkt..] : "." + extensionOrFileName).ToLowerInvariant();

        IReadOnlyList<string> weggelassen = [];
        byte[] bytes;
        switch (endung)
        {
            case ".pdf":
                bytes = LayoutDocumentPdf.Render(document);
                break;
            case ".html" or ".htm":
                HtmlWriteResult html = HtmlWriter.Write(document);
                (bytes, weggelassen) = (html.Bytes, html.Report.Warnings);
                break;
            case ".md" or ".markdown":
                MarkdownWriteResult md = MarkdownWriter.Write(document);
                (bytes, weggelassen) = (md.Bytes, md.Report.Notes);
                break;
            case ".epub":
                // EPUB needs metadata: the document title, or "Dokument" when there is none, and
                // the language "de".
                bytes = EpubWriter.Write(document, new EpubMetadata(document.Title ?? "Dokument", "de"), out weggelassen);
                break;
            case ".fb2":
                bytes = Fb2Writer.Write(document, out weggelassen);
                break;
            case ".rtf":
                bytes = RtfWriter.Write(document, out weggelassen);
                break;
            case ".svg":
                bytes = LayoutSvgWriter.Write(document, 0, out weggelassen);
                break;
            case ".vsdx":
                bytes = KdocToVsdx.ConvertLayout(document);
                break;
            case ".idml":
                // IDML and XLSX findings are reduced to their messages.
                KdocToIdmlResult idml = KdocToIdml.Write(document);
                (bytes, weggelassen) = (idml.Idml, idml.Report.Findings.Select(f => f.Message).ToList());
                break;
            case ".xlsx":
                KdocToXlsxResult xlsx = KdocToXlsx.Convert(document);
                (bytes, weggelassen) = (xlsx.Xlsx, xlsx.Report.Findings.Select(f => f.Message).ToList());
                break;
            case ".musicxml":
                KdocToMusicXmlResult musik = KdocToMusicXml.Convert(document)
                    ?? throw new NotSupportedException("MusicXML: das Dokument traegt keine Partitur.");
                (bytes, weggelassen) = (musik.MusicXml, musik.Weggelassen);
                break;
            case ".kdoc":
                bytes = FundgrubeExportAndockung.PackeKdoc(document).ToArray();
                break;
            default:
                throw new NotSupportedException("Kein Export nach " + endung + ".");
        }
        // Melde is called even when the list is empty, and the extension is passed without its
        // dot.
        if (options.MeldeWeggelassenes) FundgrubeExportAndockung.Melde(document, endung.TrimStart('.'), weggelassen);
        return bytes;
    }
}
