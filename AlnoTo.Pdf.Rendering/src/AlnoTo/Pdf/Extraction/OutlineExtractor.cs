using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;

namespace AlnoTo.Pdf.Extraction;

/// <summary>One node of the PDF bookmark tree: its title, the index of the page it jumps to (<see langword="null"/> if the destination could not be
/// resolved or the entry carries no destination), whether its sub-tree is displayed open
/// (the <c>/Count</c>-is-negative fold flag of §12.3.3), and its child bookmarks in document order. Unresolvable
/// destinations yield <see langword="null"/> rather than an exception.</summary>
public sealed record ExtractedOutline(
    string Title,
    int? DestinationPageIndex,
    bool IsOpen,
    IReadOnlyList<ExtractedOutline> Children);

/// <summary>
/// One-shot extractor of a PDF document's bookmark hierarchy (ISO 32000 §12.3.3, resolved through §12.3.2 destinations),
/// turning the catalogue's <c>/Outlines</c> tree into an <see cref="ExtractedOutline"/> forest with destinations resolved to page indices.
/// Destinations bind through <see cref="DestinationResolver"/>; a document without an outline yields an empty forest. Every failure
/// collapses to an empty list rather than an exception.
/// </summary>
public static class OutlineExtractor
{
    /// <summary>Maximum nesting depth the walker descends before degrading. Bounds stack
    /// use and total node count so a crafted self-similar outline tree can neither overflow the stack nor emit a
    /// pathological number of rows; the per-reference <c>visited</c> guard alone does not cover this.</summary>
    private const int MaximumDepth = 50;

    /// <summary>
    /// Extracts the document's outline forest from its raw bytes, destinations resolved to page indices; never throws
    /// on malformed input.
    /// </summary>
    /// <param name="pdf">The raw PDF file bytes.</param>
    /// <returns>The top-level bookmarks in document order (empty if the document has no outline or is unreadable).</returns>
    public static IReadOnlyList<ExtractedOutline> Extract(ReadOnlyMemory<byte> pdf)
    {
        try
        {
            // A load that fails or reports a non-Ok status gives an empty forest, the same as a
            // file with no outline.
            var loadResult = PdfDocument.Load(pdf);
            if (loadResult.Status is not PdfLoadStatus.Ok || loadResult.Document is not { } document)
            {
                return [];
            }

            var resolver = document.Resolver;
            var pageOrder = PageEditing.EnumeratePages(resolver, document.Catalog);
            // Maps each page's object number to its position in page order, so destinations that
            // name a page object can become zero-based indices.
            var pageIndexByNumber = new Dictionary<int, int>();
            for (var i = 0; i < pageOrder.Count; i++)
            {
                pageIndexByNumber[pageOrder[i].Number] = i;
            }

            if (resolver.Resolve(document.Catalog[PdfName.Outlines]) is not PdfDictionary outlines)
            {
                return [];
            }

            var destinations = new DestinationResolver(document, pageIndexByNumber);
            // One set is shared by the whole tree, not one per level. A node reached again through
            // any /Next or /First cycle is emitted only once.
            var visited = new HashSet<int>();
            // Top-level bookmarks are the outline root's /First chain at depth 0.
            return WalkSiblings(document, outlines[PdfName.First], destinations, visited, 0);
        }
        catch (Exception exception) when (IsNonFatal(exception))
        {
            return [];
        }
    }

    /// <summary>
    /// Walks an outline node's sibling chain (<c>/First</c> then each <c>/Next</c>) — the children of one level of the
    /// tree. The per-reference <c>visited</c> guard, which together with <see cref="MaximumDepth"/> bounds the walk of a crafted
    /// self-similar tree by the file size and nesting depth, and the per-node try/catch keep a malformed node from
    /// discarding its well-formed siblings.
    /// </summary>
    private static IReadOnlyList<ExtractedOutline> WalkSiblings(
        PdfDocument document,
        PdfObject? first,
        DestinationResolver destinations,
        HashSet<int> visited,
        int depth)
    {
        // Depth 0 is the top level. The children of a node at depth 50 come back empty, so at most
        // 51 levels are kept.
        if (depth > MaximumDepth)
        {
            return [];
        }

        var siblings = new List<ExtractedOutline>();
        var resolver = document.Resolver;
        var current = first;
        // The chain ends at a missing /Next or at a /Next that is not an indirect reference.
        while (current is PdfReference { Id.Number: var nodeNumber } reference)
        {
            if (!visited.Add(nodeNumber))
            {
                // A repeated node ends the chain rather than being skipped, because following its
                // /Next would replay the same siblings.
                break;
            }

            PdfDictionary node;
            try
            {
                if (resolver.Resolve(reference) is not PdfDictionary nodeDictionary)
                {
                    // A node that cannot be resolved ends the chain, since its /Next is
                    // unreachable.
                    break;
                }

                node = nodeDictionary;
            }
            catch (Exception exception) when (IsNonFatal(exception))
            {
                break;
            }

            try
            {
                siblings.Add(BuildNode(document, node, destinations, visited, depth));
            }
            catch (Exception exception) when (IsNonFatal(exception))
            {
                // A node whose full build throws is skipped; its siblings, reached through the resolved /Next, still
                // surface.
            }

            // /Next is read from the node resolved before the build, so the walk still advances
            // when BuildNode threw.
            current = node[PdfName.Next];
        }

        return siblings;
    }

    private static ExtractedOutline BuildNode(
        PdfDocument document,
        PdfDictionary node,
        DestinationResolver destinations,
        HashSet<int> visited,
        int depth)
    {
        var resolver = document.Resolver;

        // A title that is missing or not a string becomes an empty string, not a skipped node.
        var title = resolver.Resolve(node[PdfName.Title]) is PdfString titleString
            ? PdfText.DecodeString(titleString.Bytes)
            : string.Empty;

        var pageIndex = ResolveNodeDestination(node, resolver, destinations);

        // A negative /Count marks a closed node; /Count absent or zero renders as open.
        var isOpen = resolver.Resolve(node[PdfName.Count]) is not PdfInteger { Value: < 0 };

        var children = WalkSiblings(document, node[PdfName.First], destinations, visited, depth + 1);
        return new ExtractedOutline(title, pageIndex, isOpen, children);
    }

    /// <summary>
    /// The page index an outline node jumps to, whichever of its two equivalent entries the producer used: a direct
    /// <c>/Dest</c>, or — because a destination and a GoTo action are interchangeable in an outline item (§12.3.3 /
    /// §12.6.4.2) — a <c>/A</c> action dictionary of type <c>GoTo</c> whose <c>/D</c> carries one. Both resolve through the
    /// same resolver; a URI/Launch/named action, or no entry, yields <see langword="null"/>.
    /// </summary>
    private static int? ResolveNodeDestination(PdfDictionary node, ObjectResolver resolver, DestinationResolver destinations)
    {
        // When /A is present it wins over /Dest. A non-GoTo action yields null even if /Dest also
        // exists.
        if (resolver.Resolve(node[PdfName.A]) is PdfDictionary action)
        {
            return resolver.Resolve(action[PdfName.S]) is PdfName { Value: "GoTo" }
                ? destinations.ResolveDestination(action[PdfName.D])
                : null;
        }

        return node.ContainsKey(PdfName.Dest) ? destinations.ResolveDestination(node[PdfName.Dest]) : null;
    }

    /// <summary>
    /// Out-of-memory and stack-overflow exceptions are the only ones allowed to propagate.
    /// </summary>
    private static bool IsNonFatal(Exception exception) => exception is not (OutOfMemoryException or StackOverflowException);
}
