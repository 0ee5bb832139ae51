/*
 * Deduplicates SVG inputs by content hash plus strict flag, parses each distinct input once, and
 * hands back a shared entry whose resource name is numbered in registration order. When the
 * document is written, SchreibeObjekte turns every entry into a Form XObject and records its
 * reference under that name. Building one form adds the graphic's raster images and its nested
 * transparency groups to the object store first, then derives soft-mask ExtGStates that point at
 * those groups, and finally assembles the resource dictionary, which may add embedded font objects
 * as well. The object store is shared state throughout: images and fonts take their ids from its
 * next number, and it is re-seeded afterwards.
 */
using AlnoTo.Fonts;
using AlnoTo.Layout.Pdf;
using AlnoTo.Layout.Svg;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Fonts;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Writer;
using Wellavik.PDFTools.Svg;

namespace Wellavik.PDFTools.Authoring;

/// <summary>
/// Sammelt die SVG-Grafiken eines Dokuments und baut aus jeder eine PDF-Form-XObject.
/// Derselbe SVG-Inhalt liegt genau einmal im Dokument vor, sich wiederholende Grafiken
/// teilen sich ihr Objekt.
/// </summary>
internal sealed class PlacedSvgRegistry : IPdfDokumentObjekte
{
    /// <summary>
    /// Keys are the uppercase hex SHA-256 digest joined by "#" to the strict flag, so identical
    /// bytes parsed once strictly and once leniently become two separate entries with two names.
    /// </summary>
    private readonly Dictionary<string, PlacedSvgEntry> _entries =
        new Dictionary<string, PlacedSvgEntry>(StringComparer.Ordinal);

    /// <summary>Die registrierten Grafiken in Registrierungsfolge (stabile Ressourcennamen).</summary>
    public IReadOnlyList<PlacedSvgEntry> Entries => [.. _entries.Values];

    /// <summary>
    /// Registriert einen SVG-Inhalt und liefert den gemeinsamen Eintrag. Der Schluessel ist
    /// der SHA-256-Wert der Rohdaten samt der strikten Auswertung, derselbe Inhalt wird
    /// also nur einmal gelesen.
    /// </summary>
    public PlacedSvgEntry Register(byte[] svgBytes, SvgOptions? options)
    {
        // With null options the flag falls back to false, so a call with no options and one with
        // Strict false share a key, for example "<64 hex digits>#False".
        string schluessel =
            $"{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(svgBytes))}#{options?.Strict ?? false}";
        // A repeated graphic returns the earlier entry without parsing again, so every placement
        // refers to the same resource name and the same object.
        if (_entries.TryGetValue(schluessel, out PlacedSvgEntry? existing)) return existing;

        SvgGraphic graphic;
        try
        {
            // Only InvalidDataException and NotSupportedException are wrapped as an
            // ArgumentException on svgBytes, with the original as inner exception; other
            // exceptions pass through unchanged. A failed parse registers nothing, so the same
            // bytes are parsed again on a later call.
            graphic = SvgGraphic.Parse(svgBytes, options);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
        {
            throw new ArgumentException("Die SVG-Daten liessen sich nicht umsetzen: " + ex.Message,
                nameof(svgBytes), ex);
        }

        // The name uses the count before insertion: the first entry becomes "Svg1", the second
        // "Svg2"; nothing is ever removed, so names stay unique.
        PlacedSvgEntry entry = new PlacedSvgEntry($"Svg{_entries.Count + 1}", graphic);
        _entries[schluessel] = entry;
        return entry;
    }

    /// <summary>
    /// Schreibt die Form-XObjekte in den Objektspeicher und traegt ihre Verweise unter
    /// dem jeweiligen Ressourcennamen ein.
    /// </summary>
    public void SchreibeObjekte(
        PdfObjectStore store,
        bool komprimieren,
        IDictionary<string, PdfReference> xObjects)
    {
        // Every call builds and adds new objects for every registered entry, and an existing key
        // in xObjects with the same name is overwritten.
        foreach (PlacedSvgEntry entry in Entries)
        {
            // BuildFormXObject runs before store.Add, so the images, groups and fonts the form
            // refers to receive their object numbers before the form itself.
            xObjects[entry.ResourceName] = store.Add(BuildFormXObject(entry, komprimieren, store));
        }
    }

    /// <summary>
    /// Baut eine Grafik als PDF-Form-XObject.
    /// </summary>
    public static PdfStream BuildFormXObject(PlacedSvgEntry entry, bool compress, PdfObjectStore store)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(store);

        SvgViewport viewport = entry.Graphic.Viewport;
        SvgMatrix matrix = viewport.Matrix;
        Dictionary<string, PdfReference> xobjectRefs =
            new Dictionary<string, PdfReference>(StringComparer.Ordinal);
        EmbedImages(entry.Graphic.Images, store, xobjectRefs);
        // Aus Maskenbildung hervorgegangene Gruppen muessen als Objekte vorliegen,
        // bevor die ExtGState-Ressource auf sie verweist.
        MaterializeGroups(entry.Graphic.Groups, store, compress, xobjectRefs);
        // These ExtGState dictionaries are not stored as objects of their own; they are placed
        // directly inside the ExtGState resource, keyed by their ExtGStateName.
        Dictionary<string, PdfDictionary> maskeExtGStates = BuildSoftMaskExtGStates(
            entry.Graphic.SoftMasks,
            xobjectRefs);

        // The resources list every image and top-level group in xobjectRefs, including groups that
        // are only used as mask sources.
        PdfDictionary entryDict = new PdfDictionary
        {
            ["Type"] = new PdfName("XObject"),
            ["Subtype"] = new PdfName("Form"),
            ["FormType"] = new PdfInteger(1),
            ["BBox"] = new PdfArray
            {
                new PdfReal(viewport.BBoxX0), new PdfReal(viewport.BBoxY0),
                new PdfReal(viewport.BBoxX1), new PdfReal(viewport.BBoxY1)
            },
            ["Matrix"] = new PdfArray
            {
                new PdfReal(matrix.A), new PdfReal(matrix.B),
                new PdfReal(matrix.C), new PdfReal(matrix.D),
                new PdfReal(matrix.E), new PdfReal(matrix.F)
            },
            ["Resources"] = BuildResources(
                entry.Graphic.AlphaStates,
                entry.Graphic.ShadingPatterns,
                entry.Graphic.Fonts,
                entry.Graphic.EmbeddedFonts,
                xobjectRefs,
                maskeExtGStates,
                store,
                compress)
        };
        // Both branches use the same dictionary; only the compressed branch passes the content
        // through FlateEncoder.
        return compress
            ? FlateEncoder.CompressStream(entryDict, entry.Graphic.Content)
            : new PdfStream(entryDict, entry.Graphic.Content);
    }

    /// <summary>
    /// Legt die Rasterbilder der Grafik als indirekte Objekte in den Speicher und traegt je
    /// Ressourcenname den Objektverweis ein.
    /// </summary>
    private static void EmbedImages(
        IReadOnlyList<SvgImageResource> images,
        PdfObjectStore store,
        Dictionary<string, PdfReference> xobjectRefs)
    {
        foreach (SvgImageResource image in images)
        {
            // Embedding starts at the store's next number and may produce several objects;
            // afterwards the counter is moved to the number the image reports. If the image uses
            // 12 and 13 and reports 14, later Add calls start at 14 and reuse neither id.
            EmbeddedImage embedded = RasterImage.Parse(image.Bytes).Embed(store.NextNumber);
            foreach ((PdfObjectId id, PdfObject obj) in embedded.Objects) store.AddWithId(id, obj);
            store.SeedNextNumber(embedded.NextObjectNumber);
            xobjectRefs[image.ResourceName] = embedded.ImageReference;
        }
    }

    /// <summary>
    /// Nimmt aus Maskenbildung hervorgegangene Transparenzgruppen als Form-XObjekte in den Speicher
    /// auf und traegt je Ressourcenname den Objektverweis ein. Verschachtelte Gruppen und ihre
    /// Bilder werden zuvor als eigene Objekte angelegt.
    /// </summary>
    private static void MaterializeGroups(
        IReadOnlyList<SvgTransparencyGroup> groups,
        PdfObjectStore store,
        bool compress,
        Dictionary<string, PdfReference> xobjectRefs)
    {
        foreach (SvgTransparencyGroup group in groups)
        {
            // Each group gets its own scope, so it sees only its own images and subgroups, not
            // those of its parent or its siblings.
            Dictionary<string, PdfReference> locals =
                new Dictionary<string, PdfReference>(StringComparer.Ordinal);
            EmbedImages(group.Images, store, locals);
            // Nested groups are added to the store first, recursing as deep as the group nesting,
            // so this group's resources and its soft masks can refer to them.
            MaterializeGroups(group.Groups, store, compress, locals);
            Dictionary<string, PdfDictionary> groupMaskeExtGStates = BuildSoftMaskExtGStates(
                group.SoftMasks,
                locals);

            // Unlike the top-level form, a group carries no Matrix and declares itself a
            // transparency group with a DeviceRGB blending space.
            PdfDictionary groupDict = new PdfDictionary
            {
                ["Type"] = new PdfName("XObject"),
                ["Subtype"] = new PdfName("Form"),
                ["FormType"] = new PdfInteger(1),
                ["BBox"] = new PdfArray
                {
                    new PdfReal(group.BBoxX0), new PdfReal(group.BBoxY0),
                    new PdfReal(group.BBoxX1), new PdfReal(group.BBoxY1)
                },
                ["Group"] = new PdfDictionary
                {
                    ["Type"] = new PdfName("Group"),
                    ["S"] = new PdfName("Transparency"),
                    ["CS"] = new PdfName("DeviceRGB")
                },
                ["Resources"] = BuildResources(
                    group.AlphaStates,
                    group.Patterns,
                    group.Fonts,
                    group.EmbeddedFonts,
                    locals,
                    groupMaskeExtGStates,
                    store,
                    compress)
            };
            PdfStream streamed = compress
                ? FlateEncoder.CompressStream(groupDict, group.Content)
                : new PdfStream(groupDict, group.Content);
            // The reference goes into the caller's scope under the group's ResourceName, where
            // that level's soft masks and resources look it up.
            xobjectRefs[group.ResourceName] = store.Add(streamed);
        }
    }

    /// <summary>
    /// Baut je Softmask ein ExtGState-Objekt, das per Luminosity-Maske auf die bereits
    /// angelegte Maskengruppe verweist.
    /// </summary>
    private static Dictionary<string, PdfDictionary> BuildSoftMaskExtGStates(
        IReadOnlyList<SvgSoftMask> softMasks,
        IReadOnlyDictionary<string, PdfReference> xobjectRefs)
    {
        Dictionary<string, PdfDictionary> result =
            new Dictionary<string, PdfDictionary>(StringComparer.Ordinal);
        foreach (SvgSoftMask mask in softMasks)
        {
            // A mask resolves only against references of its own scope; an unknown group name
            // throws InvalidOperationException naming both the group and the mask.
            if (! xobjectRefs.TryGetValue(mask.MaskGroupResourceName, out PdfReference? maskGroupRef))
            {
                throw new InvalidOperationException(
                    $"SVG: die Maskengruppe '{mask.MaskGroupResourceName}' der Softmask " +
                    $"'{mask.ExtGStateName}' wurde nicht materialisiert.");
            }
            // A later mask with the same ExtGStateName replaces the earlier one.
            result[mask.ExtGStateName] = new PdfDictionary
            {
                ["Type"] = new PdfName("ExtGState"),
                ["SMask"] = new PdfDictionary
                {
                    ["Type"] = new PdfName("Mask"),
                    ["S"] = new PdfName("Luminosity"),
                    ["G"] = maskGroupRef
                }
            };
        }
        return result;
    }

    /// <summary>
    /// Baut das Ressourcen-Dictionary einer Form-XObject: die zuvor eingebetteten XObjekte,
    /// je Deckkraftstufe und Softmask ein ExtGState-Objekt, Standard- und eingebettete
    /// TrueType-Schriften sowie die Verlaufsmuster.
    /// </summary>
    private static PdfDictionary BuildResources(
        IReadOnlyList<SvgAlphaState> alphaStates,
        IReadOnlyList<SvgShadingPattern> shadingPatterns,
        IReadOnlyDictionary<string, StandardFont> fonts,
        IReadOnlyList<SvgEmbeddedFont> embeddedFonts,
        IReadOnlyDictionary<string, PdfReference> xobjectRefs,
        IReadOnlyDictionary<string, PdfDictionary> softMaskExtGStates,
        PdfObjectStore store,
        bool compress)
    {
        // Each category is added only when it has content, so a graphic without images,
        // transparency, fonts or gradients gets an empty Resources dictionary.
        PdfDictionary resources = new PdfDictionary();

        if (xobjectRefs.Count > 0)
        {
            PdfDictionary xobjects = new PdfDictionary();
            foreach (KeyValuePair<string, PdfReference> pair in xobjectRefs) xobjects[pair.Key] = pair.Value;
            resources["XObject"] = xobjects;
        }

        // Alpha states are written first with fill opacity ca and stroke opacity CA; a soft mask
        // with the same name as an alpha state then replaces it.
        if (alphaStates.Count > 0 || softMaskExtGStates.Count > 0)
        {
            PdfDictionary extGStates = new PdfDictionary();
            foreach (SvgAlphaState alpha in alphaStates)
            {
                extGStates[alpha.ResourceName] = new PdfDictionary
                {
                    ["Type"] = new PdfName("ExtGState"),
                    ["ca"] = new PdfReal(alpha.FillAlpha),
                    ["CA"] = new PdfReal(alpha.StrokeAlpha)
                };
            }
            foreach (KeyValuePair<string, PdfDictionary> pair in softMaskExtGStates)
                extGStates[pair.Key] = pair.Value;
            resources["ExtGState"] = extGStates;
        }

        if (fonts.Count > 0 || embeddedFonts.Count > 0)
        {
            PdfDictionary fontDict = new PdfDictionary();
            // Ordinal sorting by resource name fixes the output order no matter how the dictionary
            // enumerates; standard fonts are written inline, not as separate objects.
            foreach (KeyValuePair<string, StandardFont> pair in fonts.OrderBy(
                         static entry => entry.Key,
                         StringComparer.Ordinal))
            {
                fontDict[pair.Key] = Standard14FontPdf.BuildFontDict(pair.Value);
            }

            foreach (SvgEmbeddedFont embeddedFont in embeddedFonts.OrderBy(
                         static entry => entry.ResourceName,
                         StringComparer.Ordinal))
            {
                // Embedded fonts are numbered the same way as images, starting at the store's next
                // number and re-seeding it afterwards; a name that also appears among the standard
                // fonts ends up with the embedded font, since it is written last.
                EmbeddedFontResult embedded = FontEmbedder.EmbedFull(
                    TrueTypeFont.Parse(embeddedFont.Bytes),
                    store.NextNumber,
                    compress,
                    embeddedFont.GlyphToText);
                foreach ((PdfObjectId id, PdfObject obj) in embedded.Objects) store.AddWithId(id, obj);
                store.SeedNextNumber(embedded.NextObjectNumber);
                fontDict[embeddedFont.ResourceName] = embedded.Type0Reference;
            }
            resources["Font"] = fontDict;
        }

        if (shadingPatterns.Count > 0)
        {
            PdfDictionary patterns = new PdfDictionary();
            foreach (SvgShadingPattern pattern in shadingPatterns)
            {
                SvgMatrix m = pattern.Matrix;
                // PatternType 2 is a shading pattern; its Matrix comes from the gradient and is
                // written in the same A to F order as the form matrix.
                patterns[pattern.ResourceName] = new PdfDictionary
                {
                    ["Type"] = new PdfName("Pattern"),
                    ["PatternType"] = new PdfInteger(2),
                    ["Matrix"] = new PdfArray
                    {
                        new PdfReal(m.A), new PdfReal(m.B), new PdfReal(m.C),
                        new PdfReal(m.D), new PdfReal(m.E), new PdfReal(m.F)
                    },
                    // Die Verlaufsbilder liegen in DeviceRGB und teilen nie ein Shading-Objekt,
                    // daher ist die Verweisfunktion hier unerreichbar.
                    ["Shading"] = pattern.Shading.BuildObject(_ => throw new InvalidOperationException(
                        "Ein SVG-Verlauf liegt in DeviceRGB und braucht nie ein indirektes Objekt."))
                };
            }
            resources["Pattern"] = patterns;
        }

        return resources;
    }
}
