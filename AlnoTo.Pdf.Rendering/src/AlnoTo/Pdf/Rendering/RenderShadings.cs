/*
 * Gives the renderer one page's shadings and pattern paints by name, each turned into a spatial
 * sampler the first time it is asked for. Build resolves the page's effective Shading and Pattern
 * resource dictionaries once. GetShading and GetPattern then look names up in them, build samplers
 * through ShadingSampler or TilingPatternSampler, and keep every outcome, null included, in
 * per-name caches. A recoverable failure ends in a null result or an empty set rather than an
 * exception, so a broken resource paints nothing.
 */
using System;
using System.Collections.Generic;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;

namespace AlnoTo.Pdf.Rendering;

/// <summary>
/// Axial or radial gradient shading data: geometry coordinates, extend flags at
/// both ends and an RGB color lookup table.
/// </summary>
internal readonly record struct GradientShadingData(
    bool Radial, double[] Coords, bool ExtendStart, bool ExtendEnd,
    (byte R, byte G, byte B)[] Lut);

/// <summary>The Build-scoped shading environment of one page: named shadings and
/// pattern paints, resolved on demand and cached.</summary>
internal sealed class RenderShadingSet
{
    private readonly ObjectResolver _resolver;
    private readonly PdfDictionary? _shadings;
    private readonly PdfDictionary? _patterns;
    /// <summary>
    /// These caches hold nulls too, so a name that failed once is never resolved again.
    /// </summary>
    private readonly Dictionary<string, IShadingSampler?> _shadingCache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, RenderPatternShading?> _patternCache = new(StringComparer.Ordinal);

    private RenderShadingSet(ObjectResolver resolver, PdfDictionary? shadings, PdfDictionary? patterns)
    {
        _resolver = resolver;
        _shadings = shadings;
        _patterns = patterns;
    }

    public static RenderShadingSet Build(PdfDocument document, int pageIndex)
    {
        ObjectResolver resolver = document.Resolver;
        try
        {
            var pages = PageEditing.EnumeratePages(resolver, document.Catalog);
            // An index outside the page list, or a page object that is not a dictionary, gives a
            // set whose lookups all return null.
            if (pageIndex < 0 || pageIndex >= pages.Count
                || resolver.GetObject(pages[pageIndex]) is not PdfDictionary page)
            {
                return new RenderShadingSet(resolver, null, null);
            }
            PdfDictionary? resources = PageEditing.EffectiveResources(resolver, page);
            // Only the page's effective resources are read; a missing or non-dictionary Shading or
            // Pattern entry leaves that field null.
            return new RenderShadingSet(
                resolver,
                resources is null ? null : resolver.Resolve(resources["Shading"]) as PdfDictionary,
                resources is null ? null : resolver.Resolve(resources["Pattern"]) as PdfDictionary);
        }
        catch (Exception exception) when (IsRecoverable(exception))
        {
            // The filter lets stack overflow and out-of-memory escape; any other exception while
            // walking pages or resources yields the empty set.
            return new RenderShadingSet(resolver, null, null);
        }
    }

    /// <summary>The named Sh shading resolved as a spatial sampler; null when the
    /// shading type or colorspace cannot be modeled (then Sh fills nothing).</summary>
    public IShadingSampler? GetShading(string name)
    {
        if (_shadingCache.TryGetValue(name, out IShadingSampler? cached))
        {
            return cached;
        }
        IShadingSampler? sampler = null;
        try
        {
            if (_shadings is not null)
            {
                sampler = ShadingSampler.TryBuild(_resolver, _resolver.Resolve(_shadings[name]));
            }
        }
        catch (Exception exception) when (IsRecoverable(exception))
        {
            sampler = null;
        }
        // Writing the cache after the try means failures and shadings that cannot be modeled are
        // cached as null as well.
        _shadingCache[name] = sampler;
        return sampler;
    }

    public RenderPatternShading? GetPattern(string name)
    {
        if (_patternCache.TryGetValue(name, out RenderPatternShading? cached))
        {
            return cached;
        }
        RenderPatternShading? result = null;
        try
        {
            // Shading pattern, PatternType 2: a dictionary wrapping one shading
            // dictionary.
            if (_patterns is not null
                && _resolver.Resolve(_patterns[name]) is PdfDictionary pattern
                && ToInt(_resolver.Resolve(pattern["PatternType"])) == 2)
            {
                IShadingSampler? sampler = ShadingSampler.TryBuild(
                    _resolver, _resolver.Resolve(pattern["Shading"]));
                // A type-2 pattern whose shading cannot be sampled leaves result null, so the
                // tiling check below still runs for the same name.
                if (sampler is not null)
                {
                    result = new RenderPatternShading(
                        sampler, ReadMatrix(_resolver.Resolve(pattern["Matrix"])));
                }
            }
            // Tiling pattern, PatternType 1: a pattern stream with its own sampler.
            if (result is null && _patterns is not null
                && _resolver.Resolve(_patterns[name]) is PdfStream tileStream
                && ToInt(_resolver.Resolve(tileStream.Dictionary["PatternType"])) == 1
                && TilingPatternSampler.TryBuild(_resolver, tileStream) is { } tiling)
            {
                // As for shading patterns, an absent or malformed Matrix falls back to identity.
                TextMatrix matrix = ReadMatrix(_resolver.Resolve(tileStream.Dictionary["Matrix"]));
                result = new RenderPatternShading(tiling, matrix);
            }
        }
        catch (Exception exception) when (IsRecoverable(exception))
        {
            result = null;
        }
        _patternCache[name] = result;
        return result;
    }

    private static TextMatrix ReadMatrix(PdfObject? raw)
    {
        // The first six entries must each be a direct integer or real, since entries are not
        // resolved; extras are ignored and any other case gives identity. For example [2 0 0 2 10
        // 20] scales by 2 and translates by (10, 20).
        if (raw is PdfArray array && array.Count >= 6 &&
            ToNumber(array[0]) is { } a && ToNumber(array[1]) is { } b
            && ToNumber(array[2]) is { } c && ToNumber(array[3]) is { } d
            && ToNumber(array[4]) is { } e && ToNumber(array[5]) is { } f)
        {
            return new TextMatrix(a, b, c, d, e, f);
        }
        return TextMatrix.Identity;
    }

    /// <summary>
    /// Reals are truncated by the cast, so a PatternType of 2.7 compares as 2; a non-number gives
    /// null, which matches neither 1 nor 2.
    /// </summary>
    private static int? ToInt(PdfObject? o) => o switch
    {
        PdfInteger i => (int)i.Value,
        PdfReal r => (int)r.Value,
        _ => null
    };

    private static double? ToNumber(PdfObject o) => o switch
    {
        PdfInteger i => i.Value,
        PdfReal r => r.Value,
        _ => null
    };

    private static bool IsRecoverable(Exception exception) =>
        exception is not (StackOverflowException or OutOfMemoryException);
}
