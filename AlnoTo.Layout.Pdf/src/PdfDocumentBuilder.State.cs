using AlnoTo.Fonts;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Assembles a PDF document from built pages, shared resources and the document catalog.
/// </summary>
public sealed partial class PdfDocumentBuilder : ISprungziele
{
    private readonly List<(PageSize Size, bool AppendClosePath, PageCanvas Canvas, int ViewportAreaLimit,
        PageBleed Bleed, PageBleed Pasteboard)> _pages = new();
    private readonly List<ArticleThread> _articleThreads = new();
    private static readonly IReadOnlyDictionary<string, double> EmptyAxisCoords = new Dictionary<string, double>();
    private readonly ImageRegistry _imageRegistry = new();
    private readonly PlacedPageRegistry _placedPageRegistry = new();
    private readonly Dictionary<Type, object> _dokumentErweiterungen = new();
    private readonly ReferenceXObjectRegistry _referenceXObjectRegistry = new();
    private readonly TilingPatternRegistry _tilingPatternRegistry = new();
    private readonly SoftMaskRegistry _softMaskRegistry = new();
    private readonly FontRegistry _fontRegistry = new();
    private readonly FontLibraryRef _fontLibraryRef = new();
    private readonly Dictionary<string, (int PageNumber, double X, double Y)> _namedDestinations = new();
    private readonly List<OutlineItem> _outlines = new();
    private readonly List<PdfLayer> _layers = new();
    private readonly List<(int PageNumber, PageLabelStyle Numbering, string Prefix, int FirstLabelValue)> _pageLabelRanges = new();
    private readonly List<(string Name, ReadOnlyMemory<byte> Content, string MimeType, string? Description, DateTimeOffset? ModificationDate, string Relationship)> _attachments = new();
    private readonly List<string> _documentAssociatedFiles = new();
    private readonly List<(int PageNumber, string FileName)> _pageAssociatedFiles = new();
    private readonly List<(int MinimumCoinciding, int MaximumSupplemental, IReadOnlyList<(string Role, string DtdName)> ExternalDecls)> _documentParts = new();

    /// <summary>Whether streams are compressed in the output (default on).</summary>
    public bool CompressStreams { get; set; } = true;

    /// <summary>The document-level <c>/CO</c> calculation order: for AcroForms with computed fields, the
    /// field names that must be recalculated — in this order — when a field's value changes. Empty by
    /// default.</summary>
    public List<string> CalculationOrder { get; } = new();

    /// <summary>Default bleed applied to every page added without an explicit per-page
    /// <see cref="PageBleed"/>. <see cref="PageBleed.None"/> by default.</summary>
    public PageBleed DefaultBleed { get; set; } = PageBleed.None;

    /// <summary>Default pasteboard <see cref="PageBleed"/> applied to every page added without an
    /// explicit per-page pasteboard. <see cref="PageBleed.None"/> by default.</summary>
    public PageBleed DefaultPasteboard { get; set; } = PageBleed.None;

    /// <summary>The die-line shapes assembled into the document; each is placed on the layer named by
    /// its die line.</summary>
    public IList<DieLineShape> DieLines { get; } = new List<DieLineShape>();

    /// <summary>
    /// Ordinal comparison makes die-line layer names case-sensitive.
    /// </summary>
    private readonly Dictionary<string, PdfLayer> _dieLineLayers = new(StringComparer.Ordinal);

    /// <summary>Lowest effective image resolution (DPI) considered acceptable.</summary>
    public double MinimumImageDpi { get; set; } = 300;

    /// <summary>Highest effective image resolution (DPI) before an image counts as oversampled.</summary>
    public double MaximumImageDpi { get; set; } = 450;

    private readonly List<(string JobTicket, string File)> _notDownsampled = new();

    private static void AddIntent(string key, string? value, PdfDictionary intentDict)
    {
        // Null or whitespace values leave the key absent from the dictionary.
        if (!string.IsNullOrWhiteSpace(value))
        {
            intentDict[key] =
                new PdfString(PdfText.EncodeString(value!));
        }
    }

    private static PdfDictionary GetMk(ref PdfDictionary? mk)
    {
        // The dictionary is created on first use and stored back through ref, so later calls add
        // to the same one.
        return mk ??= new PdfDictionary();
    }

    private static readonly string[] MergedFieldSharedKeys = new[] { "Ff", "V", "DV", "Opt", "DA", "AA", "A", "MaxLen", "Q" };

    private static void AddStandardFontIfMissing(StandardFont font, ref (HashSet<string> seen, List<string> names) q)
    {
        var baseFont = Standard14Fonts.BaseFontName(font);
        // HashSet.Add returns false for names already seen, so the list keeps first-seen order
        // without duplicates.
        if (q.seen.Add(baseFont))
        {
            q.names.Add(baseFont);
        }
    }

    internal static PdfArray OrderLayerHierarchy(IReadOnlyList<PdfLayer> layers,
        Dictionary<PdfLayer, PdfReference> refs)
    {
        // Effective parent per layer: the declared ancestor that exists in the builder; a declared-
        // but-unregistered ancestor leaves the layer top-level (its children still nest under it).
        var byName = new Dictionary<string, PdfLayer>(StringComparer.Ordinal);
        foreach (var l in layers)
        {
            // On duplicate names the first layer wins, and children naming that parent nest under
            // it. Later duplicates are still placed by their own parent names.
            byName.TryAdd(l.Name, l);
        }

        PdfLayer? Parent(PdfLayer layer)
        {
            var name = layer.ParentName;
            // A missing or empty parent name, an unregistered name, or a layer naming itself makes
            // the layer top-level.
            if (name is not { Length: > 0 } || !byName.TryGetValue(name, out var p) || ReferenceEquals(p, layer))
            {
                return null;              // top level — also the self/cycle guard
            }

            // Cycle safety: at most layers.Count steps up, else break the cycle at this layer.
            var cursor = p;
            // The walk is capped at layers.Count steps, so it always ends. If it comes back to
            // this layer, the layer is on a cycle and is made top-level. With A under B and B
            // under A, both end up top-level.
            for (var step = 0; step < layers.Count; step++)
            {
                if (ReferenceEquals(cursor, layer))
                {
                    return null;
                }

                var up = cursor.ParentName;
                if (up is not { Length: > 0 } || !byName.TryGetValue(up, out var next))
                {
                    // The chain ends at a top-level or unregistered ancestor without meeting this
                    // layer, so p is a valid parent.
                    break;
                }

                cursor = next;
            }

            return p;
        }

        // Layers are keyed by identity, so distinct layers that compare equal keep separate child
        // lists.
        var children = new Dictionary<PdfLayer, List<PdfLayer>>(ReferenceEqualityComparer.Instance);
        var tops = new List<PdfLayer>();
        // Tops and child lists keep the input order of layers.
        foreach (var l in layers)
        {
            var p = Parent(l);
            if (p != null)
            {
                (children.TryGetValue(p, out var kids) ? kids : children[p] = new List<PdfLayer>()).Add(l);
            }
            else
            {
                tops.Add(l);
            }
        }

        PdfArray Array(List<PdfLayer> level)
        {
            var arr = new PdfArray();
            foreach (var l in level)
            {
                // refs must hold every layer passed in, or the lookup throws.
                arr.Add(refs[l]);   // the layer's OCG reference
                if (children.TryGetValue(l, out var kids) && kids.Count > 0)
                {
                    // The nested array comes right after its parent's reference, which is how an
                    // optional-content order array expresses nesting. Cycles were broken above, so
                    // the recursion ends.
                    arr.Add(Array(kids));
                }
            }

            return arr;
        }

        return Array(tops);
    }
}
