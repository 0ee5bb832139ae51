using System.Text;
using AlnoTo.Fonts;
using AlnoTo.Html;
using AlnoTo.Html.Css;
using AlnoTo.Layout;
using AlnoTo.Layout.Pdf;

namespace Wellavik.PDFTools.Html;

/// <summary>Das Ergebnis von <see cref="HtmlConverter.Convert"/>: das PDF und der Umsetzungsbericht.</summary>
public sealed record HtmlConversionResult(byte[] Pdf, HtmlConversionReport Report);

/// <summary>
/// HTML → PDF: liest das Dokument mit dem HTML-Parser, sammelt die Stilbögen (<c>&lt;style&gt;</c> und lokale
/// <c>&lt;link rel="stylesheet"&gt;</c>), setzt es mit <see cref="HtmlFlowConverter"/> in ein Flussdokument und
/// baut daraus das PDF.
/// </summary>
public static class HtmlConverter
{
    /// <summary>Wandelt <paramref name="html"/>; Bilder und Stilbögen werden gegen <paramref name="documentDirectory"/> aufgelöst (ohne Angabe: das Arbeitsverzeichnis).</summary>
    public static HtmlConversionResult Convert(string html, HtmlConversionOptions? options = null, string? documentDirectory = null)
    {
        FlowDocument document = BuildFlow(html, options, documentDirectory, out HtmlConversionReport report);
        return new HtmlConversionResult(FlowDocumentPdf.Build(document), report);
    }

    /// <summary>Setzt <paramref name="html"/> in ein Flussdokument, ohne es zu rendern.</summary>
    internal static FlowDocument BuildFlow(string html, HtmlConversionOptions? options, string? documentDirectory,
        out HtmlConversionReport report)
    {
        ArgumentNullException.ThrowIfNull(html);
        options ??= new HtmlConversionOptions();
        HtmlFindingCollector findings = new();
        HtmlNode root = HtmlParser.Parse(html, HtmlLimits.Default, findings);
        HtmlResourceResolver resources = new(documentDirectory ?? Directory.GetCurrentDirectory(), HtmlLimits.Default,
            options.RemoteResources, findings);
        string css = CollectCss(root, resources);

        // @page size and margins apply unless the options say to ignore them.
        CssPageRule page = CssPageRule.Lesen(css, options.Style.BodySize);
        PageSize pageSize = !options.IgnoreCssPageSize && page.Size is { } size ? size : options.PageSize;
        DocumentStyle style = options.IgnoreCssPageMargins ? options.Style : options.Style with
        {
            MarginTop = page.Top ?? options.Style.MarginTop,
            MarginRight = page.Right ?? options.Style.MarginRight,
            MarginBottom = page.Bottom ?? options.Style.MarginBottom,
            MarginLeft = page.Left ?? options.Style.MarginLeft,
        };
        foreach (string ignoriert in page.Ignoriert)
            findings.Add(HtmlFindingSeverity.Info, "HTML_PAGE_RULE_IGNORED", "Eine @page-Angabe wurde nicht umgesetzt: " + ignoriert);

        FlowDocument document = new(pageSize, style) { GenerateOutline = options.GenerateOutline };
        if (root.Descendants().FirstOrDefault(n => n.Kind == HtmlNodeKind.Element && n.Name == "title") is { } title
            && title.CollectText().Trim() is { Length: > 0 } titel)
            document.Title = titel;
        if (!string.IsNullOrEmpty(options.TaggingLanguage)) document.EnableTagging(options.TaggingLanguage);

        double referenceWidth = options.ReferenceWidth ?? document.ContentWidth;
        CssStylesheet sheet = CssParser.Parse(css, CssLimits.Default, "print", referenceWidth * 96 / 72);
        HtmlStyleResolver styles = new(sheet, style.BodySize, referenceWidth, findings, document.ContentHeight, options.AnimationTime);
        // Fonts given by name are handed to the document; their names count as available families.
        HashSet<string> families = new(StringComparer.OrdinalIgnoreCase);
        if (options.Fonts is { Count: > 0 } || options.FontProvider is not null)
        {
            FontLibrary library = new();
            foreach (var (name, bytes) in options.Fonts ?? new Dictionary<string, ReadOnlyMemory<byte>>())
            {
                library.Add(name, bytes);
                families.Add(name);
            }
            if (options.FontProvider is { } provider) library.UseProvider(provider);
            document.UseFonts(library);
        }
        HtmlFlowConverter converter = new(document, styles, resources, options, findings, families);
        converter.Convert(root, HtmlComputedStyle.Root(style.BodySize));

        report = HtmlConversionReport.From(findings);
        report.SourceTextLength = SichtbarerText(root);
        report.ConvertedTextLength = converter.ConvertedTextLength;
        report.ConvertedText = converter.ConvertedText;
        report.StyleOverrides = converter.StyleOverrides;
        if (options.Strict && report.HasVisibleDeviation)
            throw new InvalidDataException(report.ToString());
        return document;
    }

    /// <summary>Der CSS-Text des Dokuments in Dokumentreihenfolge: Inhalte der style-Elemente und gelesene lokale Stilbögen.</summary>
    private static string CollectCss(HtmlNode root, HtmlResourceResolver resources)
    {
        StringBuilder css = new();
        int boegen = 0;
        foreach (HtmlNode node in root.Descendants().Where(n => n.Kind == HtmlNodeKind.Element))
        {
            if (boegen >= HtmlLimits.Default.MaxStylesheets) break;
            if (node.Name == "style")
            {
                css.Append(node.CollectTextRaw()).Append('\n');
                boegen++;
            }
            else if (node.Name == "link"
                && (node.Attribute("rel") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains("stylesheet", StringComparer.OrdinalIgnoreCase)
                && node.Attribute("href") is { Length: > 0 } href)
            {
                if (resources.TryRead(href, out byte[] bytes) == HtmlResourceStatus.Ok)
                    css.Append(Encoding.UTF8.GetString(bytes)).Append('\n');
                boegen++;
            }
        }
        return css.ToString();
    }

    /// <summary>Die Zahl der sichtbaren Zeichen des body (Leerraum zu einem Zeichen zusammengefasst).</summary>
    private static int SichtbarerText(HtmlNode root)
    {
        HtmlNode body = root.Descendants().FirstOrDefault(n => n.Kind == HtmlNodeKind.Element && n.Name == "body") ?? root;
        return string.Join(' ', body.CollectText().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).Length;
    }
}
