/*
 * Builds a fresh outline tree from `OutlineItem` lists and points the catalog at it, all through
 * the `PdfEditor`, so the result lands in the next incremental save. `Replace` creates the
 * `/Outlines` root and calls `AddLevel`. `AddLevel` creates one sibling level at a time, recursing
 * into children, and returns how many entries are visible. `Replace` stores that total as the root
 * `/Count`. Nodes are registered with the editor before they are filled in, which works because
 * `Add` keeps the very instance it was given.
 */
using AlnoTo.Layout;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;

namespace Wellavik.PDFTools.Editing;

/// <summary>
/// Ersetzt den Outline-Baum (Lesezeichen) eines Dokuments im Edit-Lauf: neue Outline-Objekte,
/// das Katalog-<c>/Outlines</c> zeigt danach auf sie.
/// </summary>
public static class OutlineEditor
{
    /// <summary>Schreibt <paramref name="items"/> als neuen Outline-Baum; ohne Eintraege entfaellt /Outlines.</summary>
    public static void Replace(PdfEditor editor, IReadOnlyList<OutlineItem> items)
    {
        ArgumentNullException.ThrowIfNull(editor);
        ArgumentNullException.ThrowIfNull(items);
        // Without a referenced dictionary catalog there is nothing to attach the tree to, so the
        // call does nothing.
        if (editor.Document.Trailer["Root"] is not PdfReference rootRef
            || editor.Get(rootRef) is not PdfDictionary catalog)
        {
            return;
        }
        if (items.Count == 0)
        {
            // The previous outline objects stay in the file; only the catalog link to them goes.
            catalog.Remove("Outlines");
            editor.Update(rootRef.Id, catalog);
            return;
        }
        var outlines = new PdfDictionary { ["Type"] = new PdfName("Outlines") };
        PdfReference outlinesRef = editor.Add(outlines);
        int visible = AddLevel(editor, outlines, outlinesRef, items);
        outlines["Count"] = new PdfInteger(visible);
        catalog["Outlines"] = outlinesRef;
        editor.Update(rootRef.Id, catalog);
    }

    /// <summary>Legt die Geschwister unter <paramref name="parent"/> an; liefert die Zahl der sichtbaren Nachfahren.</summary>
    private static int AddLevel(PdfEditor editor, PdfDictionary parent, PdfReference parentRef, IReadOnlyList<OutlineItem> items)
    {
        // Every sibling gets its object number first, so that the second loop can point each node
        // at its `/Prev` and `/Next` neighbour.
        var nodes = new List<(PdfDictionary Node, PdfReference Ref)>(items.Count);
        foreach (OutlineItem _ in items)
        {
            var node = new PdfDictionary();
            nodes.Add((node, editor.Add(node)));
        }
        int visible = 0;
        for (int i = 0; i < items.Count; i++)
        {
            OutlineItem item = items[i];
            PdfDictionary node = nodes[i].Node;
            node["Title"] = new PdfString(PdfText.EncodeString(item.Title), false);
            node["Parent"] = parentRef;
            if (i > 0) node["Prev"] = nodes[i - 1].Ref;
            if (i + 1 < items.Count) node["Next"] = nodes[i + 1].Ref;
            // An out-of-range page index still yields an entry, just without a `/Dest`.
            if (item.PageIndex >= 0 && item.PageIndex < editor.PageIds.Count)
            {
                PdfObjectId page = editor.PageIds[item.PageIndex];
                node["Dest"] = new PdfArray
                {
                    new PdfReference(page.Number, page.Generation), new PdfName("XYZ"),
                    new PdfReal(item.X), new PdfReal(item.Y), PdfNull.Instance,
                };
            }
            visible++;
            if (item.Children.Count > 0)
            {
                int below = AddLevel(editor, node, nodes[i].Ref, item.Children);
                // Aufgeklappt: Zahl der sichtbaren Nachfahren; zugeklappt: negativ die der Kinder.
                node["Count"] = new PdfInteger(item.IsOpen ? below : -item.Children.Count);
                // Example: an open item with two children, one of them closed over three
                // grandchildren, gets `/Count` 2 and adds 1 + 2 = 3 to its level; the closed child
                // gets `/Count` -3 and adds only 1.
                if (item.IsOpen) visible += below;
            }
        }
        // The list is never empty here, because `Replace` and the `Children` check both rule out
        // empty levels, so `nodes[0]` exists.
        parent["First"] = nodes[0].Ref;
        parent["Last"] = nodes[^1].Ref;
        return visible;
    }
}
