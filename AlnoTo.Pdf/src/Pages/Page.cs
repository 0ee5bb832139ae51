using System;
using System.Collections.Generic;
using System.IO;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;

namespace AlnoTo.Pdf.Pages;

/// <summary>
/// A page rectangle in PDF coordinates: <c>[llx, lly, urx, ury]</c>.
/// </summary>
public sealed record PdfRectangle(double Left, double Bottom, double Right, double Top);

/// <summary>
/// Shared editable-page helpers used by both form filling and classic annotations:
/// content-stream reading with inherited ancestor attributes, resource-dictionary
/// manipulation, and content/annotation array editing.
/// </summary>
public static class PageEditing
{
    /// <summary>
    /// Bounds both the page-tree recursion and the parent-chain walks, so a cyclic or very deep
    /// tree ends instead of looping or overflowing the stack.
    /// </summary>
    private const int MaxDepth = 50;

    /// <summary>
    /// Concatenates a page's (possibly multiple) decoded content streams into one
    /// byte buffer separated by <c>\n</c>. Streams whose filters the decoder does
    /// not support are skipped (undecodable content cannot be safely re-encoded).
    /// A total output cap of <paramref name="maxTotalBytes"/> bounds memory.
    /// </summary>
    public static byte[] CollectContentBytes(ObjectResolver resolver, PdfDictionary page, long maxTotalBytes, long maxBytesPerStream)
    {
        var streams = new List<PdfStream>();
        PdfObject? contents = resolver.Resolve(page["Contents"]);
        switch (contents)
        {
            case PdfStream single:
                streams.Add(single);
                break;
            case PdfArray array:
            {
                foreach (PdfObject item in array)
                {
                    if (resolver.Resolve(item) is PdfStream stream)
                    {
                        streams.Add(stream);
                    }
                }

                break;
            }
        }

        if (streams.Count == 0)
        {
            return Array.Empty<byte>();
        }

        using var buffer = new MemoryStream();
        long total = 0;
        foreach (PdfStream stream in streams)
        {
            // The cap is checked before each stream, so a stream that crosses it is still written
            // whole; output can exceed maxTotalBytes by one stream plus its separator.
            if (total >= maxTotalBytes)
            {
                break;
            }

            try
            {
                byte[] decoded = PdfStreamDecoder.Decode(stream, resolver.Resolve, resolver.Options.Filters, maxBytesPerStream);
                buffer.Write(decoded);
                // The separator keeps the last token of one stream from fusing with the first
                // token of the next.
                buffer.WriteByte((byte)'\n');
                total += decoded.Length + 1;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
            {
                // Undecodable per-stream (unsupported filters): skip rather than poison the whole page.
            }
        }

        return buffer.ToArray();
    }

    /// <summary>Collects page object identifiers in document order, tolerating malformed/corrupt page trees.</summary>
    public static IReadOnlyList<PdfObjectId> EnumeratePages(ObjectResolver resolver, PdfDictionary catalog)
    {
        var result = new List<PdfObjectId>();
        // Keyed by object number alone (generation ignored); stops cycles and stops a page reached
        // twice from being listed twice.
        var visited = new HashSet<int>();
        Walk(catalog["Pages"], 0);
        return result;

        void Walk(PdfObject? nodeRef, int depth)
        {
            // Only indirect references are followed, so direct dictionaries inside /Kids are
            // skipped.
            if (nodeRef is not PdfReference reference || depth > MaxDepth || !visited.Add(reference.Id.Number))
            {
                return;
            }

            if (resolver.GetObject(reference.Id) is not PdfDictionary node)
            {
                return;
            }

            // A node whose /Kids resolves to an array is an intermediate node; otherwise
            // Type=Page or presence of /MediaBox marks a page node.
            if (resolver.Resolve(node["Kids"]) is PdfArray kids)
            {
                foreach (PdfObject child in kids)
                {
                    Walk(child, depth + 1);
                }

                return;
            }

            // && binds tighter than ||, so either /Type Page or a /MediaBox is enough.
            if (resolver.Resolve(node["Type"]) is PdfName type && type.Value == "Page" || node.ContainsKey("MediaBox"))
            {
                result.Add(reference.Id);
            }
        }
    }

    /// <summary>Computes the next free object number from everything referenced in the document (trailer Size, Root, page tree, annotations).</summary>
    public static int NextObjectNumber(PdfDocument doc, ObjectResolver resolver)
    {
        // /Size is already one past the highest number; with no /Size the scan starts at 1.
        int max = doc.Trailer["Size"] is PdfInteger size ? (int)size.Value : 1;
        if (doc.Trailer["Root"] is PdfReference root)
        {
            max = Math.Max(max, root.Id.Number + 1);
        }

        // Scanning the pages catches numbers beyond a stale /Size.
        foreach (PdfObjectId id in EnumeratePages(resolver, doc.Catalog))
        {
            max = Math.Max(max, id.Number + 1);
            if (resolver.GetObject(id) is not PdfDictionary page)
            {
                continue;
            }

            if (resolver.Resolve(page["Annots"]) is PdfArray annots)
            {
                foreach (PdfObject item in annots)
                {
                    // Only indirect entries carry an object number; direct annotations add nothing
                    // here.
                    if (item is PdfReference annotRef)
                    {
                        max = Math.Max(max, annotRef.Id.Number + 1);
                    }

                    if (resolver.Resolve(item) is PdfDictionary annot && resolver.Resolve(annot["AP"]) is PdfDictionary ap)
                    {
                        foreach (var (_, appearanceEntry) in ap.Entries)
                        {
                            // Each /AP entry is either a stream reference or a dictionary of state
                            // streams, so one level of nesting is scanned.
                            max = Math.Max(max, ReferenceMax(appearanceEntry));
                            if (appearanceEntry is PdfDictionary substates)
                            {
                                foreach (var (_, substate) in substates.Entries)
                                {
                                    max = Math.Max(max, ReferenceMax(substate));
                                }
                            }
                        }
                    }
                }
            }
        }

        return max;
    }

    /// <summary>Effective MediaBox with ancestor inheritance, defaulting to US Letter when absent.</summary>
    public static (double, double, double, double) MediaBox(ObjectResolver resolver, PdfDictionary page)
    {
        PdfDictionary? current = page;
        // depth++ <= MaxDepth allows the page plus up to 50 ancestors.
        for (int depth = 0; current is not null && depth++ <= MaxDepth; current = resolver.Resolve(current["Parent"]) as PdfDictionary)
        {
            // A box without exactly four entries is skipped and the search moves to the parent;
            // non-numeric entries read as 0.
            if (resolver.Resolve(current["MediaBox"]) is PdfArray box && box.Count == 4)
            {
                return (Number(box[0]), Number(box[1]), Number(box[2]), Number(box[3]));
            }
        }

        // 612 x 792 points is 8.5 x 11 inches at 72 points per inch.
        return (0, 0, 612, 792);
    }

    /// <summary>Effective (ancestor-inherited) resource dictionary, or <c>null</c> when absent.</summary>
    public static PdfDictionary? EffectiveResources(ObjectResolver resolver, PdfDictionary page)
    {
        PdfDictionary? current = page;
        for (int depth = 0; current is not null && depth++ <= MaxDepth; current = resolver.Resolve(current["Parent"]) as PdfDictionary)
        {
            // The nearest dictionary wins outright; ancestor dictionaries are not merged.
            if (resolver.Resolve(current["Resources"]) is PdfDictionary resources)
            {
                return resources;
            }
        }

        return null;
    }

    /// <summary>
    /// Copy-on-write merge of new entries into a page's effective resources: a new
    /// <c>/Resources</c> dictionary is created on the page copying the inherited set,
    /// then <paramref name="entries"/> (keyed by resource name, e.g. "F12" or "GS1")
    /// are added under the given category (e.g. "Font", "ExtGState").
    /// </summary>
    public static void MergeResourceEntries(ObjectResolver resolver, PdfDictionary page, string category, PdfDictionary entries)
    {
        PdfDictionary? effective = EffectiveResources(resolver, page);
        // Copying leaves an inherited or shared dictionary untouched, so other pages using it see
        // no change.
        var newResources = effective is null ? new PdfDictionary() : Copy(effective);
        // The category is copied too, because it may be shared through a reference. Incoming names
        // overwrite existing ones with the same key.
        var categoryDictionary = resolver.Resolve(newResources[category]) is PdfDictionary existing ? Copy(existing) : new PdfDictionary();
        foreach (var (name, value) in entries.Entries)
        {
            categoryDictionary[name] = value;
        }

        newResources[category] = categoryDictionary;
        // Written as a direct dictionary on the page, replacing any /Resources reference there.
        page["Resources"] = newResources;
    }

    /// <summary>Replaces a page's content with the given content streams prepended/appended.</summary>
    public static void SetContents(ObjectResolver resolver, PdfDictionary page, IReadOnlyList<PdfReference> prepend, IReadOnlyList<PdfReference> append)
    {
        var array = new PdfArray();
        foreach (PdfReference p in prepend)
        {
            array.Add(p);
        }

        // An existing array's items are carried over as they stand; a missing /Contents leaves
        // only prepend and append.
        switch (resolver.Resolve(page["Contents"]))
        {
            case PdfArray existingArray:
                foreach (PdfObject item in existingArray)
                {
                    array.Add(item);
                }

                break;
            case not null:
                // A single stream is carried over only through its indirect reference.
                if (page["Contents"] is PdfReference existingRef)
                {
                    array.Add(existingRef);
                }

                break;
        }

        foreach (PdfReference a in append)
        {
            array.Add(a);
        }

        // Always stored as a direct array; an earlier indirect array object is not modified.
        page["Contents"] = array;
    }

    /// <summary>Appends an annotation reference to the page's (possibly absent or indirect) <c>/Annots</c> array.</summary>
    public static void AppendAnnotation(ObjectResolver resolver, PdfDictionary page, PdfReference annotRef)
    {
        // A new array is built so an indirect /Annots array referenced elsewhere stays unchanged.
        var array = new PdfArray();
        if (resolver.Resolve(page["Annots"]) is PdfArray existing)
        {
            foreach (PdfObject item in existing)
            {
                array.Add(item);
            }
        }

        array.Add(annotRef);
        page["Annots"] = array;
    }

    /// <summary>Shallow copy of a dictionary (entries only, no shared references mutated).</summary>
    public static PdfDictionary Copy(PdfDictionary source)
    {
        // Values are shared, not cloned: nested dictionaries in the copy are the same instances as
        // in the source.
        var copy = new PdfDictionary();
        foreach (var (key, value) in source.Entries)
        {
            copy[key] = value;
        }

        return copy;
    }

    /// <summary>Integer or real value as a <see cref="double"/>.</summary>
    public static double Number(PdfObject? value) => value switch
    {
        PdfInteger i => i.Value,
        PdfReal r => r.Value,
        _ => 0,
    };

    /// <summary>Object number following the one referenced by <paramref name="value"/>, or 0 when it isn't a reference.</summary>
    internal static int ReferenceMax(PdfObject? value) => value is PdfReference reference ? reference.Id.Number + 1 : 0;
}
