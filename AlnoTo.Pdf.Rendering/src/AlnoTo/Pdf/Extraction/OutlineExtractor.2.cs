/*
 * Loads a PDF and turns its outline tree into nested ExtractedOutline records. Extract maps each
 * page's object number to its 0-based position, then walks the sibling chain that starts at the
 * outline root's First entry. BuildOutline reads each item's title, destination and open state,
 * then recurses into the item's own First chain one level deeper. One set of visited object
 * numbers is shared across the whole walk, so an item reached a second time ends its chain instead
 * of looping. A failed load or resolution gives an empty list or ends a chain; an item whose
 * building fails is dropped.
 */
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;

namespace AlnoTo.Pdf.Extraction;

/// <summary>
/// A PDF outline (bookmark) item with its title, destination page and child items.
/// </summary>
public sealed record ExtractedOutline(string Title, int? DestinationPageIndex, bool IsOpen, IReadOnlyList<ExtractedOutline> Children);

/// <summary>
/// Extracts the PDF document outline (bookmarks) from
/// <c>/Root/Outlines</c>, resolving destinations to 0-based page indexes. Malformed trees or destinations
/// are skipped.
/// </summary>
public static class OutlineExtractor
{
	/// <summary>
	/// Recursion cap: WalkSiblings returns nothing once depth exceeds 50, so levels 0 through 50
	/// are kept and anything deeper is cut off.
	/// </summary>
	private const int MaxOutlineDepth = 50;

	/// <summary>
	/// Parses the outline tree.
	/// </summary>
	/// <param name="pdf">The complete PDF document bytes.</param>
	/// <returns>The top-level outline items (empty when there is no outline or the document cannot be loaded).</returns>
	public static IReadOnlyList<ExtractedOutline> Extract(ReadOnlyMemory<byte> pdf)
	{
		try
		{
			PdfLoadResult load = PdfDocument.Load(pdf);
			if (load.Status != PdfLoadStatus.Success || load.Document is not { } document)
			{
				return Array.Empty<ExtractedOutline>();
			}

			ObjectResolver resolver = document.Resolver;
			IReadOnlyList<PdfObjectId> pageIds = PageEditing.EnumeratePages(resolver, document.Catalog);
			// Keyed by object number only, ignoring generation, so two pages sharing a number keep
			// the later index.
			var pageIndexByNumber = new Dictionary<int, int>();
			for (int index = 0; index < pageIds.Count; index++)
			{
				pageIndexByNumber[pageIds[index].Number] = index;
			}

			if (resolver.Resolve(document.Catalog["Outlines"]) is not PdfDictionary outlines)
			{
				return Array.Empty<ExtractedOutline>();
			}

			DestinationResolver destinationResolver = new DestinationResolver(document, pageIndexByNumber);
			var visited = new HashSet<int>();
			// The walk starts at depth 0 with an empty visited set.
			return WalkSiblings(document, outlines["First"], destinationResolver, visited, 0);
		}
		catch (Exception exception) when (IsRecoverable(exception))
		{
			return Array.Empty<ExtractedOutline>();
		}
	}

	private static IReadOnlyList<ExtractedOutline> WalkSiblings(PdfDocument document, PdfObject? first, DestinationResolver destinationResolver, HashSet<int> visited, int depth)
	{
		if (depth > MaxOutlineDepth)
		{
			return Array.Empty<ExtractedOutline>();
		}

		var results = new List<ExtractedOutline>();
		ObjectResolver resolver = document.Resolver;
		PdfObject? current = first;
		while (current is PdfReference reference)
		{
			// Add returns false for a number seen anywhere earlier in the walk, including in
			// another branch, so that chain stops here.
			if (!visited.Add(reference.Id.Number))
			{
				break;
			}

			PdfDictionary item;
			try
			{
				// A non-dictionary item ends the chain because its Next entry cannot be read.
				if (resolver.Resolve(reference) is not PdfDictionary resolved) break;
				item = resolved;
			}
			catch (Exception exception) when (IsRecoverable(exception))
			{
				break;
			}

			try
			{
				// A recoverable failure while building skips only this item, and its Next is still
				// followed; its number stays in visited.
				results.Add(BuildOutline(document, item, destinationResolver, visited, depth));
			}
			catch (Exception exception) when (IsRecoverable(exception))
			{
			}

			current = item["Next"];
		}

		return results;
	}

	private static ExtractedOutline BuildOutline(PdfDocument document, PdfDictionary item, DestinationResolver destinationResolver, HashSet<int> visited, int depth)
	{
		ObjectResolver resolver = document.Resolver;
		// A missing or non-string title becomes an empty string.
		string title = resolver.Resolve(item["Title"]) is PdfString titleString ? PdfText.DecodeString(titleString.Bytes) : "";

		int? destination = null;
		// When A resolves to a dictionary it takes precedence and Dest is never read; only GoTo
		// actions give a destination, other types leave it null.
		if (resolver.Resolve(item["A"]) is PdfDictionary action)
		{
			if (resolver.Resolve(action["S"]) is PdfName actionType && actionType.Value == "GoTo")
			{
				destination = destinationResolver.ResolveDestination(action["D"]);
			}
		}
		else if (item.ContainsKey("Dest"))
		{
			destination = destinationResolver.ResolveDestination(item["Dest"]);
		}

		// Only a negative integer Count marks the item closed: Count -3 gives false, while 2 or a
		// missing Count gives true.
		bool isOpen = !(resolver.Resolve(item["Count"]) is PdfInteger count && count.Value < 0);
		IReadOnlyList<ExtractedOutline> children = WalkSiblings(document, item["First"], destinationResolver, visited, depth + 1);
		return new ExtractedOutline(title, destination, isOpen, children);
	}

	private static bool IsRecoverable(Exception exception)
	{
		// Every exception except these two is treated as recoverable.
		return exception is not (OutOfMemoryException or StackOverflowException);
	}
}
