/*
 * Serializes the document's logical structure tree into PDF objects, and also builds the
 * viewer-preferences and link-action dictionaries. WriteStructureTree first gives an /ID to every
 * element used as a header and writes one Namespace object per distinct URI. It then emits the
 * element tree recursively through EmitElement, which records each (page, MCID) pair an element
 * claims. After that it checks that every mark was claimed and builds the ParentTree and the
 * sorted /IDTree from those records. Finally it fills the reserved StructTreeRoot and attaches it
 * to the catalog. BuildViewerPreferences writes only the preferences that are set, and
 * BuildLinkAction throws on a link it cannot resolve.
 */
using System.Globalization;
using System.Text;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Writer;

namespace AlnoTo.Layout.Pdf;

public sealed partial class PdfDocumentBuilder
{
    /// <summary>
    /// Writes the logical structure tree: the StructTreeRoot with its /K chain, the ParentTree
    /// (a number tree keyed by each page's /StructParents value), the namespaces and the /IDTree.
    /// Every marked-content section the composed pages contain must be claimed by a structure element.
    /// </summary>
    private void WriteStructureTree(PdfObjectStore store, PdfDictionary catalog,
        List<PdfReference> pageRefs, Dictionary<int, int> structParentByPage)
    {
        // The null-forgiving operator takes the single root element; the whole tree hangs off it,
        // and its reference becomes the only entry of the StructTreeRoot's /K array.
        var rootElement = xj!;
        var claimedMarks = new HashSet<(int Page, int Mcid)>();
        // Pairs index p with each MCID in the p-th entry's canvas marked content. EmitElement
        // rejects any claim outside this set, and the loop after emission requires every pair in
        // it to be claimed.
        for (int p = 0; p < wn.Count; p++) foreach (var (id, _) in wn[p].Canvas!.MarkedContent) claimedMarks.Add((p, id));
        // The root object is reserved first so the top element can name it as its /P. Its
        // dictionary is filled in only at the end, by store.Set.
        var rootRef = store.Reserve();
        // Maps page index to (MCID to the reference of the element claiming it). EmitElement fills
        // it, and the ParentTree is built from it.
        var pageMcrRefs = new Dictionary<int, Dictionary<int, PdfReference>>();
        // Holds the pairs already claimed by some element; EmitElement adds to it and throws on a
        // second claim of the same pair.
        var mutatedStructParents = new HashSet<(int Page, int Mcid)>();

        // Every element named as a header gets its /ID before any element is written, so a
        // /Headers entry can name a header that appears later in the tree.
        var elementsPending = new HashSet<StructureElement>();
        CollectHeaders(rootElement, elementsPending);
        // Passed by ref so numbering continues across the whole recursive walk: the first header
        // without a caller Id gets ku1, the next ku2.
        var autoIdSeed = 0;
        AssignHeaderIds(rootElement, elementsPending, ref autoIdSeed);
        var idTree = new List<(string Id, PdfReference Ref)>();

        var namespaceUris = new List<string>();
        // URIs are gathered in pre-order, first appearance only, so /Namespaces lists them in the
        // order the tree first uses them.
        CollectNamespaces(rootElement, namespaceUris);
        var namespaceRefs = new Dictionary<string, PdfReference>(StringComparer.Ordinal);
        var nsArray = new PdfArray();
        foreach (var uri in namespaceUris)
        {
            var nsRef = store.Add(new PdfDictionary
            {
                ["Type"] = new PdfName("Namespace"),
                ["NS"] = new PdfString(PdfText.EncodeString(uri), false),
            });
            // Each element's /NS points at this shared object instead of getting its own copy.
            namespaceRefs[uri] = nsRef;
            nsArray.Add(nsRef);
        }

        var rootRefResult = EmitElement(rootElement, rootRef, store, pageRefs, claimedMarks, referenced: mutatedStructParents,
            numberedMarks: pageMcrRefs, idTree: idTree, namespaceRefs: namespaceRefs);
        foreach (var mark in claimedMarks)
        {
            // Runs after the whole tree is emitted, so it catches marks on pages that no element
            // claimed; claims of marks that do not exist were already rejected inside EmitElement.
            if (!mutatedStructParents.Contains(mark))
                throw new InvalidOperationException(
                    $"Marked-content section (page {mark.Page}, MCID {mark.Mcid}) is not claimed by any structure element.");
        }

        var parentTreeArray = new PdfArray();
        // /Nums is one flat array of key/value couples in page order. Each key is the page's
        // /StructParents value, and each value is that page's array of claiming elements.
        foreach (var kvp in structParentByPage.OrderBy(kvp => kvp.Key))
        {
            int page = kvp.Key;
            var mcrMapForPage = pageMcrRefs[page];
            int markedCount = wn[page].Canvas!.MarkedContent.Count;
            var mcrArray = new PdfArray();
            // The array is indexed by MCID, so the MCIDs on a page are expected to run from 0 to
            // count−1; a gap makes the dictionary lookup throw.
            for (int i = 0; i < markedCount; i++) mcrArray.Add(mcrMapForPage[i]);
            parentTreeArray.Add(new PdfInteger(kvp.Value));
            parentTreeArray.Add(mcrArray);
        }
        var parentTreeRef = store.Add(new PdfDictionary { ["Nums"] = parentTreeArray });

        var rootDict = new PdfDictionary
        {
            ["Type"] = new PdfName("StructTreeRoot"),
            ["K"] = new PdfArray { rootRefResult },
            ["ParentTree"] = parentTreeRef,
            ["ParentTreeNextKey"] = new PdfInteger(structParentByPage.Count == 0 ? 0 : structParentByPage.Values.Max() + 1),
        };
        if (nsArray.Count > 0) rootDict["Namespaces"] = nsArray;
        // /IDTree (ISO 32000-2 §14.7.5.2): a name tree mapping each structure element's /ID
        // string to that element. Keys must be sorted byte-wise — LEXICALLY, so "10" sorts
        // before "2", unlike a numeric number tree.
        if (idTree.Count > 0)
        {
            var idNames = new PdfArray();
            foreach (var entry in idTree.OrderBy(static e => e.Id, StringComparer.Ordinal))
            {
                idNames.Add(new PdfString(Encoding.ASCII.GetBytes(entry.Id), false));
                idNames.Add(entry.Ref);
            }
            rootDict["IDTree"] = store.Add(new PdfDictionary { ["Names"] = idNames });
        }
        // Fills the object reserved at the start, which the top element already names as its /P.
        store.Set(rootRef, rootDict);
        catalog["StructTreeRoot"] = rootRef;
    }

    /// <summary>
    /// Gathers every element that any element anywhere in the tree lists as a header. The set drops
    /// duplicates when one header serves many cells.
    /// </summary>
    private static void CollectHeaders(StructureElement element, HashSet<StructureElement> pending)
    {
        foreach (var header in element.Headers) pending.Add(header);
        foreach (var child in element.Children) CollectHeaders(child, pending);
    }

    private static void CollectNamespaces(StructureElement element, List<string> uris)
    {
        var uri = element.NamespaceUri;
        if (uri is { Length: > 0 } && !uris.Contains(uri)) uris.Add(uri);
        foreach (var child in element.Children) CollectNamespaces(child, uris);
    }

    private static void AssignHeaderIds(StructureElement element, HashSet<StructureElement> pending, ref int seed)
    {
        // Only pending elements get an ID, and an EmittedId that is already set is kept. A
        // non-empty caller Id wins; otherwise the ID is ku plus the incremented seed, formatted
        // with the invariant culture.
        if (pending.Contains(element) && element.EmittedId is null)
            element.EmittedId = element.Id is { Length: > 0 } callerId
                ? callerId
                : string.Create(CultureInfo.InvariantCulture, $"ku{++seed}");
        foreach (var child in element.Children) AssignHeaderIds(child, pending, ref seed);
    }

    private PdfReference EmitElement(StructureElement element, PdfReference parentRef, PdfObjectStore store,
        List<PdfReference> pageRefs, HashSet<(int, int)> existing,
        HashSet<(int, int)> referenced,
        Dictionary<int, Dictionary<int, PdfReference>> numberedMarks,
        List<(string Id, PdfReference Ref)> idTree,
        Dictionary<string, PdfReference> namespaceRefs,
        int depth = 0)
    {
        // The root is depth 0, so elements at depths 0 through 100 are accepted and the next level
        // throws.
        if (depth > 100)
            throw new InvalidOperationException("The structure tree is nested more than 100 levels deep.");

        // The reference is reserved before the children are emitted so each child can use it as
        // its /P. The dictionary is stored under it only after all children have returned.
        var objRef = store.Reserve();
        var dict = new PdfDictionary
        {
            ["Type"] = new PdfName("StructElem"),
            ["S"] = new PdfName(element.Tag.ToString()),
            ["P"] = parentRef,
        };

        string? uri = element.NamespaceUri;
        if (uri is { Length: > 0 } && namespaceRefs.TryGetValue(uri, out var nsRef))
            dict["NS"] = nsRef;

        string? id = element.Id;
        // A caller Id takes precedence over a generated one, as in AssignHeaderIds, so a header's
        // /ID matches the strings other cells put in /Headers. Either way, the element is recorded
        // for the /IDTree.
        if (id is { Length: > 0 })
        {
            dict["ID"] = new PdfString(Encoding.ASCII.GetBytes(id), false);
            idTree.Add((id, objRef));
        }
        else if (element.EmittedId is { } autoId)
        {
            dict["ID"] = new PdfString(Encoding.ASCII.GetBytes(autoId), false);
            idTree.Add((autoId, objRef));
        }

        PdfArray? headerArray = null;
        if (element.Headers.Count > 0)
        {
            headerArray = new PdfArray();
            foreach (var header in element.Headers)
            {
                // Every header was given its ID before serialization started (see AssignHeaderIds).
                if (header.EmittedId is { } headerId)
                    headerArray.Add(new PdfString(Encoding.ASCII.GetBytes(headerId), false));
            }
        }

        string? altText = element.AltText;
        if (altText is not null)
            dict["Alt"] = new PdfString(PdfText.EncodeString(altText), false);
        string? actualText = element.ActualText;
        if (actualText is not null)
            dict["ActualText"] = new PdfString(PdfText.EncodeString(actualText), false);
        string? language = element.Language;
        if (language is not null)
            dict["Lang"] = new PdfString(PdfText.EncodeString(language), false);
        string? expansion = element.Expansion;
        if (expansion is not null)
            dict["E"] = new PdfString(PdfText.EncodeString(expansion), false);

        bool hasColSpan = element.ColumnSpan is > 1;
        bool hasRowSpan = element.RowSpan is > 1;
        bool hasHeaders = headerArray is { Count: > 0 };
        // Any table property makes this a Table attribute owner. A ColumnSpan of 1 or null writes
        // nothing, while a ColumnSpan of 3 alone yields a dictionary with /O /Table and /ColSpan
        // 3.
        bool isCell = element.Scope is not null || hasColSpan || hasRowSpan || hasHeaders;

        // A single attribute object goes directly under /A; several are grouped in an array.
        var attributeDicts = new List<PdfObject>();
        if (isCell)
        {
            var cellAttrs = new PdfDictionary { ["O"] = new PdfName("Table") };
            if (element.Scope is { } scope)
                cellAttrs["Scope"] = new PdfName(scope.ToString());
            if (hasColSpan)
                cellAttrs["ColSpan"] = new PdfInteger(element.ColumnSpan!.Value);
            if (hasRowSpan)
                cellAttrs["RowSpan"] = new PdfInteger(element.RowSpan!.Value);
            if (hasHeaders)
                cellAttrs["Headers"] = headerArray!;
            attributeDicts.Add(cellAttrs);
        }
        var bbox = element.BoundingBox;
        // Only the first four values are written; a null array or one shorter than four adds no
        // Layout attribute.
        if (bbox is not null && bbox.Length >= 4)
        {
            var bboxArray = new PdfArray();
            for (int i = 0; i < 4; i++) bboxArray.Add(new PdfReal(bbox[i]));
            attributeDicts.Add(new PdfDictionary
            {
                ["O"] = new PdfName("Layout"),
                ["BBox"] = bboxArray,
            });
        }
        if (attributeDicts.Count == 1)
            dict["A"] = attributeDicts[0];
        else if (attributeDicts.Count > 1)
        {
            var attrArray = new PdfArray();
            foreach (var attrDict in attributeDicts) attrArray.Add(attrDict);
            dict["A"] = attrArray;
        }

        var markedContent = element.MarkedContent;
        foreach (var (page, mcid) in markedContent)
        {
            // The page bound is checked before pageRefs is indexed further down, and the pair must
            // exist on that page's canvas.
            if (page >= pageRefs.Count || !existing.Contains((page, mcid)))
                throw new InvalidOperationException(
                    $"Structure element {element.Tag} references marked content (page {page}, MCID {mcid}) that no page contains.");
            // HashSet.Add returns false on a repeat, which is how a second claim of the same mark
            // is detected across the whole tree.
            if (!referenced.Add((page, mcid)))
                throw new InvalidOperationException(
                    $"Marked-content section (page {page}, MCID {mcid}) is claimed by more than one structure element.");
            // The last assignment wins per MCID, but the duplicate check above means each MCID is
            // set only once.
            bool newMark = !numberedMarks.TryGetValue(page, out var marks);
            if (newMark) marks = numberedMarks[page] = new();
            marks![mcid] = objRef;
        }

        var entries = new PdfArray();
        // Marks on a single page are listed as bare MCIDs under the element's /Pg; marks
        // spread over several pages become marked-content references.
        var markPages = markedContent.Select(m => m.Item1).Distinct().ToList();
        // Marks (2,0) and (2,1) give /Pg for page 2 and /K [0 1]; marks (1,3) and (2,0) give two
        // MCR dictionaries. With no marks the else branch adds nothing.
        if (markPages.Count == 1)
        {
            dict["Pg"] = pageRefs[markPages[0]];
            foreach (var (_, mcid) in markedContent)
                entries.Add(new PdfInteger(mcid));
        }
        else
        {
            foreach (var (page, mcid) in markedContent)
                entries.Add(new PdfDictionary
                {
                    ["Type"] = new PdfName("MCR"),
                    ["Pg"] = pageRefs[page],
                    ["MCID"] = new PdfInteger(mcid),
                });
        }
        // Children follow the element's own marked content in /K, each with this element as parent
        // and one level deeper.
        foreach (var child in element.Children)
            entries.Add(EmitElement(child, objRef, store, pageRefs, existing, referenced, numberedMarks, idTree, namespaceRefs, depth + 1));
        // An element with neither marks nor children gets no /K entry.
        if (entries.Count > 0) dict["K"] = entries;

        store.Set(objRef, dict);
        return objRef;
    }

    /// <summary>
    /// Delegates entirely to OutlineTreeWriter with the same arguments.
    /// </summary>
    private static (PdfReference OutlineRoot, PdfReference FirstInLevel, int Count) WriteOutlineLevel(IReadOnlyList<OutlineItem> items,
        PdfReference parentRef, PdfObjectStore store, List<PdfReference> pageRefs, int depth)
        => OutlineTreeWriter.WriteLevel(items, parentRef, store, pageRefs, depth);

    // Builds the /ViewerPreferences dictionary; only the preferences that are set are written.
    private static PdfDictionary BuildViewerPreferences(ViewerPreferences prefs)
    {
        var dict = new PdfDictionary();
        if (prefs.HideToolbar is { } hideToolbar) dict["HideToolbar"] = PdfBoolean.Of(hideToolbar);
        if (prefs.HideMenubar is { } hideMenubar) dict["HideMenubar"] = PdfBoolean.Of(hideMenubar);
        if (prefs.HideWindowUI is { } hideWindowUI) dict["HideWindowUI"] = PdfBoolean.Of(hideWindowUI);
        if (prefs.FitWindow is { } fitWindow) dict["FitWindow"] = PdfBoolean.Of(fitWindow);
        if (prefs.CenterWindow is { } centerWindow) dict["CenterWindow"] = PdfBoolean.Of(centerWindow);
        if (prefs.DisplayDocTitle is { } displayDocTitle) dict["DisplayDocTitle"] = PdfBoolean.Of(displayDocTitle);
        // Enum values are written by their member names, so the member names become the PDF names.
        if (prefs.NonFullScreenPageMode is { } nonFullScreenPageMode) dict["NonFullScreenPageMode"] = new PdfName(nonFullScreenPageMode.ToString());
        if (prefs.Direction is { } direction) dict["Direction"] = new PdfName(direction.ToString());
        if (prefs.PrintScaling is { } printScaling) dict["PrintScaling"] = new PdfName(printScaling.ToString());
        if (prefs.Duplex is { } duplex) dict["Duplex"] = new PdfName(duplex.ToString());
        if (prefs.NumCopies is { } numCopies) dict["NumCopies"] = new PdfInteger(numCopies);
        return dict;
    }

    // Resolves one LinkAction into an annotation /A dictionary. UriLinkAction becomes /URI;
    // GoToLinkAction resolves its named destination (which must already exist — throws
    // otherwise) and becomes /GoTo. An unknown LinkAction subtype throws rather than
    // silently dropping the link.
    private PdfDictionary BuildLinkAction(LinkAction action)
    {
        if (action is UriLinkAction uriAction)
            return new PdfDictionary
            {
                ["S"] = new PdfName("URI"),
                ["URI"] = new PdfString(PdfText.EncodeString(uriAction.Url), false),
            };
        if (action is GoToLinkAction gotoAction)
        {
            if (!wy.ContainsKey(gotoAction.DestinationName))
                throw new InvalidOperationException("Link target \"" + gotoAction.DestinationName + "\" is not defined.");
            // A string /D names a destination to be looked up among the document's named
            // destinations, rather than giving an explicit page target.
            return new PdfDictionary
            {
                ["S"] = new PdfName("GoTo"),
                ["D"] = new PdfString(PdfText.EncodeString(gotoAction.DestinationName), false),
            };
        }
        throw new InvalidOperationException("Unknown link action type " + action.GetType().Name + ".");
    }
}
