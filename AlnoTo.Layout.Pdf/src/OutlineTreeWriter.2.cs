using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Writer;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Schreibt einen <see cref="OutlineItem">Lesezeichen-Baum</see> rekursiv als einfach
/// verkettete Geschwisterliste in einen <see cref="PdfObjectStore">Objektspeicher</see>
/// (/First /Last /Prev /Next /Count).
/// </summary>
public static class OutlineTreeWriter
{
    /// <summary>Maximale Schachtelungstiefe.</summary>
    public const int MaxDepth = 50;

    /// <summary>
    /// Schreibt eine Ebene (alle Geschwister der <paramref name="items">Liste</paramref>) inklusive
    /// der rekursiv geschriebenen Ebenen aller Kinder. Rückgabe: (First, Last, Zählung) der Ebene —
    /// die Zählung umfasst die Elemente der Ebene und die sichtbaren Nachkommen (offene Knoten).
    /// </summary>
    public static (PdfReference First, PdfReference Last, int Count) WriteLevel(
        IReadOnlyList<OutlineItem> items, PdfReference parentRef,
        PdfObjectStore store, IReadOnlyList<PdfReference> pageRefs, int depth)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(parentRef);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(pageRefs);
        if (depth > MaxDepth)
            throw new InvalidOperationException(
                $"Lesezeichen-Baum ist tiefer als {MaxDepth} Ebenen geschachtelt.");

        // All sibling references are reserved before any entry is written, so each entry can name
        // its Prev and Next neighbours before those objects are stored.
        var refs = items.Select(_ => store.Reserve()).ToList();
        var openCount = 0;
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            var itemRef = refs[i];
            // A destination must point at an existing page; an index equal to the page count is
            // already outside the document.
            if (item.PageIndex < 0 || item.PageIndex >= pageRefs.Count)
                throw new InvalidOperationException(
                    $"Outline-Element '{item.Title}' verweist auf Seitenindex {item.PageIndex} " +
                    $"ausserhalb des Dokuments ({pageRefs.Count} Seiten).");

            var dict = new PdfDictionary
            {
                ["Title"] = new PdfString(PdfText.EncodeString(item.Title), false),
                ["Parent"] = parentRef,
                ["Dest"] = new PdfArray
                {
                    pageRefs[item.PageIndex],
                    new PdfName("XYZ"),
                    new PdfReal(item.X),
                    new PdfReal(item.Y),
                    new PdfInteger(0),
                },
            };
            // The first sibling gets no Prev and the last no Next, which ends the linked list at
            // both sides.
            if (i > 0) dict["Prev"] = refs[i - 1];
            if (i < items.Count - 1) dict["Next"] = refs[i + 1];

            if (item.Children.Count > 0)
            {
                // Children get this entry as their parent and are written one level deeper, so a
                // tree deeper than MaxDepth throws.
                var (first, last, nested) = WriteLevel(item.Children, itemRef, store, pageRefs, depth + 1);
                dict["First"] = first; dict["Last"] = last;
                // The sign records the open state: for example, three visible descendants give 3
                // when open and -3 when closed.
                dict["Count"] = new PdfInteger(item.IsOpen ? nested : -nested);
                // A closed node adds only itself to the parent's total; an open node with 3
                // visible descendants adds 4.
                openCount += 1 + (item.IsOpen ? nested : 0);
            }
            else openCount += 1;

            store.Set(itemRef, dict);
        }
        return (refs[0], refs[^1], openCount);
    }
}
