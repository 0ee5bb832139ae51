/*
 * Extracts the image XObjects of a PDF. A /DCTDecode stream is passed out as JPEG bytes; every
 * other image is unpacked to 8-bit channels and re-encoded as PNG, with optional alpha taken from
 * /SMask or a colour-key /Mask. Export loads the document, gathers each page's image streams
 * through CollectImageXObjects and hands each one to Convert, which returns either an
 * ExportedImage or an ImageExportIssue. Convert checks size, filters, bit depth and colour space,
 * then Unpack expands the samples through /Decode and any /Indexed palette. TryDecodeRgba reuses
 * Convert, decodes its output back to RGBA and then applies the soft mask, the colour key and a
 * stencil /Mask in that order.
 */
using System.Runtime.CompilerServices;
using System.Text;
using AlnoTo.Imaging;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Pages;

namespace AlnoTo.Pdf.Extraction;

/// <summary>
/// Schreibt die Bilder eines Dokuments heraus — jedes eingebettete Bild eigenstaendig, also ohne die
/// Seite drumherum: das ist "extrahieren", nicht "rendern".
///
/// Ein /DCTDecode-Bild geht unveraendert heraus: JPEG ist erlaubt, und genau das ist das Bild, das die
/// Datei schon beschreibt, also nicht neu zu kodieren. Alles andere wird ueber den Decoder zu PNG.
///
/// PDF kodiert Schwarz gern als gesetztes 1-Bit-Bit; gerendert wuerde ein Bild sonst als schwarze
/// Flaeche erscheinen. Deshalb muss sowohl /Decode honoriert als auch die Palette gelesen werden.
/// </summary>
public static class ImageExporter
{
    // Wie im Renderer: ein pathologisches Bild soll den Puffer nicht vorauseilend sprengen.
    private const long MaxDecodedBytes = 256L * 1024 * 1024;
    /// <summary>
    /// Caps the RGBA buffer built in ApplyExplicitMask: 256 MiB is 268,435,456 bytes, so 8192 x
    /// 8192 x 4 still fits exactly, while one more row falls back to the image's own size.
    /// </summary>
    private const long MaxMaskedRgbaBytes = 256L * 1024 * 1024;

    /// <summary>
    /// Eines der XObjekt-Bilder als RGBA-Bild (8 Bit je Kanal, 4 Byte je Bildpunkt), oder null wenn es
    /// sich nicht dekodieren laesst — Validierung, kein Exportergebnis: ein nicht herausgekommenes Bild
    /// ist eine Luecke im Bericht, kein Absturz.
    /// /SMask wird als Alpha uebernommen, ebenso ein Farbschluessel und eine Bildmaske unter /Mask.
    /// </summary>
    public static (int Width, int Height, byte[] Rgba)? TryDecodeRgba(ObjectResolver resolver, PdfStream stream)
    {
        // Page index and number are passed as 0 because only the pixels matter here; an issue from
        // Convert leaves Image null and is discarded, so every rejected image returns null.
        ExportedImage? image;
        try { image = Convert(resolver, 0, 0, stream).Image; }
        catch (Exception e) when (e is InvalidDataException or NotSupportedException or ArgumentException or OverflowException) { return null; }
        if (image is null) return null;

        (int Width, int Height, byte[] Rgba)? decoded;
        try
        {
            // Convert yields raw DCT bytes for JPEG and PngEncoder output for everything else, so
            // each is decoded back with its own decoder.
            decoded = image.Format == "jpeg"
                ? JpegToRgba(JpegDecoder.Decode(image.Bytes))
                : PngToRgba(PngImage.Parse(image.Bytes).DecodeSamples());
        }
        catch (Exception e) when (e is InvalidDataException or NotSupportedException or ArgumentException or OverflowException)
        {
            return null;
        }

        // The pattern fails only when JpegToRgba returned null, for example for a 4-component
        // JPEG; that null is returned as is.
        if (decoded is (var dw, var dh, var rgba))
        {
            // A JPEG passes through Convert without alpha, so its soft mask is copied in here; for
            // PNG output Convert already wrote the soft mask into the PNG alpha. softMask holds
            // dw*dh bytes, so i*4+3 stays inside rgba.
            if (image.Format == "jpeg" && ReadSoftMask(resolver, stream.Dictionary, dw, dh) is { } softMask)
                for (int i = 0; i < softMask.Length; i++) rgba[i * 4 + 3] = softMask[i];
            // The colour key runs before the stencil mask because ApplyExplicitMask may resample
            // to a new size, after which the key would no longer line up with the source
            // dimensions.
            ApplyColorKeyToDecoded(resolver, stream.Dictionary, rgba);
            return ApplyExplicitMask(resolver, stream.Dictionary, (dw, dh, rgba));
        }
        return decoded;
    }

    /// <summary>
    /// /Mask mit Farben (§8.9.6.4): Die Bildpunkte, in deren Farbwerten jeder Wert in seinem Bereich
    /// liegt, werden nicht gezeichnet.
    /// </summary>
    private static void ApplyColorKeyToDecoded(ObjectResolver resolver, PdfDictionary dict, byte[] rgba)
    {
        // Images whose last filter is DCTDecode or JPXDecode are left without a colour key.
        var filters = FilterNames(resolver, dict);
        if (filters.Count > 0 && filters[^1] is "DCTDecode" or "JPXDecode") return;

        if (!dict.TryGetValue("Mask", out var maskValue)
            || resolver.Resolve(maskValue) is not PdfArray keys) return;
        // Two numbers are one min/max pair for a single channel, six are three pairs for RGB.
        if (keys.Count is not (2 or 6)) return;

        int bpc = dict.ContainsKey("BitsPerComponent") ? IntOf(resolver, dict, "BitsPerComponent") : 8;
        var (nComponents, palette, issue) = ResolveColorSpace(resolver, dict, 0, 0);
        // Only 8-bit, unpaletted images whose channel count matches the pairs are keyed; anything
        // else returns without changing alpha.
        if (bpc != 8 || issue is not null || palette is not null || nComponents * 2 != keys.Count) return;

        var range = new int[keys.Count];
        for (int i = 0; i < keys.Count; i++)
        {
            // A non-integer key abandons the whole key rather than applying part of it.
            if (resolver.Resolve(keys[i]) is not PdfInteger key) return;
            range[i] = (int)key.Value;
        }

        // Steps one RGBA pixel at a time; the pixel+3 bound stops at a trailing partial pixel.
        for (int pixel = 0; pixel + 3 < rgba.Length; pixel += 4)
        {
            bool matches = true;
            // For gray only channel 0 is compared, which is enough because gray was copied into R,
            // G and B. With keys [250 255 250 255 250 255], a pixel (252, 251, 255) matches and
            // becomes fully transparent.
            for (int c = 0; c < nComponents && matches; c++)
            {
                int value = rgba[pixel + c];
                matches = value >= range[c * 2] && value <= range[c * 2 + 1];
            }
            if (matches) rgba[pixel + 3] = 0;
        }
    }

    /// <summary>
    /// /Mask als Bildmaske: ihre gesetzten Bildpunkte werden nicht gezeichnet; die Deckung geht in das
    /// Alpha des Ausgabebildes ein. Geteilte Kette mit <see cref="Convert"/>.
    /// </summary>
    private static (int Width, int Height, byte[] Rgba) ApplyExplicitMask(ObjectResolver resolver, PdfDictionary dict,
        (int Width, int Height, byte[] Rgba) image)
    {
        // The mask is used only when it is a stream whose /ImageMask is true; any other /Mask
        // leaves the image unchanged.
        PdfStream? maskStream = null;
        if (dict.TryGetValue("Mask", out var maskValue)
            && resolver.Resolve(maskValue) is PdfStream ms
            && resolver.Resolve(ms.Dictionary["ImageMask"]) is PdfBoolean b
            && b.Value)
            maskStream = ms;
        if (maskStream is null) return image;

        ExportedImage? maskImage;
        // The mask goes through Convert as well; as an image mask it gets one channel and a
        // default depth of 1, so a set bit becomes 255 and a clear bit 0, with its own /Decode
        // honoured.
        try { maskImage = Convert(resolver, 0, 0, maskStream).Image; }
        catch (Exception e) when (e is InvalidDataException or NotSupportedException or ArgumentException or OverflowException) { return image; }
        // A mask that failed to convert or came out as JPEG leaves the image unchanged.
        if (maskImage is null || maskImage.Format != "png") return image;

        var (mw, mh, mrgba) = PngToRgba(PngImage.Parse(maskImage.Bytes).DecodeSamples());
        // Die groessere Aufloesung gewinnt; wird das Ergebnis zu gross, bleibt es bei der Bildgroesse.
        int outW = Math.Max(image.Width, mw);
        int outH = Math.Max(image.Height, mh);
        // Example: a 1000 x 1000 image with a 4000 x 4000 mask needs 64,000,000 bytes and keeps
        // the mask resolution; a 10000 x 10000 mask would need 400,000,000 and falls back to 1000
        // x 1000, sampling the mask down.
        if ((long)outW * outH * 4 > MaxMaskedRgbaBytes) { outW = image.Width; outH = image.Height; }
        var output = new byte[checked(outW * outH * 4)];

        for (int y = 0; y < outH; y++)
        {
            // Nearest-neighbour lookup in both sources, computed in long to avoid overflow: with
            // image height 100 and outH 400, output row 399 reads image row 99.
            int imageY = (int)((long)y * image.Height / outH);
            int maskY = (int)((long)y * mh / outH);
            for (int x = 0; x < outW; x++)
            {
                int imageX = (int)((long)x * image.Width / outW);
                int maskX = (int)((long)x * mw / outW);
                int source = (imageY * image.Width + imageX) * 4;
                int maskPixel = (maskY * mw + maskX) * 4;
                int destination = (y * outW + x) * 4;
                output[destination] = image.Rgba[source];
                output[destination + 1] = image.Rgba[source + 1];
                output[destination + 2] = image.Rgba[source + 2];
                // A set mask pixel (255) gives alpha 0, a clear one (0) keeps the image's alpha:
                // mask 0 with alpha 200 gives 255 * 200 / 255 = 200.
                output[destination + 3] = (byte)((255 - mrgba[maskPixel]) * image.Rgba[source + 3] / 255);
            }
        }
        return (outW, outH, output);
    }

    private static (int, int, byte[])? JpegToRgba(DecodedImage image)
    {
        // Only gray and RGB JPEGs are converted; any other component count returns null.
        if (image.ComponentCount is not (1 or 3)) return null;
        // checked makes a huge width times height throw OverflowException, which TryDecodeRgba
        // catches.
        int pixels = checked(image.Width * image.Height);
        var output = new byte[pixels * 4];
        var source = image.Pixels;
        for (int i = 0; i < pixels; i++)
        {
            byte r, g, b;
            if (image.ComponentCount == 3) { r = source[i * 3]; g = source[i * 3 + 1]; b = source[i * 3 + 2]; }
            else { byte v = source[i]; r = g = b = v; }
            output[i * 4] = r; output[i * 4 + 1] = g; output[i * 4 + 2] = b; output[i * 4 + 3] = 255;
        }
        return (image.Width, image.Height, output);
    }

    private static (int, int, byte[]) PngToRgba(PngDecodedSamples samples)
    {
        int pixels = checked(samples.Width * samples.Height);
        var output = new byte[pixels * 4];
        for (int i = 0; i < pixels; i++)
        {
            byte r, g, b;
            switch (samples.ColorSpace)
            {
                // RGB samples are interleaved, three bytes per pixel.
                case PngColorSpace.Rgb:
                    r = samples.Color[i * 3]; g = samples.Color[i * 3 + 1]; b = samples.Color[i * 3 + 2]; break;
                case PngColorSpace.Indexed:
                    var palette = samples.Palette;
                    if (palette is not null)
                    {
                        int p = samples.Color[i] * 3;
                        // An index beyond the palette falls back to entry 0 instead of reading
                        // past the table.
                        if (p < 0 || p + 2 >= palette.Length) p = 0;
                        r = palette[p]; g = palette[p + 1]; b = palette[p + 2];
                    }
                    else { byte v = samples.Color[i]; r = g = b = v; }
                    break;
                // Gray and any other colour space are read as one sample per pixel.
                default:
                    byte gray = samples.Color[i];
                    r = g = b = gray;
                    break;
            }
            output[i * 4] = r; output[i * 4 + 1] = g; output[i * 4 + 2] = b;
            // Pixels are opaque unless the PNG carried an alpha channel.
            output[i * 4 + 3] = samples.Alpha is not null ? samples.Alpha[i] : (byte)255;
        }
        return (samples.Width, samples.Height, output);
    }

    private static (ExportedImage? Image, ImageExportIssue? Issue) Convert(ObjectResolver resolver, int pageIndex, int number, PdfStream stream)
    {
        var dictionary = stream.Dictionary;
        // IntOf yields 0 for a missing or non-numeric entry, so such an image ends up reported as
        // IMAGE_NO_SIZE.
        int width = IntOf(resolver, dictionary, "Width");
        int height = IntOf(resolver, dictionary, "Height");
        if (width <= 0 || height <= 0)
            return (null, new ImageExportIssue(pageIndex, number, "IMAGE_NO_SIZE", "Das Bild nennt keine brauchbare Breite/Hoehe."));

        var filters = FilterNames(resolver, dictionary);

        // JPEG geht unveraendert heraus, sobald /DCTDecode der letzte Filter ist; Filter davor (etwa
        // /FlateDecode) werden abgenommen, damit die Datei der JPEG-Strom selbst ist.
        if (filters.Count > 0 && filters[^1] == "DCTDecode")
            return (new ExportedImage(pageIndex, number, $"bild-{pageIndex:D4}-{number}.jpg", "jpeg",
                width, height, filters.Count == 1 ? stream.RawData.ToArray() : DecodeBeforeDct(resolver, stream)), null);

        // JBIG2 nur als einziger Filter: ein gesetztes Bit ist schwarz, ein /Decode [1 0] kehrt das um.
        if (filters.Count == 1 && filters[0] == "JBIG2Decode")
        {
            // JBIG2 globals are taken from the decode parameters; an empty result means the stream
            // is decoded without them.
            var globals = ReadJbig2Globals(resolver, dictionary);
            var bitmap = Jbig2Decoder.Decode(stream.RawData, globals);
            var bilevelDecode = ReadDecode(resolver, dictionary, 1);
            // Only an exact two-entry /Decode with Dmin greater than Dmax, such as [1 0], inverts;
            // other arrays are ignored.
            bool invert = bilevelDecode is not null && bilevelDecode.Length == 2 && bilevelDecode[0] > bilevelDecode[1];
            var gray = new byte[checked(width * height)];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    bool black = bitmap.Get(x, y) != 0;
                    if (invert) black = !black;
                    // One gray byte per pixel: black 0, white 255.
                    gray[y * width + x] = black ? (byte)0 : (byte)255;
                }
            }
            var bilevelPng = PngEncoder.WriteTrueColor(width, height, gray, components: 1);
            return (new ExportedImage(pageIndex, number, $"bild-{pageIndex:D4}-{number}.png", "png", width, height, bilevelPng), null);
        }

        // JPX nur als einziger Filter: dann sind die Rohdaten der Codestrom selbst.
        if (filters.Count == 1 && filters[0] == "JPXDecode")
        {
            try
            {
                // Any exception but NotSupportedException propagates out of Convert.
                var jp2 = Jpeg2000ImageDecoder.Decode(stream.RawData.Span);
                if (jp2.Components == 1)
                {
                    var gray = new byte[checked(jp2.Width * jp2.Height)];
                    // Samples are clipped into 0..255, not rescaled, so values above 255 read as
                    // 255.
                    for (int i = 0; i < gray.Length; i++) gray[i] = (byte)Math.Clamp(jp2.Samples[0][i], 0, 255);
                    var encoded = PngEncoder.WriteTrueColor(jp2.Width, jp2.Height, gray, components: 1);
                    return (new ExportedImage(pageIndex, number, $"bild-{pageIndex:D4}-{number}.png", "png", jp2.Width, jp2.Height, encoded), null);
                }
                // A JPX image with neither 1 nor 3 components falls out of this block and is
                // reported by the loop below.
                if (jp2.Components == 3)
                {
                    int pixels = checked(jp2.Width * jp2.Height);
                    var interleaved = new byte[pixels * 3];
                    for (int i = 0; i < pixels; i++)
                    {
                        interleaved[i * 3] = (byte)Math.Clamp(jp2.Samples[0][i], 0, 255);
                        interleaved[i * 3 + 1] = (byte)Math.Clamp(jp2.Samples[1][i], 0, 255);
                        interleaved[i * 3 + 2] = (byte)Math.Clamp(jp2.Samples[2][i], 0, 255);
                    }
                    var encoded = PngEncoder.WriteTrueColor(jp2.Width, jp2.Height, interleaved, components: 3);
                    return (new ExportedImage(pageIndex, number, $"bild-{pageIndex:D4}-{number}.png", "png", jp2.Width, jp2.Height, encoded), null);
                }
            }
            catch (NotSupportedException)
            {
                // zu viele Komponenten o.ae. — melden, nicht verstecken.
            }
        }

        // Reached when JPX or JBIG2 sits in a filter chain, or when the JPX branch above produced
        // nothing; both cases become IMAGE_FILTER_UNSUPPORTED.
        foreach (string name in new[] { "JPXDecode", "JBIG2Decode" })
        {
            if (filters.Contains(name))
                return (null, new ImageExportIssue(pageIndex, number, "IMAGE_FILTER_UNSUPPORTED",
                    $"Fuer den Filter /{name} gibt es in dieser Bibliothek keinen Dekoder."));
        }

        // This check comes after the filter branches, because JBIG2 and JPX images are written
        // without reading /BitsPerComponent. A missing entry reads as 0 and is reported, except
        // for an image mask, where it counts as 1.
        int bpc = !dictionary.ContainsKey("BitsPerComponent")
                  && dictionary.TryGetValue("ImageMask", out var imageMask)
                  && resolver.Resolve(imageMask) is PdfBoolean { Value: true }
            ? 1
            : IntOf(resolver, dictionary, "BitsPerComponent");
        // Depths such as 16 are reported instead of being unpacked.
        if (bpc is not (1 or 2 or 4 or 8))
            return (null, new ImageExportIssue(pageIndex, number, "IMAGE_BITDEPTH_UNSUPPORTED",
                $"Bittiefe {bpc} wird nicht herausgeschrieben (unterstuetzt: 1, 2, 4, 8)."));

        var (components, palette, issue) = ResolveColorSpace(resolver, dictionary, pageIndex, number);
        if (issue is not null) return (null, issue);

        // The full filter chain is decoded here, limited by MaxDecodedBytes.
        var raw = PdfStreamDecoder.Decode(stream, resolver.Resolve, resolver.Options.Filters, MaxDecodedBytes);
        // With a palette /Decode holds one pair that maps the index; otherwise one pair per
        // channel.
        var decode = ReadDecode(resolver, dictionary, palette is not null ? 1 : components);
        // outComponents is 3 for a palette and the channel count otherwise.
        byte[]? rgb = Unpack(raw, width, height, components, bpc, palette, decode, out int outComponents);
        if (rgb is null)
            return (null, new ImageExportIssue(pageIndex, number, "IMAGE_DATA_TRUNCATED", "Die Bilddaten sind kuerzer als Breite x Hoehe x Kanaele."));

        // A usable soft mask wins; the colour key is read from the raw samples only when there is
        // none, and for a palette it compares indices, so one channel is passed.
        var alpha = ReadSoftMask(resolver, dictionary, width, height)
                    ?? ReadColorKeyMask(resolver, dictionary, raw, width, height, palette is not null ? 1 : components, bpc);

        // A null alpha writes a PNG without an alpha channel.
        var png = PngEncoder.WriteTrueColor(width, height, rgb, outComponents, alpha);
        return (new ExportedImage(pageIndex, number, $"bild-{pageIndex:D4}-{number}.png", "png", width, height, png), null);
    }

    /// <summary>Wendet die Filter vor dem letzten (/DCTDecode) an; heraus kommt der JPEG-Strom.</summary>
    private static byte[] DecodeBeforeDct(ObjectResolver resolver, PdfStream stream)
    {
        // A fresh dictionary holding only the leading filters, so the decoder stops just before
        // DCT; this method is reached only with two or more filters, so /Filter is an array here.
        var outer = new PdfDictionary();
        if (resolver.Resolve(stream.Dictionary["Filter"]) is PdfArray filter)
        {
            // Take(Count - 1) drops the final DCTDecode entry; the parameters are cut to the same
            // count so each stays paired with its filter.
            outer["Filter"] = new PdfArray(filter.Take(filter.Count - 1));
            if (resolver.Resolve(stream.Dictionary["DecodeParms"]) is PdfArray parameters)
                outer["DecodeParms"] = new PdfArray(parameters.Take(filter.Count - 1));
        }
        // The new stream reuses the original raw bytes; what comes out is the JPEG stream itself.
        return PdfStreamDecoder.Decode(new PdfStream(outer, stream.RawData), resolver.Resolve, resolver.Options.Filters, MaxDecodedBytes);
    }

    /// <summary>
    /// /Filter /JBIG2Decode: Die Globals liegen in /DecodeParms /JBIG2Globals. Dort liegen gemeinsam
    /// genutzte Segmente wie Symboltabellen, auf die der Bildstrom verweist.
    /// </summary>
    private static ReadOnlyMemory<byte> ReadJbig2Globals(ObjectResolver resolver, PdfDictionary dictionary)
    {
        // The abbreviated key DP is accepted when DecodeParms is absent.
        var parameters = dictionary.TryGetValue("DecodeParms", out var dp) ? dp
                       : dictionary.TryGetValue("DP", out var dp2) ? dp2 : null;
        var resolved = resolver.Resolve(parameters);
        PdfDictionary? selected = resolved switch
        {
            PdfDictionary d => d,
            PdfArray array when array.Count > 0 => resolver.Resolve(array[^1]) as PdfDictionary,
            _ => null
        };
        if (selected is null) return ReadOnlyMemory<byte>.Empty;

        var globals = resolver.Resolve(selected.TryGetValue("JBIG2Globals", out var g) ? g : null) as PdfStream;
        // The raw, undecoded bytes of the globals stream are handed on; a missing stream yields
        // empty memory.
        return globals is null ? ReadOnlyMemory<byte>.Empty : globals.RawData;
    }

    /// <summary>
    /// Der Farbraum des Bildes: Kanalzahl, bei /Indexed die Palette als RGB-Tabelle, oder ein Befund,
    /// wenn er sich nicht ohne Raten umrechnen liesse.
    /// </summary>
    private static (int components, byte[]? palette, ImageExportIssue? issue) ResolveColorSpace(
        ObjectResolver resolver, PdfDictionary dictionary, int pageIndex, int number)
    {
        // The colour space is resolved first, but an image mask below overrides it.
        var colorSpaceValue = resolver.Resolve(dictionary.TryGetValue("ColorSpace", out var cs) ? cs : null);

        // Eine Maske ist Deckung, nicht Farbe: ImageMask zaehlt unabhaengig von /ColorSpace als DeviceGray.
        if (dictionary.TryGetValue("ImageMask", out var maskFlag)
            && resolver.Resolve(maskFlag) is PdfBoolean flag && flag.Value)
            return (1, null, null);

        if (colorSpaceValue is PdfName name)
        {
            switch (name.Value)
            {
                // Abbreviated names are accepted, and CalGray and CalRGB count as plain gray and
                // RGB.
                case "DeviceGray": case "G": case "CalGray": return (1, null, null);
                case "DeviceRGB": case "RGB": case "CalRGB": return (3, null, null);
                case "DeviceCMYK": case "CMYK":
                    return (0, null, new ImageExportIssue(pageIndex, number, "IMAGE_COLORSPACE_UNSUPPORTED",
                        "CMYK-Bilder werden nicht herausgeschrieben: ohne Farbmanagement waere jede Umrechnung nach RGB geraten."));
            }
        }
        else if (colorSpaceValue is PdfArray array && array.Count > 0 && resolver.Resolve(array[0]) is PdfName arrayName)
        {
            switch (arrayName.Value)
            {
                case "Indexed": case "I":
                    // An /Indexed array with fewer than four entries breaks out and is reported by
                    // the generic message below.
                    if (array.Count < 4) break;
                    var palette = ReadPalette(resolver, array);
                    return palette is null
                        ? (0, null, new ImageExportIssue(pageIndex, number, "IMAGE_PALETTE_UNREADABLE",
                            "Die /Indexed-Palette liess sich nicht lesen."))
                        : (1, palette, null);
                case "ICCBased":
                    if (array.Count < 2 || resolver.Resolve(array[1]) is not PdfStream profile) break;
                    // A missing /N reads as 0 and is reported as unsupported.
                    int n = IntOf(resolver, profile.Dictionary, "N");
                    return n switch
                    {
                        1 => (1, null, null),
                        3 => (3, null, null),
                        _ => (0, null, new ImageExportIssue(pageIndex, number, "IMAGE_COLORSPACE_UNSUPPORTED",
                            $"ICCBased mit {n} Kanaelen wird nicht herausgeschrieben (nur 1 und 3)."))
                    };
                case "CalGray":
                    // Ohne Alternate ist Gammakodiert der Graukanal die Helligkeit selbst.
                    return (1, null, null);
                case "CalRGB": case "Lab":
                    return arrayName.Value == "CalRGB"
                        ? (3, null, null)
                        : (0, null, new ImageExportIssue(pageIndex, number, "IMAGE_COLORSPACE_UNSUPPORTED",
                            "Lab-Bilder werden nicht herausgeschrieben (keine geratene Umrechnung)."));
            }
            // Every array family not returned above ends here with its name in the message.
            return (0, null, new ImageExportIssue(pageIndex, number, "IMAGE_COLORSPACE_UNSUPPORTED",
                $"Der Farbraum /{arrayName.Value} wird nicht herausgeschrieben."));
        }

        // Reached for a missing colour space, a name not listed above, or an array whose first
        // entry is not a name.
        return (0, null, new ImageExportIssue(pageIndex, number, "IMAGE_COLORSPACE_UNSUPPORTED",
            "Das Bild nennt keinen auswertbaren Farbraum."));
    }

    /// <summary>Die Indexed-Palette unter ihrer Basis (DeviceRGB/Gray oder ICC N=3/N=1) als eine RGB-Tabelle.</summary>
    private static byte[]? ReadPalette(ObjectResolver resolver, PdfArray array)
    {
        // The base space decides bytes per palette entry; an ICC base takes its channel count from
        // /N.
        int baseComponents = resolver.Resolve(array[1]) switch
        {
            PdfName target when target.Value is "DeviceRGB" or "CalRGB" or "RGB" => 3,
            PdfName target when target.Value is "DeviceGray" or "CalGray" or "G" => 1,
            PdfArray inner when inner.Count >= 2 && resolver.Resolve(inner[0]) is PdfName n && n.Value == "ICCBased"
                                && resolver.Resolve(inner[1]) is PdfStream profile
                => IntOf(resolver, profile.Dictionary, "N"),
            _ => 0
        };
        // Bases other than one or three channels, or an ICC /N of any other value, make the
        // palette unreadable.
        if (baseComponents is not (1 or 3)) return null;

        // The lookup table may be a string or a stream; the stream is decoded with the same 256
        // MiB cap.
        var lookup = resolver.Resolve(array[3]);
        byte[]? table = lookup switch
        {
            PdfString literal => literal.Bytes.ToArray(),
            PdfStream paletteStream => PdfStreamDecoder.Decode(paletteStream, resolver.Resolve, resolver.Options.Filters, 256L * 1024 * 1024),
            _ => null
        };
        if (table is null) return null;

        // The entry count comes from the table length, not from the hival entry: 770 bytes for an
        // RGB base give 256 entries and the last 2 bytes are ignored.
        int entries = table.Length / baseComponents;
        var rgb = new byte[entries * 3];
        for (int i = 0; i < entries; i++)
        {
            if (baseComponents == 3)
            {
                rgb[i * 3] = table[i * 3]; rgb[i * 3 + 1] = table[i * 3 + 1]; rgb[i * 3 + 2] = table[i * 3 + 2];
            }
            else rgb[i * 3] = rgb[i * 3 + 1] = rgb[i * 3 + 2] = table[i];
        }
        return rgb;
    }

    /// <summary>
    /// /Decode (Tabelle 88): je Kanal ein Paar Dmin Dmax, oft [1 0] — ein invertierter Graukeil, bei dem
    /// 0 hell heisst. Ohne diese Abbildung kaemen solche Bilder als Negativ heraus.
    /// </summary>
    private static double[]? ReadDecode(ObjectResolver resolver, PdfDictionary dictionary, int componentCount)
    {
        // A /Decode of the wrong length means no mapping at all, not a partial one.
        if (resolver.Resolve(dictionary.TryGetValue("Decode", out var value) ? value : null) is not PdfArray array
            || array.Count != componentCount * 2)
            return null;

        var decode = new double[array.Count];
        for (int i = 0; i < array.Count; i++)
        {
            switch (resolver.Resolve(array[i]))
            {
                case PdfReal real: decode[i] = real.Value; break;
                case PdfInteger whole: decode[i] = whole.Value; break;
                // A non-numeric entry discards the whole array.
                default: return null;
            }
        }
        return decode;
    }

    private static double DecodeValue(int value, int max, double[] decode, int c)
    {
        double dmin = decode[c * 2], dmax = decode[c * 2 + 1];
        // Linear map from 0..max to Dmin..Dmax: with bpc 1 and [1 0], value 0 gives 1 and value 1
        // gives 0; max 0 returns Dmin.
        return max == 0 ? dmin : dmin + value / (double)max * (dmax - dmin);
    }

    /// <summary>
    /// Packt Bildzeilen aus (feste Bitbreite je Kanal, hoechstwertiges Bit zuerst wie im PDF) zu 8 Bit
    /// je Kanal, bei einer Palette zu RGB. Jede Bildzeile beginnt auf einer Bytegrenze.
    /// </summary>
    private static byte[]? Unpack(byte[] raw, int width, int height, int components, int bpc,
        byte[]? palette, double[]? decode, out int outComponents)
    {
        outComponents = palette is not null ? 3 : components;
        // Rows are padded to whole bytes: width 10, one channel, bpc 1 gives (10 + 7) / 8 = 2
        // bytes per row, the last 6 bits unused.
        long rowBytes = ((long)width * components * bpc + 7) / 8;
        // Data shorter than rows times height returns null and becomes IMAGE_DATA_TRUNCATED;
        // surplus bytes are ignored.
        if (raw.Length < rowBytes * height) return null;

        int max = (1 << bpc) - 1;
        var result = new byte[checked((long)width * height * outComponents)];
        for (int y = 0; y < height; y++)
        {
            long rowStart = y * rowBytes;
            for (int x = 0; x < width; x++)
            {
                for (int c = 0; c < components; c++)
                {
                    // Sample index within the row, not a bit offset; it becomes a byte offset for
                    // 8 bits and a bit offset below.
                    long bitIndex = (long)x * components + c;
                    int value;
                    if (bpc == 8) value = raw[rowStart + bitIndex];
                    else
                    {
                        long bit = bitIndex * bpc;
                        // Samples are read from the high bits first: bpc 4, sample 3 starts at bit
                        // 12, byte 1, shift 8 - 4 - 4 = 0, the low nibble; sample 2 gets shift 4,
                        // the high nibble.
                        int shift = 8 - bpc - (int)(bit % 8);
                        value = (raw[rowStart + bit / 8] >> shift) & max;
                    }

                    long destinationStart = ((long)y * width + x) * outComponents;
                    if (palette is not null)
                    {
                        // /Decode maps the index itself: bpc 8 with [255 0] turns index 0 into
                        // 255, reversing the palette order.
                        int entry = decode is null ? value : (int)Math.Round(DecodeValue(value, max, decode, 0));
                        int offset = entry * 3;
                        // An index past the table falls back to entry 0.
                        if (offset < 0 || offset + 2 >= palette.Length) offset = 0;
                        result[destinationStart] = palette[offset];
                        result[destinationStart + 1] = palette[offset + 1];
                        result[destinationStart + 2] = palette[offset + 2];
                    }
                    else
                    {
                        // /Decode results lie in 0..1 and are scaled by 255; without it the value
                        // is stretched to 0..255, so bpc 2 value 2 gives 2 * 255 / 3 = 170.
                        int lit = decode is not null
                            ? (int)Math.Round(DecodeValue(value, max, decode, c) * 255)
                            : bpc == 8 ? value : value * 255 / max;
                        result[destinationStart + c] = (byte)Math.Clamp(lit, 0, 255);
                    }
                }
            }
        }
        return result;
    }

    /// <summary>/Mask als Farbschluessel [min1 max1 ...]: Bildpunkte innerhalb der Bereiche werden nicht gezeichnet.</summary>
    private static byte[]? ReadColorKeyMask(ObjectResolver resolver, PdfDictionary dictionary,
        byte[] raw, int width, int height, int components, int bpc)
    {
        // The key needs one min/max pair per channel, or a single pair for a palette index;
        // otherwise there is no key alpha.
        if (!dictionary.TryGetValue("Mask", out var value)
            || resolver.Resolve(value) is not PdfArray array
            || array.Count != components * 2) return null;

        var keys = new int[array.Count];
        for (int i = 0; i < array.Count; i++)
        {
            if (resolver.Resolve(array[i]) is not PdfInteger key) return null;
            keys[i] = (int)key.Value;
        }

        // Uses the same padded row layout and bit order as Unpack, comparing raw samples before
        // /Decode or palette lookup.
        long rowBytes = ((long)width * components * bpc + 7) / 8;
        if (raw.Length < rowBytes * height) return null;
        int max = (1 << bpc) - 1;

        var alpha = new byte[(long)width * height];
        for (int y = 0; y < height; y++)
        {
            long rowStart = y * rowBytes;
            for (int x = 0; x < width; x++)
            {
                bool inside = true;
                for (int c = 0; c < components && inside; c++)
                {
                    long bitIndex = (long)x * components + c;
                    int v = bpc == 8
                        ? raw[rowStart + bitIndex]
                        : (raw[rowStart + bitIndex * bpc / 8] >> (8 - bpc - (int)((bitIndex * bpc) % 8))) & max;
                    inside = v >= keys[c * 2] && v <= keys[c * 2 + 1];
                }
                // A pixel inside every range becomes transparent (0), all others opaque (255).
                alpha[(long)y * width + x] = inside ? (byte)0 : (byte)255;
            }
        }
        return alpha;
    }

    private static byte[]? ReadSoftMask(ObjectResolver resolver, PdfDictionary dictionary, int width, int height)
    {
        if (!dictionary.TryGetValue("SMask", out var value)
            || resolver.Resolve(value) is not PdfStream mask) return null;
        try
        {
            // Only an 8-bit, non-DCT soft mask of exactly the image's size is used; any other
            // yields null and the image stays opaque.
            if (IntOf(resolver, mask.Dictionary, "Width") != width
                || IntOf(resolver, mask.Dictionary, "Height") != height
                || IntOf(resolver, mask.Dictionary, "BitsPerComponent") != 8
                || FilterNames(resolver, mask.Dictionary).Contains("DCTDecode")) return null;
            var decoded = PdfStreamDecoder.Decode(mask, resolver.Resolve, resolver.Options.Filters, 256L * 1024 * 1024);
            // Extra decoded bytes are cut to width times height; too few give null.
            return decoded.Length >= (long)width * height ? decoded[..(width * height)] : null;
        }
        catch (Exception e) when (e is InvalidDataException or NotSupportedException or ArgumentException) { return null; }
    }

    /// <summary>
    /// Alle Bild-XObjekte des Dokuments, Seite fuer Seite; ein Bild, das nicht herauskommt, steht als Befund
    /// in <see cref="ImageExportResult.Issues"/>. Ein Dokument, das sich nicht laden laesst, ergibt ein leeres Ergebnis.
    /// </summary>
    public static ImageExportResult Export(ReadOnlyMemory<byte> pdf)
    {
        var images = new List<ExportedImage>();
        var issues = new List<ImageExportIssue>();
        var load = PdfDocument.Load(pdf);
        // Only a successful or repaired load is used; any other status gives an empty result with
        // no issues.
        if (load.Status is not (PdfLoadStatus.Success or PdfLoadStatus.Repaired) || load.Document is not { } document)
            return new ImageExportResult(images, issues);

        var resolver = document.Resolver;
        var pageIds = PageEditing.EnumeratePages(resolver, document.Catalog);
        for (int pageIndex = 0; pageIndex < pageIds.Count; pageIndex++)
        {
            // A page id that does not resolve to a dictionary is skipped silently.
            if (resolver.GetObject(pageIds[pageIndex]) is not PdfDictionary page) continue;
            // An image reached through several forms on one page is listed once per path.
            foreach (var (number, stream) in CollectImageXObjects(resolver, page, 0))
            {
                var (image, issue) = Convert(resolver, pageIndex, number, stream);
                if (image is not null) images.Add(image);
                if (issue is not null) issues.Add(issue);
            }
        }
        return new ImageExportResult(images, issues);
    }

    /// <summary>Bild-XObjekte einer Seite, rekursiv durch verschachtelte Formobjekte.</summary>
    private static List<(int Number, PdfStream Stream)> CollectImageXObjects(ObjectResolver resolver,
        PdfDictionary container, int depth)
    {
        var result = new List<(int, PdfStream)>();
        // Depths 0 through 8 are searched, which also ends a form that refers back to itself.
        if (depth > 8) return result;

        if (resolver.Resolve(container.TryGetValue("Resources", out var v) ? v : null) is not PdfDictionary resources) return result;
        if (resolver.Resolve(resources.TryGetValue("XObject", out var rv) ? rv : null) is not PdfDictionary xobjects) return result;

        foreach (var (_, entry) in xobjects.Entries)
        {
            // Entries that are not indirect references are skipped, since the object number
            // becomes the image's number.
            if (entry is not PdfReference reference) continue;
            if (resolver.Resolve(entry) is not PdfStream stream) continue;
            var subtype = resolver.Resolve(stream.Dictionary.TryGetValue("Subtype", out var sv) ? sv : null);
            // Forms are searched through their own /Resources; any other subtype is ignored.
            if (subtype is PdfName { Value: "Image" }) result.Add((reference.Id.Number, stream));
            else if (subtype is PdfName { Value: "Form" }) result.AddRange(CollectImageXObjects(resolver, stream.Dictionary, depth + 1));
        }
        return result;
    }

    private static List<string> FilterNames(ObjectResolver resolver, PdfDictionary dictionary)
    {
        var result = new List<string>();
        var filter = resolver.Resolve(dictionary.TryGetValue("Filter", out var fv) ? fv : null);
        // /Filter may be one name or an array; non-name array entries are dropped.
        if (filter is PdfName single) result.Add(single.Value);
        else if (filter is PdfArray array) foreach (var item in array) if (resolver.Resolve(item) is PdfName name) result.Add(name.Value);
        return result;
    }

    /// <summary>
    /// A missing or non-numeric entry gives 0; a finite real is truncated toward zero, so 12.9
    /// gives 12.
    /// </summary>
    private static int IntOf(ObjectResolver resolver, PdfDictionary dictionary, string key) =>
        resolver.Resolve(dictionary.TryGetValue(key, out var value) ? value : null) switch
        {
            PdfInteger whole => (int)whole.Value,
            PdfReal real when double.IsFinite(real.Value) => (int)real.Value,
            _ => 0
        };
}
