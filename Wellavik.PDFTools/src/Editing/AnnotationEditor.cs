using AlnoTo.Pdf.Objects;

namespace Wellavik.PDFTools.Editing;

/// <summary>Annotationen eines PDF lesen und entfernen.</summary>
public static class AnnotationEditor
{
    /// <summary>Oeffnet das PDF fuer die Bearbeitung seiner Annotationen.</summary>
    public static AnnotationEditSession Read(ReadOnlyMemory<byte> pdf)
        => new(pdf, PdfEditor.TryOpen(pdf));

    /// <summary>
    /// Nimmt die Annotation aus den /Annots der Seite und loescht das Objekt. Liefert
    /// <see langword="false"/>, wenn die Seite sie nicht fuehrt.
    /// </summary>
    public static bool Remove(PdfEditor editor, int pageIndex, PdfObjectId id)
    {
        ArgumentNullException.ThrowIfNull(editor);
        if (pageIndex < 0 || pageIndex >= editor.PageIds.Count
            || editor.Get(editor.PageIds[pageIndex]) is not PdfDictionary page
            || editor.Document.Resolver.Resolve<PdfArray>(page["Annots"]) is not { } annots)
        {
            return false;
        }
        var kept = new PdfArray();
        var removed = false;
        foreach (PdfObject item in annots)
        {
            if (item is PdfReference reference && reference.Id.Number == id.Number)
            {
                removed = true;
                continue;
            }
            kept.Add(item);
        }
        if (!removed)
        {
            return false;
        }
        page["Annots"] = kept;
        editor.Update(editor.PageIds[pageIndex], page);
        editor.Delete(id);
        return true;
    }
}
