namespace Wellavik.PDFTools.Docx;

using AlnoTo.Layout;
using AlnoTo.Layout.Office.Docx;
using Wellavik.PDFTools.Authoring;

/// <summary>
/// PS/EPS → DOCX (<see cref="PostScriptToPdf"/> → <see cref="PdfToDocx"/>). Der grafische Schritt lebt in <see cref="PostScriptToPdf"/>, der strukturierte in <see cref="PdfToDocx"/>.
/// </summary>
public static class PostScriptToDocx
{
    /// <summary>Wandelt PostScript/EPS in DOCX. Ist das PostScript nicht lesbar, ist das Ergebnis ein leeres DOCX mit Hinweis, keine Ausnahme.</summary>
    public static PdfToDocxResult Convert(string postScript)
    {
        // A null string throws, while unreadable content returns an empty result.
        ArgumentNullException.ThrowIfNull(postScript);

        byte[] pdf;
        try { pdf = PostScriptToPdf.Convert(postScript); }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException or NotSupportedException)
        {
            // Zero pages and the single note mark this fallback. Failures inside the later DOCX
            // conversion are not caught here.
            var empty = DocxWriter.Write(new FlowDocument(PageSize.A4, null));
            return new PdfToDocxResult(empty, 0, new[] { "PostScript(unparsable)" });
        }

        return PdfToDocx.Convert(pdf);
    }
}
