/*
 * Turns the named shading and pattern resources of one page into fill sources. Create finds the
 * page, takes its effective resources and keeps two sub-dictionaries, read from the entries named
 * by CachedString277 and CachedString213; if the page index is out of range or anything throws,
 * both are null and every lookup returns null. GetShading and GetPattern parse an entry only on
 * its first request and cache the outcome per name. A pattern is either a dictionary whose type
 * reads 2 and whose shading parses, or a stream whose type reads 1 and yields a GlyphMask.
 */
using System;
using System.Collections.Generic;

using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;

using Strings;

namespace GlyphMasking
{
    /// <summary>A pattern fill: the color source and the pattern matrix.</summary>
    internal sealed record ShadingPattern(IRgbConverter Shading, TextMatrix Matrix);

    /// <summary>Looks up the shading and pattern resources of one page, caching each parsed entry by name.</summary>
    internal sealed class ShadingResources
    {
        private readonly ObjectResolver resolver;
        private readonly PdfDictionary? shadings;
        private readonly PdfDictionary? patterns;
        /// <summary>
        /// Both caches also store null results, so a name that failed to parse is not parsed again;
        /// keys compare ordinally, so names differing only in case are separate entries.
        /// </summary>
        private readonly Dictionary<string, IRgbConverter?> shadingCache = new Dictionary<string, IRgbConverter?>(StringComparer.Ordinal);
        private readonly Dictionary<string, ShadingPattern?> patternCache = new Dictionary<string, ShadingPattern?>(StringComparer.Ordinal);

        private ShadingResources(ObjectResolver resolver, PdfDictionary? shadings, PdfDictionary? patterns)
        {
            this.resolver = resolver;
            this.shadings = shadings;
            this.patterns = patterns;
        }

        /// <summary>Builds the shading and pattern lookup for page <paramref name="pageIndex" />; an out-of-range index or broken resources yield an empty lookup.</summary>
        /// <param name="document">The opened document.</param>
        /// <param name="pageIndex">The zero-based page number.</param>
        /// <returns>The resource lookup.</returns>
        public static ShadingResources Create(PdfDocument document, int pageIndex)
        {
            ObjectResolver resolver = document.Resolver;
            try
            {
                IReadOnlyList<PdfObjectId> pages = PageEditing.EnumeratePages(resolver, document.Catalog);
                // The range check runs before pages[pageIndex], so negative or too-large indexes
                // never reach the list indexer.
                if (pageIndex < 0 || pageIndex >= pages.Count || resolver.GetObject(pages[pageIndex]) is not PdfDictionary pageDictionary)
                    return new ShadingResources(resolver, null, null);

                PdfDictionary? resources = PageEditing.EffectiveResources(resolver, pageDictionary);
                // Each dictionary is resolved on its own, so a page may have shadings but no
                // patterns; a non-dictionary value becomes null through the as cast.
                PdfDictionary? shadings = resources != null ? resolver.Resolve(resources[StringTable.CachedString277()]) as PdfDictionary : null;
                PdfDictionary? patterns = resources != null ? resolver.Resolve(resources[StringTable.CachedString213()]) as PdfDictionary : null;
                return new ShadingResources(resolver, shadings, patterns);
            }
            catch (Exception ex) when (IsRecoverable(ex))
            {
                return new ShadingResources(resolver, null, null);
            }
        }

        /// <summary>Resolves a shading resource by name.</summary>
        /// <param name="name">The shading resource name.</param>
        /// <returns>The shading source, or <see langword="null"/> when unknown or unsupported.</returns>
        public IRgbConverter? GetShading(string name)
        {
            // TryGetValue also succeeds for a cached null, which separates a known failure from a
            // name not yet asked for.
            if (shadingCache.TryGetValue(name, out IRgbConverter? cached))
                return cached;

            IRgbConverter? shading = null;
            try
            {
                // With no shadings dictionary the null result is still cached below.
                if (shadings != null)
                    shading = FunctionShading.Parse(resolver, resolver.Resolve(shadings[name]));
            }
            catch (Exception ex) when (IsRecoverable(ex))
            {
                shading = null;
            }

            shadingCache[name] = shading;
            return shading;
        }

        /// <summary>Resolves a pattern resource by name: a shading pattern (type 2) or a tiling pattern stream (type 1).</summary>
        /// <param name="name">The pattern resource name.</param>
        /// <returns>The pattern fill, or <see langword="null"/> when unknown or unsupported.</returns>
        public ShadingPattern? GetPattern(string name)
        {
            if (patternCache.TryGetValue(name, out ShadingPattern? cached))
                return cached;

            ShadingPattern? pattern = null;
            try
            {
                // GetValueOrDefault turns a missing or non-numeric type into 0, which matches
                // neither branch. If a type 2 dictionary's shading fails to parse, control falls
                // to the stream test, which re-resolves the same entry.
                if (patterns != null
                    && resolver.Resolve(patterns[name]) is PdfDictionary dictionary
                    && ReadInt(resolver.Resolve(dictionary[StringTable.CachedString278()])).GetValueOrDefault() == 2
                    && FunctionShading.Parse(resolver, resolver.Resolve(dictionary[StringTable.CachedString277()])) is { } shading)
                {
                    TextMatrix matrix = ReadMatrix(resolver.Resolve(dictionary[StringTable.CachedString017()]));
                    pattern = new ShadingPattern(shading, matrix);
                }
                else if (patterns != null
                    && resolver.Resolve(patterns[name]) is PdfStream stream
                    && ReadInt(resolver.Resolve(stream.Dictionary[StringTable.CachedString278()])).GetValueOrDefault() == 1)
                {
                    // A null mask leaves pattern null, and that null is cached like any other
                    // failure.
                    GlyphMask? mask = GlyphMask.Create(resolver, stream);
                    if (mask != null)
                        pattern = new ShadingPattern(mask, ReadMatrix(resolver.Resolve(stream.Dictionary[StringTable.CachedString017()])));
                }
            }
            catch (Exception ex) when (IsRecoverable(ex))
            {
                pattern = null;
            }

            patternCache[name] = pattern;
            return pattern;
        }

        private static TextMatrix ReadMatrix(PdfObject value)
        {
            // Only the first six entries are read and all must be numbers; otherwise the identity
            // is used. Example: [2 0 0 2 10 20] gives TextMatrix(2, 0, 0, 2, 10, 20).
            if (value is PdfArray array && array.Count >= 6
                && ReadNumber(array[0]) is double a
                && ReadNumber(array[1]) is double b
                && ReadNumber(array[2]) is double c
                && ReadNumber(array[3]) is double d
                && ReadNumber(array[4]) is double e
                && ReadNumber(array[5]) is double f)
            {
                return new TextMatrix(a, b, c, d, e, f);
            }

            return TextMatrix.Identity;
        }

        /// <summary>
        /// Reals are truncated toward zero by the cast, so 2.9 reads as 2 and selects the
        /// shading-pattern branch.
        /// </summary>
        private static int? ReadInt(PdfObject value)
        {
            if (value is PdfInteger pdfInteger)
                return (int)pdfInteger.Value;

            if (value is PdfReal pdfReal)
                return (int)pdfReal.Value;

            return null;
        }

        /// <summary>
        /// Unlike ReadInt, this keeps fractions, as matrix entries need them.
        /// </summary>
        private static double? ReadNumber(PdfObject value)
        {
            if (value is PdfInteger pdfInteger)
                return pdfInteger.Value;

            if (value is PdfReal pdfReal)
                return pdfReal.Value;

            return null;
        }

        /// <summary>
        /// Every exception except OutOfMemoryException and StackOverflowException counts as
        /// recoverable, so parse failures become null results instead of escaping to the caller.
        /// </summary>
        private static bool IsRecoverable(Exception exception)
        {
            if (exception is OutOfMemoryException || exception is StackOverflowException)
                return false;

            return true;
        }
    }
}
