/*
 * Keeps the original PDF bytes, an optional PdfEditor and an in-memory tree of EditableOutline
 * nodes for one editing pass. Outline calls change only that tree and set a dirty flag. Link calls
 * write straight into the page dictionaries held by the editor. Write then replaces the document
 * outline from the tree only when it is dirty, and saves through the editor. When there is no
 * editor, every mutator returns null or false instead of throwing, and Write hands back a copy of
 * the original bytes.
 */
using AlnoTo.Layout;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;

namespace Wellavik.PDFTools.Editing;

/// <summary>
/// Inkrementelle Aenderung von Outlines und Seiten-Links in einer bestehenden PDF.
/// </summary>
public sealed class OutlineLinkEditSession
{
    /// <summary>
    /// Returned by Write, as a copy, when no editor could be loaded.
    /// </summary>
    private readonly ReadOnlyMemory<byte> _original;
    /// <summary>
    /// Null means the source was not loaded: Ok is false, PageCount is 0 and every mutator does
    /// nothing.
    /// </summary>
    private readonly PdfEditor? _editor;
    /// <summary>
    /// Top-level outline nodes; deeper nodes hang from each node's ChildList. Contains walks from
    /// here, so a node that is no longer reachable is rejected by the setters.
    /// </summary>
    private readonly List<EditableOutline> _roots = [];
    /// <summary>
    /// Set only by outline mutators; link edits change page objects directly and need no rebuild.
    /// When true, Write replaces the whole outline from _roots.
    /// </summary>
    private bool _outlineDirty;

    internal OutlineLinkEditSession(ReadOnlyMemory<byte> original, PdfEditor? editor,
        IReadOnlyList<EditableOutline> roots)
    {
        _original = original;
        _editor = editor;
        // The list is copied element by element, so adds and removes here do not change the
        // caller's list, while the node objects themselves are shared.
        _roots.AddRange(roots);
    }

    /// <summary>Gibt an, ob die Quelle aufgeloest und fuer Aenderungen geladen wurde.</summary>
    public bool Ok => _editor != null;
    /// <summary>Anzahl der Seiten im Dokument.</summary>
    public int PageCount => _editor?.PageIds.Count ?? 0;
    /// <summary>Vollstaendiger Outline-Baum; Aenderungen erfolgen durch die Session-Methoden.</summary>
    public IReadOnlyList<EditableOutline> Outline => _roots;

    /// <summary>Fuegt ein Root-Outline ein.</summary>
    /// <param name="title">Anzeigetitel.</param>
    /// <param name="pageIndex">Zielseite (0-basiert).</param>
    /// <param name="x">Horizontale Zielkoordinate in Seiten-Punkt.</param>
    /// <param name="y">Vertikale Zielkoordinate in Seiten-Punkt.</param>
    /// <returns>Neuer Knoten oder <see langword="null"/>.</returns>
    public EditableOutline? AddOutline(string title, int pageIndex, double x = 0, double y = 0)
    {
        // Title and page are validated, but non-finite coordinates are not rejected:
        // AddOutline("A", 0, double.NaN) stores x = 0 through Finite.
        if (!Ok || string.IsNullOrEmpty(title) || !PageInRange(pageIndex)) return null;
        EditableOutline node = new(title, pageIndex, Finite(x), Finite(y), true);
        _roots.Add(node);
        _outlineDirty = true;
        return node;
    }

    /// <summary>Fuegt ein Unter-Outline ein.</summary>
    /// <param name="parent">Elternknoten.</param>
    /// <param name="title">Anzeigetitel.</param>
    /// <param name="pageIndex">Zielseite (0-basiert).</param>
    /// <param name="x">Horizontale Zielkoordinate in Seiten-Punkt.</param>
    /// <param name="y">Vertikale Zielkoordinate in Seiten-Punkt.</param>
    /// <returns>Neuer Knoten oder <see langword="null"/>.</returns>
    public EditableOutline? AddChildOutline(EditableOutline? parent, string title, int pageIndex,
        double x = 0, double y = 0)
    {
        // Contains(parent) requires the parent to be reachable from _roots, so children are never
        // attached to a detached subtree that Write would not emit.
        if (!Ok || parent == null || string.IsNullOrEmpty(title) || !PageInRange(pageIndex) || !Contains(parent))
            return null;
        // Parent is set so that RemoveOutline and MoveOutline can find this node's sibling list.
        EditableOutline node = new(title, pageIndex, Finite(x), Finite(y), true) { Parent = parent };
        parent.ChildList.Add(node);
        _outlineDirty = true;
        return node;
    }

    /// <summary>Aendert den Anzeigetitel.</summary>
    /// <param name="node">Outline-Knoten.</param>
    /// <param name="title">Neuer Titel.</param>
    /// <returns><see langword="true"/> bei Erfolg.</returns>
    public bool SetOutlineTitle(EditableOutline? node, string title)
    {
        if (!Ok || node == null || string.IsNullOrEmpty(title) || !Contains(node)) return false;
        node.Title = title;
        _outlineDirty = true;
        return true;
    }

    /// <summary>Aendert Zielseite und optionale Offsets.</summary>
    /// <param name="node">Outline-Knoten.</param>
    /// <param name="pageIndex">Neue 0-basierte Zielseite.</param>
    /// <param name="x">Horizontale Zielkoordinate in Seiten-Punkt.</param>
    /// <param name="y">Vertikale Zielkoordinate in Seiten-Punkt.</param>
    /// <returns><see langword="true"/> bei Erfolg.</returns>
    public bool SetOutlineTarget(EditableOutline? node, int pageIndex, double x = 0, double y = 0)
    {
        // Unlike AddInternalLink, NaN or infinite offsets are coerced to 0 rather than rejected.
        if (!Ok || node == null || !PageInRange(pageIndex) || !Contains(node)) return false;
        node.PageIndex = pageIndex;
        node.X = Finite(x);
        node.Y = Finite(y);
        _outlineDirty = true;
        return true;
    }

    /// <summary>Setzt aufgeklappt/eingeklappt (<c>/Count</c> des Knotens).</summary>
    /// <param name="node">Outline-Knoten.</param>
    /// <param name="open">Aufgeklappt.</param>
    /// <returns><see langword="true"/> bei Erfolg.</returns>
    public bool SetOutlineOpen(EditableOutline? node, bool open)
    {
        if (!Ok || node == null || !Contains(node)) return false;
        node.IsOpen = open;
        _outlineDirty = true;
        return true;
    }

    /// <summary>Entfernt einen Outline-Knoten samt Unterknoten.</summary>
    /// <param name="node">Outline-Knoten.</param>
    /// <returns><see langword="true"/> bei Erfolg.</returns>
    public bool RemoveOutline(EditableOutline? node)
    {
        if (!Ok || node == null) return false;
        // Root nodes have no Parent, so they fall back to _roots. The node is removed together
        // with its ChildList, and its Parent stays set.
        List<EditableOutline> siblings = node.Parent?.ChildList ?? _roots;
        // Fails when the node is not in its sibling list, for example on a second removal of the
        // same node.
        if (!siblings.Remove(node)) return false;
        _outlineDirty = true;
        return true;
    }

    /// <summary>Verschiebt einen Knoten innerhalb seiner Geschwister an <paramref name="newIndex"/>.</summary>
    /// <param name="node">Outline-Knoten.</param>
    /// <param name="newIndex">Neuer 0-basierter Index.</param>
    /// <returns><see langword="true"/> bei Erfolg.</returns>
    public bool MoveOutline(EditableOutline? node, int newIndex)
    {
        if (!Ok || node == null) return false;
        List<EditableOutline> siblings = node.Parent?.ChildList ?? _roots;
        int from = siblings.IndexOf(node);
        // newIndex is checked against the count before removal, so the valid range is 0..Count-1.
        // Example: [A,B,C] moving A to 2 gives RemoveAt(0) → [B,C], then Insert(2) → [B,C,A].
        if (from < 0 || newIndex < 0 || newIndex >= siblings.Count) return false;
        siblings.RemoveAt(from);
        siblings.Insert(newIndex, node);
        _outlineDirty = true;
        return true;
    }

    /// <summary>Vorhandene Link-Annotationen mit resolvierten Zielseiten.</summary>
    public IReadOnlyList<EditableLink> Links
    {
        get
        {
            // Each read rescans every page and builds a new list; nothing is cached, so results
            // reflect link edits made earlier in the session.
            PdfEditor? editor = _editor;
            if (editor == null) return Array.Empty<EditableLink>();
            ObjectResolver resolver = editor.Document.Resolver;
            IReadOnlyList<PdfObjectId> pageIds = editor.PageIds;
            Dictionary<int, int> pageIndexByNumber = new();
            // Maps page object numbers to 0-based indices so that destination page references can
            // be turned into page indices. Generation numbers are ignored.
            for (int i = 0; i < pageIds.Count; i++) pageIndexByNumber[pageIds[i].Number] = i;

            List<EditableLink> result = new();
            for (int p = 0; p < pageIds.Count; p++)
            {
                if (editor.Get(pageIds[p]) is not PdfDictionary page) continue;
                PdfArray? annots = resolver.Resolve<PdfArray>(page["Annots"]);
                if (annots == null) continue;
                foreach (PdfObject item in annots)
                {
                    // Only annotations stored as indirect references are listed, because
                    // EditableLink carries the object id that RemoveLink needs; inline
                    // dictionaries and non-Link subtypes are skipped.
                    if (item is not PdfReference annotRef
                        || editor.Get(annotRef) is not PdfDictionary annot
                        || resolver.Resolve<PdfName>(annot["Subtype"])?.Value != "Link")
                        continue;
                    PdfRectangle? rect = ReadRect(resolver, annot["Rect"]);
                    // A link whose /Rect is missing or not four numbers is left out entirely.
                    if (rect == null) continue;
                    (string? uri, int? target) = ReadLinkTarget(resolver, annot, pageIndexByNumber);
                    // p is the page whose /Annots lists the link, not its target page.
                    result.Add(new EditableLink(annotRef.Id, p, rect, uri, target));
                }
            }
            return result;
        }
    }

    /// <summary>Fuegt einen URI-Link auf einer Seite hinzu.</summary>
    /// <param name="pageIndex">Seite (0-basiert).</param>
    /// <param name="rect">Klickbereich in PDF-Koordinaten.</param>
    /// <param name="url">Ziel-URI.</param>
    /// <returns>ID der Link-Annotation oder <see langword="null"/>.</returns>
    public PdfObjectId? AddUrlLink(int pageIndex, PdfRectangle rect, string url)
    {
        // Non-finite rectangles are rejected here, whereas outline coordinates are coerced to 0.
        if (!Ok || string.IsNullOrEmpty(url) || !PageInRange(pageIndex) || !IsFinite(rect)) return null;
        PdfDictionary action = new()
        {
            ["S"] = new PdfName("URI"),
            ["URI"] = new PdfString(PdfText.EncodeString(url), false),
        };
        return AppendLink(pageIndex, rect, action);
    }

    /// <summary>Fuegt einen internen GoTo-Link auf einer Seite hinzu.</summary>
    /// <param name="pageIndex">Quellseite (0-basiert).</param>
    /// <param name="rect">Klickbereich in der Quellseite.</param>
    /// <param name="destinationPageIndex">Zielseite (0-basiert).</param>
    /// <param name="destX">Horizontale Zielkoordinate in Seiten-Punkt.</param>
    /// <param name="destY">Vertikale Zielkoordinate in Seiten-Punkt.</param>
    /// <returns>ID der Link-Annotation oder <see langword="null"/>.</returns>
    public PdfObjectId? AddInternalLink(int pageIndex, PdfRectangle rect,
        int destinationPageIndex, double destX = 0, double destY = 0)
    {
        if (!Ok || !PageInRange(pageIndex) || !PageInRange(destinationPageIndex) || !IsFinite(rect)
            || !double.IsFinite(destX) || !double.IsFinite(destY))
            return null;
        // Not null here because Ok was checked above.
        PdfObjectId destination = _editor!.PageIds[destinationPageIndex];
        // The destination array is [page ref /XYZ left top zoom]; by the PDF standard a zoom of 0
        // keeps the viewer's current zoom.
        PdfDictionary action = new()
        {
            ["S"] = new PdfName("GoTo"),
            ["D"] = new PdfArray
            {
                new PdfReference(destination.Number, destination.Generation),
                new PdfName("XYZ"),
                new PdfReal(destX),
                new PdfReal(destY),
                new PdfInteger(0),
            },
        };
        return AppendLink(pageIndex, rect, action);
    }

    /// <summary>Entfernt eine Link-Annotation aus der Seite und loescht das Annotationsobjekt.</summary>
    /// <param name="id">ID aus den aktuellen Seiten-Links.</param>
    /// <returns><see langword="true"/> bei Erfolg.</returns>
    public bool RemoveLink(PdfObjectId id)
    {
        // Unlike the other mutators, this has no Ok check, but the editor null check has the same
        // effect.
        PdfEditor? editor = _editor;
        if (editor == null) return false;
        ObjectResolver resolver = editor.Document.Resolver;
        IReadOnlyList<PdfObjectId> pageIds = editor.PageIds;
        for (int p = 0; p < pageIds.Count; p++)
        {
            if (editor.Get(pageIds[p]) is not PdfDictionary page) continue;
            PdfArray? annots = resolver.Resolve<PdfArray>(page["Annots"]);
            if (annots == null) continue;
            // A new array is built rather than editing the resolved one in place.
            PdfArray kept = new();
            bool found = false;
            foreach (PdfObject item in annots)
            {
                // Matches on object number alone, ignoring generation, and drops every matching
                // reference on this page.
                if (item is PdfReference reference && reference.Id.Number == id.Number) { found = true; continue; }
                kept.Add(item);
            }
            // Only the first page whose /Annots holds the number is changed; the method returns
            // right after it.
            if (!found) continue;
            // Stored as a direct array even if /Annots was an indirect reference before.
            page["Annots"] = kept;
            editor.Touch(pageIds[p]);
            // The annotation object is deleted only after no page entry on this page points to it.
            editor.Delete(id);
            return true;
        }
        return false;
    }

    /// <summary>Schreibt die geaenderte Datei; ohne geladenen Editor die Originalbytes.</summary>
    /// <returns>Vollstaendig geschriebene PDF-Bytes.</returns>
    public byte[] Write()
    {
        PdfEditor? editor = _editor;
        // ToArray copies, so the caller may modify the result without affecting _original.
        if (editor == null) return _original.ToArray();
        // When no outline call ran, the existing outline objects are left untouched.
        if (_outlineDirty) OutlineEditor.Replace(editor, BuildOutlineItems(_roots));
        return editor.Save();
    }

    /// <summary>
    /// Callers have already checked Ok, the page range and the rectangle. This returns null without
    /// adding any object when the page is not a dictionary.
    /// </summary>
    private PdfObjectId? AppendLink(int pageIndex, PdfRectangle rect, PdfDictionary action)
    {
        PdfEditor editor = _editor!;
        PdfObjectId pageId = editor.PageIds[pageIndex];
        if (editor.Get(pageId) is not PdfDictionary page) return null;
        PdfDictionary annot = new()
        {
            ["Type"] = new PdfName("Annot"),
            ["Subtype"] = new PdfName("Link"),
            ["Rect"] = new PdfArray { new PdfReal(rect.Left), new PdfReal(rect.Bottom), new PdfReal(rect.Right), new PdfReal(rect.Top) },
            ["Border"] = new PdfArray { new PdfInteger(0), new PdfInteger(0), new PdfInteger(0) },
            ["P"] = new PdfReference(pageId.Number, pageId.Generation),
            ["A"] = action,
        };
        // The annotation becomes its own indirect object first, so /Annots can hold a reference to
        // it and Links can list it by id.
        PdfReference annotRef = editor.Add(annot);
        // Any existing /Annots entries are copied into a fresh array, or a new one is started, and
        // the link is appended at the end.
        PdfArray updated = editor.Document.Resolver.Resolve<PdfArray>(page["Annots"]) is { } existing
            ? new PdfArray(existing)
            : new PdfArray();
        updated.Add(annotRef);
        page["Annots"] = updated;
        editor.Touch(pageId);
        return annotRef.Id;
    }

    /// <summary>
    /// Rebuilds the tree as OutlineItems: roots via OutlineItem.Create and descendants via AddChild
    /// in AttachChildren, keeping sibling order and IsOpen at every level.
    /// </summary>
    private static IReadOnlyList<OutlineItem> BuildOutlineItems(IReadOnlyList<EditableOutline> nodes)
    {
        List<OutlineItem> result = new(nodes.Count);
        foreach (EditableOutline node in nodes)
        {
            OutlineItem item = OutlineItem.Create(node.Title, node.PageIndex, node.X, node.Y);
            item.IsOpen = node.IsOpen;
            AttachChildren(item, node);
            result.Add(item);
        }
        return result;
    }

    private static void AttachChildren(OutlineItem parent, EditableOutline node)
    {
        foreach (EditableOutline child in node.ChildList)
        {
            OutlineItem item = parent.AddChild(child.Title, child.PageIndex, child.X, child.Y);
            item.IsOpen = child.IsOpen;
            AttachChildren(item, child);
        }
    }

    /// <summary>
    /// Order of lookup: a URI action wins; otherwise the action's /D is used, and only when that is
    /// absent the annotation's /Dest. Example: /A &lt;&lt; /S /GoTo /D [12 0 R /XYZ 0 0 0]
    /// &gt;&gt;, where object 12 is page index 3, gives (null, 3).
    /// </summary>
    private (string? Uri, int? PageIndex) ReadLinkTarget(
        ObjectResolver resolver,
        PdfDictionary annot,
        Dictionary<int, int> pageByNumber)
    {
        PdfObject? target = null;
        if (resolver.Resolve<PdfDictionary>(annot["A"]) is { } action)
        {
            if (resolver.Resolve<PdfName>(action["S"])?.Value == "URI"
                && resolver.Resolve<PdfString>(action["URI"]) is { } uri)
                return (PdfText.DecodeString(uri.Bytes), null);
            target = action["D"];
        }
        target ??= annot["Dest"];
        // Only explicit destination arrays whose first element is a page reference are resolved;
        // named destinations and empty arrays yield (null, null).
        if (resolver.Resolve<PdfArray>(target) is not { Count: > 0 } destination
            || destination[0] is not PdfReference destRef)
            return (null, null);
        // A reference to an object that is not a page in pageByNumber also yields (null, null).
        return pageByNumber.TryGetValue(destRef.Id.Number, out int page) ? (null, page) : (null, null);
    }

    private static PdfRectangle? ReadRect(ObjectResolver resolver, PdfObject? raw)
    {
        // Accepts integers or reals, resolving indirect entries. Any other entry type makes the
        // whole rectangle unreadable.
        if (resolver.Resolve<PdfArray>(raw) is not { Count: 4 } array) return null;
        double[] value = new double[4];
        for (int i = 0; i < 4; i++)
        {
            if (resolver.Resolve<PdfObject>(array[i]) is PdfInteger integer) value[i] = integer.Value;
            else if (resolver.Resolve<PdfObject>(array[i]) is PdfReal real) value[i] = real.Value;
            else return null;
        }
        // Corners are normalized: [100 50 20 10] becomes left 20, bottom 10, right 100, top 50.
        return new PdfRectangle(Math.Min(value[0], value[2]), Math.Min(value[1], value[3]),
            Math.Max(value[0], value[2]), Math.Max(value[1], value[3]));
    }

    /// <summary>
    /// PageCount is 0 without an editor, so this is false for every index in that case.
    /// </summary>
    private bool PageInRange(int pageIndex) => pageIndex >= 0 && pageIndex < PageCount;
    /// <summary>
    /// Checks by reference identity across the whole tree, so each validating call costs time
    /// proportional to the number of nodes.
    /// </summary>
    private bool Contains(EditableOutline? node) => _roots.Any(root => ContainsRecursive(root, node));

    private static bool ContainsRecursive(EditableOutline current, EditableOutline? target)
    {
        if (ReferenceEquals(current, target)) return true;
        foreach (EditableOutline child in current.ChildList)
            if (ContainsRecursive(child, target)) return true;
        return false;
    }

    private static bool IsFinite(PdfRectangle rect)
        => double.IsFinite(rect.Left) && double.IsFinite(rect.Bottom)
            && double.IsFinite(rect.Right) && double.IsFinite(rect.Top);

    /// <summary>
    /// Maps NaN and both infinities to 0, leaving finite values unchanged.
    /// </summary>
    private static double Finite(double value) => double.IsFinite(value) ? value : 0;
}
