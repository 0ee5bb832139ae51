/*
 * Holds the builder's per-document state (pages, shared font, image and pattern registries,
 * layers, page labels, attachments and metadata) and turns the layer list into the nested order
 * array for optional content. BuildLayerOrder indexes layers by name and resolves each layer's
 * parent once. It then groups children under their resolved parents in input order and recurses
 * from the root layers, writing each reference followed by its children's array. A parent link
 * that is empty, unknown, self-referencing or part of a loop through the layer leaves that layer
 * at the root, so the resolved tree has no cycles and the recursion ends.
 */
using AlnoTo.Fonts;
using AlnoTo.Pdf;
using AlnoTo.Pdf.Colors;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Builds a multi-page PDF file: catalog, page tree, the fonts and images shared by every page,
/// plus optional outlines, layers, threads, page labels and attachments.
/// </summary>
public sealed partial class PdfDocumentBuilder : ISprungziele
{
    private readonly List<(PageSize Size, bool RotateMedia, PageCanvas Canvas, int Rotation, PageBleed Bleed, PageBleed TrimBox)> pages = new();
    private readonly List<ArticleThread> threads = new();
    private readonly ImageRegistry imageRegistry = new();
    private readonly PlacedPageRegistry placedPageRegistry = new();

    private readonly Dictionary<Type, object> documentIntents = new();
    private readonly ReferenceXObjectRegistry referenceXObjectRegistry = new();
    private readonly TilingPatternRegistry tilingPatternRegistry = new();
    private readonly SoftMaskRegistry softMaskRegistry = new();

    private readonly FontRegistry fontRegistry = new();

    private readonly FontLibraryRef fontLibraryRef = new();
    private readonly Dictionary<string, (int PageNumber, double Top, double Height)> headingAnchors =
        new();
    private readonly List<OutlineItem> outlines = new();
    private readonly List<PdfLayer> layers = new();
    private readonly List<(int PageStartIndex, PageLabelStyle Style, string? Prefix, int First)> pageLabelRanges =
        new();
    private readonly List<(string Name, ReadOnlyMemory<byte> Bytes, string MimeType,
        string Description, DateTimeOffset? ModificationDate, string AFRelationship)> attachments =
        new();
    private readonly List<string> xmpMetadataExtensions = new();
    private readonly List<(int PageIndex, string Annotation)> pdfFeatureAnnotations = new();
    private readonly List<(int PageIndex, int MarkerId, IReadOnlyList<(string Key, string Value)> Properties)>
        measurementMarkers = new();
    private bool emitVisualReport = true;

    private readonly List<string> rdfXmpBagWrites = new();
    private PageBleed documentBleed = PageBleed.None;
    private PageBleed documentTrimBoxBleed = PageBleed.None;

    private readonly IList<DieLineShape> autoDieLines = new List<DieLineShape>();

    private readonly Dictionary<string, PdfLayer> parentByName = new(StringComparer.Ordinal);

    private double autoImageMinDpiForClamp = 300d;
    private double autoImageMaxDpi = 450d;

    private readonly List<(string Key, string Value)> customMetadata = new();

    private static readonly IReadOnlyDictionary<string, double> InfoValues =
        new Dictionary<string, double>();
    private static readonly string[] RichRenditionOperators =
    {
        Operators.BeginText,
        Operators.SetTextMatrix,
        Operators.SetTextRenderingMode,
        Operators.ShowText,
        Operators.ShowGlyphsAnchored,
        Operators.EndText,
    };

    /// <summary>
    /// Builds the nested optional-content order array: each layer's reference, followed by an array of
    /// its child layers when it has any. A layer whose parent is missing or whose parent chain loops
    /// back to it stays at the root.
    /// </summary>
    internal static PdfArray BuildLayerOrder(
        IReadOnlyList<PdfLayer> layers, Dictionary<PdfLayer, PdfReference> references)
    {
        // TryAdd keeps the first layer for a duplicated name, so every parent lookup by that name
        // lands on it, while later duplicates still appear as layers of their own.
        var byName = new Dictionary<string, PdfLayer>(StringComparer.Ordinal);
        foreach (var x in layers)
            byName.TryAdd(x.Name, x);
        // Keys compare by identity, so two distinct layer objects are never merged even when their
        // values compare equal.
        var resolvedParent = new Dictionary<PdfLayer, PdfLayer?>(ReferenceEqualityComparer.Instance);
        foreach (var x in layers)
            resolvedParent[x] = ResolveParent(x);
        var children = new Dictionary<PdfLayer, List<PdfLayer>>(ReferenceEqualityComparer.Instance);
        var rootLayers = new List<PdfLayer>();
        foreach (var x in layers)
        {
            // Children lists are filled in input order, which becomes their order under the parent
            // in the output.
            if (resolvedParent[x] is { } parent)
                (children.TryGetValue(parent, out var siblings) ? siblings : children[parent] = new()).Add(x);
            else
                rootLayers.Add(x);
        }
        return BuildKids(rootLayers);

        PdfLayer? ResolveParent(PdfLayer layer)
        {
            string? parentName = layer.ParentName;
            // A null or empty parent name makes the layer a root.
            if (parentName is not { Length: > 0 })
                return null;

            if (!byName.TryGetValue(parentName, out var parent))
                return null;
            if (ReferenceEquals(parent, layer))
                return null;
            // Walks up the parent names starting from the named parent, and reaching the layer
            // again means a loop, so the layer stays at the root. Example: A names B, B names C, C
            // names B. B and C each meet themselves and become roots, while A's walk circles B and
            // C without meeting A, so A nests under B.
            var seen = parent;
            // layers.Count steps are enough, because a chain of distinct layers cannot be longer,
            // so any loop through the layer is found within the bound.
            for (int depth = 0; depth < layers.Count; depth++)
            {
                if (ReferenceEquals(seen, layer))
                    return null;
                string? nextName = seen.ParentName;
                if (nextName is not { Length: > 0 } || !byName.TryGetValue(nextName, out var next))
                {
                    // The chain ends at a root or at an unknown name, so no loop passes through
                    // this layer.
                    break;
                }

                seen = next;
            }

            return parent;
        }

        PdfArray BuildKids(List<PdfLayer> list)
        {
            var kids = new PdfArray();
            foreach (var x in list)
            {
                // references must hold every layer; a missing one makes the indexer throw
                // KeyNotFoundException.
                kids.Add(references[x]);
                // Leaf layers add only their reference, so an empty nested array is never written.
                if (children.TryGetValue(x, out var nested) && nested.Count > 0)
                    kids.Add(BuildKids(nested));
            }
            return kids;
        }
    }
}
