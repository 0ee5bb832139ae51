using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;

namespace Wellavik.PDFTools.Editing;

/// <summary>
/// Der Inhaltsstrom einer Seite im Edit-Lauf: die Operatoren aller Inhaltsströme der Seite lesen und
/// als einen neuen Inhaltsstrom zurückschreiben.
/// </summary>
public sealed class PageContentEditor
{
    /// <summary>Obergrenze der entpackten Inhaltsbytes einer Seite.</summary>
    private const long MaxContentBytes = 64L * 1024 * 1024;

    private readonly PdfEditor _editor;
    private readonly PdfObjectId _pageId;
    private readonly PdfDictionary _page;

    private PageContentEditor(PdfEditor editor, PdfObjectId pageId, PdfDictionary page)
    {
        _editor = editor;
        _pageId = pageId;
        _page = page;
    }

    /// <summary>Öffnet die Seite <paramref name="pageIndex"/>; null, wenn es sie nicht gibt.</summary>
    public static PageContentEditor? TryOpenPage(PdfEditor editor, int pageIndex)
    {
        ArgumentNullException.ThrowIfNull(editor);
        if (pageIndex < 0 || pageIndex >= editor.PageIds.Count
            || editor.Get(editor.PageIds[pageIndex]) is not PdfDictionary page)
        {
            return null;
        }
        return new PageContentEditor(editor, editor.PageIds[pageIndex], page);
    }

    /// <summary>Die Operatoren aller Inhaltsströme der Seite in Folge.</summary>
    public IReadOnlyList<ContentOperation> Read()
        => ContentStreamParser.Parse(PageEditing.CollectContentBytes(_editor.Document.Resolver, _page, MaxContentBytes, MaxContentBytes));

    /// <summary>
    /// Schreibt die Operatoren als einzigen Inhaltsstrom der Seite. Mit
    /// <paramref name="preserveReadableOperators"/> bleibt der Strom ungepackt, die Operatoren also
    /// im Klartext lesbar; sonst wird er mit Flate gepackt.
    /// </summary>
    public void Write(IReadOnlyList<ContentOperation> operations, bool preserveReadableOperators = false)
    {
        ArgumentNullException.ThrowIfNull(operations);
        byte[] raw = ContentStreamWriter.Write(operations);
        PdfStream stream = preserveReadableOperators
            ? new PdfStream(new PdfDictionary { ["Length"] = new PdfInteger(raw.Length) }, raw)
            : FlateEncoder.CompressStream(new PdfDictionary(), raw);
        _page["Contents"] = _editor.Add(stream);
        _editor.Update(_pageId, _page);
    }
}
