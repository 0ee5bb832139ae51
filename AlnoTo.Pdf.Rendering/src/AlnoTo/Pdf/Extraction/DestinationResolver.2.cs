/*
 * Maps a PDF destination to a 0-based page index. An explicit destination array is matched by the
 * object number of its first element, using the supplied map. A string or name is looked up first
 * in the catalog /Names /Dests name tree and then in the legacy catalog /Dests dictionary. A found
 * dictionary entry is replaced by its /D value before the same array lookup.
 */
using System.Collections.Generic;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Pages;

namespace AlnoTo.Pdf.Extraction;

/// <summary>
/// Resolves document destinations to page indices using the catalog name
/// tree (<c>/Names /Dests</c>) or the legacy <c>/Dests</c> dictionary.
/// </summary>
public sealed class DestinationResolver
{
    private const int MaxNameTreeDepth = 50;
    private readonly PdfDocument _document;
    /// <summary>
    /// Keyed by page object number only, so the generation of a destination's page reference is
    /// ignored.
    /// </summary>
    private readonly IReadOnlyDictionary<int, int> _pageIndexByNumber;

    public DestinationResolver(PdfDocument document, IReadOnlyDictionary<int, int> pageIndexByNumber)
    {
        _document = document;
        _pageIndexByNumber = pageIndexByNumber;
    }

    /// <summary>
    /// Returns the 0-based target page index for an explicit destination or named destination.
    /// </summary>
    public int? ResolveDestination(PdfObject destValue)
    {
        var d = _document.Resolver.Resolve(destValue);

        // Explicit destination array: [page_ref /XYZ ...]
        if (d is PdfArray array)
            return PageIndexFromExplicitDest(array);

        // Named destination
        if (d is PdfString s)
            return ResolvePageIndexForName(PdfText.DecodeString(s.Bytes));
        if (d is PdfName nd)
            return ResolvePageIndexForName(nd.Value);

        return null;
    }

    private int? ResolvePageIndexForName(string destName)
    {
        var actionOrDest = ResolveNamedDestination(destName);

        // Catalog.Names.Dests entries can be action dicts: {S /GoTo D [...]}
        if (actionOrDest is PdfDictionary tdict)
        {
            // Whatever /D resolves to must be an array, or the name yields null.
            var dNode = _document.Resolver.Resolve(tdict["D"]);
            actionOrDest = dNode;
        }

        if (actionOrDest is PdfArray arr1)
            return PageIndexFromExplicitDest(arr1);

        return null;
    }

    private int? PageIndexFromExplicitDest(PdfArray dest)
    {
        // Only a first element that is an indirect reference to a mapped page gives an index, so
        // an integer page number there yields null.
        if (dest.Count == 0) return null;

        // First element is typically a page reference
        if (dest[0] is PdfReference pageRef && _pageIndexByNumber.TryGetValue(pageRef.Id.Number, out var pi))
            return pi;

        return null;
    }

    private PdfObject? ResolveNamedDestination(string name)
    {
        // 1. Check catalog /Names /Dests (PDF 1.2+ name tree)
        var names = _document.Resolver.Resolve(_document.Catalog["Names"]) as PdfDictionary;
        var dests = names != null ? _document.Resolver.Resolve(names["Dests"]) as PdfDictionary : null;
        if (dests != null)
        {
            // A fresh visited set per lookup; a miss in the tree still falls through to the legacy
            // dictionary below.
            var result = WalkNameTree(_document.Resolver, dests, name, new HashSet<int>(), 0);
            if (result != null) return result;
        }

        // 2. Check catalog /Dests (PDF 1.1 legacy dictionary)
        var legacyDests = _document.Resolver.Resolve(_document.Catalog["Dests"]) as PdfDictionary;
        return legacyDests != null ? _document.Resolver.Resolve(legacyDests[name]) : null;
    }

    private static PdfObject? WalkNameTree(ObjectResolver resolver, PdfObject node, string name, HashSet<int> visited, int depth)
    {
        if (depth > MaxNameTreeDepth)
            return null;

        PdfDictionary? dict;
        if (node is PdfReference r)
        {
            // A repeated object number is skipped, so shared or cyclic nodes are walked once per
            // lookup; direct dictionaries are not tracked, only bounded by the depth cap.
            if (!visited.Add(r.Id.Number)) return null;  // cycle guard
            dict = resolver.Resolve(r) as PdfDictionary;
        }
        else
        {
            dict = node as PdfDictionary;
        }
        if (dict == null) return null;

        // A node with /Kids is treated as intermediate: its own /Names is never checked, and
        // /Limits is not used, so every kid is searched in order until one returns non-null.
        var kids = resolver.Resolve(dict["Kids"]) as PdfArray;
        if (kids != null)
        {
            foreach (var kid in kids)
            {
                var found = WalkNameTree(resolver, kid, name, visited, depth + 1);
                if (found != null) return found;
            }
            return null;
        }

        var namesArr = resolver.Resolve(dict["Names"]) as PdfArray;
        if (namesArr != null)
        {
            // Flat key/value pairs; i + 1 < Count drops a trailing unpaired key, e.g. Count 5
            // checks keys at 0 and 2 only.
            for (int i = 0; i + 1 < namesArr.Count; i += 2)
            {
                if (resolver.Resolve(namesArr[i]) is PdfString key && PdfText.DecodeString(key.Bytes) == name)
                    return resolver.Resolve(namesArr[i + 1]);
            }
        }

        return null;
    }
}
