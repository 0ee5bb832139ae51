/*
 * Turns the builder's tree of structure elements into the PDF logical structure and also builds
 * the viewer-preferences and link-action dictionaries. EmitStructureTree first records which
 * (page, MCID) pairs the page canvases actually marked. It then gives IDs to table header cells
 * and creates one Namespace object per distinct URI. Next, EmitStructElement walks the tree
 * depth-first, writing each StructElem and filling a per-page MCID-to-element map. That map
 * becomes the /ParentTree, and the StructTreeRoot is stored under a reference reserved up front
 * and linked from the catalog. The pages, page references and StructParents indices passed in must
 * all use the same page indexing.
 */
using AlnoTo.Fonts;
using AlnoTo.Imaging.Farbe;
using AlnoTo.Layout;
using AlnoTo.Layout.Formel;
using AlnoTo.Pdf;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Writer;
using AlnoTo.Text.Satz;

namespace AlnoTo.Layout.Pdf;

public sealed partial class PdfDocumentBuilder : ISprungziele
{
    // Baut den Struktur-Baum (§14.7) auf: je Element genau ein /StructElem-Objekt mit
    // Referenzen (P, K, Pg), dann /StructTreeRoot mit /ParentTree (Nums, je Seite ein
    // Array /MCID -> StructElem), /RoleMap und ggf. /Namespaces und /IDTree.
    // Alt, Lang, E, ActualText, ID (je nur wenn gesetzt);
    // ID + /Headers (Tabellen-Header), /Attributes für Tabellenzellen.
    private void EmitStructureTree(PdfObjectStore store, PdfDictionary catalogDict, List<PdfReference> pageRefs, Dictionary<int, int> structParentsIndexByPage)
    {
        // The root must be non-null here; the null-forgiving operator only silences the compiler,
        // and a null root would fail with a NullReferenceException once its children are read.
        var root = _structureRoot!;

        // Alle auf den Seiten markierten Inhalte (Seite, MCID) erfassen.
        var markedByPage = new HashSet<(int PageIndex, int Mcid)>();
        // The page index p is the position in _pages, which is the same index used for pageRefs
        // and for the (page, MCID) tuples on each element; EmitStructElement receives this set as
        // "existing" to reject references to content that was never marked.
        for (int p = 0; p < _pages.Count; p++)
            foreach (var (mcid, _) in _pages[p].Canvas.MarkedContent)
                markedByPage.Add((p, mcid));

        // Reserved before any element is written so the top-level element's /P can point at the
        // StructTreeRoot whose dictionary is only set at the very end.
        var structRootRef = store.Reserve();
        // Filled during the recursive emission with page index -> (MCID -> owning StructElem
        // reference), then read back to build the /ParentTree arrays.
        var parentRefByPageMcid = new Dictionary<int, Dictionary<int, PdfReference>>();
        // Receives every (page, MCID) pair an element claims, so the check after emission can find
        // marked content that no element owns.
        var referencedMarked = new HashSet<(int PageIndex, int Mcid)>();
        // Tabellen-Header — Zellen, die von anderen Zellen per /Headers referenziert werden,
        // brauchen Ids, die *vor* der Emission des StructElem-Objekts bekannt sind (Vorwärtsreferenz).
        var headerTargets = new HashSet<StructureElement>();
        // The whole tree is scanned before any ID is assigned, because a header cell may come
        // after the cell that points to it in document order.
        CollectHeaderTargets(root, headerTargets);
        int idCounter = 0;
        // The counter starts at 0 and is pre-incremented, so in preorder the first three targets
        // without an ID become kt000001, kt000002 and kt000003.
        AssignStructureIds(root, headerTargets, ref idCounter);
        // /IDTree — für alle Elemente mit gesetzter oder vergebener ID wird eine
        // (ID-Zeichenkette, Struktur-Referenz)-Zeile gesammelt, die am Ende zu einem
        // /IDTree mit /Names gebündelt wird.
        var idTree = new List<(string Id, PdfReference ElementRef)>();
        // /Namespaces-Array (ISO 32000-2 §14.7.2): je verschiedener Namensraum-URI ein
        // /Namespace-Objekt, auf das die Elemente per /NS verweisen.
        var namespaceUris = new List<string>();
        // Namespaces are collected and written before any element is emitted, so namespaceRefByUri
        // is complete by the time an element looks up its /NS.
        CollectNamespaces(root, namespaceUris);
        // With ordinal comparison, URIs that differ only in letter case get separate Namespace
        // objects.
        var namespaceRefByUri = new Dictionary<string, PdfReference>(StringComparer.Ordinal);
        var namespacesArray = new PdfArray();
        foreach (string uri in namespaceUris)
        {
            var nsDict = new PdfDictionary
            {
                ["Type"] = new PdfName("Namespace"),
                ["NS"] = new PdfString(PdfText.EncodeString(uri)),
            };
            PdfReference nsRef = store.Add(nsDict);
            namespaceRefByUri[uri] = nsRef;
            namespacesArray.Add(nsRef);
        }
        // The root element starts at depth 0, with the StructTreeRoot as its parent; the returned
        // reference becomes the single entry of /K.
        var rootRef = EmitStructElement(root, structRootRef, store, pageRefs, markedByPage, referencedMarked, parentRefByPageMcid, idTree, namespaceRefByUri, depth: 0);

        // Jeder nachgewiesene Inhalt muss einem Struktur-Element zugeordnet sein.
        foreach (var (pageIndex, mcid) in markedByPage)
            if (!referencedMarked.Contains((pageIndex, mcid)))
                throw new InvalidOperationException($"Markierter Inhalt (Seite {pageIndex}, MCID {mcid}) ist keinem Struktur-Element zugeordnet.");

        var parentTreeArray = new PdfArray();
        // Ordering by StructParents index keeps the /Nums keys ascending, as a number tree needs.
        // A page listed here but holding no content claimed by any element has no map entry, and
        // the indexer throws KeyNotFoundException.
        foreach (var (pageIndex, parentIndex) in structParentsIndexByPage.OrderBy(kv => kv.Value))
        {
            var map = parentRefByPageMcid[pageIndex];
            // Array position k stands for MCID k, so a page's MCIDs are read as 0 to count-1; any
            // MCID in that range with no owner throws KeyNotFoundException.
            int mcCount = _pages[pageIndex].Canvas.MarkedContent.Count;
            var mcArr = new PdfArray();
            for (int k = 0; k < mcCount; k++)
                mcArr.Add(map[k]);
            // /Nums alternates key and value: pages with indices 0 and 1 give [0 [refs of page A]
            // 1 [refs of page B]].
            parentTreeArray.Add(new PdfInteger(parentIndex));
            parentTreeArray.Add(mcArr);
        }
        var parentTreeRef = store.Add(new PdfDictionary { ["Nums"] = parentTreeArray });
        // /K wraps the single root element in an array, and /RoleMap is always written as an empty
        // dictionary.
        var structTreeRootDict = new PdfDictionary
        {
            ["Type"] = new PdfName("StructTreeRoot"),
            ["K"] = new PdfArray { rootRef },
            ["ParentTree"] = parentTreeRef,
            ["RoleMap"] = new PdfDictionary(),
        };
        // /Namespaces is only written when at least one element carries a non-empty namespace URI.
        if (namespacesArray.Count > 0)
            structTreeRootDict["Namespaces"] = namespacesArray;
        if (idTree.Count > 0)
        {
            // /IDTree: alle Elemente mit ID, ordinal nach ID sortiert.
            var namesArray = new PdfArray();
            // Name-tree keys must be sorted, so the collected IDs are ordered by ordinal string
            // comparison before pairing each ID with its element.
            foreach (var (id, elementRef) in idTree.OrderBy(entry => entry.Id, StringComparer.Ordinal))
            {
                // IDs are written as ASCII bytes rather than through PdfText.EncodeString, and
                // Encoding.ASCII turns any non-ASCII character into '?'.
                namesArray.Add(new PdfString(System.Text.Encoding.ASCII.GetBytes(id)));
                namesArray.Add(elementRef);
            }
            structTreeRootDict["IDTree"] = store.Add(new PdfDictionary { ["Names"] = namesArray });
        }
        // The reserved root object is filled only now, after every element that names it as /P has
        // been written.
        store.Set(structRootRef, structTreeRootDict);
        catalogDict["StructTreeRoot"] = structRootRef;
    }

    // Vorab alle Zellen einsammeln, auf die andere Zellen per /Headers verweisen — die
    // Id muss beim Emittieren des referenzierenden Elements bereits feststehen.
    private static void CollectHeaderTargets(StructureElement element, HashSet<StructureElement> targets)
    {
        // Each element named in any Headers list anywhere in the tree becomes a target, and the
        // set keeps each one only once.
        foreach (StructureElement header in element.Headers)
            targets.Add(header);
        foreach (StructureElement child in element.Children)
            CollectHeaderTargets(child, targets);
    }

    // Sammelt in Dokumentreihenfolge alle verschiedenen Namensraum-URIs (§14.7.2) —
    // Elemente ohne oder mit leerer NamespaceUri werden übersprungen.
    private static void CollectNamespaces(StructureElement element, List<string> uris)
    {
        string? ns = element.NamespaceUri;
        // List.Contains keeps the first occurrence, so URIs stay in preorder order of first
        // appearance.
        if (ns is { Length: > 0 } && !uris.Contains(ns))
            uris.Add(ns);
        foreach (StructureElement child in element.Children)
            CollectNamespaces(child, uris);
    }

    /// <summary>
    /// Walks the tree in preorder and gives a generated ID to each header target that has no
    /// EmittedId yet; the shared counter keeps the numbering unique within one run.
    /// </summary>
    private static void AssignStructureIds(StructureElement element, HashSet<StructureElement> targets, ref int counter)
    {
        // Targets with an explicit Id still get an EmittedId, but EmitStructElement and the
        // /Headers lookup prefer a non-empty Id over it.
        if (targets.Contains(element) && element.EmittedId is null)
            element.EmittedId = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"kt{++counter:D6}");
        foreach (StructureElement child in element.Children)
            AssignStructureIds(child, targets, ref counter);
    }

    /// <summary>
    /// Writes one StructElem for the element and recursively for its children, then returns the
    /// element's reference. Along the way it checks the element's marked content, records it for
    /// the parent tree and appends ID entries. In /K the element's own MCIDs come before its
    /// children's references.
    /// </summary>
    private PdfReference EmitStructElement(StructureElement element, PdfReference parentRef, PdfObjectStore store, List<PdfReference> pageRefs, HashSet<(int, int)> existing, HashSet<(int, int)> referenced, Dictionary<int, Dictionary<int, PdfReference>> parentTreeByPage, List<(string Id, PdfReference ElementRef)> idTree, Dictionary<string, PdfReference> namespaceRefByUri, int depth)
    {
        // The root is depth 0, so nesting down to MaxStructureDepth levels below it is accepted
        // and one level deeper throws.
        if (depth > MaxStructureDepth)
            throw new InvalidOperationException($"Struktur-Baum ist tiefer als {MaxStructureDepth} Ebenen geschachtelt.");

        // Eigene Referenz vor dem Anlegen des Objekts reservieren (Kinder verweisen per /P darauf).
        var elemRef = store.Reserve();
        // /S takes the tag's ToString text, and /P points at the caller's reference (the
        // StructTreeRoot for the root element).
        var dict = new PdfDictionary { ["Type"] = new PdfName("StructElem"), ["S"] = new PdfName(element.Tag.ToString()), ["P"] = parentRef };
        // /NS nur, wenn ein Namensraum-URI gesetzt ist und dafür ein /Namespace-Objekt existiert.
        if (element.NamespaceUri is { Length: > 0 } nsUri && namespaceRefByUri.TryGetValue(nsUri, out var nsRef))
            dict["NS"] = nsRef;
        // A non-empty explicit Id wins over the generated EmittedId; either one is written as /ID
        // and added to the ID tree with this element's reference.
        if (element.Id is { Length: > 0 } id)
        {
            dict["ID"] = new PdfString(System.Text.Encoding.ASCII.GetBytes(id));
            idTree.Add((id, elemRef));
        }
        else if (element.EmittedId is { } emittedId)
        {
            dict["ID"] = new PdfString(System.Text.Encoding.ASCII.GetBytes(emittedId));
            idTree.Add((emittedId, elemRef));
        }
        PdfArray? headerIds = null;
        if (element.Headers.Count > 0)
        {
            headerIds = new PdfArray();
            // A header's explicit Id is used when set, else the EmittedId from AssignStructureIds.
            // Headers with neither are dropped here, and the array can end up empty.
            foreach (StructureElement header in element.Headers)
                if ((header.Id is { Length: > 0 } ? header.Id : header.EmittedId) is { } headerId)
                    headerIds.Add(new PdfString(System.Text.Encoding.ASCII.GetBytes(headerId)));
        }
        // Alt, ActualText, Lang und E nur, wenn gesetzt.
        if (element.AltText is { } alt)
            dict["Alt"] = new PdfString(PdfText.EncodeString(alt));
        if (element.ActualText is { } actualText)
            dict["ActualText"] = new PdfString(PdfText.EncodeString(actualText));
        if (element.Language is { } lang)
            dict["Lang"] = new PdfString(PdfText.EncodeString(lang));
        if (element.Expansion is { } expansion)
            dict["E"] = new PdfString(PdfText.EncodeString(expansion));

        // /A: ein Attributobjekt direkt, mehrere als Array (§14.7.5.2).
        bool hasColSpan = element.ColumnSpan is > 1;
        // Spans that are unset or not greater than 1 are left out, so only values such as ColSpan
        // 3 produce an entry.
        bool hasRowSpan = element.RowSpan is > 1;
        // If every header had to be dropped, the empty array does not produce a /Headers entry.
        bool hasHeaders = headerIds is { Count: > 0 };
        var layoutAttrs = new List<PdfObject>();
        // A Table attribute object is only created when a scope, a span above 1 or at least one
        // header ID is present.
        if (element.Scope is not null || hasColSpan || hasRowSpan || hasHeaders)
        {
            var attrDict = new PdfDictionary { ["O"] = new PdfName("Table") };
            if (element.Scope is { } scope)
                attrDict["Scope"] = new PdfName(scope.ToString());
            if (hasColSpan)
                attrDict["ColSpan"] = new PdfInteger(element.ColumnSpan!.Value);
            if (hasRowSpan)
                attrDict["RowSpan"] = new PdfInteger(element.RowSpan!.Value);
            if (hasHeaders)
                attrDict["Headers"] = headerIds!;
            layoutAttrs.Add(attrDict);
        }
        // BBox is only written for arrays holding at least four values; only the first four are
        // used, e.g. [10, 20, 110, 70].
        if (element.BoundingBox is { Length: >= 4 } box)
        {
            var boxArr = new PdfArray();
            for (int k = 0; k < 4; k++)
                boxArr.Add(new PdfReal(box[k]));
            layoutAttrs.Add(new PdfDictionary { ["O"] = new PdfName("Layout"), ["BBox"] = boxArr });
        }
        // With one attribute object it is stored directly; with both Table and Layout present, /A
        // becomes the array [Table Layout].
        if (layoutAttrs.Count == 1)
            dict["A"] = layoutAttrs[0];
        else if (layoutAttrs.Count > 1)
        {
            var attrsArray = new PdfArray();
            foreach (PdfObject attr in layoutAttrs)
                attrsArray.Add(attr);
            dict["A"] = attrsArray;
        }

        // Markierter Inhalt (§14.6.1): mehrere Seiten -> MCR-Dictionaries mit /Pg und /MCID;
        // eine Seite -> MCIDs direkt unter /K mit gemeinsamem /Pg.
        var mcids = element.MarkedContent;
        foreach (var (pageIndex, mcid) in mcids)
        {
            // Each pair must lie on an existing page and must have been marked there; because
            // referenced.Add fails on a repeat, a pair claimed twice throws, even when the same
            // element lists it twice.
            if (pageIndex >= pageRefs.Count || !existing.Contains((pageIndex, mcid)))
                throw new InvalidOperationException($"Struktur-Element /{element.Tag} referenziert nicht existierenden markierten Inhalt (Seite {pageIndex}, MCID {mcid}).");
            if (!referenced.Add((pageIndex, mcid)))
                throw new InvalidOperationException($"Markierter Inhalt (Seite {pageIndex}, MCID {mcid}) ist mehr als einem Struktur-Element zugeordnet.");
            // The per-page map is created lazily on the first MCID claimed on that page.
            if (!parentTreeByPage.TryGetValue(pageIndex, out var byMcid))
                parentTreeByPage[pageIndex] = byMcid = new Dictionary<int, PdfReference>();
            byMcid[mcid] = elemRef;
        }
        var kArray = new PdfArray();
        // Content on one page uses the compact form: (0,3),(0,5) gives /Pg page 0 and /K [3 5].
        // Content on two pages, such as (0,3),(1,0), gives two MCR dictionaries. With no content
        // the count is 0 and nothing is added.
        var pageIndices = mcids.Select(m => m.Item1).Distinct().ToList();
        if (pageIndices.Count == 1)
        {
            dict["Pg"] = pageRefs[pageIndices[0]];
            foreach (var (_, mcid) in mcids)
                kArray.Add(new PdfInteger(mcid));
        }
        else
        {
            foreach (var (pageIndex, mcid) in mcids)
                kArray.Add(new PdfDictionary { ["Type"] = new PdfName("MCR"), ["Pg"] = pageRefs[pageIndex], ["MCID"] = new PdfInteger(mcid) });
        }
        // Child references follow the element's own MCIDs in /K, in the order the children are
        // listed.
        foreach (StructureElement child in element.Children)
            kArray.Add(EmitStructElement(child, elemRef, store, pageRefs, existing, referenced, parentTreeByPage, idTree, namespaceRefByUri, depth + 1));
        // An element with neither marked content nor children is written without /K.
        if (kArray.Count > 0)
            dict["K"] = kArray;

        // The dictionary is stored under the reference reserved at the start, which the children
        // have already used as their /P.
        store.Set(elemRef, dict);
        return elemRef;
    }

    // Eine Ebene der /Outlines (§12.3.3); delegiert an OutlineTreeWriter.
    // Rückgabe: (erste, letzte Referenz, Anzahl).
    private static (PdfReference First, PdfReference Last, int Count) EmitOutlineLevel(IReadOnlyList<OutlineItem> items, PdfReference parentRef, PdfObjectStore store, List<PdfReference> pageRefs, int depth)
        => OutlineTreeWriter.WriteLevel(items, parentRef, store, pageRefs, depth);

    /// <summary>
    /// Only preferences that have a value are written: booleans as PDF booleans, enum-valued
    /// options as names from their ToString text, and NumCopies as an integer. If nothing is set,
    /// the dictionary is empty.
    /// </summary>
    private static PdfDictionary BuildViewerPreferencesDictionary(ViewerPreferences preferences)
    {
        var dict = new PdfDictionary();
        if (preferences.HideToolbar is { } hideToolbar)
            dict["HideToolbar"] = PdfBoolean.Of(hideToolbar);
        if (preferences.HideMenubar is { } hideMenubar)
            dict["HideMenubar"] = PdfBoolean.Of(hideMenubar);
        if (preferences.HideWindowUI is { } hideWindowUI)
            dict["HideWindowUI"] = PdfBoolean.Of(hideWindowUI);
        if (preferences.FitWindow is { } fitWindow)
            dict["FitWindow"] = PdfBoolean.Of(fitWindow);
        if (preferences.CenterWindow is { } centerWindow)
            dict["CenterWindow"] = PdfBoolean.Of(centerWindow);
        if (preferences.DisplayDocTitle is { } displayDocTitle)
            dict["DisplayDocTitle"] = PdfBoolean.Of(displayDocTitle);
        if (preferences.NonFullScreenPageMode is { } nonFullScreenPageMode)
            dict["NonFullScreenPageMode"] = new PdfName(nonFullScreenPageMode.ToString());
        if (preferences.Direction is { } direction)
            dict["Direction"] = new PdfName(direction.ToString());
        if (preferences.PrintScaling is { } printScaling)
            dict["PrintScaling"] = new PdfName(printScaling.ToString());
        if (preferences.Duplex is { } duplex)
            dict["Duplex"] = new PdfName(duplex.ToString());
        if (preferences.NumCopies is { } numCopies)
            dict["NumCopies"] = new PdfInteger(numCopies);
        return dict;
    }

    /// <summary>
    /// Maps a link action to its action dictionary. URI actions carry the encoded URL, and GoTo
    /// actions refer to a named destination by its string name. Any other action type throws.
    /// </summary>
    private PdfDictionary BuildLinkAction(LinkAction action)
    {
        switch (action)
        {
            case UriLinkAction uri:
                return new PdfDictionary
                {
                    ["S"] = new PdfName("URI"),
                    ["URI"] = new PdfString(PdfText.EncodeString(uri.Url)),
                };
            case GoToLinkAction goTo:
            {
                // Only the presence of the name in _namedDestinations is checked here; an unknown
                // name throws rather than producing a dangling GoTo.
                if (!_namedDestinations.ContainsKey(goTo.DestinationName))
                    throw new InvalidOperationException($"Unbekanntes Sprungziel '{goTo.DestinationName}'.");
                return new PdfDictionary
                {
                    ["S"] = new PdfName("GoTo"),
                    ["D"] = new PdfString(PdfText.EncodeString(goTo.DestinationName)),
                };
            }
            default:
                throw new InvalidOperationException($"Unbekannte Link-Aktion: {action.GetType().Name}.");
        }
    }
}
