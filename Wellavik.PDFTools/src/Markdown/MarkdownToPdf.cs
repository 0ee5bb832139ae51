using AlnoTo.Markdown;
using Wellavik.PDFTools.Html;

namespace Wellavik.PDFTools.Markdown;

/// <summary>Markdown → PDF: über das HTML der Markdown-Umsetzung und den HTML-Satz.</summary>
public static class MarkdownToPdf
{
    public static byte[] Convert(string markdown)
    {
        ArgumentNullException.ThrowIfNull(markdown);
        return HtmlConverter.Convert(MarkdownToHtml.Convert(markdown)).Pdf;
    }
}
