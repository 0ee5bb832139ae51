using System;
using System.Collections.Generic;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Writer;
using Resources;

namespace AlnoTo.Pdf.Pages;

/// <summary>Recursive deep copy of PdfObjects; resolves PdfReference through <see cref="PdfDocument.Resolver"/>.</summary>
public static class ObjectGraphCopy
{
    /// <summary>Maximum recursion depth. Beyond it <see cref="PdfNull.Instance"/> will be returned; this protects against cyclic references that the <c>map</c> did not catch.</summary>
    public const int MaxDepth = 100;

    /// <summary>Limit on the ancestor chain in <see cref="FindInheritedValue"/> so that a <c>Parent</c> cycle in malicious input cannot hang the walk.</summary>
    public const int MaxParentChainDepth = 50;

    /// <summary>
    /// Copies an indirectly addressable object (typically a page node or font) including its indirect dependencies. For each
    /// <see cref="PdfReference"/> the resolved object will be recursively copied into <paramref name="target"/>; the old
    /// ID is mapped to the new reference via <paramref name="map"/>.
    /// </summary>
    public static PdfObject CopyValue(PdfDocument source, PdfObject? value, PdfObjectStore target, Dictionary<int, PdfReference> map, int depth)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(map);

        return Copy(source, value, target, map, depth);
    }

    private static PdfObject Copy(PdfDocument source, PdfObject? value, PdfObjectStore target, Dictionary<int, PdfReference> map, int depth)
    {
        // Null becomes PdfNull so copied dictionary and array entries always hold an object.
        if (value is null) return PdfNull.Instance;
        return value is PdfReference reference
            ? CopyReference(source, reference, target, map, depth)
            : CopyNode(source, value, target, map, depth);
    }

    private static PdfObject CopyReference(PdfDocument source, PdfReference reference, PdfObjectStore target, Dictionary<int, PdfReference> map, int depth)
    {
        // Keyed by object number alone, so two references that differ only in generation share one
        // copy.
        if (map.TryGetValue(reference.Id.Number, out var existing)) return existing;
        var copied = target.Reserve();
        // Registering the reserved reference before resolving lets a cycle back to this object hit
        // the lookup above and get the reservation, instead of recursing until MaxDepth.
        map[reference.Id.Number] = copied;

        PdfObject? resolved;
        try { resolved = source.Resolver.GetObject(reference.Id); }
        // Missing or damaged objects (dangling reference inside the copied graph) do not abort the copy; a partial copy is preferable.
        catch (Exception ex) when (IsRecoverable(ex)) { resolved = null; }
        // The reserved slot is always filled, with PdfNull when resolution failed or yielded
        // nothing, so references handed out for it never point at an empty entry.
        target.Set(copied, resolved is null ? PdfNull.Instance : CopyNode(source, resolved, target, map, depth + 1));
        return copied;
    }

    /// <summary>Copies an inline literal in a target store (replaces indirect references with new store references).</summary>
    public static PdfObject CopyInline(PdfDocument source, PdfObject value, PdfObjectStore target, Dictionary<int, PdfReference> map, int depth)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(value);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(map);
        return CopyNode(source, value, target, map, depth);
    }

    private static PdfObject CopyNode(PdfDocument source, PdfObject value, PdfObjectStore target, Dictionary<int, PdfReference> map, int depth)
    {
        // Past the limit the node becomes PdfNull: with a start depth of 0, a node reached at
        // depth 101 is dropped while its ancestors stay copied.
        if (depth > MaxDepth) return PdfNull.Instance;
        switch (value)
        {
            case PdfReference reference:
                return CopyReference(source, reference, target, map, depth);
            case PdfDictionary dictionary:
            {
                var copy = new PdfDictionary();
                foreach (var (k, v) in dictionary.Entries) copy[k] = Copy(source, v, target, map, depth + 1);
                return copy;
            }
            case PdfArray array:
            {
                var copy = new PdfArray();
                foreach (var item in array) copy.Add(Copy(source, item, target, map, depth + 1));
                return copy;
            }
            case PdfStream stream: // Stream reached inside a dictionary or array graph.
                // The stream dictionary is copied one level deeper, so its references are remapped
                // into the target like any other entry.
                // Past the limit the dictionary comes back as PdfNull, and the stream is dropped with it.
                return CopyNode(source, stream.Dictionary, target, map, depth + 1) is PdfDictionary copiedDictionary
                    ? new PdfStream(copiedDictionary, stream.RawData.ToArray())
                    : PdfNull.Instance;
            default:
                return value; // numbers, strings, names, booleans, null — they do not need copying.
        }
    }

    /// <summary>Inherited value of the page: walks the page's Parent chain (starting at its parent) until an ancestor has <paramref name="key"/>, otherwise <c>null</c>. Depth guard against Parent cycles of malicious input.</summary>
    public static PdfObject? FindInheritedValue(PdfDocument source, PdfDictionary page, string key)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(page);
        // The walk starts at the page's parent, so a key present on the page dictionary itself is
        // never returned here.
        var current = source.Resolver.Resolve(page[StringTable.bI()]) as PdfDictionary;
        var seen = 0;
        // The post-increment compares before counting, so at most MaxParentChainDepth + 1
        // ancestors (51) are examined before giving up with null.
        while (current is not null && seen++ <= MaxParentChainDepth)
        {
            if (current.ContainsKey(key)) return current[key];
            current = source.Resolver.Resolve(current[StringTable.bI()]) as PdfDictionary;
        }
        return null;
    }

    /// <summary>
    /// Only out-of-memory and stack overflow count as fatal; any other exception from the resolver
    /// turns the target object into PdfNull.
    /// </summary>
    public static bool IsRecoverable(Exception exception) => exception is not OutOfMemoryException and not StackOverflowException;
}
