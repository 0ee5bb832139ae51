using AlnoTo.Layout;
using AlnoTo.Layout.Kdoc;
using AlnoTo.Layout.Office.Odf;
using AlnoTo.Layout.Pdf;
using AlnoTo.Markdown;
using AlnoTo.Text.PlainText;
using Wellavik.PDFTools.Fb2;
using Wellavik.PDFTools.Html;
using Wellavik.PDFTools.Rtf;

namespace Wellavik.PDFTools.DocumentImport;

/// <summary>
/// Die Fließtext-Formate (Text, RTF, ODT, FB2, HTML, Markdown): jedes wird als <see cref="FlowDocument"/> gelesen
/// und als ungesetztes Layout in ein .kdoc gelegt, so dass der Text dort weiter fließt.
/// </summary>
public static class FlowKdocImport
{
    private static readonly HashSet<string> Endungen = new(StringComparer.Ordinal)
    {
        ".txt", ".rtf", ".odt", ".fb2", ".html", ".htm", ".md", ".markdown",
    };

    /// <summary>Ob die Endung (klein, mit Punkt) ein Fließtext-Format ist.</summary>
    public static bool Handles(string extension) => Endungen.Contains(extension);

    /// <summary>Das .kdoc eines Fließtextes; null, wenn das Format keines ist oder nichts darin steht.</summary>
    public static KdocDocument? ToKdoc(byte[] bytes, string extension)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        FlowDocument? flow = extension switch
        {
            ".txt" => ReadText(bytes),
            ".rtf" => RtfReader.Read(bytes).Document,
            ".odt" => OdtReader.Read(bytes).Document,
            ".fb2" => Fb2Reader.Read(bytes),
            ".html" or ".htm" => HtmlConverter.BuildFlow(Text(bytes), null, null, out _),
            ".md" or ".markdown" => HtmlConverter.BuildFlow(MarkdownToHtml.Convert(Text(bytes)), null, null, out _),
            _ => null,
        };
        if (flow is null) return null;
        LayoutDocument layout = flow.ToUnrenderedLayout(out _);
        return layout.FlowRegions.Count == 0 && layout.ColumnRegions.Count == 0 && layout.Pages.Count == 0
            ? null
            : new KdocDocument(layout);
    }

    /// <summary>Reiner Text in erkannter Kodierung: jede Zeile ein Absatz, eine Leerzeile ein Abstand.</summary>
    public static FlowDocument ReadText(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        string text = TextEncodingDetector.DecodeDetected(bytes, out _);
        FlowDocument document = new(PageSize.A4);
        foreach (string zeile in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            if (zeile.Trim().Length == 0) document.Spacer(11);
            else document.Paragraph(zeile.TrimEnd());
        }
        return document;
    }

    /// <summary>ODT → PDF über den ODT-Leser.</summary>
    public static byte[] OdtPdf(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        return FlowDocumentPdf.Build(OdtReader.Read(bytes).Document);
    }

    private static string Text(byte[] bytes) => System.Text.Encoding.UTF8.GetString(bytes);
}
