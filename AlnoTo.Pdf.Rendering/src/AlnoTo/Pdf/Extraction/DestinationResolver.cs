#nullable enable

using System.Collections.Generic;

using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;
using Strings;

namespace AlnoTo.Pdf.Extraction;

/// <summary>
/// Resolves PDF destinations — the <c>[pageRef /XYZ …]</c> arrays behind internal links and
/// outline entries — to 0-based page indices. A destination slot may hold the array itself, a
/// named destination (string or name), or a reference to either.
/// </summary>
public sealed class DestinationResolver
{
    private const int MaxParents = 50;

    private readonly PdfDocument document;

    private readonly IReadOnlyDictionary<int, int> pageIndexByNumber;

    /// <summary>Creates a resolver bound to the document's catalog and its page-number map.</summary>
    public DestinationResolver(
        PdfDocument document,
        IReadOnlyDictionary<int, int> pageIndexByNumber)
    {
        this.document = document;
        this.pageIndexByNumber = pageIndexByNumber;
    }

    /// <summary>
    /// Resolves a link/outline destination slot to a 0-based page index, or null when the
    /// destination cannot be pinned to a page.
    /// </summary>
    public int? ResolveDestination(PdfObject destValue)
    {
        PdfObject resolved = document.Resolver.Resolve(destValue);

        if (resolved is PdfArray arr)
            return ResolveExplicitArray(arr);

        // String names are decoded as PDF text before lookup; name objects are used as is.
        if (resolved is PdfString str)
            return ResolveNamedDestination(PdfText.DecodeString(str.Bytes));

        if (resolved is PdfName name)
            return ResolveNamedDestination(name.Value);

        return null;
    }

    /// <summary>
    /// Looks up a named destination in the catalog's <c>/Names/Dests</c> name tree or its
    /// <c>/Dests</c> dictionary, unwrapping the <c>/D</c> entry of a dictionary-form destination.
    /// </summary>
    private int? ResolveNamedDestination(string name)
    {
        PdfObject? dest = LookupNamedDestination(name);
        // A dictionary-form destination is unwrapped once; anything that is still not an array
        // yields null.
        if (dest is PdfDictionary wrapper)
            dest = document.Resolver.Resolve(wrapper[StringTable.CachedString000()]);

        if (dest is not PdfArray dArr)
            return null;

        return ResolveExplicitArray(dArr);
    }

    /// <summary>
    /// Maps an explicit destination array to the page index of its first element, which must be
    /// a page reference.
    /// </summary>
    private int? ResolveExplicitArray(PdfArray destination)
    {
        if (destination.Count == 0)
            return null;

        // Only an indirect page reference resolves. Lookup is by object number alone, so the
        // generation is ignored.
        if (destination[0] is not PdfReference pageRef ||
            !pageIndexByNumber.TryGetValue(pageRef.Id.Number, out int pageIndex))
        {
            return null;
        }

        return pageIndex;
    }

    /// <summary>
    /// Finds a named destination under the catalog: the PDF 1.2 <c>/Names/Dests</c> name tree
    /// first, then the PDF 1.1 <c>/Dests</c> dictionary.
    /// </summary>
    private PdfObject? LookupNamedDestination(string name)
    {
        ObjectResolver resolver = document.Resolver;
        PdfDictionary catalog = document.Catalog;

        if (resolver.Resolve(catalog[StringTable.CachedString001()]) is PdfDictionary names &&
            resolver.Resolve(names[StringTable.CachedString002()]) is PdfDictionary destTree)
        {
            var seen = new HashSet<int>();
            PdfObject? value = FindNamedDestination(resolver, destTree, name, seen, 0);
            // The fallback dictionary is consulted only when the tree search finds nothing.
            if (value is not null)
                return value;
        }

        return resolver.Resolve(catalog[StringTable.CachedString002()]) is PdfDictionary dests
            ? resolver.Resolve(dests[name])
            : null;
    }

    /// <summary>
    /// Recursively searches a name-tree node for <paramref name="target"/>, returning the value
    /// paired with it.
    /// </summary>
    private static PdfObject? FindNamedDestination(
        ObjectResolver resolver,
        PdfObject node,
        string target,
        HashSet<int> seen,
        int depth)
    {
        // Caps recursion at 51 levels, so a deep or malformed name tree cannot exhaust the stack;
        // deeper nodes read as not found.
        if (depth > MaxParents)
            return null;

        PdfDictionary? dict;
        if (node is PdfReference reference)
        {
            // The seen set is shared across the whole search, so a node referenced twice is
            // visited once and a reference cycle ends here. Direct dictionaries are not tracked.
            if (!seen.Add(reference.Id.Number))
                return null;
            dict = resolver.Resolve(reference) as PdfDictionary;
        }
        else
        {
            dict = node as PdfDictionary;
        }

        if (dict is null)
            return null;

        // A node with kids is treated as intermediate: its own pairs array is never read, and the
        // first matching leaf wins.
        if (resolver.Resolve(dict[StringTable.CachedString003()]) is PdfArray kids)
        {
            foreach (PdfObject kid in kids)
            {
                PdfObject? value = FindNamedDestination(resolver, kid, target, seen, depth + 1);
                if (value is not null)
                    return value;
            }

            return null;
        }

        if (resolver.Resolve(dict[StringTable.CachedString001()]) is not PdfArray names)
            return null;

        // Entries are key/value pairs; the i + 1 bound drops an unpaired trailing key, e.g. 5
        // elements give 2 pairs.
        for (int i = 0; i + 1 < names.Count; i += 2)
        {
            if (resolver.Resolve(names[i]) is PdfString key &&
                PdfText.DecodeString(key.Bytes) == target)
            {
                return resolver.Resolve(names[i + 1]);
            }
        }

        return null;
    }
}
