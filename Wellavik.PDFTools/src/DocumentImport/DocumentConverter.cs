/*
 * Converts uploaded file bytes into PDF bytes, a layout document or a kdoc model, choosing the
 * converter by the lowercased file extension. ToPdf sends each extension to its converter and
 * turns five exception types into null. ToLayoutDocument reads the formats that VectorLayoutImport
 * handles directly, and otherwise parses the PDF produced by ToPdf. ToKdocDocument has dedicated
 * converters for several formats, and each of them passes its gaps to FundgrubeAndockung; after
 * that it tries the flow import and finally wraps ToLayoutDocument's result. The class is static
 * and keeps no state between calls.
 */
namespace Wellavik.PDFTools.DocumentImport;

using AlnoTo.Fonts;
using AlnoTo.Layout;
using AlnoTo.Layout.Kdoc;
using AlnoTo.Layout.Office.Docx;
using AlnoTo.Layout.Office.Pptx;
using AlnoTo.Layout.Office.Xlsx;
using AlnoTo.Layout.Pdf;
using Wellavik.PDFTools.Epub;
using Wellavik.PDFTools.Fb2;
using Wellavik.PDFTools.Fo;
using Wellavik.PDFTools.Idml;
using Wellavik.PDFTools.Markdown;
using Wellavik.PDFTools.Music;
using Wellavik.PDFTools.MusicXml;
using Wellavik.PDFTools.MidiNotation;
using Wellavik.PDFTools.PdfImport;
using Wellavik.PDFTools.Html;
using Wellavik.PDFTools.Svg;
using Wellavik.PDFTools.Layout;
using KdocModel = AlnoTo.Layout.Kdoc.KdocDocument;
using Wellavik.PDFTools.Visio;
using Wellavik.PDFTools.Fundgrube;
using Wellavik.PDFTools.Rtf;
using Wellavik.PDFTools.Authoring;
using Wellavik.PDFTools.Docx;
using Wellavik.PDFTools.Pptx;
using Wellavik.PDFTools.Xlsx;
using DocumentModel = AlnoTo.Layout.LayoutDocument;

/// <summary>
/// Format-unabhaengige Dokument-Wandlung: jedes unterstuetzte Format → PDF-Bytes bzw. in das eine Layout-Dokumentmodell (lesbar wie ein PDF-Upload). Unerkanntes Format oder kaputter Inhalt → null statt Ausnahme — der Aufrufer behandelt das wie ein kaputtes PDF.
/// </summary>
public static class DocumentConverter
{
    /// <summary>Die unterstuetzten Dateiendungen (klein geschrieben, mit Punkt).</summary>
    public static IReadOnlyList<string> SupportedExtensions { get; } =
    [
        ".pdf", ".docx", ".xlsx", ".pptx", ".html", ".htm", ".md", ".markdown", ".epub", ".fb2", ".idml", ".fo", ".rtf", ".odt",
        ".vsdx", ".vdx", ".vsd", ".svg", ".eps", ".ps", ".emf", ".wmf", ".odg", ".txt", ".musicxml", ".mxl", ".mid", ".midi",
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff", ".webp", ".dng", ".ico", ".cur", ".ani", ".tga", ".pnm",
        ".ppm", ".pgm", ".pbm", ".psd", ".heic", ".heif", ".j2k", ".jp2", ".icns", ".jxl",
    ];

    /// <summary>Erkennt eine unterstuetzte Dokument-/Bilddatei anhand der Endung.</summary>
    public static bool IsSupported(string fileName)
    {
        // ExtensionOf lowercases the extension, so "Scan.PNG" is supported, while a name with no
        // dot gives an empty string and returns false.
        var extension = ExtensionOf(fileName);
        return SupportedExtensions.Contains(extension);
    }

    /// <summary>Erzeugt aus den Bytes einer unterstuetzten Datei ein PDF. PDF bleibt unveraendert, die uebrigen Formate werden ueber ihre Reader in PDF gerendert.</summary>
    public static byte[]? ToPdf(byte[] bytes, string fileName)
    {
        // Only bytes is checked; a null or dotless fileName reaches the default arm and yields
        // null rather than throwing.
        ArgumentNullException.ThrowIfNull(bytes);

        // The filter catches only the listed types, and ArgumentNullException is caught too
        // because it derives from ArgumentException; any other exception, such as an IOException,
        // propagates to the caller.
        try
        {
            // Each extension in SupportedExtensions has an arm here, and an extension listed there
            // without an arm falls to null. The ".pdf" arm returns the caller's own array, not a
            // copy.
            return ExtensionOf(fileName) switch
            {
                ".pdf" => bytes,
                ".docx" => DocxToPdf.Convert(bytes).Pdf,
                ".xlsx" => XlsxToPdf.Convert(bytes),
                ".pptx" => PptxToPdf.Convert(bytes),
                ".md" or ".markdown" => MarkdownToPdf.Convert(Text(bytes)),
                ".html" or ".htm" => HtmlConverter.Convert(Text(bytes)).Pdf,
                ".epub" => EpubToPdf.Convert(bytes),
                ".fb2" => FlowDocumentPdf.Build(Fb2Reader.Read(bytes)),
                ".idml" => IdmlToPdf.Convert(bytes).Pdf,
                ".vsdx" or ".vdx" or ".vsd" => VsdxToPdf.Convert(bytes).Pdf,
                ".fo" => FoToPdf.Convert(Text(bytes)).Pdf,
                ".rtf" => RtfToPdf.Convert(bytes).Pdf,
                ".svg" => SvgToPdf(bytes),
                // EMF/WMF: Windows-Vektorformat.
                ".emf" or ".wmf" => Metafile.MetafileToPdf.Convert(bytes),
                // ODF-Zeichnung .odg: ueber den Vektor-Import; unlesbar -> null.
                ".odg" => VectorLayoutImport.Read(bytes, ".odg") is { } odg ? LayoutDocumentPdf.Render(odg) : null,
                ".eps" => PostScriptToPdf.Convert(EpsGraphic.DecodePostScript(bytes)),
                ".ps" => PostScriptToPdf.Convert(Text(bytes)),
                ".txt" => FlowDocumentPdf.Build(FlowKdocImport.ReadText(bytes)),
                // MusicXML/MXL: der Notensatz wird direkt gerendert.
                ".musicxml" or ".mxl" => MusicPdf.Render(Wellavik.PDFTools.MusicXml.MusicXmlReader.Read(bytes).Score).Pdf,
                ".mid" or ".midi" => Wellavik.PDFTools.MidiNotation.MidiToPdf.Convert(bytes).Pdf, // MIDI mit Notenblatt
                ".odt" => FlowKdocImport.OdtPdf(bytes),
                ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".tif" or ".tiff" or ".webp" or ".dng" or ".ico" or ".cur" or ".ani" or ".tga" or ".pnm" or ".ppm" or ".pgm" or ".pbm" or ".psd" or ".heic" or ".heif" or ".j2k" or ".jp2" or ".icns" or ".jxl" => ImageToPdf(bytes),
                _ => null
            };
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or ArgumentException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Wandelt jedes unterstuetzte Format in das EINE Layout-Dokumentmodell. Vektorformate des Vektor-Imports direkt, alle anderen ueber ihr PDF. Null, wenn kein Dokument zustande kommt (wie das korrupte PDF).
    /// </summary>
    public static DocumentModel? ToLayoutDocument(byte[] bytes, string fileName)
    {
        // This path bypasses ToPdf and its exception filter, so exceptions thrown by
        // VectorLayoutImport.Read reach the caller, and its null result is returned as is.
        if (VectorLayoutImport.Handles(ExtensionOf(fileName))) return VectorLayoutImport.Read(bytes, ExtensionOf(fileName));

        var pdf = ToPdf(bytes, fileName);
        // An empty input named ".pdf" comes back unchanged from ToPdf and is rejected here, before
        // the PDF parser sees it.
        if (pdf is null || pdf.Length == 0) return null;
        var doc = PdfToLayoutDocument.Convert(pdf);
        // A PDF that parses but has zero pages counts as a failure, the same as a null result.
        return doc.Pages.Count > 0 ? doc : null;
    }

    /// <summary>Direkt-Weg in ein .kdoc: DOCX/Visio/IDML/PPTX/XLSX/MusicXML/MIDI ueber ihre eigenen Wandler (Luecken gehen an die Fundgrube), Fliesstext-Formate ueber <see cref="FlowKdocImport"/>, sonst ueber das Layout-Dokument. Null wenn kein Dokument zustande kommt.</summary>
    public static KdocModel? ToKdocDocument(byte[] bytes, string fileName)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        var ext = ExtensionOf(fileName);
        if (ext == ".docx")
        {
            var result = DocxToKdoc.Convert(bytes);
            // The report is filed before the emptiness check, so a DOCX whose result is discarded
            // as null still has its gaps recorded.
            FundgrubeAndockung.MeldeDocx(bytes, fileName, result.Report);
            var kdoc = result.Kdoc;
            // The result is treated as empty only when it has neither flow regions nor column
            // regions.
            return kdoc.Layout.FlowRegions.Count == 0 && kdoc.Layout.ColumnRegions.Count == 0 ? null : kdoc;
        }

        if (ext == ".vsdx" || ext == ".vdx" || ext == ".vsd")
        {
            var visio = VsdxToKdoc.Convert(bytes);
            FundgrubeAndockung.MeldeVisio(bytes, fileName, ext, visio.Report);
            var kdoc = visio.Document;
            return kdoc.Layout.Pages.Count > 0 ? kdoc : null;
        }

        if (ext == ".idml")
        {
            var idml = IdmlToKdoc.ConvertWithReport(bytes);
            // Only findings of Warning severity are forwarded, each mapped to a FundgrubeLuecke
            // with its code and message; the same filtering is used for PPTX and XLSX below.
            FundgrubeAndockung.Melde(bytes, fileName, ".idml",
                idml.Report.Findings.Where(f => f.Severity == IdmlKdocFindingSeverity.Warning)
                    .Select(f => new FundgrubeLuecke(f.Code, f.Message)).ToList());
            var kdoc = idml.Kdoc;
            return kdoc.Layout.Pages.Count > 0 ? kdoc : null;
        }

        if (ext == ".pptx")
        {
            var pptx = PptxToKdoc.Convert(bytes);
            FundgrubeAndockung.Melde(bytes, fileName, ".pptx",
                pptx.Report.Findings.Where(f => f.Severity == PptxKdocFindingSeverity.Warning)
                    .Select(f => new FundgrubeLuecke(f.Code, f.Message)).ToList());
            var kdoc = pptx.Kdoc;
            return kdoc.Layout.Pages.Count > 0 ? kdoc : null;
        }

        if (ext == ".xlsx")
        {
            var xlsx = XlsxToKdoc.Convert(bytes);
            FundgrubeAndockung.Melde(bytes, fileName, ".xlsx",
                xlsx.Report.Findings.Where(f => f.Severity == XlsxKdocFindingSeverity.Warning)
                    .Select(f => new FundgrubeLuecke(f.Code, f.Message)).ToList());
            var kdoc = xlsx.Kdoc;
            // A workbook is judged by whether XlsxWorkbook was set, not by a page count.
            return kdoc.Layout.XlsxWorkbook is null ? null : kdoc;
        }

        if (ext == ".musicxml" || ext == ".mxl")
        {
            var mx = MusicXmlToKdoc.Convert(bytes);
            // Every MusicXML note is forwarded unfiltered, whereas the MIDI branch below leaves
            // out codes listed in MidiToKdoc.HinweisCodes.
            FundgrubeAndockung.Melde(bytes, fileName, ext,
                mx.Report.Notes.Select(n => new FundgrubeLuecke(n.Code, n.Message)).ToList());
            return mx.Kdoc.Layout.MusicScore is null ? null : mx.Kdoc;
        }

        if (ext == ".mid" || ext == ".midi")
        {
            var mid = MidiToKdoc.Convert(bytes);
            FundgrubeAndockung.Melde(bytes, fileName, ext,
                mid.Report.Notes.Where(n => !MidiToKdoc.HinweisCodes.Contains(n.Code))
                    .Select(n => new FundgrubeLuecke(n.Code, n.Message)).ToList());
            return mid.Kdoc.Layout.MusicScore is null ? null : mid.Kdoc;
        }

        // This check runs after the dedicated branches, so their extensions never reach the flow
        // import here.
        if (FlowKdocImport.Handles(ext)) return FlowKdocImport.ToKdoc(bytes, ext);

        // Every remaining format, PDF and the vector formats included, is wrapped from the layout
        // document, so its nulls and exceptions carry over unchanged.
        var doc = ToLayoutDocument(bytes, fileName);
        return doc is null ? null : new KdocModel(doc);
    }

    /// <summary>SVG als einseitiges PDF in der Groesse der Grafik (ohne Angabe A4).</summary>
    private static byte[] SvgToPdf(byte[] bytes)
    {
        // The parsed graphic supplies only the page size; the frame below receives the raw bytes
        // again.
        var svg = SvgGraphic.Parse(bytes, null);
        // Width and height fall back to A4 independently, so an SVG with a 200 pt width and no
        // height gets a 200 × 841.89 pt page.
        var width = svg.WidthPoints > 0 ? svg.WidthPoints : 595.28;
        var height = svg.HeightPoints > 0 ? svg.HeightPoints : 841.89;
        var doc = new DocumentModel();
        var page = doc.AddPage(PageSize.Custom(width, height, LengthUnit.Points));
        var options = new SvgOptions { FontDirectories = SystemFonts.DefaultDirectories() };
        // The frame is placed at the origin with Fixed sizing and the page's exact size, so the
        // graphic fills the whole page.
        page.Add(new SvgFrame(bytes, options)
        {
            X = 0,
            Y = 0,
            FrameSize = new Size(width, height),
            Sizing = SizingMode.Fixed,
        });
        return LayoutDocumentPdf.Render(doc);
    }

    /// <summary>Rasterbild eingepasst und zentriert auf einer A4-Seite.</summary>
    private static byte[] ImageToPdf(byte[] bytes)
    {
        // With ImageFit.Contain the aspect ratio is kept. For example, an 800 × 400 pixel image
        // scales to 595.28 × 297.64 pt and is centered with about 272 pt free above and below.
        var pageSize = PageSize.A4;
        var builder = new PdfDocumentBuilder();
        builder.AddPage(pageSize, 0)
            .DrawImageInFrame(bytes, 0, 0, pageSize.WidthPoints, pageSize.HeightPoints, ImageFit.Contain, ImageAnchor.Center);
        return builder.Build();
    }

    /// <summary>
    /// Encoding.UTF8.GetString replaces invalid byte sequences with U+FFFD instead of throwing, and
    /// it keeps a leading BOM as U+FEFF; text in another encoding is therefore decoded wrongly
    /// rather than rejected.
    /// </summary>
    private static string Text(byte[] bytes) => System.Text.Encoding.UTF8.GetString(bytes);

    private static string ExtensionOf(string fileName)
    {
        // A null or empty name yields an empty string, which matches no supported extension.
        if (string.IsNullOrEmpty(fileName)) return string.Empty;
        // The last dot anywhere in the string is used, so "archive.tar.gz" gives ".gz", a trailing
        // dot gives ".", and "dir.v2/readme" gives ".v2/readme".
        var dot = fileName.LastIndexOf('.');
        return dot >= 0 ? fileName.Substring(dot).ToLowerInvariant() : string.Empty;
    }
}
