/*
 * Lists and deletes interactive form fields in a PDF through a PdfEditor. Both public operations
 * look only at the top-level entries of the AcroForm /Fields array and match them by their decoded
 * /T string. RemoveField walks each matched field's /Kids tree twice: Collect sorts object numbers
 * into field nodes and widget annotations, and MapIds recovers the full id for each number. It
 * then rewrites /Fields, filters every page's /Annots and finally deletes the collected objects.
 * ResolveAcroForm supplies both the dictionary to edit and the object id that must be touched.
 */
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;

namespace Wellavik.PDFTools.Editing;

// Read and delete existing AcroForm fields.
public static class FormFieldEditor
{
    /// <summary>
    /// A walk stops once depth exceeds this value, so levels 0 through 50 are visited, 51 in all.
    /// </summary>
    private const int MaxDepth = 50;

    public static FormFieldEditSession Read(ReadOnlyMemory<byte> pdf)
    {
        return new FormFieldEditSession(
            pdf,
            PdfEditor.TryOpen(pdf)
        );
    }

    public static IReadOnlyList<string> ListFieldNames(
        PdfEditor editor
    )
    {
        ArgumentNullException.ThrowIfNull(editor);
        var names = new List<string>();
        // A missing AcroForm, or a /Fields value that is not an array, gives an empty list rather
        // than an error.
        if (ResolveAcroForm(editor) is not { } acroForm
            || editor.Document.Resolver.Resolve<PdfArray>(
                acroForm.Dict["Fields"]
            ) is not { } roots)
        {
            return names;
        }

        // Only top-level fields are named: children under /Kids and inline field dictionaries are
        // not listed, and fields without a string /T are skipped.
        foreach (PdfObject raw in roots)
        {
            if (raw is not PdfReference reference
                || editor.Get(reference)
                    is not PdfDictionary node)
            {
                continue;
            }

            if (editor.Document.Resolver.Resolve(node["T"])
                is PdfString name)
            {
                names.Add(PdfText.DecodeString(name.Bytes));
            }
        }

        return names;
    }

    // A field and its whole subtree disappear, together with every annot
    // that belongs to those widgets.
    public static bool RemoveField(PdfEditor editor, string fieldName)
    {
        ArgumentNullException.ThrowIfNull(editor);
        ArgumentNullException.ThrowIfNull(fieldName);
        ObjectResolver resolver = editor.Document.Resolver;
        if (ResolveAcroForm(editor) is not { } acroForm
            || resolver.Resolve<PdfArray>(
                acroForm.Dict["Fields"]
            ) is not { } roots)
        {
            return false;
        }

        var targets = new List<PdfReference>();
        foreach (PdfObject raw in roots)
        {
            if (raw is not PdfReference reference
                || editor.Get(reference)
                    is not PdfDictionary node)
            {
                continue;
            }

            // The comparison is ordinal and case-sensitive, and every top-level field with that
            // name is collected, so duplicates are all removed together.
            if (resolver.Resolve(node["T"]) is PdfString name
                && string.Equals(
                    PdfText.DecodeString(name.Bytes),
                    fieldName,
                    StringComparison.Ordinal
                ))
            {
                targets.Add(reference);
            }
        }

        if (targets.Count == 0)
        {
            return false;
        }

        // Keyed by object number; visited is shared across targets, so a subtree reachable from
        // two matched fields is walked only once.
        var deadNodes = new HashSet<int>();
        var deadWidgets = new HashSet<int>();
        var visited = new HashSet<int>();
        var idsByNumber = new Dictionary<int, PdfObjectId>();
        foreach (PdfReference target in targets)
        {
            Collect(editor, target, 0, visited, deadWidgets, deadNodes);
            MapIds(editor, target, 0, idsByNumber);
        }

        // Because matching uses the number alone, a /Fields entry that shares a target's object
        // number under another generation is dropped too.
        var targetNumbers = targets.Select(t => t.Id.Number).ToHashSet();

        // 1. AcroForm /Fields: drop the matching fields.
        var keptRoots = new PdfArray();
        foreach (PdfObject raw in roots)
        {
            if (raw is PdfReference reference
                && targetNumbers.Contains(reference.Id.Number))
            {
                continue;
            }

            keptRoots.Add(raw);
        }

        acroForm.Dict["Fields"] = keptRoots;
        editor.Touch(acroForm.Id);

        // 2. Page Annots that belonged to the deleted widgets only.
        foreach (PdfObjectId pageId in editor.PageIds)
        {
            if (editor.Get(pageId) is not PdfDictionary page
                || resolver.Resolve<PdfArray>(page["Annots"])
                    is not { } annots)
            {
                continue;
            }

            var keptAnnots = new PdfArray();
            bool changed = false;
            foreach (PdfObject annot in annots)
            {
                // Only referenced annotations can match; every other entry on the page stays in
                // its original order.
                if (annot is PdfReference reference
                    && deadWidgets.Contains(reference.Id.Number))
                {
                    changed = true;
                    continue;
                }

                keptAnnots.Add(annot);
            }

            // Pages whose /Annots needed no change are not rewritten or marked modified.
            if (changed)
            {
                page["Annots"] = keptAnnots;
                editor.Touch(pageId);
            }
        }

        // 3. Delete the collected widgets and field nodes.
        foreach (int number in deadWidgets.Concat(deadNodes))
        {
            // idsByNumber supplies the id, with its generation, that Delete needs; the lookup
            // relies on MapIds having reached every number that Collect recorded.
            editor.Delete(idsByNumber[number]);
        }

        return true;
    }

    // Walks the same nodes as Collect and records the full id seen for each object number.
    private static void MapIds(
        PdfEditor editor,
        PdfReference reference,
        int depth,
        Dictionary<int, PdfObjectId> ids
    )
    {
        // TryAdd doubles as the visited check, mirroring Collect's stop rules, and keeps the first
        // id seen for each number.
        if (depth > MaxDepth || !ids.TryAdd(reference.Id.Number, reference.Id)
            || editor.Get(reference) is not PdfDictionary node
            || editor.Document.Resolver.Resolve(node["Kids"]) is not PdfArray kids)
        {
            return;
        }

        foreach (PdfObject raw in kids)
        {
            if (raw is PdfReference child)
            {
                MapIds(editor, child, depth + 1, ids);
            }
        }
    }

    // Cycle- and depth-safe walk: visited nodes are skipped after the
    // first pass so even pathological /Kids webs terminate, and no
    // subtree is ever followed deeper than the shared depth limit.
    private static void Collect(
        PdfEditor editor,
        PdfReference reference,
        int depth,
        HashSet<int> visited,
        HashSet<int> widgetIds,
        HashSet<int> fieldNodeIds
    )
    {
        if (depth > MaxDepth || !visited.Add(reference.Id.Number)
            || editor.Get(reference) is not PdfDictionary node)
        {
            return;
        }

        ObjectResolver resolver = editor.Document.Resolver;
        // A node with /T or /FT counts as a field node; a node that is also a widget lands in both
        // sets.
        if (node.ContainsKey("T") || node.ContainsKey("FT"))
        {
            fieldNodeIds.Add(reference.Id.Number);
        }

        // && binds tighter than ||, so any node with a /Rect array is treated as a widget whatever
        // its subtype.
        if (resolver.Resolve(node["Subtype"]) is PdfName subtype
                && subtype.Value == "Widget"
            || resolver.Resolve(node["Rect"]) is PdfArray)
        {
            widgetIds.Add(reference.Id.Number);
        }

        // A node without a /Kids array ends its branch; kids that are not references are skipped
        // below.
        if (resolver.Resolve(node["Kids"]) is not PdfArray kids)
        {
            return;
        }

        foreach (PdfObject raw in kids)
        {
            if (raw is PdfReference child)
            {
                Collect(
                    editor,
                    child,
                    depth + 1,
                    visited,
                    widgetIds,
                    fieldNodeIds
                );
            }
        }
    }

    // /AcroForm may live in the catalog or be referenced from it; the
    // reference id is what an edit must target so newer versions win.
    private static (PdfDictionary Dict, PdfObjectId Id)?
        ResolveAcroForm(PdfEditor editor)
    {
        PdfObject? raw = editor.Document.Catalog["AcroForm"];
        if (raw is PdfReference reference)
        {
            return editor.Get(reference)
                is PdfDictionary dictionary
                ? (dictionary, reference.Id)
                : null;
        }

        // An inline AcroForm dictionary is edited in place and paired with the catalog id taken
        // from the trailer's /Root; if /Root is not a reference, null is returned and the form is
        // treated as absent.
        if (editor.Document.Resolver.Resolve(raw) is not PdfDictionary
                direct
            || editor.Document.Trailer["Root"]
                is not PdfReference root)
        {
            return null;
        }

        return (direct, root.Id);
    }
}
