using AlnoTo.Fonts;
using AlnoTo.Pdf.Extraction;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;

namespace AlnoTo.Pdf.Rendering;

/// <summary>Builds the per-page, per-resource-scope set of renderable glyph
/// sources, keyed by <see cref="FormResourceScopes.Key"/>.</summary>
/// <remarks>
/// A font dictionary shared between scopes is built once and reused.
/// </remarks>
internal static class RenderGlyphFonts
{
    /// <summary>
    /// The glyph sources for every resource scope of one page. A page that
    /// cannot be read yields an empty set.
    /// </summary>
    public static Dictionary<string, RenderGlyphFont> Build(PdfDocument document, int pageIndex)
    {
        var result = new Dictionary<string, RenderGlyphFont>(StringComparer.Ordinal);
        try
        {
            var resolver = document.Resolver;
            IReadOnlyList<PdfObjectId> pages = PageEditing.EnumeratePages(resolver, document.Catalog);
            // An out-of-range index or a non-dictionary page object yields the empty set.
            if (pageIndex < 0 || pageIndex >= pages.Count ||
                resolver.GetObject(pages[pageIndex]) is not PdfDictionary page)
            {
                return result;
            }
            // The cache is keyed by reference, so only the same dictionary instance is reused
            // across scopes.
            var grounding = new Dictionary<PdfDictionary, RenderGlyphFont>(
                ReferenceEqualityComparer.Instance);
            foreach ((string path, PdfDictionary resources) in FormResourceScopes.Enumerate(
                         resolver, PageEditing.EffectiveResources(resolver, page)))
            {
                try
                {
                    // Each scope has its own guard. A failure keeps whatever fonts that scope had
                    // already added.
                    AddScope(resolver, resources, path, result, grounding);
                }
                catch (Exception exception) when (IsRecoverable(exception))
                {
                    // One bad scope must not cost every font the other
                    // scopes decoded.
                }
            }
        }
        catch (Exception exception) when (IsRecoverable(exception))
        {
            // The page walk itself failed: the page renders degraded with
            // the sources built so far, never fails.
        }
        return result;
    }

    /// <summary>Resolves <paramref name="name"/> for a text operator drawn in
    /// the object at <paramref name="xobjectPath"/>, innermost scope first
    /// along <see cref="FormResourceScopes.LookupChain"/>.</summary>
    public static bool TryFind(
        IReadOnlyDictionary<string, RenderGlyphFont> fonts, string xobjectPath, string name,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out RenderGlyphFont? font)
    {
        // The first scope in the chain that defines the name wins, so inner resources shadow outer
        // ones.
        foreach (string candidate in FormResourceScopes.LookupChain(xobjectPath))
        {
            if (fonts.TryGetValue(FormResourceScopes.Key(candidate, name), out font))
            {
                return true;
            }
        }
        font = null;
        return false;
    }

    private static void AddScope(
        ObjectResolver resolver, PdfDictionary resources, string path,
        Dictionary<string, RenderGlyphFont> result,
        Dictionary<PdfDictionary, RenderGlyphFont> grounding)
    {
        if (resolver.Resolve(resources["Font"]) is not PdfDictionary fontDict)
        {
            return;
        }
        // Decoders are built per scope, because one font name can mean different fonts in
        // different scopes.
        var decoders = PageFontDecoders.Build(resolver, resources);
        foreach ((string name, PdfObject value) in fontDict.Entries)
        {
            try
            {
                // A font the decoder set does not cover is skipped, even if its program could be
                // read.
                if (resolver.Resolve(value) is not PdfDictionary font ||
                    !decoders.TryGetValue(name, out var decoder))
                {
                    continue;
                }
                if (!grounding.TryGetValue(font, out var source))
                {
                    source = RenderGlyphFont.TryCreate(resolver, font, decoder);
                    // A failed build is cached as null too, so a shared broken font is not rebuilt
                    // for each scope.
                    grounding[font] = source!;
                }
                if (source is not null)
                {
                    result[FormResourceScopes.Key(path, name)] = source;
                }
            }
            catch (Exception exception) when (IsRecoverable(exception))
            {
                // One font that cannot decode must not cost the others
                // their glyphs.
            }
        }

    }

    private static bool IsRecoverable(Exception exception) =>
        exception is not (OutOfMemoryException or StackOverflowException);
}
