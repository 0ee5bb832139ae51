using System;
using System.Collections.Generic;
using AlnoTo.Pdf.Extraction;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;

namespace AlnoTo.Pdf.Rendering;

/// <summary>
/// Per-page envelope of renderable image XObjects (non-mask Image streams), each
/// decoded at most once on demand: the Do drawer resolves decoded images through
/// this cache instead of re-walking the resource graph for every draw operation.
/// Build is tolerant — any structural problem yields an empty set, so image-free
/// pages pay nothing and a page never fails to load because of an image.
/// </summary>
internal sealed class RenderImageSet
{
    private readonly ObjectResolver _resolver;
    private readonly Dictionary<string, PdfStream> _streams;
    /// <summary>
    /// Holds null results as well as decoded images, so a stream that fails to decode is attempted
    /// only once per set.
    /// </summary>
    private readonly Dictionary<string, RenderImage> _cache = new(StringComparer.Ordinal);

    private RenderImageSet(ObjectResolver resolver, Dictionary<string, PdfStream> streams)
    {
        _resolver = resolver;
        _streams = streams;
    }

    public static RenderImageSet Build(PdfDocument document, int pageIndex)
    {
        var streams = new Dictionary<string, PdfStream>(StringComparer.Ordinal);
        ObjectResolver resolver = document.Resolver;
        try
        {
            IReadOnlyList<PdfObjectId> pages = PageEditing.EnumeratePages(resolver, document.Catalog);
            if (pageIndex < 0 || pageIndex >= pages.Count
                || resolver.GetObject(pages[pageIndex]) is not PdfDictionary page)
            {
                // An out-of-range index or a page that is not a dictionary yields an empty set
                // rather than an error.
                return new RenderImageSet(resolver, streams);
            }
            PdfDictionary resources = PageEditing.EffectiveResources(resolver, page);
            foreach ((string scopeChain, PdfDictionary scopeRes) in FormResourceScopes.Enumerate(resolver, resources))
            {
                if (resolver.Resolve(scopeRes["XObject"]) is not PdfDictionary xobjects)
                {
                    continue;
                }
                foreach ((string name, PdfObject value) in xobjects.Entries)
                {
                    if (resolver.Resolve(value) is not PdfStream image)
                    {
                        continue;
                    }
                    string? subtype = (resolver.Resolve(image.Dictionary["Subtype"]) as PdfName)?.Value;
                    // Only a literal true counts as a mask; a missing or non-boolean ImageMask is
                    // treated as false.
                    bool mask = resolver.Resolve(image.Dictionary["ImageMask"]) is PdfBoolean m && m.Value;
                    if (subtype == "Image")
                    {
                        // The scope chain is part of the key, so equal names in different forms
                        // stay distinct; a repeated key keeps the last stream. A masked image is
                        // kept as a null entry so it still shadows outer scopes.
                        streams[FormResourceScopes.Key(scopeChain, name)] = mask ? null! : image;
                    }
                }
            }
        }
        catch (Exception exception) when (IsRecoverable(exception))
        {
        }
        // After a recoverable failure partway through the walk, the streams gathered so far are
        // still returned.
        return new RenderImageSet(resolver, streams);
    }

    /// <summary>Decoded image for a resource name resolved with the form-nesting
    /// lookup chain, or null when undecodable or masked (falls back to the
    /// visible approximation).</summary>
    public RenderImage? TryGet(string? xobjectPath, string resourceName)
    {
        // The first level in the chain whose key was collected wins; later levels are not
        // consulted.
        foreach (string level in FormResourceScopes.LookupChain(xobjectPath))
        {
            string key = FormResourceScopes.Key(level, resourceName);
            if (_streams.ContainsKey(key))
            {
                return TryGet(key);
            }
        }
        return null;
    }

    public RenderImage? TryGet(string resourceName)
    {
        if (_cache.TryGetValue(resourceName, out RenderImage? cached))
        {
            return cached;
        }
        RenderImage? decoded = null;
        if (_streams.TryGetValue(resourceName, out PdfStream? stream) && stream is not null)
        {
            try
            {
                if (ImageExporter.TryDecodeRgba(_resolver, stream) is (int width, int height, var rgba))
                {
                    decoded = new RenderImage(width, height, rgba);
                }
            }
            catch (Exception exception) when (IsRecoverable(exception))
            {
                decoded = null;
            }
        }
        _cache[resourceName] = decoded;
        return decoded;
    }

    /// <summary>
    /// Every other exception is treated as a damaged image.
    /// </summary>
    private static bool IsRecoverable(Exception exception) =>
        exception is not (StackOverflowException or OutOfMemoryException);
}
