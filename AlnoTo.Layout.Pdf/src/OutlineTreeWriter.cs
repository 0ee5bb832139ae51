/*
 * Writes one level of a PDF outline (bookmark) tree into the object store and recurses into each
 * item's children. Each level links its siblings through Prev and Next and points every entry at
 * its Parent. The returned first and last references and the visible count let the caller fill its
 * own First, Last and Count entries.
 */
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Writer;

namespace AlnoTo.Layout.Pdf;

public static class OutlineTreeWriter
{
    public const int MaxDepth = 50;

    public static (PdfReference First, PdfReference Last, int VisibleCount) WriteLevel(IReadOnlyList<OutlineItem> items, PdfReference parentRef, PdfObjectStore store, IReadOnlyList<PdfReference> pageRefs, int depth)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(parentRef);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(pageRefs);
        // Recursion stops here by throwing once the nesting goes deeper than MaxDepth.
        if (depth > MaxDepth)
            throw new InvalidOperationException("PDF-Gliederung ueberschreitet die Schachtelungstiefe von " + MaxDepth + ". Tiefere Ziele muessen als Name abgespeichert werden, um Zyklen auszuschliessen.");
        // All sibling references are reserved before any dictionary is built, so an entry can name
        // its Next sibling before that sibling is written.
        List<PdfReference> refs = [.. items.Select(_ => store.Reserve())];
        int visible = 0;
        for (int i = 0; i < items.Count; i++)
        {
            OutlineItem item = items[i];
            PdfReference itemRef = refs[i];
            if (item.PageIndex < 0 || item.PageIndex >= pageRefs.Count)
                throw new InvalidOperationException("Das PDF-Gliederung '" + item.Title + "' verweist auf den Seitenindex " + item.PageIndex + ", verfuegbar sind " + pageRefs.Count + " Seiten.");
            // The XYZ destination ends with 0, which in PDF keeps the viewer's current zoom.
            PdfDictionary dictionary = new()
            {
                ["Title"] = new PdfString(AlnoTo.Pdf.Pages.PdfText.EncodeString(item.Title), hex: false),
                ["Parent"] = parentRef,
                ["Dest"] = new PdfArray { pageRefs[item.PageIndex], new PdfName("XYZ"), new PdfReal(item.X), new PdfReal(item.Y), new PdfInteger(0) }
            };
            if (i > 0)
                dictionary["Prev"] = refs[i - 1];
            if (i < items.Count - 1)
                dictionary["Next"] = refs[i + 1];
            if (item.Children.Count > 0)
            {
                (PdfReference First, PdfReference Last, int VisibleCount) children = WriteLevel(item.Children, itemRef, store, pageRefs, depth + 1);
                dictionary["First"] = children.First;
                dictionary["Last"] = children.Last;
                // /Count: negativ bei zugeklappten Einträgen.
                dictionary["Count"] = new PdfInteger(item.IsOpen ? children.VisibleCount : -children.VisibleCount);
                // An open entry with two visible children adds 3 here; a closed one adds 1 and
                // writes Count -2.
                visible += 1 + (item.IsOpen ? children.VisibleCount : 0);
            }
            else
            {
                visible++;
            }
            store.Set(itemRef, dictionary);
        }
        return (refs[0], refs[^1], visible);
    }
}
