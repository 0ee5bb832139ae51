using System.Diagnostics.CodeAnalysis;
using AlnoTo.Fonts;
using AlnoTo.Pdf.Extraction;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;
using Strings;

namespace GlyphMasking;

/// <summary>
/// Builds the fonts usable to render one page's text, keyed by the resource path joined with the font resource name.
/// A font that can't be decoded is simply absent from the map.
/// </summary>
internal static class PageFonts
{
    /// <summary>Builds the fonts of the page and of every resource scope below it.</summary>
    public static Dictionary<string, PdfFont> LoadPageFonts(PdfDocument document, int pageIndex)
    {
        var renderable = new Dictionary<string, PdfFont>(StringComparer.Ordinal);
        try
        {
            var resolver = document.Resolver;
            var pages = PageEditing.EnumeratePages(resolver, document.Catalog);
            if (pageIndex < 0 || pageIndex >= pages.Count) return renderable;
            if (resolver.GetObject(pages[pageIndex]) is not PdfDictionary pageObject) return renderable;
            // Keyed by object identity, so one font dictionary reached from several scopes is
            // decoded once; a null entry records a failed decode so it isn't retried.
            var made = new Dictionary<PdfDictionary, PdfFont?>(ReferenceEqualityComparer.Instance);
            foreach (var (path, resources) in ResourceWalker.CollectResources(resolver, PageEditing.EffectiveResources(resolver, pageObject)))
            {
                // A scope that throws loses only its own fonts; the others already collected stay
                // in the map.
                try { AddResourceFonts(resolver, resources, path, renderable, made); } catch (Exception e) when (IsRecoverable(e)) { }
            }
        } catch (Exception e) when (IsRecoverable(e)) { }
        return renderable;
    }

    /// <summary>Looks a font up under the given resource path, falling back to each parent scope in turn.</summary>
    public static bool TryGetFont(IReadOnlyDictionary<string, PdfFont> fonts, string xobjectPath, string name, [NotNullWhen(true)] out PdfFont? font)
    {
        // The first scope along the chain that defines the name wins, so a nearer definition
        // shadows one further up.
        foreach (string path in ResourceWalker.EnumerateParentPaths(xobjectPath))
        {
            if (fonts.TryGetValue(ResourceWalker.JoinPath(path, name), out font)) return true;
        }
        font = null;
        return false;
    }

    /// <summary>
    /// Decodes every font of one resource dictionary into the renderable map, memoised per font-dictionary object (<paramref name="made"/>)
    /// so a font reused across scopes is parsed once.
    /// </summary>
    private static void AddResourceFonts(ObjectResolver resolver, PdfDictionary resources, string path, Dictionary<string, PdfFont> renderable, Dictionary<PdfDictionary, PdfFont?> made)
    {
        if (resolver.Resolve(resources[StringTable.CachedString107()]) is not PdfDictionary fontResources) return;
        Dictionary<string, IFontDecoder> decoders = PageFontDecoders.Build(resolver, resources);
        foreach (var (name, value) in fontResources.Entries)
        {
            try
            {
                // A font with no decoder built for its resource name is left out of the map.
                if (resolver.Resolve(value) is not PdfDictionary fontDict || !decoders.TryGetValue(name, out var decoder)) continue;
                if (!made.TryGetValue(fontDict, out var f)) made[fontDict] = f = PdfFont.Create(resolver, fontDict, decoder);
                if (f is not null) renderable[ResourceWalker.JoinPath(path, name)] = f;
            }
            catch (Exception e) when (IsRecoverable(e)) { }
        }
    }

    /// <summary>
    /// Every exception except out-of-memory and stack overflow counts as a bad font and is
    /// swallowed.
    /// </summary>
    private static bool IsRecoverable(Exception e) => !(e is OutOfMemoryException || e is StackOverflowException);
}

internal sealed record GlyphRunKey(int Primary, int Secondary, byte[] Payload);
