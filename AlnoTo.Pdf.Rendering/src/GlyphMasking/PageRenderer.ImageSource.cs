using System;
using System.Collections.Generic;

using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Extraction;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;

using Strings;

namespace GlyphMasking
{
    /// <summary>Image-XObject fetcher: resolves an XObject name on the page's resource scopes into a decoded <see cref="GlyphRunKey"/> (cached per XObject).</summary>
    internal sealed class PageImageCache
    {
        private readonly ObjectResolver resolver;
        private readonly Dictionary<string, PdfStream> streams;
        /// <summary>
        /// Null results are cached too, so an image that failed to decode is not decoded again.
        /// </summary>
        private readonly Dictionary<string, GlyphRunKey?> images = new Dictionary<string, GlyphRunKey?>(StringComparer.Ordinal);

        private PageImageCache(ObjectResolver resolver, Dictionary<string, PdfStream> streams)
        {
            this.resolver = resolver;
            this.streams = streams;
        }

        /// <summary>Builds the image-XObject lookup for page <paramref name="pageIndex" />; an out-of-range index or broken resources yield an empty source.</summary>
        /// <param name="document"> The opened document.</param>
        /// <param name="pageIndex"> The zero-based page number.</param>
        /// <returns> The image source.</returns>
        public static PageImageCache Create(PdfDocument document, int pageIndex)
        {
            var streams = new Dictionary<string, PdfStream>(StringComparer.Ordinal);
            var resolver = document.Resolver;

            try
            {
                IReadOnlyList<PdfObjectId> pages = PageEditing.EnumeratePages(resolver, document.Catalog);

                // An out-of-range index or a page object that is not a dictionary yields an empty
                // source instead of throwing, so every lookup on it returns null.
                if ((pageIndex < 0 || pageIndex >= pages.Count || resolver.GetObject(pages[pageIndex]) is not PdfDictionary pageDictionary))
                    return new PageImageCache(resolver, streams);

                foreach (var (scope, resources) in ResourceWalker.CollectResources(resolver, PageEditing.EffectiveResources(resolver, pageDictionary)))
                {
                    if (resolver.Resolve(resources[StringTable.CachedString012()]) is not PdfDictionary xObjects)
                        continue;

                    foreach (KeyValuePair<string, PdfObject> entry in xObjects.Entries)
                    {
                        entry.Deconstruct(out var name, out var value);
                        if (resolver.Resolve(value) is not PdfStream stream)
                            continue;

                        string? subtype = (resolver.Resolve(stream.Dictionary[StringTable.CachedString013()]) as PdfName)?.Value;
                        var maskFlag = resolver.Resolve(stream.Dictionary[StringTable.CachedString060()]) as PdfBoolean;
                        bool isMask = maskFlag is not null && maskFlag.Value;
                        // Only streams whose subtype name matches and whose boolean flag is not
                        // true are kept; a missing or non-boolean flag counts as false.
                        if (subtype != StringTable.CachedString090() || isMask)
                            continue;

                        // Keys are qualified by scope, so the same name in nested resource scopes
                        // is stored separately; a repeated scope and name pair keeps the last
                        // stream seen.
                        streams[ResourceWalker.JoinPath(scope, name)] = stream;
                    }
                }
            }
            catch (Exception ex) when (IsRecoverable(ex)) { }

            // After a recoverable failure the streams gathered so far are kept, so a page with
            // partly broken resources still serves its earlier images.
            return new PageImageCache(resolver, streams);
        }

        /// <summary>Resolves an XObject by name, walking from the given resource scope outwards to the page.</summary>
        /// <param name="scope"> The resource-scope key of the innermost scope.</param>
        /// <param name="resourceName"> The XObject resource name.</param>
        /// <returns> A decoded image, or <see langword="null"/> when the name is unknown or undecodable.</returns>
        public GlyphRunKey? FindImage(string scope, string resourceName)
        {
            // The first path that holds the name wins, so a nearer scope hides an outer entry with
            // the same name.
            foreach (string path in ResourceWalker.EnumerateParentPaths(scope))
            {
                string key = ResourceWalker.JoinPath(path, resourceName);
                if (streams.ContainsKey(key))
                    return GetImage(key);
            }

            return null;
        }

        /// <summary>Decodes (and caches by scope-qualified XObject key) one image XObject; undecodable pixel codecs yield null.</summary>
        /// <param name="key"> The scope-qualified XObject key.</param>
        /// <returns> A decoded image or <see langword="null"/>.</returns>
        public GlyphRunKey? GetImage(string key)
        {
            // A cached null is returned as is, which keeps a failing codec from running again on
            // each draw.
            if (images.TryGetValue(key, out GlyphRunKey? cached))
                return cached;

            GlyphRunKey? image = null;
            if (streams.TryGetValue(key, out var stream))
            {
                try
                {
                    (int, int, byte[])? decoded = ImageExporter.TryDecodeRgba(resolver, stream);
                    if (decoded.HasValue)
                        image = new GlyphRunKey(decoded.Value.Item1, decoded.Value.Item2, decoded.Value.Item3);
                }
                catch (Exception ex) when (IsRecoverable(ex))
                {
                    image = null;
                }
            }

            images[key] = image;
            return image;
        }

        private static bool IsRecoverable(Exception exception)
        {
            // Every exception except out-of-memory and stack overflow is treated as recoverable.
            if (exception is OutOfMemoryException || exception is StackOverflowException)
                return false;

            return true;
        }
    }
}
