using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;
using Strings;

namespace AlnoTo.Pdf.Rendering
{
    /// <summary>
    /// The PDF renderer: produces document page images and thumbnails on the
    /// <see cref="RasterCanvas"/>, and derives per-page fingerprints and pixel differences.
    /// A malformed or hostile document degrades to the best partial image (or an empty result)
    /// rather than throwing.
    /// </summary>
    public static class PdfRenderer
    {
        /// <summary>Maximum accepted decoded stream size in bytes.</summary>
        private const long MaxDecodedObjectBytes = 128L * 1024 * 1024;
        /// <summary>Maximum total size in bytes of a page's collected content.</summary>
        private const long MaxCollectedContentBytes = 64L * 1024 * 1024;

        /// <summary>Default render resolution (150 DPI).</summary>
        public const double DefaultDpi = 150.0;

        /// <summary>
        /// Renders one page at the given DPI to PNG bytes.
        /// </summary>
        /// <param name="pdf">The PDF bytes.</param>
        /// <param name="pageIndex">Zero-based page index (caller-validated).</param>
        /// <param name="dpi">Render resolution (default 150 DPI).</param>
        /// <param name="transparentBackground">When <see langword="true"/>, page background fills are suppressed.</param>
        /// <returns>The rendered page as PNG bytes.</returns>
        public static byte[] RenderPage(ReadOnlyMemory<byte> pdf, int pageIndex, double dpi = DefaultDpi,
            bool transparentBackground = false)
        {
            var canvas = RenderPageToCanvas(pdf, pageIndex, dpi, transparentBackground);
            return canvas.ToPng();
        }

        /// <summary>
        /// Renders one page to an in-memory <see cref="RasterCanvas"/> so callers can keep the bitmap
        /// instead of encoding PNGs. Crash-proof: a malformed document yields a 1×1 canvas.
        /// </summary>
        /// <param name="pdf">The PDF bytes.</param>
        /// <param name="pageIndex">Zero-based page index.</param>
        /// <param name="dpi">Render resolution (default 150 DPI).</param>
        /// <param name="transparentBackground">When <see langword="true"/>, page background fills are suppressed.</param>
        public static RasterCanvas RenderPageToCanvas(ReadOnlyMemory<byte> pdf, int pageIndex, double dpi = DefaultDpi,
            bool transparentBackground = false)
        {
            // Only a negative index throws here, before any loading; an index past the last page
            // is not checked in this method.
            ArgumentOutOfRangeException.ThrowIfNegative(pageIndex);
            // A non-finite or non-positive DPI falls back to 150 before the scale is taken, so 0
            // DPI renders at 150/72 ≈ 2.083 rather than producing an empty canvas.
            double scale = DpiToScale(dpi);
            var doc = LoadOrNull(pdf);
            if (doc is null)
            {
                // An unloadable document still yields a 1×1 canvas that honours the transparency
                // flag, so callers never receive null.
                return new RasterCanvas(1, 1, transparentBackground);
            }

            try
            {
                var list = DisplayListBuilder.Build(doc, pageIndex);
                return PathRasterizer.Render(list, doc, scale, transparentBackground);
            }
            catch (Exception ex) when (IsRenderable(ex))
            {
                return new RasterCanvas(1, 1, transparentBackground);
            }
        }

        /// <summary>
        /// Renders every page of the PDF at a caller-chosen longest-edge pixel size to PNG bytes, in page
        /// order, optionally limited to the first <paramref name="maxPages"/> pages.
        /// </summary>
        /// <remarks>
        /// Each page is scaled so its LONGER edge (max of width/height) is <paramref name="longEdgePixels"/>
        /// px via the rule <c>scale = edge / max(media.W, media.H)</c>, so neither axis exceeds that edge.
        /// A page that fails to render is represented by a one-pixel PNG.
        /// </remarks>
        public static IReadOnlyList<byte[]> RenderThumbnails(ReadOnlyMemory<byte> pdf, long longEdgePixels,
            int? maxPages = null)
        {
            // Clamped to at most 6000 px so a hostile 1e12 px request cannot over-allocate.
            int edge = (int)Math.Clamp(longEdgePixels, 1, 6000);
            var doc = LoadOrNull(pdf);
            if (doc is null)
            {
                return Array.Empty<byte[]>();
            }

            int pageTotal;
            try
            {
                // If the page tree cannot be enumerated, the whole result is empty rather than a
                // list of placeholders.
                pageTotal = PageEditing.EnumeratePages(doc.Resolver, doc.Catalog).Count;
            }
            catch (Exception ex) when (IsRenderable(ex))
            {
                return Array.Empty<byte[]>();
            }

            if (maxPages is int cap)
            {
                // A negative cap gives zero pages and an empty list; a cap above the page count
                // leaves the count unchanged.
                pageTotal = Math.Min(pageTotal, Math.Max(0, cap));
            }
            var pages = new List<byte[]>(pageTotal);
            for (int i = 0; i < pageTotal; i++)
            {
                try
                {
                    var list = DisplayListBuilder.Build(doc, i);
                    double longerEdgePt = Math.Max(list.MediaX1 - list.MediaX0, list.MediaY1 - list.MediaY0);
                    // The scale fits the longer page edge to the pixel edge: for a 612×792 pt page
                    // at edge 200, scale = 200/792 ≈ 0.2525, giving about 155×200 px. A zero,
                    // negative or non-finite extent falls back to scale 1.
                    double scale = longerEdgePt > 0 && double.IsFinite(longerEdgePt) ? edge / longerEdgePt : 1;
                    var canvas = PathRasterizer.Render(list, doc, scale);
                    pages.Add(canvas.ToPng());
                }
                catch (Exception ex) when (IsRenderable(ex))
                {
                    // The placeholder keeps list positions aligned with page indices, so one bad
                    // page does not shift the pages after it.
                    pages.Add(new RasterCanvas(1, 1).ToPng());
                }
            }

            return pages;
        }

        /// <summary>
        /// Renders thumbnails only for the zero-based pages accepted by <paramref name="include"/>, at the
        /// requested longest-edge pixel size. Excluded pages are left <see langword="null"/> so the returned
        /// list keeps the source page order while each included page is built exactly once.
        /// The include predicate is applied before page layout/content-stream execution.
        /// </summary>
        public static IReadOnlyList<byte[]> RenderSelectedThumbnails(ReadOnlyMemory<byte> pdf, long longEdgePixels,
            Func<int, bool> include)
        {
            ArgumentNullException.ThrowIfNull(include);

            int edge = (int)Math.Clamp(longEdgePixels, 1, 6000);
            var doc = LoadOrNull(pdf);
            if (doc is null)
            {
                return Array.Empty<byte[]>();
            }

            int pageTotal;
            try
            {
                pageTotal = PageEditing.EnumeratePages(doc.Resolver, doc.Catalog).Count;
            }
            catch (Exception ex) when (IsRenderable(ex))
            {
                return Array.Empty<byte[]>();
            }

            // The array is sized to the full page count, so excluded pages stay null at their own
            // index.
            byte[][] pages = new byte[pageTotal][];
            for (int i = 0; i < pageTotal; i++)
            {
                // The predicate is called once per page, in page order, before any layout work, so
                // excluded pages cost no content execution.
                if (!include(i))
                {
                    continue;
                }
                try
                {
                    var list = DisplayListBuilder.Build(doc, i);
                    double longerEdgePt = Math.Max(list.MediaX1 - list.MediaX0, list.MediaY1 - list.MediaY0);
                    double scale = longerEdgePt > 0 && double.IsFinite(longerEdgePt) ? edge / longerEdgePt : 1;
                    var canvas = PathRasterizer.Render(list, doc, scale);
                    pages[i] = canvas.ToPng();
                }
                catch (Exception ex) when (IsRenderable(ex))
                {
                    pages[i] = new RasterCanvas(1, 1).ToPng();
                }
            }

            return pages;
        }

        /// <summary>
        /// Stable per-page SHA-256 content digests of a document, in page order (the "dirty page" diff key):
        /// a page's digest changes when its merged content bytes or selected page dictionary entries change,
        /// so a renderer keeping one raster canvas per page can re-render only the pages whose digest moved.
        /// The digest is a fingerprint of SOURCE bytes (content stream + value closure of those entries, with
        /// dictionary keys serialised in sorted order so logically-identical dictionaries hash equal), not a
        /// guarantee that two different pages render differently.
        /// Crash-proof: an empty/undecodable/locked document yields an empty list.
        /// </summary>
        public static IReadOnlyList<string> PageFingerprints(ReadOnlyMemory<byte> pdf)
        {
            var doc = LoadOrNull(pdf);
            if (doc is null)
            {
                return Array.Empty<string>();
            }

            try
            {
                IReadOnlyList<PdfObjectId> ids = PageEditing.EnumeratePages(doc.Resolver, doc.Catalog);
                var digests = new List<string>(ids.Count);
                foreach (var id in ids)
                {
                    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    // A page object that is not a dictionary contributes nothing, so every such
                    // page gets the digest of empty input.
                    if (doc.Resolver.GetObject(id) is PdfDictionary pageDictionary)
                    {
                        // A change in these page entries invalidates the cached thumbnail of a page
                        // whose content bytes are identical.
                        foreach (string key in new[] { "Group", "Resources", "SMask", "ColorSpace" })
                        {
                            UpdateDigest(hash, doc.Resolver, pageDictionary[key], 0);
                        }
                        // The order is fixed: page entries, then content bytes, then
                        // SoftMaskImage. Changing it changes every digest and invalidates every
                        // cached canvas.
                        hash.AppendData(PageEditing.CollectContentBytes(doc.Resolver, pageDictionary,
                            MaxDecodedObjectBytes, MaxCollectedContentBytes));
                        UpdateDigest(hash, doc.Resolver, pageDictionary["SoftMaskImage"], 0);
                    }
                    // Uppercase hex, 64 characters per page.
                    digests.Add(Convert.ToHexString(hash.GetHashAndReset()));
                }

                return digests;
            }
            catch (Exception ex) when (IsRenderable(ex))
            {
                // A failure on any page discards all digests, not just that page's, so callers get
                // an empty list and no partial one.
                return Array.Empty<string>();
            }
        }

        private static void UpdateDigest(IncrementalHash hash, ObjectResolver resolver, PdfObject? value, int depth)
        {
            // Nesting deeper than 12 levels adds nothing to the digest, so changes below that
            // depth do not move it. This also bounds recursion on reference cycles that the
            // skipped keys do not break.
            if (depth > 12)
            {
                return;
            }

            // Only references are resolved, and the target is hashed rather than the object
            // number, so renumbering objects leaves the digest unchanged.
            var resolved = value is PdfReference ? resolver.Resolve(value) : value;
            switch (resolved)
            {
                // Null is hashed as a marker rather than skipped, so a null value and an empty
                // container give different digests.
                case null:
                    hash.AppendData("null;"u8);
                    break;
                // The raw stream bytes are hashed, not the decoded ones, so re-compressing
                // identical content changes the digest.
                case PdfStream stream:
                    hash.AppendData("stream<"u8);
                    UpdateDigest(hash, resolver, stream.Dictionary, depth + 1);
                    hash.AppendData(stream.RawData.Span);
                    hash.AppendData(">;"u8);
                    break;
                case PdfDictionary dictionary:
                    hash.AppendData("<<"u8);
                    // Ordinal key order makes the digest independent of the order in which entries
                    // were stored.
                    foreach (var entry in dictionary.Entries.OrderBy(e => e.Key, StringComparer.Ordinal))
                    {
                        // Skip the back-reference keys by name so the digest stays stable and
                        // cycles are not followed.
                        if (entry.Key == StringTable.CachedString222() || entry.Key == StringTable.CachedString223()
                            || entry.Key == StringTable.CachedString224() || entry.Key == StringTable.CachedString225())
                        {
                            continue;
                        }
                        // The key is hashed with a leading slash and a separator, so adjacent keys
                        // and values cannot run together.
                        hash.AppendData(Encoding.UTF8.GetBytes("/" + entry.Key + StringTable.CachedString226()));
                        UpdateDigest(hash, resolver, entry.Value, depth + 1);
                    }
                    hash.AppendData(">>;"u8);
                    break;
                case PdfArray array:
                    hash.AppendData("["u8);
                    foreach (var element in array)
                    {
                        UpdateDigest(hash, resolver, element, depth + 1);
                    }
                    hash.AppendData("];"u8);
                    break;
                case PdfString text:
                    hash.AppendData("("u8);
                    hash.AppendData(text.Bytes.Span);
                    hash.AppendData(");"u8);
                    break;
                default:
                    // Other values rely on ToString giving distinct text for distinct values; the
                    // trailing ';' delimits them.
                    hash.AppendData(Encoding.UTF8.GetBytes(resolved.ToString() + ";"));
                    break;
            }
        }

        /// <summary>
        /// Crude pixel-difference ratio between two PNG images of identical dimensions by the renderer's
        /// own PNG decoder (no external deps): 0 = identical, 1 = every pixel differs (or different
        /// dimensions — an automatic "significant"). Compares RGB.
        /// </summary>
        public static double PixelDifference(byte[] pngA, byte[] pngB)
        {
            ArgumentNullException.ThrowIfNull(pngA);
            ArgumentNullException.ThrowIfNull(pngB);

            var (wa, ha, a) = DecodePixels(pngA, nameof(pngA));
            var (wb, hb, b) = DecodePixels(pngB, nameof(pngB));
            // A size mismatch returns 1.0 before any pixel is compared.
            if (wa != wb || ha != hb)
            {
                return 1.0;
            }

            // Zero-area images count as identical.
            int total = wa * ha;
            if (total == 0)
            {
                return 0.0;
            }

            int different = 0;
            for (int i = 0; i < total; i++)
            {
                // Three bytes per pixel; alpha is never compared. For example, 5 differing pixels
                // out of 100 gives 0.05.
                int o = i * 3;
                if (a[o] != b[o] || a[o + 1] != b[o + 1] || a[o + 2] != b[o + 2])
                {
                    different++;
                }
            }

            return (double)different / total;
        }

        /// <summary>
        /// Decodes a PNG to flattened RGB via the renderer's own decoder, re-throwing a decode failure as an
        /// <see cref="ArgumentException"/> (caller-supplied bytes are untrusted) so malformed input is
        /// reported as caller input, not a decoder-internal exception type.
        /// </summary>
        private static (int Width, int Height, byte[] Rgb) DecodePixels(byte[] png, string paramName)
        {
            PngDecodedSamples samples;
            try
            {
                samples = PngImage.Parse(png).DecodeSamples();
            }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
            {
                // Only these two decoder exception types are rewrapped; any other exception
                // propagates unchanged.
                throw new ArgumentException("The image bytes are not valid PNG data.", paramName, ex);
            }

            // Rgb is read as three samples per pixel. Indexed and every other color space are read
            // as one sample per pixel.
            int total = samples.Width * samples.Height;
            var rgb = new byte[total * 3];
            for (int i = 0; i < total; i++)
            {
                byte r, g, b;
                switch (samples.ColorSpace)
                {
                    case PngColorSpace.Rgb:
                        r = samples.Color[i * 3];
                        g = samples.Color[i * 3 + 1];
                        b = samples.Color[i * 3 + 2];
                        break;
                    case PngColorSpace.Indexed:
                        int index = samples.Color[i] * 3;
                        // Defensive: a malformed palette must not index out of range (black instead).
                        if (samples.Palette is { } pal && index + 2 < pal.Length)
                        {
                            r = pal[index];
                            g = pal[index + 1];
                            b = pal[index + 2];
                        }
                        else
                        {
                            r = g = b = 0;
                        }
                        break;
                    default: // gray → replicate
                        r = g = b = samples.Color[i];
                        break;
                }

                rgb[i * 3] = r;
                rgb[i * 3 + 1] = g;
                rgb[i * 3 + 2] = b;
            }

            return (samples.Width, samples.Height, rgb);
        }

        private static PdfDocument? LoadOrNull(ReadOnlyMemory<byte> pdf)
        {
            try
            {
                var result = PdfDocument.Load(pdf);
                // A document whose cross-reference table had to be repaired is still rendered;
                // every other status is treated as unloadable.
                if (result.Status is PdfLoadStatus.Ok or PdfLoadStatus.RepairedXref)
                {
                    return result.Document;
                }
                return null;
            }
            catch (Exception ex) when (IsRenderable(ex))
            {
                return null;
            }
        }

        /// <summary>Converts a DPI value to the draw-op scale (one PDF unit = 1/72 inch).</summary>
        private static double DpiToScale(double dpi)
        {
            if (!double.IsFinite(dpi) || dpi <= 0)
            {
                dpi = DefaultDpi;
            }

            return dpi / 72.0;
        }

        /// <summary>
        /// Every exception except these two is caught and degrades to a placeholder or an empty
        /// result.
        /// </summary>
        private static bool IsRenderable(Exception ex) =>
            ex is not OutOfMemoryException and not StackOverflowException;
    }
}
