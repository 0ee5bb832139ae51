using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;
using Wellavik.PDFTools.Editing;

namespace Wellavik.PDFTools.PdfA;

/// <summary>
/// PDF/A embedding work (PROD-36): PDF/A-1/2 require every font program to be
/// embedded — the one PDF/A rule no patch-up can fix afterwards, because the
/// program bytes themselves are missing, not mis-declared. After
/// <see cref="PdfSanitizer"/>'s normalization every reachable object has been
/// re-parsed with resolved streams, so <see cref="PdfEditor"/> can buffer a
/// rebuilt page or form-XObject dictionary per container and let its own
/// incremental save emit everything touched.
///
/// Only SIMPLE (Type1/TrueType) fonts without any /FontFile* carrier are
/// embedded — the caller supplies full TrueType bytes (a genuinely usable
/// system font like NotoSans/DejaVu) standing in for the missing program.
/// Type0/CID fonts and fonts without supplied bytes stay the checker's gap,
/// unchanged.
/// </summary>
internal static class PdfAFontEmbedder
{
    public static void EmbedMissingFonts(
        PdfEditor editor,
        IReadOnlyDictionary<string, byte[]> replacements,
        List<string> applied)
    {
        // Holds the object numbers of shared font dictionaries already handled, kept across all
        // pages. The generation number is not part of the key.
        var seenContainers = new HashSet<int>();
        var embedded = 0;
        foreach (var pageId in editor.PageIds)
        {
            if (editor.Get(pageId) is not PdfDictionary page)
            {
                continue;
            }

            // Direct fonts on a page whose /Resources is also direct are written back by updating
            // the whole page dictionary.
            embedded += ProcessContainer(editor, page, () => editor.Update(pageId, page), replacements, seenContainers, 0);
        }

        if (embedded > 0)
        {
            applied.Add($"{embedded} nicht eingebettete Schrift(en) mit einer Ersatzschrift eingebettet.");
        }
    }

    /// <summary>
    /// Walks a page/form container's /Resources/(Font|XObject) trees. Direct font
    /// entries live in the container (or /Resources) dictionary itself and are
    /// written back by <paramref name="persistContainer"/>; a shared indirect font
    /// dictionary that needs embedding is instead updated under its own id and
    /// guarded by <paramref name="seenContainers"/> so it is processed exactly once.
    /// </summary>
    private static int ProcessContainer(
        PdfEditor editor,
        PdfDictionary container,
        Action persistContainer,
        IReadOnlyDictionary<string, byte[]> replacements,
        HashSet<int> seenContainers,
        int depth)
    {
        // Depth 0 is the page, so at most eight levels of nested forms are walked. Deeper forms,
        // including a form that reaches itself, stop here and add nothing.
        if (depth > 8)
        {
            return 0;
        }

        var resolver = editor.Document.Resolver;
        if (resolver.Resolve(container.TryGetValue("Resources", out var res) ? res : null) is not PdfDictionary resources)
        {
            return 0;
        }

        var embedded = 0;
        if (resolver.Resolve(resources.TryGetValue("Font", out var fonts) ? fonts : null) is PdfDictionary fontMap)
        {
            var changed = false;
            // Keys are copied first because direct fonts are replaced in the map during the loop.
            foreach (var name in fontMap.Entries.Select(static e => e.Key).ToList())
            {
                var fontValue = fontMap[name];
                if (fontValue is PdfReference fontRef)
                {
                    // Shared font dictionary: guard by reference id so it is
                    // processed (and counted) exactly once no matter how many
                    // resources/containers reference it.
                    if (!seenContainers.Add(fontRef.Id.Number))
                    {
                        continue;
                    }

                    // A shared font is marked seen before it is checked, so one that is already
                    // embedded or has no replacement is not tried again.
                    if (resolver.Resolve(fontRef) is PdfDictionary sharedFont)
                    {
                        var rebuilt = BuildEmbeddedFont(editor, sharedFont, replacements, resolver);
                        if (rebuilt is not null)
                        {
                            // The shared font is rewritten under its own id. The map keeps the
                            // same reference, so the holding container needs no update.
                            editor.Update(fontRef.Id, rebuilt);
                            embedded++;
                        }
                    }

                    continue;
                }

                if (resolver.Resolve(fontValue) is PdfDictionary font)
                {
                    var finalFont = BuildEmbeddedFont(editor, font, replacements, resolver);
                    if (finalFont is not null)
                    {
                        fontMap[name] = finalFont;
                        changed = true;
                        embedded++;
                    }
                }
            }

            if (changed)
            {
                // Write back the nearest indirect object that holds the changed map: the font map
                // itself, else /Resources, else the page or form container.
                if (fonts is PdfReference fontMapRef)
                {
                    editor.Update(fontMapRef.Id, fontMap);
                }
                else if (res is PdfReference resourcesRef)
                {
                    editor.Update(resourcesRef.Id, resources);
                }
                else
                {
                    persistContainer();
                }
            }
        }

        // Nested form XObjects carry their own resources trees.
        if (resolver.Resolve(resources.TryGetValue("XObject", out var xobjects) ? xobjects : null)
            is PdfDictionary xoMap)
        {
            foreach (var (_, xoValue) in xoMap.Entries.Select(static e => e).ToList())
            {
                if (xoValue is not PdfReference xoRef
                    || resolver.Resolve(xoRef) is not PdfStream stream)
                {
                    continue;
                }

                // Only form XObjects carry resources to walk, so image XObjects are skipped.
                if (resolver.Resolve(stream.Dictionary.TryGetValue("Subtype", out var st) ? st : null) is not PdfName stName
                    || stName.Value != "Form")
                {
                    continue;
                }

                var dict = stream.Dictionary;
                // The closure rebuilds the form stream from the dictionary changed in place and
                // the unchanged raw data.
                embedded += ProcessContainer(editor, dict,
                    () => editor.Update(xoRef.Id, new PdfStream(dict, stream.RawData)),
                    replacements, seenContainers, depth + 1);
            }
        }

        return embedded;
    }

    /// <summary>
    /// The caller's replacement bytes for one font, keyed by PostScript name —
    /// case-insensitive, after stripping the "ABCDEF+" subset prefix; the
    /// well-known "*" key is the catch-all for callers building one replacement
    /// per document (PROD-36).
    /// </summary>
    private static byte[]? LookupReplacement(IReadOnlyDictionary<string, byte[]> replacements, string? baseFont)
    {
        if (baseFont is not null)
        {
            // Case-insensitive lookup is the contract (doc above) — and
            // ReadOnlyDictionary's indexer has no case-insensitive comparer to
            // hang off, so resolve it by scanning.
            var plus = baseFont.IndexOf('+');
            // A subset tag is exactly six characters before '+'. "ABCDEF+Helvetica" looks up
            // "Helvetica", while "AB+Foo" is looked up whole.
            var bare = plus == 6 ? baseFont[(plus + 1)..] : baseFont;
            foreach (var (name, value) in replacements)
            {
                if (string.Equals(name, bare, StringComparison.OrdinalIgnoreCase))
                {
                    return value;
                }
            }
        }

        // A named match always wins. "*" applies only when no name matches or the font has no
        // usable /BaseFont.
        return replacements.TryGetValue("*", out var wildcard) ? wildcard : null;
    }

    private static PdfDictionary? BuildEmbeddedFont(
        PdfEditor editor,
        PdfDictionary font,
        IReadOnlyDictionary<string, byte[]> replacements,
        ObjectResolver resolver)
    {
        // Null tells the caller to leave the font as it is and not count it.
        if (SimpleFontEmbedding.IsEmbedded(resolver, font))
        {
            return null;
        }

        // A missing or non-name /BaseFont gives null, which leaves only the "*" entry to match.
        var baseFont = (resolver.Resolve(font.TryGetValue("BaseFont", out var bf) ? bf : null) as PdfName)?.Value;
        if (LookupReplacement(replacements, baseFont) is not { } bytes)
        {
            return null;
        }

        return SimpleFontEmbedding.Build(editor, font, bytes, resolver);
    }
}
