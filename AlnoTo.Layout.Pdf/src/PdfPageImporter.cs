/*
 * Resolves a zero-based source page, picks its visible rectangle from the requested box with
 * fallbacks, and normalizes its rotation. It then turns the page into a Form XObject whose
 * resources and group are copied into a target store. ResolveGeometry and BuildFormXObject both
 * locate the page through ResolvePage. The PageGeometry they produce drives BuildMatrix, which
 * moves the box's lower-left corner to the origin and applies the rotation. Content parts are
 * decoded under a size cap, a defective part is dropped, and the joined result is wrapped in a q/Q
 * pair. The caller's map is passed through every object copy.
 */
namespace AlnoTo.Layout.Pdf;

using System.Security.Cryptography;
using AlnoTo.Pdf;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Writer;

/// <summary>
/// Page geometry, size-bounded content extraction and resource copying shared by the
/// composition writer.
/// </summary>
public static class PdfPageImporter
{
    /// <summary>
    /// Upper limit on a box's width or height; ReadRectangle treats a larger rectangle as unusable.
    /// </summary>
    private const double MaxBoxExtent = 200000.0;
    /// <summary>
    /// Decoded-size cap of 256 MiB, applied to each content stream part separately.
    /// </summary>
    private const long MaxDecodedContentBytes = 256L * 1024 * 1024;

    /// <summary>
    /// Only CropBox and MediaBox are searched for in ancestor page-tree nodes; TrimBox, BleedBox
    /// and ArtBox are read from the page itself only.
    /// </summary>
    private static bool IsInheritableBox(string pdf) => pdf == PdfBoxKeys.CropBox || pdf == PdfBoxKeys.MediaBox;

    public static PageGeometry ResolveGeometry(PdfDocument source, int pageIndex, PdfPageBox box)
    {
        var page = ResolvePage(source, pageIndex);
        var rect = ResolveBox(source, page, box) ?? throw new ArgumentException($"Page {pageIndex} has no finite {box} geometry.", nameof(pageIndex));
        var l = rect.Left; var b = rect.Bottom; var r = rect.Right; var t = rect.Top;
        var w = r - l; var h = t - b;
        int rot = ReadRotation(source, page);
        // At 90 or 270 degrees the visible width and height swap; a 612 by 792 box with Rotate 90
        // gives 792 by 612.
        double vw = rot % 180 == 0 ? w : h, vh = rot % 180 == 0 ? h : w;
        return new PageGeometry(l, b, r, t, rot, vw, vh);
    }

    public static PdfDictionary PageAt(PdfDocument source, int pageIndex) => ResolvePage(source, pageIndex);

    public static byte[] ContentBytes(PdfDocument source, PdfDictionary page) => ReadContentBytes(source, page);

    /// <summary>
    /// The page's own Resources entry is used as is; otherwise the value is inherited from an
    /// ancestor, or is null when none is found.
    /// </summary>
    public static PdfObject? InheritedResources(PdfDocument source, PdfDictionary page)
        => page.ContainsKey(PdfPageKeys.Resources)
            ? page[PdfPageKeys.Resources]
            : ObjectGraphCopy.FindInheritedValue(source, page, PdfPageKeys.Resources);
    private static PdfDictionary ResolvePage(PdfDocument doc, int pageIndex)
    {
        IReadOnlyList<PdfObjectId> page;
        try { page = PageEditing.EnumeratePages(doc.Resolver, doc.Catalog); }
        catch (Exception error) when (ObjectGraphCopy.IsRecoverable(error))
        { throw new ArgumentException("Source page tree cannot be enumerated.", nameof(doc), error); }
        // The index counts the enumerated page leaves, starting at zero.
        if (pageIndex < 0 || pageIndex >= page.Count) throw new ArgumentOutOfRangeException(nameof(pageIndex), pageIndex, $"Page index must be below {page.Count}.");
        // ArgumentExceptions pass through unchanged, while other recoverable failures while
        // resolving the page are rewrapped with the page index.
        try { return doc.Resolver.GetObject(page[pageIndex]) as PdfDictionary ?? throw new ArgumentException($"Source page {pageIndex} is not a dictionary.", nameof(pageIndex)); }
        catch (Exception error) when (error is not ArgumentException && ObjectGraphCopy.IsRecoverable(error))
        { throw new ArgumentException($"Source page {pageIndex} has an invalid indirect reference.", nameof(pageIndex), error); }
    }

    private static (double Left, double Bottom, double Right, double Top)? ResolveBox(PdfDocument doc, PdfDictionary page, PdfPageBox box)
    {
        // Each box falls back to CropBox and then MediaBox. For example, Trim on a page without
        // TrimBox uses the CropBox (own or inherited), and then the MediaBox.
        string[] keys = box switch
        {
            PdfPageBox.Trim => [PdfPageKeys.TrimBox, PdfBoxKeys.CropBox, PdfBoxKeys.MediaBox],
            PdfPageBox.Bleed => [PdfPageKeys.BleedBox, PdfBoxKeys.CropBox, PdfBoxKeys.MediaBox],
            PdfPageBox.Art => [PdfPageKeys.ArtBox, PdfBoxKeys.CropBox, PdfBoxKeys.MediaBox],
            PdfPageBox.Crop => [PdfBoxKeys.CropBox, PdfBoxKeys.MediaBox],
            _ => [PdfBoxKeys.MediaBox]
        };
        foreach (var key in keys)
        {
            var inherited = page.ContainsKey(key) ? page[key] : IsInheritableBox(key) ? ObjectGraphCopy.FindInheritedValue(doc, page, key) : null;
            // A present but invalid rectangle does not end the search; the next key in the
            // fallback order is tried.
            if (ReadRectangle(doc, inherited) is { } rect) return rect;
        }
        return null;
    }
    private static (double Left, double Bottom, double Right, double Top)? ReadRectangle(PdfDocument source, PdfObject? value)
    {
        // Arrays with fewer than four entries are rejected, and entries after the fourth are
        // ignored.
        if (source.Resolver.Resolve(value) is not PdfArray values || values.Count < 4) return null;
        var numbers = new double[4];
        for (int i = 0; i < 4; i++)
        {
            numbers[i] = PageEditing.Number(source.Resolver.Resolve(values[i]));
            if (!double.IsFinite(numbers[i])) return null;
        }
        // Corners are normalized, so [612 792 0 0] gives the same box as [0 0 612 792].
        var left = Math.Min(numbers[0], numbers[2]);
        var bottom = Math.Min(numbers[1], numbers[3]);
        var right = Math.Max(numbers[0], numbers[2]);
        var top = Math.Max(numbers[1], numbers[3]);
        var width = right - left; var height = top - bottom;
        // Rejects zero-area or inverted-free but empty boxes as well as any box wider or taller
        // than MaxBoxExtent.
        return width <= 0 || height <= 0 || width > MaxBoxExtent || height > MaxBoxExtent ? null : (left, bottom, right, top);
    }

    private static int ReadRotation(PdfDocument doc, PdfDictionary page)
    {
        var value = page.ContainsKey(PdfPageKeys.Rotate)
            ? page[PdfPageKeys.Rotate] : ObjectGraphCopy.FindInheritedValue(doc, page,
                PdfPageKeys.Rotate);
        double raw = PageEditing.Number(doc.Resolver.Resolve(value));
        // A non-finite value yields no rotation.
        if (!double.IsFinite(raw)) return 0;
        int r = (int)Math.Round(raw);
        // Maps into 0..359, so -90 becomes 270 and 450 becomes 90; a result that is not a multiple
        // of 90, such as 45, falls back to 0.
        r = ((r % 360) + 360) % 360;
        return r % 90 == 0 ? r : 0;
    }

    /// <summary>The Content Placement geometry: move the visible box's lower-left corner to the
    /// origin, then apply the inherited /Rotate matrix.</summary>
    public static double[] BuildMatrix(PageGeometry geometry)
    {
        // Zero offsets added to every coordinate, leaving the matrix unchanged.
        const double x = 0;
        const double y = 0;
        double l = geometry.BoxX0 + x, b = geometry.BoxY0 + y;
        double r = geometry.BoxX1 + x, t = geometry.BoxY1 + y;
        // For box 0 0 612 792 at 90 degrees, x' = y and y' = 612 - x. This maps (612,0) to the
        // origin and (0,792) to (792,612), filling the 792 by 612 visible area.
        return geometry.Rotation switch
        {
            90 => [0, -1, 1, 0, -b + x, r],
            180 => [-1, 0, 0, -1, r, t],
            270 => [0, 1, -1, 0, t, -l + x],
            _ => [1, 0, 0, 1, -l + x, -b + y]
        };
    }

    public static PdfStream BuildFormXObject(PdfDocument source, int pageIndex, PageGeometry geometry, PdfObjectStore target,
        Dictionary<int, PdfReference> map, bool compress)
    {
        var page = ResolvePage(source, pageIndex);
        // BBox keeps the untransformed page box; the Matrix entry then places and rotates it.
        var stream = new PdfDictionary
        {
            [PdfCommonKeys.Type] = new PdfName(PdfFormXObjectKeys.FormType),
            [PdfCommonKeys.Subtype] = new PdfName(PdfPaintXObjectKeys.Form),
            [PdfCommonKeys.FormatVersion] = new PdfInteger(1),
            [PdfCommonKeys.BoundingBox] = new PdfArray { new PdfReal(geometry.BoxX0), new PdfReal(geometry.BoxY0),
                new PdfReal(geometry.BoxX1), new PdfReal(geometry.BoxY1) },
            [PdfEditingKeys.Matrix] = new PdfArray(BuildMatrix(geometry).Select(v => (PdfObject)new PdfReal(v))),
            [PdfPageKeys.Resources] = CopyResources(source, page, target, map)
        };
        // A page-level Group entry is copied through the same map as the resources.
        if (page.ContainsKey(PdfAnnotationKeys.Group)) stream[PdfAnnotationKeys.Group] = ObjectGraphCopy.CopyValue(source, page[PdfAnnotationKeys.Group], target, map);
        var bytes = ReadContentBytes(source, page);
        return compress ? FlateEncoder.CompressStream(stream, bytes) : new PdfStream(stream, bytes);
    }

    private static PdfObject CopyResources(PdfDocument source, PdfDictionary page, PdfObjectStore target, Dictionary<int, PdfReference> map)
    {
        var resources = InheritedResources(source, page);
        // A page with no resources anywhere receives an empty dictionary.
        return resources is null
            ? new PdfDictionary() : ObjectGraphCopy.CopyValue(source, resources, target, map);
    }

    private static byte[] ReadContentBytes(PdfDocument source, PdfDictionary page)
    {
        var chunks = new List<byte[]>();
        // Contents may be a single stream or an array of parts; array items that do not resolve to
        // streams are skipped.
        var content = source.Resolver.Resolve(page[PdfEditingKeys.Contents]);
        if (content is PdfStream one) AppendDecodedContent(source, one, chunks);
        else if (content is PdfArray many)
            foreach (var item in many)
                if (source.Resolver.Resolve(item) is PdfStream part) AppendDecodedContent(source, part, chunks);
        using var buffer = new MemoryStream();
        // The q/Q pair keeps graphics state changes made by the imported content from affecting
        // anything drawn after it. The newline after each part keeps operators from adjacent parts
        // from running together.
        buffer.Write("q\n"u8);
        foreach (var chunk in chunks) { buffer.Write(chunk); buffer.Write("\n"u8); }
        buffer.Write("Q\n"u8);
        return buffer.ToArray();
    }

    /// <summary>
    /// Combines the content hash with the page index and box, so identical bytes from different
    /// pages or boxes still get distinct keys.
    /// </summary>
    public static string DeduplicationKey(byte[] bytes, int pageIndex, PdfPageBox box)
        => Convert.ToHexString(SHA256.HashData(bytes)) + ":" + pageIndex + ":" + box;

    private static void AppendDecodedContent(PdfDocument source, PdfStream stream, List<byte[]> chunks)
    {
        // A malformed filter chain on one content part must not keep already
        // verified source pages from being imported.
        try
        {
            // The size limit applies to this single part, not to the joined page content.
            chunks.Add(PdfStreamDecoder.Decode(stream, source.Resolver.Resolve, source.Resolver.Options.Filters, MaxDecodedContentBytes));
        }
        catch (Exception error) when (ObjectGraphCopy.IsRecoverable(error)) { /* ignore defective part */ }
    }
}
