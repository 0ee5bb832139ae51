/*
 * Loads the PDF once per call and turns pages into pixels or hashes. For rasters it builds a
 * page's display list and hands it to the rasterizer, at a scale taken either from DPI or from a
 * target long-edge size. Loading goes through TryLoad, which accepts only a successful or repaired
 * load. Recoverable exceptions are swallowed and degrade to a 1×1 canvas, a 1×1 PNG for a failed
 * page, or an empty list; out-of-memory and stack overflow still propagate. Fingerprints hash page
 * geometry, content bytes and a key-sorted serialization of the resources with SHA-256.
 * PixelDifference decodes two PNGs to RGB and compares them pixel by pixel.
 */
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;
using System.Security.Cryptography;

namespace AlnoTo.Pdf.Rendering;

/// <summary>
/// Reiner C#-Rasterer ohne P/Invoke. Rendert die Seiten-Display-List in ein RGBA-Bild und schreibt
/// deterministisch-verlustfreies RGB8+Alpha-PNG.
/// </summary>
/// <remarks>
/// Vertrag: kein Wurf fuer strukturell zulaessige, fehlerhafte Render-Inhalte; die Degradation ist je Ausgabeart
/// festgelegt — <see cref="RenderPage"/>/<see cref="RenderPageToCanvas"/> liefern versagend ein 1×1-Fallbild
/// (transparent bzw. weiss), <see cref="RenderThumbnails"/> eine leere Sequenz und <see cref="PageFingerprints"/>
/// eine leere Sequenz. Nutzungsfehler (z. B. negativer Seitenindex) werfen.
/// </remarks>
public static class PdfRenderer
{
    /// <summary>
    /// Byte limits passed to CollectContentBytes: 128L &lt;&lt; 20 is 134,217,728 and 64L &lt;&lt;
    /// 20 is 67,108,864.
    /// </summary>
    private const long MaxSeitenInhalt = 128L << 20;
    private const long MaxStromInhalt = 64L << 20;
    public const double DefaultDpi = 150.0;

    public static byte[] RenderPage(ReadOnlyMemory<byte> pdf, int pageIndex, double dpi = DefaultDpi,
        bool transparentBackground = false)
        => RenderPageToCanvas(pdf, pageIndex, dpi, transparentBackground).ToPng();

    public static RasterCanvas RenderPageToCanvas(ReadOnlyMemory<byte> pdf, int pageIndex,
        double dpi = DefaultDpi, bool transparentBackground = false)
    {
        // Only a negative index throws; an index past the last page is not checked here and is
        // left to DisplayListBuilder.Build.
        ArgumentOutOfRangeException.ThrowIfNegative(pageIndex);
        // Computed before loading, so an invalid DPI never fails the call; it silently becomes
        // 150.
        var scale = ScaleForDpi(dpi);
        var doc = TryLoad(pdf);
        // With transparentBackground false the fallback canvas is one opaque white pixel, because
        // the constructor fills every byte with 255.
        if (doc is null) return new RasterCanvas(1, 1, transparentBackground);
        try
        {
            return PathRasterizer.Render(DisplayListBuilder.Build(doc, pageIndex), doc, scale, transparentBackground);
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            return new RasterCanvas(1, 1, transparentBackground);
        }
    }

    public static IReadOnlyList<byte[]> RenderThumbnails(ReadOnlyMemory<byte> pdf, long longEdgePixels,
        int? maxPages = null)
    {
        // Clamping happens on the long before the cast, so huge inputs cannot wrap around int;
        // 10,000 becomes 6000, and 0 or any negative value becomes 1.
        var edge = (int)Math.Clamp(longEdgePixels, 1, 6000);
        var doc = TryLoad(pdf);
        if (doc is null) return Array.Empty<byte[]>();
        int count;
        // A failure while walking the page tree loses every page, not just one, so the result is
        // empty.
        try { count = PageEditing.EnumeratePages(doc.Resolver, doc.Catalog).Count; }
        catch (Exception ex) when (IsRecoverable(ex)) { return Array.Empty<byte[]>(); }
        // A negative maxPages becomes 0 and renders nothing; a value above the page count changes
        // nothing.
        if (maxPages is { } maximum) count = Math.Min(count, Math.Max(0, maximum));
        var result = new List<byte[]>(count);
        for (var p = 0; p < count; p++)
        {
            try
            {
                var list = DisplayListBuilder.Build(doc, p);
                var wp = list.MediaX1 - list.MediaX0;
                var hp = list.MediaY1 - list.MediaY0;
                var longest = Math.Max(wp, hp);
                // The longer media side is mapped onto edge pixels; for a 595×842 box and edge 300
                // the scale is 300/842 ≈ 0.356. A zero, negative or non-finite size falls back to
                // scale 1.
                var scale = longest > 0 && double.IsFinite(longest) ? edge / longest : 1.0;
                result.Add(PathRasterizer.Render(list, doc, scale, transparentBackground: false).ToPng());
            }
            catch (Exception ex) when (IsRecoverable(ex))
            {
                // The failed page still gets a slot, as a white 1×1 PNG, so result index p keeps
                // matching page p.
                result.Add(new RasterCanvas(1, 1, transparentBackground: false).ToPng());
            }
        }
        return result;
    }

    /// <summary>Rendert nur die durch <paramref name="include"/> gewaehlten Seiten. Jede andere Position ist null.</summary>
    public static IReadOnlyList<byte[]> RenderSelectedThumbnails(ReadOnlyMemory<byte> pdf, long longEdgePixels, Func<int, bool> include)
    {
        ArgumentNullException.ThrowIfNull(include);
        var edge = (int)Math.Clamp(longEdgePixels, 1, 6000);
        var doc = TryLoad(pdf);
        if (doc is null) return Array.Empty<byte[]>();
        int count;
        try { count = PageEditing.EnumeratePages(doc.Resolver, doc.Catalog).Count; }
        catch (Exception ex) when (IsRecoverable(ex)) { return Array.Empty<byte[]>(); }
        // Sized to the page count, so unselected pages stay null at their own index instead of
        // being skipped.
        var result = new byte[count][];
        for (var p = 0; p < count; p++)
        {
            // include is called once per page, in ascending page order.
            if (!include(p)) continue;
            try
            {
                var list = DisplayListBuilder.Build(doc, p);
                var longest = Math.Max(list.MediaX1 - list.MediaX0, list.MediaY1 - list.MediaY0);
                var scale = longest > 0 && double.IsFinite(longest) ? edge / longest : 1.0;
                result[p] = PathRasterizer.Render(list, doc, scale, transparentBackground: false).ToPng();
            }
            catch (Exception ex) when (IsRecoverable(ex))
            {
                result[p] = new RasterCanvas(1, 1, transparentBackground: false).ToPng();
            }
        }
        return result;
    }

    /// <summary>
    /// Je Seite ein SHA-256-Fingerprint als Hex-Zeichenfolge, berechnet aus MediaBox, CropBox, /Rotate,
    /// /UserUnit, dem dekomprimierten Seiteninhalt und einem Serialisat der Ressourcen.
    /// </summary>
    public static IReadOnlyList<string> PageFingerprints(ReadOnlyMemory<byte> pdf)
    {
        var doc = TryLoad(pdf);
        if (doc is null) return Array.Empty<string>();
        try
        {
            // Any recoverable exception on any page discards all fingerprints collected so far and
            // returns an empty list.
            var pages = PageEditing.EnumeratePages(doc.Resolver, doc.Catalog);
            var fingerprints = new List<string>(pages.Count);
            foreach (var id in pages)
            {
                // A fresh hash per page; when the id does not resolve to a dictionary, the hash of
                // empty input is still added, so the list length stays equal to the page count.
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                if (doc.Resolver.GetObject(id) is PdfDictionary page)
                {
                    // The four values are hashed in this fixed order with no key names, so their
                    // position alone separates them.
                    foreach (var key in new[] { "MediaBox", "CropBox", "Rotate", "UserUnit" })
                        AppendFingerprint(sha, doc.Resolver, page[key], 0);
                    // Content bytes are appended without any marker, between the geometry values
                    // and the resources.
                    sha.AppendData(PageEditing.CollectContentBytes(doc.Resolver, page, MaxSeitenInhalt, MaxStromInhalt));
                    AppendFingerprint(sha, doc.Resolver, page["Resources"], 0);
                }
                fingerprints.Add(Convert.ToHexString(sha.GetHashAndReset()));
            }
            return fingerprints;
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Quellstabiles Serialisat des PDF-Objektgraphen (PdfString → "()";
    /// PdfDictionary → ordinal sortierte Schlüssel ohne Parent/P/StructParent(s);
    /// PdfStream → Wörterbuch + Rohbytes; PdfArray → in Folge + Klammern);
    /// Referenzen werden aufgeloest, die Rekursionstiefe ist auf 12 begrenzt.
    /// </summary>
    private static void AppendFingerprint(IncrementalHash hash, ObjectResolver resolver, PdfObject? value, int depth)
    {
        // Beyond depth 12 nothing at all is appended, which also ends reference cycles;
        // differences deeper than that do not change the hash.
        if (depth > 12) return;
        // Only a reference is resolved; a direct object is serialized as it is.
        var direct = value is PdfReference ? resolver.Resolve(value) : value;
        switch (direct)
        {
            case null:
                hash.AppendData("null;"u8);
                break;
            case PdfStream stream:
                hash.AppendData("stream<"u8);
                // The stream dictionary is hashed first, then the RawData bytes, all inside the
                // "stream<" and ">;" markers.
                AppendFingerprint(hash, resolver, stream.Dictionary, depth + 1);
                hash.AppendData(stream.RawData.Span);
                hash.AppendData(">;"u8);
                break;
            case PdfDictionary dictionary:
                hash.AppendData("<<"u8);
                // Ordinal key order makes the hash independent of the order in which the
                // dictionary stores its entries.
                foreach (var entry in dictionary.Entries.OrderBy(e => e.Key, StringComparer.Ordinal))
                {
                    // These keys are left out, so differences in them do not alter the
                    // fingerprint.
                    if (entry.Key is "Parent" or "P" or "StructParent" or "StructParents") continue;
                    hash.AppendData(System.Text.Encoding.UTF8.GetBytes("/" + entry.Key + " "));
                    AppendFingerprint(hash, resolver, entry.Value, depth + 1);
                }
                hash.AppendData(">>;"u8);
                break;
            case PdfArray array:
                hash.AppendData("["u8);
                foreach (var item in array) AppendFingerprint(hash, resolver, item, depth + 1);
                hash.AppendData("];"u8);
                break;
            case PdfString:
                hash.AppendData("("u8);
                hash.AppendData(((PdfString)direct!).Bytes.Span);
                hash.AppendData(");"u8);
                break;
            default:
                // Names, numbers, booleans and any other object are hashed through ToString, so
                // their text form decides equality.
                hash.AppendData(System.Text.Encoding.UTF8.GetBytes(direct!.ToString() + ";"));
                break;
        }
    }

    /// <summary>Anteil abweichender Pixel in [0, 1]; ungleiche Abmessungen sind vollstaendige Abweichung.</summary>
    public static double PixelDifference(byte[] pngA, byte[] pngB)
    {
        ArgumentNullException.ThrowIfNull(pngA);
        ArgumentNullException.ThrowIfNull(pngB);
        var (widthA, heightA, rgbA) = DecodeRgb(pngA, nameof(pngA));
        var (widthB, heightB, rgbB) = DecodeRgb(pngB, nameof(pngB));
        // A size mismatch returns 1.0 without comparing any pixel.
        if (widthA != widthB || heightA != heightB) return 1.0;
        var pixels = widthA * heightA;
        // Guards the division below when both images have zero pixels.
        if (pixels == 0) return 0.0;
        var differing = 0;
        for (var i = 0; i < pixels; i++)
        {
            var o = i * 3;
            // Alpha is ignored and only RGB is compared; for example, 3 differing pixels out of
            // 200 give 0.015.
            if (rgbA[o] != rgbB[o] || rgbA[o + 1] != rgbB[o + 1] || rgbA[o + 2] != rgbB[o + 2]) differing++;
        }
        return (double)differing / pixels;
    }

    internal static PdfDocument? TryLoad(ReadOnlyMemory<byte> pdf)
    {
        try
        {
            var load = PdfDocument.Load(pdf);
            // Requires both a Success or Repaired status and a non-null document; any other status
            // yields null.
            if (load.Status is PdfLoadStatus.Success or PdfLoadStatus.Repaired && load.Document is { } doc) return doc;
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
        }
        return null;
    }

    private static double ScaleForDpi(double dpi)
    {
        // NaN, infinities, zero and negatives fall back to 150; 150 / 72 ≈ 2.083 pixels per PDF
        // point.
        if (!double.IsFinite(dpi) || dpi <= 0) dpi = DefaultDpi;
        return dpi / 72.0;
    }

    private static (int Width, int Height, byte[] Rgb) DecodeRgb(byte[] png, string paramName)
    {
        PngDecodedSamples decoded;
        try
        {
            // Only these two exception types are turned into an ArgumentException naming the
            // parameter; others propagate unchanged.
            decoded = PngImage.Parse(png).DecodeSamples();
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
        {
            throw new ArgumentException("Das Argument ist kein lesbares PNG.", paramName, ex);
        }
        var pixels = decoded.Width * decoded.Height;
        var rgb = new byte[pixels * 3];
        for (var i = 0; i < pixels; i++)
        {
            byte r, g, b;
            // Rgb reads three bytes per pixel, Indexed looks the byte up in the palette, and any
            // other colour space reads one byte per pixel as grey.
            switch (decoded.ColorSpace)
            {
                case PngColorSpace.Rgb:
                    r = decoded.Color[i * 3];
                    g = decoded.Color[i * 3 + 1];
                    b = decoded.Color[i * 3 + 2];
                    break;
                case PngColorSpace.Indexed:
                    var o = decoded.Color[i] * 3;
                    // A missing palette or an index whose entry runs past the palette end gives
                    // black instead of an out-of-range read.
                    if (decoded.Palette is null || o + 2 >= decoded.Palette.Length) { r = g = b = 0; break; }
                    r = decoded.Palette[o];
                    g = decoded.Palette[o + 1];
                    b = decoded.Palette[o + 2];
                    break;
                default:
                    r = g = b = decoded.Color[i];
                    break;
            }
            rgb[i * 3] = r;
            rgb[i * 3 + 1] = g;
            rgb[i * 3 + 2] = b;
        }
        return (decoded.Width, decoded.Height, rgb);
    }

    /// <summary>OOM/Stack-Ueberlauf sind Laufzeitzustaende, keine PDF-Inhaltsfehler.</summary>
    private static bool IsRecoverable(Exception exception)
        => exception is not OutOfMemoryException and not StackOverflowException;
}
